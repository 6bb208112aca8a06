/*
 * Encodes a trade offer rejection as three 32-bit fields. The BitStream constructor decodes them
 * and GetBytes encodes them. Both must keep the order VendorId, ItemServerId, RejectReason,
 * because the fields carry no tags and a swap would silently shift the values.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_PlayerTradeRejectOffer)]
public class SecureTradingPlayerTradeRejectOffer : BaseGameNetworkMessage
{
    public uint VendorId { get; set; }
    public uint ItemServerId { get; set; }
    public uint RejectReason { get; set; }
    
    public SecureTradingPlayerTradeRejectOffer(BitStream reader) : base(reader)
    {
        VendorId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        RejectReason = reader.ReadUInt32();
        
    }

	public SecureTradingPlayerTradeRejectOffer(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(VendorId);
        bs.WriteUInt32(ItemServerId);
        bs.WriteUInt32(RejectReason);
        
        return bs.GetBytes();
    }
}
