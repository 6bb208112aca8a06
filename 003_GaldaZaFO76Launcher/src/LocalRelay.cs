using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Loopback TCP->TLS relay. Accepts plaintext connections on localhost:port,
/// wraps each one in a TLS session to remoteHost:remotePort (the server
/// certificate is validated against the TLS host name), then shuttles bytes.
///
/// Two framings handled per-connection:
///   - WebSocket upgrade (Sec-WebSocket-Key in initial request): switch
///     to raw byte copy after the initial request is forwarded.
///   - Plain HTTP: short-circuit after first response, no byte loop.
/// </summary>
public sealed class LocalRelay : IDisposable
{
    private static readonly string[] HttpMethods = { "GET ", "POST ", "PUT ", "HEAD ", "DELETE ", "OPTIONS ", "PATCH " };

    private readonly string remoteHost;
    private readonly string tlsHostName;
    private readonly ushort remotePort;
    private readonly ushort localPort;
    private readonly string? launcherSessionId;
    private readonly int worldId;
    private TcpListener? listener;
    private Thread? acceptThread;
    private volatile bool running;
    private string? lastTlsError;

    public ushort LocalPort => localPort;
    public bool Connected { get; private set; }

    public LocalRelay(string remoteHost, int remotePort, ushort localPort, string? launcherSessionId = null, int worldId = 1, string? tlsHostName = null)
    {
        this.remoteHost = remoteHost;
        // With no TLS name given, the certificate is checked against remoteHost. This lets callers
        // dial an IP while authenticating a separate host name.
        this.tlsHostName = string.IsNullOrWhiteSpace(tlsHostName) ? remoteHost : tlsHostName!;
        // The cast wraps values above 65535, so 70000 becomes 4464.
        this.remotePort = (ushort)remotePort;
        this.localPort = localPort;
        this.launcherSessionId = launcherSessionId;
        this.worldId = worldId;
    }

