/*
 * Cancels a pending item request, identified by a vendor id and an item server id. Both are plain
 * 32-bit values, decoded in the BitStream constructor and written back by GetBytes in the same
 * order, so the two methods must change together.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeCancelRequestItem)]
public class SecureTradingRequestPlayerTradeCancelRequestItem : BaseGameNetworkMessage
{
    public uint VendorId { get; set; }
    public uint ItemServerId { get; set; }
    
    public SecureTradingRequestPlayerTradeCancelRequestItem(BitStream reader) : base(reader)
    {
        VendorId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        
    }

	public SecureTradingRequestPlayerTradeCancelRequestItem(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(VendorId);
        bs.WriteUInt32(ItemServerId);
        
        return bs.GetBytes();
    }
}
