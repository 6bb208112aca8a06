/*
 * Creates a trade offer: seller, buyer, item, count and caps as five 32-bit values, then
 * PartialOffer as a single bit. The reading constructor and GetBytes keep this exact order and
 * width, which gives a body of 5 × 32 + 1 = 161 bits.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeCreateOffer)]
public class SecureTradingRequestPlayerTradeCreateOffer : BaseGameNetworkMessage
{
    public uint SellerId { get; set; }
    public uint BuyerId { get; set; }
    public uint ItemServerId { get; set; }
    public uint ItemCount { get; set; }
    public uint CapsValue { get; set; }
    public bool PartialOffer { get; set; }
    
    public SecureTradingRequestPlayerTradeCreateOffer(BitStream reader) : base(reader)
    {
        SellerId = reader.ReadUInt32();
        BuyerId = reader.ReadUInt32();
        ItemServerId = reader.ReadUInt32();
        ItemCount = reader.ReadUInt32();
        CapsValue = reader.ReadUInt32();
        // This field is one bit, not a byte, so its mirror in GetBytes must use WriteBit rather
        // than a byte write.
        PartialOffer = reader.ReadBit();
        
    }

	public SecureTradingRequestPlayerTradeCreateOffer(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(SellerId);
        bs.WriteUInt32(BuyerId);
        bs.WriteUInt32(ItemServerId);
        bs.WriteUInt32(ItemCount);
        bs.WriteUInt32(CapsValue);
        bs.WriteBit(PartialOffer);
        
        return bs.GetBytes();
    }
}
