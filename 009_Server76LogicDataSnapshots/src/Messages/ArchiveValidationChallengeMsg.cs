/*
 * Carries a list of archives, each a list of chunks given as an offset and a size, nested three
 * levels deep. The message writes an archive-count byte, each Archive writes a chunk-count byte,
 * and each ChunkData writes two 32-bit values. Reading mirrors this, with each count driving its
 * loop.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ArchiveValidation_ChallengeMsg)]
    public class ArchiveValidationChallengeMsg : BaseGameNetworkMessage
    {
        public byte NumSerializedArchives { get; set; }
        public List<Archive> Archives { get; set; } = [];

        public ArchiveValidationChallengeMsg(BitStream reader) : base(reader)
        {
            // Both constructors set the message type explicitly.
            MessageType = MessageType.ArchiveValidation_ChallengeMsg;
            NumSerializedArchives = reader.ReadByte();
            for (int i = 0; i < NumSerializedArchives; i++)
            {
                Archives.Add(new Archive(reader));
            }
        }
        public ArchiveValidationChallengeMsg() : base()
        {
            MessageType = MessageType.ArchiveValidation_ChallengeMsg;
        }

        /// <summary>
        /// For two archives with one chunk each, the payload is 8 + 2 × (8 + 64) = 152 bits.
        /// </summary>
        public override byte[] GetBytes()
        {
            BitStream b = CreateStream();
            // The count is taken from the list and cast to byte, so at most 255 archives
            // round-trip; NumSerializedArchives is filled only when reading.
            b.WriteByte((byte)Archives.Count);
            foreach (Archive a in Archives)
            {
                a.GetBytes(b);
            }
            return b.GetBytes();
        }
        public class Archive : ObjectToStringBase
        {
            public byte NumChunks { get; set; }
            public List<ChunkData> Chunks { get; set; }
            public Archive()
            {
                Chunks = [];
            }

            public Archive(BitStream reader)
            {
                NumChunks = reader.ReadByte();
                Chunks = [];
                for (int i = 0; i < NumChunks; i++)
                {
                    Chunks.Add(new ChunkData(reader));
                }
            }

            public void GetBytes(BitStream bs)
            {
                // As with archives, the chunk count comes from the list and is capped at 255 by
                // the byte cast.
                bs.WriteByte((byte)Chunks.Count);
                foreach (ChunkData c in Chunks)
                {
                    c.GetBytes(bs);
                }
            }
        }
        public class ChunkData : ObjectToStringBase
        {
            public uint Offset { get; set; }
            public uint OffsetHex { get; set; }
            public uint Size { get; set; }

            public ChunkData(BitStream reader)
            {
                Offset = reader.ReadUInt32();
                // OffsetHex copies Offset on read and is not written, so it adds nothing to the
                // wire data.
                OffsetHex = Offset;
                Size = reader.ReadUInt32();
            }

            public ChunkData()
            {
                Offset = 0;
                Size = 0;
            }

            public void GetBytes(BitStream writer)
            {
                writer.WriteUInt32(Offset);
                writer.WriteUInt32(Size);
            }
        }
    }
}
