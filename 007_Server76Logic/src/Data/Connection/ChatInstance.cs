/*
 * Serves one chat client over a TLS stream, starting from the text that opened the connection.
 * Start runs a background thread that loops until isRunning is cleared. Before authentication, an
 * opening JOIN is answered with AUTH2; otherwise an incoming AUTH2 message sets the name. After
 * that, each message read by ReadBytes is either an update ping answered directly or a
 * colon-separated command passed to the parent service, whose result is written back. ReadBytes
 * clears isRunning when the peer closes or a read fails, which ends the loop.
 */
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;
using System.Net.Security;
using System.Net.Sockets;

namespace Server76.Logic.Data.Connection
{
    public class ChatInstance
    {
        /// <summary>
        /// The first message of the connection; it never changes, so while unauthenticated the JOIN
        /// check gives the same answer on every pass.
        /// </summary>
        private readonly string currentData;
        /// <summary>
        /// Shared between the loop thread and ReadBytes; once false, the loop ends after its
        /// current pass.
        /// </summary>
        private bool isRunning;

        public SslStream Stream { get; private set; }
        public NetworkStream NetStream { get; private set; }
        public ChatService Parent { get; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Key { get; private set; }
        public bool IsAuthenticated { get; private set; }

        /// <summary>
        /// Only stores its arguments; nothing is read or sent until Start is called.
        /// </summary>
        public ChatInstance(SslStream stream, NetworkStream networkStream, string incomingData, ChatService parent)
        {
            Logging.Write(LogLevel.Debug, "[CHAT] New request {0}", incomingData);
            Stream = stream;
            NetStream = networkStream;
            Parent = parent;
            currentData = incomingData;
            isRunning = true;
        }

        /// <summary>
        /// Returns at once; the loop runs on a background thread, so it does not keep the process
        /// alive.
        /// </summary>
        public void Start()
        {
            Thread handler = new(() =>
            {
                try
                {
                    Logging.Write(LogLevel.Debug, "[CHAT] Starting message loop for client {0}.", Name);
                    while (isRunning)
                    {
                        if (!IsAuthenticated)
                        {
                            // A JOIN that opened the connection is answered before anything more is read.
                            bool joinPending = currentData.StartsWith("JOIN");
                            byte[] incoming = joinPending ? Array.Empty<byte>() : ReadBytes(Stream, NetStream);
                            if (incoming.Length == 0 && !joinPending)
                                continue;
                            string incomingData = System.Text.Encoding.UTF8.GetString(incoming);
                            Logging.Write(LogLevel.Trace, "[CHAT] {0}", incomingData);
                            if (joinPending)
                            {
                                // A JOIN needs at least four colon-separated fields, as in
                                // JOIN:a:b:c; fewer throws, and the outer catch logs it and ends
                                // the loop.
                                string[] split = currentData.Split(':');
                                Name = split[1];
                                Version = split[2];
                                Key = split[3];
                                Logging.Write(LogLevel.Debug, "[CHAT] Received JOIN for {0}, version {1}, id key {2} Sending AUTH2:2.0", Name, Version, Key);
                                Stream.Write(System.Text.Encoding.UTF8.GetBytes("AUTH2"));
                                Stream.Flush();
                                IsAuthenticated = true;
                            }
                            else if (incomingData.StartsWith("AUTH2"))
                            {
                                // AUTH2 needs a second field for the name; without one, the
                                // exception ends the loop.
                                string[] split = incomingData.Split(':');
                                Name = split[1];

                                Logging.Write(LogLevel.Debug, "[CHAT] {0} has joined the chat service", Name);
                                IsAuthenticated = true;
                            }
                            else
                            {
                                Logging.Write(LogLevel.Debug, "[CHAT] Received {0} in unauthenticated state.", incomingData);
                            }
                        }
                        else
                        {
                            byte[] incoming = ReadBytes(Stream, NetStream);
                            if (incoming.Length == 0)
                                continue;
                            string incomingData = System.Text.Encoding.UTF8.GetString(incoming);
                            Logging.Write(LogLevel.Trace, "[CHAT] {0}", incomingData);
                            // The message must equal this text exactly; any extra bytes send it
                            // down the command path.
                            if (incomingData == ":UPDATE:")
                            {
                                Stream.Write(System.Text.Encoding.UTF8.GetBytes("UPDATE:"));
                            }
                            else
                            {
                                Logging.Write(LogLevel.Debug, "[CHAT] - Incoming: {0}", incomingData);
                                string[] split = incomingData.Split(':');
                                // Four or more fields are needed, but only the first three go to
                                // the parent; for example, a:b:c:d passes a, b and c.
                                if (split.Length > 3)
                                {
                                    var output = Parent.ParseChat(split[0], split[1], split[2], this);
                                    // The parent's output is sent back as one write, joined with
                                    // CRLF.
                                    Stream.Write(System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", output)));
                                    Stream.Flush();
                                }
                                else
                                {
                                    Logging.Write(LogLevel.Debug, "[CHAT] No output sent - got {0}", incomingData);
                                }
                            }
                        }
                        // A short pause between passes, including after an empty read.
                        Task.Delay(2).Wait();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as a failed write or a bad split, ends this client's
                    // loop with no retry.
                    Logging.Write(LogLevel.Error, "Error during ChatInstance Tick :: {0}", ex);
                }
            })
            {
                IsBackground = true,
                Name = "Chat"
            };
            handler.Start();
        }

        private byte[] ReadBytes(SslStream client, NetworkStream networkStream)
        {
            try
            {
                byte[] buffer = new byte[8192];
                int bytesRead = -1;
                using (MemoryStream memoryStream = new())
                {
                    // Reads 8192-byte chunks until a read returns fewer bytes than that. For
                    // example, 8192 and then 100 bytes gives 8292; a single 3000-byte read stops
                    // at once.
                    while (bytesRead != 0)
                    {
                        bytesRead = client.ReadAsync(buffer, 0, buffer.Length).Result;
                        if (bytesRead > 0)
                        {
                            memoryStream.Write(buffer, 0, bytesRead);
                        }
                        else if (bytesRead == 0)
                        {
                            // A zero-byte read means the peer closed the stream; the empty result
                            // then ends the loop.
                            isRunning = false;
                        }

                        if (bytesRead < buffer.Length)
                            break;
                    }
                    return memoryStream.ToArray();
                }
            }
            catch
            {
                // A failed read also stops the loop, and the empty result makes the caller skip
                // this pass.
                isRunning = false;
                return Array.Empty<byte>();
            }
        }
    }
}
