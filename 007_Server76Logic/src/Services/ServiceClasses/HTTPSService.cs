/*
 * Runs a TLS-over-TCP listener. Bind opens a socket on the address chosen by NetworkScopeHelper,
 * then a dedicated thread accepts connections while IsRunning is true. Clients outside the
 * permitted scope get a 403; the rest go to HandleSocket on their own task. HandleSocket waits for
 * the first bytes, completes the TLS handshake with RSACertificate and reads one request.
 * WebSocket upgrades go to Pushy, data without "HTTP/1.1" goes to ChatService, and everything else
 * goes through WebRoutingService to build an HTTP response. Init must run before Bind so these
 * collaborators exist.
 */
using Server76.Logic.Common;
using static Server76.Logic.Common.Certification;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.Services.ServiceClasses.HTTPShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	namespace Server76.Logic.Services.ServiceClasses
{
	public class HTTPSService : ServiceBase
	{
		/// <summary>
		/// Null before Bind, after a failed bind and after Dispose.
		/// </summary>
		private Socket serverSocket;

		private Thread task;

		private WebRoutingService routingService;
		private Pushy pushy;
		private ChatService chatService;

        public bool IsRunning { get; internal set; }

		/// <summary>
		/// Reports 0 when there is no socket or its local endpoint is not an IPEndPoint.
		/// </summary>
		internal int BoundPort => (serverSocket?.LocalEndPoint as IPEndPoint)?.Port ?? 0;

		/// <summary>
		/// Tags log lines so an incoming request and its outgoing response share one number.
		/// </summary>
		private uint requestNumber = 0;

		public HTTPSService()
		{
		}

        public override void Init()
        {
            pushy = new Pushy();
            routingService = ServiceHost.GetService<WebRoutingService>();
            chatService = ServiceHost.GetService<ChatService>();
        }

        public override void Dispose()
        {
            base.Dispose();
            // Clearing the flag first lets the accept loop stop once Close makes the blocked
            // Accept throw.
            IsRunning = false;

            Thread.Sleep(100);

            // Close throws if Bind never created a socket; the catch makes Dispose tolerate that.
            try
			{
                serverSocket.Close();
                serverSocket.Dispose();
			}
			catch { }

            task = null;
            serverSocket = null;
        }

        public void Bind(int port)
		{
            try
            {
				// Retrieve network interface IP selected for event connections.
				IPAddress ip = NetworkScopeHelper.GetNetworkConnectionScope();
				IPEndPoint host = new IPEndPoint(ip, port);

				// Attempt to bind to the network interface. If we fail, we do not want to continue event port listening. User will need to correct their configuration and restart the server.
				serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
				serverSocket.ReceiveBufferSize = 4096;
				serverSocket.SendBufferSize = 4096;
				serverSocket.LingerState.Enabled = true;
				serverSocket.LingerState.LingerTime = 1;
				// Linux refuses to bind a port that the last run's closed connections still hold in
				// TIME_WAIT unless SO_REUSEADDR (SOL_SOCKET 1, option 2) is set; a restart reuses the port.
				if (OperatingSystem.IsLinux())
					serverSocket.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));
				serverSocket.Bind(host);
				// Up to 128 pending connections can queue before Accept takes them.
				serverSocket.Listen(128);
			}
			catch (Exception ex)
			{
				Logging.Write(LogLevel.Error, "Failed to bind port for HTTPS server, port {0}, error {1}", port, ex);

				// Leaves the service unbound and not running, then rethrows so the caller sees the
				// failure.
				serverSocket?.Dispose();
				serverSocket = null;
				IsRunning = false;

				throw new InvalidOperationException($"Could not bind HTTPS listener on port {port}.", ex);
			}

            IsRunning = true;

			// Exceptions inside the loop are swallowed so one failed accept does not end
			// listening; after Dispose the loop ends on its next IsRunning check.
			task = new Thread(() =>
			{
				while (IsRunning)
				{
					try
					{
						Socket socket = this.serverSocket.Accept();
                        // Ensure we only accept connections from the permitted connection scope.
                        if (NetworkScopeHelper.CanConnect(((IPEndPoint)socket.RemoteEndPoint).Address))
                        {
							// Each connection runs on its own task, so a slow handshake does not
							// block further accepts.
							Server76.Common.SafeTask.Start(() => HandleSocket(socket));
						}
                        else
                        {
							// Disconnect blocked connection.
							DisconnectSocket(socket);
                        }
					}
					catch { }
				}
			});

			task.Start();

			Logging.Write(LogLevel.Init, $"HTTPS socket server created on port {port}");
		}

		private void DisconnectSocket(Socket socket)
        {
			Logging.Write(LogLevel.Init, "HTTPS socket connected from {0} denied due to scope.", socket.RemoteEndPoint.ToString());
			if (socket != null && this.serverSocket.IsBound)
			{
				// The stream owns the socket, so disposing it also closes the connection.
				using (NetworkStream networkStream = new NetworkStream(socket, true))
				{
					// Send HTTP 403, unauthorized, to client.
					byte[] response = HTMLHelpers.GetHttpResponse(403, "text/html", null, false);
					networkStream.Write(response, 0, response.Length);
					networkStream.Flush();
				}
			}
		}

        private void HandleSocket(Socket socket)
        {
            try
			{
				string incomingData = string.Empty;

				NetworkStream networkStream = null;
				SslStream sslStream = null;
				// Captured before the increment below so this connection's log lines keep one
				// number.
				uint localRequestNumber = requestNumber;

				if (socket != null && this.serverSocket.IsBound)
				{
					// Workaround to prevent the exception "Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host." that happens some times.
					Task.Delay(10).Wait();
					networkStream = new NetworkStream(socket, true);
					// Poll(-1) waits without a timeout; readable with zero bytes available means
					// the peer closed, so the connection is dropped before any TLS work.
					while (!networkStream.DataAvailable)
					{
						// Blocks until data arrives or the client closes the connection.
						if (socket.Poll(-1, SelectMode.SelectRead) && socket.Available == 0)
						{
							networkStream.Close();
							return;
						}
					}


					sslStream = new SslStream(networkStream, false);
					// No client certificate is requested and no revocation check is made.
					sslStream.AuthenticateAsServer(RSACertificate.Certificate, false, false);

					incomingData = HttpRequestReader.Read(sslStream);
					// Processing continues with the empty string, which lacks "HTTP/1.1" and so
					// reaches the chat path.
					if (incomingData == string.Empty)
					{
						// Something went wrong when getting the data, this is our fallback.
						Logging.Write(LogLevel.Error, "[HTTPS] Empty incoming data");
					}
					Logging.Write(LogLevel.UnhandledRequest, "HTTPS Incoming ({0}) - {1}\r\n\r\n", localRequestNumber, MultiNode.NodeControlLogging.Redact(incomingData));
                    requestNumber++;
				}

				if (sslStream != null)
				{
					bool shouldClose = true;
                    // A WebSocket upgrade is detected only by this header name appearing anywhere
                    // in the request text.
                    if (!incomingData.Contains("Sec-WebSocket-Key"))
                    {
						IPEndPoint ipep = (IPEndPoint)socket.RemoteEndPoint;
                        shouldClose = HandleHTTPSMessage(incomingData, ipep.Address.MapToIPv4().ToString(), sslStream, networkStream, localRequestNumber);
                    }
					else
					{
						// Pushy keeps using the streams, so they must not be closed here.
						shouldClose = false;
						pushy.HandleWSSMessage(incomingData, sslStream, networkStream);
					}
					// Only when HandleHTTPSMessage returns true are the TLS stream, network stream
					// and socket all closed.
					if (shouldClose)
					{
						sslStream.Close();
						networkStream.Close();
						socket.Close();
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Write(LogLevel.Error, "Error during HTTPS call :: {0}", ex);
				// Any failure, including a failed handshake, ends in disposing the socket.
				socket?.Dispose();
			}
		}

		/// <summary>
		/// Returning true makes HandleSocket close the connection; only the chat path returns
		/// false, because ChatService keeps the streams.
		/// </summary>
		private bool HandleHTTPSMessage(string incomingData, string origin, SslStream sslStream, NetworkStream networkStream, uint requestNumber)
		{
			byte[] networkResponse = null;

			bool keepOpen = true;
			Dictionary<string, string> customHeaders = new Dictionary<string, string>();
			// Data without "HTTP/1.1" anywhere in it is handed to ChatService instead of the
			// router.
			if (!incomingData.Contains("HTTP/1.1"))
			{
				chatService.Process(sslStream, networkStream, incomingData);
				keepOpen = false;
				return keepOpen;
			}
			(string method, string resource, Dictionary<string, string> parameters, string content, Dictionary<string, string> headers) = routingService.ParseURL(incomingData);
			// An unparsable request writes nothing, and the connection is closed by the caller.
			if (method == "")
			{
				return keepOpen;
			}
			// Any resource containing ".dds" is served as a file, bypassing route handlers and
			// their headers.
			if (resource.Contains(".dds"))
			{
				networkResponse = routingService.Systems.ReturnDDSFile(customHeaders, resource);
			}
			else
			{
				HTTPResponsePacket httpResponse = routingService.CallRoute(origin, "HTTPS", method, resource, headers, content, parameters, requestNumber);
				string receivedData = httpResponse.Response;
				// Route handlers that set no MIME type get JSON.
				string mimeType = "application/json";
				if (!string.IsNullOrEmpty(httpResponse.MimeType))
				{
					mimeType = httpResponse.MimeType;
				}
				if (httpResponse.Headers != null)
				{
					// Here we handle responses with headers from services. This has to be manually handled here and in HTTPSService since we wont be receiving a valid complete response.
					foreach (KeyValuePair<string, string> header in httpResponse.Headers)
					{
						if (customHeaders.ContainsKey(header.Key))
						{
							customHeaders[header.Key] = header.Value;
						}
						else
						{
							customHeaders.Add(header.Key, header.Value);
						}
					}
				}
				if (receivedData == null)
				{
					Logging.Write(LogLevel.Error, "Unknown HTTPS request - Method {0}, URL {1}, Parameters {2}", method, resource, parameters);
					// An unknown route is logged and answered with the shared failure body instead
					// of nothing.
					receivedData = WebRoutingService.EmptyFailResponse;
				}
				// The body is UTF-8 encoded and wrapped in a stream for the response builder.
				using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes($"{receivedData}")))
				{
					networkResponse = HTMLHelpers.GetHttpResponse(httpResponse.StatusCode, mimeType, stream, false, customHeaders);
				}
				if (networkResponse == null)
				{
					// If the builder returns nothing, a 404 with the same custom headers is sent.
					networkResponse = HTMLHelpers.GetHttpResponse(404, "text/html", null, false, customHeaders);
				}
			}

			// The full response, headers and body, is decoded as UTF-8 and redacted per resource
			// before logging.
			Logging.Write(LogLevel.UnhandledRequest, "HTTPS Outgoing ({0}) - {1}\r\n\r\n", requestNumber, MultiNode.NodeControlLogging.RedactResponse(resource, Encoding.UTF8.GetString(networkResponse)));
			sslStream.Write(networkResponse, 0, networkResponse.Length);
			sslStream.Flush();

			return keepOpen;
		}
	}
}
