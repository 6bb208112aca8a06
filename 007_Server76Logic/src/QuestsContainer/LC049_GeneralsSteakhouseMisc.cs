/*
 * Completes a quest once the owning player has activated every search point. Each search point is
 * an objective target alias with an "OnActivate" script that sets a nonzero stage. Progress is
 * read back from which of those stages the story already has, so no separate counter is kept. On
 * start the player alias and each point alias are filled. Each matching activation sets its
 * point's stage; once all are set, the single objective completes and the completion stage is set,
 * or the quest completes. Entering the completion stage pays XP and currency once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

/// <summary>LC049_Generalssteakhouse_Misc: complete after every authored leg-of-meat point is searched.</summary>
public sealed class LC049_GeneralsSteakhouseMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Set before paying, so repeated entries into the completion stage pay once per instance.
    /// </summary>
    private bool rewardsGranted;

    internal override bool GrantsOwnRewards => true;

    public override void Init(StoryManagerEventData eventData)
    {
        // Set before base.Init so the index is in place when it runs.
        QuestIndex = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.LC049_GeneralsSteakhouseMisc_991;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // Fills currentPlayer with the owner only when the alias exists and is still empty.
        uint player = Story.AliasNamed("currentPlayer");
        if (player != uint.MaxValue && Story.GetAliasEntityId(player) == 0 && Story.OwnerActor != null)
            Story.FillAlias(player, Story.OwnerActor.EntityId);
        foreach (var point in SearchPoints())
        {
            // A failed fill is logged and the loop moves on, so the other points still resolve.
            if (!Story.TryFillAliasFromPlan(point.Alias))
                Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC049_GeneralsSteakhouseMisc)}: could not resolve search alias 0x{point.Alias:X} for player 0x{Story.OwningPlayer:X8}.");
        }
        Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC049_GeneralsSteakhouseMisc)}: resolved {SearchPoints().Count} authored search point(s) for player 0x{Story.OwningPlayer:X8}.");
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Only "activated" events from the owning player count; activations by anyone else return
        // false.
        if (actorEntityId != Story.OwningPlayer ||
            !string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase))
            return false;

        var point = SearchPoints().FirstOrDefault(value => value.Alias == aliasId);
        // A default (0, 0) tuple means not found. A real point always has a nonzero stage, so it
        // can never look like this.
        if (point.Alias == 0 && point.Stage == 0)
            return false;
        // The HasStage guard means activating the same point twice sets its stage only once.
        if (!Story.HasStage(point.Stage))
            Story.SetStage(point.Stage, true);

        var points = SearchPoints();
        uint player = Story.OwningPlayer;
        // Used only for the progress log line.
        int found = points.Count(value => Story.HasStage(value.Stage));
        // All is true on an empty list, so the count check keeps an empty point list from
        // completing the quest.
        if (points.Count > 0 && points.All(value => Story.HasStage(value.Stage)))
        {
            short objective = Objective();
            if (objective >= 0) Story.CompleteObjective(objective);
            ushort finalStage = CompletionStage();
            if (finalStage != 0 && Story.Active) Story.SetStage(finalStage, true);
            else if (Story.Active) Story.CompleteQuest();
        }
        else
        {
            short objective = Objective();
            // While points remain, the single objective's targets are refreshed instead of
            // completed.
            if (objective >= 0) Story.RefreshObjectiveTargets(objective);
        }
        Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC049_GeneralsSteakhouseMisc)}: player 0x{player:X8} activated alias 0x{aliasId:X} (stage {point.Stage}); progress {found}/{points.Count}.");
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == CompletionStage()) GrantCompletionRewards();
    }

    /// <summary>
    /// Returns distinct non-negative target aliases paired with the StageToSet of their first
    /// nonzero "OnActivate" script, sorted by stage. Aliases without such a script are dropped. For
    /// example, alias 3 with stage 20 and alias 1 with stage 10 give [(1, 10), (3, 20)].
    /// </summary>
    private List<(uint Alias, ushort Stage)> SearchPoints()
    {
        return Story.Definition.Objectives
            .SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0)
            .Select(target => (uint)target.Alias)
            .Distinct()
            .Select(alias => (Alias: alias, Script: Story.Plan.AliasScriptsFor(alias)
                .FirstOrDefault(script => script.StageToSet != 0 && (script.Name?.Contains("OnActivate", StringComparison.OrdinalIgnoreCase) ?? false))))
            .Where(value => value.Script != null)
            .Select(value => (value.Alias, value.Script!.StageToSet))
            .OrderBy(value => value.StageToSet)
            .ToList();
    }

    private short Objective()
    {
        // Only a quest with exactly one objective gets an index; otherwise -1 skips objective
        // updates.
        return Story.Definition.Objectives.Count == 1 ? (short)Story.Definition.Objectives[0].Index : (short)-1;
    }

    private ushort CompletionStage()
    {
        // Returns the first stage whose log entry is flagged CompleteQuest, or 0 if none is.
        return Story.Definition.Stages
            .Where(stage => stage.LogEntries.Any(entry => entry.StageFlags.HasFlag(Server76.Logic.ESM.Signatures.QuestLogEntryFlags.CompleteQuest)))
            .Select(stage => stage.StageIndex)
            .FirstOrDefault();
    }

    private void GrantCompletionRewards()
    {
        // Without a session it returns unflagged, so a later stage entry can still pay.
        if (rewardsGranted || Story.OwnerActor?.Session == null) return;
        var definition = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == CompletionStage());
        var completionEntry = definition?.LogEntries.FirstOrDefault(entry => entry.StageFlags.HasFlag(Server76.Logic.ESM.Signatures.QuestLogEntryFlags.CompleteQuest));
        if (completionEntry == null) return;
        rewardsGranted = true;
        // Caps are 30000 for XP and 16383 for currency; currency is read only from its global.
        uint xp = ResolveAmount(completionEntry.XpAmountGlobal, completionEntry.XpAmount, 30000);
        uint currencyAmount = ResolveAmount(completionEntry.CurrencyAmountGlobal, null, 16383);
        uint currencyId = completionEntry.RewardCurrency ?? 0;
        var currencies = new List<Data.Snapshots.Models.CurrencyItem>();
        if (xp > 0) Story.World.Progression.ApplyXP(Story.OwnerActor.Session!, (int)xp, XPSource.Quest);
        if (currencyId != 0 && currencyAmount > 0)
        {
            // For currency 15, a zero entry is added if absent before ModifyCaps applies the
            // amount.
            if (currencyId == 15)
            {
                if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId, true).ContainsKey(currencyId))
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyId, 0);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session!, (int)currencyAmount);
            }
            else Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyId, currencyAmount);
            currencies.Add(new() { currencyID = currencyId, currencyAmount = currencyAmount });
        }
        // Sent even when nothing was paid, with an empty item list.
        Story.SendRewardItems(new(), currencies, xp);
        Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC049_GeneralsSteakhouseMisc)}: completed for player 0x{Story.OwningPlayer:X8}; awarded {xp} XP and {currencyAmount} of currency 0x{currencyId:X8}.");
    }

    private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
    {
        float value = literal ?? 0;
        // A found global's Fltv replaces the literal. If the global is missing or its value null,
        // the literal (or 0) stays.
        if (globalForm is uint id && id != 0)
            value = Story.World.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(id)?.Fltv ?? value;
        // Rounds half to even before clamping, so 0.5 gives 0 and 99.7 gives 100.
        return (uint)Math.Clamp(MathF.Round(value), 0, wireMaximum);
    }
}
