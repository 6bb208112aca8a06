/*
 * Tracks the access codes the owning player collects for a quest and completes the quest once all
 * are in. BuildAccessCodeRows derives the codes from the quest plan: each dynamically filled item
 * alias created at a corpse alias of the first targeted objective, paired with an alias script
 * that watches its book form and sets a stage. Collection is restored on start from inventory and
 * reached stages, then recorded from stage events and item pickups, all through RecordCollected,
 * which counts each stage once. When every code is in, a one-shot timer completes the objective,
 * sets the completion stage and completes the quest; the timer is cancelled on finish and on
 * dispose.
 */
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class LC013_BigBendMisc : StoryTellerQuestBase
{
    /// <summary>
    /// Code rows, rebuilt at story start and ordered by stage.
    /// </summary>
    private readonly List<AccessCode> accessCodes = new List<AccessCode>();
    /// <summary>
    /// Stages already recorded; its count against accessCodes.Count drives progress and completion.
    /// </summary>
    private readonly HashSet<ushort> collectedStages = new HashSet<ushort>();
    /// <summary>
    /// Id of the pending completion timer, 0 when none is scheduled.
    /// </summary>
    private uint completionTimer;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._1039;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // Rows must be built first, as every later step here reads accessCodes.
        BuildAccessCodeRows();
        foreach (AccessCode accessCode in accessCodes)
        {
            // A book already in inventory or a stage already reached restores that code, so
            // earlier progress is kept.
            uint inventoryCount = Story.OwnerActor?.Inventory?.GetItem(accessCode.BookForm)?.Count ?? 0;
            if (inventoryCount > 0 || Story.HasStage(accessCode.Stage))
                RecordCollected(accessCode);
        }

        Logging.Write(
            LogLevel.Information,
            "LC013_BigBendMisc: restored {0}/{1} access codes for player 0x{2:X8}.",
            collectedStages.Count, accessCodes.Count, Story.OwningPlayer);

        // ScheduleCompletion ignores this call if RecordCollected already scheduled a timer.
        if (AllCodesCollected())
            ScheduleCompletion();
    }

    internal override void OnStoryStage(ushort stage)
    {
        // A stage that matches no code only triggers the completion check.
        AccessCode accessCode = accessCodes.FirstOrDefault(value => value.Stage == stage);
        if (accessCode != null)
            RecordCollected(accessCode);

        if (AllCodesCollected())
            ScheduleCompletion();
    }

    /// <summary>
    /// Only pickups of item aliases are requested as events; corpse activations are still accepted
    /// by HandleStoryAliasEvent when delivered.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => string.Equals(kind, "pickedup", StringComparison.OrdinalIgnoreCase)
            && accessCodes.Any(value => value.ItemAlias == aliasId);

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer)
            return false;

        // Activating a code's corpse is claimed as handled but does not count as collection; only
        // picking up the item does.
        if (string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase)
            && accessCodes.Any(value => value.CorpseAlias == aliasId))
            return true;

        if (!string.Equals(kind, "pickedup", StringComparison.OrdinalIgnoreCase))
            return false;

        AccessCode accessCode = accessCodes.FirstOrDefault(value => value.ItemAlias == aliasId);
        if (accessCode == null)
            return false;

        RecordCollected(accessCode);
        return true;
    }

    /// <summary>
    /// Finishing, failed or not, drops any pending completion.
    /// </summary>
    internal override void OnStoryFinishing(bool failed) => CancelCompletionTimer();

    public override void Dispose()
    {
        // The timer is cancelled first, while Story is still in place to reach the timer service.
        CancelCompletionTimer();
        accessCodes.Clear();
        collectedStages.Clear();
        base.Dispose();
    }

    private void BuildAccessCodeRows()
    {
        // Rows are rebuilt from scratch; none are added when no objective has targets.
        accessCodes.Clear();

        QuestObjective objective = Story.Definition.Objectives
                                        .OrderBy(value => value.Index)
                                        .FirstOrDefault(value => value.Targets.Count > 0);
        if (objective == null)
            return;

        HashSet<uint> objectiveAliases = objective.Targets
                                                   .Where(target => target.Alias >= 0)
                                                   .Select(target => (uint)target.Alias)
                                                   .ToHashSet();
        // Candidate pickup scripts are those that set a stage and watch at least one form.
        List<QuestAliasScript> createScripts = Story.Plan.AliasIdsWithScripts
                                                     .SelectMany(Story.Plan.AliasScriptsFor)
                                                     .Where(script => script.StageToSet != 0 && script.WatchedForms.Count > 0)
                                                     .ToList();

        foreach (uint itemAlias in Story.Plan.DynamicFillAliasIds)
        {
            RefAlias alias = Story.Plan.RefAliasDef(itemAlias);
            uint bookForm = alias?.CreateObject ?? 0;
            uint createAtAlias = alias?.CreateAtAlias ?? 0;
            // The top bit of CreateAtAlias must be set and the low 31 bits name the corpse alias,
            // e.g. 0x8000_0005 gives corpse alias 5; a value without the top bit is skipped.
            uint corpseAlias = createAtAlias & 0x7FFF_FFFF;
            if (bookForm == 0 || (createAtAlias & 0x8000_0000) == 0 || !objectiveAliases.Contains(corpseAlias))
                continue;

            // The first script watching this book supplies the stage; an item with no such script
            // is not a code.
            QuestAliasScript pickupScript = createScripts.FirstOrDefault(script => script.WatchedForms.Contains(bookForm));
            if (pickupScript != null)
            {
                accessCodes.Add(new AccessCode
                {
                    CorpseAlias = corpseAlias,
                    ItemAlias = itemAlias,
                    BookForm = bookForm,
                    Stage = pickupScript.StageToSet,
                });
            }
        }

        accessCodes.Sort((left, right) => left.Stage.CompareTo(right.Stage));
    }

    private void RecordCollected(AccessCode code)
    {
        // HashSet.Add returns false for a stage already present, so a repeat pickup or stage event
        // does nothing.
        if (!collectedStages.Add(code.Stage))
            return;

        // Each newly collected code marks its stage, retires its corpse target from the objective
        // and refreshes the HUD once.
        Story.MarkVirtualStage(code.Stage);
        Story.RetireObjectiveTargetAlias(ObjectiveIndex(), code.CorpseAlias);
        Story.RefreshHud();
        Logging.Write(
            LogLevel.Information,
            "LC013_BigBendMisc: player 0x{0:X8} collected code 0x{1:X8} (stage {2}); progress {3}/{4}.",
            Story.OwningPlayer, code.BookForm, code.Stage, collectedStages.Count, accessCodes.Count);

        if (AllCodesCollected())
            ScheduleCompletion();
    }

    private void ScheduleCompletion()
    {
        // Only one timer can be pending, and nothing is scheduled for an inactive story.
        if (completionTimer != 0 || !Story.Active)
            return;

        // The callback clears the id first and re-checks state, since the story may have ended or
        // changed during the 0.15 delay.
        completionTimer = Story.World.TimerService.CreateTimer(0.15d, _ =>
        {
            completionTimer = 0;
            if (!Story.Active || !AllCodesCollected())
                return;

            Story.CompleteObjective(ObjectiveIndex());
            ushort completionStage = CompletionStage();
            if (completionStage != 0)
                Story.SetStage(completionStage, false);
            // Active is checked again after setting the stage so CompleteQuest only runs on a
            // story that is still active.
            if (Story.Active)
                Story.CompleteQuest();
        }, repeat: false);
    }

    /// <summary>
    /// Zero rows never count as complete.
    /// </summary>
    private bool AllCodesCollected() => accessCodes.Count > 0 && collectedStages.Count >= accessCodes.Count;

    /// <summary>
    /// Smallest index among objectives with targets, or 0 if none; this is the same objective
    /// BuildAccessCodeRows reads.
    /// </summary>
    private short ObjectiveIndex()
        => (short)(Story.Definition.Objectives
                       .Where(value => value.Targets.Count > 0)
                       .Select(value => value.Index)
                       .DefaultIfEmpty((ushort)0)
                       .Min());

    /// <summary>
    /// Falls back to the stage that mentions "Quest Complete" when no stage carries the
    /// QuestComplete flag; a result of 0 means no stage is set.
    /// </summary>
    private ushort CompletionStage()
        => Story.Definition.Stages
                 .Where(stage => stage.LogEntries.Any(entry =>
                     entry.StageFlags.HasFlag(QuestLogEntryFlags.QuestComplete)))
                 .Select(stage => stage.StageIndex)
                 .DefaultIfEmpty(Story.StageMentioning("Quest Complete"))
                 .First();

    private void CancelCompletionTimer()
    {
        // There is nothing to cancel without a timer, and the Story check lets Dispose run on an
        // instance with no story.
        if (completionTimer == 0 || Story == null)
            return;

        Story.World.TimerService.Delete(completionTimer);
        completionTimer = 0;
    }

    /// <summary>
    /// One collectable code: the corpse it is created at, the item alias and book form picked up,
    /// and the stage that records it.
    /// </summary>
    private sealed class AccessCode
    {
        public uint CorpseAlias { get; init; }
        public uint ItemAlias { get; init; }
        public uint BookForm { get; init; }
        public ushort Stage { get; init; }
    }
}
