using System.Collections.Concurrent;
using System.IO;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;
using Server76.Logic.Data.UDPPacketTypes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Structs;

namespace Server76.LogicNet.Tests;

public class PacketTests
{
    private static BinaryReader Reader(byte[] bytes) => new(new MemoryStream(bytes));

    [Fact]
    public void TokenKindsRoundTrip()
    {
        var connect = new Token(Reader(Token.CreateConnect(0x1234, "Server76Ticket#1:2#x").ToBytes()));
        Assert.Equal(PacketType.CONNECT, connect.Type);
        Assert.Equal((ushort)0x1234, connect.Session);
        Assert.Equal("Server76Ticket#1:2#x", connect.TokenString);
        Assert.False(connect.SignalError || connect.SignalExit);

        var closed = new Token(Reader(Token.CreateConnectionClosed(7, (byte)InvalidPacketType.TimedOut).ToBytes()));
        Assert.Equal(InvalidPacketType.TimedOut, closed.ErrorCode);
        Assert.True(closed.SignalError);

        var exit = Token.CreateExit(0x0102, hard: true).ToBytes();
        Assert.Equal(new byte[] { 2, 1, 0, (byte)PacketType.CONNECTION_CLOSED_SILENT_FLUSHED }, exit);
        Assert.True(new Token(Reader(exit)).SignalExit);
    }

    [Fact]
    public void PingRequestAndReplyRoundTrip()
    {
        var request = new PingRequest(Reader(new PingRequest(9, 5000, 0xA1B2C3D4, 3, ThrottleType.Fixed).ToBytes()));
        Assert.Equal((PacketType.PING_REQUEST, (ushort)9, (ushort)5000, 0xA1B2C3D4, (ushort)3, ThrottleType.Fixed),
            (request.Type, request.Session, request.Bps, request.Timestamp, request.Peer, request.Throttle));
        Assert.Equal(12, request.Length);

        var reply = new PingReply(Reader(new PingReply(9, 6000, 77, 4, ThrottleType.Both).GetBytes()));
        Assert.Equal((PacketType.PING_REPLY, (ushort)9, (ushort)6000, 77u, (ushort)4, ThrottleType.Both),
            (reply.Type, reply.Session, reply.Bps, reply.Timestamp, reply.Peer, reply.Throttle));
    }

    [Fact]
    public void MessagePacketRoundTripsAndShortHeaderThrows()
    {
        var bytes = new MessagePacket(0x0A0B, 5, 3, 2, [9, 8, 7]).ToBytes();
        Assert.Equal(new byte[] { 0x0B, 0x0A, (byte)PacketType.MESSAGE, 5, 3, 2, 9, 8, 7 }, bytes);
        foreach (var got in new[] { new MessagePacket(Reader(bytes)), new MessagePacket(bytes) })
        {
            Assert.Equal((ushort)0x0A0B, got.Session);
            Assert.Equal(PacketType.MessageFragment, got.Type);
            Assert.Equal((5, 3, 2), (got.SequenceNumber, got.FragmentCount, got.FragmentNumber));
            Assert.Equal(new byte[] { 9, 8, 7 }, got.MessageData);
        }

        Assert.Throws<EndOfStreamException>(() => new MessagePacket(Reader(bytes[..4])));
        Assert.Throws<IndexOutOfRangeException>(() => new MessagePacket(bytes[..4]));
    }
}

/// <summary>Two processors joined as AccountSession joins them: fragments in, acks and deltas back.</summary>
public class SequenceTests
{
    private const ushort Client = 7;

    public SequenceTests()
    {
        Assert.True(MessageTransformer.InitMessages());
        Assert.True(ComponentTransformer.InitComponents());
    }

    private static DebugPrintClientConsoleMessage BigMessage(out string text)
    {
        var random = new Random(5);
        var line = new string(Enumerable.Range(0, 2500).Select(_ => (char)random.Next('A', 'z')).ToArray());
        text = line;
        return MessageTransformer.New<DebugPrintClientConsoleMessage>(m => m.StringList.Add(line));
    }

