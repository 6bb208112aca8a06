/*
 * Drives a staged quest from story callbacks: stages map to objective updates, stage 400 is
 * accepted here and turned into objective changes, and activating the quest giver at stage 300
 * schedules a delayed pumpkin delivery. The delivery timer and the stage-1000 handler share one
 * removal routine, and a flag stops it from taking items twice. Stage 1 is redirected to stage 100
 * when the quest defines it. At stage 1000 the code removes pumpkins, sets actor values and learns
 * the recipe, in that order, then completes the quest.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Trick-or-treat daily quest. The pumpkins collected for Jack are removed
/// from the player's inventory on delivery; completion sets the completion
/// actor values and teaches the pumpkin grenade recipe.
/// </summary>
public sealed class LC129_TrickOrTreat : StoryTellerQuestBase
{
    /// <summary>
    /// These objective indices are compared with objective indices from the quest definition and
    /// its alias scripts.
    /// </summary>
    private const short TalkToJackObjective = 10;
    private const short CollectPumpkinsObjective = 20;
    private const short ReturnToJackObjective = 30;
    private const ushort InventoryReadyStage = 400;

    /// <summary>
    /// Set while a delivery timer is outstanding, so repeated activations queue at most one timer.
    /// </summary>
    private bool deliveryPending;
    /// <summary>
    /// Set after the first actual removal, so the delivery timer and stage 1000 together take
    /// pumpkins at most once.
    /// </summary>
    private bool pumpkinsRemoved;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.Quest_LC129_TrickOrTreat;
        base.Init(eventData);
    }

    /// <summary>
    /// Claims only stage 400. It marks the stage, completes the collect objective and displays the
    /// return objective, skipping either one already in that state, and returns true. Any other
    /// stage returns false.
    /// </summary>
    internal override bool TryHandleVirtualStoryStage(ushort requested)
    {
        if (requested != InventoryReadyStage)
            return false;
        Story.MarkVirtualStage(requested);
        var updates = new List<(short objective, QuestObjectiveState state, QuestObjectiveInstanceEvent quest)>();
        if (!Story.ObjectiveState(CollectPumpkinsObjective).HasFlag(QuestObjectiveState.Completed))
            updates.Add((CollectPumpkinsObjective, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed));
        if (!Story.ObjectiveState(ReturnToJackObjective).HasFlag(QuestObjectiveState.Displayed))
            updates.Add((ReturnToJackObjective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed));
        Story.SetObjectives(updates);
        return true;
    }

    /// <summary>
    /// Collects every objective change for the stage into one batch and sends it with a single
    /// SetObjectives call. Objectives missing from the definition are skipped, and unlisted stages
    /// return false without sending anything.
    /// </summary>
    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        var updates = new List<(short objective, QuestObjectiveState state, QuestObjectiveInstanceEvent quest)>();
        void Complete(short objective)
        {
            if (Story.DefinesObjective(objective) && !Story.ObjectiveState(objective).HasFlag(QuestObjectiveState.Completed))
                updates.Add((objective, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed));
        }
        // Adds a display update when the objective is hidden or already completed, so a completed
        // objective gets a fresh display update. One that is displayed and not completed is left
        // alone.
        void Display(short objective)
        {
            var state = Story.ObjectiveState(objective);
            if (!Story.DefinesObjective(objective))
                return;
            if (!state.HasFlag(QuestObjectiveState.Displayed)
                || state.HasFlag(QuestObjectiveState.Completed))
            {
                updates.Add((objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed));
            }
        }
        switch (stage)
        {
            case 1:
            case 100:
            case 200:
                Display(TalkToJackObjective);
                break;
            case 300:
                Complete(TalkToJackObjective);
                Display(CollectPumpkinsObjective);
                break;
            case 600:
                Complete(CollectPumpkinsObjective);
                Complete(ReturnToJackObjective);
                break;
            case 1000:
                Complete(TalkToJackObjective);
                Complete(CollectPumpkinsObjective);
                Complete(ReturnToJackObjective);
                break;
            default:
                return false;
        }
        Story.SetObjectives(updates);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Stage 1 forwards straight to stage 100 when the quest defines it. Every stage other than
        // 1000 ends here.
        if (stage == 1
            && Story.DefinesStage(100))
        {
            Story.SetStage(100);
            return;
        }
        if (stage != 1000)
            return;

        // Removal runs before completion so pumpkins are taken even if no delivery timer fired. If
        // the timer already took them, the flag makes this call do nothing.
        RemoveRequiredPumpkins();
        SetCompletionActorValues();
        LearnPumpkinGrenadeRecipe();
        Story.CompleteQuest();
    }

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        // Returns false unless the owning player activated the QuestGiver alias at stage 300 with
        // stage 400 set. Past this check it always returns true, even when nothing is delivered.
        if (kind != "activated" || actorEntityId != Story.OwningPlayer ||
            aliasId != Story.AliasNamed("QuestGiver") ||
            Story.CurrentStage != 300 || !Story.HasStage(InventoryReadyStage))
            return false;

        var count = RequiredPumpkinCount();
        var pumpkinForm = Story.BoundForm("PumpkinItem");
        // An unbound pumpkin form (0), or a missing owner, inventory or item, counts as zero.
        // Example: holding 7 against a requirement of 10 returns without delivering.
        var inventoryCount = pumpkinForm == 0
            ? 0u
            : Story.OwnerActor?.Inventory?.GetItem(pumpkinForm)?.Count ?? 0;
        if (inventoryCount < count)
            return true;
        if (deliveryPending)
            return true;

        deliveryPending = true;
        // Delivery waits 0.15 timer units. The callback clears the flag first and then checks the
        // state again, because the quest may have left stage 300 or ended in the meantime.
        Story.World.TimerService.CreateTimer(0.15, _ =>
        {
            deliveryPending = false;
            if (!Story.Active || Story.CurrentStage != 300
                || !Story.HasStage(InventoryReadyStage))
                return;
            RemoveRequiredPumpkins();
            Story.CompleteObjective(ReturnToJackObjective);
            // The delivery stage is found by its text. A result of 0 means no stage matched, and
            // no stage is set.
            var deliveryStage = Story.StageMentioning(
                "Delivered pumpkins");
            if (deliveryStage != 0)
                Story.SetStage(deliveryStage);
        });
        return true;
    }

    /// <summary>
    /// Uses the RequiredAmount of the first QuestPlayer alias script that completes the collect
    /// objective. It defaults to 10 when there is no such script and never goes below 1. Example: a
    /// RequiredAmount of 0 gives 1.
    /// </summary>
    private int RequiredPumpkinCount()
    {
        var collectionAlias = Story.Plan
            .AliasScriptsFor(Story.AliasNamed("QuestPlayer"))
            .FirstOrDefault(script =>
                script.ObjectiveToComplete == CollectPumpkinsObjective);
        return Math.Max(1, collectionAlias?.RequiredAmount ?? 10);
    }

    private void RemoveRequiredPumpkins()
    {
        if (pumpkinsRemoved || Story.OwnerActor is null)
            return;
        var pumpkinForm = Story.BoundForm("PumpkinItem");
        var inventoryCount = pumpkinForm == 0
            ? 0u
            : Story.OwnerActor.Inventory.GetItem(pumpkinForm)?.Count ?? 0;
        if (inventoryCount == 0)
            return;
        // Removes the smaller of the held count and the required count. Example: with 12 held and
        // 10 required it removes 10; with 6 held it removes all 6.
        Story.World.Inventories.RemoveSome(
            Story.OwnerActor.EntityId,
            pumpkinForm,
            Math.Min(inventoryCount, (uint)RequiredPumpkinCount()),
            true);
        pumpkinsRemoved = true;
    }

    private void SetCompletionActorValues()
    {
        if (Story.OwnerActor is null)
            return;
        // Each named actor value is set to 1, and names whose form is unbound (0) are skipped.
        foreach (var name in new[] { "LC129_Pumpkin_Completed", "DailyQuestDoneAV" })
        {
            var formId = Story.BoundForm(name);
            if (formId != 0)
                Story.OwnerActor.SetActorValue(formId, 1);
        }
    }

    private void LearnPumpkinGrenadeRecipe()
    {
        var actor = Story.OwnerActor;
        uint recipe = Story.BoundForm("PumpkinGrenadeRecipe");
        // Needs a session and a bound recipe. An already-known COBJ index returns early, so the
        // sync message, the first-time actor value and the log entry happen only when the recipe
        // is newly added.
        if (actor?.Session is null || recipe == 0)
            return;
        var recipeIndex = Story.World.DataService.GetCOBJIndex(recipe);
        if (actor.known_COBJ_Recipes.Contains(recipeIndex))
            return;
        actor.known_COBJ_Recipes.Add(recipeIndex);
        Story.World.QueueService.Queue(
            actor.Session,
            MessageTransformer.New<SyncLearnedRecipesMsg>(message =>
            {
                message.LearnedRecipeID = recipe;
                message.ShowNotification = true;
            }));
        var daily = Story.BoundForm("LC129_DailyCompletedFirstTime");
        if (daily != 0)
            actor.SetActorValue(daily, 1);
        Logging.Write(LogLevel.Story,
            $"LC129_TrickOrTreat: player 0x{actor.EntityId:X8} learned pumpkin grenade recipe 0x{recipe:X8}.");
    }
}
