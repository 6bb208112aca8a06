/*
 * Withdraws an offer made to a buyer, keyed by BuyerId and ItemServerId. The BitStream constructor
 * reads the two 32-bit values and GetBytes writes them in the same order. Reordering either side
 * would swap the buyer and the item at the other end.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeDeleteOffer)]
public class SecureTradingRequestPlayerTradeDeleteOffer : BaseGameNetworkMessage
{
    public uint BuyerId { get; set; }
    public uint ItemServerId { get; set; }
    
    public SecureTradingRequestPlayerTradeDeleteOffer(BitStream reader) : base(reader)
    {
        BuyerId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        
    }

	public SecureTradingRequestPlayerTradeDeleteOffer(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(BuyerId);
        bs.WriteUInt32(ItemServerId);
        
        return bs.GetBytes();
    }
}
