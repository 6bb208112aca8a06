/*
 * Carries three 32-bit values: vendor ID, item server ID and quantity. The reading constructor and
 * GetBytes use the same order. Because all fields share one type, a mismatch between the two sides
 * would swap their meanings without any read error.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingRemoveOffer)]
    public class SecureTradingCampVendingPlayerVendingRemoveOffer : BaseGameNetworkMessage
    {
        public uint VendorId { get; set; }

        public uint ItemServerId { get; set; }

        public uint ItemQuantity { get; set; }

        public SecureTradingCampVendingPlayerVendingRemoveOffer(BitStream reader) : base(reader)
        {
            this.VendorId = reader.ReadUInt32();
            this.ItemServerId = reader.ReadUInt32();
            this.ItemQuantity = reader.ReadUInt32();
        }

        public SecureTradingCampVendingPlayerVendingRemoveOffer()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.VendorId);
            bs.WriteUInt32(this.ItemServerId);
            bs.WriteUInt32(this.ItemQuantity);
            return bs.GetBytes();
        }
    }
}
