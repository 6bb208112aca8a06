/*
 * Represents one UDP packet as a 6-byte header followed by payload: a little-endian session id, a
 * packet type, a sequence number, a fragment count and the fragment's index. Two constructors
 * parse that layout from a reader or a byte array, a third builds an outgoing reliable packet, and
 * ToBytes writes the same layout back out.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.UDPPacketTypes
{
    public class MessagePacket
    {
        public const int HeaderSize = 6;

        public MessagePacket(BinaryReader reader)
        {
            // Length is the whole stream length, header included, and the payload is everything
            // from the position after the header to the end.
            Length = reader.BaseStream.Length;
            Session = reader.ReadUInt16();
            Type = (PacketType) reader.ReadByte();
            SequenceNumber = reader.ReadByte(); // Sequence
            FragmentCount = reader.ReadByte();
            FragmentNumber = reader.ReadByte();
            MessageData = reader.ReadBytes((int) (reader.BaseStream.Length - reader.BaseStream.Position));
        }

        public MessagePacket(byte[] data)
        {
            // The array must hold at least the 6 header bytes; exactly 6 gives an empty payload.
            Length = data.Length;
            Session = (ushort)(data[0] | (data[1] << 8));
            Type = (PacketType)data[2];
            SequenceNumber = data[3];
            FragmentCount = data[4];
            FragmentNumber = data[5];
            MessageData = data.Length > HeaderSize ? data[HeaderSize..] : Array.Empty<byte>();
        }
        public MessagePacket(ushort session, byte sequence, byte fragmentCount, byte fragmentIndex, byte[] data)
        {
            // Here Length is the payload size only, without the header, and the type is always the
            // reliable header type.
            Length = data.Length;
            Session = session;
            Type = PacketType.DTLS_RELIABLE_HEADER;
            SequenceNumber = sequence;
            FragmentCount = fragmentCount;
            FragmentNumber = fragmentIndex;
            MessageData = data;
        }

        public ushort Session { get; private set; }
        public PacketType Type { get; private set; }
        public long Length { get; set; }
        public byte SequenceNumber { get; set; }
        public byte FragmentCount { get; set; }
        public byte FragmentNumber { get; set; }
        public byte[] MessageData { get; set; }

        public byte[] ToBytes()
        {
            var result = new byte[HeaderSize + MessageData.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(0, 2), Session);
            result[2] = (byte) Type;
            result[3] = SequenceNumber;
            result[4] = FragmentCount;
            result[5] = FragmentNumber;

            MessageData.AsSpan().CopyTo(result.AsSpan(HeaderSize));
            return result;
        }
        public void SetFragmentCount(byte count)
        {
            FragmentCount = count;
        }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }
    }
}
