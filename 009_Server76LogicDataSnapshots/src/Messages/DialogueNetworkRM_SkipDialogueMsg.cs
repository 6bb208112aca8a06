/*
 * Carries only the 32-bit ID of the speaker whose dialogue is skipped; the reading constructor and
 * GetBytes handle that one field after the base header.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_SkipDialogueMsg)]
public class DialogueNetworkRM_SkipDialogueMsg : BaseGameNetworkMessage
{
    // m_SpeakerID
    public uint SpeakerID { get; set; }

    public DialogueNetworkRM_SkipDialogueMsg(BitStream reader)
        : base(reader)
    {
        SpeakerID = reader.ReadUInt32();
    }

    public DialogueNetworkRM_SkipDialogueMsg() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(SpeakerID);
        return writer.GetBytes();
    }
}
