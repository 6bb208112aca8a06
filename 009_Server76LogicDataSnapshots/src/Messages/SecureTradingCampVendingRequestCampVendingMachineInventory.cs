/*
 * Carries a single 32-bit vending machine ID, which the reading constructor reads and GetBytes
 * writes after the stream from CreateStream.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.SecureTradingCampVending_RequestCampVendingMachineInventory)]
    public class SecureTradingCampVendingRequestCampVendingMachineInventory : BaseGameNetworkMessage
    {
        public uint VendingMachineID { get; set; }

        public SecureTradingCampVendingRequestCampVendingMachineInventory(BitStream reader) : base(reader) => this.VendingMachineID = reader.ReadUInt32();

        public SecureTradingCampVendingRequestCampVendingMachineInventory()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream bs = this.CreateStream();
            bs.WriteUInt32(this.VendingMachineID);
            return bs.GetBytes();
        }
    }
}
