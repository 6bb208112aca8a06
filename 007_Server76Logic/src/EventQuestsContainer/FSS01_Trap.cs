/*
 * Runs the trap event on the shared authored-event base. ResolvePublicEventRoot chooses a trap
 * site and writes its location into the storyteller plan. OnStoryTellerJoined copies each planned
 * location alias into its paired actual alias for every joining storyteller. The lureStarted flag
 * links ShouldFillAlias and OnAuthoredStage: the Scorchbeast alias stays unfilled until stage 300
 * sets the flag, fills it and starts the landing timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// FSS01_TrapQuest: Scorchbeast's trap event. Each run uses the trap site whose
/// checkpoint object is the event root, or a random site when none matches.
/// The Scorchbeast alias is held back until stage 300 starts the lure; after
/// the landing delay the event moves on to stage 400.
/// </summary>
public sealed class FSS01_Trap : AuthoredSharedEventQuest
{
    /// <summary>
    /// A zero CheckpointObjectId is how a failed lookup is detected below, so no entry may use 0
    /// there.
    /// </summary>
    private static readonly (uint CheckpointObjectId, uint Location)[] TrapSites =
    [
        (4040543u, 3985829u),
        (4040542u, 3985828u),
        (4040539u, 3985825u),
        (3513995u, 3985827u),
        (4040535u, 3976291u),
        (4040536u, 3976292u),
    ];
    /// <summary>
    /// For each pair, the entity filled into the first alias is also written into the second, on
    /// the storyteller and on the shared story.
    /// </summary>
    private static readonly (string Loc, string Actual)[] ActualAliases =
    [
        ("LureLoc", "LureActual"),
        ("LandingLoc", "LandingLocActual"),
        ("SpawnCenterLoc", "SpawnCenterActual"),
        ("ScorchBeastSpawnLoc", "ScorchBeastSpawnActual"),
        ("ArrivalTrigger", "ArrivalTriggerActual"),
        ("TrapLocationChoice", "TrapLocationActual"),
    ];

    private const string ScorchbeastAlias = "Scorchbeast";
    private const float LandingSeconds = 6f;
    // Stage 300 starts the lure; after LandingSeconds the event moves to stage 400.

    private bool lureStarted;

    /// <summary>
    /// Alias ID in the quest plan that receives the chosen site's location.
    /// </summary>
    private const uint ParentLocationAlias = 16u;

    protected override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.FSS01_TrapQuest;

    protected override uint GenericQuestFormId => 3164729u;

    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new(300, 0, false, "Scorched"),
    ];

    protected override bool ShouldFillAlias(RefAlias alias)
        => lureStarted || !string.Equals(alias.Name, ScorchbeastAlias, StringComparison.OrdinalIgnoreCase);

    protected override uint ResolvePublicEventRoot(QUST quest)
    {
        var root = base.ResolvePublicEventRoot(quest);
        // On a tuple array, FirstOrDefault returns (0, 0) when nothing matches. For example, a
        // root of 4040542 selects location 3985828.
        var site = TrapSites.FirstOrDefault(candidate => candidate.CheckpointObjectId == root);
        if (site.CheckpointObjectId == 0)
        {
            site = TrapSites[MersenneRandom.Random(0, TrapSites.Length)];
        }

        var plan = Server76.Logic.StoryTeller.StoryTellerManager.PlanFor(FormIndexLists.Quests.FSS01_TrapQuest, quest, worldState.DataService);
        // The location is written into the plan before the root is returned, so the plan and the
        // chosen site agree.
        plan.SetLocationFor(ParentLocationAlias, site.Location);
        // A zero root is replaced by the chosen site's checkpoint object. A nonzero root that
        // matched no site is returned unchanged, while a random site's location goes into the
        // plan.
        return root == 0 ? EnsurePlacedReference(site.CheckpointObjectId) : root;
    }

    protected override void OnStoryTellerJoined(Server76.Logic.StoryTeller.StoryTeller storyteller)
    {
        base.OnStoryTellerJoined(storyteller);
        foreach (var (locationAlias, actualAlias) in ActualAliases)
        {
            var planned = storyteller.AliasNamed(locationAlias);
            var actual = storyteller.AliasNamed(actualAlias);
            // uint.MaxValue marks a name this storyteller does not have, and such pairs are
            // skipped.
            if (planned == uint.MaxValue || actual == uint.MaxValue)
            {
                continue;
            }
            // The planned alias is filled from the plan first, so its entity can be read on the
            // next line.
            storyteller.TryFillAliasFromPlan(planned);
            var entity = storyteller.GetAliasEntityId(planned);
            // The copy happens only for a real entity that the actual alias does not already hold,
            // which avoids refilling the same value.
            if (entity != 0 && entity != uint.MaxValue && storyteller.GetAliasEntityId(actual) != entity)
            {
                storyteller.FillAlias(actual, entity);
                SharedStory?.FillAlias(actual, entity);
            }
        }
        // Objective targets are refreshed after all alias pairs have been copied.
        storyteller.RefreshObjectiveTargets(100);
    }

    protected override void OnAuthoredStage(ushort stage)
    {
        // Only the first stage 300 does anything, so later stage 300 calls cause no second fill
        // and no second timer.
        if (stage != 300 || lureStarted)
        {
            return;
        }
        // Once this is set, ShouldFillAlias stops holding back the Scorchbeast alias.
        lureStarted = true;

        var storyteller = SharedStory?.ActiveParticipants.FirstOrDefault(teller => teller.Active);
        var aliasId = storyteller?.AliasNamed(ScorchbeastAlias) ?? uint.MaxValue;
        // The first active participant fills the alias from the plan. Its entity is then mirrored
        // into the shared story, but only when the entity ID is above 0 and not uint.MaxValue.
        if (storyteller is not null && aliasId != uint.MaxValue && storyteller.TryFillAliasFromPlan(aliasId) && storyteller.AliasSnapshot().FirstOrDefault(value => value.AliasId == aliasId) is { EntityId: > 0 and not uint.MaxValue } beast)
        {
            SharedStory!.FillAlias(aliasId, beast.EntityId, beast.FormID, beast.RefDisplayMessageFormID);
        }

        worldState.TimerService.CreateTimer(LandingSeconds, _ =>
        {
            // The timer fires only if the event is still running and has not yet reached stage
            // 400, so a stopped or already advanced event is left alone.
            if (IsRunning && SharedStory?.CurrentStage is >= 300 and < 400)
            {
                SharedStory.SetStage(400);
            }
        });
    }
}
