/*
 * Carries a target entity ID as a 32-bit integer followed by UseAltHealItem. The reading
 * constructor and GetBytes use that order. The flag goes through Bit, so it takes one bit on the
 * wire.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ReviveTargetMsg)]
    public class ReviveTargetMsg: BaseGameNetworkMessage
    {
        public uint EntityId { get; set; }

        public bool UseAltHealItem { get; set; }

        public ReviveTargetMsg(BitStream reader) : base(reader)
        {
            this.EntityId = reader.ReadUInt32();
            this.UseAltHealItem = (bool)reader.ReadBit();
        }

        public ReviveTargetMsg()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.EntityId);
            bs.WriteBit((Bit)this.UseAltHealItem);
            return bs.GetBytes();
        }
    }
}
