/*
 * Runs the marksmanship exercise: when stage 20 begins, the Targets alias collection is filled
 * from its plan and wrapped in an EN05TargetProgress, and the objective shows the targets not yet
 * hit. Hits arrive either through HandleStoryObjectHit or through a "hit" alias event, and both go
 * through CountHit. CountHit counts only hits by the owning player while the exercise runs, and
 * sets stage 100 once every target is down.
 */
using Server76.Logic.Common;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Marksmanship course: hitting every reference of the Targets alias collection while the
/// exercise runs completes the course.
/// </summary>
public sealed class EN05_MarksmanshipTraining : EN05TimedTrainingCourseBase
{
    protected override uint FormId => 0x0008D23B;

    private EN05TargetProgress targets;

    protected override bool ExerciseUnresolvable => targets is null || targets.Total == 0;

    protected override void BeginExercise()
    {
        uint collection = Story.AliasNamed("Targets");
        Story.TryFillAliasCollectionFromPlan(collection);
        targets = new EN05TargetProgress(Story.LocationCollectionReferences(collection));
        Story.SetObjectiveTargetReferences(20, targets.Remaining);
    }

    internal override void HandleStoryObjectHit(Actor attacker, TesObject target)
        => CountHit(attacker?.EntityId ?? 0, target);

    private void CountHit(uint attackerId, TesObject target)
    {
        if (target is null) return;
        Actor attacker = Story.World.ActorManager.GetActor(attackerId);
        if (attacker is null) return;
        // A target is matched by its originalFormID when that is set, else by its entity id.
        uint reference = target.originalFormID != 0 ? target.originalFormID : target.EntityId;
        // Null progress, a non-owner, a stopped exercise, or an unknown or already-hit reference
        // all return here without any update.
        if (targets?.Hit(reference, attacker.EntityId == Story.OwningPlayer, ExerciseRunning) != true)
            return;
        Logging.Write(LogLevel.Trace, "Marksmanship: player 0x{0:X8} target 0x{1:X8}, {2}/{3} hit",
            attacker.EntityId, reference, targets.Hits, targets.Total);
        Story.SetObjectiveTargetReferences(20, targets.Remaining);
        if (targets.Complete) Story.SetStage(100);
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Targets "activated" events are claimed by returning true but are not counted.
        if (aliasId != Story.AliasNamed("Targets") || kind is not ("activated" or "hit")) return false;
        if (kind == "hit")
            CountHit(actorEntityId, Story.World.ObjectManager.TryGet(targetEntityId));
        return true;
    }
}

internal sealed class EN05TargetProgress(IEnumerable<uint> references)
{
    private readonly HashSet<uint> remaining = references.Where(id => id != 0 && id != uint.MaxValue)
        .ToHashSet();
    /// <summary>
    /// Ids 0 and uint.MaxValue are dropped and duplicates collapse, so [5, 5, 0, 7] gives Total 2;
    /// Total is fixed, and Hits is derived from what remains.
    /// </summary>
    internal int Total { get; } = references.Where(id => id != 0 && id != uint.MaxValue).ToHashSet().Count;
    internal int Hits => Total - remaining.Count;
    /// <summary>
    /// An empty target set never completes through hits.
    /// </summary>
    internal bool Complete => Total > 0 && remaining.Count == 0;
    internal IEnumerable<uint> Remaining => remaining;
    internal bool Hit(uint reference, bool owner, bool exerciseRunning)
        => owner && exerciseRunning && remaining.Remove(reference);
}
