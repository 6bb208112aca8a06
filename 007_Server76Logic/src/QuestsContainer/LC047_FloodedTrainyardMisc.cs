/*
 * Drives a quest that ends when one boss alias dies. On start it fills the player alias and
 * resolves the boss alias from the plan. If the boss actor is already dead, it schedules a short
 * timer to run the same completion path as a live death event. Completion marks the objective that
 * targets the boss and then sets the stage named by the boss's death script, or completes the
 * quest if there is no such stage. Entering the stage whose log entry is flagged complete-quest
 * pays XP and currency once, and the pending timer handle is cancelled on finish and on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

/// <summary>LC047_Floodedtrainyard_Misc: complete after the authored boss kill follow-up runs.</summary>
public sealed class LC047_FloodedTrainyardMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Set before any reward is paid, so re-entering the completion stage pays nothing more on this
    /// instance.
    /// </summary>
    private bool rewardsGranted;
    /// <summary>
    /// Handle of the pending already-dead timer; zero means none, and both the timer callback and
    /// CancelDeadBossTimer reset it to zero.
    /// </summary>
    private uint deadBossTimer;

    /// <summary>
    /// Reports true; GrantCompletionRewards below pays this quest's XP and currency.
    /// </summary>
    internal override bool GrantsOwnRewards => true;

    public override void Init(StoryManagerEventData eventData)
    {
        // Assigned first so the index is in place when base.Init runs.
        QuestIndex = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.LC047_FloodedTrainyardMisc_990;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // uint.MaxValue means the alias does not exist, and an entity id of 0 means it is still
        // empty; only then is the owner's actor put into it.
        uint player = Story.AliasNamed("currentPlayer");
        if (player != uint.MaxValue && Story.GetAliasEntityId(player) == 0 && Story.OwnerActor != null)
            Story.FillAlias(player, Story.OwnerActor.EntityId);
        uint boss = BossAlias();
        // A missing alias (uint.MaxValue) short-circuits before the plan lookup; the method logs
        // and returns, so the quest keeps running without a dead-boss timer.
        if (boss == uint.MaxValue || !Story.TryFillAliasFromPlan(boss))
        {
            Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC047_FloodedTrainyardMisc)}: could not resolve the authored boss alias for player 0x{Story.OwningPlayer:X8}.");
            return;
        }
        uint bossEntity = Story.GetAliasEntityId(boss);
        var bossActor = Story.World.ActorManager.GetActor(bossEntity);
        Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC047_FloodedTrainyardMisc)}: boss alias 0x{boss:X} resolved to actor 0x{bossEntity:X8} for player 0x{Story.OwningPlayer:X8}.");
        // A null actor counts as alive here, so completion then waits for a death event.
        if (bossActor?.IsDead == true)
        {
            deadBossTimer = Story.World.TimerService.CreateTimer(0.1, _ =>
            {
                deadBossTimer = 0;
                // Story.Active is checked again because the story may have ended before the timer
                // fired.
                if (Story.Active) CompleteFromBossDeath(boss);
            }, false, true, false, 0);
        }
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Only a case-insensitive "death" on the boss alias is handled, and any other event
        // returns false; BossAlias is recomputed on each call.
        if (!string.Equals(kind, "death", StringComparison.OrdinalIgnoreCase) || aliasId != BossAlias())
            return false;
        CompleteFromBossDeath(aliasId);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        // With no flagged stage CompletionStage is 0, so a stage-0 event reaches
        // GrantCompletionRewards, which then returns because it finds no flagged entry.
        if (stage == CompletionStage()) GrantCompletionRewards();
    }

    internal override void OnStoryFinishing(bool failed)
    {
        CancelDeadBossTimer();
    }

    public override void Dispose()
    {
        CancelDeadBossTimer();
        base.Dispose();
    }

    private void CompleteFromBossDeath(uint bossAlias)
    {
        short objective = ObjectiveTargeting(bossAlias);
        // ObjectiveTargeting yields -1 when no objective targets the alias, and then no objective
        // is marked.
        if (objective >= 0)
            Story.CompleteObjective(objective);

        ushort stage = DeathStage(bossAlias);
        // A DeathStage of 0 means there is no death script with a stage, so the quest is completed
        // directly.
        if (stage != 0 && Story.Active)
            Story.SetStage(stage, true);
        else if (Story.Active)
            Story.CompleteQuest();
        Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC047_FloodedTrainyardMisc)}: boss alias 0x{bossAlias:X} died; completed objective {objective} at stage {stage}.");
    }

    /// <summary>
    /// Takes the first distinct non-negative target alias, in objective then target order, that has
    /// a script whose name contains "OnDeath" and whose StageToSet is nonzero; returns
    /// uint.MaxValue if none matches.
    /// </summary>
    private uint BossAlias()
    {
        return Story.Definition.Objectives
            .SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0)
            .Select(target => (uint)target.Alias)
            .Distinct()
            .FirstOrDefault(alias => Story.Plan.AliasScriptsFor(alias)
                .Any(script => script.StageToSet != 0 && (script.Name?.Contains("OnDeath", StringComparison.OrdinalIgnoreCase) ?? false)),
                uint.MaxValue);
    }

    private short ObjectiveTargeting(uint aliasId)
    {
        // The first matching objective's index is returned. If none matches, the ushort.MaxValue
        // default (65535) casts to short -1.
        return (short)(Story.Definition.Objectives
            .Where(objective => objective.Targets.Any(target => target.Alias == aliasId))
            .Select(objective => objective.Index)
            .DefaultIfEmpty(ushort.MaxValue)
            .First());
    }

    private ushort DeathStage(uint aliasId)
    {
        return Story.Plan.AliasScriptsFor(aliasId)
            .Where(script => script.StageToSet != 0 && (script.Name?.Contains("OnDeath", StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(script => script.StageToSet)
            .FirstOrDefault();
    }

    private ushort CompletionStage()
    {
        // First stage with a log entry carrying the CompleteQuest flag; 0 if no stage has one.
        return Story.Definition.Stages
            .Where(stage => stage.LogEntries.Any(entry => entry.StageFlags.HasFlag(Server76.Logic.ESM.Signatures.QuestLogEntryFlags.CompleteQuest)))
            .Select(stage => stage.StageIndex)
            .FirstOrDefault();
    }

    private void GrantCompletionRewards()
    {
        // With no session it returns before setting the flag, so a later entry into the stage can
        // still pay.
        if (rewardsGranted || Story.OwnerActor?.Session == null) return;
        var definition = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == CompletionStage());
        var completionEntry = definition?.LogEntries.FirstOrDefault(entry => entry.StageFlags.HasFlag(Server76.Logic.ESM.Signatures.QuestLogEntryFlags.CompleteQuest));
        if (completionEntry == null) return;
        rewardsGranted = true;
        // XP is capped at 30000 and currency at 16383. Currency has no literal fallback, only its
        // global.
        uint xp = ResolveAmount(completionEntry.XpAmountGlobal, completionEntry.XpAmount, 30000);
        uint currencyAmount = ResolveAmount(completionEntry.CurrencyAmountGlobal, null, 16383);
        uint currencyId = completionEntry.RewardCurrency ?? 0;
        var currencies = new List<Data.Snapshots.Models.CurrencyItem>();
        if (xp > 0)
            Story.World.Progression.ApplyXP(Story.OwnerActor.Session!, (int)xp, XPSource.Quest);
        if (currencyId != 0 && currencyAmount > 0)
        {
            // For currency 15, a zero entry is added first if the owner has none, and then the
            // amount is applied through ModifyCaps.
            if (currencyId == 15) // Caps
            {
                if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId, true).ContainsKey(currencyId))
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyId, 0);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session!, (int)currencyAmount);
            }
            else
            {
                Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyId, currencyAmount);
            }
            currencies.Add(new() { currencyID = currencyId, currencyAmount = currencyAmount });
        }
        // The reward notice carries an empty item list plus the currency and XP paid.
        Story.SendRewardItems(new(), currencies, xp);
        Logic.Common.Logging.Write(Common.LogLevel.Quest, $"{nameof(LC047_FloodedTrainyardMisc)}: completed for player 0x{Story.OwningPlayer:X8}; awarded {xp} XP and {currencyAmount} of currency 0x{currencyId:X8}.");
    }

    private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
    {
        float value = literal ?? 0;
        // A nonzero global id overrides the literal with the global's Fltv; a missing global or a
        // null Fltv keeps the literal.
        if (globalForm is uint id && id != 0)
            value = Story.World.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(id)?.Fltv ?? value;
        // MathF.Round rounds halves to even, then the value is clamped. For example 1234.6 gives
        // 1235, 2.5 gives 2, -5 gives 0, and 40000 with a maximum of 30000 gives 30000.
        return (uint)Math.Clamp(MathF.Round(value), 0, wireMaximum);
    }

    private void CancelDeadBossTimer()
    {
        // Returns when no timer is pending or there is no Story to reach the timer service
        // through.
        if (deadBossTimer == 0 || Story == null) return;
        Story.World.TimerService.Delete(deadBossTimer);
        deadBossTimer = 0;
    }
}
