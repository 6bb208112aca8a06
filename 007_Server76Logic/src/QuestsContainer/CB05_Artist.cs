/*
 * Runs the artist daily quest. On start it fills three named aliases and picks one random item
 * requirement per AliasDataIndex slot from the ItemData array of
 * DefaultQuestInventoryManagementScript. It gives the FormToGive item if the player holds none,
 * and queues IntroScene, calling Set(1) if that fails. Each pickup re-runs UpdateRequirements,
 * which publishes the counts, takes the items and sets the slot's stage once a requirement is met.
 * Stages 210, 220 and 230 complete their objectives, and once all three are present Set(300) gates
 * the Unveil scene. requirements stays null until OnStoryStarted runs.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Port of CB05_ArtistScript. Inventory checks are owned by DefaultQuestInventoryManagementScript; artist progress
/// stages 210-230 complete their objectives and queue the unveil scene once all three requirements are met.</summary>
public sealed class CB05_Artist : AuthoredDailyQuestBase
{
    private List<Requirement> requirements;

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.CB05_Artist;
        base.Init(data);
    }

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        FillNamed("ArtistA", "ArtistB", "ArtistC");
        requirements = SelectRequirements();
        UpdateRequirements();
        uint giftForm = BoundForm("FormToGive");
        if (giftForm != 0 && Count(giftForm) == 0) Give(giftForm, 1);
        if (!Story.TryQueueAuthoredScene("IntroScene", 0)) Set(1);
    }

    internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId) => UpdateRequirements();

    internal override void OnStoryStage(ushort stage)
    {
        if (stage is 210 or 220 or 230)
        {
            // Maps 210, 220 and 230 to objectives 110, 120 and 130, matching the objective numbers
            // SelectRequirements assigns to slots 0, 1 and 2.
            short objective = (short)(100 + (stage - 200));
            Story.CompleteObjective(objective);
            // Unveil is queued only when every stage is present and Set(300) returns true.
            if (new ushort[] { 210, 220, 230 }.All(Story.HasStage) && Set(300)) Story.TryQueueAuthoredScene("Unveil", 999);
        }
    }

    private List<Requirement> SelectRequirements()
    {
        List<ESM.SubSignatures.VMAD.ScriptpropertiesStruct> rows = Property(Script("DefaultQuestInventoryManagementScript"), "ItemData")?.Data.ScriptArray ?? [];
        List<Requirement> result = [];
        foreach (IGrouping<int, ESM.SubSignatures.VMAD.ScriptpropertiesStruct> group in rows.GroupBy(row => RowInt(row, "AliasDataIndex")))
        {
            // Rows with a zero ItemForm are dropped, and a slot whose rows are all empty yields no
            // requirement.
            var candidates = group.Where(row => RowForm(row, "ItemForm") != 0).ToList();
            if (candidates.Count == 0) continue;
            var row = candidates[Random.Shared.Next(candidates.Count)];
            int slot = group.Key;
            // Slot 0 gives stage 210, objective 110 and text keys CurrentCountA/RequiredAmountA.
            // Slot 1 gives 220, 120 and the B keys. minCount defaults to 1 and is clamped to at
            // least 1.
            result.Add(new(RowForm(row, "ItemForm"), Math.Max(1, RowInt(row, "minCount", 1)), (ushort)(210 + slot * 10), (short)(110 + slot * 10), $"CurrentCount{(char)('A' + slot)}", $"RequiredAmount{(char)('A' + slot)}"));
        }
        return result;
    }

    private bool UpdateRequirements()
    {
        bool advanced = false;
        // Before OnStoryStarted the list is null and nothing is checked.
        foreach (Requirement row in requirements ?? [])
        {
            uint count = Count(row.Form);
            // The shown count is capped at the requirement, so holding 7 of a required 5 displays
            // 5.
            SetText(row.Current, Math.Min(count, (uint)row.Count));
            SetText(row.Required, row.Count);
            // The HasStage check stops later pickups from taking the items a second time once the
            // slot's stage is set.
            if (count >= row.Count && !Story.HasStage(row.Stage))
            {
                // Removes only the required count, so any surplus stays with the player.
                Story.World.Inventories.RemoveSome(Story.OwningPlayer, row.Form, (uint)row.Count, false);
                Story.SetStage(row.Stage, true);
                advanced = true;
            }
        }
        Story.RefreshHud();
        return advanced;
    }

    private sealed record Requirement(uint Form, int Count, ushort Stage, short Objective, string Current, string Required);
}
