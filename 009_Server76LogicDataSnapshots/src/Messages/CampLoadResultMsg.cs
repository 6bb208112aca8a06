using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.CampLoadResultMsg)]
    public class CampLoadResultMsg : BaseGameNetworkMessage
    {
        public WorkshopPlacementErrors WorkshopCodes { get; set; }

        public CampLoadResultMsg(BitStream reader) : base(reader)
        {
            WorkshopCodes = reader.ReadEnum<WorkshopPlacementErrors>(Exponents.GetBitSizeForMaxValue(55f, 23));
        }

        public CampLoadResultMsg()
        {
            
        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteEnum(WorkshopCodes, Exponents.GetBitSizeForMaxValue(55f, 23));
            return writer.GetBytes();
        }
    }
}
