/*
 * Carries friendship entity ids as a 16-bit count followed by that many 32-bit ids, read and
 * written in matching order.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SetupFriendshipLinksMsg)]
public class SetupFriendshipLinksMsg : BaseGameNetworkMessage
{
    public ushort ReportedFriendshipEntityIdCount { get; set; }
    public List<uint> ReportedFriendshipEntityIds { get; set; } = new();
    
    public SetupFriendshipLinksMsg(BitStream reader) : base(reader)
    {
        // With a count of 3, the loop reads three ids and appends them to the empty list created
        // by the initializer.
        ReportedFriendshipEntityIdCount = reader.ReadUInt16();
        for (int i = 0; i < ReportedFriendshipEntityIdCount; i++)
        {
            ReportedFriendshipEntityIds.Add(reader.ReadUInt32());
        }
        
    }

	public SetupFriendshipLinksMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        // The count written here comes from the list's Count, not from
        // ReportedFriendshipEntityIdCount, which only records the decoded value.
        bs.WriteUInt16((ushort)ReportedFriendshipEntityIds.Count);
        foreach (var item in ReportedFriendshipEntityIds)
        {
            bs.WriteUInt32(item);
        }
        
        return bs.GetBytes();
    }
}
