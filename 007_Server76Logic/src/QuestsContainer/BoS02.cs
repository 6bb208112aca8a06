/*
 * Runs one player's enlistment quest as a chain of stages moved forward by terminal choices,
 * reference and alias activations, items held and two polling timers. OnStoryStage reapplies the
 * barracks keyword, hands out and takes back paperwork, restarts the queue watcher and at stage
 * 1800 chains to 1900. Stage 1900 sets completion values and fires the next quest's start keyword
 * once. OnStoryStarted rebuilds the same state on resume: both timers, the keyword, a missing ID
 * card, the 1900 chain and a helper quest for the queue scenes. The queue timer tracks how long
 * each ticket has been held and sets a global queue number after 30 seconds; Dispose deletes both
 * timers.
 */
using System;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Enlistment: answer the application terminals, wait in the numbered DMV
/// queues, collect the ID cards, scan the military ID, then present it at the
/// barracks terminal.
/// </summary>
public sealed class BoS02 : StoryTellerQuestBase
{
    /// <summary>
    /// Set once the next quest's keyword has fired, so stage 1900 does not start that quest twice.
    /// </summary>
    private bool successorStarted;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.BoS02;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // Each watcher checks its own guard, so these calls are harmless when a timer already runs
        // or its stages are past.
        WatchBarracks();
        WatchDmvQueue();
        GrantBarracksAccess();
        // Between stages 1700 and 1750 the player needs the military ID card for the scan;
        // GiveOnce adds it only when it is absent.
        if (Story.HasStage(1700) && !Story.HasStage(1750))
            GiveOnce(MilitaryIDCard);
        // A resume between stages 1800 and 1900 finishes the chain that OnStoryStage would
        // otherwise have run.
        if (Story.HasStage(1800) && !Story.HasStage(1900))
            Story.SetStage(1900, true);

        // The DMV queue scenes run on a separate helper quest for this player.
        if (Story.OwnerActor?.Session == null ||
            !Story.World.StoryTellers.TryResolveQuest(
                321691u, out FormIndexLists.Quests quest))
            return;

