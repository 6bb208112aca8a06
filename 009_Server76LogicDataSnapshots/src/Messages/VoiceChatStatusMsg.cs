/*
 * Reports voice chat status as a microphone bit and two 32-bit entity ids, source then target.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.VoiceChatStatusMsg)]
public class VoiceChatStatusMsg : BaseGameNetworkMessage
{
    public bool bHasMic { get; set; }
    public uint SourceEntityId { get; set; }
    public uint TargetEntityId { get; set; }

    public VoiceChatStatusMsg(BitStream reader) : base(reader)
    {
        bHasMic = reader.ReadBit();
        // Source is read before target. GetBytes writes them in the same order, so changing the
        // order on either side alone would swap the two ids.
        SourceEntityId = reader.ReadUInt32();
        TargetEntityId = reader.ReadUInt32();
    }

    public VoiceChatStatusMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteBit(bHasMic);
        b.WriteUInt32(SourceEntityId);
        b.WriteUInt32(TargetEntityId);

        return b.GetBytes();
    }
}
