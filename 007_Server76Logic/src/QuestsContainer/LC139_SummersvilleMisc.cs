/*
 * Tracks jukebox activations for a quest, deriving the jukebox list, the objective, the completion
 * stage and the reward amounts from the quest definition and plan on every call rather than from
 * fixed ids. On start, the player alias and the jukebox aliases are filled. Each activation sets
 * that jukebox's stage, subject to its precondition and turn-off stages, and then either refreshes
 * the objective targets or finishes the quest. Reaching the completion stage triggers a single
 * reward grant that reads XP and currency from the end-quest log entry.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Daily jukebox activation quest. Each jukebox alias sets its stage when the
/// owning player activates it; once every jukebox stage is set the quest
/// completes and grants its own XP and currency rewards.
/// </summary>
public sealed class LC139_SummersvilleMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Set on the first grant, so a repeated completion stage pays out once.
    /// </summary>
    private bool rewardsGranted;

    internal override bool GrantsOwnRewards => true;

    public override void Init(StoryManagerEventData eventData)
    {
        // 0x3E9 = LC139_SummersvilleMisc.
        QuestIndex = FormIndexLists.Quests.Quest_LC139_SummersvilleMisc;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // The player alias is the first reference alias whose event fields are SCPT and R3,
        // compared case-insensitively. uint.MaxValue marks that no such alias exists, and the
        // alias is filled with the owner only while it is still empty.
        var playerAlias = Story.Definition.RefAliases
            .Where(alias => string.Equals(alias.FromEvent, "SCPT", StringComparison.OrdinalIgnoreCase)
                         && string.Equals(alias.FromEventData, "R3", StringComparison.OrdinalIgnoreCase))
            .Select(alias => alias.Id)
            .DefaultIfEmpty(uint.MaxValue)
            .First();
        if (playerAlias != uint.MaxValue && Story.GetAliasEntityId(playerAlias) == 0
            && Story.OwnerActor is not null)
            Story.FillAlias(playerAlias, Story.OwnerActor.EntityId);
        // Each jukebox alias is filled from the plan. A failure is only logged, and startup
        // continues.
        foreach (var (aliasId, _, _, _) in RockPoints())
            if (!Story.TryFillAliasFromPlan(aliasId))
                Logging.Write(LogLevel.Story,
                    $"LC139_SummersvilleMisc: could not resolve jukebox alias 0x{aliasId:X} for player 0x{Story.OwningPlayer:X8}.");
        Logging.Write(LogLevel.Story,
            $"LC139_SummersvilleMisc: resolved {RockPoints().Count} authored jukebox(es) for player 0x{Story.OwningPlayer:X8}.");
    }

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer
            || !string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase))
            return false;
        // An unknown alias yields the all-zero default tuple, which the next check detects.
        var rock = RockPoints().FirstOrDefault(value => value.aliasId == aliasId);
        if (rock.aliasId == 0 && rock.stage == 0 && rock.precondition == 0 && rock.turnOff == 0)
            return false;

        // Activations before the precondition stage is current or set, or after the turn-off stage
        // is reached or set, are swallowed: they return true without making progress.
        if (rock.precondition != 0
            && Story.CurrentStage < rock.precondition
            && !Story.HasStage(rock.precondition))
            return true;
        if (rock.turnOff != 0 && (Story.CurrentStage >= rock.turnOff || Story.HasStage(rock.turnOff)))
            return true;
        // Setting the stage only once keeps repeat activations of the same jukebox from firing it
        // again.
        if (!Story.HasStage(rock.stage))
            Story.SetStage(rock.stage);

        var points = RockPoints();
        var player = Story.OwningPlayer;
        // The count is taken after this jukebox's stage is set. Example: with 3 jukeboxes and 2
        // already set, this activation logs 3/3 and finishes the quest.
        var activated = points.Count(value => Story.HasStage(value.stage));
        // The Count check matters because All returns true on an empty list.
        if (points.Count > 0 && points.All(value => Story.HasStage(value.stage)))
        {
            var objective = Objective();
            if (objective >= 0)
                Story.CompleteObjective(objective);
            // The end-quest stage is preferred because OnStoryStage grants rewards when that stage
            // is reached. Without such a stage, the quest is completed directly.
            var completionStage = CompletionStage();
            if (completionStage != 0 && Story.Active)
                Story.SetStage(completionStage);
            else if (Story.Active) Story.CompleteQuest();
        }
        else
        {
            var objective = Objective();
            if (objective >= 0)
                Story.RefreshObjectiveTargets(objective);
        }
        Logging.Write(LogLevel.Story,
            $"LC139_SummersvilleMisc: player 0x{player:X8} activated jukebox alias 0x{aliasId:X} (stage {rock.stage}); progress {activated}/{points.Count}.");
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == CompletionStage())
            GrantCompletionRewards();
    }

    /// <summary>
    /// Takes the distinct non-negative target aliases of all objectives and pairs each with its
    /// first alias script that sets a nonzero stage and whose name contains OnActivate. Aliases
    /// without such a script are dropped, and the result is sorted by stage.
    /// </summary>
    private List<(uint aliasId, ushort stage, ushort precondition, ushort turnOff)> RockPoints()
    {
        return Story.Definition.Objectives
            .SelectMany(objective => objective.Targets)
            .Where(target => target.Alias >= 0)
            .Select(target => (uint)target.Alias)
            .Distinct()
            .Select(alias => (aliasId: alias, script: Story.Plan.AliasScriptsFor(alias).FirstOrDefault(script =>
                script.StageToSet != 0 && script.Name?.Contains(
                    "OnActivate", StringComparison.OrdinalIgnoreCase) == true)))
            .Where(value => value.script is not null)
            .Select(value => (value.aliasId, value.script!.StageToSet,
                value.script.PreReqStage, value.script.TurnOffStage))
            .OrderBy(value => value.StageToSet)
            .ToList();
    }

    /// <summary>
    /// Returns the index of the only objective, or -1 when there are none or several; callers then
    /// skip objective updates.
    /// </summary>
    private short Objective()
    {
        return Story.Definition.Objectives.Count == 1 ? (short)Story.Definition.Objectives[0].Index : (short)-1;
    }

    /// <summary>
    /// Returns the first stage that has an EndQuest log entry, or 0 when there is none.
    /// </summary>
    private ushort CompletionStage()
    {
        return Story.Definition.Stages
            .Where(stage => stage.LogEntries.Any(static entry =>
                entry.StageFlags.HasFlag(QuestLogEntryFlags.EndQuest)))
            .Select(stage => stage.StageIndex)
            .FirstOrDefault();
    }

    private void GrantCompletionRewards()
    {
        if (rewardsGranted || Story.OwnerActor?.Session is null)
            return;
        var entry = Story.Definition.Stages
            .FirstOrDefault(stage => stage.StageIndex == CompletionStage())?.LogEntries
            .FirstOrDefault(static entry =>
                entry.StageFlags.HasFlag(QuestLogEntryFlags.EndQuest));
        if (entry is null)
            return;
        // The flag is set before the amounts are resolved, so a reward that resolves to zero is
        // not retried.
        rewardsGranted = true;
        // XP can come from a literal or a global and is capped at 30000. Caps come only from the
        // global and are capped at 16383.
        var experience = ResolveAmount(
            entry.XpAmountGlobal,
            entry.XpAmount,
            30000);
        var caps = ResolveAmount(
            entry.CurrencyAmountGlobal,
            null,
            16383);
        var currency = entry.RewardCurrency ?? 0;
        var currencies = new List<CurrencyItem>();
        if (experience > 0)
            Story.World.Progression.ApplyXP(
                Story.OwnerActor.Session,
                (int)experience,
                XPSource.Quest);
        if (currency != 0 && caps > 0)
        {
            if (currency == 15)
            {
                // Currency type 15 denotes bottle caps.
                if (!Story.World.Inventories.GetCurrencies(
                        Story.OwnerActor.EntityId, true)
                        .ContainsKey(currency))
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currency, 0u);
                Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)caps);
            }
            else
                Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currency, caps);
            currencies.Add(new CurrencyItem { currencyID = currency, currencyAmount = caps });
        }
        // The reward message goes out with an empty item list, even when both amounts are zero.
        Story.SendRewardItems(new(), currencies, experience);
        Logging.Write(
            LogLevel.Story,
            $"LC139_SummersvilleMisc: completed for player 0x{Story.OwningPlayer:X8}; awarded {experience} XP and {caps} of currency 0x{currency:X8}.");
    }

    /// <summary>
    /// Starts from the literal, or 0, and replaces it with the global's float value when the form
    /// is nonzero and resolves. The result is rounded and clamped to 0..wireMaximum. Example: 250.6
    /// gives 251, and -5 gives 0. MathF.Round rounds halves to even, so 2.5 gives 2.
    /// </summary>
    private uint ResolveAmount(
        uint? globalForm,
        float? literal,
        int wireMaximum)
    {
        float value = literal ?? 0;
        if (globalForm is uint form and not 0)
            value = Story.World.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(form)?.Fltv ?? value;
        return (uint)Math.Clamp(MathF.Round(value), 0, wireMaximum);
    }
}
