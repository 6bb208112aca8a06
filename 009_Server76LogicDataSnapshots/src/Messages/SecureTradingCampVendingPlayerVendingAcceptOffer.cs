/*
 * Carries four 32-bit values: vending machine ID, item server ID, item count and caps value. The
 * reading constructor and GetBytes use that order. Because all four share one type, reordering
 * them on one side would swap values without any read error. The layout is identical to
 * SecureTradingCampVendingRequestPlayerVendingAcceptOffer.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingAcceptOffer)]
    public class SecureTradingCampVendingPlayerVendingAcceptOffer : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }

        public uint ItemServerId { get; set; }

        public uint ItemCount { get; set; }

        public uint CapsValue { get; set; }

        public SecureTradingCampVendingPlayerVendingAcceptOffer(BitStream reader) : base(reader)
        {
            this.VendingMachineID = reader.ReadUInt32();
            this.ItemServerId = reader.ReadUInt32();
            this.ItemCount = reader.ReadUInt32();
            this.CapsValue = reader.ReadUInt32();
        }

        public SecureTradingCampVendingPlayerVendingAcceptOffer()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.VendingMachineID);
            bs.WriteUInt32(this.ItemServerId);
            bs.WriteUInt32(this.ItemCount);
            bs.WriteUInt32(this.CapsValue);
            return bs.GetBytes();
        }
    }
}
