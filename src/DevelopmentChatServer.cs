/*
 * Hosts a loopback WebSocket chat through HttpListener and stores messages in a SQLite file. Each
 * accepted connection runs on its own task. The user name from the query string is validated and
 * must be unique among connected clients. Recent history and an online notice come next, then a
 * read loop checks size, rate and priority, saves each message and broadcasts it. Every outgoing
 * send, to any socket, passes through one semaphore so sends never overlap. A shared cancellation
 * source stops accepting and pending I/O on dispose.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Evtavel.CommandCenter;

/// <summary>
/// Loopback development socket.
/// </summary>
internal sealed class DevelopmentChatServer : IAsyncDisposable
{
    /// <summary>
    /// Same host, port and path as the listener prefix below, with the ws scheme that clients
    /// connect to.
    /// </summary>
    internal Uri Uri { get; } = new("ws://127.0.0.1:42061/chat/");

    private readonly HttpListener _listener = new();
    private readonly string _db;
    /// <summary>
    /// Keyed by user name, which holds one live socket per name.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebSocket> _clients = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Per-user timestamps of accepted messages, used by Allow as a sliding window.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<DateTime>> _rate = new();
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    internal DevelopmentChatServer(string? databasePath = null)
    {
        // The default file is in the temp directory, so history outlives a single run of the
        // server.
        _db = databasePath ?? Path.Combine(Path.GetTempPath(), "evtavel-chat-4206.db");
        _listener.Prefixes.Add("http://127.0.0.1:42061/chat/");
        using var db = Open();
        using var cmd = db.CreateCommand();
        // IF NOT EXISTS keeps earlier rows. A NULL recipient marks a message sent to everyone.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS messages (id TEXT PRIMARY KEY, sender TEXT NOT NULL, recipient TEXT, text TEXT NOT NULL, priority TEXT NOT NULL, unix_ms INTEGER NOT NULL);";
        cmd.ExecuteNonQuery();
    }

    internal Task StartAsync()
    {
        _listener.Start();
        // Returns at once. The loop task is kept so DisposeAsync can wait for it to end.
        _loop = Task.Run(AcceptLoopAsync);
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch when (_stop.IsCancellationRequested) { break; }
            // Not awaited, so a slow client never holds up accepting the next connection.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }

        // The upgrade is accepted before the name is checked, so a rejection can carry a close
        // status and reason.
        WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        string? user = context.Request.QueryString["user"];
        // The name must be non-blank, contain no whitespace and be at most 32 characters, so "dev
        // admin" is rejected.
        if (string.IsNullOrWhiteSpace(user) || user.Any(char.IsWhiteSpace) || user.Length > 32)
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "development identity required", CancellationToken.None);
            return;
        }

        // TryAdd is atomic: a second connection under a taken name is closed and the first keeps
        // its entry. This return comes before the try block, so the finally cleanup never removes
        // the other client.
        if (!_clients.TryAdd(user, socket))
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "identity already connected", CancellationToken.None);
            return;
        }

        try
        {
            // History goes out before the presence notice. The newcomer is already in _clients, so
            // it also receives its own online notice.
            await SendHistoryAsync(socket, user);
            await BroadcastAsync(new("presence", Guid.NewGuid().ToString("N"), "server", null, user + " online", "normal", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), null);
            var buffer = new byte[8192];
            while (socket.State == WebSocketState.Open)
            {
                // A fresh stream per message gathers fragments until EndOfMessage.
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, _stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;
                // Size is checked after reassembly. An oversized message gets an error reply but
                // the connection stays open.
                if (ms.Length > 4096) { await SendErrorAsync(socket, "message too long"); continue; }

                var input = JsonSerializer.Deserialize<ChatInput>(ms.ToArray());
                // Blank messages are skipped before Allow, so they use no rate slot.
                if (input is null || string.IsNullOrWhiteSpace(input.Text)) continue;
                // The rate check comes before the privilege check, so a refused privileged attempt
                // still uses a slot.
                if (!Allow(user)) { await SendErrorAsync(socket, "rate limit exceeded"); continue; }

                if ((input.Priority is "announcement" or "important") && user != "dev-admin")
                {
                    await SendErrorAsync(socket, "privileged message requires dev-admin");
                    continue;
                }

                // Any other priority value, including null or unknown, is stored as "normal".
                string priority = input.Priority is "announcement" or "important" ? input.Priority : "normal";
                // Text is trimmed and then cut to 1000 characters. A 1500-character text keeps its
                // first 1000.
                var packet = new ChatPacket(
                    "message",
                    Guid.NewGuid().ToString("N"),
                    user,
                    input.To,
                    input.Text.Trim()[..Math.Min(1000, input.Text.Trim().Length)],
                    priority,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // Saved before broadcast, so history holds the message even if every send fails.
                Save(packet);
                await BroadcastAsync(packet, input.To);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Removed first, so the offline notice below is not sent to this socket.
            _clients.TryRemove(user, out _);
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            await BroadcastAsync(new("presence", Guid.NewGuid().ToString("N"), "server", null, user + " offline", "normal", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), null);
        }
    }

    private bool Allow(string user)
    {
        // Sliding 10-second window of at most 5 messages. With sends at 0–4 s, a sixth at 5 s is
        // refused, and one at 10.1 s succeeds because the 0 s entry has expired. Refused attempts
        // are not recorded.
        Queue<DateTime> q = _rate.GetOrAdd(user, _ => new());
        lock (q)
        {
            while (q.Count > 0 && DateTime.UtcNow - q.Peek() > TimeSpan.FromSeconds(10)) q.Dequeue();
            if (q.Count >= 5) return false;
            q.Enqueue(DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>
    /// With a recipient, only that user and the sender receive the packet. With none, every open
    /// client does.
    /// </summary>
    private async Task BroadcastAsync(ChatPacket packet, string? recipient, WebSocket? except = null)
    {
        byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(packet));
        // The gate is held across the whole loop, so one broadcast finishes before any other send
        // starts.
        await _sendGate.WaitAsync(_stop.Token);
        try
        {
            foreach ((string id, WebSocket socket) in _clients)
            {
                if (recipient is not null && id != recipient && id != packet.From) continue;
                if (socket == except || socket.State != WebSocketState.Open) continue;
                // A failed send to one client is ignored, so the others still receive the packet.
                try { await socket.SendAsync(json, WebSocketMessageType.Text, true, _stop.Token); }
                catch (WebSocketException) { }
            }
        }
        finally { _sendGate.Release(); }
    }

    private async Task SendHistoryAsync(WebSocket socket, string user)
    {
        using SqliteConnection db = Open();
        using SqliteCommand cmd = db.CreateCommand();
        // Selects broadcasts plus messages to or from the user, newest 100 by timestamp. With 150
        // such rows, the latest 100 are kept.
        cmd.CommandText = "SELECT id,sender,recipient,text,priority,unix_ms FROM messages WHERE recipient IS NULL OR recipient = $u OR sender = $u ORDER BY unix_ms DESC LIMIT 100";
        cmd.Parameters.AddWithValue("$u", user);
        using SqliteDataReader reader = cmd.ExecuteReader();
        var rows = new List<ChatPacket>();
        while (reader.Read())
            rows.Add(new("message", reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetInt64(5)));
        // Reversed so the client receives history oldest first.
        rows.Reverse();
        await _sendGate.WaitAsync(_stop.Token);
        try { foreach (var row in rows) await socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(row)), WebSocketMessageType.Text, true, _stop.Token); }
        finally { _sendGate.Release(); }
    }

    private async Task SendErrorAsync(WebSocket socket, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new ChatPacket("error", Guid.NewGuid().ToString("N"), "server", null, text, "normal", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
        await _sendGate.WaitAsync(_stop.Token);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _stop.Token); }
        finally { _sendGate.Release(); }
    }

    private void Save(ChatPacket p)
    {
        using SqliteConnection db = Open();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO messages(id,sender,recipient,text,priority,unix_ms) VALUES($id,$s,$r,$t,$p,$u)";
        cmd.Parameters.AddWithValue("$id", p.Id); cmd.Parameters.AddWithValue("$s", p.From);
        // A null recipient is stored as DBNull, so the history query's IS NULL test matches
        // broadcasts.
        cmd.Parameters.AddWithValue("$r", (object?)p.To ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", p.Text); cmd.Parameters.AddWithValue("$p", p.Priority); cmd.Parameters.AddWithValue("$u", p.UnixMs);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a new connection on each call. The caller owns and disposes it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection("Data Source=" + _db);
        connection.Open();
        return connection;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Stopping the listener makes the pending GetContextAsync throw, which lets the accept
        // loop exit.
        if (_listener.IsListening) _listener.Stop();
        if (_loop is not null) await _loop;
        // Client sockets are disposed directly, without a close handshake.
        foreach (WebSocket c in _clients.Values) c.Dispose();
        _listener.Close();
        _sendGate.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Shape of an incoming client message. To is optional.
    /// </summary>
    private sealed record ChatInput(string Text, string? To, string Priority);
}
