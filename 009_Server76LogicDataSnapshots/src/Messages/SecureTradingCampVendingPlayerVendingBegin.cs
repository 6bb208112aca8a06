/*
 * Carries a 32-bit vending machine ID followed by a seller name encoded as a C string. The reading
 * constructor and GetBytes use that order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.SecureTradingCampVending_PlayerVendingBegin)]
    public class SecureTradingCampVendingPlayerVendingBegin : BaseGameNetworkMessage
    {
        public uint VendingMachineId { get; set; }

        public string SellerName { get; set; }

        public SecureTradingCampVendingPlayerVendingBegin(BitStream reader) : base(reader)
        {
            this.VendingMachineId = reader.ReadUInt32();
            this.SellerName = reader.ReadCString();
        }

        public SecureTradingCampVendingPlayerVendingBegin()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.VendingMachineId);
            // The write passes 64 to WriteCString, while ReadCString in the reading constructor
            // takes no such argument.
            bs.WriteCString(this.SellerName, 64);
            return bs.GetBytes();
        }
    }
}
