// Stand-in for the SyveVik relay server, which is not in this repository. It pairs the customer and the
// viewer of each session on /relay and passes every whole text message on to the other role, unchanged.
using System.Collections.Concurrent;
using System.Net.WebSockets;

var app = WebApplication.Create(args);
var sessions = new ConcurrentDictionary<(string SessionId, string Role), WebSocket>();
app.UseWebSockets();

app.Map("/relay", async context =>
{
    var sessionId = context.Request.Query["sessionId"].ToString();
    var token = context.Request.Query["token"].ToString();
    var role = context.Request.Query["role"].ToString();
    if (!context.WebSockets.IsWebSocketRequest || sessionId.Length == 0 || token.Length == 0 || role is not ("customer" or "viewer"))
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var key = (sessionId, role);
    var peerKey = (sessionId, role == "customer" ? "viewer" : "customer");
    sessions[key] = socket;
    var buffer = new byte[64 * 1024];

    try
    {
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
                    return;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Text && sessions.TryGetValue(peerKey, out var peer))
            {
                try
                {
                    await peer.SendAsync(message.ToArray(), WebSocketMessageType.Text, true, context.RequestAborted);
                }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
                {
                    // The peer has gone: the message is dropped.
                }
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        // The peer dropped without a close handshake.
    }
    finally
    {
        sessions.TryRemove(KeyValuePair.Create(key, socket));
    }
});

app.Run();
