/*
 * Asks a vendor for an item using two 32-bit ids, VendorId and then ItemServerId. Only the
 * MessageTypeId attribute separates its wire form from the plain request-item message. The
 * constructor and GetBytes must keep the same order.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeRequestItem)]
public class SecureTradingRequestPlayerTradeRequestItem : BaseGameNetworkMessage
{
    public uint VendorId { get; set; }
    public uint ItemServerId { get; set; }
    
    public SecureTradingRequestPlayerTradeRequestItem(BitStream reader) : base(reader)
    {
        VendorId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        
    }

	public SecureTradingRequestPlayerTradeRequestItem(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(VendorId);
        bs.WriteUInt32(ItemServerId);
        
        return bs.GetBytes();
    }
}
