/*
 * Starts a player dialogue action for a speaker and a quest instance, carrying two lists of topic
 * info IDs. Each list goes on the wire as a 16-bit count followed by that many 32-bit IDs, first
 * the player scene action list, then the always-show list. The reading constructor fills both the
 * count properties and the lists. GetBytes takes each count from its list, so the count properties
 * play no part in encoding.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_StartPlayerDialogueActionMessage)]
public class DialogueNetworkRM_StartPlayerDialogueActionMessage : BaseGameNetworkMessage
{
    // m_SpeakerFormID
    public uint SpeakerFormID { get; set; }

    // m_QuestInstanceID
    public uint QuestInstanceID { get; set; }

    /// <summary>
    /// Holds the count as read; GetBytes ignores it, so fill the list, not this, when building a
    /// message.
    /// </summary>
    public ushort PlayerSceneActionTopicInfoIDsCount { get; set; }
    public List<uint> PlayerSceneActionTopicInfoIDs { get; set; } = new();

    public ushort AlwaysShowPlayerSceneActionTopicInfoIDsCount { get; set; }
    public List<uint> AlwaysShowPlayerSceneActionTopicInfoIDs { get; set; } = new();

    public DialogueNetworkRM_StartPlayerDialogueActionMessage(BitStream reader)
        : base(reader)
    {
        SpeakerFormID = reader.ReadUInt32();
        QuestInstanceID = reader.ReadUInt32();

        PlayerSceneActionTopicInfoIDsCount = reader.ReadUInt16();
        for (int i = 0; i < PlayerSceneActionTopicInfoIDsCount; i++)
        {
            PlayerSceneActionTopicInfoIDs.Add(reader.ReadUInt32());
        }

        AlwaysShowPlayerSceneActionTopicInfoIDsCount = reader.ReadUInt16();
        for (int i = 0; i < AlwaysShowPlayerSceneActionTopicInfoIDsCount; i++)
        {
            AlwaysShowPlayerSceneActionTopicInfoIDs.Add(reader.ReadUInt32());
        }
    }

    public DialogueNetworkRM_StartPlayerDialogueActionMessage() { }

    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(SpeakerFormID);
        writer.WriteUInt32(QuestInstanceID);

        // The count goes out as 16 bits, so each list must hold at most 65,535 IDs; with 65,536
        // the cast gives 0 while every ID is still written.
        writer.WriteUInt16((ushort)PlayerSceneActionTopicInfoIDs.Count);
        foreach (uint topicInfoId in PlayerSceneActionTopicInfoIDs)
        {
            writer.WriteUInt32(topicInfoId);
        }

        writer.WriteUInt16((ushort)AlwaysShowPlayerSceneActionTopicInfoIDs.Count);
        foreach (uint topicInfoId in AlwaysShowPlayerSceneActionTopicInfoIDs)
        {
            writer.WriteUInt32(topicInfoId);
        }

        return writer.GetBytes();
    }
}
