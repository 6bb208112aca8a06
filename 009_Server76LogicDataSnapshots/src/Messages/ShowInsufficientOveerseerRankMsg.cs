/*
 * Reports a rank shortfall with two 32-bit values, the required rank followed by the current one.
 * The reading constructor and GetBytes keep that order. Nothing here compares the two values or
 * checks that the current rank is lower.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ShowInsufficientOveerseerRankMsg)]
public class ShowInsufficientOveerseerRankMsg : BaseGameNetworkMessage
{
    public uint RequiredRank { get; set; }
    public uint CurrentRank { get; set; }
    
    public ShowInsufficientOveerseerRankMsg(BitStream reader) : base(reader)
    {
        RequiredRank = reader.ReadUInt32();
        CurrentRank = reader.ReadUInt32();
        
    }

	public ShowInsufficientOveerseerRankMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        bs.WriteUInt32(RequiredRank);
        bs.WriteUInt32(CurrentRank);
        
        return bs.GetBytes();
    }
}
