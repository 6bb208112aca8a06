/*
 * Plain data holder for one quest stage, tied to its quest, player and instance, with event data.
 * The four status flags are independent, so nothing here stops Complete and Failed both being
 * true.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Models;


namespace Server76.Logic.StoryTeller
{
    public class Stage
    {
        public Stage() { }
        public uint StageID { get; set; }
        public Quests OwningQuest { get; set; }
        public uint OwningPlayer { get; set; }
        public uint InstanceID { get; set; }
        public bool Active { get; set; }
        public bool Complete { get; set; }
        public bool Failed { get; set; }
        public bool Cancelled { get; set; }
        public TESQuestInstanceEvent StageData { get; set; }
    }
}
