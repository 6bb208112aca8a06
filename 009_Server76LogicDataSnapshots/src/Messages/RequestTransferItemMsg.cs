/*
 * Carries a transfer request made of six 32-bit IDs or counts and three one-bit flags, in a fixed
 * interleaved order. The reading constructor and GetBytes list the fields in the same sequence,
 * and each flag sits between specific integers. Reordering or adding a field on only one side
 * shifts every later value.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestTransferItemMsg)]
    public class RequestTransferItemMsg: BaseGameNetworkMessage
    {
        public uint PlayerEntityId { get; set; }

        public bool bCreateIfMissing { get; set; }

        public uint Count { get; set; }

        public uint DestEntityId { get; set; }

        public uint SourceEntityId { get; set; }

        public uint StashAccessEntityId { get; set; }

        public bool bShouldSendResult { get; set; }

        public bool bIsExpectingResult { get; set; }

        public uint ItemServerHandleId { get; set; }

        /// <summary>
        /// Reads strictly in wire order: player ID, create flag, count, destination, source, stash
        /// access ID, the two result flags, then the item handle.
        /// </summary>
        public RequestTransferItemMsg(BitStream reader)
          : base(reader)
        {
            this.PlayerEntityId = reader.ReadUInt32();
            this.bCreateIfMissing = (bool)reader.ReadBit();
            this.Count = reader.ReadUInt32();
            this.DestEntityId = reader.ReadUInt32();
            this.SourceEntityId = reader.ReadUInt32();
            this.StashAccessEntityId = reader.ReadUInt32();
            this.bShouldSendResult = (bool)reader.ReadBit();
            this.bIsExpectingResult = (bool)reader.ReadBit();
            this.ItemServerHandleId = reader.ReadUInt32();
        }

        public RequestTransferItemMsg()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.PlayerEntityId);
            // Each bool is cast through Bit, so it takes a single bit on the wire rather than a
            // byte.
            bs.WriteBit((Bit)this.bCreateIfMissing);
            bs.WriteUInt32(this.Count);
            bs.WriteUInt32(this.DestEntityId);
            bs.WriteUInt32(this.SourceEntityId);
            bs.WriteUInt32(this.StashAccessEntityId);
            bs.WriteBit((Bit)this.bShouldSendResult);
            bs.WriteBit((Bit)this.bIsExpectingResult);
            bs.WriteUInt32(this.ItemServerHandleId);
            return bs.GetBytes();
        }
    }
}
