/*
 * Identifies a quest objective: the quest goes through the BitStream quest helpers, followed by a
 * 32-bit instance id and a 16-bit objective index, in the same order on read and write.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data.Snapshots.Models
{
    public class QuestKey : ObjectToStringBase
    {
        public Quests QuestIndex { get; set; }
        public uint QuestInstanceID { get; set; }
        public ushort ObjectiveIndex { get; set; }

        public QuestKey()
        {
        }

        public QuestKey(BitStream reader)
        {
            QuestIndex = reader.ReadQuest();
            QuestInstanceID = reader.ReadUInt32();
            ObjectiveIndex = reader.ReadUInt16();
        }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteQuest(QuestIndex);
            bs.WriteUInt32(QuestInstanceID);
            bs.WriteUInt16(ObjectiveIndex);
        }
    }
}
