using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Story Teller implementation of SFZ14_Bomb.
///
/// Talking to Boomer at stage 75 starts the bomb search. Stage 100 starts the
/// recovery objective, spawns each bomb alias at its marker alias and
/// refreshes the player's objective targets. Picking up a bomb alias counts
/// towards the recovery progress.
///
/// After all bombs are recovered, the script grants the blast mine recipe and
/// the quest's one-time reward set.
/// </summary>
public sealed class SFZ14_Bomb : StoryTellerQuestBase
{
    private sealed record BombPlacement(int Order, uint BombAlias, uint MarkerAlias);

    private const short FindBoomerObjective = 50;
    private const short InvestigateMotelObjective = 60;
    private const short TalkToBoomerObjective = 75;
    private const short RecoverBombsObjective = 100;

    private readonly List<BombPlacement> bombPlacements = [];
    /// <summary>
    /// The set makes each bomb alias count once toward progress.
    /// </summary>
    private readonly HashSet<uint> collectedBombAliases = [];
    // Entity IDs of the world items SpawnAliasWorldItemAt created. Tracked
    // explicitly so shutdown can delete them without guessing at catalogue
    // forms.
    private readonly HashSet<uint> spawnedBombs = [];
    private bool boomerActivationPending;
    private bool rewardsGranted;

    /// <summary>
    /// This script hands out its own completion rewards through GrantCompletionRewards.
    /// </summary>
    internal override bool GrantsOwnRewards => true;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.SFZ14_Bomb;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // Placements must be read before the marker loop below, because that loop fills the
        // markers from them.
        ReadBombPlacements();
        FillPlayerAlias();
        Fill("HoldingContainer");
        Fill("Boomer");
        Fill("BoomerTrigger");
        Fill("BombLocations");

        // Fill the marker alias of every bomb placement so the bombs can be
        // spawned at those markers later.
        foreach (BombPlacement placement in bombPlacements)
        {
            Story.TryFillAliasFromPlan(placement.MarkerAlias);
        }

        // The total is shown as soon as the quest starts, before any bomb has been spawned.
        SetTextVariable("BombTotal", bombPlacements.Count);
        SetTextVariable("BombCount", 0);
        Story.RefreshHud();
        // Once Boomer is aliased, wire his extra quest dialogue for the full
        // quest.
        WireBoomerDialogueHolder();
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        var updates = new List<(short Objective, QuestObjectiveState State, QuestObjectiveInstanceEvent Event)>();

        void Complete(short objective)
        {
            // Objectives the quest does not define, or that are already completed, are skipped.
            // This makes repeated stage calls harmless.
            if (Story.DefinesObjective(objective)
                && !Story.ObjectiveState(objective).HasFlag(QuestObjectiveState.Completed))
            {
                // A completed objective is also marked Displayed, so it shows in its completed
                // form.
                updates.Add((objective, QuestObjectiveState.Displayed | QuestObjectiveState.Completed,
                    QuestObjectiveInstanceEvent.CompleteAndDisplayAltVersion));
            }
        }

        void Display(short objective)
        {
            var state = Story.ObjectiveState(objective);
            if (Story.DefinesObjective(objective)
                && !state.HasFlag(QuestObjectiveState.Displayed))
            {
                updates.Add((objective, QuestObjectiveState.Displayed,
                    QuestObjectiveInstanceEvent.Display));
            }
        }

        switch (stage)
        {
            case (ushort)FindBoomerObjective:
                Display(FindBoomerObjective);
                break;
            case (ushort)InvestigateMotelObjective:
                Display(InvestigateMotelObjective);
                break;
            // Stage 75 completes both earlier objectives and displays Talk to
            // Boomer.
            case (ushort)TalkToBoomerObjective:
                Complete(FindBoomerObjective);
                Complete(InvestigateMotelObjective);
                Display(TalkToBoomerObjective);
                break;
            // Stage 100 completes Talk to Boomer and starts the bomb recovery.
            case (ushort)RecoverBombsObjective:
                Complete(TalkToBoomerObjective);
                Display(RecoverBombsObjective);
                break;
            // Bomb return stages keep the recovery objective displayed.
            case 210:
            case 220:
            case 230:
            case 240:
            case 250:
                Display(RecoverBombsObjective);
                break;
            case 300:
            // Stage 1000 also completes recovery, so reaching it directly still closes the
            // objective.
            case 1000:
                Complete(RecoverBombsObjective);
                break;
            // Stage 10 only picks the starting stage; no objective changes.
            case 10:
                break;
            default:
                // Unhandled stages return false and send no objective update. Stage 10 returns
                // true with an empty update list.
                return false;
        }

