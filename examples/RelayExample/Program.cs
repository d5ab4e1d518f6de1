/*
 * Runs the relay client end to end. An optional first argument is turned into settings and saved
 * for the current user. Settings are then loaded, a customer and a viewer join one new session,
 * and three exchanges are checked in turn. Each received message completes a per-type completion
 * source that Expect awaits, so both clients share one table of arrivals. Exit code 1 means the
 * address was refused, 2 that an expected message did not arrive within 10 s, and 0 that all of
 * them arrived.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SyveVik.Shared;

if (args.Length > 0)
{
    try
    {
        ClientAppSettings.FromServerAddress(args[0]).SaveForCurrentUser();
    }
    catch (InvalidOperationException ex)
    {
        Console.WriteLine(ex.Message);
        return 1;
    }
}

var settings = ClientAppSettings.Load(AppContext.BaseDirectory);
Console.WriteLine($"ApiUrl: {settings.ApiUrl}");
Console.WriteLine($"RelayUrl: {settings.RelayUrl}");

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var received = new ConcurrentDictionary<string, TaskCompletionSource<RelayMessage>>();
// Whichever comes first, the receive handler or Expect, creates the entry, so a message that
// arrives before anyone awaits it is not lost. A later message of the same type is ignored by
// TrySetResult. Continuations run asynchronously so that awaiting code does not run inside the
// receive handler.
TaskCompletionSource<RelayMessage> Arrival(string type) =>
    received.GetOrAdd(type, _ => new TaskCompletionSource<RelayMessage>(TaskCreationOptions.RunContinuationsAsynchronously));

async Task Expect(string type)
{
    try
    {
        await Arrival(type).Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
    catch (TimeoutException)
    {
        throw new TimeoutException($"No {type} came within 10 s.");
    }
}

await using var customer = new RelayClient();
await using var viewer = new RelayClient();
foreach (var (client, side) in new[] { (customer, "customer"), (viewer, "viewer") })
{
    client.MessageReceived += message =>
    {
        Console.WriteLine($"{side} received {message.Type} ({JsonSerializer.SerializeToUtf8Bytes(message, json).Length} bytes)");
        Arrival(message.Type).TrySetResult(message);
    };
}

var sessionId = Guid.NewGuid().ToString("N");
await customer.ConnectAsync(settings.RelayUrl, sessionId, "example", RelayRole.Customer, CancellationToken.None);
await viewer.ConnectAsync(settings.RelayUrl, sessionId, "example", RelayRole.Viewer, CancellationToken.None);

try
{
    await viewer.SendAsync(new RelayMessage { Type = RelayMessageTypes.AccessRequest, SessionId = sessionId }, CancellationToken.None);
    await Expect(RelayMessageTypes.AccessRequest);

    // The 640 × 480 = 307,200 bytes repeat 0–255, and as Base64 they make a 409,600-character Data
    // string. Both customer messages are sent before either is awaited, which works because
    // arrivals are recorded by type.
    const int width = 640, height = 480;
    var pixels = Enumerable.Range(0, width * height).Select(i => (byte)i).ToArray();
    await customer.SendAsync(new RelayMessage { Type = RelayMessageTypes.ApprovalGranted, SessionId = sessionId }, CancellationToken.None);
    await customer.SendAsync(new RelayMessage { Type = RelayMessageTypes.ScreenFrame, SessionId = sessionId, Width = width, Height = height, Data = Convert.ToBase64String(pixels) }, CancellationToken.None);
    await Expect(RelayMessageTypes.ApprovalGranted);
    await Expect(RelayMessageTypes.ScreenFrame);

    await viewer.SendAsync(new RelayMessage { Type = RelayMessageTypes.InputMouseClick, SessionId = sessionId, XPercent = 50, YPercent = 25 }, CancellationToken.None);
    await Expect(RelayMessageTypes.InputMouseClick);
}
catch (TimeoutException ex)
{
    Console.WriteLine(ex.Message);
    return 2;
}

await customer.DisconnectAsync("example done");
await viewer.DisconnectAsync("example done");
Console.WriteLine($"customer IsConnected: {customer.IsConnected}");
Console.WriteLine($"viewer IsConnected: {viewer.IsConnected}");
return 0;
