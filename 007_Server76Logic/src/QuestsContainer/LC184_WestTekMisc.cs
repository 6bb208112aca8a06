/*
 * Runs a quest whose progress comes from terminal activations and a password pickup. At story
 * start it fills aliases and then scans every objective-target alias. A terminal whose script
 * points at this quest and carries a StageToSet becomes an ordered milestone. An alias script with
 * "InventoryManagement" in its name supplies the password stage, form and alias. Alias events from
 * the owning player set these stages, and stage changes update objectives; once every milestone is
 * set, a short timer moves to the completion stage, which grants XP and currency once. The pending
 * timer id is shared state, cancelled when the story finishes and on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Story-driven quest descriptor for WestTekMisc.
/// Terminal activations and a password pickup drive the story towards its completion stage.
/// </summary>
public sealed class LC184_WestTekMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Milestones kept sorted by ascending stage; the lowest and highest stages decide when the
    /// password objective appears and when the terminal objective completes.
    /// </summary>
    private readonly List<TerminalMilestone> terminals = new();
    /// <summary>
    /// uint.MaxValue marks that no password alias was resolved, so no alias id matches it in event
    /// checks.
    /// </summary>
    private uint passwordAlias = uint.MaxValue;
    private uint passwordForm;
    private ushort passwordStage;
    /// <summary>
    /// Set before any reward is applied, so GrantCompletionRewards pays out at most once per
    /// instance.
    /// </summary>
    private bool rewardsGranted;
    /// <summary>
    /// Id of the pending completion timer; 0 means none is scheduled.
    /// </summary>
    private uint completionTimer;

    internal override bool GrantsOwnRewards => true;

    #region - Lifecycle -

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.WestTekMisc;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // Only fills currentPlayer when the alias exists, is still empty and an owner actor is
        // present.
        uint currentPlayer = Story.AliasNamed("currentPlayer");
        if (currentPlayer != uint.MaxValue && Story.GetAliasEntityId(currentPlayer) == 0 && Story.OwnerActor is not null)
            Story.FillAlias(currentPlayer, Story.OwnerActor.EntityId, 0, 0);

        // Aliases are filled before BuildMilestones, because it reads each alias's entity id to
        // find terminals and the password reference.
        foreach (uint aliasId in Story.Definition.Objectives
            .SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0)
            .Select(target => (uint)target.Alias)
            .Distinct())
            Story.TryFillAliasFromPlan(aliasId);

        // BuildMilestones resets and rebuilds the terminals list and all password fields on every
        // start.
        BuildMilestones();
        // Partial password save: the quest item is already owned, so complete that branch
        // without waiting for a fresh pickup event.
        if (passwordForm != 0 && Story.OwnerActor?.Inventory?.GetItem(passwordForm)?.Count > 0)
            Story.MarkVirtualStage(passwordStage);

        Logging.Write(LogLevel.Quest, "LC184_WestTekMisc: resolved {0} terminal milestone(s) and password 0x{1:X8} for player 0x{2:X8}.",
            terminals.Count, passwordForm, Story.OwningPlayer);
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        short terminalObjective = TerminalObjective();
        short passwordObjective = PasswordObjective();
        // With no terminals, DefaultIfEmpty makes both bounds 0; with stages 20, 30 and 40, first
        // is 20 and final is 40.
        ushort firstTerminal = terminals.Select(value => value.Stage).DefaultIfEmpty().Min();
        ushort finalTerminal = terminals.Select(value => value.Stage).DefaultIfEmpty().Max();

        // The startup stage is the first stage flagged StartUp, or 0 when none is flagged.
        if (stage == Story.Definition.Stages.Where(value => value.Flags.HasFlag(StageIndexFlags.StartUp)).Select(value => value.StageIndex).FirstOrDefault())
        {
            if (terminalObjective >= 0)
                Story.DisplayObjective(terminalObjective);

            return true;
        }

        // If the password stage is already set when the first terminal fires, for example because
        // it was picked up early, its objective is completed instead of shown.
        if (stage == firstTerminal && passwordObjective >= 0)
        {
            if (passwordStage != 0 && Story.HasStage(passwordStage))
                Story.CompleteObjective(passwordObjective);
            else
                Story.DisplayObjective(passwordObjective);

            return true;
        }
        if (stage == passwordStage && passwordObjective >= 0)
        {
            Story.CompleteObjective(passwordObjective);
            return true;
        }
        if (stage == finalTerminal && terminalObjective >= 0)
        {
            Story.CompleteObjective(terminalObjective);
            return true;
        }
        if (stage == CompletionStage())
            return true;

        // Other terminal stages count as handled without changing objectives; unrelated stages
        // return false.
        return terminals.Any(value => value.Stage == stage);
    }

    #endregion

    #region - Quest alias authored logic -

    /// <summary>
    /// The pickup kind is matched case-insensitively, but the terminal kinds are compared exactly.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => (aliasId == passwordAlias && string.Equals(kind, "pickedup", StringComparison.OrdinalIgnoreCase))
            || ((kind == "activated" || kind == "terminal") && terminals.Any(value => value.AliasId == aliasId));

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Events caused by anyone other than the owning player are not handled.
        if (actorEntityId != Story.OwningPlayer)
            return false;

        if (aliasId == passwordAlias && string.Equals(kind, "pickedup", StringComparison.OrdinalIgnoreCase))
        {
            if (passwordStage != 0 && !Story.HasStage(passwordStage))
                Story.SetStage(passwordStage);
            return true;
        }

        if (kind != "activated" && kind != "terminal")
            return false;

        TerminalMilestone? terminal = terminals.FirstOrDefault(value => value.AliasId == aliasId);
        if (terminal is null)
            return false;

        // Example: with terminals at 20, 30 and 40 and the password at 25, activating the stage-40
        // terminal needs 20, 25 and 30 already set; if 30 is missing, the event is logged and
        // consumed with no effect.
        var missingEarlier = terminals.Where(value => value.Stage < terminal.Stage).Select(value => value.Stage)
            .Concat(passwordStage != 0 && passwordStage < terminal.Stage ? new[] { passwordStage } : Array.Empty<ushort>())
            .Where(stage => !Story.HasStage(stage)).ToList();
        if (missingEarlier.Count > 0)
        {
            Logging.Write(LogLevel.Quest,
                "LC184_WestTekMisc: ignored out-of-order terminal alias 0x{0:X} (stage {1}) for player 0x{2:X8}.",
                aliasId, terminal.Stage, Story.OwningPlayer);
            return true;
        }

        // The HasStage check makes repeated activations of a terminal harmless.
        if (!Story.HasStage(terminal.Stage))
            Story.SetStage(terminal.Stage);
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Reaching the completion stage grants rewards and skips the milestone check below.
        if (stage == CompletionStage())
        {
            GrantCompletionRewards();
            return;
        }

        if (terminals.Any(value => value.Stage == stage))
        {
            short terminalObjective = TerminalObjective();
            // The last terminal is skipped because ApplyStoryStageObjectives completes the
            // terminal objective at that stage.
            if (terminalObjective >= 0 && stage != terminals.Max(value => value.Stage))
            Story.RefreshObjectiveTargets(terminalObjective);
        }

        // Runs after every stage, including the password stage, so whichever milestone is set last
        // triggers completion.
        if (AllMilestonesComplete())
            ScheduleCompletion();
    }

    /// <inheritdoc/>
    internal override void OnStoryFinishing(bool failed) => CancelCompletionTimer();

    /// <inheritdoc/>
    public override void Dispose()
    {
        CancelCompletionTimer();
        terminals.Clear();
        base.Dispose();
    }
    #endregion

    #region - Story graph helpers -

    private void BuildMilestones()
    {
        terminals.Clear();
        passwordAlias = uint.MaxValue;
        passwordForm = 0;
        passwordStage = 0;

        foreach (uint aliasId in Story.Definition.Objectives
            .SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0)
            .Select(target => (uint)target.Alias)
            .Distinct())
        {
            uint entityId = Story.GetAliasEntityId(aliasId);
            // Entity id resolves to a placed reference and then to its base object; anything that
            // is not a reference gives 0.
            uint baseFormId = (Story.World.ESM?.GetRawForm(entityId) as TESObjectREFR)?.BaseObjectFormId ?? 0;

            TERM? terminal = baseFormId > 0
                ? Story.World.ESM?.GetRawTyped<TERM>(baseFormId, "TERM")
                : null;
            // Non-terminals and terminals without a matching script yield stage 0 and are left
            // out.
            ushort stage = TerminalStage(terminal);
            if (stage > 0)
                terminals.Add(new TerminalMilestone { AliasId = aliasId, TerminalForm = baseFormId, Stage = stage });
        }

        terminals.Sort((left, right) => left.Stage.CompareTo(right.Stage));

        // The password is the form watched by the inventory-management alias script that sets a stage.
        QuestAliasScript? passwordWatcher = Story.Plan.AliasIdsWithScripts
            .SelectMany(Story.Plan.AliasScriptsFor)
            .FirstOrDefault(script => script.StageToSet > 0
                && script.WatchedForms.Count > 0
                && (script.Name?.Contains("InventoryManagement", StringComparison.OrdinalIgnoreCase) ?? false));
        // Without a watcher the password stage stays 0, so AllMilestonesComplete can never become
        // true.
        if (passwordWatcher is null)
            return;
        passwordStage = passwordWatcher.StageToSet;
        // WatchedForms is known to be non-empty here, so this takes its first form.
        passwordForm = passwordWatcher.WatchedForms.FirstOrDefault();
        // Picks the first objective-target alias whose placed reference has the password form as
        // its base, or uint.MaxValue if none does.
        passwordAlias = Story.Definition.Objectives.SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0).Select(target => (uint)target.Alias)
            .FirstOrDefault(IsPasswordAlias, uint.MaxValue);
    }

    private bool IsPasswordAlias(uint aliasId)
    {
        uint entityId = Story.GetAliasEntityId(aliasId);
        return (Story.World.ESM?.GetRawForm(entityId) as TESObjectREFR)?.BaseObjectFormId == passwordForm;
    }

    /// <summary>
    /// The first script qualifies when any of its properties points at this quest's form and its
    /// StageToSet integer is between 1 and 65535.
    /// </summary>
    private ushort TerminalStage(TERM? terminal)
    {
        var scripts = terminal?.Virtualmachineadapter?.Scripts;
        if (scripts is null)
            return 0;

        foreach (ScriptStruct script in scripts)
        {
            bool referencesQuest = script.Properties?.Any(property
                => property.Data?.ObjectData?.FormID == Story.QuestFormID) == true;
            int stage = script.Properties?.FirstOrDefault(static property
                => string.Equals(property.Propertyname, "StageToSet", StringComparison.OrdinalIgnoreCase))
                ?.Data?.Int32Data ?? 0;
            if (referencesQuest && stage > 0 && stage <= ushort.MaxValue)
                return (ushort)stage;
        }

        return 0;
    }

    /// <summary>
    /// Requires at least one terminal and a known password stage, so a quest with neither never
    /// auto-completes.
    /// </summary>
    private bool AllMilestonesComplete()
        => terminals.Count > 0 && passwordStage != 0 && Story.HasStage(passwordStage) && terminals.All(value => Story.HasStage(value.Stage));

    private void ScheduleCompletion()
    {
        // Only one completion timer may be pending, and an inactive story does not schedule one.
        if (completionTimer != 0 || !Story.Active)
            return;

        // The callback checks again because the story may end or its stages change during the
        // delay.
        completionTimer = Story.World.TimerService.CreateTimer(0.15, _ =>
        {
            completionTimer = 0;
            if (!Story.Active || !AllMilestonesComplete())
                return;

            ushort completionStage = CompletionStage();
            // A completion stage of 0 means no stage has a Complete log entry, so the quest is
            // completed directly.
            if (completionStage > 0)
                Story.SetStage(completionStage);
            else
                Story.CompleteQuest();
        });
    }

    /// <summary>
    /// Index values appear to be ushort; the fallback ushort.MaxValue cast to short becomes -1,
    /// which callers read as "no objective" through their &gt;= 0 checks.
    /// </summary>
    private short TerminalObjective() => (short)(Story.Definition.Objectives
        .Where(objective => objective.Targets.Any(target => target.Alias >= 0 && terminals.Any(
            value => (int)value.AliasId == target.Alias))).Select(objective => objective.Index).DefaultIfEmpty(ushort.MaxValue).First());

    private short PasswordObjective() => (short)(Story.Definition.Objectives
        .Where(objective => objective.Targets.Any(target => target.Alias == passwordAlias))
        .Select(objective => objective.Index).DefaultIfEmpty(ushort.MaxValue).First());

    /// <summary>
    /// The first stage with a log entry flagged Complete, or 0 when there is none.
    /// </summary>
    private ushort CompletionStage() => Story.Definition.Stages
        .Where(stage => stage.LogEntries.Any(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.Complete)))
        .Select(stage => stage.StageIndex).FirstOrDefault();

    private void GrantCompletionRewards()
    {
        // Rewards need a live session for the XP call and the caps change.
        if (rewardsGranted || Story.OwnerActor?.Session is null)
            return;

        QuestStage? completionStage = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == CompletionStage());
        QuestLogEntry? entry = completionStage?.LogEntries.FirstOrDefault(value => value.StageFlags.HasFlag(QuestLogEntryFlags.Complete));
        if (entry is null)
            return;

        // Set before paying out, so a later exception cannot lead to a second grant.
        rewardsGranted = true;
        // XP is capped at 30000 and currency at 16383; currency comes only from a global, with no
        // literal fallback.
        uint xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, 30_000);
        uint currency = ResolveAmount(entry.CurrencyAmountGlobal, null, 16383);
        uint currencyId = entry.RewardCurrency ?? 0;

        var currencies = new List<Data.Snapshots.Models.CurrencyItem>();
        if (xp > 0)
            Story.World.Progression.ApplyXP(Story.OwnerActor.Session, (int)xp, XPSource.Quest);

        if (currencyId != 0 && currency > 0)
        {
            // Bottle caps also go through the caps balance; every other currency is a wallet row.
            if (currencyId == 15)
            {
                // Makes sure a wallet row for this currency exists with 0 before the caps balance
                // is changed.
                if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId, true)
                    .ContainsKey(currencyId))
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyId, 0);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)currency);
            }
            else Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currencyId, currency);
            currencies.Add(new() { currencyID = currencyId, currencyAmount = currency });
        }

        // Sends an empty item list, reporting only the currencies and XP granted above.
        Story.SendRewardItems(new List<Data.Snapshots.Models.RewardItem>(), currencies, xp);

        Logging.Write(LogLevel.Quest,
            "LC184_WestTekMisc: completed for player 0x{0:X8}; awarded {1} XP and {2} of currency 0x{3:X8}.",
            Story.OwningPlayer, xp, currency, currencyId);
    }

    /// <summary>
    /// Starts from the literal and lets the global's value override it when found, then rounds and
    /// clamps; for example 12.6 becomes 13, -4 becomes 0, and 40000 with a 30000 maximum becomes
    /// 30000.
    /// </summary>
    private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
    {
        float value = literal ?? 0;
        if (globalForm is uint id && id != 0)
            value = Story.World.DataService.Get<GLOB>(id)?.Fltv ?? value;

        return (uint)Math.Clamp(MathF.Round(value), 0, wireMaximum);
    }

    private void CancelCompletionTimer()
    {
        // Nothing is pending, or there is no story through which to reach the timer service.
        if (completionTimer == 0 || Story is null)
            return;

        Story.World.TimerService.Delete(completionTimer);
        completionTimer = 0;
    }

    #endregion

    /// <summary>
    /// Links one objective alias to its terminal base form and the stage that activating it sets.
    /// </summary>
    private sealed class TerminalMilestone
    {
        public uint AliasId { get; init; }
        public uint TerminalForm { get; init; }
        public ushort Stage { get; init; }
    }
}
