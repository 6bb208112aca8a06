/*
 * Sends a whole list of trade offers and hands both directions to TradeOfferEntry.ReadList and
 * WriteList. Offers starts as an empty list, so a message built with the parameterless constructor
 * encodes a zero count rather than going through the null branch.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeSyncOffers)]
public class SecureTradingRequestPlayerTradeSyncOffers : BaseGameNetworkMessage
{
    public List<TradeOfferEntry> Offers { get; set; } = new();
    
    public SecureTradingRequestPlayerTradeSyncOffers(BitStream reader) : base(reader)
    {
        Offers = TradeOfferEntry.ReadList(reader);
        
    }

	public SecureTradingRequestPlayerTradeSyncOffers(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        TradeOfferEntry.WriteList(bs, Offers);
        
        return bs.GetBytes();
    }
}
