/*
 * Carries the outcome of an item transfer: three 32-bit IDs followed by a TransferResult enum
 * packed into a narrow bit field. The reading constructor and GetBytes use the same field order
 * and the same bit width.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestTransferItemResultMsg)]
    public class RequestTransferItemResultMsg: BaseGameNetworkMessage
    {
        public uint ItemServerHandleID { get; set; }

        public uint SourceContainerID { get; set; }

        public uint DestinationContainerID { get; set; }

        public TransferResult TransferResult { get; set; }

        public RequestTransferItemResultMsg(BitStream reader)
          : base(reader)
        {
            this.ItemServerHandleID = reader.ReadUInt32();
            this.SourceContainerID = reader.ReadUInt32();
            this.DestinationContainerID = reader.ReadUInt32();
            // The width comes from Exponents.GetBitSizeForMaxValue with the same arguments as the
            // write in GetBytes. If TransferResult gains values that do not fit that width, both
            // calls must change together.
            this.TransferResult = reader.ReadEnum<TransferResult>(Exponents.GetBitSizeForMaxValue(3f, 23));
        }

        public RequestTransferItemResultMsg()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.ItemServerHandleID);
            bs.WriteUInt32(this.SourceContainerID);
            bs.WriteUInt32(this.DestinationContainerID);
            bs.WriteEnum(this.TransferResult, Exponents.GetBitSizeForMaxValue(3f, 23));
            return bs.GetBytes();
        }
    }
}
