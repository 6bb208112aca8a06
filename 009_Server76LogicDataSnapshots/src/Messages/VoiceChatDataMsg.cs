/*
 * Carries a reliability bit followed by the source entity's 32-bit id, in the same order for
 * reading and writing.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.VoiceChatDataMsg)]
public class VoiceChatDataMsg : BaseGameNetworkMessage
{
    public bool SendReliable { get; set; }
    public uint SourceEntityId { get; set; }

    public VoiceChatDataMsg(BitStream reader) : base(reader)
    {
        SendReliable = reader.ReadBit();
        SourceEntityId = reader.ReadUInt32();
    }

    public VoiceChatDataMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteBit(SendReliable);
        // The id follows the bit here, mirroring the constructor.
        b.WriteUInt32(SourceEntityId);

        return b.GetBytes();
    }
}
