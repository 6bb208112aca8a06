/*
 * Scripts a group of storyteller quests by reacting to alias events and actor deaths. A shared
 * abstract base maps each subclass's FormId to a quest index and fills every reference alias from
 * the quest plan when the story starts. It also offers a helper that completes one objective while
 * displaying the next. Most subclasses override the event hooks to advance objectives and then set
 * stage 1000. The interrogation quest instead queues scenes, and the BoS02 support quest only
 * fills one alias again.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common;
using Server76.Common.Common;
using System.Numerics;
using FormList=Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Common.FormIDRemapper.FormIndexLists.Effects;
using static Server76.Logic.Common.FormIDRemapper.FormIndexLists.Stages;

namespace Server76.Logic.QuestsContainer {
    public abstract class CBLegacyQuestBase : StoryTellerQuestBase {
        protected abstract uint FormId { get; }
        public override void Init(StoryManagerEventData eventData) {
            // The enum name is the FormId as eight uppercase hex digits, so 0x0000C07A gives
            // QUST_0000C07A. QuestIndex is set before base.Init runs, and a FormId with no
            // matching enum member throws rather than starting with no index.
            if (!System.Enum.TryParse($"QUST_{FormId:X8}", out FormList.Quests resolved)) throw new System.InvalidOperationException($"No quest index exists for CB QUST 0x{FormId:X8}."); QuestIndex = resolved; base.Init(eventData); }
        /// <summary>
        /// Tries every reference alias of the definition in turn, whatever the outcome of earlier
        /// attempts.
        /// </summary>
        internal override void OnStoryStarted() { foreach (var alias in Story.Definition.RefAliases) Story.TryFillAliasFromPlan(alias.Id); }
        /// <summary>
        /// Both changes go in one SetObjectives call: the first objective is marked completed and
        /// the second displayed.
        /// </summary>
        protected void Transition(short complete,short display) => Story.SetObjectives([(complete,QuestObjectiveState.Completed,QuestObjectiveInstanceEvent.Completed),(display,QuestObjectiveState.Displayed,QuestObjectiveInstanceEvent.Displayed)]);
    }
    public sealed class CB01_Interrogation : CBLegacyQuestBase { protected override uint FormId=>0x0000C07Au;
        internal override void OnStoryStarted(){base.OnStoryStarted(); Story.TryQueueSimpleScene("Intro",Story.AliasNamed("Robot")); }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this matches bounds events on RoomTrigger or
        /// activations of Chair.
        /// </summary>
        internal override bool WatchesStoryAliasEvent(uint aliasId,string kind)=>kind=="bounds"&&aliasId==Story.AliasNamed("RoomTrigger")||kind=="activated"&&aliasId==Story.AliasNamed("Chair");
        /// <summary>
        /// Events caused by anyone other than the owning player are ignored and reported as
        /// unhandled.
        /// </summary>
        internal override bool HandleStoryAliasEvent(uint aliasId,string kind,uint actorEntityId,uint targetEntityId) { if(actorEntityId!=Story.OwningPlayer) return false;
            if(kind=="bounds"&&aliasId==Story.AliasNamed("RoomTrigger") && Story.CurrentStage<10){ Story.SetStage(10,true); return true; }
            if(kind!="activated"||aliasId!=Story.AliasNamed("Chair")) return false;
            // Using the chair at stage 10 or earlier, even before the room trigger fired,
            // completes objective 10, displays 20 and queues Torture with 100. At stages between
            // 10 and 100, or above 100, the chair does nothing.
            if(Story.CurrentStage<=10){ Transition(10,20); Story.TryQueueSimpleScene("Torture",Story.AliasNamed("Robot"),100); return true; }
            if(Story.CurrentStage==100){ Story.CompleteObjective(20); Story.TryQueueSimpleScene("Outro",Story.AliasNamed("Robot"),300); return true; }
            return false; } }
    public sealed class CBxxA_Beavers : CBLegacyQuestBase { protected override uint FormId=>0x0010B105u; readonly HashSet<uint> countedVictims=[]; int kills;
        /// <summary>
        /// Only kills by the owning player count, and nothing more is handled after the fifth.
        /// </summary>
        internal override bool HandleStoryActorDeath(Actor actor,Actor attacker) { if(attacker?.EntityId!=Story.OwningPlayer||actor==null||kills>=5)return false;
            // countedVictims keeps one entity from counting twice.
            if(!Story.CollectionAliasMatches(0u,actor.EntityId)||!countedVictims.Add(actor.EntityId)) return false;
            // Objectives 100 to 104 track the kills. The first kill gives previous 100 and runs
            // Transition(100,101). The fifth gives previous 104, completes objective 104 and sets
            // stage 1000 with no next objective.
            short previous=(short)(100+kills); kills++; if(kills==5){ Story.CompleteObjective(previous); Story.SetStage(1000,true);} else Transition(previous,(short)(previous+1)); return true; } }
    public sealed class CBxxB_Poachers : CBLegacyQuestBase { protected override uint FormId=>0x00109B1Cu;
        internal override bool WatchesStoryAliasEvent(uint aliasId,string kind)=>aliasId==Story.AliasNamed("Poachers")&&kind=="death";
        /// <summary>
        /// Every Poachers death is reported as handled, but objective 100 and stage 1000 follow
        /// only once AliasActorsAllDead reports the whole alias dead.
        /// </summary>
        internal override bool HandleStoryAliasEvent(uint aliasId,string kind,uint actorEntityId,uint targetEntityId) { if(aliasId!=Story.AliasNamed("Poachers")||kind!="death")return false; if(Story.AliasActorsAllDead(aliasId)){Story.CompleteObjective(100); Story.SetStage(1000,true);} return true; } }
    public sealed class CBxx_Evictions : CBLegacyQuestBase { protected override uint FormId=>0x00002E1Fu; readonly HashSet<uint> completedTargets=[];
        internal override bool WatchesStoryAliasEvent(uint aliasId,string kind)=>kind=="destroyed"||kind=="death";
        /// <summary>
        /// Each alias counts once. The first target completes objective 100 and later ones complete
        /// 110, each only if the objective is defined. Stage 1000 is set on the fourth distinct
        /// target and again on any new one after it.
        /// </summary>
        internal override bool HandleStoryAliasEvent(uint aliasId,string kind,uint actorEntityId,uint targetEntityId) { if(kind!="destroyed"&&kind!="death"||!completedTargets.Add(aliasId))return false; var obj=(short)(completedTargets.Count==1?100:110); if(Story.DefinesObjective(obj))Story.CompleteObjective(obj); if(completedTargets.Count>=4)Story.SetStage(1000,true); return true; } }
    public sealed class BoS02_DMV_Support : CBLegacyQuestBase { protected override uint FormId=>0x0004E8CBu;
        internal override void OnStoryStarted(){
            // RadioStation is filled a second time after the base pass, which is skipped when
            // AliasNamed returns uint.MaxValue.
            base.OnStoryStarted(); uint radio=Story.AliasNamed("RadioStation"); if(radio!=uint.MaxValue)Story.TryFillAliasFromPlan(radio); } }
}