    private static List<MessagePacket> Send(SequenceProcessor from, BaseGameNetworkMessage message = null, QueuedComponentCollection components = null)
    {
        var queue = new ConcurrentQueue<EncapsulatedMessage>();
        if (message != null)
        {
            queue.Enqueue(new EncapsulatedMessage(message, Client));
        }
        return from.GetMessagePacket(queue, components, 1000, Client, ThrottleType.None);
    }

    /// <summary>What AccountSession.OnPacketMessage does with each fragment that arrives.</summary>
    private static List<Sequence> Receive(SequenceProcessor to, IEnumerable<MessagePacket> packets, List<Component> components = null)
    {
        var done = new List<Sequence>();
        foreach (var packet in packets)
        {
            var wire = new MessagePacket(new BinaryReader(new MemoryStream(packet.ToBytes())));
            (bool completed, Sequence seq) = to.ProcessFragment(wire, false, wire.Session, to.Counters.ClientReliableMessageSequence + 1);
            if (!completed)
            {
                continue;
            }
            done.Add(seq);
            if (!seq.ProcessedProperly)
            {
                continue;
            }
            to.SendFromPrev.SetAck(seq.LastAck, seq.AckBits);
            to.Counters.ClientServerFrame = seq.ServerFrame;
            to.Counters.ClientReliableMessageSequence = Math.Max(to.Counters.ClientReliableMessageSequence, seq.MessageSequence);
            if (seq.DeltaSequence < to.RecvFromPrev.DeltaSequence)
            {
                continue;
            }
            to.RecvFromPrev.RegisterReceived(seq.DeltaSequence);
            to.RecvFromPrev.Promote(seq.BaseSequence, seq.DeltaSequence, false);
            foreach ((ComponentHeader header, byte[] data) in ComponentTransformer.ParseComponent(seq.ComponentData ?? [], seq.ComponentCount))
            {
                components?.Add(to.RecvFromPrev.CreateDirtyComponent(data, seq.DeltaSequence, seq.BaseSequence, header, false));
            }
        }
        return done;
    }

    [Fact]
    public void MessageIsFragmentedAndReassembledInAnyOrder()
    {
        foreach (bool reversed in new[] { false, true })
        {
            var packets = Send(new SequenceProcessor(Client, true), BigMessage(out var text));
            Assert.True(packets.Count >= 2);
            Assert.All(packets, p => Assert.Equal((byte)packets.Count, p.FragmentCount));
            if (reversed)
            {
                packets.Reverse();
            }

            var receiver = new SequenceProcessor(Client, false);
            var seq = Assert.Single(Receive(receiver, packets));
            Assert.True(seq.ProcessedProperly, seq.ErrorMessage);
            var got = Assert.IsType<DebugPrintClientConsoleMessage>(Assert.Single(seq.Messages));
            Assert.Equal(text, Assert.Single(got.StringList));
            Assert.Equal(1u, receiver.Counters.ClientReliableMessageSequence);
        }
    }

    [Fact]
    public void ComponentIsSentAsDeltaOnceItsBaseIsAcked()
    {
        var server = new SequenceProcessor(Client, true);
        var client = new SequenceProcessor(Client, false);
        var effect = Assert.IsType<ActiveEffectSnapshotComponent>(ComponentTransformer.GetComponent((uint)ComponentType.ActiveEffectSnapshotComponent, 0x012345u, 7u));
        effect.Duration = 2.5f;
        effect.SourceSpellID = 0x0004D2A1;
        effect.CasterID = 0x00FF0001;
        var received = new List<Component>();

        foreach (float magnitude in new[] { 1.5f, -4f })
        {
            effect.Magnitude = magnitude;
            var queue = new QueuedComponentCollection();
            queue.Enqueue(effect.Header.EntityId, effect.Header.ComponentId, new EncapsulatedComponent(effect));
            Assert.Single(Receive(client, Send(server, components: queue), received));
            // The client's next packet acks the delta it took.
            Assert.Single(Receive(server, Send(client)));
        }

        // The second body was encoded against the first, which the ack made the base on both sides.
        Assert.Equal(1u, server.SendFromPrev.BaseSequence);
        Assert.Equal(1u, client.RecvFromPrev.BaseSequence);
        Assert.Equal(2, received.Count);
        var last = Assert.IsType<ActiveEffectSnapshotComponent>(received[1]);
        Assert.Equal((-4f, 2.5f, 0x0004D2A1u, 0x00FF0001u), (last.Magnitude, last.Duration, last.SourceSpellID, last.CasterID));
        Assert.Equal(1.5f, Assert.IsType<ActiveEffectSnapshotComponent>(received[0]).Magnitude);
    }

