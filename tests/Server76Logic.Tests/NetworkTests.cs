using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.UDPPacketTypes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Structs;

namespace Server76.Logic.Tests;

/// <summary>
/// The game's UDP session as a client meets it: the account signs in over HTTPS, the
/// matchmaker pushes the world's id, key and ticket on the BPS socket, the client opens a DTLS-PSK
/// session (identity = world id) on the server's UDP port, links it with a Token carrying the
/// ticket, pings and sends a console command, which comes back answered.
/// </summary>
public sealed class NetworkTests : IDisposable
{
    readonly TestServer server = new(configure: s => s.CreateAccountOnNonExist = true);
    readonly HttpClient https = TestServer.Client();

    static WorldStateService World => ServiceHost.GetService<WorldStateService>(false, true);

    public void Dispose()
    {
        https.Dispose();
        server.Dispose();
    }

    [Fact]
    public void ClientLinksWithItsTicketPingsAndGetsItsMessageAnswered()
    {
        JsonElement match = Match();
        using var link = GameLink.Open(server.UdpPort, match);
        link.Send(Token.CreateConnect(link.Id, match.GetProperty("ticket").GetString()).ToBytes());
        Assert.NotNull(link.Read<ConnectClientMsg>());
        AccountSession session = World.GetAccountSession(link.Id);
        Assert.Equal("bob", session.AccountInfo.Username);
        Assert.True(session.ActorIsActive);

        link.Send(new PingRequest(link.Id, 0, 0, 1, ThrottleType.None).ToBytes());
        Assert.Equal(link.Id, link.ReadPing()?.Session);

        link.SendMessage(MessageTransformer.New<RequestConsoleCommandMsg>(m => m.m_command = "help"));
        Assert.NotEmpty(link.Read<DebugPrintClientConsoleMessage>()?.StringList ?? []);

        link.Send(Token.CreateExit(link.Id).ToBytes());
        Assert.True(SpinWait.SpinUntil(() => session.IsDisconnected, TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void RelinkDoesNotProcessPacketsThePreviousLinkLeftQueued()
    {
        JsonElement match = Match();
        string ticket = match.GetProperty("ticket").GetString();
        AccountSession session;
        ushort oldId;
        using (var old = GameLink.Open(server.UdpPort, match))
        {
            oldId = old.Id;
            old.Send(Token.CreateConnect(old.Id, ticket).ToBytes());
            Assert.NotNull(old.Read<ConnectClientMsg>());
            session = World.GetAccountSession(old.Id);
            old.Send(Token.CreateExit(old.Id).ToBytes());
            Assert.True(SpinWait.SpinUntil(() => !session.ActorIsActive, TimeSpan.FromSeconds(10)));
        }
        // A packet of the old link that reached the session as it went down, from a later frame.
        var left = new SequenceProcessor(oldId, false);
        left.Counters.ClientReliableMessageSequence = 1000;
        foreach (MessagePacket packet in left.GetMessagePacket(new(), null, 0, oldId, ThrottleType.None))
            session.ProcessIncoming(packet);

        using var link = GameLink.Open(server.UdpPort, match);
        link.Send(Token.CreateConnect(link.Id, ticket).ToBytes());
        Assert.NotNull(link.Read<ConnectClientMsg>());
        link.SendMessage(MessageTransformer.New<RequestConsoleCommandMsg>(m => m.m_command = "help"));
        Assert.NotEmpty(link.Read<DebugPrintClientConsoleMessage>()?.StringList ?? []);
    }

    [Fact]
    public void HandshakeWithAnotherKeyIsRefused()
    {
        JsonElement match = Match();
        byte[] wrong = new byte[32];
        Assert.ThrowsAny<IOException>(() => GameLink.Open(server.UdpPort, match, wrong));
    }

    [Fact]
    public void TwoHandshakesAtTheSameTimeBothOpen()
    {
        JsonElement match = Match();
        foreach (GameLink link in Task.WhenAll(Task.Run(() => GameLink.Open(server.UdpPort, match)), Task.Run(() => GameLink.Open(server.UdpPort, match))).Result)
            link.Dispose();
    }

    [Fact]
    public void TicketOfNoSignedInAccountLinksNothing()
    {
        using var link = GameLink.Open(server.UdpPort, Match());
        link.Send(Token.CreateConnect(link.Id, "Server76Ticket#999:1#0").ToBytes());
        Assert.Null(link.Read<ConnectClientMsg>(TimeSpan.FromSeconds(2)));
        Assert.Null(World.GetAccountSession(link.Id));
        link.Send(new PingRequest(link.Id, 0, 0, 1, ThrottleType.None).ToBytes());
        Assert.Null(link.ReadPing(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void TicketWithAnotherSecretPartLinksNothing()
    {
        JsonElement match = Match();
        string ticket = match.GetProperty("ticket").GetString();
        using var link = GameLink.Open(server.UdpPort, match);
        link.Send(Token.CreateConnect(link.Id, ticket[..(ticket.LastIndexOf('#') + 1)] + "0").ToBytes());
        Assert.Null(link.Read<ConnectClientMsg>(TimeSpan.FromSeconds(2)));
        Assert.Null(World.GetAccountSession(link.Id));
    }

    [Fact]
    public void NewAccountCreatesItsCharacterAndLinksIntoCharacterCreation()
    {
        JsonElement match = Match(newAccount: true);
        using var link = GameLink.Open(server.UdpPort, match);
        link.Send(Token.CreateConnect(link.Id, match.GetProperty("ticket").GetString()).ToBytes());
        Assert.NotNull(link.Read<ConnectClientMsg>());
        AccountSession session = World.GetAccountSession(link.Id);
        Assert.Equal("newbie", session.AccountInfo.Username);
        Assert.True(session.ActiveActor.IsInCharGen);
    }

    [Fact]
    public async Task WebSocketHandshakesAtTheSameTimeAreEachAccepted()
    {
        string token = Post("/session/login", new { username = "bob", password = "pw", client_id = "test", language = "en" })
            .GetProperty("platform").GetProperty("response").GetProperty("session_token").GetString();
        // ClientWebSocket checks each answer's Sec-WebSocket-Accept against its own key.
        for (int round = 0; round < 20; round++)
            await Task.WhenAll(Enumerable.Range(0, 50).Select(async _ =>
            {
                using var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("x-bps-session", token);
                socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
                await socket.ConnectAsync(new Uri($"wss://127.0.0.1:{server.HttpsPort}/bps/pub/wsa"), new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
            }));
    }

    /// <summary>
    /// An account with one character (imported), or a new account (made by its sign-in) that
    /// creates its character, signed in over HTTPS, and the match the server pushes on its BPS
    /// socket after a find request.
    /// </summary>
    JsonElement Match(bool newAccount = false)
    {
        int character = 0;
        if (!newAccount)
        {
            JsonElement imported = Post("/s76/accounts/import", new
            {
                Session = "", Username = "bob", Password = "pw",
                Characters = new[] { new { SourcePlayerId = 1, AdventureSaveJson = "{\"Name\":\"Bobby\"}" } },
            });
            character = imported.GetProperty("Characters")[0].GetProperty("PlayerId").GetInt32();
        }
        string token = Post("/session/login", new { username = newAccount ? "newbie" : "bob", password = "pw", client_id = "test", language = "en" })
            .GetProperty("platform").GetProperty("response").GetProperty("session_token").GetString();
        if (newAccount)
            character = Post("/gateway/bps/pub/character", new { }, token).GetProperty("id").GetInt32();

        using var bps = new ClientWebSocket();
        bps.Options.SetRequestHeader("x-bps-session", token);
        bps.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        bps.ConnectAsync(new Uri($"wss://127.0.0.1:{server.HttpsPort}/bps/pub/wsa"), timeout.Token).Wait();
        Assert.True(Post("/regionalgateway/bps/pub/v2/matchmake/find", new { character_id = character, type = 1, world_id = 0 }, token)
            .TryGetProperty("request_id", out _));
        var buffer = new byte[65536];
        while (true)
        {
            WebSocketReceiveResult frame = bps.ReceiveAsync(buffer, timeout.Token).Result;
            using var push = JsonDocument.Parse(buffer.AsMemory(0, frame.Count));
            if (push.RootElement.TryGetProperty("event", out var name) && name.GetString() == "matchmake.success")
                return push.RootElement.GetProperty("msg").Clone();
        }
    }

    JsonElement Post(string path, object body, string session = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, server.Https(path))
        {
            Content = TestServer.Body(body),
        };
        if (session != null)
            request.Headers.Add("x-bps-session", session);
        using var reply = https.Send(request);
        return JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }

    /// <summary>A client's DTLS session on the world's UDP port, read as the game reads it.</summary>
    sealed class GameLink : IDisposable
    {
        readonly DtlsTransport dtls;
        readonly SequenceProcessor processor;
        readonly byte[] buffer = new byte[65535];
        public ushort Id { get; } = (ushort)Random.Shared.Next(1, ushort.MaxValue);

        GameLink(DtlsTransport dtls)
        {
            this.dtls = dtls;
            processor = new SequenceProcessor(Id, false);
        }

        /// <summary>PSK identity = the match's world id; the key is the match's unless given.</summary>
        public static GameLink Open(int port, JsonElement match, byte[] key = null)
        {
            var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Connect(new IPEndPoint(IPAddress.Loopback, port));
            var identity = new BasicTlsPskIdentity(Encoding.ASCII.GetBytes(match.GetProperty("world_id").GetInt32().ToString()),
                key ?? Convert.FromHexString(match.GetProperty("key").GetString()));
            try
            {
                return new GameLink(new DtlsClientProtocol().Connect(new PskClient(identity), new UdpTransport(udp)));
            }
            catch
            {
                udp.Dispose();
                throw;
            }
        }

        public void Send(byte[] packet) => dtls.Send(packet, 0, packet.Length);

        public void SendMessage(BaseGameNetworkMessage message)
        {
            var queue = new ConcurrentQueue<EncapsulatedMessage>();
            queue.Enqueue(new EncapsulatedMessage(message, Id));
            foreach (MessagePacket packet in processor.GetMessagePacket(queue, null, 0, Id, ThrottleType.None))
                Send(packet.ToBytes());
        }

        public T Read<T>(TimeSpan? wait = null) where T : BaseGameNetworkMessage =>
            Receive(datagram => datagram[2] == (byte)PacketType.MESSAGE ? Messages(new MessagePacket(datagram)).OfType<T>().FirstOrDefault() : null, wait);

        public PingReply ReadPing(TimeSpan? wait = null) =>
            Receive(datagram => datagram[2] == (byte)PacketType.PING_REPLY ? new PingReply(new BinaryReader(new MemoryStream(datagram))) : null, wait);

        T Receive<T>(Func<byte[], T> take, TimeSpan? wait) where T : class
        {
            DateTime end = DateTime.UtcNow + (wait ?? TimeSpan.FromSeconds(15));
            while (DateTime.UtcNow < end)
            {
                int length = dtls.Receive(buffer, 0, buffer.Length, 200);
                if (length >= 3 && take(buffer[..length]) is T found)
                    return found;
            }
            return null;
        }

        /// <summary>The messages a fragment completes, as AccountSession.OnPacketMessage takes the client's.</summary>
        IEnumerable<BaseGameNetworkMessage> Messages(MessagePacket packet)
        {
            (bool completed, Sequence seq) = processor.ProcessFragment(packet, false, packet.Session, processor.Counters.ClientReliableMessageSequence + 1);
            if (!completed || seq is not { ProcessedProperly: true })
                return [];
            processor.SendFromPrev.SetAck(seq.LastAck, seq.AckBits);
            processor.Counters.ClientServerFrame = seq.ServerFrame;
            processor.Counters.ClientReliableMessageSequence = Math.Max(processor.Counters.ClientReliableMessageSequence, seq.MessageSequence);
            return seq.Messages ?? [];
        }

        public void Dispose() => dtls.Close();
    }

    sealed class PskClient(TlsPskIdentity identity) : PskTlsClient(new BcTlsCrypto(new SecureRandom()), identity)
    {
        protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.DTLSv12.Only();
    }

    sealed class UdpTransport(Socket socket) : DatagramTransport
    {
        public int GetReceiveLimit() => 65507;
        public int GetSendLimit() => 65507;
        public int Receive(byte[] buf, int off, int len, int waitMillis) => Receive(buf.AsSpan(off, len), waitMillis);
        public int Receive(Span<byte> buffer, int waitMillis) =>
            socket.Poll(Math.Max(waitMillis, 1) * 1000, SelectMode.SelectRead) ? socket.Receive(buffer) : -1;
        public void Send(byte[] buf, int off, int len) => socket.Send(buf, off, len, SocketFlags.None);
        public void Send(ReadOnlySpan<byte> buffer) => socket.Send(buffer);
        public void Close() => socket.Dispose();
    }
}
