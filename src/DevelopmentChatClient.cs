/*
 * Connects a named user to a chat WebSocket endpoint and reads incoming packets on a background
 * loop. The user name goes in the query string of the connect URI. Each received frame is
 * deserialized as a ChatPacket, dropped if it has no Id or repeats an Id already seen, and
 * otherwise queued and then raised through MessageReceived. Sends serialize text, optional
 * recipient and priority as one JSON text frame. One cancellation source covers connect, send and
 * receive, and disposal cancels it before closing the socket.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace Evtavel.CommandCenter;

internal sealed class DevelopmentChatClient : IAsyncDisposable
{
    internal string User { get; }
    internal event Action<ChatPacket>? MessageReceived;
    internal ConcurrentQueue<ChatPacket> Received { get; } = new();
    private readonly HashSet<string> _seen = new();
    private readonly ClientWebSocket _socket = new();
    private CancellationTokenSource _stop = new();
    internal DevelopmentChatClient(string user) => User = user;

    internal async Task ConnectAsync(Uri uri)
    {
        // EscapeDataString keeps spaces or reserved characters in the name from breaking the query
        // string. The receive loop starts only after the handshake completes.
        await _socket.ConnectAsync(new Uri(uri + "?user=" + Uri.EscapeDataString(User)), _stop.Token);
        // Not awaited, so MessageReceived handlers run on a thread-pool thread, not on the
        // caller's thread.
        _ = Task.Run(ReceiveLoopAsync);
    }

    internal async Task SendAsync(string text, string? to = null, string priority = "normal")
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { Text = text, To = to, Priority = priority });
        await _socket.SendAsync(json, WebSocketMessageType.Text, true, _stop.Token);
    }

    private async Task ReceiveLoopAsync()
    {
        byte[] buffer = new byte[8192];
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await _socket.ReceiveAsync(buffer, _stop.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                ChatPacket? packet = JsonSerializer.Deserialize<ChatPacket>(buffer[..result.Count]);
                // HashSet.Add returns false for a repeated Id, so a packet delivered twice reaches
                // the queue and the event only once.
                if (packet?.Id is not null && _seen.Add(packet.Id))
                {
                    Received.Enqueue(packet);
                    MessageReceived?.Invoke(packet);
                }
            }
        }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends any ReceiveAsync pending in the loop before the close handshake.
        _stop.Cancel();
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        _socket.Dispose();
        _stop.Dispose();
    }
}
