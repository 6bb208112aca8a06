using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Server76.Logic.Common;

namespace Server76.Common
{
    /// <summary>
    /// The client's way to a remote server: a plain listener on 127.0.0.1:LocalHttpPort, each of
    /// whose connections goes on over TLS to the server's HTTPS port (its self-made certificate is
    /// accepted, as the launcher's other clients of a server accept it). An HTTP request gets the
    /// launcher session (X-S76-Launcher) and the picked world (x-s76-world-id) stamped after its
    /// request line; then bytes pass both ways until one side closes, so a WebSocket stays open.
    /// </summary>
    public sealed class RemoteConnectionRelay : IDisposable
    {
        private static readonly string[] HttpMethods = { "GET ", "POST ", "PUT ", "HEAD ", "DELETE ", "OPTIONS ", "PATCH " };

        private readonly string remoteHost;
        private readonly int remotePort;
        private readonly string launcherSessionId;
        private readonly int worldId;
        private TcpListener listener;

        public ushort LocalPort { get; }
        public bool Connected { get; private set; }
        /// <summary>Why the last attempt to reach the server failed.</summary>
        public string LastError { get; private set; }

        public RemoteConnectionRelay(string remoteHost, int remotePort, ushort localPort, string launcherSessionId, int worldId)
        {
            this.remoteHost = remoteHost;
            this.remotePort = remotePort;
            this.launcherSessionId = launcherSessionId;
            this.worldId = worldId;
            LocalPort = localPort;
        }

        /// <summary>Reaches the server once (TCP and TLS), then listens; false when the server can't be reached.</summary>
        public bool Connect()
        {
            try
            {
                OpenRemote().GetAwaiter().GetResult().Dispose();
            }
            catch (Exception ex) when (ex is SocketException or IOException or AuthenticationException)
            {
                LastError = ex.GetBaseException().Message;
                Logging.Write(LogLevel.Error, "Relay could not reach {0}:{1} ({2})", remoteHost, remotePort, LastError);
                return false;
            }
            listener = new TcpListener(IPAddress.Loopback, LocalPort);
            listener.Start();
            Connected = true;
            Logging.Write(LogLevel.Informational, "Relay listening on localhost:{0}, forwarding to {1}:{2}", LocalPort, remoteHost, remotePort);
            _ = AcceptLoop(listener);
            return true;
        }

        /// <summary>GET of a server path through the relay, as the game would send it; returns the answer's body.</summary>
        public async Task<string> WriteRemote(string path)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return await http.GetStringAsync($"http://127.0.0.1:{LocalPort}/{path.TrimStart('/')}");
        }

        private async Task AcceptLoop(TcpListener listening)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listening.AcceptTcpClientAsync(); }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(() => Forward(client));
            }
        }

        private async Task Forward(TcpClient client)
        {
            using (client)
            {
                SslStream remote;
                try { remote = await OpenRemote(); }
                catch (Exception ex) when (ex is SocketException or IOException or AuthenticationException)
                {
                    LastError = ex.GetBaseException().Message;
                    return;
                }
                using (remote)
                {
                    NetworkStream local = client.GetStream();
                    Task up = null, down = null;
                    try
                    {
                        byte[] head = await ReadHead(local);
                        if (head.Length == 0) return;
                        await remote.WriteAsync(Stamp(head));
                        up = local.CopyToAsync(remote);
                        down = remote.CopyToAsync(local);
                        await Task.WhenAny(up, down);
                    }
                    catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
                    remote.Close();
                    client.Close();
                    // The other direction ends on the closed streams.
                    try { await Task.WhenAll(up ?? Task.CompletedTask, down ?? Task.CompletedTask); }
                    catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
                }
            }
        }

        private async Task<SslStream> OpenRemote()
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                await tcp.ConnectAsync(remoteHost, remotePort);
                var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
                await ssl.AuthenticateAsClientAsync(remoteHost);
                return ssl;
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
        }

        /// <summary>What the client sent first; for HTTP, read on up to the end of the request line.</summary>
        private static async Task<byte[]> ReadHead(NetworkStream local)
        {
            var head = new MemoryStream();
            var buffer = new byte[8192];
            do
            {
                int read = await local.ReadAsync(buffer);
                if (read == 0) break;
                head.Write(buffer, 0, read);
            }
            while (LooksLikeHttp(head.GetBuffer(), (int)head.Length) && IndexOfCrLf(head.GetBuffer(), (int)head.Length) < 0 && head.Length < 65536);
            return head.ToArray();
        }

        private byte[] Stamp(byte[] data)
        {
            int eol = IndexOfCrLf(data, data.Length);
            if (!LooksLikeHttp(data, data.Length) || eol < 0)
                return data;
            Logging.Write(LogLevel.Informational, "Client Relay HTTP Request-Line: {0}", Encoding.ASCII.GetString(data, 0, eol));
            byte[] inject = Encoding.ASCII.GetBytes("\r\nX-S76-Launcher: " + launcherSessionId
                + (worldId > 0 ? $"\r\nx-s76-world-id: {worldId}" : ""));
            var stamped = new byte[data.Length + inject.Length];
            Buffer.BlockCopy(data, 0, stamped, 0, eol);
            Buffer.BlockCopy(inject, 0, stamped, eol, inject.Length);
            Buffer.BlockCopy(data, eol, stamped, eol + inject.Length, data.Length - eol);
            return stamped;
        }

        private static bool LooksLikeHttp(byte[] data, int length)
        {
            string start = Encoding.ASCII.GetString(data, 0, Math.Min(length, 8));
            return HttpMethods.Any(method => start.StartsWith(method, StringComparison.Ordinal));
        }

        private static int IndexOfCrLf(byte[] data, int length)
        {
            for (int i = 0; i < length - 1; i++)
                if (data[i] == '\r' && data[i + 1] == '\n')
                    return i;
            return -1;
        }

        public void Dispose()
        {
            Connected = false;
            listener?.Stop();
            listener = null;
        }
    }
}
