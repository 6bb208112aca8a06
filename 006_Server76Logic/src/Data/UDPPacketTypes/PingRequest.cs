/*
 * Uses the same 12-byte layout as the ping reply (session, type, timestamp, bps, peer, throttle)
 * but typed PING_REQUEST; the reading constructor and ToBytes must keep that field order.
 */
using System.IO;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.Data.UDPPacketTypes
{
    public class PingRequest
    {
        /// <summary>
        /// Reads from the reader's current position; a short stream makes BinaryReader throw
        /// EndOfStreamException.
        /// </summary>
        public PingRequest(BinaryReader reader)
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
        /// Length stays 0 for requests built here; it is set only when parsing.
        /// </summary>
        public PingRequest(ushort session, ushort bps, uint timestamp, ushort peer, ThrottleType throttle)
        {
            Session = session;
            Type = PacketType.PING_REQUEST;
            Bps = bps;
            Timestamp = timestamp;
            Peer = peer;
            Throttle = throttle;
        }

        /// <summary>
        /// Session and Type can only be set by the constructors.
        /// </summary>
        public ushort Session { get; private set; }
        public PacketType Type { get; private set; }
        public long Length { get; set; }
        public uint Timestamp { get; set; }
        public ushort Bps { get; set; }
        public ushort Peer { get; set; }
        public ThrottleType Throttle { get; set; } 

        public byte[] ToBytes()
        {
            byte[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Session);
                writer.Write((byte) Type);
                writer.Write(Timestamp);
                writer.Write(Bps);
                writer.Write(Peer);
                writer.Write((byte) Throttle);
                // The array is copied out before the using blocks dispose the stream, then
                // returned.
                data = stream.ToArray();
            }

            return data;
        }
    }
}
