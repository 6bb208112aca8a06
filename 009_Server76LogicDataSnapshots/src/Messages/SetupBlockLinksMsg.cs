/*
 * Carries blocked entity ids, framed as a 16-bit count followed by that many 32-bit ids.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SetupBlockLinksMsg)]
public class SetupBlockLinksMsg : BaseGameNetworkMessage
{
    public ushort ReportedBlockedEntityIdCount { get; set; }
    public List<uint> ReportedBlockedEntityIds { get; set; } = new();
    
    public SetupBlockLinksMsg(BitStream reader) : base(reader)
    {
        // The count read here fixes how many ids follow, and each id is appended to the list the
        // initializer created.
        ReportedBlockedEntityIdCount = reader.ReadUInt16();
        for (int i = 0; i < ReportedBlockedEntityIdCount; i++)
        {
            ReportedBlockedEntityIds.Add(reader.ReadUInt32());
        }
        
    }

	public SetupBlockLinksMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        // Writes the list's own Count, so ReportedBlockedEntityIdCount need not be set when
        // building a message.
        bs.WriteUInt16((ushort)ReportedBlockedEntityIds.Count);
        foreach (var item in ReportedBlockedEntityIds)
        {
            bs.WriteUInt32(item);
        }
        
        return bs.GetBytes();
    }
}