        // Reuses this player's running helper quest or starts it at stage 10. dmvSupport stays
        // null without a session or a resolved quest, and TickQueue then skips queuing scenes.
        dmvSupport = Story.World.StoryTellers.Get(Story.OwningPlayer, quest) ??
                     Story.World.StoryTellers.StartQuest(
                         Story.OwnerActor.Session, quest, 10);
    }

    /// <summary>
    /// Keyword token added to the owner once stage 1750 is reached.
    /// </summary>
    private const string EntryKeywordToken = "0x0038604A";

    // Reapplied on every stage so the barracks access keyword survives a
    // new session or a quest reset.
    private void GrantBarracksAccess()
    {
        // Only adds the keyword; nothing in this class removes it.
        if (Story.HasStage(1750))
            Story.OwnerActor?.KeywordCollection.Add(EntryKeywordToken);
    }

    // Sets stage 100 once the player comes within BarracksRadius of the
    // intercom reference.
    private uint barracksTimer;
    /// <summary>
    /// Authored reference whose resolved position is the center of the barracks radius check.
    /// </summary>
    private const uint IntercomRef = 3_746_487;
    private const float BarracksRadius = 2500f;
    private void WatchBarracks()
    {
        // No timer starts when one is already running, stage 100 is set or the quest has reached
        // 200.
        if (barracksTimer != 0 || Story.HasStage(100) || Story.CurrentStage >= 200)
            return;

        // Polls on the same 2-second interval as the queue watcher.
        barracksTimer = Story.World.TimerService.CreateTimer(
            2, _ =>
            {
                Actor owner = Story.OwnerActor;
                // The timer deletes itself and clears its id when the quest is inactive or has no
                // owner, and once stage 100 or 200 makes the check unneeded.
                if (!Story.Active || owner == null)
                {
                    Story.World.TimerService.Delete(barracksTimer);
                    barracksTimer = 0;
                    return;
                }

                if (Story.HasStage(100) || Story.CurrentStage >= 200)
                {
                    Story.World.TimerService.Delete(barracksTimer);
                    barracksTimer = 0;
                    return;
                }

                // Distances are compared squared: 2500 squared is 6,250,000, so a player 2000 away
                // (4,000,000) sets stage 100 and one 3000 away (9,000,000) does not. With no
                // resolved position, this tick does nothing.
                System.Numerics.Vector3? intercom = Story.ResolvePosition(IntercomRef);
                if (intercom != null &&
                    System.Numerics.Vector3.DistanceSquared(owner.Position, intercom.Value)
                        <= BarracksRadius * BarracksRadius)
                    Story.SetStage(100, true);
            });
    }

    private StoryTeller.StoryTeller dmvSupport;

    // Authored references of the registration, application and barracks terminals.
    private const uint RegistrationTerminalRef = 5_129_609;
    private const uint ApplicationTerminalRef = 2_613_961;
    private const uint FinalTerminalRef = 2_536_157;
    /// <summary>
    /// Alias id 4, compared directly instead of looked up by name.
    /// </summary>
    private const uint McClintockTargetAlias = 4;

    /// <summary>
    /// True when the id is the authored reference itself or a runtime entity whose original form id
    /// is that reference; an unresolved id gives false.
    /// </summary>
    private static bool IsRef(uint entityId, uint authored, StoryTeller.StoryTeller story)
    {
        if (entityId == authored)
            return true;
        TesObject actual = story.ResolveEntity(entityId);
        return actual?.originalFormID == authored;
    }

    /// <summary>
    /// Activating the barracks terminal reference tries to open the barracks.
    /// </summary>
    internal override bool HandleStoryRefActivated(
        Actor actor, uint refEntityId, uint baseFormId)
    {
        // Only the owning player's activations count, and the method returns false even when it
        // acted.
        if (actor?.EntityId != Story.OwningPlayer) return false;
        if (IsRef(refEntityId, FinalTerminalRef, Story)) TryOpenBarracks();
        return false;
    }

    /// <summary>
    /// Four answers per terminal, one for each of menu items 1 to 4.
    /// </summary>
    private static readonly string[] Names =
        { "Enter your name", "George Washington", "Private Parts", "Anonymous" };
    private static readonly string[] Jobs =
        { "Army Recruit", "Survivor", "Encyclopedia Salesman", "Unspecified" };
    private static readonly string[] Addresses =
        { "Vault 76", "100 Witchita Avenue", "No current address", "1 Apocalypse Lane" };
    private const uint NameTerminal = 2_573_698;
    private const uint JobTerminal = 2_573_702;
    private const uint AddressTerminal = 2_573_726;
    private const uint ErrorTerminal = 2_780_640;
    private const uint ApplicationForm = 2_613_963;
    private const uint ApplicationFormV = 2_614_662;
    private const uint ApplicationFormStamped = 2_780_641;
    private const uint JunkMail = 2_613_974;
    private const uint GovernmentIDCard = 2_780_644;
    private const uint MilitaryIDCard = 3_393_405;
    private const uint IDChoiceAV = 5_129_611;
    private const uint RegistrationScanTerminal = 5_129_610;
    private const uint TicketB = 2_614_618;
    private const uint TicketC = 2_780_636;
    private const uint NumberB = 2_614_650;
    private const uint NumberC = 2_780_638;
    // Seconds a ticket holder waits before their queue number is called.
    private const double NumberCallSeconds = 30;
    /// <summary>
    /// When the player was first seen holding each ticket; null while not waiting.
    /// </summary>
    private DateTime? waitingB;
    private DateTime? waitingC;
    /// <summary>
    /// Timer id, with 0 meaning no timer is running.
    /// </summary>
    private uint queueTimer;

    /// <summary>
    /// Maps menu items 1 to 4 of the given terminal to indexes 0 to 3; any other terminal or item
    /// gives -1.
    /// </summary>
    private static int ChoiceIndex(
        StoryTellerTerminalSelection selection, uint terminal, string[] texts) =>
        selection.TerminalBaseId == terminal && selection.MenuItemId is >= 1 and <= 4
            ? selection.MenuItemId - 1
            : -1;

    /// <summary>
    /// Records the name, job and address answers from the application
    /// terminals; the address answer also hands over one application form.
    /// </summary>
    private void TryApplicationAnswer(StoryTellerTerminalSelection selection)
    {
        // Answers count only between stages 500 and 600.
        if (!Story.Active || !Story.HasStage(500) || Story.HasStage(600))
            return;

        int name = ChoiceIndex(selection, NameTerminal, Names);
        int job = ChoiceIndex(selection, JobTerminal, Jobs);
        int address = ChoiceIndex(selection, AddressTerminal, Addresses);
        // Name answers set stage 510 + index × 10 and store the choice as 1 to 4. For example,
        // item 3 on the name terminal gives index 2, stage 530 and value 3. Only the first
        // matching branch runs.
        if (name >= 0 && !Story.HasStage((ushort)(510 + name * 10)))
        {
            Story.SetStage((ushort)(510 + name * 10), true);
            Story.OwnerActor?.SetActorValue(IDChoiceAV, name + 1, false, 0, 0, 0, 0);
        }
        else if (job >= 0 && !Story.HasStage((ushort)(551 + job)))
            Story.SetStage((ushort)(551 + job), true);
        else if (address >= 0)
        {
            // Address answers set stages 561 to 564 once, but the form check below runs on every
            // address answer.
            if (!Story.HasStage((ushort)(561 + address)))
                Story.SetStage((ushort)(561 + address), true);
            // The visitor receives one application form if not already holding one.
            Actor visitor = Story.OwnerActor;
            if (visitor != null &&
                !Story.World.Inventories.ContainerHasItem(
                    visitor.EntityId, ApplicationForm))
            {
                // Adds one form and then reports it as picked up with 0 as the second argument.
                Story.World.Inventories.AddItem(
                    visitor, ApplicationForm, 1, -2);
                Story.World.StoryTellers?.NotifyItemPickedUp(
                    visitor, 0, ApplicationForm);
            }
        }
    }

    /// <summary>
    /// Handles the application, error, ID scan, registration and barracks
    /// terminals for the owning player.
    /// </summary>
    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // Ignores selections from anyone but the owning player; the method always returns false.
        if (selection == null || selection.ActorEntityId != Story.OwningPlayer)
            return false;
        // The application answers and the error terminal are checked on every selection, while the
        // scan, registration and barracks paths exclude each other in that order.
        TryApplicationAnswer(selection);
        if (selection.TerminalBaseId == ErrorTerminal &&
            selection.MenuItemId == 2)
            TryLearnError34B();
        // Any of menu items 1 to 4 on the scan terminal tries the military ID scan.
        if (selection.TerminalBaseId == RegistrationScanTerminal &&
            selection.MenuItemId is 1 or 2 or 3 or 4)
        {
            TryScanMilitaryID();
        }
        else if (IsRegistrationAttempt(
                selection.TerminalBaseId, selection.MenuItemId) &&
            IsRef(selection.TerminalRefId, RegistrationTerminalRef, Story))
            TryRegister();
        else if (IsRef(selection.TerminalRefId, FinalTerminalRef, Story))
            TryOpenBarracks();
        return false;
    }

    /// <summary>
    /// Menu items 1 and 4 to 7 of the registration terminal count as a
    /// registration attempt.
    /// </summary>
    internal static bool IsRegistrationAttempt(uint terminal, ushort item) =>
        terminal == 5_129_608 && (item == 1 || item >= 4 && item <= 7);

    /// <summary>
    /// False when there is no owner.
    /// </summary>
    private bool Has(uint item)
    {
        Actor owner = Story.OwnerActor;
        return owner != null && Story.World.Inventories.ContainerHasItem(owner.EntityId, item);
    }

    /// <summary>
    /// Adds one copy only when none is held.
    /// </summary>
    private void GiveOnce(uint item)
    {
        Actor owner = Story.OwnerActor;
        if (owner != null && !Has(item))
            Story.World.Inventories.AddItem(owner, item, 1, -2);
    }

    /// <summary>
    /// Removes one copy only when one is held.
    /// </summary>
    private void Take(uint item)
    {
        Actor owner = Story.OwnerActor;
        if (owner != null && Has(item))
            Story.World.Inventories.RemoveSome(owner.EntityId, item, 1, true);
    }

    private void ApplyPaperwork(ushort stage)
    {
        // Stages hand out and take back forms, tickets and ID cards, and
        // reset the called queue numbers.
        switch (stage)
        {
            // Stage 800 ends the first queue: the form and ticket B are taken and number B is
            // reset to 0. Stage 1400 does the same for ticket C and number C, and stages not
            // listed do nothing.
            case 800: Take(ApplicationForm); Take(TicketB); ServeDone(NumberB); break;
            case 1000: Take(JunkMail); break;
            case 1100: GiveOnce(ApplicationFormV); break;
            case 1400: Take(TicketC); ServeDone(NumberC); break;
            case 1500:
                Take(ApplicationFormV); GiveOnce(ApplicationFormStamped); break;
            case 1600: Take(ApplicationFormStamped); break;
            case 1700:
                GiveOnce(GovernmentIDCard); GiveOnce(MilitaryIDCard); break;
        }
    }

    /// <summary>
    /// Globals are read and written through the index the data service maps from the form id.
    /// </summary>
    private float GlobalValue(uint form) =>
        Story.World.GlobalValues.GetValue(
            (FormIndexLists.Globals)Story.World.DataService.GetGLOBIndex(form));

    private void SetGlobal(uint form, float value) =>
        Story.World.GlobalValues.SetValue(
            (FormIndexLists.Globals)Story.World.DataService.GetGLOBIndex(form),
            value);

    /// <summary>
    /// A called number is marked with 1 and cleared with 0.
    /// </summary>
    private void ServeDone(uint number) => SetGlobal(number, 0);

    /// <summary>
    /// Polls the two DMV queues every two seconds until stage 1400 is set.
    /// </summary>
    private void WatchDmvQueue()
    {
        // Not started once stage 1400 is set; stages 650 and 1200 call this again so the watcher
        // runs after it has stopped.
        if (queueTimer != 0 || Story.HasStage(1400))
            return;

        queueTimer = Story.World.TimerService.CreateTimer(2, _ =>
        {
            // The timer deletes itself when the quest is inactive or stage 1400 is set.
            if (!Story.Active || Story.HasStage(1400))
            {
                Story.World.TimerService.Delete(queueTimer);
                queueTimer = 0;
                return;
            }

            // Holding the first ticket advances to stage 700.
            if (Story.HasStage(600) && !Story.HasStage(700) && Has(TicketB))
                Story.SetStage(700, true);
            // Queue B is waited on from stage 600 until 800 while ticket B is held, and queue C
            // from 1300 until 1400 with ticket C. Losing the ticket resets the wait to null.
            waitingB = TickQueue(
                Story.HasStage(600) && !Story.HasStage(800) && Has(TicketB),
                waitingB, NumberB, "FirstLoop");
            waitingC = TickQueue(
                Story.HasStage(1300) && !Story.HasStage(1400) && Has(TicketC),
                waitingC, NumberC, "SecondLoop");
        });
    }

    private DateTime? TickQueue(bool waiting, DateTime? since,
        uint number, string loopScene)
    {
        // Example: ticket B is first seen at time t, so the FirstLoop scene is queued and t is
        // stored. On the first tick 30 or more seconds later with number B below 1, number B
        // becomes 1 and is logged. Later ticks keep t and do nothing, since the global is already
        // 1.
        if (!waiting)
            return null;
        if (since == null)
        {
            // The scene is queued only when the helper quest exists.
            dmvSupport?.TryQueueSimpleScene(
                loopScene, dmvSupport.AliasNamed("RadioStation"), 0);
            return DateTime.UtcNow;
        }
        if ((DateTime.UtcNow - since.Value).TotalSeconds >= NumberCallSeconds &&
            GlobalValue(number) < 1)
        {
            SetGlobal(number, 1);
            Logging.Write(
                Common.LogLevel.Services,
                "BoS02: DMV number {0:X8} called for player {1:X8}",
                number, Story.OwningPlayer);
        }
        return since;
    }

    /// <summary>
    /// Deletes both polling timers so their callbacks stop acting on this quest.
    /// </summary>
    public override void Dispose()
    {
        if (queueTimer != 0) Story.World.TimerService.Delete(queueTimer);
        if (barracksTimer != 0) Story.World.TimerService.Delete(barracksTimer);
        queueTimer = barracksTimer = 0;
        base.Dispose();
    }

    private void TryScanMilitaryID()
    {
        // The scan counts only between stages 1700 and 1750 while the card is held.
        if (Story.Active && Story.HasStage(1700) &&
            !Story.HasStage(1750) && Has(MilitaryIDCard))
            Story.SetStage(1750, true);
    }

    private void TryRegister()
    {
        // Registers once, before stage 250 or 300, and sets stage 100 first if the intercom
        // watcher has not set it.
        if (Story.Active && !Story.HasStage(250) && !Story.HasStage(300))
        {
            if (!Story.HasStage(100)) Story.SetStage(100, true);
            Story.SetStage(250, true);
        }
    }

    private void TryLearnError34B()
    {
        // The error choice counts once, and only after stage 1400.
        if (Story.Active && Story.HasStage(1400) && !Story.HasStage(1450))
            Story.SetStage(1450, true);
    }

    private void TryOpenBarracks()
    {
        // The barracks open between stages 1750 and 1800.
        if (Story.Active && Story.HasStage(1750) && !Story.HasStage(1800))
            Story.SetStage(1800, true);
    }

    /// <summary>
    /// Requests only activation events on alias 4.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && aliasId == McClintockTargetAlias;

    internal override bool HandleStoryAliasEvent(
        uint aliasId, string kind, uint actorEntityId,
        uint targetEntityId)
    {
        // An activation by the owner, or one with actor id 0, moves the quest from stage 400 to
        // 500 once; the method still returns false.
        if (kind == "activated" && aliasId == McClintockTargetAlias &&
            (actorEntityId == 0 || actorEntityId == Story.OwningPlayer) &&
            Story.HasStage(400) && !Story.HasStage(500))
            Story.SetStage(500, true);

        return false;
    }

    internal override void OnStoryStage(ushort stage)
    {
        // The keyword and paperwork run for every stage before the chain checks below.
        GrantBarracksAccess();
        ApplyPaperwork(stage);
        // Stages 650 and 1200 start a queue wait; make sure the watcher runs.
        if (stage == 650 || stage == 1200)
            WatchDmvQueue();

        // Stage 1800 sets 1900 and returns, so the completion work below runs only for a stage
        // 1900 call.
        if (stage == 1800 && !Story.HasStage(1900))
        {
            Story.SetStage(1900, true);
            return;
        }
        if (stage != 1900 || successorStarted || Story.OwnerActor == null)
            return;

        SetActorValue("pBoS02CompletedAV", 1);
        SetActorValue("pBoS03StartedAV", 1);
        uint keyword = Story.BoundForm("pBoS03_QuestStartKeyword");
        if (keyword == 0)
            return;

        // The flag is set only after the keyword is found, so a missing binding leaves a later
        // stage 1900 call free to try again.
        successorStarted = true;
        Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = Story.OwnerActor,
            keywordID = keyword
        }, keyword);
    }

    private void SetActorValue(string binding, float value)
    {
        uint form = Story.BoundForm(binding);
        // Bindings that resolve to 0 are skipped; any non-zero value passes true as the third
        // argument and is also passed as a short.
        if (form != 0 && Story.OwnerActor != null)
            Story.OwnerActor.SetActorValue(form, value, value != 0, 0, 0, 0, (short)value);
    }
}
