/*
 * Runs a multi-stage story quest. Each stage fills the aliases its part of the story needs, and
 * some stages start encounter waves. Stages advance when tracked groups die, when a wave is
 * cleared or when a delayed timer fires. Tick runs a recovery pass about once per second that
 * re-applies stage effects: it restarts waves and re-runs the turret tools and the atrium enable.
 * toolsApplied and motherlodeWait carry state across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQS_205P : StoryTellerQuestBase
{
    /// <summary>
    /// Entity ids of turrets already killed by ApplyTools. ApplyTools re-runs every recovery pass
    /// once stage 1900 is reached, so Add returning false skips turrets already handled.
    /// </summary>
    private readonly HashSet<uint> toolsApplied=[];
    /// <summary>
    /// Holds the delayed stage advance set up by ScheduleMotherlodeCompletion and cancelled when
    /// the story finishes.
    /// </summary>
    private readonly QuestStageWait motherlodeWait=new();
    /// <summary>
    /// Seconds gathered toward the next recovery pass; reset to 0 once it reaches 1.
    /// </summary>
    private float recoveryElapsed;

    public override void Init(StoryManagerEventData eventData) { QuestIndex=FormIndexLists.Quests.W05_MQS_205P; base.Init(eventData); }
    /// <summary>
    /// The delayed completion is scheduled here and again at stage 700. Each call hands the wait
    /// HasStage, stage 700 and the target stage.
    /// </summary>
    internal override void OnStoryStarted() { Fill("currentPlayer","Paige","Jen","Radcliff","PennyHornwright","FreddyFearsBasementDoor"); ScheduleMotherlodeCompletion(); }
    internal override void OnStoryStage(ushort stage)
    {
        // Runs before the switch, so tools and atrium effects apply at once on entering the stage
        // rather than only on the next recovery pass.
        if(stage==1900) ApplyTools();
        if(stage==2000) EnableAtrium();
        // Several stages share one case, so entering any of them fills the same alias set. Names
        // that AliasNamed does not resolve are skipped inside Fill.
        switch(stage)
        {
            case 10: case 40: case 100: Fill("Paige","Jen","Radcliff","PennyHornwright","FreddyFearsBasementDoor","EnterBasementTrigger","EnableNPCsMarker"); break;
            case 200: case 250: case 300: case 350: Fill("Motherlode","Stage300Trigger","TunnelTrigger","Stage400Trigger","MoleMinerSpawn","MoleMinerHorde","TunnelSpeaker"); break;
            case 400:
                Fill("MoleMinerSpawn","MoleMinerHorde","Stage450Trigger","Stage500Trigger");
                Story.StartEncounterWave("Mole Miners");
                break;
            case 450: case 500: case 600: Fill("Stage450Trigger","Stage500Trigger","TalkMotherTriggerBox","MotherlodeActivator","Motherlode","WaitMotherlodeMarker"); break;
            case 700: Fill("Motherlode","LaserGridQT","LaserGridDefenders","Stage900Trigger"); FillCollection("LaserGridDefenders"); ScheduleMotherlodeCompletion(); break;
            case 800: case 900: Fill("Stage900Trigger","LaserGridDefenders","LaserGrid_Robots","LaserGridQT","Jen","Radcliff","PennyHornwright"); FillCollection("LaserGridDefenders"); break;
            case 950: case 1000: case 1050: Fill("Jen","Radcliff","PennyHornwright","LaserGrid01","LaserGrid02","LaserGrid03","JenAtTerminalFurniture","RadcliffAtWindow","RobotStagingDoor"); break;
            case 1100:
                Fill("LaserGrid_Robots","RobotsSpawnMarker","EnableRobotsMarker","Jen","Radcliff");
                // Only sets 1200 if it is not already set. The robot death handler does the same,
                // so whichever comes first advances the quest.
                Story.StartEncounterWave("Robots",onWaveCleared: ()=>{ if(!Story.HasStage(1200)) Story.SetStage(1200,true); });
                break;
            case 1300: case 1400: case 1500: Fill("PennyHornwright","TurretHallwayQT","SuperTurrets","TurretDoor","Jen","Radcliff"); FillCollection("SuperTurrets"); break;
            case 1800: case 1900: case 1950: Fill("SuperTurrets","TurretRoom_Ferals","LastTurretsTriggerBox","PennyWaitTurretsMarker","JenWaitTurretsMarker","RadcliffUseToolsMarker"); FillCollection("SuperTurrets"); FillCollection("TurretRoom_Ferals"); break;
            case 2000: case 2100: Fill("AtriumCenter","AtriumRobots","AtriumExit","SecureAreaDoor","EndDoorTrigger","endDoor"); FillCollection("AtriumRobots"); break;
            case 2200: case 2300: Fill("AtriumExit","SecureAreaDoor","EndDoorTrigger","endDoor","Jen","Radcliff"); break;
        }
    }
    /// <summary>
    /// Only death events are claimed. It returns true for the three tracked groups even when no
    /// stage is set, and false otherwise.
    /// </summary>
    internal override bool HandleStoryAliasEvent(uint aliasId,string kind,uint actorEntityId,uint targetEntityId)
    {
        if(kind!="death") return false;
        uint defenders=Story.AliasNamed("LaserGridDefenders");
        if(aliasId==defenders)
        {
            if(Story.AliasActorsAllDead(aliasId) && !Story.HasStage(950)) Story.SetStage(950,true);
            return true;
        }
        uint robots=Story.AliasNamed("LaserGrid_Robots");
        if(aliasId==robots)
        {
            // The first robot death sets 1200. Once every robot in the alias is dead, it also sets
            // 1300.
            if(!Story.HasStage(1200)) Story.SetStage(1200,true);
            if(Story.AliasActorsAllDead(aliasId) && !Story.HasStage(1300)) Story.SetStage(1300,true);
            return true;
        }
        uint atrium=Story.AliasNamed("AtriumRobots");
        if(aliasId==atrium)
        {
            if(Story.AliasActorsAllDead(aliasId) && !Story.HasStage(2100)) Story.SetStage(2100,true);
            return true;
        }
        return false;
    }
    public override void Tick(float deltaTime)
    {
        // If the story is inactive, the increment is short-circuited and no time builds up. For
        // example, at 0.016-second frames a pass runs about every 63 ticks.
        if(Story?.Active!=true || (recoveryElapsed+=deltaTime)<1) return;
        recoveryElapsed=0;
        // Each wave is restored only while its start stage is reached and its end stage is not:
        // 400 to 450 for mole miners, 1100 to 1300 for robots.
        if(Story.HasStage(400) && !Story.HasStage(450)) RestoreWave("Mole Miners",149);
        if(Story.HasStage(1100) && !Story.HasStage(1300)) RestoreWave("Robots",122);
        if(Story.HasStage(1900)) ApplyTools();
        if(Story.HasStage(2000) && !Story.HasStage(2100)) EnableAtrium();
    }
    private void RestoreWave(string name,uint spawnAlias)
    {
        Story.TryFillAliasFromPlan(spawnAlias);
        var spawn=Story.ResolveEntity(Story.GetAliasEntityId(spawnAlias));
        var player=Story.OwnerActor;
        // The wave restarts only if spawn and owner share a location within 4000 units. The check
        // compares squared distance against 16,000,000 to avoid a square root.
        if(spawn==null || player==null || spawn.LocationId!=player.LocationId || Vector3.DistanceSquared(spawn.Position,player.Position)>4000*4000) return;
        Story.StartEncounterWave(name,onWaveCleared: ()=>{
            if(name=="Robots" && !Story.HasStage(1200)) Story.SetStage(1200,true);
        });
    }
    private void ApplyTools()
    {
        if(Story.OwnerActor is not Actor player) return;
        bool owned=false,explosive=false;
        // Any of the three items lets the tools work, but only the first one also triggers
        // explosions.
        foreach(uint item in new uint[]{4226959,4226961,4226962})
        {
            // A positive display flag from W05_MQS_203P.ToolsFlag counts as owning the item, as
            // does having it in the inventory.
            bool keyOwned=player.TryGetDisplayValue(W05_MQS_203P.ToolsFlag(item),out float flag) && flag>0;
            keyOwned|=Story.World.Inventories.ContainerHasItem(player.EntityId,item);
            owned|=keyOwned;
            if(item==4226959) explosive=keyOwned;
        }
        if(!owned) return;
        uint group=Story.AliasNamed("SuperTurrets");
        FillCollection("SuperTurrets");
        var refs=Story.LocationCollectionReferences(group);
        // An actor matches if its original form or entity id is in the turret collection, or if it
        // is the alias's own entity. It must also be in the player's location.
        foreach(var target in Story.World.ActorManager.GetActors(actor=>actor.LocationId==player.LocationId &&
                                                                        (refs.Contains(actor.originalFormID) ||
                                                                         refs.Contains(actor.EntityId) ||
                                                                         actor.EntityId==Story.GetAliasEntityId(group))))
        {
            if(target.IsDead || !toolsApplied.Add(target.EntityId)) continue;
            // Invulnerable is cleared first so that SetHealth(0) can kill the turret.
            target.UpdateComponent<ActorCoreSnapshotComponent>(state=>state.Invulnerable=false);
            target.SetHealth(0,"Vault 79 RobCo tools");
            if(explosive) Story.World.Projectiles.DetonateExplosion(Story.BoundForm("W05_MQS_205P_ExplosionTurret"),target.Position,target.LocationId,player);
        }
    }
    private void EnableAtrium()
    {
        if(Story.OwnerActor==null) return;
        FillCollection("AtriumRobots");
        uint group=Story.AliasNamed("AtriumRobots");
        // Enables the instanced cell references first. Then it clears Disabled, on both the actor
        // and its snapshot, for live actors whose original form is in the collection.
        foreach (uint reference in Story.LocationCollectionReferences(group))
            Story.World.CellManager.TrySetInstancedReferenceEnabled(Story.OwnerActor!.LocationId,reference,true);
        foreach(var target in Story.World.ActorManager.GetActors(actor=>actor.LocationId==Story.OwnerActor!.LocationId &&
                                                                        Story.LocationCollectionReferences(group).Contains(actor.originalFormID)))
        { target.Disabled=false; target.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state=>state.Disabled=false); }
    }
    private void ScheduleMotherlodeCompletion()
    {
        // 800 and 20 are passed as the fallbacks to BoundInt for the target stage and the delay.
        ushort next=(ushort)Story.BoundInt("StageToSet",800);
        // The callback checks Active, so a timer that fires after the story ends sets no stage.
        motherlodeWait.Restore(Story.HasStage,700,next,Story.BoundInt("Delay",20),
            (delay,callback)=>Story.World.TimerService.CreateTimer(delay,_=>callback()),() => { if(Story.Active) Story.SetStage(next,true); });
    }
    internal override void OnStoryFinished(bool failed) => motherlodeWait.Cancel();
    /// <summary>
    /// A result of uint.MaxValue from AliasNamed is treated here as "no such alias" and skipped.
    /// </summary>
    private void FillCollection(string name) { var alias=Story.AliasNamed(name); if(alias!=uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias); }
    private void Fill(params string[] names)
    { foreach(var name in names){var alias=Story.AliasNamed(name); if(alias!=uint.MaxValue) Story.TryFillAliasFromPlan(alias);} }
}