        Story.SetObjectives(updates);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 10:
                // A recorded completion value starts at Find Boomer,
                // otherwise the quest starts at Investigate the Motel.
                Story.SetStage(
                    ActorValue(Story.BoundForm("SFZ14_Bomb_QuestCompletedValue")) > 0f
                        ? (ushort)FindBoomerObjective
                        : (ushort)InvestigateMotelObjective,
                    true);
                break;
            case (ushort)TalkToBoomerObjective:
                // This is called again here because wiring does nothing while Boomer's alias has
                // no entity yet.
                WireBoomerDialogueHolder();
                break;
            case (ushort)RecoverBombsObjective:
                // Spawn the bomb copies at their markers and point the
                // recovery objective at them.
                PlaceBombs();
                Story.RefreshObjectiveTargets(RecoverBombsObjective);
                break;
            // Stage 300 is reached once every bomb is recovered and moves on
            // to the completion stage.
            case 300:
                Story.SetStage(1000, true);
                break;
            case 1000:
                SetCompletionActorValues();
                LearnBlastMineRecipe();
                GrantCompletionRewards();
                Story.CompleteQuest();
                break;
        }
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Activating Boomer while Talk to Boomer is current starts the bomb
        // recovery.
        if (string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase)
            && actorEntityId == Story.OwningPlayer
            && aliasId == Story.AliasNamed("Boomer")
            && Story.CurrentStage == TalkToBoomerObjective)
        {
            // Repeated activations within the 0.15 s window are absorbed by this flag, so only one
            // timer is queued. The timer checks Active and the stage again because the quest may
            // have ended or moved on while it was waiting.
            if (!boomerActivationPending)
            {
                boomerActivationPending = true;
                // Allow this caller's activation handler to resume dialogue
                // before the stage changes the very ref alias being pressed.
                Story.World.TimerService.CreateTimer(0.15f, _ =>
                {
                    boomerActivationPending = false;
                    if (Story.Active && Story.CurrentStage == TalkToBoomerObjective)
                    {
                        Story.SetStage((ushort)RecoverBombsObjective, runFragment: true);
                    }
                }, false);
            }

            return true;
        }

        // Picking up one of the bomb aliases counts towards the recovery.
        if (string.Equals(kind, "pickedup", StringComparison.OrdinalIgnoreCase)
            && actorEntityId == Story.OwningPlayer
            && bombPlacements.Any(placement => placement.BombAlias == aliasId))
        {
            // A repeated pickup of an already counted alias is still consumed (returns true), but
            // it does not raise the count, retire the marker again or set stage 300 a second time.
            if (!collectedBombAliases.Add(aliasId))
            {
                return true;
            }

            // Retire the objective marker of the bomb that was picked up.
            Story.RetireObjectiveTargetAlias(RecoverBombsObjective, aliasId);

            // A bomb alias script may name a return stage (210-250); mark it
            // as reached.
            var returnStage = Story.Plan.AliasScriptsFor(aliasId)
                .Where(script => script.StageToSet is >= 210 and <= 250)
                .Select(script => script.StageToSet)
                .FirstOrDefault();
            // When no script sets a stage in 210-250, the lookup yields 0, which lies outside that
            // range and means "no return stage".
            if (returnStage != 0)
            {
                Story.MarkVirtualStage(returnStage);
            }

            UpdateBombProgress();
            Logging.Write(LogLevel.Quest,
                "SFZ14_Bomb: player 0x{0:X8} recovered bomb alias 0x{1:X}; progress {2}/{3}.",
                Story.OwningPlayer, aliasId, collectedBombAliases.Count, bombPlacements.Count);

            if (bombPlacements.Count > 0 && collectedBombAliases.Count >= bombPlacements.Count)
            {
                // Every bomb is recovered: complete the recovery objective
                // and move on to stage 300.
                Story.CompleteObjective(RecoverBombsObjective);
                Story.SetStage(300, true);
            }
            return true;
        }

        return false;
    }

    internal override void OnStoryFinishing(bool failed)
    {
        // Delete the spawned bombs that were never picked up. Collected
        // aliases are left alone.
        foreach (var entityId in spawnedBombs)
        {
            // An entity that a collected alias still resolves to is the picked-up bomb, so it is
            // kept. Entities already marked Deleted are skipped.
            if (!collectedBombAliases.Any(alias => Story.GetAliasEntityId(alias) == entityId)
                && Story.ResolveEntity(entityId) is { Deleted: false })
            {
                Story.World.ObjectManager.RemoveObject(entityId, 0, Story.ResolveEntity(entityId)!.ReferenceFormID);
            }
        }

        // Remove the bombs from the holding container.
        uint holdingAlias = Story.AliasNamed("HoldingContainer");
        // uint.MaxValue marks an alias name that is not found. It maps to 0 here, so no removal
        // happens.
        uint container = holdingAlias == uint.MaxValue ? 0 : Story.GetAliasEntityId(holdingAlias);
        uint bomb = bombPlacements
            .Select(value => Story.Plan.RefAliasDef(value.BombAlias)?.CreateObject ?? 0)
            .FirstOrDefault(value => value != 0);
        if (container != 0 && bomb != 0)
        {
            // The form removed is the created object of the first bomb alias that has one. Up to
            // one item per placement is removed.
            Story.World.Inventories.RemoveSome(container, bomb,
                (uint)bombPlacements.Count);
        }
    }

    /// <summary>
    /// Reads the exact file mapping: each BombsToUse array entry pairs the
    /// visible RefAlias with the marker RefAlias used for the bomb world item.
    /// </summary>
    private void ReadBombPlacements()
    {
        bombPlacements.Clear();
        var scripts = Story.Definition.Virtualmachineadapter?.Scripts
            ?.FirstOrDefault(script => string.Equals(
                script.Scriptname, "SFZ14_Bomb_QuestScript", StringComparison.OrdinalIgnoreCase));
        var bombsToUse = scripts?.Properties?.FirstOrDefault(property => string.Equals(
            property.Propertyname, "BombsToUse", StringComparison.OrdinalIgnoreCase))
            ?.Data?.ScriptArray ?? [];

        foreach (var row in bombsToUse)
        {
            var aliases = row.Properties
                .Where(property => property.Propertytype == ESM.SubSignatures.VMADType.Object
                                   // -1 is the "None" sentinel; alias 0 is a
                                   // real quest alias.
                                   && property.Data?.ObjectData?.Alias >= 0)
                .Select(property => (uint)property.Data!.ObjectData!.Alias)
                .Distinct()
                .ToList();

            // The bomb is the alias that creates an object; the marker is the
            // other alias of the entry.
            uint bomb = aliases.FirstOrDefault(alias => Story.Plan.RefAliasDef(alias)?.CreateObject > 0);
            // The marker is the first alias of the row that is not the bomb.
            uint marker = aliases.FirstOrDefault(alias => alias != bomb);
            int order = row.Properties.FirstOrDefault(property => property.Propertytype == ESM.SubSignatures.VMADType.Int)
                ?.Data?.Int32Data ?? bombPlacements.Count + 1;
            // Rows missing either alias are dropped and never spawned.
            if (bomb != 0 && marker != 0)
            {
                bombPlacements.Add(new BombPlacement(order, bomb, marker));
            }
        }

        // Placements are ordered by their Order value, not by row position.
        bombPlacements.Sort((left, right) => left.Order.CompareTo(right.Order));
    }

    /// <summary>
    /// Spawns each bomb alias's world item at its marker alias and remembers
    /// the created entities for cleanup.
    /// </summary>
    private void PlaceBombs()
    {
        foreach (BombPlacement placement in bombPlacements)
        {
            // A return of 0 means nothing was spawned, so nothing is tracked for cleanup.
            uint spawned = Story.SpawnAliasWorldItemAt(placement.BombAlias, placement.MarkerAlias);
            if (spawned != 0)
            {
                spawnedBombs.Add(spawned);
            }
        }
    }

    private void FillPlayerAlias()
    {
        uint alias = Story.AliasNamed("SFZ14Player");
        if (alias != uint.MaxValue && Story.OwnerActor is not null)
        {
            Story.FillAlias(alias, Story.OwnerActor.EntityId);
        }
    }

    private void Fill(string name)
    {
        uint alias = Story.AliasNamed(name);
        if (alias != uint.MaxValue)
        {
            Story.TryFillAliasFromPlan(alias);
        }
    }

    /// <summary>
    /// Wires Boomer's additional quest dialogue once his alias is filled,
    /// rather than waiting for the next authored dialogue line.
    /// </summary>
    private void WireBoomerDialogueHolder()
    {
        uint boomerAlias = Story.AliasNamed("Boomer");
        uint boomerReference = boomerAlias == uint.MaxValue ? 0 : Story.GetAliasEntityId(boomerAlias);
        if (boomerReference != 0
            && Story.World.ActorManager.GetActor(boomerReference) is Actor boomer
            && Story.World.ESM?.GetRawFormIdByEditorId(
                "SFZ14_Bomb_BoomerDialogue", "QUST") is { } dialogueQuest and > 0)
        {
            Story.World.DialogueManager.WireAdditionalQuestDialogue(boomer, dialogueQuest);
        }
    }

    private void UpdateBombProgress()
    {
        SetTextVariable("BombCount", collectedBombAliases.Count);
        SetTextVariable("BombTotal", bombPlacements.Count);
        Story.EmitObjectiveProgress(RecoverBombsObjective, collectedBombAliases.Count,
            Math.Max(1, bombPlacements.Count));
        Story.RefreshHud();
    }

    private void SetTextVariable(string name, float value)
    {
        // A text variable's index is its position in QTVR_Variables. Names not listed there are
        // ignored.
        int index = Story.Definition.QTVR_Variables.FindIndex(variable =>
            string.Equals(variable, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            Story.SetTextVariable((uint)index, value);
        }
    }

    /// <summary>
    /// Completion writes the quest's own completed value and the
    /// DailyQuestDoneAV actor value on the owning player.
    /// </summary>
    private void SetCompletionActorValues()
    {
        foreach (string binding in new[] { "SFZ14_Bomb_QuestCompletedValue", "DailyQuestDoneAV" })
        {
            // A binding that resolves to 0, or a missing owner, leaves that actor value untouched.
            uint value = Story.BoundForm(binding); if (value != 0 && Story.OwnerActor is not null)
            {
                Story.OwnerActor.SetActorValue(value, 1.0f);
            }
        }
    }

    /// <summary>
    /// Grants the co_Tinkers_SFZ14_MineBlast recipe through the new-recipe
    /// sync path.
    /// </summary>
    private void LearnBlastMineRecipe()
    {
        Actor? owner = Story.OwnerActor;
        uint recipe = Story.BoundForm("co_Tinkers_SFZ14_MineBlast");
        // Without a session or a bound recipe form, nothing is learned.
        if (owner?.Session is null || recipe == 0)
        {
            return;
        }

        uint recipeIndex = Story.World.DataService.GetCOBJIndex(recipe);
        // A recipe the owner already knows is neither added again nor re-announced with a
        // notification.
        if (owner.known_COBJ_Recipes.Contains(recipeIndex))
        {
            return;
        }

        owner.known_COBJ_Recipes.Add(recipeIndex);
        Story.World.QueueService.Queue(owner.Session,
            MessageTransformer.New<SyncLearnedRecipesMsg>(message =>
            {
                message.LearnedRecipeID = recipe;
                message.ShowNotification = true;
            }));
    }

    /// <summary>
    /// Grants the rewards of stage 1000's first rewarding log entry: a
    /// leveled item list, rewarded items, XP and currency. Rewards are
    /// granted only once.
    /// </summary>
    private void GrantCompletionRewards()
    {
        // Nothing is granted without a session, and the flag stays clear in that case.
        if (rewardsGranted || Story.OwnerActor?.Session is not { } session)
        {
            return;
        }

        var reward = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == 1000)
            ?.LogEntries.FirstOrDefault(entry =>
                (entry.RewardForm is > 0) || entry.RewardedItems.Count > 0
                || (entry.XpAmountGlobal ?? 0) > 0 || (entry.XpAmount ?? 0) > 0
                || (entry.RewardCurrency ?? 0) != 0);
        if (reward is null)
        {
            return;
        }
        // The flag is set only once a rewarding log entry is found. A call that finds none can
        // still grant on a later call.
        rewardsGranted = true;

        // Leveled reward list, resolved at the player's normalized level.
        if (reward.RewardForm is > 0 and var rewardList
            && Story.World.DataService.Get<ESM.Signatures.LVLI>(rewardList) is { } leveledReward)
        {
            // A missing player session falls back to level 1 before normalizing.
            int level = Actor.NormalizePlayerLevel(Story.OwnerActor.Session.PlayerSession?.Level ?? 1);
            Story.World.Inventories.ProcessLeveledItemList(leveledReward, Story.OwnerActor.EntityId, level);
        }


        foreach (var item in reward.RewardedItems.Where(value => value.Item != 0 && value.Count != 0))
        {
            // The count is capped at int.MaxValue before the cast, so a larger count cannot wrap
            // to a negative amount.
            Story.World.Inventories.AddRewardedItem(Story.OwnerActor, item.Item, (int)Math.Min(item.Count, int.MaxValue));
        }

        uint xp = ResolveAmount(reward.XpAmountGlobal, reward.XpAmount, 30000);
        if (xp > 0)
        {
            Story.World.Progression.ApplyXP(session, (int)xp, XPSource.Quest);
        }

        var currencyUpdates = new List<Data.Snapshots.Models.CurrencyItem>();
        if (reward.RewardCurrency is > 0 and var currency)
        {
            // ushort.MaxValue >> 2 is 16383, the upper bound for a currency amount. Currency has
            // no literal amount, so a missing or zero global grants nothing.
            uint amount = ResolveAmount(reward.CurrencyAmountGlobal, null, ushort.MaxValue >> 2);
            if (amount > 0)
            {
                // Currency 15 is caps, the actor's dedicated currency rather
                // than a generic currency-inventory entry.
                if (currency == 15)
                {
                    // A zero-amount caps entry is added when the currency list lacks one, before
                    // ModifyCaps changes the amount.
                    if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId, true)
                        .ContainsKey(currency))
                    {
                        Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currency, 0);
                    }
                    Story.OwnerActor.Inventory.ModifyCaps(session, (int)amount);
                }
                else
                {
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currency, amount);
                }

                currencyUpdates.Add(new Data.Snapshots.Models.CurrencyItem
                {
                    currencyID = currency,
                    currencyAmount = amount,
                });
            }
        }

        // Notify the client of the granted currency and XP.
        Story.SendRewardItems([], currencyUpdates, xp);
    }

    private uint ResolveAmount(uint? global, float? literal, int maximum)
    {
        float value = literal ?? 0;
        if (global is > 0)
        {
            // A global that resolves overrides the literal. A global that does not resolve leaves
            // the literal in place.
            value = Story.World.DataService.Get<ESM.Signatures.GLOB>(global.Value)?.Fltv ?? value;
        }

        // Example: an XP literal of 250.5 rounds to 250, because MathF.Round rounds midpoints to
        // even. A value of 40000 clamps to 30000, and negative values clamp to 0.
        return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
    }

    /// <summary>
    /// A missing owner or an unrecognized value type reads as 0, which sends stage 10 to
    /// Investigate the Motel.
    /// </summary>
    private float ActorValue(uint formId) => Story.OwnerActor?.GetActorValue(formId) is { } value
        ? value switch
        {
            Data.Snapshots.Components.BaseComponentTypes.FloatActorValue floatValue => floatValue.Value,
            Data.Snapshots.Components.BaseComponentTypes.ShortActorValue shortValue => shortValue.Value,
            Data.Snapshots.Components.BaseComponentTypes.BoolActorValue boolValue => boolValue.Value ? 1 : 0,
            _ => 0,
        } : 0;
}
