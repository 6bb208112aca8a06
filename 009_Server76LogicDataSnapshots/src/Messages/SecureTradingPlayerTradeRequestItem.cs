/*
 * Holds a request for one item from a vendor as two untagged 32-bit values. The reading
 * constructor and GetBytes mirror each other field for field. The parameterless constructor leaves
 * both ids at 0 until the caller sets them before encoding.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_PlayerTradeRequestItem)]
public class SecureTradingPlayerTradeRequestItem : BaseGameNetworkMessage
{
    public uint VendorId { get; set; }
    public uint ItemServerId { get; set; }
    
    public SecureTradingPlayerTradeRequestItem(BitStream reader) : base(reader)
    {
        VendorId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        
    }

	public SecureTradingPlayerTradeRequestItem(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(VendorId);
        bs.WriteUInt32(ItemServerId);
        
        return bs.GetBytes();
    }
}
