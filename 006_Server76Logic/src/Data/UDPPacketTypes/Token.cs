/*
 * Reads and writes connection control packets. Each starts with a little-endian session, a zero
 * byte and the type byte; CONNECT then carries five zero bytes and a zero-terminated ASCII ticket,
 * CONNECTION_CLOSED one error byte, and the silent close types nothing more. Parsing sets
 * SignalError for a close with an error code and SignalExit for silent or unknown types, while the
 * static factories build the same shapes for ToBytes.
 */
using System.IO;
using System.Linq;
using System.Text;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.UDPPacketTypes
{
    public class Token
    {
        /// <summary>Server closed socket without error (client will not reply - suppress WriteCounts noise).</summary>
        public const byte ConnectionClosedSilent = 11;
        public ushort Session { get; private set; }
        public PacketType Type { get; private set; }
        public InvalidPacketType ErrorCode { get; private set; }
        public long Length { get; set; }
        public string TokenString { get; private set; }
        public bool SignalError { get; private set; }
        public bool SignalExit { get; private set; }

        public Token(BinaryReader reader)
        {
            Length = reader.BaseStream.Length;
            Session = reader.ReadUInt16();
            // The byte ToBytes writes as zero is skipped without being checked.
            reader.ReadByte();
            Type = (PacketType) reader.ReadByte();

            switch (Type)
            {
                case PacketType.CONNECT:
                    // The body ToBytes writes: five zero bytes, then the ticket up to its zero
                    // terminator.
                    reader.ReadBytes(5);
                    // Everything after the five zeros is read; Split keeps only the text before
                    // the first zero byte, so "abc\0" gives "abc", and with no zero the whole rest
                    // becomes the ticket.
                    var unknown = reader.ReadBytes((int) (Length - reader.BaseStream.Position));
                    TokenString = Encoding.ASCII.GetString(unknown).Split('\0')[0];
                    break;
                case PacketType.CONNECTION_CLOSED:
                    // The byte is cast to InvalidPacketType without any range check.
                    ErrorCode = (InvalidPacketType) reader.ReadByte();
                    SignalError = true;
                    break;
                case PacketType.CONNECTION_CLOSED_SILENT_FLUSHED:
                case PacketType.CONNECTION_CLOSED_SILENT:
                    SignalExit = true;
                    break;
                default:
                    // Unknown types are logged as ASCII and hex and then treated as an exit.
                    var unexpectedData = reader.ReadBytes((int) (Length - reader.BaseStream.Position));
                    var msgData = Encoding.ASCII.GetString(unexpectedData);
                    Logging.Write(LogLevel.Warn, "Unknown Opcode {0} with data {1} ({2})", Type, msgData, unexpectedData.ToHex());
                    SignalExit = true;
                    break;
            }
        }

        /// <summary>
        /// Used only by the factory methods, which set the properties directly.
        /// </summary>
        private Token()
        {
        }

        public static Token CreateConnect(ushort session, string ticket)
        {
            return new Token()
            {
                Session = session,
                Type = PacketType.CONNECT,
                TokenString = ticket
            };
        }

        /// <summary>
        /// Without a reason the error byte is ConnectionClosedSilent.
        /// </summary>
        public static Token CreateConnectionClosed(ushort session, byte reason = ConnectionClosedSilent)
        {
            return new Token()
            {
                Session = session,
                Type = PacketType.CONNECTION_CLOSED,
                ErrorCode = (InvalidPacketType) reason,
                SignalError = true
            };
        }

        /// <summary>
        /// hard selects the flushed variant; both variants parse back with SignalExit set.
        /// </summary>
        public static Token CreateExit(ushort session, bool hard = false)
        {
            return new Token()
            {
                Session = session,
                Type = hard ? PacketType.CONNECTION_CLOSED_SILENT_FLUSHED : PacketType.CONNECTION_CLOSED_SILENT,
                SignalExit = true
            };
        }

        public byte[] ToBytes()
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Session);
            writer.Write((byte) 0);
            writer.Write((byte) Type);
            // Types other than CONNECT and CONNECTION_CLOSED are written as the four header bytes
            // alone.
            switch (Type)
            {
                case PacketType.CONNECT:
                    writer.Write(new byte[5]);
                    // A null ticket is written as empty, leaving five zeros and the terminator;
                    // ticket "ab" gives a 12-byte packet.
                    writer.Write(Encoding.ASCII.GetBytes(TokenString ?? string.Empty));
                    writer.Write((byte) 0);
                    break;
                case PacketType.CONNECTION_CLOSED:
                    writer.Write((byte) ErrorCode);
                    break;
            }

            return stream.ToArray();
        }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }
    }
}
