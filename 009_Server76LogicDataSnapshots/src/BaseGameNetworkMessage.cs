/*
 * Base class for network messages. The parameterless constructor reads the MessageTypeId attribute
 * from the concrete subclass by reflection and copies its value into MessageType. If the attribute
 * is missing or reading it fails, it logs at debug level instead of throwing. Subclasses override
 * GetBytes to serialize; the base version logs and returns an empty array.
 */
using System.Diagnostics.CodeAnalysis;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots
{
    public abstract class BaseGameNetworkMessage
    {
        public MessageType MessageType { get; set; }
        public byte Channel { get; set; }
        public byte MessageFlag { get; set; }

        public bool MarkedAsIncomplete { get; set; }
        public bool MarkedAsOverflow { get; set; }

        public long BitPosition { get; set; }
        public long BitLength { get; set; }
        public long BitRemainder { get; set; }

        public byte[]? ComponentBuffer { get; set; }

        /// <summary>
        /// True only when a buffer is set and holds at least one byte, so a null array and a
        /// zero-length array both count as no buffer.
        /// </summary>
        public bool UseComponentBuffer => ComponentBuffer != null && ComponentBuffer.Length > 0;

        /// <summary>
        /// This constructor reads nothing from the stream and skips the attribute lookup, so
        /// MessageType keeps its default unless a subclass sets it.
        /// </summary>
        public BaseGameNetworkMessage(BitStream reader)
        { }

        public BaseGameNetworkMessage()
        {
            try
            {
                // Passing true also searches base classes, and only the first attribute returned
                // is used.
                var attr = GetType().GetCustomAttributes(typeof(MessageTypeId), true);
                if (attr.Length >= 1)
                {
                    var messageType = attr[0] as MessageTypeId;
                    MessageType = messageType.Value!;
                }
                else
                {
                    Logging.Write(LogLevel.Debug, "Could not determine custom attribute for {0}", typeof(MessageTypeId).Name);
                }
            }
            catch (Exception x)
            {
                Logging.Write(LogLevel.Debug, "Error during MessageConstructor - {0}", x);
            }
        }

        public void MarkIncomplete()
        {
            MarkedAsIncomplete = true;
        }

        public void MarkOverflow(long totalRead, long length)
        {
            MarkedAsOverflow = true;
        }

        public void SetComponentBuffer(byte[] buffer)
        {
            ComponentBuffer = buffer;
        }
        
        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }

        public virtual byte[] GetBytes()
        {
            Logging.Write(LogLevel.Debug, "GetBytes called on BaseGameNetworkMessage instead of specified RMSG, type {0}", MessageType);
            return new byte[0];
        }

        public BitStream CreateStream()
        {
            return new BitStream();
        }
    }
}
