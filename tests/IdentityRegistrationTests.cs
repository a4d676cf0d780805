/*
 * Starts the identity service in process on a free loopback HTTPS port before each test, disposes
 * it afterwards, and drives EvtavelIdentityClient against it. The tests check that each nickname
 * gets a distinct identity, and check the client's errors for a blank nickname and for a non-HTTPS
 * URL.
 */
using System.Net;
using System.Net.Sockets;
using Evtavel.CommandCenter;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Evtavel.CommandCenter.Tests;

/// <summary>Registers against the identity stand-in in stubs/, served over HTTPS on a free loopback port.</summary>
public sealed class IdentityRegistrationTests : IAsyncLifetime
{
    private WebApplication? _service;
    private string _baseUrl = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped so the service can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"https://localhost:{port}/";
        _service = IdentityService.Create(new[] { "--urls", _baseUrl });
        await _service.StartAsync();
    }

    public async Task DisposeAsync() => await _service!.DisposeAsync();

    [Fact]
    public async Task EachNicknameGetsItsOwnIdentity()
    {
        var client = new EvtavelIdentityClient(_baseUrl);
        RegistrationResponse first = await client.RegisterAsync("nova");
        RegistrationResponse second = await client.RegisterAsync("orbit");

        Assert.Equal(("nova", "orbit"), (first.Nickname, second.Nickname));
        Assert.NotEqual(first.EvtavelId, second.EvtavelId);
        Assert.NotEqual(first.SessionCredential, second.SessionCredential);
    }

    [Fact]
    public async Task RegistrationErrors()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new EvtavelIdentityClient(_baseUrl).RegisterAsync(" "));
        // The 400 answer surfaces as an InvalidOperationException whose message carries the status
        // code.
        Assert.Equal("Registration failed (400).", error.Message);
        // The constructor rejects a plain http URL before any request is made.
        Assert.Throws<ArgumentException>(() => new EvtavelIdentityClient(_baseUrl.Replace("https", "http")));
    }
}
