/*
 * Drives a training course in which the player speaks to three mannequin intercoms, reads diaries
 * and a password note, and reaches a terminal. Stage progress is the shared state: it seeds each
 * mannequin's greeting counter on start, decides which objectives show as active, yellow or
 * completed, and decides when the password item and the evidence item are handed out. Greetings
 * choose a dialogue line from the quest's cached dialogue by matching the mannequin and its
 * counter. At the course terminal, handing in the evidence sets stage 100, which plays a success
 * scene before stage 105, while two other menu choices go to stage 120. A successful finish sets
 * the passed value on the owner.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.StoryTeller;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;

namespace Server76.Logic.QuestsContainer;

/// <summary>EN05 patriotism training course: mannequin intercom greetings, Jimmy's password note and terminal password, the evidence item and the course objectives.</summary>
public sealed class EN05_PatriotismCourse : EN05TrainingCourseBase
{
    /// <summary>
    /// Filled on the first greeting with every INFO of every dialogue topic of this quest, and
    /// reused after that for as long as this instance exists.
    /// </summary>
    private List<INFO>? interrogationLines;
    protected override uint FormId => 575617;
    internal const uint JimmyPasswordNote = 1581359;
    internal const uint JimmyTerminalPassword = 1581407;
    internal const uint JimmyEvidence = 1581378;
    private const uint JimmyTerminal = 1581405;
    private const uint PatriotismTerminal = 1581353;
    private const uint PlayerPassedValue = 3431119;
    private const uint MannequinJimmy = 3414887;
    private const uint MannequinAnnouncerTopher = 3414888;
    private const uint MannequinJianjun = 3414889;
    /// <summary>
    /// The greeting counter per mannequin base form, capped at 4; it is the value the hello
    /// variable of a dialogue line must match.
    /// </summary>
    private readonly Dictionary<uint, int> helloCounters = new();

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // Counters are rebuilt from completed stages, so a restarted story resumes with the lines
        // that follow the finished conversations.
        helloCounters[MannequinAnnouncerTopher] = Story.HasStage(70) ? 3 : 0;
        helloCounters[MannequinJimmy] = Story.HasStage(30) ? 3 : 0;
        helloCounters[MannequinJianjun] = Story.HasStage(90) ? 4 : 0;
        // A story still at stage 10 is moved to 20, whose stage handling sets the objectives; any
        // later stage has its objectives rebuilt here directly.
        if (Story.CurrentStage == 10) Story.SetStage(20, true);
        else ApplyStoryStageObjectives(Story.CurrentStage);
        RefreshJimmyPassword();
        GrantEvidence();
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Claims only "activated" events on the three mannequin aliases; every other alias event
        // is left unhandled.
        return kind == "activated" && (aliasId == Story.AliasNamed("Topher") || aliasId == Story.AliasNamed("Jimmy") || aliasId == Story.AliasNamed("Jun"));
    }

    internal override bool HandleStoryRefActivated(Actor actor, uint refEntityId, uint baseFormId)
    {
        if (actor?.EntityId != Story.OwningPlayer || !Story.Active) return false;
        // Opening the password terminal only re-checks the password; the activation is never
        // claimed.
        if (baseFormId == JimmyTerminal) { RefreshJimmyPassword(); return false; }
        return false;
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (selection is not { TerminalBaseId: PatriotismTerminal } || selection.ActorEntityId != Story.OwningPlayer || !Story.Active || Story.CurrentStage is < 20 or >= 100) return false;
        var actor = Story.OwnerActor;
        switch (selection.MenuItemId)
        {
            // Handing in the evidence needs the item in the inventory: one is removed and stage
            // 100 is set. Without it the choice is not handled.
            case 5:
                if (actor?.Inventory?.GetItem(JimmyEvidence) is null) return false;
                Story.World.Inventories.RemoveSome(actor!.EntityId, JimmyEvidence, 1U);
                Story.SetStage(100, true);
                return true;
            case 3:
            case 6:
                Story.SetStage(120, true);
                return true;
        }
        return false;
    }

    internal override void OnStoryFinished(bool failed)
    {
        base.OnStoryFinished(failed);
        if (!failed) Story.OwnerActor?.SetActorValue(PlayerPassedValue, 1f, true, 0f, 0f, 0, 1);
    }

    /// <summary>Plays the mannequin's line matching its greeting counter and advances the counter up to 4.</summary>
    internal override bool HandleStoryTalkingActivatorGreeting(Actor actor, uint refEntityId, uint baseFormId)
    {
        if (actor?.EntityId != Story.OwningPlayer || !Story.Active || !IsPatriotismIntercom(baseFormId)) return false;
        if (Story.CurrentStage >= 100) return false;
        if (Story.CurrentStage == 10) Story.SetStage(20, true);
        if (Story.CurrentStage < 20) return false;
        // Built lazily so the dialogue lookup runs once, not on every greeting.
        interrogationLines ??= Story.World.DataService.GetNPCDialogueDataByQuest(FormId)
            .SelectMany(topic => Story.World.DataService.GetDialogueData(topic.Key)?.InfoId ?? [])
            .Select(id => Story.World.DataService.Get<INFO>(id))
            .Where(info => info is not null).ToList()!;
        var counter = helloCounters.GetValueOrDefault(baseFormId);
        var line = SelectInterrogationLine(interrogationLines, baseFormId, counter);
        Logging.Write(LogLevel.Information, "Patriotism intercom: ref 0x{0:X8} base 0x{1:X8} stage {2} response {3} INFO 0x{4:X8}", refEntityId, baseFormId, Story.CurrentStage, counter, line?.FormID ?? 0U);
        // When no line matches, the counter stays the same and the greeting is not handled.
        if (line is null) return false;
        // A counter of 3 plays the line whose hello variable equals 3 and then becomes 4; at 4 it
        // stays 4, so the last line repeats.
        helloCounters[baseFormId] = Math.Min(counter + 1, 4);
        Story.World.DialogueManager.PlayDialog(line.FormID, refEntityId, actor, actor.EntityId);
        return true;
    }

    /// <summary>
    /// Requests for stage 41 or 81 are stored as 40 or 80.
    /// </summary>
    internal override ushort NormalizeStoryStage(ushort requested) => requested switch
    {
        41 => 40,
        81 => 80,
        _ => requested,
    };

    internal override void OnStoryStage(ushort stage)
    {
        if (stage < 100)
        {
            RefreshJimmyPassword();
            GrantEvidence();
        }
        if (stage == 100)
        {
            var loudspeaker = Story.AliasNamed("Loudspeaker");
            // If the success scene cannot be queued, stage 105 is set directly so the quest still
            // reaches it. Stage 100 skips the base handling.
            if (!Story.TryQueueSimpleScene("Success", loudspeaker, 105, null, false)) Story.SetStage(105, true);
            return;
        }
        base.OnStoryStage(stage);
    }

    internal override bool HandleStoryItemPickedUp(Actor? actor, uint itemRefId, uint itemBaseFormId) => LearnPasswordNote(actor, itemBaseFormId);

    /// <summary>
    /// Maps the two diary book forms to stages 40 and 80; any other book gives 0, meaning "not a
    /// diary".
    /// </summary>
    internal static ushort DiaryStage(uint book) => book switch { 1581358 => 40, 1581196 => 80, _ => 0 };
    internal override bool HandleStoryBookRead(Actor? actor, uint itemRefId, uint itemBaseFormId)
    {
        if (actor?.EntityId != Story.OwningPlayer || !Story.Active || Story.CurrentStage >= 100) return false;
        var stage = DiaryStage(itemBaseFormId);
        // Reading a diary is claimed even when its stage was already set; the stage itself is set
        // only once.
        if (stage != 0) { if (!Story.HasStage(stage)) Story.SetStage(stage, true); return true; }
        return LearnPasswordNote(actor, itemBaseFormId);
    }

    private bool LearnPasswordNote(Actor? actor, uint itemBaseFormId)
    {
        if (actor?.EntityId != Story.OwningPlayer || itemBaseFormId != JimmyPasswordNote) return false;
        // Passes true so the password is granted even if the note is not in the inventory at this
        // moment.
        RefreshJimmyPassword(true);
        return true;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads: note, or stage 50, or stage 60, or
    /// stage 30 together with stage 40 or 41.
    /// </summary>
    internal static bool KnowsJimmyPassword(bool hasPasswordNote, Func<ushort, bool> hasStage) => hasPasswordNote || hasStage(50) || hasStage(60) || hasStage(30) && (hasStage(40) || hasStage(41));

    private void RefreshJimmyPassword(bool passwordNoteRead = false)
    {
        var actor = Story.OwnerActor;
        if (!Story.Active || actor?.Inventory is null || Story.CurrentStage >= 100) return;
        var hasTerminalPassword = actor.Inventory.GetItem(JimmyTerminalPassword) is not null;
        var hasPasswordNote = passwordNoteRead || actor.Inventory.GetItem(JimmyPasswordNote) is not null;
        // An owner who already holds the terminal password still gets stage 50 below; otherwise
        // some way of knowing the password is required.
        if (!hasTerminalPassword && !KnowsJimmyPassword(hasPasswordNote, Story.HasStage)) return;
        if (!hasTerminalPassword) Story.World.Inventories.AddItem(actor, JimmyTerminalPassword, 1, -2, false, ItemTransferReason.QuestAdd);
        // Stage 50 is set only if neither 50 nor 60 has been reached, so a later stage is never
        // followed by a return to 50.
        if (!Story.HasStage(50) && !Story.HasStage(60)) Story.SetStage(50, true);
    }

    private void GrantEvidence()
    {
        var actor = Story.OwnerActor;
        // Evidence is given only between stage 60 and stage 99, and only when the owner does not
        // already hold one.
        if (!Story.Active || Story.CurrentStage >= 100 || !Story.HasStage(60)) return;
        if (actor?.Inventory is not null && actor.Inventory.GetItem(JimmyEvidence) is null) Story.World.Inventories.AddItem(actor, JimmyEvidence, 1, -2, false, ItemTransferReason.QuestAdd);
    }

    internal static bool IsPatriotismIntercom(uint form) => form is MannequinJimmy or MannequinAnnouncerTopher or MannequinJianjun;

    /// <summary>Picks the first line conditioned on this mannequin and on the mannequin's hello variable equal to the counter.</summary>
    internal static INFO? SelectInterrogationLine(IEnumerable<INFO> lines, uint mannequin, int counter)
    {
        if (!IsPatriotismIntercom(mannequin)) return null;
        var variable = mannequin switch { MannequinJimmy => "::iJimmyHelloValue_var", MannequinAnnouncerTopher => "::iTopherHelloValue_var", _ => "::iJianjunHelloValue_var" };
        // A line matches when it has a function-72 condition on this mannequin equal to 1, and a
        // function-629 condition on this quest's form (575617, the same as FormId) that names the
        // mannequin's hello variable and equals the counter clamped to 0–4.
        return lines.FirstOrDefault(info => info.Conditions.Any(c => c.Function == 72 && c.Paramone == mannequin && (ConditionType)c.Type == ConditionType.EqualTo && c.Comparisonvalue == 1f)
            && info.Conditions.Any(c => c.Function == 629 && c.Paramone == 575617u && (ConditionType)c.Type == ConditionType.EqualTo
                && string.Equals(c.ParamtwoString, variable, StringComparison.OrdinalIgnoreCase) && c.Comparisonvalue == Math.Clamp(counter, 0, 4)));
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Objectives are rebuilt only while the stage is between 20 and 99.
        if (stage < 20 || stage >= 100) return false;
        foreach (var (objective, state) in ObjectiveStates(Story.HasStage))
            Story.SetObjective(objective, state, state == QuestObjectiveState.Active ? QuestObjectiveInstanceEvent.DefinitionInitialize : QuestObjectiveInstanceEvent.Finished);
        return true;
    }

    /// <summary>
    /// Example: with stages 30 and 50 done, objective 30 is Completed, 50 is Yellow and 60 is
    /// Active; the three mannequin objectives stay Yellow until stages 70, 30 and 90 respectively.
    /// </summary>
    internal static IEnumerable<(short Objective, QuestObjectiveState State)> ObjectiveStates(Func<ushort, bool> done)
    {
        yield return (20, done(70) ? QuestObjectiveState.Completed : QuestObjectiveState.Yellow);
        yield return (21, done(30) ? QuestObjectiveState.Completed : QuestObjectiveState.Yellow);
        yield return (22, done(90) ? QuestObjectiveState.Completed : QuestObjectiveState.Yellow);
        yield return (30, done(40) || done(50) || done(60) ? QuestObjectiveState.Completed : done(30) ? QuestObjectiveState.Yellow : QuestObjectiveState.Active);
        yield return (70, done(80) ? QuestObjectiveState.Completed : done(70) ? QuestObjectiveState.Yellow : QuestObjectiveState.Active);
        yield return (50, done(60) ? QuestObjectiveState.Completed : done(50) ? QuestObjectiveState.Yellow : QuestObjectiveState.Active);
        // Objective 60 never reaches Completed here and stays Yellow once stage 60 is done.
        yield return (60, done(60) ? QuestObjectiveState.Yellow : QuestObjectiveState.Active);
    }
}
