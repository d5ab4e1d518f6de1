/*
 * Keeps one WebSocket connection to the relay and exchanges JSON-serialized RelayMessage values
 * over it. ConnectAsync tears down any earlier connection, opens a new one and starts a background
 * receive loop. Incoming messages and closures reach callers through the MessageReceived and
 * ConnectionClosed events, which are raised on that background task. SendAsync and DisconnectAsync
 * act on whichever socket is current, and a semaphore lets only one send run at a time.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace SyveVik.Shared;

public sealed class RelayClient : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// ClientWebSocket permits only one outstanding send, so concurrent SendAsync calls wait here
    /// in turn.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;

    public event Action<RelayMessage>? MessageReceived;
    public event Action<string>? ConnectionClosed;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// sessionId and token are URL-escaped into the query, and role is sent as its enum name in
    /// lower case. The receive token is linked to cancellationToken, so the loop stops either when
    /// the caller cancels or when DisconnectAsync runs.
    /// </summary>
    public async Task ConnectAsync(string relayUrl, string sessionId, string token, RelayRole role, CancellationToken cancellationToken)
    {
        // Stops the previous loop and closes its socket before the fields are replaced.
        await DisconnectAsync("reconnecting");

        var separator = relayUrl.Contains('?') ? '&' : '?';
        var uri = new Uri($"{relayUrl}{separator}sessionId={Uri.EscapeDataString(sessionId)}&token={Uri.EscapeDataString(token)}&role={role.ToString().ToLowerInvariant()}");
        _socket = new ClientWebSocket();
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        await _socket.ConnectAsync(uri, cancellationToken);
        // Deliberately not awaited; the loop runs until a close frame, cancellation or an error.
        _ = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), CancellationToken.None);
    }

    public async Task SendAsync(RelayMessage message, CancellationToken cancellationToken)
    {
        // Messages sent while not connected are dropped without an error.
        if (_socket?.State != WebSocketState.Open)
        {
            return;
        }

        var payload = JsonSerializer.Serialize(message, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(payload);

        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Cancels the receive loop first, then tries a normal close that gives up after two seconds.
    /// The socket is disposed and the fields cleared whether or not the close worked, so a repeated
    /// call finds nothing left to close.
    /// </summary>
    public async Task DisconnectAsync(string reason)
    {
        _receiveCts?.Cancel();

        if (_socket is { State: WebSocketState.Open or WebSocketState.CloseReceived })
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, timeoutCts.Token);
            }
            catch
            {
                // Closing is best-effort.
            }
        }

        _socket?.Dispose();
        _socket = null;
        _receiveCts?.Dispose();
        _receiveCts = null;
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync("disposed");
    }

    /// <summary>
    /// Frames are appended to a MemoryStream until EndOfMessage, so messages larger than the 256
    /// KiB buffer are reassembled. Cancellation exits silently, so DisconnectAsync raises no
    /// ConnectionClosed. Any other exception, including a JSON parse failure, ends the loop and
    /// reports its message.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[256 * 1024];

        try
        {
            while (_socket?.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;

                do
                {
                    result = await _socket.ReceiveAsync(buffer, cancellationToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        ConnectionClosed?.Invoke(result.CloseStatusDescription ?? "remote closed");
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                var payload = Encoding.UTF8.GetString(ms.ToArray());
                var message = JsonSerializer.Deserialize<RelayMessage>(payload, JsonOptions);
                // A payload that is the JSON literal null deserializes to null and is skipped.
                if (message is not null)
                {
                    MessageReceived?.Invoke(message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ConnectionClosed?.Invoke(ex.Message);
        }
    }
}
