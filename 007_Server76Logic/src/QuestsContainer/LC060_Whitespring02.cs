/*
 * Runs a quest for collecting memoir holotapes. On start it builds one Memoir row per objective
 * target from alias scripts and forced references. It then restores any row the owner already has,
 * by actor value or by inventory. Stage events and the owning player's activate or pickup alias
 * events both lead to Collect. Collect records each stage once, sets actor values, text variables
 * and HUD, and retires the dispenser target. Once every row's stage is collected, a short timer
 * completes the objective, sets the final stage and ends the quest. The timer id is kept so that
 * finishing or disposal can delete it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class LC060_Whitespring02 : StoryTellerQuestBase
{
    private readonly List<Memoir> memoirs = [];
    /// <summary>
    /// Holds collected memoir stages, and its size is the progress count. A stage collected twice
    /// counts once.
    /// </summary>
    private readonly HashSet<ushort> collectedStages = [];
    /// <summary>
    /// Holds the id of the pending completion timer, or 0 when no timer is pending.
    /// </summary>
    private uint completionTimer;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.LC060_Whitespring02_00FEF5;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        BuildMemoirRows();
        foreach (Memoir memoir in memoirs)
        {
            // A null inventory or item makes the count comparison false, so only the actor value
            // decides.
            bool owned = ActorValue(memoir.ActorValue) > 0f || Story.OwnerActor?.Inventory?.GetItem(memoir.HolotapeForm)?.Count > 0u;
            if (!owned)
                continue;
            collectedStages.Add(memoir.Stage);
            Story.MarkVirtualStage(memoir.Stage);
            Story.RetireObjectiveTargetAlias(ObjectiveIndex(), memoir.DispenserAlias);
            FillInventoryAlias(memoir);
        }
        UpdateProgress();
        Logging.Write(LogLevel.ZeLogo, "LC060_Whitespring02: restored {0}/{1} memoirs for player 0x{2:X8}.",
            collectedStages.Count, memoirs.Count, Story.OwningPlayer);
    }

    internal override void OnStoryStage(ushort stage)
    {
        // The completion stage is set by the completion timer itself, so it is never treated as a
        // memoir.
        if (stage == CompletionStage())
            return;
        Memoir? memoir = memoirs.FirstOrDefault(value => value.Stage == stage);
        if (memoir is not null && !collectedStages.Contains(stage))
            Collect(memoir);
        // The check runs even when the stage matched no memoir, for example when everything was
        // restored at start. ScheduleCompletion ignores repeat calls while a timer is pending.
        if (memoirs.Count > 0 && collectedStages.Count >= memoirs.Count)
            ScheduleCompletion();
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer || kind is not ("activated" or "pickedup"))
            return false;
        // A match on either the dispenser alias or the inventory alias counts.
        Memoir? memoir = memoirs.FirstOrDefault(value => value.DispenserAlias == aliasId || value.InventoryAlias == aliasId);
        if (memoir is null)
            return false;
        Collect(memoir);
        return true;
    }

    internal override void OnStoryFinishing(bool failed) => CancelCompletionTimer();

    public override void Dispose()
    {
        CancelCompletionTimer();
        memoirs.Clear();
        collectedStages.Clear();
        base.Dispose();
    }

    private void BuildMemoirRows()
    {
        memoirs.Clear();
        uint playerAlias = Story.AliasNamed("Player");
        // uint.MaxValue means there is no Player alias, and an empty script list then leaves every
        // InventoryAlias unset.
        List<QuestAliasScript> playerScripts = playerAlias == uint.MaxValue ? [] : [.. Story.Plan.AliasScriptsFor(playerAlias)];
        QuestObjective? objective = Story.Definition.Objectives.FirstOrDefault(value => value.Index == (ushort)ObjectiveIndex());
        if (objective is null)
            return;
        // For each target, the stage is the first nonzero StageToSet among the alias's OnActivate
        // scripts. The tape is the base form of the alias's forced reference, read from the ESM
        // first and from REFR data second. Rows lacking either are dropped, and the rest are
        // sorted by stage.
        List<(uint DispenserAlias, ushort Stage, uint Tape)> rows = [.. objective.Targets
            .Select(target =>
            {
                uint dispenserAlias = (uint)Math.Max(0, target.Alias);
                ushort stage = Story.Plan.AliasScriptsFor(dispenserAlias)
                    .Where(script => script.Name?.Contains("OnActivate", StringComparison.OrdinalIgnoreCase) == true)
                    .Select(script => script.StageToSet)
                    .FirstOrDefault(value => value != 0);
                uint dispenser = Story.Plan.ForcedRefFor(dispenserAlias);
                uint tape = (Story.World.ESM?.GetRawForm(dispenser) as TESObjectREFR)?.BaseObjectFormId
                    ?? Story.World.DataService.Get<REFR>(dispenser)?.Reference ?? 0u;
                return (DispenserAlias: dispenserAlias, Stage: stage, Tape: tape);
            })
            .Where(value => value.Stage != 0 && value.Tape != 0u)
            .OrderBy(value => value.Stage)];
        // The row position names the actor value: the first row reads WS02Holotape01 and the
        // twelfth reads WS02Holotape12. Because rows are sorted by stage, the numbering follows
        // stage order.
        for (int index = 0; index < rows.Count; index++)
        {
            (uint dispenserAlias, ushort stage, uint tape) = rows[index];
            // A player alias script that watches this tape and names a target alias supplies the
            // inventory alias. With no match, -1 is cast to uint.MaxValue, which
            // FillInventoryAlias treats as no alias.
            QuestAliasScript? onInit = playerScripts.FirstOrDefault(script =>
                script.WatchedForms.Contains(tape) && script.TargetAliasId >= 0);
            memoirs.Add(new Memoir
            {
                DispenserAlias = dispenserAlias,
                InventoryAlias = (uint)(onInit?.TargetAliasId ?? -1),
                HolotapeForm = tape,
                ActorValue = Story.BoundForm($"WS02Holotape{index + 1:00}"),
                Stage = stage
            });
        }
    }

    private void Collect(Memoir memoir)
    {
        // Runs before the duplicate check, so a repeat pickup still binds the alias to the current
        // inventory item.
        FillInventoryAlias(memoir);
        if (!collectedStages.Add(memoir.Stage))
            return;
        Story.MarkVirtualStage(memoir.Stage);
        if (memoir.ActorValue != 0u && Story.OwnerActor is not null)
            Story.OwnerActor.SetActorValue(memoir.ActorValue, 1f, true, 0f, 0f, 0f, 1);
        Story.RetireObjectiveTargetAlias(ObjectiveIndex(), memoir.DispenserAlias);
        UpdateProgress();
        // FillInventoryAlias does nothing while the holotape is not yet in the inventory, so a
        // second attempt 0.1 seconds later can still bind it.
        Story.World.TimerService.CreateTimer(0.1, _ =>
        {
            if (Story.Active)
                FillInventoryAlias(memoir);
        });
        Logging.Write(LogLevel.ZeLogo, "LC060_Whitespring02: player 0x{0:X8} collected tape 0x{1:X8} (stage {2}); progress {3}/{4}.",
            Story.OwningPlayer, memoir.HolotapeForm, memoir.Stage, collectedStages.Count, memoirs.Count);
        if (collectedStages.Count >= memoirs.Count)
            ScheduleCompletion();
    }

    private void ScheduleCompletion()
    {
        // Allows only one pending timer, and schedules none once the story is inactive.
        if (completionTimer != 0u || !Story.Active)
            return;
        completionTimer = Story.World.TimerService.CreateTimer(0.15, _ =>
        {
            completionTimer = 0u;
            // The state is checked again because the story may end, or the row list may change,
            // during the 0.15 second delay.
            if (!Story.Active || memoirs.Count == 0 || collectedStages.Count < memoirs.Count)
                return;
            Story.CompleteObjective(ObjectiveIndex());
            ushort finalStage = CompletionStage();
            if (finalStage != 0)
                Story.SetStage(finalStage, false);
            if (Story.Active)
                Story.CompleteQuest();
        });
    }

    private ushort CompletionStage()
    {
        int stage = Story.BoundInt("AllStagesDone");
        return stage is > 0 and <= ushort.MaxValue ? (ushort)stage : (ushort)0;
    }

    private void CancelCompletionTimer()
    {
        // Returns early when no timer is pending, or when Story is null, in which case there is no
        // timer service to call.
        if (completionTimer == 0u || Story == null)
            return;
        Story.World.TimerService.Delete(completionTimer);
        completionTimer = 0u;
    }

    private void FillInventoryAlias(Memoir memoir)
    {
        // uint.MaxValue marks a memoir with no inventory alias.
        if (memoir.InventoryAlias == uint.MaxValue)
            return;
        InventoryItemNetworkData? item = Story.OwnerActor?.Inventory?.GetItem(memoir.HolotapeForm);
        if (item is not null)
            Story.FillAlias(memoir.InventoryAlias, item.SerializeID, memoir.HolotapeForm, 0u);
    }

    private void UpdateProgress()
    {
        uint aggregate = Story.BoundForm("WS02status");
        if (aggregate != 0u && Story.OwnerActor is not null)
            Story.OwnerActor.SetActorValue(aggregate, collectedStages.Count, collectedStages.Count > 0, 0f, 0f, 0f, (short)collectedStages.Count);
        SetTextVariable("HolotapesCollected", collectedStages.Count);
        SetTextVariable("HolotapesNeeded", memoirs.Count);
        Story.RefreshHud();
    }

    private short ObjectiveIndex()
    {
        int configured = Story.BoundInt("ObjectiveStage");
        // The bound value is used only when it lies in 1..32767 and names a defined objective.
        // Otherwise the lowest defined objective index is used, or 0 when there are none.
        if (configured > 0 && configured <= short.MaxValue && Story.DefinesObjective((short)configured))
            return (short)configured;
        return (short)(Story.Definition.Objectives.Select(value => value.Index).DefaultIfEmpty((ushort)0).Min());
    }

    private void SetTextVariable(string name, float value)
    {
        int index = Story.Definition.QTVR_Variables.FindIndex(variable => string.Equals(variable, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            Story.SetTextVariable((uint)index, value);
    }

    private float ActorValue(uint formId) => Story.OwnerActor?.GetActorValue(formId) switch
    {
        FloatActorValue value => value.Value,
        ShortActorValue value => value.Value,
        BoolActorValue value => value.Value ? 1f : 0f,
        _ => 0f
    };

    /// <summary>
    /// Holds one collectable row: the dispenser alias, the optional inventory alias, the holotape
    /// form, the actor value form for its flag, and the stage that marks it collected.
    /// </summary>
    private sealed class Memoir
    {
        public uint DispenserAlias { get; init; }
        public uint InventoryAlias { get; init; }
        public uint HolotapeForm { get; init; }
        public uint ActorValue { get; init; }
        public ushort Stage { get; init; }
    }
}
