/*
 * Starts a trade with one target, carried as a single 32-bit DestId that the reading constructor
 * decodes and GetBytes writes back out. A message built with the parameterless constructor sends 0
 * unless DestId is assigned.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeBegin)]
public class SecureTradingRequestPlayerTradeBegin : BaseGameNetworkMessage
{
    public uint DestId { get; set; }
    
    public SecureTradingRequestPlayerTradeBegin(BitStream reader) : base(reader)
    {
        DestId = reader.ReadUInt32();
        
    }

	public SecureTradingRequestPlayerTradeBegin(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(DestId);
        
        return bs.GetBytes();
    }
}
