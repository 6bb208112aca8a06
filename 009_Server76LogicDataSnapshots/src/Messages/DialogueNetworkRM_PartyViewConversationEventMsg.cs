/*
 * Sends one conversation event as two 32-bit ids, SpeakerID then TopicInfoID. These are the same
 * pair each ConversationHistory entry holds in the bulk message, but in the opposite order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_PartyViewConversationEventMsg)]
public class DialogueNetworkRM_PartyViewConversationEventMsg : BaseGameNetworkMessage
{
    public uint SpeakerID { get; set; }

    public uint TopicInfoID { get; set; }

    public DialogueNetworkRM_PartyViewConversationEventMsg(BitStream reader) : base(reader)
    {
        SpeakerID=reader.ReadUInt32();
        TopicInfoID=reader.ReadUInt32();
    }
    public DialogueNetworkRM_PartyViewConversationEventMsg(){}

    public override byte[] GetBytes()
    {
        BitStream b=CreateStream();
        b.WriteUInt32(SpeakerID);
        b.WriteUInt32(TopicInfoID);
        return b.GetBytes();
    }
}
