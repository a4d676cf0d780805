// Stand-in for the production identity service of EVTAVEL CommandCenter, which can't be had here.
// POST /v1/identity/register gives each nickname a new EvtavelId and a new random session
// credential, kept in memory only; a blank nickname is answered 400. It serves HTTPS on localhost
// with the ASP.NET Core development certificate, at the URL of --urls or appsettings.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;

IdentityService.Create(args).Run();

public static class IdentityService
{
    public sealed record RegistrationRequest(string? Nickname, string? DeviceName);
    public sealed record RegistrationResponse(string EvtavelId, string Nickname, string SessionCredential);

    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        var registrations = new ConcurrentDictionary<string, RegistrationResponse>();
        app.MapPost("/v1/identity/register", (RegistrationRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Nickname)) return Results.BadRequest();
            var registration = new RegistrationResponse(Guid.NewGuid().ToString("N"), request.Nickname, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            registrations[registration.EvtavelId] = registration;
            return Results.Ok(registration);
        });
        return app;
    }
}
