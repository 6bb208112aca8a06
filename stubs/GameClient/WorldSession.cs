// Stand-in for the game client executable (see Program.cs): joining a world. With a character
// chosen (S76_CHARACTER_ID, what a player picks in the game's character list), the signed-in
// client opens its BPS WebSocket, asks the matchmaker for a world of a playlist type
// (S76_PLAYLIST_TYPE, 1 adventure by default, 4 battle royale) and takes the match the server
// pushes on that socket: the world's UDP address, its world id and its pre-shared key. It then
// opens a DTLS session with that key (PSK identity = the world id), links the session to its
// account with a Token packet carrying the match's ticket and pings. Then it loads in as the
// client does: answers the archive validation challenge, steps its loading screen through its
// states (the player's core component), reports where the player stands (motion component) and
// its transport state. It sends one message (a console command) and waits for the reply,
// activates the references named by S76_ACTIVATE (hex FormIDs, comma-separated), votes for the
// map S76_MAP_VOTE (0 or 1) in a battle-royale lobby, then leaves (after S76_STAY_SECONDS, when
// set, of pings that keep it in the world). Packets are built and read with the project's own
// transport classes (part 006), as the server builds and reads them.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.UDPPacketTypes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Structs;

namespace GameClientStub;

public static class WorldSession
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>0 when the world answered the ping and the message; 1 when a step failed.</summary>
    public static int Join(HttpClient http, string address, string token, int characterId)
    {
        JsonElement match = FindMatch(http, address, token, characterId);
        string host = match.GetProperty("address").GetString();
        int port = match.GetProperty("port").GetInt32();
        string worldId = match.GetProperty("world_id").GetInt32().ToString();
        byte[] key = Convert.FromHexString(match.GetProperty("key").GetString());
        string ticket = match.GetProperty("ticket").GetString();
        Console.WriteLine($"client: matched world {worldId} at {host}:{port}");

        if (!MessageTransformer.InitMessages() || !ComponentTransformer.InitComponents())
            throw new InvalidOperationException("message tables failed to load");
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.Connect(new IPEndPoint(IPAddress.Parse(host), port));
        var client = new PskClient(new BcTlsCrypto(new SecureRandom()), Encoding.ASCII.GetBytes(worldId), key);
        DtlsTransport dtls = new DtlsClientProtocol().Connect(client, new UdpTransport(udp));
        Console.WriteLine("client: DTLS session open");

        ushort clientId = (ushort)Random.Shared.Next(1, ushort.MaxValue);
        var link = new Link(dtls, clientId);
        try
        {
            link.Send(Token.CreateConnect(clientId, ticket).ToBytes());
            if (!link.WaitFor(m => m is ConnectClientMsg))
                return Fail("the world did not accept the ticket");
            Console.WriteLine("client: linked as client " + clientId);

            link.Send(new PingRequest(clientId, 0, link.ServerTimestamp, 1, ThrottleType.None).ToBytes());
            if (!link.WaitForPing())
                return Fail("no ping reply");
            Console.WriteLine("client: ping reply");

            // The archive check (this stand-in has no archives to list), then the world's first
            // message names the player's actor.
            link.SendMessage(MessageTransformer.New<ArchiveValidationChallengeRequestMsg>());
            if (!link.WaitFor(m => m is ArchiveValidationChallengeMsg))
                return Fail("no archive challenge");
            link.SendMessage(MessageTransformer.New<ArchiveValidationChallengeResponseMsg>());
            InitialClientInfoMsg info = null;
            if (!link.WaitFor(m => (info = m as InitialClientInfoMsg) != null))
                return Fail("no initial client info");
            Console.WriteLine($"client: player actor {info.PlayerCharacterId:X8}");

            // The loading screen's states, reported in the player's core component; the cell and
            // the final position wait for the world's answer.
            for (var state = LoadingScreenWaitStates.WaitingOnCharGen; state <= LoadingScreenWaitStates.Complete; state++)
            {
                link.SendComponent(new ClientPlayerCoreSnapshotComponent(ComponentActions.CreateComponent, info.PlayerCharacterId, 0) { LoadingScreenWaitState = state });
                Type answer = state switch
                {
                    LoadingScreenWaitStates.WaitingOnTargetArea => typeof(TransportingNotifyClientAreaLoadedMsg),
                    LoadingScreenWaitStates.WaitingOnFinalTransportPosition => typeof(TransportingNotifyClientTransportPositionFinalizedMsg),
                    _ => null,
                };
                if (!link.WaitFor(m => m.GetType() == answer, wait: answer == null ? TimeSpan.FromMilliseconds(300) : null) && answer != null)
                    return Fail("no answer to loading state " + state);
            }
            // The player stands where the world put it: its motion component says so (that
            // component's constructor leaves its header unset).
            (CellGrid cell, Vector3 cellSpace) = info.Position.ToCellSpace();
            var motion = new ClientAuthPlayerMotionComponent(ComponentActions.CreateComponent, info.PlayerCharacterId, 0)
            {
                MotionComponent = new ActorMotionComponent { Cell = cell, CellSpace = cellSpace, Rotation = new Vector3(0, 0, info.Heading), LocationId = info.LocationId },
            };
            motion.Header.SetValues(ComponentActions.CreateComponent, info.PlayerCharacterId, (uint)ComponentType.ClientAuthPlayerMotionComponent, 0, motion);
            link.SendComponent(motion);
            link.SendMessage(MessageTransformer.New<TransportingClientStateMsg>(m => m.ClientState = ClientStates.EstablishingVisibilityPlayerActor));
            Console.WriteLine("client: loading complete");

            link.SendMessage(MessageTransformer.New<RequestConsoleCommandMsg>(m => m.m_command = "help"));
            DebugPrintClientConsoleMessage reply = null;
            if (!link.WaitFor(m => (reply = m as DebugPrintClientConsoleMessage) != null))
                return Fail("no reply to the message");
            Console.WriteLine($"client: reply of {reply.StringList.Count} line(s): {reply.StringList.FirstOrDefault()}");

            // What the player then does: activate references (S76_ACTIVATE, hex FormIDs split by
            // commas), and in a battle-royale lobby vote for a map (S76_MAP_VOTE, its index).
            foreach (string reference in (Environment.GetEnvironmentVariable("S76_ACTIVATE") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                link.SendMessage(MessageTransformer.New<RequestActivateRefMsg>(m => m.targetObjectEID = Convert.ToUInt32(reference, 16)));
                Console.WriteLine("client: activated " + reference);
                link.WaitFor(m => { Console.WriteLine("client: the world sent " + m.GetType().Name); return false; }, wait: TimeSpan.FromSeconds(1));
            }
            if (byte.TryParse(Environment.GetEnvironmentVariable("S76_MAP_VOTE"), out byte map))
            {
                link.SendMessage(MessageTransformer.New<QuickPlayMapVotingCastVoteMsg>(m => m.VotedMapIndex = map));
                Console.WriteLine("client: voted for map " + map);
            }

            // A player who stays in the world keeps its session alive with pings (and acknowledges
            // what the world sends).
            if (int.TryParse(Environment.GetEnvironmentVariable("S76_STAY_SECONDS"), out int stay) && stay > 0)
            {
                Console.WriteLine($"client: staying {stay} s");
                for (DateTime end = DateTime.UtcNow.AddSeconds(stay); DateTime.UtcNow < end; Thread.Sleep(1000))
                {
                    link.Send(new PingRequest(clientId, 0, link.ServerTimestamp, 1, ThrottleType.None).ToBytes());
                    link.WaitForPing();
                    link.Acknowledge();
                }
            }

            link.Send(Token.CreateExit(clientId).ToBytes());
            return 0;
        }
        finally
        {
            dtls.Close();
        }
    }

    /// <summary>A new character for the signed-in account: the id the server gives its record.</summary>
    public static int CreateCharacter(HttpClient http, string token)
    {
        using var create = new HttpRequestMessage(HttpMethod.Post, "gateway/bps/pub/character") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        create.Headers.TryAddWithoutValidation("x-bps-session", token);
        using var reply = http.Send(create);
        using var character = JsonDocument.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        int id = character.RootElement.GetProperty("id").GetInt32();
        Console.WriteLine("client: created character " + id);
        return id;
    }

    private static int Fail(string what)
    {
        Console.Error.WriteLine("client: " + what);
        return 1;
    }

    /// <summary>The matchmaking answer the server pushes on the BPS socket after a find request.</summary>
    private static JsonElement FindMatch(HttpClient http, string address, string token, int characterId)
    {
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("x-bps-session", token);
        using var timeout = new CancellationTokenSource(Wait);
        socket.ConnectAsync(new Uri("ws://" + address + "/bps/pub/wsa"), timeout.Token).GetAwaiter().GetResult();

        using var find = new HttpRequestMessage(HttpMethod.Post, "regionalgateway/bps/pub/v2/matchmake/find")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { character_id = characterId, type = int.TryParse(Environment.GetEnvironmentVariable("S76_PLAYLIST_TYPE"), out int type) ? type : 1, world_id = 0 }), Encoding.UTF8, "application/json"),
        };
        find.Headers.TryAddWithoutValidation("x-bps-session", token);
        using var reply = http.Send(find);
        using (var ack = JsonDocument.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult()))
        {
            if (!ack.RootElement.TryGetProperty("request_id", out _))
                throw new InvalidOperationException("matchmaking refused");
        }

        var buffer = new byte[64 * 1024];
        while (true)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult frame;
            do
            {
                frame = socket.ReceiveAsync(buffer, timeout.Token).GetAwaiter().GetResult();
                if (frame.MessageType == WebSocketMessageType.Close)
                    throw new InvalidOperationException("the BPS socket closed before a match came");
                message.Write(buffer, 0, frame.Count);
            } while (!frame.EndOfMessage);

            using var push = JsonDocument.Parse(message.ToArray());
            if (push.RootElement.ValueKind != JsonValueKind.Object)
                continue;
            if (push.RootElement.TryGetProperty("platform", out _))
                throw new InvalidOperationException("matchmaking failed");
            if (push.RootElement.TryGetProperty("event", out var name) && name.GetString() == "matchmake.success")
                return push.RootElement.GetProperty("msg").Clone();
        }
    }

    /// <summary>The linked game session: sends packets and reads what the world sends back.</summary>
    private sealed class Link(DtlsTransport dtls, ushort clientId)
    {
        private readonly SequenceProcessor processor = new(clientId, false);
        private readonly byte[] buffer = new byte[dtls.GetReceiveLimit()];
        private bool pinged;

        public uint ServerTimestamp { get; private set; }

        public void Send(byte[] packet) => dtls.Send(packet, 0, packet.Length);

        public void SendMessage(BaseGameNetworkMessage message) => SendPacket(message, null);

        /// <summary>A client-owned snapshot component, sent as the next delta of its entity.</summary>
        public void SendComponent(Component component) => SendPacket(null, component);

        /// <summary>A packet that only acknowledges what the world sent so far.</summary>
        public void Acknowledge() => SendPacket(null, null);

        private void SendPacket(BaseGameNetworkMessage message, Component component)
        {
            var queue = new ConcurrentQueue<EncapsulatedMessage>();
            if (message != null)
                queue.Enqueue(new EncapsulatedMessage(message, clientId));
            var components = new QueuedComponentCollection();
            if (component != null)
                components.Enqueue(component.Header.EntityId, component.Header.ComponentId, new EncapsulatedComponent(component));
            foreach (MessagePacket packet in processor.GetMessagePacket(queue, components, ServerTimestamp, clientId, ThrottleType.None))
                Send(packet.ToBytes());
        }

        public bool WaitForPing() => WaitFor(_ => false, true);

        /// <summary>Reads until a message matches (or, with ping, until a ping reply came), at
        /// most the given time (30 s by default).</summary>
        public bool WaitFor(Func<BaseGameNetworkMessage, bool> wanted, bool ping = false, TimeSpan? wait = null)
        {
            pinged = false;
            DateTime end = DateTime.UtcNow + (wait ?? Wait);
            while (DateTime.UtcNow < end)
            {
                int length = dtls.Receive(buffer, 0, buffer.Length, 500);
                if (length < 3)
                    continue;
                byte[] datagram = buffer[..length];
                List<BaseGameNetworkMessage> messages = Read(datagram).ToList();
                // Reliable messages are acknowledged, so the world sends on.
                if (messages.Count > 0)
                    Acknowledge();
                if (messages.Any(wanted))
                    return true;
                if (ping && pinged)
                    return true;
            }
            return false;
        }

        /// <summary>The messages a datagram completes, read as AccountSession reads the client's.</summary>
        private IEnumerable<BaseGameNetworkMessage> Read(byte[] datagram)
        {
            switch ((PacketType)datagram[2])
            {
                case PacketType.PING_REPLY:
                    var pong = new PingReply(new BinaryReader(new MemoryStream(datagram)));
                    ServerTimestamp = pong.Timestamp;
                    pinged = true;
                    return [];
                case PacketType.MESSAGE:
                    var packet = new MessagePacket(datagram);
                    (bool completed, Sequence seq) = processor.ProcessFragment(packet, false, packet.Session, processor.Counters.ClientReliableMessageSequence + 1);
                    if (!completed || seq is not { ProcessedProperly: true })
                        return [];
                    processor.SendFromPrev.SetAck(seq.LastAck, seq.AckBits);
                    processor.Counters.ClientServerFrame = seq.ServerFrame;
                    processor.Counters.ClientReliableMessageSequence = Math.Max(processor.Counters.ClientReliableMessageSequence, seq.MessageSequence);
                    return seq.Messages ?? [];
                default:
                    return [];
            }
        }
    }

    /// <summary>The client side of the handshake: DTLS 1.2 with the world's pre-shared key.</summary>
    private sealed class PskClient(BcTlsCrypto crypto, byte[] identity, byte[] key)
        : PskTlsClient(crypto, new BasicTlsPskIdentity(identity, key))
    {
        protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.DTLSv12.Only();

        public override int GetHandshakeTimeoutMillis() => 30000;
    }

    /// <summary>DTLS records over a connected UDP socket.</summary>
    private sealed class UdpTransport(Socket socket) : DatagramTransport
    {
        private const int Limit = 65507;

        public int GetReceiveLimit() => Limit;

        public int GetSendLimit() => Limit;

        public int Receive(byte[] buf, int off, int len, int waitMillis) => Receive(buf.AsSpan(off, len), waitMillis);

        public int Receive(Span<byte> buffer, int waitMillis)
        {
            if (!socket.Poll(Math.Max(waitMillis, 1) * 1000, SelectMode.SelectRead))
                return -1;
            return socket.Receive(buffer);
        }

        public void Send(byte[] buf, int off, int len) => Send(buf.AsSpan(off, len));

        public void Send(ReadOnlySpan<byte> buffer) => socket.Send(buffer);

        public void Close() => socket.Close();
    }
}