    [Fact]
    public void CreateOverABaseGoesAsUpdateFromPreviousAndAFullCreateIsKept()
    {
        var header = new ComponentHeader { Action = ComponentActions.CreateComponent, EntityId = 5, ComponentId = 9 };
        var sender = new FromPreviousProcessor("send");
        sender.SetDirty([1, 2, 3], 1, 0, header);
        sender.Promote(1, 1);
        var block = sender.SetDirty([1, 9, 3], 2, 1, header);
        Assert.Equal(ComponentActions.UpdateFromPrevious, block.Header.Action);
        Assert.Equal([0, 7, 0], block.Delta);

        // A create carries the full value, so the receiver does not add it to its base.
        var receiver = new FromPreviousProcessor("recv");
        receiver.CreateDirtyComponent([1, 2, 3], 1, 0, header);
        receiver.Promote(1, 1);
        receiver.CreateDirtyComponent([1, 9, 3], 2, 1, header);
        receiver.Promote(2, 2);
        Assert.Equal([1, 9, 3], receiver.GetBaseBytes(5, 9));
    }

    [Fact]
    public void MessageWithAComponentBufferSendsThatBuffer()
    {
        var message = MessageTransformer.New<DebugPrintClientConsoleMessage>(m => m.StringList.Add("new"));
        message.SetComponentBuffer([4, 5, 6]);
        Assert.Equal([4, 5, 6], new EncapsulatedMessage(message, Client).Message);
    }

    [Fact]
    public void LostReliableBlockIsResentAndDeliveredOnce()
    {
        var server = new SequenceProcessor(Client, true);
        var client = new SequenceProcessor(Client, false);
        Send(server, BigMessage(out var text)); // lost on the way

        var resent = Assert.Single(Receive(client, Send(server)));
        var got = Assert.IsType<DebugPrintClientConsoleMessage>(Assert.Single(resent.Messages));
        Assert.Equal(text, Assert.Single(got.StringList));

        // Not acked yet, so it comes again; the client already has it.
        var again = Assert.Single(Receive(client, Send(server)));
        Assert.True(again.ProcessedProperly && again.IsOldMessage);
        Assert.Empty(again.Messages);

        // The client's next packet acks it, and the server stops sending it.
        Receive(server, Send(client));
        Assert.Empty(Assert.Single(Receive(client, Send(server))).Messages);
        Assert.False(server.HasRMsgQueue());
    }

    /// <summary>A client packet whose reliable block holds one channel block (slot, [size, type + 1, flags,] length, bytes).</summary>
    private static MessagePacket ClientBlock(byte sequence, uint messageSequence, Action<LightweightCompression> block)
    {
        var lwc = new LightweightCompression();
        lwc.Start(0x1FFF, false);
        block(lwc);
        lwc.End();
        var body = lwc.GetData();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(0u);
        writer.Write((byte)SnapshotConstants.MessageFlag.MessageSequenced);
        writer.Write(messageSequence);
        writer.Write((ushort)(body.Length + 2));
        writer.Write((ushort)1);
        writer.Write(body);
        writer.Write(0);
        writer.Write(0u);
        return new MessagePacket(Client, sequence, 1, 0, stream.ToArray());
    }

    [Fact]
    public void MessageSplitOverTwoReliableBlocksIsJoinedOnItsChannel()
    {
        var bytes = MessageTransformer.New<DebugPrintClientConsoleMessage>(m => m.StringList.AddRange(["hello", "world"])).GetBytes();
        var server = new SequenceProcessor(Client, true);
        var first = ClientBlock(0, 1, lwc =>
        {
            lwc.WriteByte(3);
            lwc.Write7BitEncodedUInt((uint)bytes.Length);
            lwc.Write7BitEncodedUInt((ushort)(MessageType.DebugPrintClientConsoleMessage + 1));
            lwc.WriteByte(0x8A);
            lwc.Write7BitEncodedUInt(5u);
            lwc.WriteBytes(bytes[..5]);
        });
        var second = ClientBlock(1, 2, lwc =>
        {
            lwc.WriteByte(3);
            lwc.Write7BitEncodedUInt((uint)bytes.Length - 5);
            lwc.WriteBytes(bytes[5..]);
        });

        Assert.Empty(Assert.Single(Receive(server, [first])).Messages);
        var got = Assert.IsType<DebugPrintClientConsoleMessage>(Assert.Single(Assert.Single(Receive(server, [second])).Messages));
        Assert.Equal(["hello", "world"], got.StringList);
        Assert.Equal((byte)3, got.Channel);
    }

