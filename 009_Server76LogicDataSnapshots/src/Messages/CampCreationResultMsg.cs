using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CampCreationResultMsg)]
    public class CampCreationResultMsg : BaseGameNetworkMessage
    {
        public WorkshopPlacementErrors WorkshopCode { get; set; }
        public bool IsQuickCamp { get; set; }

        public CampCreationResultMsg(BitStream reader)
            : base(reader)
        {
            WorkshopCode = reader.ReadEnum<WorkshopPlacementErrors>(Exponents.GetBitSizeForMaxValue(55f, 23));
            IsQuickCamp = reader.ReadBit();
        }

        public CampCreationResultMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteEnum(WorkshopCode, Exponents.GetBitSizeForMaxValue(55f, 23));
            writer.WriteBit(IsQuickCamp);
            return writer.GetBytes();
        }
    }
}
