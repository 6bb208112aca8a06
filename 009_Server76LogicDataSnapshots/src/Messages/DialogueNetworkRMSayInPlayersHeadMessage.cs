/*
 * Sends two 32-bit ids, SpeakerFormID then TopicInfoFormID, with no count or tag between them.
 * Both are plain uint values, so reading them in the wrong order would still succeed silently. The
 * order in the constructor and GetBytes must match.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_SayInPlayersHeadMessage)]
public class DialogueNetworkRMSayInPlayersHeadMessage : BaseGameNetworkMessage
{
    public uint SpeakerFormID { get; set; }

    public uint TopicInfoFormID { get; set; }

    public DialogueNetworkRMSayInPlayersHeadMessage(BitStream reader) : base(reader)
    {
        SpeakerFormID = reader.ReadUInt32();
        TopicInfoFormID = reader.ReadUInt32();
    }

    public DialogueNetworkRMSayInPlayersHeadMessage()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteUInt32(SpeakerFormID);
        b.WriteUInt32(TopicInfoFormID);
        return b.GetBytes();
    }
}
