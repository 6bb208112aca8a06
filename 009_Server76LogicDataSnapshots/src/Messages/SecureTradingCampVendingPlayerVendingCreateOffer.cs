/*
 * Carries an offer: vendor ID, item server ID, price and quantity as 32-bit values, followed by
 * one flag for PartialOffer. The reading constructor and GetBytes share that order. The flag comes
 * last and goes through Bit, so it takes a single bit.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingCreateOffer)]
    public class SecureTradingCampVendingPlayerVendingCreateOffer : BaseGameNetworkMessage
    {
        public uint VendorId { get; set; }

        public uint ItemServerId { get; set; }

        public uint ItemPrice { get; set; }

        public uint ItemQuantity { get; set; }

        public bool PartialOffer { get; set; }

        public SecureTradingCampVendingPlayerVendingCreateOffer(BitStream reader) : base(reader)
        {
            this.VendorId = reader.ReadUInt32();
            this.ItemServerId = reader.ReadUInt32();
            this.ItemPrice = reader.ReadUInt32();
            this.ItemQuantity = reader.ReadUInt32();
            // The bool is cast from Bit, the single-bit form that GetBytes writes.
            this.PartialOffer = (bool)reader.ReadBit();
        }

        public SecureTradingCampVendingPlayerVendingCreateOffer()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.VendorId);
            bs.WriteUInt32(this.ItemServerId);
            bs.WriteUInt32(this.ItemPrice);
            bs.WriteUInt32(this.ItemQuantity);
            bs.WriteBit((Bit)this.PartialOffer);
            return bs.GetBytes();
        }
    }
}
