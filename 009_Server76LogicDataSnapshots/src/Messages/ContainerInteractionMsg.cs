using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ContainerInteractionMsg)]
    public class ContainerInteractionMsg : BaseGameNetworkMessage
    {
        public InteractTypes InteractType {
            get; set;
        }
        public uint VendorId {
            get; set;
        }
        public uint ContainerRefId {
            get; set;
        }
        public uint ItemServerId {
            get; set;
        }
        public uint VendorFactionId {
            get; set;
        }
        public uint ItemCount {
            get; set;
        }
        public bool SellOnly {
            get; set;
        }

        public ContainerInteractionMsg(BitStream reader) : base(reader)
        {
            InteractType = reader.ReadEnum<InteractTypes>(Exponents.GetBitSizeForMaxValue(14f, 23));
            VendorId = reader.ReadUInt32();
            ContainerRefId = reader.ReadUInt32();
            ItemServerId = reader.ReadUInt32();
            VendorFactionId = reader.ReadUInt32();
            ItemCount = reader.ReadUInt32();
            SellOnly = reader.ReadBit();
        }

        public ContainerInteractionMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteEnum(InteractType, Exponents.GetBitSizeForMaxValue(14f, 23));
            writer.WriteUInt32(VendorId);
            writer.WriteUInt32(ContainerRefId);
            writer.WriteUInt32(ItemServerId);
            writer.WriteUInt32(VendorFactionId);
            writer.WriteUInt32(ItemCount);
            writer.WriteBit(SellOnly);
            return writer.GetBytes();
        }
    }
}
