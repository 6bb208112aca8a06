/*
 * Sends a conversation history in bulk: an owner id, a 32-bit entry count, then that many
 * ConversationHistory records of two 32-bit ids each. Each record writes straight into the
 * message's shared stream through WriteBytes rather than building its own byte array.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DialogueNetworkRM_PartyViewBulkConversationEventMsg)]
public class DialogueNetworkRM_PartyViewBulkConversationEventMsg : BaseGameNetworkMessage
{
    public uint HistoryOwner { get; set; }
    /// <summary>
    /// HistorySize is set only when reading. GetBytes writes History.Count instead, so the list
    /// alone decides what is sent.
    /// </summary>
    public uint HistorySize { get; set; }
    public List<ConversationHistory> History { get; set; } = new List<ConversationHistory>();

    public DialogueNetworkRM_PartyViewBulkConversationEventMsg(BitStream reader) : base(reader)
    {
        HistoryOwner=reader.ReadUInt32();
        HistorySize=reader.ReadUInt32();
        for (int i = 0; i < HistorySize; i++)
        {
            History.Add(new ConversationHistory(reader));
        }
    }
    public DialogueNetworkRM_PartyViewBulkConversationEventMsg(){}

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteUInt32(HistoryOwner);
        b.WriteUInt32((uint)History.Count);
        foreach (ConversationHistory history in History)
        {
            history.WriteBytes(b);
        }
        return b.GetBytes();
    }
}
/// <summary>
/// Declares only the reading constructor, so entries can be created only by parsing a stream. Each
/// entry holds the topic info id first and the speaker id second.
/// </summary>
public class ConversationHistory:ObjectToStringBase{
    public uint NPCResponseTopicInfoID { get; set; }

    public uint SpeakerID { get; set; }

    public ConversationHistory(BitStream reader)
    {
        NPCResponseTopicInfoID = reader.ReadUInt32();
        SpeakerID = reader.ReadUInt32();
    }

    public void WriteBytes(BitStream writer){
        writer.WriteUInt32(NPCResponseTopicInfoID);
        writer.WriteUInt32(SpeakerID);
    }
}
