/*
 * Drives a quest whose progress comes from activating several scripted objects. At start it fills
 * the player alias and each search-point alias from the plan. Each activation by the owning player
 * then sets that object's stage. Once every search point's stage is set, the sole objective is
 * completed and the quest moves to its completion stage or ends. Entering the completion stage
 * pays XP and currency once per instance. Search points, the objective and the completion stage
 * are re-derived from the quest definition on each call.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Miscellaneous objective at the Sunday Brothers' cabin: activate every authored search point to complete it.</summary>
public sealed class LC146_SundayBrothersCabinMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Latches after the first payout so later entries into the completion stage on this instance
    /// pay nothing; it stays false when GrantCompletionRewards returns early, so a later call can
    /// still pay.
    /// </summary>
    private bool rewardsGranted;

    /// <summary>This quest has no vanilla completion reward, so the completion stage may grant its one-shot save reward.</summary>
    internal override bool GrantsOwnRewards => true;

    /// <summary>Binds the authored quest data.</summary>
    /// <param name="eventData">Scripting event data for this quest container.</param>
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.LC146_SundayBrothersCabinMisc;
        base.Init(eventData);
    }

    /// <inheritdoc/>
    internal override void OnStoryStarted()
    {
        // AliasNamed yields uint.MaxValue when the quest has no such alias, and an alias that
        // already holds an entity is left as is.
        var player = Story.AliasNamed("currentPlayer");
        if (player != uint.MaxValue && Story.GetAliasEntityId(player) == 0 && Story.OwnerActor != null)
            Story.FillAlias(player, Story.OwnerActor.EntityId);

        // A search point whose alias cannot be filled is only logged; its stage is still required
        // by the All check in HandleStoryAliasEvent.
        foreach (var searchPoint in SearchPoints())
        {
            if (!Story.TryFillAliasFromPlan(searchPoint.aliasId))
            {
                Logging.Write(LogLevel.Warning,
                    "LC146_SundayBrothersCabinMisc: could not resolve search alias 0x{0:X} for player 0x{1:X8}.", [searchPoint.aliasId, Story.OwningPlayer]);
            }
        }

        Logging.Write(LogLevel.Warning,
            "LC146_SundayBrothersCabinMisc: resolved {0} authored search point(s) for player 0x{1:X8}.",
            [SearchPoints().Count, Story.OwningPlayer]);
    }

    /// <inheritdoc/>
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Returning false leaves the event unhandled here; only "activated" events from the owning
        // player, in any letter case, go further.
        if (actorEntityId != Story.OwningPlayer || !string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase))
            return false;

        // With no match FirstOrDefault yields the tuple (0, 0), and since SearchPoints never keeps
        // a stage of 0 that pair can only mean no match.
        var searchPoint = SearchPoints().FirstOrDefault(value => value.aliasId == aliasId);
        if (searchPoint.aliasId == 0 && searchPoint.stage == 0)
            return false;

        // Setting the stage only once keeps a repeat activation of the same object from firing it
        // again, while the completion check below still runs.
        if (!Story.HasStage(searchPoint.stage))
            Story.SetStage(searchPoint.stage);

        var searchPoints = SearchPoints();
        var op = Story.OwningPlayer;
        // Counted after the stage above is set, so it includes this activation: with stages 10, 20
        // and 30 and only 10 set before, activating the 20 object logs progress 2/3.
        var discovered = searchPoints.Count(value => Story.HasStage(value.stage));
        // All is true on an empty list, so the Count test keeps a definition with no search points
        // from counting as done.
        if (searchPoints.Count > 0 && searchPoints.All(value => Story.HasStage(value.stage)))
        {
            var completedObjective = Objective();
            if (completedObjective >= 0)
                Story.CompleteObjective(completedObjective);

            // A completion stage of 0 means the definition has no WriteToLog stage, and the quest
            // is completed directly instead; nothing changes once the quest is inactive.
            var completionStage = CompletionStage();
            if (completionStage != 0 && Story.Active)
                Story.SetStage(completionStage);
            else if (Story.Active)
                Story.CompleteQuest();
        }
        else
        {
            // Before every point is found the objective's targets are refreshed, but only when the
            // quest has exactly one objective.
            var objective = Objective();
            if (objective >= 0)
                Story.RefreshObjectiveTargets(objective);
        }

        Logging.Write(LogLevel.Warning,
            "LC146_SundayBrothersCabinMisc: player 0x{0:X8} activated alias 0x{1:X} (stage {2}); progress {3}/{4}.",
            [op, aliasId, searchPoint.stage, discovered, searchPoints.Count]);
        return true;
    }

    /// <inheritdoc/>
    internal override void OnStoryStage(ushort stage)
    {
        // Only the first stage with a WriteToLog log entry pays out.
        if (stage == CompletionStage())
            GrantCompletionRewards();
    }

    /// <summary>Resolves the authored searchable object aliases and the individual stages to which each activation script leads.</summary>
    private List<(uint aliasId, ushort stage)> SearchPoints()
    {
        // Takes objective target aliases, drops negative ones and keeps each once. Each alias is
        // paired with its first script whose name contains "OnActivate" in any case and that sets
        // a non-zero stage. Aliases without such a script are dropped, and the result is sorted by
        // stage.
        return [.. Story.Definition.Objectives
            .SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0)
            .Select(target => (uint)target.Alias)
            .Distinct()
            .Select(alias => (
                alias,
                script: Story.Plan.AliasScriptsFor(alias).FirstOrDefault(script =>
                    script.StageToSet != 0 && script.Name?.Contains("OnActivate", StringComparison.OrdinalIgnoreCase) == true)))
            .Where(value => value.script != null)
            .Select(value => (value.alias, stage: value.script!.StageToSet))
            .OrderBy(value => value.stage)];
    }

    /// <summary>
    /// Gives the sole objective's index, or -1 when there are zero or several objectives, which
    /// callers read as no objective to touch.
    /// </summary>
    private short Objective() => Story.Definition.Objectives.Count == 1 ? (short)Story.Definition.Objectives[0].Index : (short)-1;

    /// <summary>
    /// Gives 0 when no stage has a WriteToLog entry, the default for ushort.
    /// </summary>
    private ushort CompletionStage() => Story.Definition.Stages.Where(stage => stage.LogEntries.Any(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.WriteToLog))).Select(stage => stage.StageIndex).FirstOrDefault();

    private void GrantCompletionRewards()
    {
        // Both guards return before the flag is set, so with no owner session or no matching log
        // entry nothing is paid yet.
        if (rewardsGranted || Story.OwnerActor?.Session is not { } session) return;
        var completionStage = CompletionStage();
        if (Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == completionStage) is not { } stageData ||
            stageData.LogEntries.FirstOrDefault(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.WriteToLog)) is not { } entryData) return;

        rewardsGranted = true;
        // XP is capped at 30000 and currency at 16383; currency has no literal amount, so without
        // a global it resolves to 0 and is skipped.
        var xp = ResolveAmount(entryData.XpAmountGlobal, entryData.XpAmount, 30000);
        var currency = ResolveAmount(entryData.CurrencyAmountGlobal, null, 16383);
        var rewardCurrency = entryData.RewardCurrency ?? 0;
        var currencies = new List<CurrencyItem>();
        if (xp > 0) Story.World.Progression.ApplyXP(Story.OwnerActor.Session, (int)xp, XPSource.Quest);
        if (rewardCurrency != 0 && currency > 0)
        {
            // Currency 0xF gets a zero entry if the owner has none and is then applied through
            // ModifyCaps; other ids are credited through AddCurrency.
            if (rewardCurrency == 0xF)
            {
                if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId, true).ContainsKey(rewardCurrency))
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, rewardCurrency, 0);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)currency);
            }
            else
                Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, rewardCurrency, currency);

            currencies.Add(new CurrencyItem { currencyID = rewardCurrency, currencyAmount = currency });
        }

        // The reward notice goes out even when both amounts are 0, then with an empty currency
        // list.
        Story.SendRewardItems([], currencies, xp);
        Logging.Write(LogLevel.Warning,
            "LC146_SundayBrothersCabinMisc: completed for player 0x{0:X8}; awarded {1} XP and {2} of currency 0x{3:X8}.",
            [Story.OwningPlayer, xp, currency, rewardCurrency]);
    }

    private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
    {
        // A non-zero global form overrides the literal when its GLOB record is found; otherwise
        // the literal, or 0, stands.
        var amount = literal ?? 0f;
        if (globalForm is { } form and not 0)
            amount = Story.World.DataService.Get<GLOB>(form)?.Fltv ?? amount;
        // MathF.Round rounds halves to even, so 12.5 gives 12 and 12.6 gives 13; then 40000 for XP
        // clamps to 30000 and a negative value to 0.
        return (uint)Math.Clamp(MathF.Round(amount), 0, wireMaximum);
    }
}
