/*
 * Runs a camera-and-photo quest. The player gets a broken camera, or the repaired one plus stage
 * 200 once a fixed camera is held, picked up or crafted. Photos are matched against rows of a
 * script property array, each naming a trigger alias and a stage to set. UpdatePhotoCount counts
 * how many distinct row stages are set, shows that number in the Photos text variable, and sets
 * the completion stage once all of them are done.
 */
using Server76.Logic.Common;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public sealed class P01C_Bucket : P01QuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.P01C_Bucket;
        base.Init(data);
    }

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        SetupCamera();
        UpdatePhotoCount();
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 100)
            SetupCamera();
        else if (stage == 200)
            GiveItem(BoundForm("P01C_Bucket_List"), 1, "QO_Book_BucketList");

        // Any stage listed in a photo row refreshes the count, including stages set outside
        // HandleStoryPhotoTaken.
        if (PhotoRows().Any(row => RowInt(row, "StageToSet") == stage))
            UpdatePhotoCount();
    }

    internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        var item = itemBaseFormId != 0 ? itemBaseFormId : itemRefId;
        return item == BoundForm("FixedCameraObject") && SetStage(200);
    }

    internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
    {
        return itemFormId == BoundForm("FixedCameraObject") && SetStage(200);
    }

    internal override bool HandleStoryPhotoTaken(Actor actor, IReadOnlyCollection<uint> targetEntityIds)
    {
        // Photos are accepted once either the MinStage binding (default 200) or stage 200 is set.
        if (!Story.HasStage((ushort)Story.BoundInt("MinStage", 200)) && !Story.HasStage(200))
            return false;

        var changed = false;
        foreach (var row in PhotoRows())
        {
            var trigger = RowAlias(row, "TriggerAlias");
            var stage = RowInt(row, "StageToSet");
            // Rows with no alias (-1) or a stage outside 1..65535 are skipped.
            if (trigger < 0 || stage <= 0 || stage > ushort.MaxValue)
                continue;

            // The trigger alias is filled from plan data before the match, which compares each
            // photographed entity's alias id with the trigger.
            Story.TryFillAliasFromPlan((uint)trigger);
            if (targetEntityIds.Any(target => Story.AliasIdForEntity(target) == trigger))
                changed |= SetStage((ushort)stage);
        }

        if (changed)
            UpdatePhotoCount();
        return changed;
    }

    private IEnumerable<ScriptpropertiesStruct> PhotoRows()
    {
        return Property(ScriptContaining("P01C_BucketQuest"), "PictureTriggers")?.Data.ScriptArray ?? [];
    }

    private void SetupCamera()
    {
        var fixedCamera = BoundForm("FixedCameraObject");
        if (ItemCount(fixedCamera) > 0)
        {
            GiveItem(fixedCamera, 1, "QO_Weapon_RepairedCamera");
            SetStage(200);
        }
        else
            GiveItem(BoundForm("BrokenCameraObject"), 1, "QO_MiscObj_BrokenCamera");
    }

    private void UpdatePhotoCount()
    {
        // Duplicate stages across rows count once. Rows for stages 300, 300 and 400 give two
        // stages, so with 300 set, Photos shows 1.
        var stages = PhotoRows()
            .Select(row => RowInt(row, "StageToSet"))
            .Where(stage => stage > 0 && stage <= ushort.MaxValue)
            .Select(stage => (ushort)stage)
            .Distinct()
            .ToList();
        var completed = stages.Count(Story.HasStage);
        SetTextVariable("Photos", completed);
        Story.RefreshHud();
        // An empty row list never completes the quest; CompletedStage defaults to 9000.
        if (stages.Count > 0 && completed == stages.Count)
            SetStage((ushort)Story.BoundInt("CompletedStage", 9000));
    }
}
