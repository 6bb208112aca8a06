/*
 * Runs a daily photo quest. Starting the story fills the player and Davenport aliases and gives
 * the owner a camera and ammo. Stage 200 or 300 picks random subject stages from script data, a
 * subject stage fills the aliases to photograph, and its completion stage, five higher, completes
 * the objective and moves toward 400, 500 and finally 600. Photo events are checked against
 * targets read from the quest script's PhotoTargets property, and each matching target sets its
 * own completion stage.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class W05_Daily_Photo : StoryTellerQuestBase
{
    /// <summary>
    /// Maps each subject stage to its objective index; 210 and 310 map to objectives 200 and 300,
    /// and every other stage maps to the objective with the same number.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, short> PhotoObjectives = new Dictionary<ushort, short>
    {
        [210] = 200,
        [220] = 220,
        [230] = 230,
        [250] = 250,
        [260] = 260,
        [270] = 270,
        [310] = 300,
        [320] = 320,
        [330] = 330,
        [350] = 350,
        [360] = 360,
        [370] = 370
    };

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.W05_Daily_Photo;
        base.Init(data);
    }

    internal override void OnStoryStarted()
    {
        FillAlias("Player", Story.OwnerActor?.EntityId ?? 0);
        Story.TryFillAliasFromPlan(Story.AliasNamed("Davenport"));
        EnsureCamera();
    }

    internal override void OnStoryStage(ushort stage)
    {
        // If 110 arrives before 100 has been set, stage 100 is set instead and nothing else here
        // runs for 110.
        if (stage == 110 && !Story.HasStage(100))
        {
            Story.SetStage(100);
            return;
        }

        // 200 and 300 only trigger the random selection, so the return keeps them out of the
        // subject and completion handling below.
        if (stage is 200 or 300)
        {
            SelectRandomPhotoStages(stage);
            return;
        }

        // A stage may be a subject (e.g. 250) or a completion (e.g. 255, whose subject is 250),
        // never both, since the two key sets differ.
        if (PhotoObjectives.TryGetValue(stage, out _))
            FillPhotoStageAliases(stage);

        if (IsPhotoCompletionStage(stage))
            FinishPhotoStage(stage);

        if (stage == 1000)
            Story.CompleteObjective(600);
    }

    internal override bool HandleStoryPhotoTaken(Actor actor, IReadOnlyCollection<uint> targetEntityIds)
    {
        var advanced = false;
        // Only targets whose subject stage is set and whose completion stage is not yet set are
        // checked, and one photo can advance several targets.
        foreach (var target in PhotoTargets())
        {
            var subjectStage = SubjectStage(target.CompletionStage);
            if (!Story.HasStage(subjectStage) || Story.HasStage(target.CompletionStage))
                continue;

            // The alias is filled first so that GetAliasEntityId has an entity to return, where
            // the plan can supply one.
            Story.TryFillAliasFromPlan(target.AliasId);
            var aliasEntity = Story.GetAliasEntityId(target.AliasId);
            // A photographed id matches if it is the alias entity itself or resolves back to the
            // same alias id.
            if (!targetEntityIds.Any(id => id == aliasEntity || Story.AliasIdForEntity(id, Story.ResolveEntity(id)) == target.AliasId))
                continue;

            Story.SetStage(target.CompletionStage);
            advanced = true;
        }
        return advanced;
    }

    private void SelectRandomPhotoStages(ushort triggerStage)
    {
        // Each script whose name contains setrandomstages gives a table of trigger stage, pick
        // count (at least 1) and candidate stages; tables for other triggers are dropped, and
        // missing VMAD data gives an empty list.
        var vmad = Story.Definition.Virtualmachineadapter?.Scripts?
            .Where(script => script.Scriptname?.Contains("setrandomstages", StringComparison.OrdinalIgnoreCase) == true)
            .Select(script => (Trigger: IntProperty(script, "TriggerStage"),
                               Count: Math.Max(1, IntProperty(script, "NumToSet")),
                               Stages: Property(script, "PossibleStages")?.Data.Int32DataArray ?? new List<int>()))
            .Where(table => table.Trigger == triggerStage)
            .ToList() ?? new List<(int, int, List<int>)>();

        foreach (var table in vmad)
        {
            // Candidates must fit in a ushort, be defined by the quest and appear once.
            var candidates = table.Stages
                .Where(value => value is > 0 and <= ushort.MaxValue)
                .Select(value => (ushort)value)
                .Where(Story.DefinesStage)
                .Distinct()
                .ToList();

            // Picks without replacement up to Count times; with Count 2 and candidates 210, 220,
            // 230, two different stages are chosen, and a pick that is already set still uses up a
            // turn.
            for (var index = 0; index < table.Count && candidates.Count > 0; index++)
            {
                var selected = Random.Shared.Next(candidates.Count);
                var stage = candidates[selected];
                candidates.RemoveAt(selected);
                if (!Story.HasStage(stage))
                    Story.SetStage(stage);
            }
        }
    }

    private void FillPhotoStageAliases(ushort subjectStage)
    {
        // Completion is always the subject plus five, e.g. 220 becomes 225.
        var completionStage = (ushort)(subjectStage + 5);
        foreach (var target in PhotoTargets().Where(target => target.CompletionStage == completionStage))
            Story.TryFillAliasFromPlan(target.AliasId);

        if (!PhotoObjectives.TryGetValue(subjectStage, out var objective))
            return;

        // The objective's own targets are filled as well; negative alias values mean no alias and
        // are skipped.
        var questObjective = Story.Definition.Objectives.FirstOrDefault(value => value.Index == objective);
        foreach (var target in questObjective?.Targets ?? new List<QuestObjectiveTarget>())
        {
            if (target.Alias >= 0)
                Story.TryFillAliasFromPlan((uint)target.Alias);
        }
    }

    private void FinishPhotoStage(ushort completionStage)
    {
        var subjectStage = SubjectStage(completionStage);
        if (PhotoObjectives.TryGetValue(subjectStage, out var objective))
            Story.CompleteObjective(objective);

        // Subjects 210–230 and 310–330 lead to 400, and 250–270 and 350–370 lead to 500.
        var mutationStage = subjectStage is >= 210 and <= 230 or >= 310 and <= 330
            ? (ushort)400
            : (ushort)500;
        if (!Story.HasStage(mutationStage))
            Story.SetStage(mutationStage);

        // Stage 600 needs both 400 and 500, so it is set only after photos from both groups.
        if (Story.HasStage(400) && Story.HasStage(500) && !Story.HasStage(600))
            Story.SetStage(600);
    }

    /// <summary>
    /// Reads the targets again on each call; rows with no object alias or a stage outside 1–65535
    /// are skipped.
    /// </summary>
    private IEnumerable<PhotoTarget> PhotoTargets()
    {
        var script = Story.Definition.Virtualmachineadapter?.Scripts?
            .FirstOrDefault(value => value.Scriptname?.Contains("W05_Daily_PhotoQuestScript", StringComparison.OrdinalIgnoreCase) == true);

        var targets = Property(script, "PhotoTargets")?.Data.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>();
        foreach (var target in targets)
        {
            var aliasId = AliasProperty(target, "TriggerAlias");
            var completionStage = IntProperty(target, "StageToSet");
            if (aliasId >= 0 && completionStage is > 0 and <= ushort.MaxValue)
                yield return new PhotoTarget((uint)aliasId, (ushort)completionStage);
        }
    }

    /// <summary>
    /// Without an owner actor nothing is given; a camera is added only when none is held, then
    /// looked up again so the alias gets the inventory item's serialized id.
    /// </summary>
    private void EnsureCamera()
    {
        if (Story.OwnerActor is null)
            return;

        var cameraFormId = BoundForm("pCamera_Disposable");
        if (cameraFormId != 0)
        {
            var camera = Story.OwnerActor.Inventory.GetItem(cameraFormId);
            if (camera is null)
            {
                Story.World.Inventories.AddItem(
                    Story.OwningPlayer,
                    cameraFormId,
                    1,
                    -2,
                    true,
                    ItemTransferReason.AddItem,
                    false, false, null, false, true, false, false, false, false);
                camera = Story.OwnerActor.Inventory.GetItem(cameraFormId);
            }

            if (camera is not null)
                FillAlias("CAMERA", camera.SerializeID, cameraFormId);
        }

        var ammoFormId = BoundForm("AmmoCamera");
        // Twelve ammo are added only when the owner holds none.
        if (ammoFormId != 0 && Story.OwnerActor.Inventory.GetItem(ammoFormId) is null)
            Story.World.Inventories.AddItem(Story.OwningPlayer, ammoFormId, 12, -2, true, ItemTransferReason.AddItem, false, false, null, false, true, false, false, false, false);
    }

    private uint BoundForm(string name) => Story.BoundForm(name);

    /// <summary>
    /// Skips unknown alias names, which AliasNamed reports as uint.MaxValue, and a zero entity id.
    /// </summary>
    private void FillAlias(string name, uint entityId, uint formId = 0)
    {
        var aliasId = Story.AliasNamed(name);
        if (aliasId != uint.MaxValue && entityId != 0)
            Story.FillAlias(aliasId, entityId, formId);
    }

    private static bool IsPhotoCompletionStage(ushort stage) => SubjectStage(stage) != 0;

    /// <summary>
    /// Returns 0 for any stage that is not a completion stage, which IsPhotoCompletionStage relies
    /// on.
    /// </summary>
    private static ushort SubjectStage(ushort completionStage) => completionStage switch
    {
        215 => 210,
        225 => 220,
        235 => 230,
        255 => 250,
        265 => 260,
        275 => 270,
        315 => 310,
        325 => 320,
        335 => 330,
        355 => 350,
        365 => 360,
        375 => 370,
        _ => 0
    };

    private sealed record PhotoTarget(uint AliasId, ushort CompletionStage);

    private static VMAD.VmadPropertyStruct? Property(VMAD.ScriptStruct? script, string name)
        => script?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    private static int IntProperty(VMAD.ScriptStruct script, string name)
        => Property(script, name)?.Data.Int32Data ?? 0;

    /// <summary>
    /// Unlike the ScriptStruct overload, this one accepts only Int32-typed properties and returns 0
    /// otherwise.
    /// </summary>
    private static int IntProperty(VMAD.ScriptpropertiesStruct row, string name)
        => row?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Int32 &&
                                                    string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))
            ?.Data.Int32Data
        ?? 0;

    /// <summary>
    /// Returns -1 when no object-typed property with that name exists, which PhotoTargets treats as
    /// no alias.
    /// </summary>
    private static int AliasProperty(VMAD.ScriptpropertiesStruct row, string name)
        => row?.Properties?.FirstOrDefault(value => value.Propertytype == VMADType.Object &&
                                                    string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))
            ?.Data.ObjectData?.Alias
        ?? -1;
}
