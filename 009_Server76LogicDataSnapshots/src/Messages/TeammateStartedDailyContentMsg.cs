/*
 * Reports that a teammate started daily content: a quest value read and written through
 * BitStream's quest helpers, then the teammate's 32-bit ID.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TeammateStartedDailyContentMsg)]
public class TeammateStartedDailyContentMsg : BaseGameNetworkMessage
{
    public FormIndexLists.Quests QuestFormID { get; set; }

    public uint TeammateID { get; set; }

    public TeammateStartedDailyContentMsg(BitStream reader)
        : base(reader)
    {
        QuestFormID = reader.ReadQuest();
        TeammateID = reader.ReadUInt32();
    }

    public TeammateStartedDailyContentMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteQuest(QuestFormID);
        message.WriteUInt32(TeammateID);
        return message.GetBytes();
    }
}
