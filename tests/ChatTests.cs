/*
 * Drives DevelopmentChatServer and DevelopmentChatClient end to end over WebSockets, with a fresh
 * SQLite file for each test. Each test starts a server, connects named clients and polls their
 * Received lists through WaitForAsync, because packets arrive asynchronously. The scenario test
 * restarts the server on the same database to check which messages are replayed. The other tests
 * check name refusal and the server's message rules.
 */
using System.Net.WebSockets;
using Evtavel.CommandCenter;
using Xunit;

// The development chat server listens on the fixed port 42061, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evtavel.CommandCenter.Tests;

public sealed class ChatTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own database file and no stored
    /// history carries over.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"evtavel-chat-{Guid.NewGuid():N}.db");

    /// <summary>
    /// Clearing the Sqlite connection pools releases pooled handles on the database file.
    /// </summary>
    public void Dispose() => Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

    /// <summary>The scenario of App's --chat-test run.</summary>
    [Fact]
    public async Task ChatTestScenarioPasses()
    {
        await using (var server = new DevelopmentChatServer(_db))
        {
            await server.StartAsync();
            await using var a = await ConnectAsync(server, "dev-a");
            await using var b = await ConnectAsync(server, "dev-b");
            // Waiting for dev-b's presence makes sure both clients are connected before any
            // message is sent.
            await WaitForAsync(a, "dev-b online");

            await a.SendAsync("global-a"); await WaitForAsync(b, "global-a");
            await b.SendAsync("reply-b"); await WaitForAsync(a, "reply-b");
            await a.SendAsync("private-a", "dev-b");
            Assert.Equal("dev-b", (await WaitForAsync(b, "private-a")).To);

            // A non-admin sending with priority important gets an error packet back instead of
            // delivery.
            await a.SendAsync("important-denied", null, "important");
            Assert.Equal("error", (await WaitForAsync(a, "privileged message requires dev-admin")).Type);
            // Six quick sends are enough to draw the server's rate-limit reply.
            for (int i = 0; i < 6; i++) await a.SendAsync("spam-" + i);
            await WaitForAsync(a, "rate limit exceeded");
        }

        // A second server on the same file replays the global message to the new user dev-c but
        // not the private one. dev-b receives the private message again when it reconnects.
        await using (var server = new DevelopmentChatServer(_db))
        {
            await server.StartAsync();
            await using var c = await ConnectAsync(server, "dev-c");
            await WaitForAsync(c, "dev-c online");
            Assert.Contains(c.Received, p => p.Text == "global-a");
            Assert.DoesNotContain(c.Received, p => p.Text == "private-a");
            await using var b = await ConnectAsync(server, "dev-b");
            await WaitForAsync(b, "private-a");
        }
    }

    [Fact]
    public async Task ServerRefusesBadAndDuplicateNames()
    {
        await using var server = new DevelopmentChatServer(_db);
        await server.StartAsync();
        await using var first = await ConnectAsync(server, "dev-a");
        await WaitForAsync(first, "dev-a online");

        // An empty name, a name with a space, a name of 33 characters, and a duplicate of the
        // connected dev-a are each closed with PolicyViolation.
        foreach (string user in new[] { "", "dev a", new string('x', 33), "dev-a" })
        {
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(server.Uri + "?user=" + Uri.EscapeDataString(user)), default);
            // The first receive returns the server's close frame.
            WebSocketReceiveResult result = await socket.ReceiveAsync(new byte[8192], default);
            Assert.Equal(WebSocketCloseStatus.PolicyViolation, result.CloseStatus);
        }
    }

    [Fact]
    public async Task ServerAppliesMessageRules()
    {
        await using var server = new DevelopmentChatServer(_db);
        await server.StartAsync();
        await using var admin = await ConnectAsync(server, "dev-admin");
        await using var a = await ConnectAsync(server, "dev-a");
        await using var c = await ConnectAsync(server, "dev-c");
        await WaitForAsync(admin, "dev-c online");

        // dev-admin may send with priority important, and the priority arrives unchanged.
        await admin.SendAsync("notice", null, "important");
        Assert.Equal("important", (await WaitForAsync(a, "notice")).Priority);
        await admin.SendAsync("secret", "dev-a");
        await WaitForAsync(a, "secret");

        await c.SendAsync("  padded  ");
        // The text arrives trimmed.
        await WaitForAsync(a, "padded");
        // The private message to dev-a never reaches dev-c.
        Assert.DoesNotContain(c.Received, p => p.Text == "secret");
        await c.SendAsync(new string('y', 1200));
        // 1200 characters arrive cut to 1000, while the 5000-character message is refused with an
        // error.
        await WaitForAsync(a, new string('y', 1000));
        await c.SendAsync(new string('z', 5000));
        await WaitForAsync(c, "message too long");
    }

    private static async Task<DevelopmentChatClient> ConnectAsync(DevelopmentChatServer server, string user)
    {
        var client = new DevelopmentChatClient(user);
        await client.ConnectAsync(server.Uri);
        return client;
    }

    private static async Task<ChatPacket> WaitForAsync(DevelopmentChatClient client, string text)
    {
        // Polls up to 100 times at 50 ms intervals, about five seconds, then throws a
        // TimeoutException naming the awaited text.
        for (int i = 0; i < 100; i++)
        {
            if (client.Received.FirstOrDefault(p => p.Text == text) is { } packet) return packet;
            await Task.Delay(50);
        }
        throw new TimeoutException(text);
    }
}
