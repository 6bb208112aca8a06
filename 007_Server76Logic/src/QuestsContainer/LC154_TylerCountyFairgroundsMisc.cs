/*
 * Drives a quest finished by activating one scripted object. At start it fills a script-sourced
 * alias with the owning player and fills the activation alias from the plan. When the owning
 * player activates that object inside the window set by its script's prerequisite and turn-off
 * stages, the objective targeting it is completed. The script's stage is then set, or the quest
 * ends. Entering the completion stage pays XP and currency once per instance, and the activation
 * rule and completion stage are re-read from the definition on each call.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Miscellaneous objective at Tyler County Fairgrounds: find Jangles by activating the authored object.</summary>
public sealed class LC154_TylerCountyFairgroundsMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Set only when a payout actually happens, so later entries into the completion stage on this
    /// instance grant nothing.
    /// </summary>
    private bool rewardsGranted;

    /// <summary>This quest has no vanilla completion reward, so the completion stage may grant its one-shot save reward.</summary>
    internal override bool GrantsOwnRewards => true;

    /// <summary>Binds the authored quest data.</summary>
    /// <param name="eventData">Scripting event data for this quest container.</param>
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.LC154_TylerCountyFairgroundsMisc;
        base.Init(eventData);
    }

    /// <inheritdoc/>
    internal override void OnStoryStarted()
    {
        // Picks the first reference alias whose FromEvent is "SCPT" and FromEventData is "R3",
        // compared without case; uint.MaxValue marks that none exists.
        var scriptAlias = Story.Definition.RefAliases
            .Where(alias => string.Equals(alias.FromEvent, "SCPT", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(alias.FromEventData, "R3", StringComparison.OrdinalIgnoreCase))
            .Select(alias => alias.Id)
            .FirstOrDefault(uint.MaxValue);
        // Only an empty alias is filled, and only when an owner actor exists to fill it with.
        if (scriptAlias != uint.MaxValue && Story.GetAliasEntityId(scriptAlias) == 0 && Story.OwnerActor != null)
            Story.FillAlias(scriptAlias, Story.OwnerActor.EntityId);

        var activation = ActivationRule();
        // An all-zero rule is the default tuple from ActivationRule, meaning no target alias has a
        // qualifying OnActivate script; it short-circuits before TryFillAliasFromPlan is tried.
        if (activation.alias == 0 && activation.stage == 0 && activation.preReq == 0 && activation.turnOff == 0 ||
            !Story.TryFillAliasFromPlan(activation.alias))
        {
            Logging.Write(LogLevel.Warning,
                "LC154_TylerCountyFairgroundsMisc: could not resolve the authored Jangles alias for player 0x{0:X8}.",
                [Story.OwningPlayer]);
            return;
        }

        Logging.Write(LogLevel.Warning,
            "LC154_TylerCountyFairgroundsMisc: Jangles alias 0x{0:X} resolved to object 0x{1:X8} for player 0x{2:X8}.",
            [activation.alias, Story.GetAliasEntityId(activation.alias), Story.OwningPlayer]);
    }

    /// <inheritdoc/>
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Events from anyone but the owning player, or of any kind but "activated", return false
        // and are left unhandled.
        if (actorEntityId != Story.OwningPlayer || !string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase))
            return false;

        var activation = ActivationRule();
        // Only the one alias named by the rule is handled; activations of any other alias return
        // false.
        if (activation.alias == 0 && activation.stage == 0 && activation.preReq == 0 && activation.turnOff == 0 || aliasId != activation.alias)
            return false;

        // Before the prerequisite stage the activation is consumed but changes nothing: with
        // preReq 20 and current stage 10, it is ignored unless stage 20 was already set.
        if (activation.preReq != 0 && Story.CurrentStage < activation.preReq && !Story.HasStage(activation.preReq))
            return true;
        // Once the turn-off stage is reached or set, activations are likewise swallowed, so the
        // object cannot advance the quest again.
        if (activation.turnOff != 0 && (Story.CurrentStage >= activation.turnOff || Story.HasStage(activation.turnOff)))
            return true;

        // -1 means no objective targets this alias, and then none is completed.
        var objective = ObjectiveTargeting(aliasId);
        if (objective >= 0)
            Story.CompleteObjective(objective);

        // The script's stage is set only while the quest is active; CompleteQuest runs only for an
        // active quest whose rule stage is 0.
        if (activation.stage != 0 && Story.Active)
            Story.SetStage(activation.stage);
        else if (Story.Active)
            Story.CompleteQuest();

        Logging.Write(LogLevel.Warning,
            "LC154_TylerCountyFairgroundsMisc: player 0x{0:X8} found Jangles through alias 0x{1:X}; completed objective {2} at stage {3}.",
            [Story.OwningPlayer, aliasId, objective, activation.stage]);
        return true;
    }

    /// <inheritdoc/>
    internal override void OnStoryStage(ushort stage)
    {
        // Rewards fire on the first stage with a WriteToLog entry, which need not be the stage the
        // activation sets.
        if (stage == CompletionStage())
            GrantCompletionRewards();
    }

    /// <summary>Extracts the authored search script's quest-stage condition and the stage it grants.</summary>
    private (uint alias, ushort stage, ushort preReq, ushort turnOff) ActivationRule() =>
        Story.Definition.Objectives.SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0)
            .Select(target => (uint)target.Alias)
            .Distinct()
            .Select(alias => (
                alias,
                script: Story.Plan.AliasScriptsFor(alias).FirstOrDefault(script =>
                    script.StageToSet != 0 && script.Name?.Contains("OnActivate", StringComparison.OrdinalIgnoreCase) == true)))
            .Where(value => value.script != null)
            .Select(value => (value.alias, value.script!.StageToSet, value.script.PreReqStage, value.script.TurnOffStage))
            .FirstOrDefault();

    /// <summary>
    /// Gives the index of the first objective that targets the alias; with none, ushort.MaxValue
    /// (65535) cast to short becomes -1, the caller's no-objective value.
    /// </summary>
    private short ObjectiveTargeting(uint aliasId) =>
        (short)Story.Definition.Objectives
            .Where(objective => objective.Targets.Any(target => target.Alias == aliasId))
            .Select(objective => objective.Index)
            .DefaultIfEmpty(ushort.MaxValue)
            .First();

    /// <summary>
    /// 0 when no stage carries a WriteToLog log entry.
    /// </summary>
    private ushort CompletionStage() => Story.Definition.Stages.Where(stage => stage.LogEntries.Any(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.WriteToLog))).Select(stage => stage.StageIndex).FirstOrDefault();

    private void GrantCompletionRewards()
    {
        // Both guards return before the flag is set, so a call without an owner session or without
        // the log entry leaves the payout for a later call.
        if (rewardsGranted || Story.OwnerActor?.Session is not { } session) return;
        var completionStage = CompletionStage();
        if (Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == completionStage) is not { } stageData ||
            stageData.LogEntries.FirstOrDefault(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.WriteToLog)) is not { } entryData) return;

        rewardsGranted = true;
        // Only XP may come from a literal; currency depends on its global alone, and the caps are
        // 30000 and 16383.
        var xp = ResolveAmount(entryData.XpAmountGlobal, entryData.XpAmount, 30000);
        var currency = ResolveAmount(entryData.CurrencyAmountGlobal, null, 16383);
        var rewardCurrency = entryData.RewardCurrency ?? 0;
        var currencies = new List<CurrencyItem>();
        if (xp > 0) Story.World.Progression.ApplyXP(Story.OwnerActor.Session, (int)xp, XPSource.Quest);
        if (rewardCurrency != 0 && currency > 0)
        {
            // For currency 0xF a zero entry is created if missing and the amount goes through
            // ModifyCaps; any other id is credited through AddCurrency.
            if (rewardCurrency == 0xF)
            {
                if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId, true).ContainsKey(rewardCurrency))
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, rewardCurrency, 0);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)currency);
            }
            else
                Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, rewardCurrency, currency);

            // Only a currency that was actually granted appears in the reward notice.
            currencies.Add(new CurrencyItem { currencyID = rewardCurrency, currencyAmount = currency });
        }

        // The notice carries no items, and xp is passed even when it is 0.
        Story.SendRewardItems([], currencies, xp);
        Logging.Write(LogLevel.Warning,
            "LC154_TylerCountyFairgroundsMisc: completed for player 0x{0:X8}; awarded {1} XP and {2} of currency 0x{3:X8}.",
            [Story.OwningPlayer, xp, currency, rewardCurrency]);
    }

    private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
    {
        // Starts from the literal, or 0 when there is none.
        var amount = literal ?? 0f;
        // A non-zero global form replaces it with the GLOB record's Fltv, and the literal stays
        // when the record is not found.
        if (globalForm is { } form and not 0)
            amount = Story.World.DataService.Get<GLOB>(form)?.Fltv ?? amount;
        // Rounded half to even, then clamped: 2.5 gives 2, -4 gives 0, and 20000.4 against a 16383
        // limit gives 16383, so the uint cast never sees a negative.
        return (uint)Math.Clamp(MathF.Round(amount), 0, wireMaximum);
    }
}
