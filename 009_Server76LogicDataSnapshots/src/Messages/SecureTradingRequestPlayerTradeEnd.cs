/*
 * Ends a trade with the player identified by OtherId, its only field. That field travels as one
 * 32-bit value, decoded by the reading constructor and written by GetBytes after the stream prefix
 * from CreateStream.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_RequestPlayerTradeEnd)]
public class SecureTradingRequestPlayerTradeEnd : BaseGameNetworkMessage
{
    public uint OtherId { get; set; }
    
    public SecureTradingRequestPlayerTradeEnd(BitStream reader) : base(reader)
    {
        OtherId = reader.ReadUInt32();
        
    }

	public SecureTradingRequestPlayerTradeEnd(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(OtherId);
        
        return bs.GetBytes();
    }
}
