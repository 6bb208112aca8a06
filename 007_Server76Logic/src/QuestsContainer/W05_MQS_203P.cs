/*
 * Reacts to one quest's stages and keeps per-player actor-value flags for three specific item
 * forms. RecordOwnedTools sets a flag for each of those items already in the owning player's
 * inventory, at story start and again at stage 1600. HandleStoryItemPickedUp sets the same flag
 * when the owning player picks one up. ToolsFlag is the shared item-to-flag map, and W05_MQS_205P
 * reads it too.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQS_203P : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData) { QuestIndex=FormIndexLists.Quests.W05_MQS_203P; base.Init(eventData); }
    internal override void OnStoryStarted() { RecordOwnedTools(); Fill("currentPlayer","RaiseFlagTrigger","CaptainFields","Stage300Trigger","Stage400Trigger"); }
    internal override void OnStoryStage(ushort stage)
    {
        switch(stage)
        {
            case 100: Fill("CaptainFields","Stage150Trigger","BunkerExtDoor"); break;
            case 300: case 310: case 400: Fill("RadcliffRobCo","Stage310Trigger","Stage400Trigger","Stage500Trigger"); break;
            case 500: Fill("ResearchTerminal","Stage700Trigger","QT_ResearchWing"); break;
            case 700: case 800: Fill("DoctorDiasBrain","GregGoldsteinBrain","GinaBrain","Stage900Trigger"); break;
            case 900: Fill("BrainPrepTemp","BrainPrepPH","BrainPrepTimer","BrainPrepStart","BrainPrepPlacement","BrainPrepNote01","BrainPrepNote02","BrainPrepNote03"); break;
            // Stage 1000 always sets 1001 right after filling, with no HasStage guard. The 1001
            // case is where the BrainPrepRobots wave starts.
            case 1000: Fill("BrainPrepStart","BrainPrepPlacement","BrainPrepStove"); Story.SetStage(1001,true); break;
            case 1001: Story.StartEncounterWave("BrainPrepRobots"); break;
            case 1100: Fill("Stage1100Trigger","BrainDome","BrokenRobobrainStatic"); break;
            case 1200: case 1300: Fill("BrainDome","BrokenRobobrainStatic","RobobrainActivateTrigger","DoctorDias","GregGoldstein","Gina","RobCoWorkbench"); break;
            // The three tool aliases are filled one by one; EWSRobotsTools is filled as a
            // collection.
            case 1500: Fill("VolatileTools","StandardTools","CleverTools"); FillCollection("EWSRobotsTools"); break;
            case 1600: RecordOwnedTools(); Fill("CaptainFields","Paige"); break;
        }
    }
    /// <summary>
    /// Ignores pickups by anyone but the owning player, and items that ToolsFlag maps to 0. For a
    /// match it sets that flag to 1. The result is false on every path.
    /// </summary>
    internal override bool HandleStoryItemPickedUp(Actor? actor,uint itemRefId,uint itemBaseFormId)
    { if(actor?.EntityId!=Story.OwningPlayer) return false; var flag=ToolsFlag(itemBaseFormId); if(flag==0) return false; actor.SetActorValue(flag,1,false,0,0,0,0); return false; }
    /// <summary>
    /// Maps each of three item base ids to an actor value id; any other id gives 0, which callers
    /// treat as no flag. For example, 4226961 gives 5909594.
    /// </summary>
    internal static uint ToolsFlag(uint item)=>item switch{4226959=>5909593,4226961=>5909594,4226962=>5909595,_=>0};
    private void RecordOwnedTools()
    {
        // OwnerActor is used with !, so this assumes the owner actor exists whenever the owning
        // player's inventory holds one of the items.
        foreach(uint item in new uint[]{4226959,4226961,4226962})
            if(Story.World.Inventories.ContainerHasItem(Story.OwningPlayer,item))
                Story.OwnerActor!.SetActorValue(ToolsFlag(item),1,false,0,0,0,0);
    }
    private void Fill(params string[] names)
    { foreach(var name in names){var alias=Story.AliasNamed(name); if(alias!=uint.MaxValue) Story.TryFillAliasFromPlan(alias);} }
    /// <summary>
    /// Collection aliases use TryFillAliasCollectionFromPlan rather than the single-alias fill.
    /// </summary>
    private void FillCollection(string name) { var alias=Story.AliasNamed(name); if(alias!=uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias); }
}
