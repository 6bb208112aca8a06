/*
 * Runs a honey-gathering story quest for one owning player. On start it assigns each ChosenHive
 * location alias a hive from a rotation keyed on the player id, fills the hive container and
 * quest-target aliases, and syncs the honey counter. Honey pickups refresh the count and move the
 * quest from stage 30 to 50 once enough is held. Looting a hive marks its disable stage once,
 * tracked in lootedHiveStages, and retires that hive's quest target. Turning in at the quest giver
 * removes the honey, sets stage 70, plays a scene and then reaches stage 90, which grants values
 * and a recipe and completes the quest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class FFZ13_StrangeBrew : FFStoryTellerQuestBase
{
    /// <summary>
    /// Disable stages already marked, so a hive container activated again does not re-mark its
    /// stage or retire its quest target a second time.
    /// </summary>
    private readonly HashSet<ushort> lootedHiveStages = new();

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FFZ13_StrangeBrew_139;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        SelectHives();
        UpdateHoneyProgress();
        if (Story.CurrentStage == 1)
        {
            // The zero-delay timer defers the move from stage 1 to 5, and the callback re-checks
            // Active and the stage so it does nothing if the quest ended or advanced in the
            // meantime.
            Story.World.TimerService.CreateTimer(0, _ =>
            {
                if (Story.Active && Story.CurrentStage == 1)
                    Story.SetStage(5);
            });
        }
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Each pair is an objective index and a flag, and the flag is true for the objective the
        // earlier stage showed; for example, stage 30 flags 8 true and 10 false. Stages not listed
        // return false.
        switch (stage)
        {
            case 1:
            case 5:
                ApplyObjectives((2, false));
                break;
            case 7:
            case 10:
                ApplyObjectives((2, true), (8, false));
                break;
            case 30:
                ApplyObjectives((8, true), (10, false));
                break;
            case 50:
                ApplyObjectives((10, true), (20, false));
                break;
            case 70:
            case 90:
                ApplyObjectives((20, true));
                break;
            default:
                return false;
        }
        return true;
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => kind == "activated" && (
            aliasId == Story.AliasNamed("QuestGiver") ||
            HiveContainerAliases().Contains(aliasId));

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        // Only activations by the owning player are handled; any other actor falls through as
        // unhandled.
        if (kind != "activated" || actorEntityId != Story.OwningPlayer)
            return false;

        if (aliasId == Story.AliasNamed("QuestGiver"))
        {
            // A turn-in needs stage 50 reached, stage 70 not yet set, and at least the required
            // honey held.
            if (!Story.HasStage(50) || Story.HasStage(70) || HoneyCount() < RequiredHoney())
                return false;
            uint honey = Story.BoundForm("Honey");
            Story.World.Inventories.RemoveSome(
                Story.OwningPlayer, honey, (uint)RequiredHoney(), true);
            Story.SetStage(70);
            uint questGiver = Story.AliasNamed("QuestGiver");
            // If the "Done" scene cannot be queued, CompleteBrew runs at once. Its stage-90 check
            // keeps it from re-setting the stage.
            if (!Story.TryQueueSimpleScene("Done", questGiver, 0, CompleteBrew))
                CompleteBrew();
            return true;
        }

        // A hive container is recognised by an alias script whose name contains HiveCollection.
        // Before stage 30 or after stage 70 its activation is consumed without any effect.
        var script = Story.Plan.AliasScriptsFor(aliasId)
            .FirstOrDefault(value => value.Name?.Contains("HiveCollection",
                StringComparison.OrdinalIgnoreCase) == true);
        if (script != null)
        {
            if (!Story.HasStage(30) || Story.HasStage(70))
                return true;
        }

        // A missing script or a negative value becomes 0, which means there is no stage to mark.
        ushort disable =
            (ushort)System.Math.Max(0, script?.IntValue("StageToSetToDisableQT") ?? 0);
        // HashSet.Add returns false for a repeat, so each disable stage is marked and its target
        // retired only once.
        if (disable != 0 && lootedHiveStages.Add(disable))
        {
            Story.MarkVirtualStage(disable);
            uint questTarget = HiveQuestTargetFor(aliasId);
            // uint.MaxValue means the container has no paired quest target.
            if (questTarget != uint.MaxValue)
                Story.RetireObjectiveTargetAlias(10, questTarget);
            Story.RefreshHud();
        }

        return script != null;
    }

    internal override bool HandleStoryItemPickedUp(
        Actor actor,
        uint itemRefId,
        uint itemBaseFormId)
    {
        if (actor?.EntityId == Story.OwningPlayer &&
            itemBaseFormId == Story.BoundForm("Honey"))
        {
            UpdateHoneyProgress();
            return true;
        }
        return false;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 15)
        {
            uint questGiver = Story.AliasNamed("QuestGiver");
            // If the "Welcome" scene cannot be queued, stage 30 is set directly so the quest still
            // reaches honey collection.
            if (!Story.TryQueueSimpleScene("Welcome", questGiver, 30))
                Story.SetStage(30);
        }
        else if (stage == 30)
        {
            UpdateHoneyProgress();
        }
        else if (stage == 90)
        {
            SetActorValue("FFZ13_Brew_Completed");
            SetActorValue("DailyQuestDoneAV");
            LearnRecipe("TeaRecipe");
            Story.CompleteQuest();
        }
    }

    private void SelectHives()
    {
        var hives = Story.Definition.LocAliases
            .Where(alias => alias.SpecificLocation > 0 &&
                alias.Name?.StartsWith("HiveLoc",
                    StringComparison.OrdinalIgnoreCase) == true)
            .OrderBy(alias => alias.Id).ToList();
        var selectors = Story.Definition.LocAliases
            .Where(alias => alias.Name?.StartsWith("ChosenHive",
                StringComparison.OrdinalIgnoreCase) == true)
            .OrderBy(alias => alias.Id).ToList();
        if (hives.Count == 0 || selectors.Count == 0)
            return;

        // With 5 hives and player id 12 the offset is 2, so selectors 0, 1 and 2 get hives 2, 3
        // and 4. The modulo below wraps when there are more selectors than remaining hives.
        int offset = (int)(Story.OwningPlayer % (uint)hives.Count);
        for (int index = 0; index < selectors.Count; index++)
        {
            Story.Plan.SetLocationFor(
                selectors[index].Id,
                hives[(offset + index) % hives.Count].SpecificLocation!.Value);
        }

        // Container and quest-target aliases are refilled only after the chosen locations are set,
        // so they resolve against the new hives.
        foreach (uint aliasId in HiveContainerAliases().Concat(HiveQuestTargetAliases()))
            Story.TryFillAliasFromPlan(aliasId);
    }

    private void UpdateHoneyProgress()
    {
        int count = HoneyCount();
        SetTextVariable("HoneyCount", count);
        SetTextVariable("HoneyReq", RequiredHoney());
        // Progress is capped at the requirement, so 7 honey held against 5 needed shows 5 of 5.
        Story.EmitObjectiveProgress(10, System.Math.Min(count, RequiredHoney()),
            RequiredHoney());
        Story.RefreshHud();
        // The stage advances only between 30 and 50. Before stage 30, pickups only update the
        // display.
        if (count >= RequiredHoney() && Story.HasStage(30) && !Story.HasStage(50))
            Story.SetStage(50);
    }

    private void CompleteBrew()
    {
        if (Story.Active && !Story.HasStage(90))
            Story.SetStage(90);
    }

    private int HoneyCount()
    {
        uint honey = Story.BoundForm("Honey");
        // An unbound form (0), a missing owner, a missing inventory or a missing item all count as
        // 0.
        return honey == 0 ? 0 : (int)(Story.OwnerActor?.Inventory
            ?.GetItem(honey)?.Count ?? 0);
    }

    private int RequiredHoney()
        => System.Math.Max(1, Story.Plan.AliasScriptsFor(Story.AliasNamed("QuestPlayer"))
            .Where(script => script.WatchedForms.Contains(Story.BoundForm("Honey")))
            .Select(script => script.RequiredAmount)
            .FirstOrDefault());

    private IEnumerable<uint> HiveContainerAliases()
        => Story.Definition.RefAliases
            .Where(alias => alias.Name?.Contains("ChosenHive",
                StringComparison.OrdinalIgnoreCase) == true &&
                alias.Name.Contains("Container", StringComparison.OrdinalIgnoreCase))
            .Select(alias => alias.Id);

    private IEnumerable<uint> HiveQuestTargetAliases()
        => Story.Definition.RefAliases
            .Where(alias => alias.Name?.Contains("ChosenHive",
                StringComparison.OrdinalIgnoreCase) == true &&
                alias.Name.EndsWith("QT", StringComparison.OrdinalIgnoreCase))
            .Select(alias => alias.Id);

    private uint HiveQuestTargetFor(uint containerAlias)
    {
        // Containers and targets are paired by rank in ascending id order, so the second-lowest
        // container id maps to the second-lowest quest-target id.
        var containers = HiveContainerAliases().OrderBy(value => value).ToList();
        var targets = HiveQuestTargetAliases().OrderBy(value => value).ToList();
        int index = containers.IndexOf(containerAlias);
        return index >= 0 && index < targets.Count
            ? targets[index]
            : uint.MaxValue;
    }

    private void SetTextVariable(string name, float value)
    {
        // The variable's slot is its case-insensitive position in QTVR_Variables; names not in the
        // list are ignored.
        int index = Story.Definition.QTVR_Variables.FindIndex(variable =>
            string.Equals(variable, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            Story.SetTextVariable((uint)index, value);
    }
}
