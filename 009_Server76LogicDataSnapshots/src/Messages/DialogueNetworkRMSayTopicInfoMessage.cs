/*
 * Sends five 32-bit values in a fixed order: a topic info form id, a response index, and entity
 * ids for the speaker, the target and the voice override. All five share one type, so the stream
 * alone cannot reveal a reordering. The constructor and GetBytes must list them identically, and
 * any new field has to be inserted at the same point in both so the other side keeps reading the
 * same sequence.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_SayTopicInfoMessage)]
public class DialogueNetworkRMSayTopicInfoMessage : BaseGameNetworkMessage
{
    public uint TopicInfoFormID { get; set; }

    public uint ResponseIndex { get; set; }

    public uint SpeakerEntityID { get; set; }

    public uint TargetEntityID { get; set; }

    public uint VoiceOverrideEntityID { get; set; }

    public DialogueNetworkRMSayTopicInfoMessage(BitStream reader) : base(reader)
    {
        TopicInfoFormID = reader.ReadUInt32();
        ResponseIndex = reader.ReadUInt32();
        SpeakerEntityID = reader.ReadUInt32();
        TargetEntityID = reader.ReadUInt32();
        VoiceOverrideEntityID = reader.ReadUInt32();
    }

    public DialogueNetworkRMSayTopicInfoMessage()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteUInt32(TopicInfoFormID);
        b.WriteUInt32(ResponseIndex);
        b.WriteUInt32(SpeakerEntityID);
        b.WriteUInt32(TargetEntityID);
        b.WriteUInt32(VoiceOverrideEntityID);
        return b.GetBytes();
    }
}
