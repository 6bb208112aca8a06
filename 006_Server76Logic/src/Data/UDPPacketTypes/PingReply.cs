/*
 * Reads and writes a fixed 12-byte ping reply: session (2 bytes), type (1), timestamp (4), bps
 * (2), peer (2) and throttle (1), little-endian through BinaryReader and BinaryWriter. The reading
 * constructor and GetBytes must keep the same field order.
 */
using System.IO;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.Data.UDPPacketTypes
{
    public class PingReply
    {
        /// <summary>
        /// A stream with fewer than 12 bytes left makes BinaryReader throw EndOfStreamException;
        /// Length records the whole stream length, not the bytes read.
        /// </summary>
        public PingReply(BinaryReader reader)
        {
            Length = reader.BaseStream.Length;
            Session = reader.ReadUInt16();
            Type = (PacketType) reader.ReadByte();
            Timestamp = reader.ReadUInt32();
            Bps = reader.ReadUInt16();
            Peer = reader.ReadUInt16();
            Throttle = (ThrottleType) reader.ReadByte();
        }

        /// <summary>
        /// Length stays 0 for replies built here; it is set only when parsing.
        /// </summary>
        public PingReply(ushort session, ushort bps, uint timestamp, ushort peer, ThrottleType throttle)
        {
            Session = session;
            Type = PacketType.PING_REPLY;
            Bps = bps;
            Timestamp = timestamp;
            Peer = peer;
            Throttle = throttle;
        }

        public ushort Session { get; set; }
        public PacketType Type { get; set; }
        public long Length { get; set; }
        public uint Timestamp { get; set; }
        public ushort Bps { get; set; }
        public ushort Peer { get; set; }
        public ThrottleType Throttle { get; set; }

        public byte[] GetBytes()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Session);
                writer.Write((byte) Type);
                writer.Write(Timestamp);
                writer.Write(Bps);
                writer.Write(Peer);
                writer.Write((byte) Throttle);
                // Flush pushes every written field into the MemoryStream before ToArray copies it.
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
