/*
 * Requests rejection of an offer using three 32-bit fields, VendorId, ItemServerId and
 * RejectReason. This layout is identical to the other rejection message, which has a different
 * type id. The reading constructor and GetBytes mirror one another, so the field order must stay
 * in step between them.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeRejectOffer)]
public class SecureTradingRequestPlayerTradeRejectOffer : BaseGameNetworkMessage
{
    public uint VendorId { get; set; }
    public uint ItemServerId { get; set; }
    public uint RejectReason { get; set; }
    
    public SecureTradingRequestPlayerTradeRejectOffer(BitStream reader) : base(reader)
    {
        VendorId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        RejectReason = reader.ReadUInt32();
        
    }

	public SecureTradingRequestPlayerTradeRejectOffer(): base() {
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
