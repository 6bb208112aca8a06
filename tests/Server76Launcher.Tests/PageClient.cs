/*
 * Acts as the launcher page in tests: it runs the window on a background thread and talks to it
 * over a WebSocket on a port picked per client. Calls carry rising ids, and a receive task stores
 * every incoming message in one list that WaitFor searches under a lock and is woken when more
 * arrive. The assembly attribute runs tests one at a time, since they share the static
 * Settings.Instance, HostApi.PauseChecks and the hosted server.
 */
using System.Net.WebSockets;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server76Launcher.Tests;

/// <summary>
/// Plays the page: runs the launcher's window on a thread and talks to it the way index.html
/// does, over the window stand-in's WebSocket.
/// </summary>
public sealed class PageClient : IDisposable
{
    /// <summary>
    /// The limit for connecting, for each WaitFor and for joining the window thread.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly Thread window;
    private ClientWebSocket socket = new();
    private readonly List<JsonElement> received = new();
    private long nextId;
    /// <summary>
    /// Set by the window thread when runWindow throws, and checked while connecting.
    /// </summary>
    private Exception windowFailure;

    public PageClient(Action runWindow)
    {
        int port = HostingTestEnv.FreePort();
        // Set before the window starts; the connect loop below targets the same port.
        Environment.SetEnvironmentVariable("PHOTINO_STANDIN_PORT", port.ToString());
        // As a background thread the window cannot keep the test process alive; any exception from
        // it is kept for the connect loop.
        window = new Thread(() =>
        {
            try { runWindow(); }
            catch (Exception ex) { windowFailure = ex; }
        }) { IsBackground = true };
        window.Start();
        var deadline = DateTime.UtcNow + Timeout;
        while (true)
        {
            try
            {
                // Retried every 100 ms while the window starts up; past the deadline the exception
                // filter fails and the WebSocketException propagates.
                socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/__bridge"), CancellationToken.None).GetAwaiter().GetResult();
                break;
            }
            catch (WebSocketException) when (DateTime.UtcNow < deadline)
            {
                if (windowFailure != null)
                    throw new InvalidOperationException("The window did not open.", windowFailure);
                // A ClientWebSocket whose connect failed cannot be used again, so each try gets a
                // new one.
                socket = new ClientWebSocket();
                Thread.Sleep(100);
            }
        }
        _ = Task.Run(Receive);
    }

    /// <summary>Everything the window sent, in arrival order.</summary>
    public JsonElement[] Received
    {
        // A copy taken under the lock, so callers can enumerate it while messages keep arriving.
        get { lock (received) return received.ToArray(); }
    }

    public void Send(object message)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Sends one bridge call and returns its reply.</summary>
    public JsonElement Call(string method, object parameters = null)
    {
        // Interlocked keeps ids unique; the first call gets 1, leaving 0 for the quit message in
        // Dispose.
        long id = Interlocked.Increment(ref nextId);
        Send(new { id, method, @params = parameters });
        // The reply is the message carrying this call's id, found among all messages received.
        return WaitFor(m => m.TryGetProperty("id", out var i) && i.GetInt64() == id);
    }

    public JsonElement WaitFor(Func<JsonElement, bool> match)
    {
        var deadline = DateTime.UtcNow + Timeout;
        lock (received)
        {
            while (true)
            {
                foreach (var message in received)
                    if (match(message))
                        return message;
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException("The window sent no such message.");
                // Monitor.Wait releases the lock until Receive pulses or the time left runs out,
                // and then the scan starts again from the first message.
                Monitor.Wait(received, left);
            }
        }
    }

    /// <summary>True once the window's thread has returned.</summary>
    public bool Closed() => window.Join(Timeout);

    public void Dispose()
    {
        if (window.IsAlive)
        {
            // Asked to quit as the page would ask, then given up to the timeout to close.
            Send(new { id = 0, method = "shell.quit" });
            window.Join(Timeout);
        }
        socket.Dispose();
    }

    private async Task Receive()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                // A message can arrive in several frames; they are gathered until EndOfMessage.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                using var doc = JsonDocument.Parse(message.ToArray());
                message.SetLength(0);
                lock (received)
                {
                    // Cloned because the JsonDocument is disposed when its using ends.
                    received.Add(doc.RootElement.Clone());
                    Monitor.PulseAll(received);
                }
            }
        }
        catch (WebSocketException) { }
    }
}
