using System.Diagnostics;
using System.Net.WebSockets;
using SyveVik.Shared;

namespace SyveVik.Shared.Tests;

public sealed class RelayClientTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task CustomerAndViewerExchangeMessagesThroughTheRelay()
    {
        await using var relay = await RelayProcess.StartAsync();
        await using var customer = new RelayClient();
        await using var viewer = new RelayClient();
        var customerGot = new TaskCompletionSource<RelayMessage>();
        var viewerGot = new TaskCompletionSource<RelayMessage>();
        customer.MessageReceived += message => customerGot.TrySetResult(message);
        viewer.MessageReceived += message => viewerGot.TrySetResult(message);

        await customer.ConnectAsync(relay.RelayUrl, "session-1", "token", RelayRole.Customer, CancellationToken.None);
        await viewer.ConnectAsync(relay.RelayUrl, "session-1", "token", RelayRole.Viewer, CancellationToken.None);

        await viewer.SendAsync(new RelayMessage { Type = RelayMessageTypes.AccessRequest, SessionId = "session-1" }, CancellationToken.None);
        Assert.Equal(RelayMessageTypes.AccessRequest, (await customerGot.Task.WaitAsync(Timeout)).Type);

        // The 400 × 1024 = 409,600-character Data is larger than the relay's 64 KiB receive
        // buffer, so forwarding it intact requires the relay to join several reads into one
        // message.
        var frame = new RelayMessage { Type = RelayMessageTypes.ScreenFrame, Width = 640, Height = 480, Data = new string('A', 400 * 1024) };
        await customer.SendAsync(frame, CancellationToken.None);
        Assert.Equal(frame, await viewerGot.Task.WaitAsync(Timeout));

        // Disconnecting one side leaves the other open, because the relay does not close the peer.
        await customer.DisconnectAsync("done");
        Assert.False(customer.IsConnected);
        Assert.True(viewer.IsConnected);
    }

    [Fact]
    public async Task RefusedConnectThrowsAndSendWithoutConnectionDoesNothing()
    {
        await using var relay = await RelayProcess.StartAsync();
        await using var client = new RelayClient();

        // An empty token makes the relay answer 400 instead of upgrading, and this surfaces as a
        // WebSocketException.
        await Assert.ThrowsAsync<WebSocketException>(() =>
            client.ConnectAsync(relay.RelayUrl, "session-1", "", RelayRole.Customer, CancellationToken.None));
        // Sending while unconnected must complete without throwing.
        await client.SendAsync(new RelayMessage(), CancellationToken.None);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task ConnectionClosedIsRaisedWhenTheRelayGoesAway()
    {
        // This is not declared with await using because the test disposes it midway. Killing the
        // process drops the client's connection.
        var relay = await RelayProcess.StartAsync();
        await using var client = new RelayClient();
        var closed = new TaskCompletionSource<string>();
        client.ConnectionClosed += reason => closed.TrySetResult(reason);
        await client.ConnectAsync(relay.RelayUrl, "session-1", "token", RelayRole.Viewer, CancellationToken.None);

        await relay.DisposeAsync();

        await closed.Task.WaitAsync(Timeout);
        Assert.False(client.IsConnected);
    }

    // Runs the relay stand-in of stubs/RelayServer as a child process on a free loopback port.
    private sealed class RelayProcess : IAsyncDisposable
    {
        private readonly Process _process;

        private RelayProcess(Process process, string relayUrl)
        {
            _process = process;
            RelayUrl = relayUrl;
        }

        public string RelayUrl { get; }

        public static async Task<RelayProcess> StartAsync()
        {
            // Finds the stub's build output by swapping the test project's path segment for the
            // stub's, which relies on both being built under matching folder layouts.
            var directory = AppContext.BaseDirectory.Replace(Path.Combine("tests", "SyveVik.Shared.Tests"), Path.Combine("stubs", "RelayServer"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(directory, "RelayServer.dll"));
            start.ArgumentList.Add("--urls");
            // Port 0 lets the system pick a free port, which the server then prints in its startup
            // log.
            start.ArgumentList.Add("http://127.0.0.1:0");
            var process = Process.Start(start)!;
            var listening = new TaskCompletionSource<string>();
            const string marker = "Now listening on: http";
            process.OutputDataReceived += (_, e) =>
            {
                var at = e.Data?.IndexOf(marker) ?? -1;
                if (at >= 0)
                {
                    listening.TrySetResult("ws" + e.Data![(at + marker.Length)..] + "/relay");
                }
            };
            process.BeginOutputReadLine();
            return new RelayProcess(process, await listening.Task.WaitAsync(Timeout));
        }

        public async ValueTask DisposeAsync()
        {
            _process.Kill();
            await _process.WaitForExitAsync();
            _process.Dispose();
        }
    }
}