    [Fact]
    public void MissingDuplicateAndMismatchedFragmentsAreNotReassembled()
    {
        var packets = Send(new SequenceProcessor(Client, true), BigMessage(out _));
        var receiver = new SequenceProcessor(Client, false);

        // One fragment missing, then the first one again: nothing completes.
        Assert.Empty(Receive(receiver, packets.Take(packets.Count - 1).Append(packets[0])));
        // The late fragment completes the sequence once.
        Assert.True(Assert.Single(Receive(receiver, [packets[^1]])).ProcessedProperly);
        Assert.Empty(Receive(receiver, [packets[^1]]));

        // A fragment that claims another count drops the partial sequence.
        receiver = new SequenceProcessor(Client, false);
        var liar = new MessagePacket(Client, packets[1].SequenceNumber, (byte)(packets.Count + 1), 1, packets[1].MessageData);
        Assert.Empty(Receive(receiver, [packets[0], liar, .. packets.Skip(1)]));
    }

    [Fact]
    public void SequenceNumbersWrapAfterLostPackets()
    {
        var ackOnly = Send(new SequenceProcessor(Client, true))[0].MessageData;
        // Every other packet is lost, then the numbers wrap: those after the wrap are still taken.
        var numbers = Enumerable.Range(0, 128).Select(i => i * 2).Concat([0, 1, 2]).ToList();
        var done = Receive(new SequenceProcessor(Client, false), numbers.Select(n => new MessagePacket(Client, (byte)n, 1, 0, ackOnly)));
        Assert.Equal(numbers.Count, done.Count(seq => seq.ProcessedProperly));
    }

    [Fact]
    public void FullFragmentBufferDropsTheOldestSequenceAcrossTheWrap()
    {
        var ackOnly = Send(new SequenceProcessor(Client, true))[0].MessageData;
        var receiver = new SequenceProcessor(Client, false);
        MessagePacket Half(int n, byte index) => new(Client, (byte)n, 2, index, index == 0 ? ackOnly : []);
        // 42 sequences wait for their second half: 220 and 221 are the oldest, so they go.
        Assert.Empty(Receive(receiver, Enumerable.Range(220, 42).Select(n => Half(n, 0))));
        Assert.Single(Receive(receiver, [Half(0, 1)]));
        Assert.Empty(Receive(receiver, [Half(220, 1)]));
    }

    [Fact]
    public void TruncatedPacketIsRejectedAndFreesItsSequence()
    {
        var receiver = new SequenceProcessor(Client, false);
        Assert.Throws<EndOfStreamException>(() => Receive(receiver, [new MessagePacket(Client, 0, 1, 0, [1, 2, 3])]));
        // The next packet with that number is taken, not dropped as a duplicate.
        Assert.True(Assert.Single(Receive(receiver, Send(new SequenceProcessor(Client, true)))).ProcessedProperly);

        // A snapshot body shorter than its declared size is refused before it is read.
        var effect = ComponentTransformer.GetComponent((uint)ComponentType.ActiveEffectSnapshotComponent, 0x012345u, 7u);
        var queue = new QueuedComponentCollection();
        queue.Enqueue(effect.Header.EntityId, effect.Header.ComponentId, new EncapsulatedComponent(effect));
        var packet = Assert.Single(Send(new SequenceProcessor(Client, true), components: queue));
        var cut = new MessagePacket(Client, 1, 1, 0, packet.MessageData[..^2]);
        var seq = Assert.Single(Receive(receiver, [cut]));
        Assert.False(seq.ProcessedProperly);
        Assert.StartsWith("Rejected malformed snapshot body", seq.ErrorMessage);
    }
}
