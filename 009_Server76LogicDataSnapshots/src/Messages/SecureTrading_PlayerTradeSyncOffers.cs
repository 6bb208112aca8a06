/*
 * Holds the offer-list codec shared by both sync messages, plus the sync message that names its
 * source. A list goes out as a 64-bit count split into two 32-bit words, low word first, followed
 * by one record per entry. SecureTradingPlayerTradeSyncOffers writes SourceId ahead of that list.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

/// <summary>
/// Each record is four 32-bit words and one bit, 129 bits in all, so consecutive records do not
/// start on byte boundaries.
/// </summary>
public class TradeOfferEntry
{
    public uint VendorId { get; set; }
    public uint ItemServerId { get; set; }
    public uint ItemCount { get; set; }
    public uint CapsValue { get; set; }
    public bool PartialOffer { get; set; }
    
    public static List<TradeOfferEntry> ReadList(BitStream reader)
    {
        var list = new List<TradeOfferEntry>();
        
        // Count is a uint64
        var lower = reader.ReadUInt32();
        var upper = reader.ReadUInt32();
        // Rebuilds the count from its halves: lower 3 and upper 0 give 3, while lower 1 and upper
        // 1 give 4294967297.
        ulong count = lower | ((ulong)upper << 32);
        
        // Reading stops after 1024 entries even when the count is larger.
        for (ulong i = 0; i < count && i < 1024; i++)
        {
            list.Add(new TradeOfferEntry
            {
                VendorId = reader.ReadUInt32(),
                ItemServerId = reader.ReadUInt32(),
                ItemCount = reader.ReadUInt32(),
                CapsValue = reader.ReadUInt32(),
                PartialOffer = reader.ReadBit()
            });
        }
        
        return list;
    }
    
    public static void WriteList(BitStream writer, List<TradeOfferEntry> offers)
    {
        // A null list goes out as a zero count, which gives the same bytes as an empty list.
        if (offers == null)
        {
            writer.WriteUInt32(0);
            writer.WriteUInt32(0);
            return;
        }
        
        ulong count = (ulong)offers.Count;
        // Low word first, matching ReadList, so a count of 5 is written as 5 and then 0.
        writer.WriteUInt32((uint)(count & 0xFFFFFFFF));
        writer.WriteUInt32((uint)(count >> 32));
        
        foreach (var offer in offers)
        {
            writer.WriteUInt32(offer.VendorId);
            writer.WriteUInt32(offer.ItemServerId);
            writer.WriteUInt32(offer.ItemCount);
            writer.WriteUInt32(offer.CapsValue);
            writer.WriteBit(offer.PartialOffer);
        }
    }
}

[MessageTypeId(MessageType.SecureTrading_PlayerTradeSyncOffers)]
public class SecureTradingPlayerTradeSyncOffers : BaseGameNetworkMessage
{
    public uint SourceId { get; set; }
    public List<TradeOfferEntry> Offers { get; set; } = new();
    
    public SecureTradingPlayerTradeSyncOffers(BitStream reader) : base(reader)
    {
        SourceId = reader.ReadUInt32();
        Offers = TradeOfferEntry.ReadList(reader);
        
    }

	public SecureTradingPlayerTradeSyncOffers(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(SourceId);
        TradeOfferEntry.WriteList(bs, Offers);
        
        return bs.GetBytes();
    }
}
