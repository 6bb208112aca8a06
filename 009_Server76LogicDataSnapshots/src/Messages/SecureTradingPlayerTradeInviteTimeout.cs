/*
 * Carries a pair of 32-bit ids for a timed-out trade invite. The BitStream constructor decodes
 * DestId and then SourceId, and GetBytes writes them in that same order after whatever
 * CreateStream puts first.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SecureTrading_PlayerTradeInviteTimeout)]
public class SecureTradingPlayerTradeInviteTimeout : BaseGameNetworkMessage
{
    public uint DestId { get; set; }
    public uint SourceId { get; set; }
    
    public SecureTradingPlayerTradeInviteTimeout(BitStream reader) : base(reader)
    {
        DestId = reader.ReadUInt32();
        SourceId = reader.ReadUInt32();
        
    }

	public SecureTradingPlayerTradeInviteTimeout(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(DestId);
        bs.WriteUInt32(SourceId);
        
        return bs.GetBytes();
    }
}
