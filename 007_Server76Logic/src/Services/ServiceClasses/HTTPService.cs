using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses.HTTPShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Server76.Logic.Services.ServiceClasses
{
	/// <summary>
	/// Plain-text listener: serves routed web requests, answers refused connections with 403 and
	/// hands websocket upgrades to Pushy for push notifications.
	/// </summary>
	public class HTTPService : ServiceBase
	{
		private Socket serverSocket;

		private Thread task;

        private WebRoutingService routingService;
        private Pushy pushy;

        public bool IsRunning { get; internal set; }

		private uint requestNumber = 0;

        public HTTPService()
        {
        }

        public override void Init()
        {
            // Init must run before Bind, because the connection handlers use routingService and
            // pushy without null checks.
            routingService = ServiceHost.GetService<WebRoutingService>();
            pushy = new Pushy();
        }

        public override void Dispose()
        {
            base.Dispose();
            // IsRunning is cleared before the socket closes, so the accept loop, woken when Accept
            // throws on the closed socket, sees false and ends instead of retrying.
            IsRunning = false;

            Thread.Sleep(100);

            try
            {
                serverSocket?.Close();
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
				// Up to 128 pending connections can wait in the queue while the accept thread is
				// busy.
				serverSocket.Listen(128);
			}
            catch (Exception ex)
			{
				Logging.Write(LogLevel.Error, "Failed to bind port for HTTP server, port {0}, error {1}", port, ex);

				serverSocket?.Dispose();
				serverSocket = null;
				IsRunning = false;

				throw new InvalidOperationException($"Could not bind HTTP listener on port {port}.", ex);
			}

            // Set only after a successful bind; a failed Bind throws and never starts the accept
            // thread.
            IsRunning = true;

			task = new Thread(() =>
			{
				while (IsRunning)
				{
					try
					{
						// Accept blocks until a client connects; any exception is swallowed below
						// and the loop keeps accepting while IsRunning holds.
						Socket socket = serverSocket.Accept();
						// Ensure we only accept connections from the permitted connection scope.
						if (NetworkScopeHelper.CanConnect(((IPEndPoint)socket.RemoteEndPoint).Address))
						{
							// Each permitted connection runs on a pool thread so a slow client
							// cannot hold up Accept.
							ThreadPool.QueueUserWorkItem(HandleSocket, socket);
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

			Logging.Write(LogLevel.Init, $"HTTP socket server created on port {port}");
		}

		private void DisconnectSocket(Socket socket)
        {
			try
			{
				Logging.Write(LogLevel.Init, "HTTP socket connected from {0} denied due to scope.", socket.RemoteEndPoint.ToString());
				// The NetworkStream owns the socket, so disposing it after the 403 closes the
				// refused connection.
				if (socket != null && this.serverSocket.IsBound)
				{
					using (NetworkStream networkStream = new NetworkStream(socket, true))
					{
						// Send HTTP 403, unauthorized, to client.
						byte[] response = HTMLHelpers.GetHttpResponse(403, "text/html", null, false);
						networkStream.Write(response, 0, response.Length);
						networkStream.Flush();
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Write(LogLevel.Error, "Error during HTTP disconnect: {0}", ex);
				return;
			}
		}

		private void HandleSocket(object socketRef)
		{
			Socket socket = (Socket)socketRef;

			try
			{
				string incomingData = string.Empty;

				NetworkStream networkStream = null;
				// Captured before the increment so the Incoming and Outgoing log entries of one
				// request share a number. The counter wraps to 0 after 4294967295.
				uint localRequestNumber = requestNumber;

				if (socket != null && this.serverSocket.IsBound)
				{
					// Workaround to prevent the exception "Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host." that happens some times.
					Task.Delay(10).Wait();
					networkStream = new NetworkStream(socket, true);
					// There is no timeout: this waits until the client sends at least one byte.
					while (!networkStream.DataAvailable)
					{
						// Blocks until data arrives or the client closes the connection.
						if (socket.Poll(-1, SelectMode.SelectRead) && socket.Available == 0)
						{
							networkStream.Close();
							return;
						}
					}

					incomingData = HttpRequestReader.Read(networkStream);
					// Empty data is only logged; its zero length skips handling below and the
					// connection is closed.
					if (incomingData == string.Empty)
					{
						// Something went wrong when getting the data, this is our fallback.
						Logging.Write(LogLevel.Error, "[HTTP] Empty incoming data");
					}
					Logging.Write(LogLevel.UnhandledRequest, "HTTP Incoming ({0}) - {1}\r\n\r\n", localRequestNumber, MultiNode.NodeControlLogging.Redact(incomingData));

					requestNumber++;
				}

				bool keepConnectionOpen = false;
				if (networkStream != null && incomingData.Length > 0)
				{
                    // The header name is matched anywhere in the request text.
                    if (!incomingData.Contains("Sec-WebSocket-Key"))
                    {
						IPEndPoint ipep = (IPEndPoint)socket.RemoteEndPoint;
						// MapToIPv4 gives the routes a dotted IPv4 origin string.
						HandleHTTPMessage(incomingData, ipep.Address.MapToIPv4().ToString(), networkStream, localRequestNumber);
						socket.Close();
					}
                    else
                    {
						pushy.HandleWSSMessage(incomingData, networkStream, networkStream);
						// Pushy keeps this stream for later notifications, so it must not be
						// closed here.
						keepConnectionOpen = true;
					}				
				}
				if (keepConnectionOpen == false)
				{
					if (networkStream != null)
					{
						networkStream.Close();
					}
					socket.Close();
				}
			}
			catch (Exception ex)
			{
				Logging.Write(LogLevel.Error, "Error during HTTP call :: {0}", ex);
				socket?.Dispose();
			}
		}

		public void SendPushyNotification(AccountSession session, ushort system, ushort message, string json, string origin)
		{
			// A null session or one without a push socket sends nothing and raises no error.
			Stream socket = session?.PushySocket;
			if (socket == null)
			{
				return;
			}

			try
			{
				pushy.SendNotification(socket, system, message, json);
			}
			catch (Exception ex)
			{
				// Failures are logged, not thrown, so the caller is not told the push failed.
				Logging.Write(LogLevel.Error, "Failed to push notification (sys {0} msg {1}) to account {2}, origin {3}: {4}", system, message, session.AccountInfo?.Id, origin, ex.Message);
			}
		}

		public void SendPushy(Stream socket, string dataToSend, AccountSession session, string origin)
		{
			// Sending to the session's BethesdaSocket sends to every entry of BethesdaSockets; any
			// other stream gets the message alone. The session must not be null.
			Stream[] targets = ReferenceEquals(socket, session.BethesdaSocket)
				? session.BethesdaSockets
				: new[] { socket };

			int delivered = 0;
			foreach (Stream target in targets)
			{
				if (target == null)
				{
					continue;
				}

				try
				{
					byte[] header = pushy.GetFrameFromString(dataToSend, Pushy.EOpcodeType.Binary);
					Pushy.SafeWrite(target, header);
					delivered++;
				}
				catch (Exception ex)
				{
					// The failed connection is dropped from the session so later sends skip it;
					// remaining targets are still tried.
					session.RemoveBethesdaSocket(target);
					Logging.Write(LogLevel.Error, "Failed to send Pushy to connection for session {0}, account {1}, origin {2}: {3}",
						session.SessionId, session.AccountInfo.Id, origin, ex.Message);
				}
			}

			// Counts only targets whose write did not throw.
			if (delivered > 0)
			{
				Logging.Write(LogLevel.Warning, "Sent Pushy to {0} connection(s) for session {1}, account {2}, origin {3}",
					delivered, session.SessionId, session.AccountInfo.Id, origin);
			}
			else
			{
				Logging.Write(LogLevel.Error, "Tried to send message {0} to socket - but socket no longer exists!", dataToSend);
			}
		}

		private void HandleHTTPMessage(string incomingData, string origin, NetworkStream networkStream, uint requestNumber)
		{
			byte[] networkResponse = null;

			Dictionary<string, string> customHeaders = new Dictionary<string, string>();
			(string method, string resource, Dictionary<string, string> parameters, string content, Dictionary<string, string> headers) = routingService.ParseURL(incomingData);

			// An unparsable request gets no response; the caller then closes the connection.
			if (method == "")
			{
				return;
			}
			// Substring match, so "/tex/a.dds" and "/a.dds.bak" both go to ReturnDDSFile instead
			// of the router.
			if (resource.Contains(".dds"))
			{
				networkResponse = routingService.Systems.ReturnDDSFile(customHeaders, resource);
			}
			else if (method != "WSS")
			{
				HTTPResponsePacket httpResponse = routingService.CallRoute(origin, "HTTP", method, resource, headers, content, parameters, requestNumber);
				string receivedData = httpResponse.Response;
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
						// A repeated key keeps the last value instead of making Add throw.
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
					// The body is replaced but the status code still comes from the route's
					// packet.
					receivedData = WebRoutingService.EmptyFailResponse;
				}
				using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes($"{receivedData}")))
				{
					networkResponse = HTMLHelpers.GetHttpResponse(httpResponse.StatusCode, mimeType, stream, false, customHeaders);
				}
				if (networkResponse == null)
				{
					networkResponse = HTMLHelpers.GetHttpResponse(404, "text/html", null, false, customHeaders);
				}
				Logging.Write(LogLevel.UnhandledRequest, "HTTP Outgoing ({0}) - {1}\r\n\r\n", requestNumber, MultiNode.NodeControlLogging.RedactResponse(resource, Encoding.UTF8.GetString(networkResponse)));
			}
			// If the client has already disconnected, the response is dropped without an error.
			if (networkStream != null
				&& networkStream.Socket != null
				&& networkStream.Socket.Connected
				&& networkResponse != null)
			{
				networkStream.Write(networkResponse, 0, networkResponse.Length);
				networkStream.Flush();
			}
		}
	}
}
