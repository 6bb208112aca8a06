/*
 * Carries vending machine ID, item server ID, item count and caps value as four 32-bit integers,
 * in the same order for reading and writing. Its layout matches
 * SecureTradingCampVendingPlayerVendingAcceptOffer, so the two differ only in the message type ID
 * given by their attributes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestPlayerVendingAcceptOffer)]
    public class SecureTradingCampVendingRequestPlayerVendingAcceptOffer : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }

        public uint ItemServerId { get; set; }

        public uint ItemCount { get; set; }

        public uint CapsValue { get; set; }

        public SecureTradingCampVendingRequestPlayerVendingAcceptOffer(BitStream reader) : base(reader)
        {
            this.VendingMachineID = reader.ReadUInt32();
            this.ItemServerId = reader.ReadUInt32();
            this.ItemCount = reader.ReadUInt32();
            this.CapsValue = reader.ReadUInt32();
        }

        public SecureTradingCampVendingRequestPlayerVendingAcceptOffer()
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
