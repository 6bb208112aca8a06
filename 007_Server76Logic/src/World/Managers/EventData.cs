/*
 * Plain data records for quests and events: root markers with enter and exit radii, per-NPC
 * dialogue quest state, per-player quest instances, character-creation slots, quest-owned object
 * references and event marker settings. Several records carry the same FormIndexLists.Quests index
 * and a quest instance number, which is how the same quest can be matched across them. Only
 * NpcDialogueQuestState has behaviour: its Stage setter keeps a history of stages. The other types
 * are bare property bags with no required call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers
{
    //------------- Quest Sequence + Events Data -------------//

    public class EventRootMarkerData
    {
        public uint                    QuestInstance       { get; set; }
        public FormIndexLists.Quests   QuestIndex          { get; set; }
        public uint                    QuestFormID         { get; set; }
        public uint                    rootMarkerID        { get; set; }
        /// <summary>
        /// The radii here are whole numbers, while QPEventData stores its enter and exit radii as
        /// float.
        /// </summary>
        public uint                    rootMarkerEnterRadius { get; set; }
        public uint                    rootMarkerExitRadius { get; set; }
    }

    /// <summary>
    /// Tracks one dialogue quest's progress, with the current stage and every stage reached so far.
    /// </summary>
    public class NpcDialogueQuestState
    {
        public uint QuestFormID { get; set; }
        public uint InstanceId { get; set; }
        private int stage;
        /// <summary>
        /// Every assignment also adds the value to StagesDone, so the history grows without a
        /// separate call. For example, setting 10, then 20, then 10 again leaves Stage at 10 and
        /// StagesDone as {10, 20}. Because it is a set, a repeated stage is stored once. The
        /// initial 0 in the backing field is not recorded until it is assigned through the setter.
        /// </summary>
        public int Stage { get => stage; set { stage = value; StagesDone.Add(value); } }
        public int? FilledAliasId { get; set; }
        public bool ServerOwnedQuest { get; set; }
        /// <summary>
        /// Created with the object and has no setter, so the same set lives as long as the state
        /// object and can only be changed through its contents.
        /// </summary>
        public HashSet<int> StagesDone { get; } = new();
    }

    public class QuestInstance
    {
        public uint                    QuestSequence       { get; set; }
        public FormIndexLists.Quests   QuestIndex          { get; set; }
        public uint                    QuestFormID         { get; set; }
        public uint                    Player              { get; set; }
        /// <summary>
        /// These lists start out null and must be assigned before use.
        /// </summary>
        public List<short>             Objectives          { get;  set; }
        public List<uint>              Stages              { get;  set; }
        public uint                    CurrentObjective    { get; set; }
        public uint                    CurrentStage        { get; set; }
        /// <summary>
        /// Starts at 1, not 0.
        /// </summary>
        public uint                    PrivateQuestIndex   { get; set; } = 1;
        public QuestBase               Quest               { get; set; }
        public EventQuestBase          EventQuest          { get; set; }
    }

    //------------- Forge Data -------------//

    public class CharGenSlots
    {
        public uint   actorID       { get; set; }
        public uint   cellID        { get; set; }
        public uint   pipboyID      { get; set; }
    }

    //------------- Quest Object Manager Data -------------//

    /// <summary>
    /// Quest objects are references that are either owned (unique to a player) or shared (like npc or other unqiue serverside reference) with players that are unique to the quest and instance of the quest
    /// These are ceated either from hard coded quest data or script (JS / C#)
    /// </summary>
    public class QuestObjects
    {
        public uint                 questObject             { get; set; }
        public uint                 objectBase              { get; set; }
        public string               objectFormType          { get; set; }
        /// <summary>
        /// Zero is the default when an object is linked to no particular objective or stage.
        /// </summary>
        public uint                 LinkedObjective         { get; set; } = 0;
        public uint                 LinkedStage             { get; set; } = 0;
        public FormIndexLists.Quests QuestIndex             { get; set; }
        public uint                 QuestInstance           { get; set; }
        /// <summary>
        /// All four status flags start false and are only changed by whoever assigns them.
        /// </summary>
        public bool                 IsDestroyed             { get; set; } = false;
        public bool                 IsActivated             { get; set; } = false;
        public bool                 IsAlive                 { get; set; } = false;
        public bool                 IsUpdated               { get; set; } = false;
        public bool                 CanRemoveWhenComplete   { get; set; } = false;
    }

    public class QPEventData
    {
        public uint                     rootMarkerID        { get; set; }
        public uint                     EventQuest          { get; set; }
        public FormIndexLists.Quests    QuestIndex          { get; set; }
        /// <summary>
        /// New event data starts inactive.
        /// </summary>
        public bool                     Active              { get; set; } = false;
        public float                    EnterRadius         { get; set; }
        public float                    ExitRadius          { get; set; }
    }
}