    /// <summary>
    /// Start the listener. Returns immediately after bind; connections
    /// are handled in worker threads.
    /// </summary>
    public bool Connect(Action<string>? log = null)
    {
        // Test the upstream is reachable by opening then closing a probe connection.
        // If that fails the listener would be useless -- skip starting it.
        try
        {
            // The probe performs a full TCP connect and TLS handshake. On failure, OpenRemote
            // leaves the reason in lastTlsError.
            var probe = OpenRemote();
            if (probe == null)
            {
                var why = string.IsNullOrEmpty(lastTlsError) ? "" : $" ({lastTlsError})";
                log?.Invoke($"Relay could not reach {remoteHost}:{remotePort}{why}");
                return false;
            }
            try { probe.Value.sslSocket.Close(); } catch { }
            try { probe.Value.tcpClient.Close(); } catch { }
        }
        catch (Exception ex)
        {
            log?.Invoke($"Relay probe failed: {ex.GetBaseException().Message}");
            return false;
        }

        // Binds to loopback only. Start is outside the try, so a port already in use throws to the
        // caller.
        listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Start();
        // Set before the thread starts so AcceptLoop does not exit on its first check.
        running = true;
        Connected = true;
        log?.Invoke($"Relay listening on localhost:{localPort}, forwarding to {remoteHost}:{remotePort}");
        acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "CYNOVEX-relay" };
        acceptThread.Start();
        return true;
    }

    private void AcceptLoop()
    {
        while (running && listener != null)
        {
            TcpClient? client;
            try { client = listener.AcceptTcpClient(); }
            catch { if (!running) break; continue; }
            new Thread(() => HandleClient(client)) { IsBackground = true, Name = "CYNOVEX-relay-conn" }.Start();
        }
    }

    private void HandleClient(TcpClient client)
    {
        try { client.NoDelay = true; } catch { }
        TcpClient? remoteTcp = null;
        SslStream? ssl = null;
        NetworkStream socket;
        try
        {
            socket = client.GetStream();
            // Every local connection gets its own upstream TLS session. If the upstream is
            // unreachable, the client is closed without a reply.
            var pair = OpenRemote();
            if (pair == null)
            {
                try { client.Close(); } catch { }
                return;
            }
            ssl = pair.Value.sslSocket;
            remoteTcp = pair.Value.tcpClient;

            // 1. Read whole initial request off the socket (headers + body
            //    if any) and forward in one Write.
            var initial = ReadHttpRequest(socket);
            var initialText = Encoding.UTF8.GetString(initial);
            // Detection runs on the unstamped bytes and searches the whole request text, including
            // any body.
            var isWebSocketUpgrade = initialText.Contains("Sec-WebSocket-Key", StringComparison.Ordinal);
            // The stamp only adds header lines, so a Content-Length already in the request stays
            // correct.
            initial = StampLauncherSession(initial, launcherSessionId, worldId);
            ssl.Write(initial);
            ssl.Flush();

            if (isWebSocketUpgrade)
            {
                // WebSocket connection: copy raw bytes in both directions
                // until either side fails.
                var toRemote = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var chunk = ReadChunkSsl(ssl);
                            socket.Write(chunk, 0, chunk.Length);
                            socket.Flush();
                        }
                    }
                    catch { }
                });
                var toClient = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var chunk = ReadChunkNetwork(socket);
                            ssl.Write(chunk);
                            ssl.Flush();
                        }
                    }
                    catch { }
                });
                // Wait for either direction to fail.
                System.Threading.Tasks.Task.WhenAny(toRemote, toClient).GetAwaiter().GetResult();
                try { ssl.Close(); } catch { }
                try { socket.Close(); } catch { }
                try { System.Threading.Tasks.Task.WaitAll(new[] { toRemote, toClient }, 2000); } catch { }
                return;
            }

            // HTTP: read response, write back, done.
            var resp = ReadHttpResponseSsl(ssl, initialText.StartsWith("HEAD ", StringComparison.Ordinal));
            socket.Write(resp, 0, resp.Length);
            socket.Flush();
        }
        catch
        {
            /* abort the whole handler */
        }
        finally
        {
            // Also runs after the WebSocket return. Each close is wrapped, so closing a second
            // time is harmless.
            try { ssl?.Close(); } catch { }
            try { remoteTcp?.Close(); } catch { }
            try { client.Close(); } catch { }
        }
    }

    public string? LastTlsError => lastTlsError;

    private (SslStream sslSocket, TcpClient tcpClient)? OpenRemote()
    {
        var tcpClient = new TcpClient();
        try
        {
            tcpClient.NoDelay = true;
            // Only IPv4 addresses are used. A host name with no A record throws, and the message
            // ends up in lastTlsError.
            var addr = IPAddress.TryParse(remoteHost, out var parsed)
                ? parsed
                : System.Linq.Enumerable.FirstOrDefault(
                    Dns.GetHostAddresses(remoteHost),
                    a => a.AddressFamily == AddressFamily.InterNetwork)
                  ?? throw new Exception($"No IPv4 for {remoteHost}");
            // The configured TLS host name is used as the TLS target host name.
            tcpClient.Connect(new IPEndPoint(addr, remotePort));
            // leaveInnerStreamOpen is false, so closing the SslStream also closes the
            // NetworkStream.
            var ssl = new SslStream(tcpClient.GetStream(), false);
            ssl.AuthenticateAsClient(tlsHostName);
            // This is shared by all connection threads; the last handshake to finish sets the
            // value.
            lastTlsError = null;
            return (ssl, tcpClient);
        }
        catch (Exception ex)
        {
            lastTlsError = ex.GetBaseException().Message;
            try { tcpClient.Close(); } catch { }
            return null;
        }
    }

    private static byte[] ReadChunkNetwork(NetworkStream socket)
    {
        var buf = new byte[65535];
        // The sleep only delays the Read, which blocks anyway until data or close.
        if (!socket.DataAvailable) Thread.Sleep(5);
        var n = socket.Read(buf, 0, buf.Length);
        if (n == 0) throw new IOException("Connection closed by peer");
        var chunk = new byte[n];
        Buffer.BlockCopy(buf, 0, chunk, 0, n);
        return chunk;
    }

    /// <summary>
    /// Accumulate reads from the TLS stream while each read fills the whole
    /// buffer; stop at the first short read and return what was collected.
    /// </summary>
    private static byte[] ReadChunkSsl(SslStream socket)
    {
        var buf = new byte[8192];
        using var ms = new MemoryStream();
        var n = -1;
        // A read that fills the buffer suggests more data is pending. With 20000 bytes waiting,
        // reads return 8192, 8192 and 3616, and all 20000 are returned together.
        while (n != 0)
        {
            n = socket.Read(buf, 0, buf.Length);
            if (n > 0) ms.Write(buf, 0, n);
            if (n < buf.Length) break;  // TLS has no more right now
        }
        // Empty only when the first Read returned 0, meaning the peer closed.
        if (ms.Length == 0) throw new IOException("Connection closed by peer");
        return ms.ToArray();
    }

    // -------- HTTP-aware framing helpers -----------

    /// <summary>
    /// Read the initial request from the client. The full header block is
    /// needed BEFORE forwarding the bytes, because only then can we check for
    /// `Sec-WebSocket-Key` and decide whether to switch to byte-copy mode.
    ///
    /// Strategy: read bytes until HttpMessageComplete says we have a
    /// complete HTTP request (handles Content-Length and chunked bodies).
    /// If data arrives but the message isn't complete, keep reading.
    /// </summary>
    private static byte[] ReadHttpRequest(NetworkStream socket)
    {
        using var ms = new MemoryStream();
        var buf = new byte[65535];
        int idle = 0;  // iterations with no data
        // idle resets whenever data arrives, so the 100 × 5 ms ≈ 500 ms limit is a silence budget,
        // not a total.
        const int maxIdle = 100;  // ~500ms read budget for initial request

        while (idle < maxIdle)
        {
            if (!socket.DataAvailable && ms.Length == 0)
            {
                Thread.Sleep(5);
                idle++;
                continue;
            }
            if (!socket.DataAvailable)
            {
                // No more data right now; if we already have a complete
                // request we're done, otherwise wait briefly.
                if (HttpMessageComplete(ms.ToArray(), treatWebsocketUpgradeAsComplete: true))
                    return ms.ToArray();
                Thread.Sleep(5);
                idle++;
                continue;
            }

            idle = 0;
            var n = socket.Read(buf, 0, buf.Length);
            // If the client closes mid-request, the partial bytes are returned below.
            if (n == 0) break;
            ms.Write(buf, 0, n);

            if (HttpMessageComplete(ms.ToArray(), treatWebsocketUpgradeAsComplete: true))
                return ms.ToArray();
        }

        // Silence with nothing received aborts the handler through the IOException.
        if (ms.Length == 0) throw new IOException("peer closed");
        return ms.ToArray();
    }

    /// <summary>
    /// Read an HTTP response from SslStream until the message is complete.
    /// SslStream decrypts TLS records as it reads them, so calling
    /// socket.Read() returns plaintext chunks immediately. We loop until
    /// HttpMessageComplete says we have the full response body. A response to a HEAD request
    /// has no body, so there the end of the header block completes it.
    /// </summary>
    private static byte[] ReadHttpResponseSsl(SslStream socket, bool headRequest)
    {
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        const int timeout = 30_000;
        // The 30 s timeout applies to each Read, not the whole response. When it expires the
        // handler aborts and the client gets nothing.
        socket.ReadTimeout = timeout;

        // Use blocking reads; SslStream decrypts TLS records transparently.
        // Keep reading until the HTTP message is complete (honours Content-Length and chunked).
        do
        {
            var n = socket.Read(buf, 0, buf.Length);
            // If the server closes, whatever has arrived is returned even when incomplete.
            if (n == 0)
                break;
            ms.Write(buf, 0, n);
        }
        while (headRequest ? IndexOfDoubleCrLf(ms.ToArray()) < 0 : !HttpMessageComplete(ms.ToArray(), treatWebsocketUpgradeAsComplete: false));

        return ms.ToArray();
    }

    /// <summary>
    /// True when `data` contains a complete HTTP request or response.
    /// - Looks for "\r\n\r\n" terminator
    /// - Reads Content-Length and verifies enough bytes follow.
    /// - Reads Transfer-Encoding: chunked and verifies final "0\r\n\r\n".
    /// - If treatWebsocketUpgradeAsComplete and there's a Sec-WebSocket-Key
    ///   header, the header block end is enough (upgrade has no body).
    /// </summary>
    private static bool HttpMessageComplete(byte[] data, bool treatWebsocketUpgradeAsComplete)
    {
        // Fewer than 4 bytes cannot hold "\r\n\r\n".
        if (data.Length < 4) return false;

        var headerEnd = IndexOfDoubleCrLf(data);
        if (headerEnd < 0) return false;

        var bodyStart = headerEnd + 4;

        var headerText = Encoding.ASCII.GetString(data, 0, headerEnd);
        var lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);
        var isWebSocketUpgrade = false;
        var isChunked = false;
        var contentLength = -1;

        foreach (var line in lines)
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                // The last parseable Content-Length wins; values that don't parse are ignored.
                if (int.TryParse(line.AsSpan("Content-Length:".Length).Trim(), out var len))
                    contentLength = len;
            }
            else if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase))
            {
                if (line.Contains("chunked", StringComparison.OrdinalIgnoreCase))
                    isChunked = true;
            }
            else if (treatWebsocketUpgradeAsComplete &&
                     line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
            {
                isWebSocketUpgrade = true;
            }
        }

        // Responses pass false, so a 101 reply is judged by its length headers like any other.
        if (isWebSocketUpgrade) return true;

        // A 304 reply has no body, whatever its length headers say.
        var statusParts = lines[0].Split(' ');
        if (statusParts.Length > 1 && statusParts[0].StartsWith("HTTP/", StringComparison.Ordinal) && statusParts[1] == "304")
            return true;

        if (isChunked)
        {
            // Terminal chunk: "0\r\n" on its own line followed by "\r\n"
            if (data.Length >= bodyStart + 5)
            {
                var tail = Encoding.ASCII.GetString(data, Math.Max(bodyStart, data.Length - 7), Math.Min(7, data.Length - bodyStart));
                if (tail.Contains("0\r\n\r\n"))
                    return true;
            }
            return false;
        }

        // Covers bodyless requests such as a plain GET. A response without length headers is
        // likewise complete at its header end.
        if (contentLength < 0)
            // No body headers: treat the header terminator as the
            // completion boundary.
            return true;

        // Content-Length counts body bytes only. With the header end at 100, the body starts at
        // 104, and Content-Length 20 needs 124 bytes.
        return data.Length >= bodyStart + contentLength;
    }

    private static int IndexOfDoubleCrLf(byte[] data)
    {
        // The bound keeps i + 3 inside the array.
        for (int i = 0; i < data.Length - 3; i++)
        {
            if (data[i] == 0x0D && data[i + 1] == 0x0A && data[i + 2] == 0x0D && data[i + 3] == 0x0A)
                return i;
        }
        return -1;
    }

    internal static byte[] StampLauncherSession(byte[] data, string? sessionId, int worldId)
    {
        // Input that is not stamped is returned as the same array.
        if (string.IsNullOrEmpty(sessionId) || data.Length == 0 || !LooksLikeHttp(data))
            return data;
        // The headers go right after the request line. "GET / HTTP/1.1\r\nHost: x" becomes "GET /
        // HTTP/1.1\r\nX-S76-Launcher: id\r\nx-s76-world-id: 1\r\nHost: x".
        var eol = IndexOfCrLf(data);
        if (eol < 0)
            return data;
        // ASCII encoding turns any non-ASCII character in the session id into '?'.
        var inject = Encoding.ASCII.GetBytes(
            "\r\nX-S76-Launcher: " + sessionId +
            (worldId > 0 ? $"\r\nx-s76-world-id: {worldId}" : ""));
        var stamped = new byte[data.Length + inject.Length];
        Buffer.BlockCopy(data, 0, stamped, 0, eol);
        Buffer.BlockCopy(inject, 0, stamped, eol, inject.Length);
        Buffer.BlockCopy(data, eol, stamped, eol + inject.Length, data.Length - eol);
        return stamped;
    }

    private static bool LooksLikeHttp(byte[] data)
    {
        // Each method keeps its trailing space and is compared byte by byte and case-sensitively,
        // so "GETX" or "get " do not count.
        foreach (var method in HttpMethods)
        {
            if (data.Length < method.Length) continue;
            var match = true;
            for (var i = 0; i < method.Length; i++)
                if (data[i] != (byte)method[i]) { match = false; break; }
            if (match) return true;
        }
        return false;
    }

    private static int IndexOfCrLf(byte[] data)
    {
        for (var i = 0; i < data.Length - 1; i++)
            if (data[i] == 0x0D && data[i + 1] == 0x0A)
                return i;
        return -1;
    }

    public void Dispose()
    {
        // Cleared before Stop so AcceptLoop treats the resulting exception as shutdown.
        // Connections already open keep running.
        running = false;
        Connected = false;
        try { listener?.Stop(); } catch { }
        listener = null;
    }
}
