/*
 * Base class for snapshot components. Each holds a ComponentHeader, optional current, original and
 * base buffers, and a record of how its parse went (bit position, length, remainder, incomplete,
 * overshot). The static Compress prepares a body for sending: it sets the header's size and
 * uncompressed flag and tries zero-run-length compression. If compression reports failure it falls
 * back to the uncompressed body, and SerializeWithHeader then writes the header bytes followed by
 * the body into one array.
 */
using System.Diagnostics.CodeAnalysis;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots
{
    public abstract class Component
    {
        public abstract byte[] GetBytes();
        public ComponentHeader? Header { get; set; }

        public byte[]? ComponentBuffer { get; set; }
        public byte[]? OriginalComponentBuffer { get; set; }
        public byte[]? BaseUsedForPrevious { get; set; }
        public virtual uint Priority { get; set; }
        public bool MarkedAsIncomplete { get; set; }
        public long BitPosition { get; private set; }
        public long BitLength { get; private set; }
        public long BitRemainder { get; set; }
        public bool MarkedAsOvershot { get; set; }
        public int CompressedLength { get; set; }
        public int OriginalLength { get; set; }
        public int HeaderLength { get; set; }
        /// <summary>
        /// True only for a non-null buffer with at least one byte; an empty array counts the same
        /// as no buffer.
        /// </summary>
        public bool UseComponentBufferAsOutput => ComponentBuffer != null && ComponentBuffer.Length > 0;
        public bool NoBase { get; set; }

        public Component(ComponentHeader header)
        {
            Header = header;
        }

        /// <summary>
        /// Starts with an empty header so that Header is non-null for components built without one;
        /// ToString reads Header.ComponentId.
        /// </summary>
        public Component()
        {
            Header = new ComponentHeader();
        }
        
        public void SetComponentBuffer(byte[] buffer)
        {
            ComponentBuffer = buffer;
        }
        
        public void SetOriginalComponentBuffer(byte[] buffer)
        {
            OriginalComponentBuffer = buffer;
        }

        public BitStream CreateStream()
        {
            return new BitStream();
        }

        public static byte[] SerializeWithHeader(byte[] input, ComponentHeader componentHeader)
        {
            var stream = new BitStream();
            var header = ComponentHeader.SerializeComponentHeader(componentHeader);
            stream.WriteBytes(header);
            // An empty body is skipped, so the output is then the header bytes alone.
            if (input.Length > 0)
                stream.WriteBytes(input);
            return stream.GetBytes();
        }

        public static byte[] Compress(byte[] body, ComponentHeader header, byte[]? uncompressedBody = null)
        {
            // When no separate uncompressed body is given, the same bytes serve for both the
            // compressed attempt and the fallback.
            uncompressedBody ??= body;
            // The debug setting forces the uncompressed path for every component by setting the
            // header flag, and that flag is part of the written header.
            if (Settings.Instance.DebugDisableCompression && !header.IsUncompressed)
                header.IsUncompressed = true;
            
            if (!header.IsUncompressed)
            {
                // Size is set to the input length before compressing; on success the header keeps
                // this expanded length while the compressed bytes follow it.
                header.SetComponentSize(body.Length);
                var compression = new ZeroRunLengthCompression(body.Length);
                compression.WriteBytes(body);
                var remainder = compression.End();
                // End returning -1 marks failed compression; the header is then switched to
                // uncompressed and resized to the fallback body before writing.
                if (remainder == -1)
                {
                    header.IsUncompressed = true;
                    header.SetComponentSize(uncompressedBody.Length);
                    return SerializeWithHeader(uncompressedBody, header); //really hope you know what you are doing if you didn't provide an uncompressed body!
                }
                var compressedOutput = compression.CompressedStream.ToArray();
                return SerializeWithHeader(compressedOutput, header);
            }
            header.SetComponentSize(uncompressedBody.Length);
            return SerializeWithHeader(uncompressedBody, header);
        }

        /// <summary>
        /// Called by ComponentTransformer after parsing to record where the reader stopped; because
        /// the position and length setters are private, this is the only way to set them.
        /// </summary>
        public void SetBitInfo(long position, long length, long remainder)
        {
            BitPosition = position;
            BitLength = length;
            BitRemainder = remainder;
        }

        public void MarkIncomplete()
        {
            MarkedAsIncomplete = true;
        }

        public void MarkOvershot()
        {
            MarkedAsOvershot = true;
        }

        public override string ToString()
        {
            return Header.ComponentId + "\n" + ObjectToString.ToString(this);
        }

        public void SetBaseComponentBuffer(byte[] baseBuf)
        {
            BaseUsedForPrevious = baseBuf;
        }
    }
}
