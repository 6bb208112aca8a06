/*
 * Reads and writes a daily-content payload on a bit stream: a count, that many
 * quest-and-availability entries, then one quest and spell, keyword and location indexes. The
 * reading constructor and WriteBytes handle the fields in the same order, so both must change
 * together or a round trip breaks.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataDailyContent : LargeDataStreamBase
    {
        public class DailyContent : Common.ObjectToStringBase
        {
            public Quests QuestIndex { get; set; }
            public bool isAvailable { get; set; }

            /// <summary>
            /// Reads the quest first and then one availability bit, the same order WriteBytes uses.
            /// </summary>
            public DailyContent(BitStream reader)
            {
                QuestIndex = reader.ReadQuest();
                isAvailable = reader.ReadBit();
            }

            public DailyContent() { }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteQuest(QuestIndex);
                bs.WriteBit(isAvailable);
            }
        }

        public uint numDailyContent { get; set; }
        public List<DailyContent> DailyContentList { get; set; }
        public Quests QuestIndex { get; set; }
        public uint SpellIndex { get; set; }
        public uint KeywordIndex { get; set; }
        public uint LocationIndex { get; set; }

        public LargeDataDailyContent(BitStream reader)
        {
            // The count sets how many entries come before the trailing indexes; for example, a
            // count of 3 reads three entries.
            numDailyContent = reader.ReadUInt32();
            DailyContentList = new List<DailyContent>();
            for (ulong i = 0; i < numDailyContent; i++)
            {
                DailyContentList.Add(new DailyContent(reader));
            }
            QuestIndex = reader.ReadQuest();
            SpellIndex = reader.ReadSpellIndex();
            KeywordIndex = reader.ReadKeywordIndex();
            LocationIndex = reader.ReadLocationIndex();
        }

        /// <summary>
        /// Starting with an empty list lets WriteBytes on a new instance write a count of zero.
        /// </summary>
        public LargeDataDailyContent() { DailyContentList = new List<DailyContent>(); }

        public override void WriteBytes(BitStream bs)
        {
            // The count written is the list size, not numDailyContent, so that property has no
            // effect here.
            bs.WriteUInt32((uint)DailyContentList.Count);
            for (int i = 0; i < DailyContentList.Count; i++)
            {
                DailyContentList[i].WriteBytes(bs);
            }
            bs.WriteQuest(QuestIndex);
            bs.WriteSpellIndex(SpellIndex);
            bs.WriteKeywordIndex(KeywordIndex);
            bs.WriteLocationIndex(LocationIndex);
        }
    }
}
