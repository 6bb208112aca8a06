/*
 * Plain data holder for one quest objective of one player and quest instance: its identity, owning
 * quest, separate state flags and the event message behind it, with no logic.
 */
using System.Numerics;

namespace Server76.Logic.StoryTeller
{
    public class Objective
    {
        public uint ObjectiveID { get; set; }
        public Common.FormIDRemapper.FormIndexLists.Quests OwningQuest { get; set; }
        public uint OwningPlayer { get; set; }
        public uint QuestInstance { get; set; }
        public bool Active { get; set; }
        public bool Complete { get; set; }
        public bool Failed { get; set; }
        public bool Cancelled { get; set; }
        public Data.Snapshots.Messages.BGSQuestObjectiveInstanceEventBatchedEventMsg ObjectiveData { get; set; }
    }
}
