/*
 * Reassembles reliable messages too large for one block, holding one partial buffer per side and
 * channel number in a concurrent dictionary. A caller opens a buffer with Create, feeds later
 * blocks through Append, checks IsComplete and takes the result with Get, which frees the channel;
 * Close discards it instead. GetFreeChannel picks an unused channel number.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World;

namespace Server76.Logic.Data.Snapshots
{
    /// <summary>
    /// Purpose is to handle when we have a message split - that are too big to send in one hit, we have to
    /// respond to the sender to let them know when we are ready to receive more of the message that is split
    /// over channels.
    /// </summary>
    public class ChannelStates
    {
        /// <summary>
        /// Client and server sides have separate channel numbers, so the same number can be open on
        /// both at once.
        /// </summary>
        private readonly ConcurrentDictionary<(bool, byte), ReliableMessageFragment> _channels = new();
        /// <summary>
        /// Size is the declared total and CurrentOffset the bytes received so far; MessageData can
        /// be shorter than Size until Append grows it.
        /// </summary>
        public class ReliableMessageFragment
        {
            public byte Channel { get; set; }
            public byte[] MessageData { get; set; }
            public ushort Type { get; set; }
            public byte Flags { get; set; }
            public uint Size { get; set; }
            public int CurrentOffset { get; set; }

            /// <summary>Transient channel; closed the next time it is checked for activity.</summary>
            public bool IsTempChannel { get; internal set; }
        }

        /// <summary>
        /// A transient entry is removed by this check and reported inactive, so only open
        /// non-transient channels return true.
        /// </summary>
        public bool IsChannelActive(bool isClient, byte channel)
        {
            if (_channels.TryGetValue((isClient, channel), out var ch))
            {
                if (ch.IsTempChannel)
                {
                    Close(isClient, channel);
                    return false;
                }

                return true;
            }

            return false;
        }

        public bool Append(bool isClient, byte channel, ReadOnlySpan<byte> messageBlockData, out int lengthRemaining)
        {
            if (!_channels.TryGetValue((isClient, channel), out var entry))
            {
                lengthRemaining = 0;
                return false;
            }

            // A block larger than the space left ends the message: e.g. Size 1000 with 600
            // received leaves 400, so a 500-byte block sets lengthRemaining to 400 and closes the
            // channel.
            var freeSpace = entry.Size - entry.CurrentOffset;
            if (messageBlockData.Length > freeSpace)
            {
                Logging.Write(LogLevel.Error,
                    "Failed to append block data to channel {0}, size {1} does not fit in size {2} for type {3}, room left: {4} bytes",
                    channel, messageBlockData.Length, entry.Size, entry.Type, freeSpace);
                lengthRemaining = (int)freeSpace;
                Close(isClient, channel);
                return false;
            }

            Logging.Write(LogLevel.Verbose, "Appending data to channel {0}, input size {1}, current size {2}, total size {3}, type {4}", channel, messageBlockData.Length, entry.CurrentOffset, entry.Size, entry.Type);
            // Create sized the buffer to the first block only, so it must grow before copying.
            EnsureCapacity(entry, entry.CurrentOffset + messageBlockData.Length);
            messageBlockData.CopyTo(entry.MessageData.AsSpan(entry.CurrentOffset));
            entry.CurrentOffset += messageBlockData.Length;

            // Zero means the message is complete.
            lengthRemaining = (int)(entry.Size - (uint)entry.CurrentOffset);
            return true;
        }

        /// <summary>
        /// A declared size smaller than the first block is raised to that block's length; a size
        /// over Array.MaxLength is logged and no channel opens.
        /// </summary>
        public void Create(bool isClient, byte channel, ushort messageType, byte flags, uint size, byte[] messageBlockData, bool channelWasActiveButSmall)
        {
            if (size < messageBlockData.Length)
            {
                Logging.Write(LogLevel.Verbose, "Warning - Channel {0} was specified with size {1} bytes but block data size given is {2} bytes for rMsg type 0x{3}", channel, size, messageBlockData.Length, messageType.ToString("X2"));
                size = (uint)messageBlockData.Length;
            }

            if (size > (uint)Array.MaxLength)
            {
                Logging.Write(LogLevel.Error, "Channel {0} was specified with size {1} bytes, which cannot be held in one buffer, for rMsg type 0x{2}", channel, size, messageType.ToString("X2"));
                return;
            }

            var data = new ReliableMessageFragment()
            {
                Channel = channel,
                Flags = flags,
                MessageData = new byte[messageBlockData.Length],
                Size = size,
                Type = messageType,
                CurrentOffset = 0,
                IsTempChannel = channelWasActiveButSmall
            };
            // An existing entry for this side and channel is kept and this first block is
            // discarded.
            if (!_channels.TryAdd((isClient, channel), data))
            {
                Logging.Write(LogLevel.Info, "Failed to add side channel data, already exists");
                return;
            }

            // Copy our first chunk of data into our array of data
            System.Buffer.BlockCopy(messageBlockData, 0, data.MessageData, 0, messageBlockData.Length);
            data.CurrentOffset += messageBlockData.Length;
        }

        /// <summary>
        /// Grows to at least the required length, doubling when that is larger, but never past
        /// Size; e.g. length 100, Size 1000, required 150 gives min(1000, max(150, 200)) = 200.
        /// </summary>
        private static void EnsureCapacity(ReliableMessageFragment entry, int required)
        {
            if (required <= entry.MessageData.Length)
            {
                return;
            }

            var buffer = entry.MessageData;
            Array.Resize(ref buffer, (int)Math.Min(entry.Size, Math.Max(required, (long)buffer.Length * 2)));
            entry.MessageData = buffer;
        }

        public bool IsComplete(bool isClient, byte channel)
        {
            return _channels.TryGetValue((isClient, channel), out var data) && data.CurrentOffset == data.Size;
        }

        /// <summary>
        /// Removes while returning, so the channel is free afterwards; returns null when none is
        /// open.
        /// </summary>
        public ReliableMessageFragment Get(bool isClient, byte channel)
        {
            _channels.TryRemove((isClient, channel), out var data);
            return data;
        }

        public void Close(bool isClient, byte channel)
        {
            _channels.TryRemove((isClient, channel), out ReliableMessageFragment _);
        }

        /// <summary>
        /// Scans channels 0 to 8 and returns the first unused one for this side; 255 means all are
        /// taken.
        /// </summary>
        public byte GetFreeChannel(bool isClient)
        {
            for (byte i = 0; i < 9; ++ i)
            {
                if (!_channels.ContainsKey((isClient, i)))
                {
                    return i;
                }
            }

            Logging.Write(LogLevel.Info,
                "GetFreeChannel: all 9 channels in use for side {0}, dropping message", isClient);
            return 255;
        }
    }
}
