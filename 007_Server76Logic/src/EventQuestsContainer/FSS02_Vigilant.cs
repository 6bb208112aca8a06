/*
 * Drives the rover event. ResolvePublicEventRoot chooses a relay tower site, writes its location
 * into the plan and sets the location global to the site's LastLocation value. HandleActivation
 * moves the event to stage 200 when the Rover is activated. OnAuthoredStage chains timers from
 * stage 10 to 100, from 200 (via 205) to 250, and from 250 to 300. Each timer checks that the
 * event is still running and has not passed its target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// FSS02_VigilantQuest: Scorchbeast rover event. A player activating the
/// Rover before stage 200 repairs it and advances the event.
/// </summary>
public sealed class FSS02_Vigilant : AuthoredSharedEventQuest
{
    /// <summary>
    /// This is compared against the ReferenceFormID of the activated object.
    /// </summary>
    private const uint RoverNpc = 103042u;
    /// <summary>
    /// Form ID of a GLOB whose float value is the repair time in seconds.
    /// </summary>
    private const uint RepairTimer = 3702407u;
    private const float PodSceneSeconds = 8f;
    private const uint RelayTowerLocationsAlias = 3u;
    private const uint LocationGlobal = 4027831u;
    // The matching LastLocation global value is set together with the site.
    private static readonly (uint Location, uint Tower, float LastLocation)[] RelayTowers =
    [
        (624142, 5393478, 1),
        (624143, 5366431, 2),
        (624144, 5366486, 3),
        (624145, 5366565, 4),
        (624146, 5366598, 5),
        (624147, 5366630, 6),
    ];

    protected override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.FSS02_VigilantQuest;

    protected override uint GenericQuestFormId => 685020u;

    protected override uint ResolvePublicEventRoot(QUST quest)
    {
        var root = base.ResolvePublicEventRoot(quest);
        // The zero check uses the same (0, 0) default as the trap sites. For example, a root of
        // 5366431 selects location 624143 and LastLocation 2.
        var site = RelayTowers.FirstOrDefault(candidate => candidate.Tower == root);
        if (site.Tower == 0)
        {
            site = RelayTowers[MersenneRandom.Random(0, RelayTowers.Length)];
        }
        var plan = Server76.Logic.StoryTeller.StoryTellerManager.PlanFor(FormIndexLists.Quests.FSS02_VigilantQuest, quest, worldState.DataService);
        plan.SetLocationFor(RelayTowerLocationsAlias, site.Location);
        // The global's form ID is converted to its Globals index before the value is written.
        worldState.GlobalValues.SetValue(
            (FormIndexLists.Globals)worldState.DataService.GetGLOBIndex(LocationGlobal),
            site.LastLocation);
        // A zero root is replaced by the chosen tower. A nonzero root that matched no tower is
        // kept.
        return root == 0 ? EnsurePlacedReference(site.Tower) : root;
    }

    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new(205, 0, true, "Wave 1"),
    ];

    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        // The base handling runs for every activation, before the Rover-specific checks.
        base.HandleActivation(tesObject, interactingActor);
        // A null object gives a null ReferenceFormID and returns here. Activations at stage 200 or
        // later are ignored, so the repair starts only once.
        if (!IsRunning || SharedStory is null || interactingActor is null || tesObject?.ReferenceFormID != RoverNpc || SharedStory.CurrentStage >= 200)
        {
            return;
        }

        Logging.Write(LogLevel.DebugException, "FSS02_Vigilant: player {0:X8} repaired the Rover", interactingActor.EntityId);
        SharedStory.SetStage(200);
    }

    protected override void OnAuthoredStage(ushort stage)
    {
        switch (stage)
        {
            // Five seconds after stage 10, the event moves to stage 100 if it is still below 100.
            case 10:
                worldState.TimerService.CreateTimer(5f, _ =>
                {
                    if (IsRunning && SharedStory?.CurrentStage is >= 0 and < 100)
                    {
                        SharedStory.SetStage(100);
                    }
                });
                break;
            case 200:
                // The event goes straight to the wave stage 205. Because 205 lies in the 200–249
                // range, the repair timer below can still move it to 250.
                SharedStory!.SetStage(205);
                // When the global is missing or has no float value, 60 seconds is used.
                var repairSeconds = worldState.DataService.Get<GLOB>(RepairTimer)?.Fltv ?? 60f;
                worldState.TimerService.CreateTimer(repairSeconds, _ =>
                {
                    if (IsRunning && SharedStory?.CurrentStage is >= 200 and < 250)
                    {
                        SharedStory.SetStage(250);
                    }
                });
                break;
            case 250:
                // After the pod scene delay, the event moves to stage 300 if it is still in the
                // 250–299 range.
                worldState.TimerService.CreateTimer(PodSceneSeconds, _ =>
                {
                    if (IsRunning && SharedStory?.CurrentStage is >= 250 and < 300)
                    {
                        SharedStory.SetStage(300);
                    }
                });
                break;
        }
    }
}
