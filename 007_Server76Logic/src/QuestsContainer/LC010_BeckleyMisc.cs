/*
 * Runs a quest that completes once the owning player has activated every alias whose name starts
 * with "Instrument", and pays its own completion rewards. The instrument rules are derived from
 * the quest definition on each use, pairing each Instrument alias with the stage its OnActivate
 * alias script sets. HandleStoryAliasEvent sets that stage on activation and, once all rule stages
 * are set, completes the single objective and then either sets the completion stage or completes
 * the quest. OnStoryStage watches for the completion stage and calls GrantCompletionRewards, which
 * resolves XP and currency from that stage's QuestComplete log entry and pays them once.
 */
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using DataSnap = Server76.Logic.Data.Snapshots.Models;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class LC010_BeckleyMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Guards GrantCompletionRewards so the payout happens at most once per instance.
    /// </summary>
    private bool rewardsGranted;

    internal override bool GrantsOwnRewards => true;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._989;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // uint.MaxValue is treated as no currentPlayer alias; the alias is filled with the owner
        // only when it exists, is still empty and an owner actor is present.
        uint playerAlias = Story.AliasNamed("currentPlayer");
        if (playerAlias != uint.MaxValue
            && Story.GetAliasEntityId(playerAlias) == 0
            && Story.OwnerActor != null)
        {
            Story.FillAlias(playerAlias, Story.OwnerActor.EntityId, 0u, 0u);
        }
    }

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        // Only activation or furniture use by the owning player counts; anything else is left
        // unhandled by returning false.
        if ((kind != "activated" && kind != "furniture") || actorEntityId != Story.OwningPlayer)
            return false;

        (uint Alias, ushort Stage) rule = InstrumentRules()
                                              .FirstOrDefault(value => value.Alias == aliasId);
        // FirstOrDefault yields the (0, 0) tuple when no rule matches this alias, which is read as
        // not an instrument.
        if (rule.Alias == 0 && rule.Stage == 0)
            return false;

        // The stage is set only once, so activating the same instrument again does not set it
        // again.
        if (!Story.HasStage(rule.Stage))
            Story.SetStage(rule.Stage, true);

        var rules = InstrumentRules();
        // The Count check is needed because All is true on an empty list, which would otherwise
        // complete the quest with no instruments.
        if (rules.Count > 0 && rules.All(value => Story.HasStage(value.Stage)))
        {
            short objective = Objective();
            if (objective >= 0)
                Story.CompleteObjective(objective);

            // When a completion stage exists it is set and OnStoryStage pays rewards on it; with
            // none, the quest is completed directly.
            ushort completionStage = CompletionStage();
            if (completionStage != 0)
                Story.SetStage(completionStage, true);
            else
                Story.CompleteQuest();
        }
        else
        {
            // While instruments remain, only the objective's targets are refreshed.
            short objective = Objective();
            if (objective >= 0)
                Story.RefreshObjectiveTargets(objective);
        }

        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == CompletionStage())
            GrantCompletionRewards();
    }

    /// <summary>
    /// Rebuilt from the definition on each call; Instrument aliases without an OnActivate script
    /// that sets a non-zero stage drop out. E.g. two Instrument aliases whose scripts set stages 10
    /// and 20 give [(alias1, 10), (alias2, 20)].
    /// </summary>
    private System.Collections.Generic.List<(uint Alias, ushort Stage)> InstrumentRules()
    {
        return Story.Definition.RefAliases
                    .Where(alias => alias.Name?.StartsWith("Instrument", StringComparison.OrdinalIgnoreCase) == true)
                    .Select(alias => (
                        Alias: alias.Id,
                        Script: Story.Plan.AliasScriptsFor(alias.Id)
                                   .FirstOrDefault(script => script.Name?.Contains(
                                       "OnActivate",
                                       StringComparison.OrdinalIgnoreCase) == true && script.StageToSet != 0)))
                    .Where(value => value.Script != null)
                    .Select(value => (value.Alias, Stage: value.Script.StageToSet))
                    .ToList();
    }

    /// <summary>
    /// An objective index is used only when the quest has exactly one objective; -1 means none.
    /// </summary>
    private short Objective()
        => Story.Definition.Objectives.Count == 1
               ? (short)Story.Definition.Objectives[0].Index
               : (short)-1;

    /// <summary>
    /// Index of the first stage with a QuestComplete log entry, or 0 when no stage has one.
    /// </summary>
    private ushort CompletionStage()
    {
        return Story.Definition.Stages
                    .Where(stage => stage.LogEntries.Any(entry =>
                        entry.StageFlags.HasFlag(QuestLogEntryFlags.QuestComplete)))
                    .Select(stage => stage.StageIndex)
                    .FirstOrDefault();
    }

    private void GrantCompletionRewards()
    {
        // Requires the owner's session, since XP and caps are applied through it.
        if (rewardsGranted || Story.OwnerActor?.Session == null)
            return;

        QuestStage stage = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == CompletionStage());
        QuestLogEntry entry = stage?.LogEntries.FirstOrDefault(entry =>
            entry.StageFlags.HasFlag(QuestLogEntryFlags.QuestComplete));
        if (entry == null)
            return;

        // The flag is set before any payout so a re-entry cannot pay twice.
        rewardsGranted = true;
        // XP is capped at ushort.MaxValue / 2 = 32767 and currency at 0x3fff = 16383; currency has
        // no literal fallback, only its global.
        uint xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, ushort.MaxValue / 2);
        uint currency = ResolveAmount(entry.CurrencyAmountGlobal, null, 0x3fff);
        uint currencyForm = entry.RewardCurrency ?? 0;
        var currencies = new System.Collections.Generic.List<DataSnap.CurrencyItem>();

        if (xp > 0)
            Story.World.Progression.ApplyXP(Story.OwnerActor.Session, (int)xp, XPSource.Quest);

        if (currencyForm != 0 && currency > 0)
        {
            // Caps get a currency entry first if missing and then ModifyCaps changes the amount;
            // other currencies are added with the amount in one call.
            if (currencyForm == FormIndexLists.MiscItems.Caps00000Fh)
            {
                if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId).ContainsKey(currencyForm))
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyForm);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)currency);
            }
            else
            {
                Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyForm, currency);
            }

            currencies.Add(new DataSnap.CurrencyItem { currencyID = currencyForm, currencyAmount = currency });
        }

        // The reward summary carries no items, only the currency list and XP.
        Story.SendRewardItems(new System.Collections.Generic.List<DataSnap.RewardItem>(), currencies, xp);
        Logging.Write(
            LogLevel.Information,
            $"LC010_BeckleyMisc: completed for player 0x{Story.OwningPlayer:X8}; awarded {xp} XP and {currency} of currency 0x{currencyForm:X8}.");
    }

    /// <summary>
    /// The literal (or 0) is the base value, replaced by the GLOB's Fltv when a non-zero global
    /// form resolves; the result is rounded and clamped to [0, wireMaximum]. E.g. literal 12.6 with
    /// no global gives 13, and a global of -5 gives 0.
    /// </summary>
    private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
    {
        float value = literal ?? 0;
        if (globalForm is { } form and not 0)
            value = Story.World.DataService.Get<GLOB>(form)?.Fltv ?? value;
        return (uint)Math.Clamp(MathF.Round(value), 0f, wireMaximum);
    }
}
