/*
 * Runs a timed obstacle-course exercise. At start it reads checkpoint groups from the quest
 * script, fills each group's alias collection, and builds a progress tracker over the groups'
 * location references. Alias activations and reference activations both reach Checkpoint, which
 * counts a press only while the exercise runs and the owning player acted. Clearing a group moves
 * on to the next one and raises the stage, and clearing every group sets stage 100.
 */
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Obstacle course: the script's TargetData rows give groups of checkpoints. Activating every
/// checkpoint of the active group moves on to the next group and its start-up stage; the last
/// group completes the course.
/// </summary>
public sealed class EN05_ObstacleCourse : EN05TimedTrainingCourseBase
{
    private const string ScriptName = "EN05_ObstacleCourseQuestScript";
    protected override uint FormId => 0x0009C824;
    private List<(uint Alias, ushort Stage)> groups = [];
    private EN05CheckpointProgress progress;

    /// <summary>TargetData rows as (location alias, start-up stage).</summary>
    internal static List<(uint Alias, ushort Stage)> ReadGroups(ScriptStruct script)
        => Property(script, "TargetData")?.Data?.ScriptArray?.Select(row =>
            ((uint)(row.Properties?.FirstOrDefault(p => p.Propertyname == "TargetCollection")?.Data?.ObjectData?.Alias ?? -1),
             (ushort)(row.Properties?.FirstOrDefault(p => p.Propertyname == "StartUpStage")?.Data?.Int32Data ?? 0)))
            .Where(row => row.Item1 != uint.MaxValue).ToList() ?? [];

    /// <summary>
    /// True before BeginExercise has built progress, or when no group resolved to any reference.
    /// </summary>
    protected override bool ExerciseUnresolvable => progress is null || progress.Total == 0;

    protected override void BeginExercise()
    {
        groups = ReadGroups(Script(ScriptName));
        // Filling comes first so the reference lookup below sees the filled collections.
        foreach (var group in groups) Story.TryFillAliasCollectionFromPlan(group.Alias);
        progress = new EN05CheckpointProgress(groups.Select(group => Story.LocationCollectionReferences(group.Alias)));
        ShowCheckpoints();
    }

    private void ShowCheckpoints() => Story.SetObjectiveTargetReferences(20,
        progress?.Remaining ?? []);

    private bool Checkpoint(uint targetEntityId, uint actorEntityId)
    {
        // A positive originalFormID replaces the entity ID so spawned entities match collection
        // references.
        uint reference = Story.World.ObjectManager.TryGet(targetEntityId) is { originalFormID: > 0 } target
            ? target.originalFormID : targetEntityId;
        // Objects outside every group are left for other handlers; course checkpoints are claimed
        // even when the press is ignored.
        if (!groups.Any(group => Story.LocationCollectionReferences(group.Alias).Contains(reference))) return false;
        if (ExerciseRunning && actorEntityId == Story.OwningPlayer && progress.Press(reference))
        {
            if (progress.Complete) Story.SetStage(100);
            else
            {
                // Group already skips emptied groups, so with sets {1},{},{2} pressing 1 takes the
                // stage from the third row.
                ushort stage = groups[progress.Group].Stage;
                // The stage only rises, never moves back.
                if (stage > Story.CurrentStage) Story.SetStage(stage);
                ShowCheckpoints();
            }
        }
        return true;
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "activated") return false;
        // Loaded here when an event comes before BeginExercise, so checkpoints are still
        // recognised.
        if (groups.Count == 0) groups = ReadGroups(Script(ScriptName));
        return Checkpoint(targetEntityId, actorEntityId);
    }

    /// <summary>
    /// Checkpoint's result is dropped, so this path never claims the activation.
    /// </summary>
    internal override bool HandleStoryRefActivated(Actor actor, uint refEntityId, uint baseFormId)
    { Checkpoint(refEntityId, actor.EntityId); return false; }
}

internal sealed class EN05CheckpointProgress(IEnumerable<IEnumerable<uint>> targets)
{
    /// <summary>
    /// Each group becomes a set, so duplicate references count once in Total.
    /// </summary>
    private readonly List<HashSet<uint>> groups = targets.Select(group => group.ToHashSet()).ToList();
    internal int Group { get; private set; }
    internal int Total => groups.Sum(group => group.Count);
    /// <summary>
    /// With no groups, Group equals the count at zero, so this check keeps Complete false.
    /// </summary>
    internal bool Complete => groups.Count > 0 && Group == groups.Count;
    internal IReadOnlyCollection<uint> Remaining => Group < groups.Count ? groups[Group] : [];
    internal bool Press(uint reference)
    {
        while (Group < groups.Count && groups[Group].Count == 0) Group++;
        // Only the current group is checked, so early or repeated presses return false.
        if (Group >= groups.Count || !groups[Group].Remove(reference)) return false;
        while (Group < groups.Count && groups[Group].Count == 0) Group++;
        return true;
    }
}
