/*
 * Reassembles incoming packet fragments and builds outgoing packets for one connection. On
 * receive, ProcessFragment keeps the pieces of each byte-numbered packet sequence until all of
 * them have arrived. It joins them in fragment order and hands the bytes to Process, which reads
 * the frame, the reliable message blocks (decoded into per-channel messages by ProcessMessage),
 * the acks and an optional compressed component body. On send, GetMessagePacket writes a reliable
 * section from the rolling window, the receive-side ack pair and, when throttling is off, a
 * component body, then splits the result into 1185-byte fragments. Counters, the fragment buffer,
 * the reliable window and both FromPreviousProcessor objects persist across calls, and Reset
 * replaces all of them together.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Connection;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Server76.Logic.Data.UDPPacketTypes;
using Server76.Logic.NetworkHandling;
using Snapshots = Server76.Logic.Data.Snapshots;

namespace Server76.Logic.NetworkHandling
{
    /// <summary>
    /// SequenceProcessor - handles the sequence and fragment interactions between client and server
    /// </summary>
    public class SequenceProcessor
    {
        /// <summary>
        /// Used twice: as the window InRange allows behind the current fragment sequence, and as
        /// the most incomplete sequences kept before the oldest one is evicted.
        /// </summary>
        private const int MaximumFragmentHistory = 40;
        /// <summary>
        /// Default byte limit for GetMessages. The first message of a block is still taken when it
        /// alone is larger than this.
        /// </summary>
        public const int DefaultReliableByteBudget = 4000;
        /// <summary>
        /// Default count limit for GetMessages, so one reliable block carries at most this many
        /// messages.
        /// </summary>
        public const int DefaultReliableMsgBudget = 32;

        /// <summary>
        /// Maps component id to entity id to callbacks. InvokeOnSent fills it, and CheckInvokes
        /// removes and runs one entity's list when a component with that id and entity passes
        /// through PreprocessComponents. Outer entries are never removed except by Dispose.
        /// </summary>
        public System.Collections.Generic.Dictionary<uint, System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<Action>>> InvokeList { get; private set; } = new();
        /// <summary>
        /// Partly received sequences, keyed by the byte packet sequence. An entry leaves when it
        /// completes, on a fragment-count mismatch, on a null payload or by eviction.
        /// </summary>
        private readonly Dictionary<byte, FragmentData> receivedFragments;
        /// <summary>
        /// Fixed at construction. It picks the RecvFromPrev label and the Counters.IsClient flag,
        /// and it is passed to Process for parsing and logging.
        /// </summary>
        private readonly bool isClient;
        /// <summary>
        /// Send-side store of built reliable blocks. It is purged against
        /// Counters.ClientServerFrame and sized from Settings.RMSGSlotSize.
        /// </summary>
        private readonly RollingRMSGWindow rollingRmsgWindow;
        /// <summary>
        /// Receive-side reassembly state for reliable messages whose data spans several blocks.
        /// Reset does not clear it, so a partly filled channel survives a reset.
        /// </summary>
        private readonly Server76.Logic.Data.Snapshots.ChannelStates channelStates;

        /// <summary>
        /// Counts sequences whose fragments all arrived and were handed to Process, whether or not
        /// parsing then succeeded.
        /// </summary>
        public int TotalParsedByReader;
        /// <summary>
        /// Public and replaced by Reset and set to null by Dispose, so a reference kept elsewhere
        /// stops tracking this processor after either call.
        /// </summary>
        public Server76.Logic.Data.Connection.SequenceCounter Counters;
        /// <summary>
        /// Used in the RecvFromPrev label, in outgoing MessagePackets and in logs. Changing it only
        /// relabels RecvFromPrev at the next Reset.
        /// </summary>
        public ushort ClientId { get; set; }
        /// <summary>
        /// Assigned only in Reset. The constructor relies on calling Reset to give it a value
        /// before GetMessagePacket reads it.
        /// </summary>
        public Server76.Logic.Data.Snapshots.FromPreviousProcessor RecvFromPrev { get; private set; }
        public Server76.Logic.Data.Snapshots.FromPreviousProcessor SendFromPrev { get; private set; } = new Server76.Logic.Data.Snapshots.FromPreviousProcessor("SERVER");

        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceProcessor"/> class.
        /// </summary>
        /// <param name="clientId">The ID of the client this processor is for.</param>
        /// <param name="isClient">True when the server side of this processor is an actively connected client, otherwise false</param>
        public SequenceProcessor(ushort clientId, bool isClient)
        {
            // isClient must be stored before Reset runs, because Reset reads it to choose the
            // RecvFromPrev label and to set Counters.IsClient.
            this.isClient = isClient;
            ClientId = clientId;
            Counters = new SequenceCounter { IsClient = isClient };
            // The window must exist before Reset is called, so that Reset's window reset acts on
            // this instance.
            rollingRmsgWindow = new RollingRMSGWindow(Settings.Instance.RMSGSlotSize);
            receivedFragments = new Dictionary<byte, FragmentData>();
            channelStates = new Server76.Logic.Data.Snapshots.ChannelStates();
            // Reset is what creates RecvFromPrev. Without this call, GetMessagePacket would
            // dereference null on the first tick.
            this.Reset();
        }

        /// <summary>
        /// Leaves Counters, SendFromPrev and RecvFromPrev null, so the instance must not be used
        /// for sending or receiving afterwards.
        /// </summary>
        public void Dispose()
        {
            Reset();
            Counters = null;
            SendFromPrev = null;
            RecvFromPrev = null;
            InvokeList.Clear();
            receivedFragments.Clear();
        }

        /// <summary>
        /// Drops partial fragments, starts new counters, empties the reliable window and creates
        /// new send and receive FromPreviousProcessors; channelStates and InvokeList are kept. The
        /// receive label is the client id in two hex digits, for example ClientId 10 gives
        /// "SERVER-0A" when isClient is false and "CL-0A" when it is true.
        /// </summary>
        public void Reset()
        {
            receivedFragments.Clear();
            Counters = new SequenceCounter() { IsClient = isClient };
            rollingRmsgWindow?.Reset();
            SendFromPrev = new Snapshots.FromPreviousProcessor("SERVER");
            if (!isClient)
            {
                RecvFromPrev = new Snapshots.FromPreviousProcessor($"SERVER-{ClientId:X2}");
            }
            else
            {
                RecvFromPrev = new Snapshots.FromPreviousProcessor($"CL-{ClientId:X2}");
            }
        }

        /// <summary>
        /// Processes a received fragment, potentially completing and processing a sequence.
        /// </summary>
        /// <param name="message">The received message packet.</param>
        /// <param name="inDevTools">Flag indicating if dev tools mode is active.</param>
        /// <param name="origin">The origin of the packet (0 for Client, 1 for Server).</param>
        /// <param name="minMessageSequenceNumber">Starting message sequence number for the Aggregator for the client.</param>
        /// <returns>A tuple containing a boolean indicating if the sequence was processed and the resulting Sequence object (or null).</returns>
        public (bool, Sequence) ProcessFragment(MessagePacket message, bool inDevTools, ushort origin, uint minMessageSequenceNumber)
        {
            // A null packet or a packet that is not a fragment returns the same (false, null) as a
            // fragment that does not yet complete its sequence.
            if (message == null || message.Type != PacketType.MessageFragment)
            {
                // Return default or indicate packet wasn't a fragment
                return (false, null);
            }

            // It is a fragment
            Logging.Write(LogLevel.Debug, "Message Fragment Received. Side: {0}, Session {1}, Sequence {2}, Fragment Count: {3}, Fragment Index {4}", origin == 0 ? "Client" : "Server", message.Session, message.SequenceNumber, message.FragmentCount, message.FragmentNumber);
            // Only the first fragment seen for a sequence passes the range check and creates the
            // buffer entry. A fragment for a sequence already buffered is accepted even if the
            // counter has since moved well past it.
            if (!receivedFragments.TryGetValue(message.SequenceNumber, out FragmentData frag))
            {
                (bool isInRange, bool shouldIncrement) = InRange(message.SequenceNumber, MaximumFragmentHistory);
                if (!isInRange)
                {
                    // The out-of-range fragment is dropped without being buffered, and the counter
                    // keeps its value.
                    NetDiagnostics.Inc(ref NetDiagnostics.FragmentOutOfRange);
                    Logging.Write(LogLevel.Error,
                        "Frag Aggr {0} - Sequence {1} is outside of range of current sequence {2} ({3} total packets expected)",
                        isClient, message.SequenceNumber, Counters.CurrentFragmentSequence, message.FragmentCount);
                    Logging.Write(LogLevel.Debug,
                        "Error: Frag Aggr {0} - Sequence {1} is outside of range of current sequence {2} ({3} total packets expected)",
                        isClient, message.SequenceNumber, Counters.CurrentFragmentSequence, message.FragmentCount);
                    return (false, null);
                }

                if (shouldIncrement)
                {
                    // The counter moves to the newly seen sequence, so packets lost on the way do
                    // not leave it behind the sender's.
                    Counters.CurrentFragmentSequence = message.SequenceNumber;
                }

                // The first fragment fixes MaxFragmentCount for the whole sequence, and every
                // later fragment of that sequence must state the same count.
                frag = new FragmentData
                {
                    Sequence = message.SequenceNumber,
                    PacketData = new Dictionary<byte, byte[]>(),
                    MaxFragmentCount = message.FragmentCount
                };
                // Stored before the duplicate and completion checks, so even a one-fragment
                // sequence passes through the buffer and is removed again on completion.
                this.receivedFragments[message.SequenceNumber] = frag;
            }
            else if (frag.MaxFragmentCount != message.FragmentCount)
            {
                // A count mismatch discards the whole partial sequence, including fragments
                // already held, and this fragment is not kept either.
                NetDiagnostics.Inc(ref NetDiagnostics.FragmentCountMismatch);
                Logging.Write(LogLevel.Debug,
                    "Error: Frag Aggr {0} - Sequence {1} mismatched fragment count. Expected {2} got {3}. Dropping.",
                    isClient, message.SequenceNumber, frag.MaxFragmentCount, message.FragmentCount);
                receivedFragments.Remove(message.SequenceNumber);
                return (false, null);
            }

            // A repeated fragment number is ignored, and the payload stored first is kept.
            if (frag.PacketData.ContainsKey(message.FragmentNumber))
            {
                Logging.Write(LogLevel.Debug,
                    "Duplicate fragment {0} for seq {1}",
                    message.FragmentNumber,
                    message.SequenceNumber);
                    return (false, null);
            }
            // Completion below counts distinct fragment numbers and does not check their values
            // against MaxFragmentCount. With a count of 3, the numbers 0, 1 and 5 would complete
            // the sequence.
            frag.PacketData.Add(message.FragmentNumber, message.MessageData);

            // Check for end of fragment
            if (frag.PacketData.Count == frag.MaxFragmentCount)
            {
                using (var fs = new MemoryStream())
                {
                    // Payloads are joined in ascending fragment number, not in arrival order.
                    // Arrivals 2, 0, 1 produce the bytes of 0, then 1, then 2.
                    foreach (KeyValuePair<byte, byte[]> packet in frag.PacketData.OrderBy(kv => kv.Key))
                    {
                        // A null payload discards the whole sequence rather than leaving a gap in
                        // the joined bytes.
                        if (packet.Value == null)
                        {
                            Logging.Write(LogLevel.TraceV, "Error during fragment processing - sequence is null");
                            receivedFragments.Remove(frag.Sequence);
                            return (false, null);
                        }
                        fs.Write(packet.Value, 0, packet.Value.Length);
                    }

                    // Counted before parsing, so sequences that Process rejects are included too.
                    TotalParsedByReader++;

                    // Removed before Process, so a packet that throws while parsing does not keep
                    // its sequence number and turn the next packet with it into duplicates.
                    receivedFragments.Remove(frag.Sequence);
                    // Exceptions from Process, such as BinaryReader reading past the end of
                    // truncated data, are not caught here and reach the caller. The byte sequence
                    // number becomes Process's packetSequence.
                    Sequence seq = Process(fs.ToArray(), inDevTools, origin, frag.Sequence, isClient, minMessageSequenceNumber);
                    return (true, seq);
                }
            }
            else
            {
                // Cleanup old entries beyond the fragment history
                if (receivedFragments.Count > MaximumFragmentHistory)
                {
                    // Remove the head of the dictionary.
                    NetDiagnostics.Inc(ref NetDiagnostics.FragmentEvictions);
                    // The oldest is the key furthest behind the current sequence, so across the
                    // 255-to-0 wrap 250 goes before 0.
                    byte first = receivedFragments.Keys.OrderBy(k => (byte)(k - Counters.CurrentFragmentSequence - 1)).First();
                    // Only used for the log line below.
                    var sequenceList = string.Join(",", receivedFragments.Keys);
                    Logging.Write(LogLevel.Debug, "Error: Fragment Aggr {0} - Buffer hit {1}/{2}. Removing oldest seq {3} (on {4}) - Seq List {5}",
                        isClient, receivedFragments.Count, MaximumFragmentHistory, first, Counters.CurrentFragmentSequence, sequenceList);
                    // Exactly one entry is evicted per incomplete fragment, so after the add that
                    // took it to 41 the buffer is back at the limit of 40.
                    receivedFragments.Remove(first);
                }
                return (false, null);
            }
        }

        /// <summary>
        /// Gets message packets to send based on the message/component queues and connection state.
        /// </summary>
        /// <param name="messageList">The queue of reliable messages.</param>
        /// <param name="componentQueue">The queue of component updates.</param>
        /// <param name="timestamp">The current server timestamp.</param>
        /// <param name="origin">The origin of the packet (0 for Client, 1 for Server).</param>
        /// <param name="throttleSpeed">The throttling setting.</param>
        /// <param name="reliableByteBudget">The maximum number of message bytes taken into a new reliable block.</param>
        /// <param name="reliableMsgBudget">The maximum number of messages taken into a new reliable block.</param>
        /// <returns>A list of MessagePackets to be sent.</returns>
        public List<MessagePacket> GetMessagePacket(
            ConcurrentQueue<EncapsulatedMessage> messageList,
            QueuedComponentCollection componentQueue,
            uint timestamp,
            ushort origin,
            ThrottleType throttleSpeed = ThrottleType.Off,
            int reliableByteBudget = DefaultReliableByteBudget,
            int reliableMsgBudget = DefaultReliableMsgBudget)
        {
            // messageList must not be null. componentQueue may be null, which skips the component
            // body.
            Logging.Write(LogLevel.TraceV, "Creating packets for {0} - {1} RMSGs in queue, {2} components in queue", origin, messageList.Count, componentQueue?.Count);
            var packets = new List<MessagePacket>();
            var writer = new BitStream(false);
            // If FromPreviousProcessor reports a new base, it is promoted (keeping the current
            // delta) before anything is built. The component body below then reads the promoted
            // BaseSequence.
            uint newBaseSequence = SendFromPrev.GetNewBase();
            if (newBaseSequence != SendFromPrev.BaseSequence)
            {
                SendFromPrev.Promote(newBaseSequence, SendFromPrev.DeltaSequence, true);
            }
            // If anything below throws, the packets collected so far are returned, which is
            // usually none, and PacketSequence is not advanced. Messages already dequeued and
            // blocks already added to the window stay there.
            try
            {
                // The packet layout is: the reliable section, then the receive-side delta and ack
                // bits, then optionally the delta, base and component body.
                ProcessMessages(messageList, writer, reliableByteBudget, reliableMsgBudget);

                // SetAck runs immediately before the pair is written, so the values written are
                // the ones it leaves in RecvFromPrev.
                RecvFromPrev.SetAck();
                writer.WriteUInt32(RecvFromPrev.DeltaSequence);
                writer.WriteUInt32(RecvFromPrev.AckBits);

                // With throttling on, or with no queued components, the packet ends after the ack
                // bits. Process treats a stream that ends there as messages-only.
                if (throttleSpeed == ThrottleType.Off && componentQueue != null && componentQueue.Count > 0)
                {
                    uint currentServerBaseSequence = SendFromPrev.BaseSequence;
                    // The delta is advanced before the body is built. A failed build still uses up
                    // that delta number, with no RecordSentBase for it.
                    uint currentServerDeltaSequence = SendFromPrev.IncrementDelta();
                    try
                    {
                        // 1000 is the byte limit PreprocessComponents checks before taking each
                        // component. The last component taken can push the total past it.
                        byte[] compBytes = WriteComponentBytes(componentQueue, timestamp, throttleSpeed, currentServerDeltaSequence, currentServerBaseSequence, 1000u);
                        // The body is built into its own BitStream first, so a failure leaves this
                        // writer without a partly written delta, base or body.
                        writer.WriteUInt32(currentServerDeltaSequence);
                        writer.WriteUInt32(currentServerBaseSequence);
                        writer.WriteBytes(compBytes, true);
                        // Recorded only after the body has been written to the packet.
                        SendFromPrev.RecordSentBase(currentServerDeltaSequence, currentServerBaseSequence);
                    }
                    catch (Exception ex)
                    {
                        NetDiagnostics.Inc(ref NetDiagnostics.SnapshotBodyErrors);
                        Logging.Write(LogLevel.Error, "Error building component body for client {0} (delta {1}); sending messages/acks only this tick. {2}", ClientId, currentServerDeltaSequence, ex);
                    }
                }

                var fullData = writer.GetBytes();
                // Chunks of 1185 bytes; for example, 3000 bytes gives fragments of 1185, 1185 and
                // 630. The reliable header always writes at least four bytes, so there is at least
                // one fragment.
                var fragments = this.GetFragments(fullData, 1185);
                // More than 8 fragments is only counted as oversized; the packet is still split
                // and returned.
                if (fragments.Count > 8)
                {
                    NetDiagnostics.Inc(ref NetDiagnostics.OversizedPackets);
                }
                Logging.Write(LogLevel.TraceV, "\tCreated {0} fragments for client {1}, packet sequence {2}", fragments.Count, ClientId, Counters.PacketSequence);
                byte fragmentNumber = 0;
                foreach (var bytes in fragments)
                {
                    // Every fragment carries the same PacketSequence and the fragment total cast
                    // to a byte, numbered from 0 in order.
                    var message = new MessagePacket(ClientId, Counters.PacketSequence, (byte)fragments.Count, fragmentNumber++, bytes);
                    packets.Add(message);
                }
                // Advanced once per built packet, not once per fragment.
                Counters.PacketSequence++;
            }
            catch (Exception ex)
            {
                NetDiagnostics.Inc(ref NetDiagnostics.OutgoingPacketErrors);
                Logging.Write(LogLevel.Error, "Error during creation of packet for client {0}, error {1}", ClientId, ex);
            }
            return packets;
        }

        /// <summary>
        /// Writes component snapshot/delta information.
        /// </summary>
        private byte[] WriteComponentBytes(QueuedComponentCollection componentQueue, uint timestamp, ThrottleType throttleSpeed, uint currentServerDeltaSequence, uint currentServerBaseSequence, uint sizeAllowed)
        {
            // Writes the body that Process reads after the delta and base: the compressed length
            // with its top bit set, the uncompressed length, the component count, the timestamp
            // and then the compressed bytes.
            var writer = new BitStream(false); // No default size needed for this sub-writer
            var processedComponents = PreprocessComponents(componentQueue, currentServerDeltaSequence, currentServerBaseSequence, throttleSpeed, sizeAllowed);
            var bytes = this.CombineComponentBytes(processedComponents);
            var compressed = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.Compress(bytes);

            // Apply flag to indicate data is compressed (flag sits inside an Int32, MSB)
            int compressedSize = compressed.Length | int.MinValue;
            int decompressedSize = bytes.Length;
            writer.WriteInt32(compressedSize);
            writer.WriteUInt32((uint)decompressedSize);
            // This is the number of entries PreprocessComponents returned after merging equal
            // headers, not the number dequeued.
            writer.WriteUInt16((ushort)processedComponents.Count);
            writer.WriteUInt32(timestamp);
            writer.WriteBytes(compressed, true);

            Logging.Write(LogLevel.TraceV, "\tWriteCompBytes - Wrote {0} bytes ({1} components) for delta {2}, base {3}",
                decompressedSize, processedComponents.Count, currentServerDeltaSequence, currentServerBaseSequence);
            return writer.GetBytes();
        }

        /// <summary>
        /// True when the send-side reliable channel has work the server otherwise wouldn't process.
        /// The loop suppresses some unchanged snapshots; a slot still awaiting its first (sequenced)
        /// send, a queued message that fits a free slot, or a slot in the unsent ready state is work, so it sends.
        /// </summary>
        public bool HasUnsentReliableWork(ConcurrentQueue<EncapsulatedMessage> queue)
        {
            // A null or empty queue counts only if the window itself holds unsent entries. Queued
            // messages count only while the window has room for a new block.
            return (queue != null && !queue.IsEmpty && rollingRmsgWindow.CanAddBlock)
                || rollingRmsgWindow.HasUnsentInWindow();
        }

        private void ProcessMessages(ConcurrentQueue<EncapsulatedMessage> messageList, BitStream writer, int reliableByteBudget, int reliableMsgBudget)
        {
            // Purging comes first, so CanAddBlock below sees the window after this frame's purge.
            rollingRmsgWindow.Purge(Counters.ClientServerFrame);

            // While the window is full, messages stay in the queue for a later tick instead of
            // being dequeued.
            var messages = rollingRmsgWindow.CanAddBlock
                ? GetMessages(messageList, reliableByteBudget, reliableMsgBudget)
                : new List<EncapsulatedMessage>();

            if (messages.Count > 0)
            {
                // BuildMessageBlock increments ReliableMessageSequence before writing it. The
                // value used as the window key below is therefore the same one written inside the
                // block.
                var messageBlock = this.BuildMessageBlock(messages);
                Logging.Write(LogLevel.TraceV, "Queuing RMsg seq {0} with {1} bytes", Counters.ReliableMessageSequence, messageBlock.MessageData.Length);
                rollingRmsgWindow.AddBlock(Counters.ReliableMessageSequence, messageBlock);
            }

            NetDiagnostics.RecordReliableBacklog(rollingRmsgWindow.GetPendingCount());
            // This sequence value is written every tick, whether or not the window holds entries.
            writer.WriteUInt32(Counters.ClientReliableMessageSequence);
            if (rollingRmsgWindow.HasEntriesInWindow())
            {
                Logging.Write(LogLevel.TraceV, "Queuing RMsg window has {0} entries", rollingRmsgWindow.GetWindowEntryCount());
                // Callbacks collected from the blocks are handed back through this lambda and run
                // in order, and null entries are skipped. When they are handed back is up to the
                // window.
                writer.WriteBytes(rollingRmsgWindow.GetRMSGBytes(Counters.ClientServerFrame,
                    (callbacks) =>
                    {
                        foreach (var callback in callbacks)
                        {
                            callback?.Invoke();
                        }
                    }), true);
            }
            else
            {
                // A single zero byte marks an empty reliable section.
                writer.WriteByte(0);
            }
        }

        /// <summary>
        /// Takes the oldest messages off the queue up to the given limits. Peek rather than dequeue unless we
        /// intend to send it, and there's enough room - then dequeue.
        /// </summary>
        private static List<EncapsulatedMessage> GetMessages(ConcurrentQueue<EncapsulatedMessage> messageList, int maxSize, int maxCount)
        {
            // Walks the queue in order: skipped messages are dropped, the first real message is
            // always taken whatever its size, and later ones stop at the first that would pass
            // maxSize or once maxCount is reached. With a 4000-byte budget and messages of 3000
            // and 1500 bytes, only the first is taken; a lone 5000-byte message is still taken.
            var currentSize = 0;
            var currentMessages = new List<EncapsulatedMessage>();
            while (messageList.TryPeek(out var nextMessage))
            {
                // Messages flagged IgnoreMe are removed from the queue and count toward neither
                // limit.
                if (nextMessage.IgnoreMe)
                {
                    messageList.TryDequeue(out _);
                    continue;
                }

                var msgSize = nextMessage.Message.Length;
                // The limit is checked against the peeked message before dequeuing, so a message
                // that does not fit stays at the head for the next tick.
                if (currentMessages.Count > 0 && (currentSize + msgSize > maxSize || currentMessages.Count >= maxCount))
                {
                    break;
                }

                // If the queue turns out empty between the peek and the dequeue, the block is
                // closed with what was gathered.
                if (!messageList.TryDequeue(out var dequeuedMessage))
                {
                    break;
                }

                currentMessages.Add(dequeuedMessage);
                currentSize += msgSize;
            }
            return currentMessages;
        }

        private MessageBlockEntry BuildMessageBlock(List<EncapsulatedMessage> messages)
        {
            var writer = new BitStream(false);

            // ProcessMessages only calls this with a non-empty list, so the else branch is reached
            // only by other callers.
            if(messages.Count > 0)
            {
                // Will be greater than 0 if any messages have been processed.
                byte blockCountFlag = (byte)(messages.Count > 0 ? 1 : 0);
                // Layout after this byte: the uint32 reliable sequence, the uint16 compressed
                // length plus 2, the uint16 message count, then the compressed messages. Process
                // reads the same fields in that order for a sequenced block.
                writer.WriteByte(blockCountFlag);

                var lzw = new Server76.Logic.Data.Snapshots.Utilities.LightweightCompression();
                // The compressor is started with the same 0x1FFF value that the wire-limit check
                // and the receiver's size check use.
                lzw.Start(0x1FFF, false);
                var compressedMessages = this.CompressMessages(messages, lzw);
                // An over-limit block is logged and counted, but it is still numbered, returned
                // and queued in the window.
                if (compressedMessages.Length + 2 > 0x1FFF)
                {
                    // Still rejected by the client: a single RMSG carrying >0x1FFF wire bytes.
                    NetDiagnostics.Inc(ref NetDiagnostics.OversizedPackets);
                    Logging.Write(LogLevel.Error, "Reliable block compressed to {0} bytes (> 0x1FFF wire limit) from {1} messages; client will reject it. Lower the reliable byte budget.",
                        compressedMessages.Length + 2, messages.Count);
                }

                // The sequence advances only when a block is actually built.
                Counters.ReliableMessageSequence += 1;
                var seq = Counters.ReliableMessageSequence;
                // GBaseSize + (LStringUint16-0x8000) (2 bytes prefix) + BytesCompressed (lzwSize)
                writer.WriteUInt32(seq); // Required for reliable messages to maintain order and acknowledgements.
                // The +2 matches the receiver, which masks this value with 0x7FFF and subtracts 2.
                // For example, 500 compressed bytes are written as 502 and read back as 500.
                writer.WriteUInt16((ushort)(compressedMessages.Length + 2));

                writer.WriteUInt16((ushort)messages.Count);

                writer.WriteBytes(compressedMessages, true);

                Logging.Write(LogLevel.TraceV, "RMSG Acking frame {0}, RMsgSeq: {1}",
                    Counters.ClientReliableMessageSequence, seq);

                Logging.Write(LogLevel.TraceV, "Built message packet for sequence {0} containing items:\r\n{1}",
                    seq, string.Join(",", messages.Select(item => item.MessageType)));
            }
            else
            {
                writer.WriteByte(0);
            }

            Logging.Write(LogLevel.TraceV, "Took {0} Rmessages for sending, {1} RMsgs left in queue for next tick.", messages.Count, messages.Count);

            // Only non-null callbacks are carried with the block for the window to hand back
            // later.
            return new MessageBlockEntry
            {
                MessageData = writer.GetBytes(),
                Callbacks = messages.Where(item => item.Callback != null).Select(item => item.Callback).ToList()
            };
        }

        private List<byte[]> PreprocessComponents(QueuedComponentCollection componentList,
            uint currentDeltaSequence, uint currentBaseSequence, ThrottleType throttleSpeed, uint sizeAllowed)
        {
            // Dequeues components while the queue is non-empty, the running byte total is within
            // sizeAllowed and the count is within totCompMax. Both checks use <=, so up to 61
            // components can be taken and the size can end one component over the limit.
            int totComp = 0;
            int totSize = 0;
            const int totCompMax = 60; // if this is a lot bigger the client may drop packets - in bit packets client iteration ends at 78
            // Keyed by ComponentHeader. TryAdd keeps the first bytes for equal headers, and a
            // later equal header is dropped from the output while still counting toward totComp
            // and, for updates, totSize.
            var finalResultsPerItem = new Dictionary<Snapshots.Structs.ComponentHeader, byte[]>();
            while (componentList != null && componentList.Count > 0 && totSize <= sizeAllowed && totComp <= totCompMax)
            {
                // A failed dequeue or a null component loops again without counting toward
                // totComp.
                if (!componentList.TryDequeue(out var queuedEntry)) continue;
                var newComponent = queuedEntry.Value;
                if (newComponent == null) continue;
                Logging.Write(LogLevel.Trace, "PreProc - Picked {0} - {1} bytes.", newComponent.ComponentType, newComponent.Bytes?.Length);
                var action = newComponent.Header.Action;
                if (action != ComponentActions.Delete && action != ComponentActions.DeleteEntity)
                {
                    // For updates and creations, SendFromPrev.SetDirty gives back the unit to
                    // send. The delta is compressed when present, otherwise the full bytes, and
                    // the full bytes are passed alongside.
                    var returnUnit = SendFromPrev.SetDirty(newComponent.Bytes, currentDeltaSequence, currentBaseSequence, newComponent.Header, false);
                    var componentBytes = Snapshots.Component.Compress(returnUnit.Delta ?? returnUnit.Bytes, returnUnit.Header, returnUnit.Bytes);
                    finalResultsPerItem.TryAdd(returnUnit.Header, componentBytes);
                    totSize += componentBytes.Length;
                }
                else
                {
                    // The header of the queued component is rewritten in place. Delete keeps the
                    // entity and component ids and zeroes the fourth value, while DeleteEntity
                    // also zeroes the component id.
                    if (newComponent.Header.Action == ComponentActions.Delete)
                    {
                        newComponent.Header.SetValues(newComponent.Header.Action, newComponent.Header.EntityId, newComponent.Header.ComponentId, 0u, null);
                    }
                    else
                    {
                        newComponent.Header.SetValues(newComponent.Header.Action, newComponent.Header.EntityId, 0u, 0u, null);
                    }
                    // The removal is recorded in SendFromPrev with the rewritten header. Its
                    // compressed bytes come from an empty payload and are not added to totSize.
                    SendFromPrev.Delete(newComponent.Header);
                    var removalBytes = Snapshots.Component.Compress(Array.Empty<byte>(), newComponent.Header, null);
                    finalResultsPerItem.TryAdd(newComponent.Header, removalBytes);
                }
                totComp++;
                // Handle callbacks and processed checks
                CheckInvokes(newComponent.Header);
                // This runs after the InvokeList callbacks. It is not wrapped in try/catch here,
                // so an exception ends body building and GetMessagePacket sends messages and acks
                // only for this tick.
                newComponent.Callback?.Invoke();
            }
            Logging.Write(LogLevel.TraceV, "PreprocessComponents for delivery for seq {0}, total {1}: {2}",
                currentDeltaSequence, finalResultsPerItem.Count,
                string.Join(", ", finalResultsPerItem.Select(item => $"{Snapshots.ComponentTransformer.GetName(item.Key.ComponentId)} ({item.Key.ComponentId.ToString()} #{item.Key.EntityId.ToHex()}-{item.Key.Action}")));
            return [.. finalResultsPerItem.Values];
        }

        private void CheckInvokes(ComponentHeader newHeader)
        {
            // Registered callbacks for the header's component and entity are removed and then run.
            // A DeleteEntity header is matched under component id zero, because the header was
            // rewritten above.
            if (this.InvokeList.ContainsKey(newHeader.ComponentId)
                && this.InvokeList[newHeader.ComponentId].Remove(newHeader.EntityId, out List<Action> callbacks))
            {
                foreach (Action callback in callbacks)
                {
                    // Each callback is isolated, so one that throws does not stop the others, and
                    // its exception is discarded.
                    try
                    {
                        callback.Invoke();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Concatenates the compressed components in list order, with nothing between them.
        /// </summary>
        private byte[] CombineComponentBytes(List<byte[]> comps)
        {
            using var fs = new System.IO.MemoryStream();
            foreach (byte[] bytes in comps)
            {
                fs.Write(bytes);
            }
            return fs.ToArray();
        }

        /// <summary>
        /// Returns an empty list for empty data. maxPacketSize must be positive, because zero would
        /// make chunkSize zero and the loop would never advance.
        /// </summary>
        public List<byte[]> GetFragments(byte[] data, int maxPacketSize)
        {
            var fragments = new List<byte[]>();
            int position = 0;

            while (position < data.Length)
            {
                int chunkSize = Math.Min(maxPacketSize, data.Length - position);
                byte[] chunk = new byte[chunkSize];
                Buffer.BlockCopy(data, position, chunk, 0, chunkSize);
                fragments.Add(chunk);
                position += chunkSize;
            }

            Logging.Write(LogLevel.TraceV, "Fragmented {0} bytes into {1} fragments of {3}, last fragment size {2}", data.Length, fragments.Count, fragments.LastOrDefault()?.Length ?? 0, maxPacketSize);
            return fragments;
        }

        /// <summary>
        /// For each message, writes the channel, total length, wire type, flags, block length and
        /// payload. ProcessMessage reads them back in the same order, with the total length, type
        /// and flags read only when the channel is not already active.
        /// </summary>
        private byte[] CompressMessages(List<EncapsulatedMessage> messageList, Server76.Logic.Data.Snapshots.Utilities.LightweightCompression lwc)
        {
            var writer = new BitStream(false);
            foreach (var message in messageList)
            {
                var channel = message.Channel;
                // Clamp to 8 slots
                if (channel == 0 || channel > 8)
                {
                    // The message's own Channel is overwritten, so the caller's message object
                    // keeps the value 2.
                    message.Channel = 2;
                }
                lwc.WriteByte(message.Channel); // Reliable Message Channel - 0 is TERMINATOR.
                // The total length and the block length written below are the same value, so each
                // message goes out as a single complete block.
                lwc.Write7BitEncodedUInt((uint)message.Message.Length); // stores the size of the following RMsg (Compressed)
                if ((int)message.MessageType == 0x7FFF)
                {
                    lwc.Write7BitEncodedUInt(0); // this end marker must become zero for the client. It gets decremented by 1 in the client reading.
                }
                else
                {
                    // Example: a message type of 0x10 is written as 0x11, and the receiver's
                    // decrement turns it back into 0x10.
                    lwc.Write7BitEncodedUInt((ushort)((int)message.MessageType + 1)); // Client decrements RMSG type by 1 as part of this, so add 1 back in.
                }
                lwc.WriteByte(message.MessageFlag); // Flags
                lwc.Write7BitEncodedUInt((uint)message.Message.Length);
                lwc.WriteBytes(message.Message);
            }
            // End must be called before GetData so that the compressed output is complete.
            lwc.End();
            writer.WriteBytes(lwc.GetData(), true);
            return writer.GetBytes();
        }

        /// <summary>
        /// Decides whether a sequence not yet buffered is accepted, and whether the counter should
        /// jump to it. Any value above the current one counts as new. A value at or below it is
        /// compared as signed bytes: a value within 40 behind it is old, and a value that is higher
        /// as a signed byte counts as new.
        /// </summary>
        private (bool, bool) InRange(byte sequenceNumber, byte maximumFragmentHistory)
        {
            bool inRange = false, shouldIncrement = false;
            // The unchecked casts reinterpret 0–255 as −128–127, so for example 200 becomes −56.
            sbyte current = unchecked((sbyte)Counters.CurrentFragmentSequence);
            sbyte incoming = unchecked((sbyte)sequenceNumber);
            // Traces: current 200, incoming 10 gives 10 > −56, so it is new and the counter moves
            // to 10. Current 50, incoming 20 gives 20 ≥ 10, so it is old and accepted. Current 50,
            // incoming 5 is rejected.
            if (sequenceNumber <= Counters.CurrentFragmentSequence)
            {
                // first check a point in the past while we're within range
                // then check if we're way in the future
                if (incoming > current)
                {
                    // OLD ENTRY FROM THE OTHER DIRECTION - ligitimate inside unsigned values, e.g. 250 > 245 etc
                    inRange = shouldIncrement = true;
                }
                else if (incoming >= current - maximumFragmentHistory)
                {
                    // OLD ENTRY - we don't need to increment
                    inRange = true;
                }
            }
            // Incoming message is probably in the future, or the circular buffer has reset. In this case we bump the counter.
            else if (sequenceNumber >= Counters.CurrentFragmentSequence + 1)
            {
                // NEW ENTRY
                inRange = shouldIncrement = true;
            }

            // (false, false) means the fragment is dropped. (true, false) buffers it without
            // moving the counter.
            return (inRange, shouldIncrement);
        }

        public bool HasRMsgQueue()
        {
            // Same check as the window reporting any entries, whether sent or not.
            return rollingRmsgWindow.HasEntriesInWindow();
        }

        /// <summary>
        /// The key is the component id of T and the entity. The same delegate is stored at most
        /// once per pair. It runs once, from CheckInvokes, when the next component with that id and
        /// entity is preprocessed for sending.
        /// </summary>
        public void InvokeOnSent<T>(Action value, uint entity)
        {
            uint componentId = Snapshots.ComponentTransformer.GetIDOfType(typeof(T));
            if (!this.InvokeList.ContainsKey(componentId))
            {
                this.InvokeList.Add(componentId, new Dictionary<uint, List<Action>>());
            }
            if (!this.InvokeList[componentId].ContainsKey(entity))
            {
                this.InvokeList[componentId].Add(entity, new List<Action>());
            }
            if (!this.InvokeList[componentId][entity].Contains(value))
            {
                this.InvokeList[componentId][entity].Add(value);
            }
        }

        /// <summary>
        /// Returns a Sequence in every case. ProcessedProperly is set only on the messages-only
        /// path and on a fully consumed body, and ErrorMessage explains most rejections.
        /// BinaryReader exceptions for truncated data are not caught here.
        /// </summary>
        public Sequence Process(byte[] data, bool inDevTools, ushort origin, uint packetSequence, bool isClient, uint minMessageSequenceNumber)
        {
            var sequence = new Sequence()
            {
                FullFragmentData = data,
                messageData = new SequenceMessageData(),
                PacketSequenceNumber = packetSequence
            };
            using (var ms = new BinaryReader(new MemoryStream(data)))
            {
                // Read order: uint32 frame and byte flags. When flags are non-zero, an optional
                // sequenced reliable block and an optional unsequenced one follow. Then come the
                // int32 ack and uint32 ack bits, and finally the optional body header and body.
                sequence.ServerFrame = ms.ReadUInt32();
                Logging.Write(LogLevel.TraceV, "Side: {3}, Packet Sequence: {2}, Frame: {0}, Last Ack: {1}", sequence.ServerFrame, sequence.LastAck, sequence.PacketSequenceNumber, isClient);
                sequence.AdditionalMessageFlags = ms.ReadByte();
                bool fail = false;
                sequence.MessageSequence = 0;
                if (sequence.AdditionalMessageFlags > 0)
                {
                    uint localMSGSeq = 0;
                    var reliableMessage = new MessageData();
                    // The sequenced block is present only when its flag bit is set; otherwise
                    // reading goes on to the unsequenced check.
                    if ((sequence.AdditionalMessageFlags & (int)SnapshotConstants.MessageFlag.MessageSequenced) != 0)
                    {
                        localMSGSeq = sequence.MessageSequence = ms.ReadUInt32();
                        // A block numbered below minMessageSequenceNumber is treated as old; an
                        // equal number is accepted.
                        if (localMSGSeq >= minMessageSequenceNumber)
                        {
                            Logging.Write(LogLevel.TraceV, "Sequenced Msg received. Side: {0}, MsgSeq: {1}, LastClientSeq: {2}", isClient, localMSGSeq, Counters.ClientReliableMessageSequence);
                            reliableMessage.BaseSize = ms.ReadUInt16();
                            // The top bit is masked off and 2 subtracted in ushort arithmetic.
                            // Example: 0x81F6 gives 0x01F6 = 502, so 500 bytes follow. A masked
                            // value of 0 wraps to 65534, which the check below rejects.
                            reliableMessage.UnsignedSize = (ushort)((reliableMessage.BaseSize & 0x7FFF) - 2);
                            reliableMessage.Count = ms.ReadUInt16();
                            // The check accepts sizes 0 through 0x2000. On failure, the bytes are
                            // still read so the stream stays aligned, but ProcessMessage is
                            // skipped.
                            if ((reliableMessage.UnsignedSize - 1) > 0x1FFF)
                            {
                                Logging.Write(LogLevel.Error, "Fragment Aggr - ProcessMessage - {0} - Message size too big? {1}", isClient, reliableMessage.UnsignedSize);
                                sequence.ErrorMessage = $"Fragment Aggr - ProcessMessage - {isClient} - Message size too big? {reliableMessage.UnsignedSize}";
                                fail = true;
                            }
                            reliableMessage.CompressedMessageData = ms.ReadBytes(reliableMessage.UnsignedSize);
                            reliableMessage.Initialized = true;
                        }
                        else
                        {
                            // For an old block, reliableMessage stays uninitialized, so
                            // ProcessMessage is skipped and parsing continues to the unsequenced
                            // block and acks.
                            Logging.Write(LogLevel.Warning, "Old Msg received. Side: {0}, MsgSeq: {1}, NextMsgSeq: {2}", isClient, localMSGSeq, Counters.ClientReliableMessageSequence);
                            sequence.ErrorMessage = "Old";
                            sequence.IsOldMessage = true;
                            sequence.messageData = new SequenceMessageData(ms);
                            Logging.Write(LogLevel.Warning, "{2}\r\nFragment Aggr - Sequence Info: {0}, {1}", isClient, sequence.Report("SEQUENCE FAILURE AT RMSG"), sequence.ErrorMessage);
                        }
                    }
                    // Sequenced and unsequenced blocks both feed the same Sequence, so their
                    // completed messages accumulate in UnprocessedMessages.
                    if (!fail && reliableMessage.Initialized && !ProcessMessage(reliableMessage, sequence, isClient, sequenced: true))
                    {
                        fail = true;
                    }
                    if (!fail && (sequence.AdditionalMessageFlags & (int)SnapshotConstants.MessageFlag.MessageUnsequencedPresent) != 0)
                    {
                        Logging.Write(LogLevel.TraceV, "Unsequenced Msg received. Side: {0}", isClient);
                        // The unsequenced block uses the same size rules, but InitializeMessage
                        // returns before reading its bytes when the size check fails.
                        if (!InitializeMessage(ms, sequence, isClient, sequenced: false))
                        {
                            fail = true;
                        }
                    }
                }
                // On failure, the acks and body are never read, and the Sequence comes back with
                // ProcessedProperly false.
                if (fail)
                {
                    Logging.Write(LogLevel.Warning, "Fail: {2}\r\nFragment Aggr - Sequence Info: {0}, {1}", isClient, sequence.Report("SEQUENCE FAILURE AT RMSG"), sequence.ErrorMessage);
                    return sequence;
                }
                sequence.LastAck = ms.ReadInt32();
                sequence.AckBits = ms.ReadUInt32();
                // Messages are parsed before the body is looked at, so they are available even
                // when the body is later rejected.
                sequence.Messages = Snapshots.MessageTransformer.ParseMessage(sequence, inDevTools).ToList();

                // If the stream ends right after the ack bits, there is no component body; this
                // matches a sending side that skips the body when throttled or idle.
                if (ms.BaseStream.Position == ms.BaseStream.Length)
                {
                    Logging.Write(LogLevel.TraceV, "Side: {0}, Frame: {1}, MessageFlags: {2}, AckFrame: {3}, AckBits: b{4}, SnapSeq: {5}, BaseSeq: {6}, Count: null",
                        isClient, (int)sequence.ServerFrame,
                        sequence.AdditionalMessageFlags, sequence.LastAck,
                        Convert.ToString(sequence.AckBits, 2).PadLeft(32, '0'),
                        "null", "null");

                    sequence.ProcessedProperly = true;
                    sequence.OnlyMessages = true;
                    return sequence;
                }

                sequence.DeltaSequence = ms.ReadUInt32();
                sequence.BaseSequence = ms.ReadUInt32();
                Logging.Write(LogLevel.TraceV, "Side: {0}, Snapshot: {1}, Base {2}", isClient, sequence.DeltaSequence, sequence.BaseSequence);
                sequence.CompressedBodyMessageSizePreCompressionCheck = ms.ReadInt32();
                // The sign is tested before masking, because the top bit is the compressed flag
                // and not part of the size.
                sequence.IsBodyCompressed = sequence.CompressedBodyMessageSizePreCompressionCheck < 0; // Check before casting due to overflow
                sequence.CompressedBodyMessageSize = (uint)sequence.CompressedBodyMessageSizePreCompressionCheck & 0x7FFFFFFF;
                sequence.UncompressedBodyMessageSize = ms.ReadUInt32();
                sequence.ComponentCount = ms.ReadUInt16();
                sequence.Timestamp = ms.ReadUInt32();

                // Corruption hardening: reject absurd sizes before allocating ComponentData.
                // A corrupt/tampered packet could claim a huge uncompressed size and cause a
                // pathological allocation; cap it and require the claimed bytes be present.
                long remainingBytes = ms.BaseStream.Length - ms.BaseStream.Position;
                // Sizes are checked before anything is allocated: at most 16 MiB uncompressed, and
                // the compressed bytes must be present. Uncompressed data must be present too when
                // there is no compression.
                if (sequence.UncompressedBodyMessageSize > 16 * 1024 * 1024u
                    || sequence.CompressedBodyMessageSize > remainingBytes
                    || (!sequence.IsBodyCompressed && sequence.UncompressedBodyMessageSize > remainingBytes))
                {
                    sequence.ErrorMessage = $"Rejected malformed snapshot body (uncompressed={sequence.UncompressedBodyMessageSize}, compressed={sequence.CompressedBodyMessageSize}, remaining={remainingBytes})";
                    Logging.Write(LogLevel.Warning, "Frag Aggr {0} - {1}", isClient, sequence.ErrorMessage);
                    return sequence;
                }

                // Allocated at the uncompressed size even when it is zero.
                sequence.ComponentData = new byte[sequence.UncompressedBodyMessageSize];
                Logging.Write(LogLevel.Debug, "Side: {0}, Frame: {1}, MessageFlags: {2}, AckFrame: {3}, AckBits: b{4}, SnapSeq: {5}, BaseSeq: {6}, Count: {7}",
                    isClient, (int)sequence.ServerFrame, sequence.AdditionalMessageFlags, sequence.LastAck, Convert.ToString(sequence.AckBits, 2).PadLeft(32, '0'), sequence.DeltaSequence, sequence.BaseSequence, sequence.ComponentCount);
                Logging.Write(LogLevel.Debug, "Fragment Aggr - Side: {0}, Server_Frame: {1}, Additional message flags: {2}, MsgSeq: {13}, Last_Ack: {3} AckBits: {4} Delta_Sequence: {5}, Base Seq: {6}, CompressedBody Check: {7}, Is Compressed?: {8},\r\nCompressed Size: {9}, Uncompressed Size: {10}, Component Count: {11}, Timestamp: {12}",
                    isClient, sequence.ServerFrame, sequence.AdditionalMessageFlags, sequence.LastAck, sequence.AckBits, sequence.DeltaSequence, sequence.BaseSequence, sequence.CompressedBodyMessageSizePreCompressionCheck, sequence.IsBodyCompressed,
                    sequence.CompressedBodyMessageSize, sequence.UncompressedBodyMessageSize, sequence.ComponentCount, sequence.Timestamp, Counters.ClientReliableMessageSequence);

                if (sequence.UncompressedBodyMessageSize > 0) // Components (snapshot or delta)
                {
                    if (sequence.IsBodyCompressed)
                    {
                        var compbytes = ms.ReadBytes((int)sequence.CompressedBodyMessageSize);
                        // A short read is only logged, and decompression is still attempted on the
                        // bytes that were read.
                        if (compbytes.Length != sequence.CompressedBodyMessageSize)
                        {
                            Logging.Write(LogLevel.Error, "CompressedBodyMessageSize mismatch read! Expected {0}, read {1} bytes, seq: {2}", sequence.CompressedBodyMessageSize, compbytes.Length, sequence);
                        }
                        try
                        {
                            var lwc = new Server76.Logic.Data.Snapshots.Utilities.LightweightCompression();
                            lwc.Start(compbytes, compbytes.Length, false);
                            lwc.ReadBytes(sequence.ComponentData, (int)sequence.UncompressedBodyMessageSize, false);
                        }
                        catch (Exception ex)
                        {
                            Logging.Write(LogLevel.Error, "Error during component snapshot decompression - compressed size: {0}, uncompressed size: {1}, error {2}", sequence.CompressedBodyMessageSize, sequence.UncompressedBodyMessageSize, ex);
                            // A decompression failure returns with ProcessedProperly false and no
                            // ErrorMessage set.
                            return sequence;
                        }
                    }
                    else
                    {
                        // If uncompressed, just read the bytes.
                        ms.Read(sequence.ComponentData, 0, (int)sequence.UncompressedBodyMessageSize);
                    }
                }
                // Any unread trailing bytes reject the packet. This includes a body with an
                // uncompressed size of zero but a non-zero compressed size, because the body is
                // then never read.
                if (ms.BaseStream.Position != ms.BaseStream.Length)
                {
                    sequence.ErrorMessage = string.Format("Reader Error on PacketSeq {0}, Origin {1}, Position {2} does not equal length {3}",
                        sequence.PacketSequenceNumber, origin, ms.BaseStream.Position, ms.BaseStream.Length);
                    Logging.Write(LogLevel.Warning, "{2}\r\nFragment Aggr - Sequence Info: {0}, {1}", isClient, sequence.Report("SEQUENCE FAILURE (Position != Length)"), sequence.ErrorMessage);
                    return sequence;
                }
                sequence.ProcessedProperly = true;
                return sequence;
            }
        }

        /// <summary>
        /// Reads a block header with the same size rules as the sequenced path, then decodes it
        /// with ProcessMessage. On a size failure it returns false without consuming the block's
        /// bytes.
        /// </summary>
        private bool InitializeMessage(BinaryReader reader, Sequence seq, bool isClient, bool sequenced = true)
        {
            // Reliable messages, these need to be processed in order
            var messageData = new MessageData
            {
                BaseSize = reader.ReadUInt16()
            };
            messageData.UnsignedSize = (ushort)((messageData.BaseSize & 0x7FFF) - 2);
            messageData.Count = reader.ReadUInt16();

            // 0x1FFF is max value for UnsignedSize
            if (messageData.UnsignedSize - 1 > 0x1FFF)
            {
                Logging.Write(LogLevel.Error, "Fragment Aggr - ProcessMessage - {0} - Message size too big? {1}", isClient, messageData.UnsignedSize);
                seq.ErrorMessage = $"Fragment Aggr - ProcessMessage - {isClient} - Message size too big? {messageData.UnsignedSize}";
                return false;
            }
            messageData.CompressedMessageData = reader.ReadBytes(messageData.UnsignedSize);
            messageData.Initialized = true;
            return ProcessMessage(messageData, seq, isClient, sequenced);
        }

        /// <summary>
        /// Decodes Count entries from one block. A slot not yet active reads a header (total size,
        /// type, flags) and creates the channel, while an active slot appends data. When a channel
        /// reports completion, its message is added to seq.UnprocessedMessages. seq.messageData is
        /// replaced on each call, so it describes the last block decoded.
        /// </summary>
        private bool ProcessMessage(MessageData messageData, Sequence seq, bool isClient, bool sequenced = true, bool channelWasActiveButSmall = false)
        {
            Logging.Write(LogLevel.TraceV, "RMsgs Received. MsgSeq: {0}, BaseSize: {1}, UnsignedSize: {2}, Count: {3}, Bytes: {4}",
                this.Counters.ClientReliableMessageSequence, messageData.BaseSize, messageData.UnsignedSize, messageData.Count, messageData.CompressedMessageData.ToHex(false));
            seq.messageData = new SequenceMessageData(messageData.BaseSize, messageData.Count, messageData.CompressedMessageData);

            var lwc = new Server76.Logic.Data.Snapshots.Utilities.LightweightCompression();
            lwc.Start(messageData.CompressedMessageData, messageData.CompressedMessageData.Length, false);

            // Process each message
            for (uint i = 0; i < messageData.Count; i++)
            {
                // 0 is terminator; slots of 10 and above are dropped below.
                byte slot = lwc.ReadSingleByte();
                // Both calls in this class leave this flag false, so the slot read from the data
                // is used.
                if (channelWasActiveButSmall)
                {
                    slot = channelStates.GetFreeChannel(isClient);
                }
                // Slot values 0 through 9 are decoded. Any value of 10 or more stops decoding of
                // this block and returns false.
                if (slot < 10)
                {
                    Logging.Write(LogLevel.TraceV, "RMsg Received, Channel: {0}, Index: {1}/{2}", slot, i + 1, messageData.Count);
                    uint totalBytes = 0;
                    ushort type = 0;
                    byte rFlags = 0;
                    if (!channelStates.IsChannelActive(isClient, slot))
                    {
                        totalBytes = lwc.ReadDynamicUIntTerminated();
                        type = lwc.ReadDynamicUShortTerminated();
                        rFlags = lwc.ReadSingleByte();
                        // A wire type of 0 stays 0. Any other value is reduced by one, so 0x11
                        // becomes 0x10.
                        if (type > 0)
                        {
                            type--; // Client fix, -1.
                        }
                        if (type > 0x7FFF)
                        {
                            type = 0x7FFF;
                        }
                        // An unknown type ends decoding, because the rest of the block cannot be
                        // parsed. A 50-byte buffer is handed to ReadToEnd to capture what follows
                        // for diagnostics.
                        if (!Enum.IsDefined(typeof(MessageType), (MessageType)type))
                        {
                            // Gathering the maximum of data from this Sequence - because the channel parsing is unknown, can't do it for this item.
                            byte[] leftover = new byte[50];
                            lwc.ReadToEnd(ref leftover);
                            seq.messageData.LeftoverMessageData = leftover;
                            Logging.Write(LogLevel.Error, "Fragment Aggr - {0} - MessageType {1} is not defined as a message type", isClient, type);
                            seq.ErrorMessage = $"Fragment Aggr - {isClient} - MessageType {type} is not defined as a message type";
                            return false;
                        }
                    }
                    // The block length is read for every entry, whether the channel is new or
                    // continuing.
                    uint blockSize = lwc.ReadDynamicUIntTerminated();
                    if (!channelStates.IsChannelActive(isClient, slot))
                    {
                        Logging.Write(LogLevel.TraceV, "RMsg Start Received. Type: {0} Total Size: {1}, BlockSize: {7}, Channel: {2} Flags: {3}, Side: {4}, Frame: {5}, Index: {6}",
                            type, totalBytes, slot, rFlags.ToString("X2"), isClient, Counters.ClientServerFrame, i, blockSize);
                    }
                    // Lengths up to and including 0x8000 are accepted.
                    if (blockSize > 0x8000)
                    {
                        Logging.Write(LogLevel.Error, "Fragment Aggr - {0} - Message packet size over boundary (0x8000), size: {1}", isClient, blockSize);
                        seq.ErrorMessage = $"Fragment Aggr - {isClient} - Message packet size over boundary (0x8000), size: {blockSize}";
                        return false;
                    }
                    var bytes = new byte[blockSize];
                    var bytesReadFromChunk = lwc.ReadBytes(bytes, (int)blockSize, false);
                    // Example: a 100-byte block that yields only 96 bytes leaves a 96-byte buffer,
                    // so only real data reaches the channel.
                    if (bytesReadFromChunk != blockSize)
                    {
                        // we've read less bytes than the block expected. This can happen if compression has removed trailing 0's. It is not actually data corruption.
                        // If we leave this incorrect, the client will read beyond the end of the fragment and throw an error, discarding the packet.
                        Logging.Write(LogLevel.TraceV, "RMsg read less bytes than block. Resizing buffer to match read data. BytesRead: {0}, BlockSize: {1}, TotalSize: {2}", bytesReadFromChunk, blockSize, totalBytes);
                        Array.Resize(ref bytes, bytesReadFromChunk);
                    }
                    // A short read is tolerated only on the last entry of the block; on any
                    // earlier entry it aborts the block with an error.
                    if (bytesReadFromChunk != blockSize && i != messageData.Count - 1) // in last fragment even if it's through compression, we stopped reading before full block size
                    {
                        var activeChannel = channelStates.IsChannelActive(isClient, slot);
                        seq.ErrorMessage = string.Format("Data mismatch while reading channel data on a block that was not the last block. BlockNumber: {0}, Count: {9}, DataSize: {1}, BytesRead: {2}, MesageType: {3},  TotalSize: {4}, Channel: {5}, Channel Active: {11}, Flags: {6}, Side: {7}, Seq {8}, \r\n {10}",
                            i, blockSize, bytesReadFromChunk, type, totalBytes, slot, rFlags.ToString("X2"), isClient, Counters.ClientServerFrame, messageData.Count, seq.messageData.ToString("", 0), activeChannel ? "true" : "false");
                        if (activeChannel)
                        {
                           channelStates.Get(isClient, slot);
                        }
                        Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Error, seq.ErrorMessage);
                        return false;
                    }
                    // Error1 with a zero total size is remapped to 0x7FFF for the log and the
                    // channel created below. For a continuing channel totalBytes stays 0, because
                    // no header was read.
                    var readMessageType = (MessageType)type;
                    if (type == (ushort)MessageType.Error1 && totalBytes == 0)
                    {
                        readMessageType = (MessageType)0x7FFF;
                    }
                    if (!channelStates.IsChannelActive(isClient, slot))
                    {
                        Logging.Write(LogLevel.TraceV, "{8} RMsg Received {5}, Activating Channel:{3}, Type:[0x{0:X}|{0}] {6}, Size: {1}, Flags: {4}, Data: {2}, Sequenced {7}",
                            (ushort)readMessageType, totalBytes, bytes.ToHex(false), slot, rFlags.ToString("X2"), totalBytes != bytes.Length ? "Fragmented" : "Singular", readMessageType, sequenced, isClient);
                        // The new channel takes the type, flags and total size from this header,
                        // together with the first block's bytes.
                        this.channelStates.Create(isClient, slot, (ushort)readMessageType, rFlags, totalBytes, bytes, channelWasActiveButSmall);
                    }
                    else
                    {
                        // If the channel exists, append to it. I think this is to allow splitting data over blocks
                        Logging.Write(LogLevel.TraceV, "RMsg Received, Active Channel:{0} Detected. Size: {1}, Sequenced: {2}, Appending Data {3}", slot, bytes.Length, sequenced, bytes.ToHex(false));
                        // A continuing block adds its bytes to the channel, whose type and total
                        // size came from the block that created it.
                        channelStates.Append(isClient, slot, bytes, out _);
                    }
                    // If the channel has all it needs for a complete message, send to be processed by the actual implementations for this type of RMSG.
                    if (channelStates.IsComplete(isClient, slot))
                    {
                        // by now we know what the final channel state message is
                        Snapshots.ChannelStates.ReliableMessageFragment channelMessage = channelStates.Get(isClient, slot);
                        // From here readMessageType only feeds the log; the queued message takes
                        // its type straight from the channel.
                        readMessageType = (MessageType)channelMessage.Type;
                        if (readMessageType == MessageType.Error1 && totalBytes == 0)
                        {
                            readMessageType = (MessageType)0x7FFF;
                        }
                        Logging.Write(LogLevel.TraceV, "RMsg Received, Full. Type:[0x{0:X}] {5}, Size: {1}, Channel:{3} Flags: {4}, Data: {2}",
                            (ushort)readMessageType, channelMessage.Size, channelMessage.MessageData.ToHex(false), channelMessage.Channel, channelMessage.Flags.ToString("X2"), readMessageType);
                        // The raw channel message is queued, and MessageTransformer.ParseMessage
                        // in Process turns the Sequence into messages after all blocks are
                        // decoded.
                        seq.UnprocessedMessages.Add(new UnprocessedMessage
                        {
                            Type = (MessageType)channelMessage.Type,
                            Size = channelMessage.Size,
                            Bytes = channelMessage.MessageData,
                            Channel = channelMessage.Channel,
                            Flags = channelMessage.Flags,
                        });
                    }
                }
                else
                {
                    // Any entries after a slot of 10 or more are left unread, and the Sequence is
                    // marked failed by the caller.
                    NetDiagnostics.Inc(ref NetDiagnostics.ReliableChannelDrops);
                    Logging.Write(LogLevel.Error, "Channel {0} is above the maximum of 8 - ignoring any message after this in this packet :(", slot);
                    seq.ErrorMessage = string.Format("Channel {0} is above the maximum of 8 - ignoring any message after this in this packet :(", slot);
                    return false;
                }
            }
            return true;
        }
    }
}
