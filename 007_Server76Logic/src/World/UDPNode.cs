/*
 * Runs the game world's DTLS/UDP endpoint. HandlePacket reads the packet type from byte 2 of each
 * raw message and routes it: pings are answered at once, game messages go to the matching account
 * session, and token packets connect or drop a session. Connect and disconnect work does not run
 * on the caller's thread. It is queued onto one background thread that runs items one at a time,
 * in order. Bind starts that thread and the DTLS server, and Dispose stops both. PSK keys
 * registered through AddKey are the ones the ValidatePSK callback looks up.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Server76.Common;
using Server76.Logic.Data.UDPPacketTypes;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common._3rdParty.DTLS;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Common;

namespace Server76.Logic.World
{
    public sealed class UDPNode : IDisposable
    {
        private DtlsServer dtlsServer;
        private readonly Thread lifecycleThread;
        /// <summary>
        /// Bounded to 1024 pending actions, so a flood of connect or disconnect requests is
        /// rejected instead of growing memory.
        /// </summary>
        private readonly BlockingCollection<Action> lifecycle = new BlockingCollection<Action>(1024);
        /// <summary>
        /// Volatile so the worker thread sees the flag set by Dispose without taking a lock.
        /// </summary>
        private volatile bool stopping;
        private readonly WorldStateService worldState;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Lets other transport code run work on the same ordered lifecycle thread as connects and
        /// disconnects.
        /// </summary>
        internal void QueueTransportWork(Action action) => QueueLifecycle(action);

        private void QueueLifecycle(Action action)
        {
            // Dispose can call CompleteAdding between the stopping check and TryAdd, which makes
            // TryAdd throw InvalidOperationException. That race is swallowed here, so a late
            // request is just dropped.
            try
            {
                if (stopping) return;
                // TryAdd with no timeout returns false at once when 1024 items are pending, so the
                // caller is never blocked.
                if (!lifecycle.TryAdd(action))
                    Logging.Write(LogLevel.ERROR, "UDP lifecycle queue full; rejecting lifecycle request");
            }
            catch (InvalidOperationException)
            {
            }
        }

        public UDPNode(int udpPort, WorldStateService worldState)
        {
            this.worldState = worldState;
            // The only consumer of the queue. Because actions run one after another, a token
            // connect and a disconnect for the same endpoint never interleave.
            lifecycleThread = new Thread(() =>
            {
                foreach (Action action in lifecycle.GetConsumingEnumerable())
                {
                    // Once stopping is set, any actions still queued are abandoned rather than
                    // drained.
                    if (stopping) break;
                    // Each action's exception is logged and swallowed so that one failure does not
                    // end the thread and stall later lifecycle work.
                    try { action(); }
                    catch (Exception e) { Logging.Write(LogLevel.ERROR, "UDP lifecycle error: {0}", e); }
                }
            }) { IsBackground = true, Name = "UdpLifecycle" };
            Logging.Write(LogLevel.INFO, "UDP GameWorld Server created on port "+udpPort);
            this.dtlsServer = new DtlsServer(new IPEndPoint(NetworkScopeHelper.GetNetworkConnectionScope(), udpPort), this);
            this.dtlsServer.LoadCertificateFromPem(Path.Combine(Settings.Instance.ServerDataPath, "Certificates", "Server.pem"));
            this.dtlsServer.RequireClientCertificate = false;
            dtlsServer.ClientDisconnect += endPoint => HandleDisconnect(endPoint);
            // Returns whatever key PSKIdentities holds for the identity bytes. AddKey fills that
            // store, so a client can only complete the handshake under an identity registered
            // beforehand.
            dtlsServer.ValidatePSK += identity =>
            {
                Logging.Write(LogLevel.INFO, "Validating PSK Identity : " + Encoding.ASCII.GetString(identity));
                return dtlsServer.PSKIdentities.GetKey(identity);
            };
        }

        public void Dispose()
        {
            Logging.Write(LogLevel.WARNING, "Closing DTLS/UDP GameServer");
            stopping = true;
            // Ends GetConsumingEnumerable on the worker thread and makes later TryAdd calls throw,
            // which QueueLifecycle catches.
            lifecycle.CompleteAdding();
            dtlsServer?.Dispose();
            // Send checks for null, so after disposal it returns a length of 0 instead of sending.
            dtlsServer = null;
            IsRunning = false;
            GC.SuppressFinalize(this);
        }

        public void DeleteSession(EndPoint endpoint)
        {
            try
            {
                dtlsServer.RemoveSession(endpoint);
            }
            catch
            {
                // Ignored
            }
        }

        public void AddKey(string identity, byte[] key)
        {
            // An identity that already has a key keeps its first key. A second AddKey for it is
            // ignored, not treated as a replacement.
            if (dtlsServer.PSKIdentities.GetKey(Encoding.ASCII.GetBytes(identity)) == null)
            {
                Logging.Write(LogLevel.INFO,"Adding PSK identity: " + identity);
                dtlsServer.PSKIdentities.AddIdentity(identity, key);
            }
        }

        public void Bind()
        {
            // The lifecycle thread starts before the DTLS server, so work queued by the first
            // incoming packets has a consumer.
            lifecycleThread.Start();
            dtlsServer.Start();
            IsRunning = true;
        }

    #region Processing Methods

        public void HandleDisconnect(EndPoint sender)
        {
            QueueLifecycle(() => HandleDisconnectCore(sender));
        }

        private void HandleDisconnectCore(EndPoint sender)
        {
            if (sender == null)
                return;

            Logging.Write(LogLevel.INFO, "Disconnect via DTLS from {0}", sender.ToString());
            // Sessions are found by the remote endpoint. If no session matches, the disconnect
            // only logs.
            var player = worldState.GetAccountSession(sender);
            if (player != null)
            {
                Logging.Write(LogLevel.INFO, "Client Disconnect Sending from client id: {0}", player.ClientId);
                player.Disconnect(true, "logout");
            }
        }

        public void Send(AccountSession session, byte[] bytes, out ushort length)
        {
            if (dtlsServer == null)
            {
                length = 0;
                return;
            }
            // The byte count is cast to ushort, so an array of 70000 bytes would report 70000 -
            // 65536 = 4464.
            length = (ushort) bytes.Length;

            dtlsServer.Send(session.UDPEndPoint, bytes);
        }

        public void HandlePacket(EndPoint sender, byte[] message)
        {
            // ParsePacket reads the type from index 2, so anything shorter than 3 bytes cannot be
            // classified.
            if (message == null || message.Length < 3)
                return;

            try
            {
                object packet = ParsePacket(message);
                if (packet != null)
                {
                    switch (packet)
                    {
                        case PingRequest pingRequest:
                        {
                            AccountSession player = worldState.GetAccountSession(pingRequest.Session);
                            if (player == null) return;
                            player.MarkIncomingActivity();
                            // Pairs the client's timestamp with the server's current timestamp so
                            // the session can derive its round-trip time.
                            player.RecordPing(pingRequest.Timestamp, worldState.Timestamp);

                            Logging.Write(LogLevel.DEBUG, "Ping Client Request: {0}, Sending reply with BPS {1}, Timestamp {2}, Peer {3}, Throttle {4}, RTT {5}ms",
                                ObjectToString.ToString(pingRequest).Replace("\r\n", " "), player.BPSRate, worldState.Timestamp, 1, pingRequest.Throttle, player.PingMs);

                            // The client's reported throttle stage is adopted. The reply below
                            // always advertises ThrottleType.Normal, whatever stage was stored.
                            if (pingRequest.Throttle != player.ThrottleSpeed)
                            {
                                Logging.Write(LogLevel.INFO, "Throttling entity {0} from stage {1} to {2}", player.ActiveActor.EntityId.ToHex(), player.ThrottleSpeed, pingRequest.Throttle);
                                player.ThrottleSpeed = pingRequest.Throttle;
                            }

                            var data = new PingReply(pingRequest.Session, player.BPSRate, worldState.Timestamp, pingRequest.Peer, ThrottleType.Normal).GetBytes();
                            // The reply goes to the endpoint the ping came from, not to the
                            // endpoint stored on the session.
                            dtlsServer.Send(sender, data);
                            return;
                        }
                        case PingReply pingReply:
                            Logging.Write(LogLevel.DEBUG, "PingReply - Timestamp {0}", pingReply.Timestamp);
                            return;
                        case MessagePacket gamePacket:
                        {
                            // Messages with no payload length are dropped before any session
                            // lookup.
                            if (gamePacket.Length <= 0)
                                return;

                            var client = worldState.GetAccountSession(gamePacket.Session);
                            if (client != null)
                            {
                                client.ProcessIncoming(gamePacket);
                            }
                            else
                            {
                                Logging.Write(LogLevel.INFO, "Packet received for non-existing session {0}", gamePacket.Session);
                            }

                            return;
                        }
                        case Token newConnect:
                        {
                            Logging.Write(LogLevel.DEBUG, "Token connect for {0}", newConnect.Session);
                            // The network scope check runs on the receiving thread, before
                            // anything is queued, so denied addresses cost no lifecycle slot.
                            if (!NetworkScopeHelper.CanConnect(((IPEndPoint)sender).Address))
                            {
                                Logging.Write(LogLevel.WARNING, "Connection request from {0} - denied due to network scope", sender.ToString());
                                return;
                            }

                            QueueLifecycle(() =>
                            {
                                // A token that carries an error or exit signal tears down an
                                // existing live session instead of creating one.
                                if (newConnect.SignalError || newConnect.SignalExit)
                                {
                                    AccountSession sess = worldState.GetAccountSession(newConnect.Session);
                                    if (sess != null && !sess.IsDisconnected)
                                    {
                                        sess?.Disconnect(true, "logout");
                                    }

                                    return;
                                }

                                // The full raw message is passed so that ParseToken can reread the
                                // token string past the fixed header.
                                var session = ParseToken(sender, message, newConnect.Session);
                                session?.SendConnect();
                            });

                            return;
                        }
                        default:
                            Logging.Write(LogLevel.ERROR, "An unknown packet was received - " + message.ToHex());
                            return;
                    }
                }

                // Reached when ParsePacket returns null, meaning byte 2 matched none of the four
                // known packet types.
                Logging.Write(LogLevel.DEBUG, "Packet processed as empty.");
            }
            catch (Exception e)
            {
                Logging.Write(LogLevel.ERROR, "Error during UDP HandlePacket - message: {0}, error: {1}", e.ToString(), message.ToHex());
            }
        }

        /// <summary>
        /// The reader starts at offset 0, so each packet constructor parses the whole header
        /// itself. Byte 2 only selects which constructor runs. An unlisted type yields null.
        /// </summary>
        public static object ParsePacket(byte[] packetData)
        {
            object packet = null;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(packetData)))
            {
                switch((Data.Snapshots.Structs.PacketType)packetData[2])
                {
                    case Data.Snapshots.Structs.PacketType.MESSAGE:
                        packet = new MessagePacket(reader);
                        break;
                    case Data.Snapshots.Structs.PacketType.PING_REPLY:
                        packet = new PingReply(reader);
                        break;
                    case Data.Snapshots.Structs.PacketType.PING_REQUEST:
                        packet = new PingRequest(reader);
                        break;
                    case Data.Snapshots.Structs.PacketType.TOKEN:
                        packet = new Token(reader);
                        break;
                }
            }

            return packet;
        }

        private AccountSession ParseToken(EndPoint sender, byte[] message, ushort clientId)
        {
            var stream = new BitStream(message);

            // Skips the 9-byte header. The token is the null-terminated string that follows it.
            stream.ReadBytes(9, true);
            string token = stream.ReadNullTerminatedString();

            // On a secondary node the ticket is resolved through NodeSessionService, and the local
            // ticket format below is not used.
            if (Settings.Instance.SecondaryNode != null)
            {
                AccountSession player = ServiceHost.GetService<NodeSessionService>(true, false).ResolveTicket(token, sender);
                if (player == null)
                    return null;
                player.SetGameLink(worldState, sender, clientId, false);
                return player;
            }

            // The expected form is Server76Ticket#account:player#secret. For example,
            // "Server76Ticket#12:34#abc" becomes "12:34#abc", which splits into "12:34" and "abc".
            // That gives accountId 12, playerId 34 and secret "abc".
            if (token.Contains("Server76Ticket"))
            {
                token = token.Replace("Server76Ticket#", "");
                string[] authPortion = token.Split('#');


                // Only the first two '#' segments are used. Any further segments are ignored.
                if (authPortion.Length > 1)
                {
                    string[] tokens = authPortion[0].Split(':');

                    if (tokens.Length == 2)
                    {
                        uint accountId, playerId;
                        // Both ids must parse as unsigned integers, so negative or non-numeric
                        // values reject the token.
                        if (!uint.TryParse(tokens[0], out accountId) || !uint.TryParse(tokens[1], out playerId))
                            return null;

                        AccountSession localPlayer = null;
                        // The lookup and link run inside TryRunLocalMutation keyed by accountId.
                        // localPlayer is only set within the callback, so it stays null unless the
                        // callback runs.
                        ServiceHost.GetService<NodeRegistryService>(true, false).Transfers.TryRunLocalMutation(accountId, () =>
                        {
                            localPlayer = ServiceHost.GetService<AccountService>(true, false).GetSessionById(accountId, playerId);
                            // A missing session or a secret that differs from TicketSecret clears
                            // the result, and no game link is made.
                            if (localPlayer?.TicketSecret != authPortion[1])
                                localPlayer = null;
                            localPlayer?.SetGameLink(worldState, sender, clientId, false);
                        });
                        return localPlayer;
                    }
                    else
                    {
                        Logging.Write(LogLevel.ERROR, "Token did not contain the segment required. Token segment {0}, client {1}", string.Join(",", tokens), clientId);
                    }
                }
                else
                {
                    Logging.Write(LogLevel.ERROR, "Token did not contain the segment required. Token {0}, client {1}", token, clientId);
                }
            }
            else
            {
                Logging.Write(LogLevel.ERROR, "Token {0} does not contain S76 info for client {1}", token, clientId);
            }

            // Every rejected token ends here with null, so the caller skips SendConnect.
            return null;
        }

    #endregion
    }
}
