/*
 * Reacts to one quest's stages and advances the quest from alias activations. OnStoryStage refills
 * named aliases per stage. HandleStoryAliasEvent turns the owning player's activation of a fake
 * wall, the brainwave scanner or the Motherlode access panel into a stage set, each gated on the
 * current stage. The fakeWallStages table links the five fake-wall alias names to their stages.
 */
using System.Collections.Generic;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQS_204P : StoryTellerQuestBase
{
    /// <summary>
    /// Wall names map to stages 610 through 650 in steps of 10; the in-between stages 615 to 655
    /// appear only in the fill case.
    /// </summary>
    private readonly Dictionary<string,ushort> fakeWallStages=new()
    {
        ["FakeWall01"]=610,["FakeWall02"]=620,["FakeWall03"]=630,["FakeWall04"]=640,["FakeWall05"]=650
    };
    public override void Init(StoryManagerEventData eventData) { QuestIndex=FormIndexLists.Quests.W05_MQS_204P; base.Init(eventData); }
    internal override void OnStoryStarted() => Fill("currentPlayer","Paige","Jen","Radcliff","BasementDoorQT");
    internal override void OnStoryStage(ushort stage)
    {
        switch(stage)
        {
            case 10: case 15: case 100: Fill("Paige","Jen","Radcliff","BasementDoorQT"); break;
            case 200: case 250: case 275: Fill("idCard","W05_MQS_204P_ElevatorBreadcrumbQT","Stage300Trigger"); break;
            case 300: Fill("Hijack","HijackCrewAll","PenelopeHornwright","Stage300Trigger"); FillCollection("HijackCrewAll"); break;
            case 380: case 390: case 400: Fill("Hijack","HijackCrewAll","PenelopeHornwright","Stage600Trigger"); FillCollection("HijackCrewAll"); break;
            case 500: case 600: Fill("PenelopeHornwright","Stage600Trigger","Stage700Trigger","FakeWall01","FakeWall02","FakeWall03","FakeWall04","FakeWall05"); break;
            case 610: case 615: case 620: case 625: case 630: case 635: case 640: case 645: case 650: case 655:
                Fill("PenelopeHornwright","FakeWall01","FakeWall02","FakeWall03","FakeWall04","FakeWall05","FakeBarrier01","FakeBarrier02","FakeBarrier03","FakeBarrier04","FakeBarrier05","MazeDoor01","MazeDoor02","MazeDoor03"); break;
            case 700: case 800: Fill("BrainwaveScanner","IntelligenceModule","ModuleContainer","MotherlodeAccessPanel"); break;
            case 900: case 1000: Fill("IntelligenceModule","ModuleContainer","MotherlodeAccessPanel","MotherlodeDrill","MotherlodePanelDoor","PenelopeHornwright"); break;
            case 1100: Fill("PenelopeHornwright","MotherlodeDrill","MotherlodePanelDoor"); break;
        }
    }
    internal override bool HandleStoryAliasEvent(uint aliasId,string kind,uint actorEntityId,uint targetEntityId)
    {
        // Only activations by the owning player count; any other event kind or actor returns
        // false.
        if(kind!="activated" || actorEntityId!=Story.OwningPlayer) return false;
        // Alias ids are looked up by name on every event. A matching wall returns true even when
        // the stage is below 500 or the wall's stage is already set, so the later checks are
        // skipped. For example, activating FakeWall03 at stage 600 sets 630 once, and later
        // activations change nothing.
        foreach(var wall in fakeWallStages)
            if(aliasId==Story.AliasNamed(wall.Key)) { if(Story.CurrentStage>=500 && !Story.HasStage(wall.Value)) Story.SetStage(wall.Value,true); return true; }
        // The scanner sets 800 only from stage 700 on, and the panel sets 1000 only from 900 on.
        // HasStage means each is set at most once; if a gate fails, the next check runs and the
        // method ends with false.
        if(aliasId==Story.AliasNamed("BrainwaveScanner") && Story.CurrentStage>=700 && !Story.HasStage(800)) { Story.SetStage(800,true); return true; }
        if(aliasId==Story.AliasNamed("MotherlodeAccessPanel") && Story.CurrentStage>=900 && !Story.HasStage(1000)) { Story.SetStage(1000,true); return true; }
        return false;
    }
    private void FillCollection(string name) { var alias=Story.AliasNamed(name); if(alias!=uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias); }
    private void Fill(params string[] names)
    { foreach(var name in names){var alias=Story.AliasNamed(name); if(alias!=uint.MaxValue) Story.TryFillAliasFromPlan(alias);} }
}
