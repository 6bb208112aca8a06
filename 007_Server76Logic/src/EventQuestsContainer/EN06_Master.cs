using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.QuestsContainer;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
///     EN06 — The Race for the Presidency coordinator. Players register at the registration
///     terminals, and after a short sign-up window every queued player is sent into the race
///     event quest. Winners are recorded as presidents and may use the presidential vendor.
/// </summary>
public class EN06_Master : QuestBase
{
    public const uint FormId = 0x002B477E; // 2836350 — EN06_Master

    /// <summary>The instanced race-event quest the coordinator launches for the registered players.</summary>
    private const uint RaceEventFormId = 0x002B477F; // 2836351

    /// <summary>The registration terminal and its subterminal (which also grants
    /// EN06_PlayerPerformedResearch on registration).</summary>
    public const uint RegistrationTerminalBase = 0x002B47C2; // 2836418
    public const uint RegistrationSubterminalBase = 0x002B47B7; // 2836407

    /// <summary>The presidential-vendor terminal and its confirmation terminal. A pick on the vendor
    /// terminal is staged; menu item 1 on the confirmation terminal completes the exchange.</summary>
    public const uint VendorTerminalBase = 0x0052BDE0; // 5422560
    public const uint VendorConfirmationBase = 0x0052BDE1; // 5422561

    /// <summary>The Presidential Seal, consumed by the vendor's confirmation box.</summary>
    private const uint PresidentialSeal = 0x002B59BF; // 2841023

    /// <summary>The AV stamping a previous winner ("President").</summary>
    public const uint BecamePresidentAV = 0x003801BA; // 3670458 — EN06_BecamePresidentAV

    /// <summary>EN06_QuestTurnedOn — global set when the coordinator starts.</summary>
    private const uint EN06_QuestTurnedOn = 0x004FD923; // 5232931

    /// <summary>Set when a player registers for the race, cleared on withdrawal.</summary>
    private const uint EN06_PlayerRegisteredForVoting = 0x0052845A; // 5407834

    /// <summary>Set together with the registration flag, cleared on withdrawal.</summary>
    private const uint EN06_PlayerShouldBeOnQuest = 0x0052BDD7; // 5422551

    /// <summary>The subterminal registration also grants this research flag.</summary>
    private const uint EN06_PlayerPerformedResearch = 0x002B5B4B; // 2841419

    /// <summary>The bunker location whose entry starts the intro.</summary>
    private const uint WhitespringBunkerLocation = 0x00129906; // 1218822 — LocWhitespringBunkerLocation
    private const uint EN02_MQ_Us = 0x000293A3; // 168867 — required completed quest for the intro

    /// <summary>MainMenu item ids on the EN06 registration terminals.</summary>
    private const uint EN06_OptOutofNotifications = 0x0052BDE7; // 5422567
    private const int RegisterMenuItem = 4;
    private const int WithdrawMenuItem = 1;
    private const int SubterminalMenuItem = 3;
    private const int OptOutMenuItem = 6;
    private const int OptInMenuItem = 7;

    /// <summary>Countdown after the first registration before the race launches.</summary>
    private const float RegistrationWindowSeconds = 60f;

    /// <summary>Cooldown after a race launches before registration can open again.</summary>
    private const float RaceRestartCooldownSeconds = 600f;

    /// <summary>
    ///     The voting site locations.
    /// </summary>
    public static readonly uint[] VotingSiteLocations =
    [
        0x00006D9C, // 28060
        0x0009056E, // 591214
        0x0000414B, // 16715
        0x0005F0BE, // 389310
        0x0006DE2D, // 450093
        0x0009A18A, // 631178
        0x00070368  // 459624
    ];

    /// <summary>
    ///     Vendor terminal menu item → leveled list handed over when the exchange is confirmed.
    /// </summary>
    private static readonly Dictionary<int, uint> VendorItems = new()
    {
        [1] = 0x00007363, // 29539
        [2] = 0x0052A873, // 5417075
        [3] = 0x0052A874  // 5417076
    };

    // waitingPlayers (registered, not yet launched) and introTriggered (players whose bunker intro
    // has already started) are multiplayer bookkeeping; Presidents holds the recorded winners.
    private readonly HashSet<uint> waitingPlayers = [];
    private readonly HashSet<uint> introTriggered = [];
    public readonly HashSet<uint> Presidents = [];

    /// <summary>The pick awaiting confirmation per actor (first terminal click), session-scoped.</summary>
    private readonly ConcurrentDictionary<uint, uint> pendingVendorPick = new();

    // True while we're waiting for the countdown to tick after the first registration.
    private bool registrationOpen;

    // Countdown to the launch, and cooldown after a race.
    private float secondsToStart;
    private float restartCooldown;

    // Periodic bunker-scan cadence (polled, since there is no trigger-enter hook).
    private int bunkerScanTicks;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.EN06_Master_0806903F;
        base.Init(eventData);
        SetGlobal(EN06_QuestTurnedOn, 1f);
        Logging.Write(LogLevel.Debug, "EN06_Master registered (Race for the Presidency coordinator); quest turned on.");
    }

    private void SetGlobal(uint globForm, float value) => WorldState.GlobalValues.SetValue(
        (FormIndexLists.Globals)WorldState.DataService.GetGLOBIndex(globForm),
        value);

    /// <summary>
    ///     Terminal menu action — called when a player picks a menu item on one of the EN06
    ///     registration terminals (or their subterminal).
    /// </summary>
    public void HandleRegistrationTerminalSelection(Actor actor, uint terminalBaseId, int menuItemId)
    {
        if (actor is null) return;
        var isRegistration = terminalBaseId == RegistrationTerminalBase;
        var isSubterminal = terminalBaseId == RegistrationSubterminalBase;
        // Picks on any other terminal are ignored.
        if (!isRegistration && !isSubterminal) return;

        Logging.Write(LogLevel.Debug, "EN06_Master: {0} ran registration terminal 0x{1} item {2}.",
            actor.EntityId.ToHex(), terminalBaseId.ToString("X8"), menuItemId);

        // Register: set the registration flags and queue the player for the race.
        if (menuItemId == RegisterMenuItem)
        {
            // The flags are not set during the cooldown, when RegisterPlayer would refuse the
            // player.
            if (restartCooldown > 0f) return;
            actor.SetActorValue(EN06_PlayerRegisteredForVoting, 1f, false);
            actor.SetActorValue(EN06_PlayerShouldBeOnQuest, 1f, false);
            // Only the subterminal grants the research flag.
            if (isSubterminal)
                actor.SetActorValue(EN06_PlayerPerformedResearch, 1f, false);
            RegisterPlayer(actor);
        }
        // Withdraw: clear the registration flags and remove the player from the queue.
        else if (menuItemId == WithdrawMenuItem && isRegistration)
        {
            actor.SetActorValue(EN06_PlayerRegisteredForVoting, 0f, false);
            actor.SetActorValue(EN06_PlayerShouldBeOnQuest, 0f, false);
            UnregisterPlayer(actor);
        }
        // Opt out of notifications — sets the flag.
        else if (menuItemId == OptOutMenuItem)
        {
            actor.SetActorValue(EN06_OptOutofNotifications, 1f, false);
        }
        // Opt in to notifications — clears the flag.
        else if (menuItemId == OptInMenuItem)
        {
            actor.SetActorValue(EN06_OptOutofNotifications, 0f, false);
        }
    }

    /// <summary>Remove this actor from the queue of players waiting for the race.</summary>
    public void UnregisterPlayer(Actor actor)
    {
        // Null or unqueued actors are ignored; the log line is written only when someone is
        // actually removed.
        if (actor is not null && waitingPlayers.Remove(actor.EntityId))
            Logging.Write(LogLevel.Debug, "EN06_Master: {0} withdrew ({1} waiting).",
                actor.EntityId.ToHex(), waitingPlayers.Count);
    }

    /// <summary>Record the race's winner: note them as president, stamp the president AV on the
    /// actor and refresh the officer reward.</summary>
    public void RecordPresident(Actor actor)
    {
        if (actor is null) return;
        // Recording the same winner again leaves the set unchanged, but it still re-stamps the AV
        // and refreshes the reward.
        Presidents.Add(actor.EntityId);
        actor.SetActorValue(BecamePresidentAV, 1f, false);
        EN05_MQ_Officer.RefreshPresidency(WorldState, actor);
    }

    /// <summary>
    ///     The presidential vendor: a click on a vendor item stages it; the confirmation item
    ///     consumes the Presidential Seal and hands over the pick's leveled list. A president who
    ///     confirms without a staged pick and holds no seal is given one.
    /// </summary>
    public void HandlePresidentialVendor(Actor actor, uint terminalBaseId, int menuItemId)
    {
        if (actor is null) return;
        // A later click replaces the staged pick, so the last pick wins. Menu ids missing from
        // VendorItems fall through and end at the next check.
        if (terminalBaseId == VendorTerminalBase && VendorItems.TryGetValue(menuItemId, out var pick))
        {
            pendingVendorPick[actor.EntityId] = pick;
            return;
        }
        if (terminalBaseId != VendorConfirmationBase || menuItemId != 1) return;
        // TryRemove runs first, so a staged pick is discarded even when the seal is missing.
        if (pendingVendorPick.TryRemove(actor.EntityId, out var chosen) &&
            WorldState.Inventories.ContainerHasItem(actor.EntityId, PresidentialSeal))
        {
            WorldState.Inventories.RemoveSome(actor.EntityId, PresidentialSeal, 1, true);
            if (WorldState.DataService.Get<Server76.Logic.ESM.Signatures.LVLI>(chosen)
                is { } leveled)
                WorldState.Inventories.ProcessLeveledItemList(leveled, actor.EntityId,
                    Actor.NormalizePlayerLevel(actor.Session?.PlayerSession?.Level ?? 1));
            Logging.Write(LogLevel.Debug, "EN06_Master: {0} exchanged a Presidential Seal for {1}.",
                actor.EntityId.ToHex(), chosen.ToHex());
        }
        else if ((Presidents.Contains(actor.EntityId) ||
                  (actor.TryGetDisplayValue(BecamePresidentAV, out var wasChosen) && wasChosen > 0)) &&
                 !WorldState.Inventories.ContainerHasItem(actor.EntityId, PresidentialSeal))
        {
            WorldState.Inventories.AddItem(actor, PresidentialSeal, 1, -2, true,
                Server76.Logic.Data.Snapshots.Structs.ItemTransferReason.TransferredToScript, false);
            Logging.Write(LogLevel.Debug, "EN06_Master: {0} claimed the Presidential Seal.",
                actor.EntityId.ToHex());
        }
    }

    /// <summary>
    ///     DEV: mark this account as having completed EN02, turn the quest on, reset the
    ///     registration flags and allow the bunker intro to fire again, so the presidential line
    ///     can be tested before the early quests function.
    /// </summary>
    public void PrepareTestPlayer(Actor actor)
    {
        if (actor is null) return;
        var eN02 = WorldState.DataService.GetQUSTIndex(EN02_MQ_Us);
        // Checking first keeps EN02 from being listed twice.
        if (!actor.completedQuestIndexes.Contains(eN02))
            actor.completedQuestIndexes.Add(eN02);
        SetGlobal(EN06_QuestTurnedOn, 1);
        actor.SetActorValue(EN06_PlayerRegisteredForVoting, 0f, false); // fresh candidate state
        actor.SetActorValue(EN06_PlayerShouldBeOnQuest, 0f, false);
        // Removing the actor lets the bunker scan start the intro for it again.
        introTriggered.Remove(actor.EntityId);
        Logging.Write(LogLevel.Debug,
            "EN06_Master: prepared {0} for the presidential questline (EN02 complete, quest on).",
            actor.EntityId.ToHex());
    }

    /// <summary>
    ///     Queue a registered player for the race. The first registration opens the sign-up
    ///     window: after the countdown, every queued player is launched into the race together.
    /// </summary>
    public void RegisterPlayer(Actor actor)
    {
        // No new registration during the post-race cooldown.
        if (actor is null || restartCooldown > 0f) return;
        // A repeat registration is ignored, so it neither re-logs nor restarts the countdown.
        if (!waitingPlayers.Add(actor.EntityId)) return; // already queued

        Logging.Write(LogLevel.Debug, "EN06_Master: {0} registered for the race ({1} waiting).",
            actor.EntityId.ToHex(), waitingPlayers.Count);

        // Only the first registration starts the timer; later ones join the running window without
        // extending it.
        if (!registrationOpen)
        {
            registrationOpen = true;
            secondsToStart = RegistrationWindowSeconds;
        }
    }

    /// <summary>
    ///     Start the MODUS intro event quest for this session's active actor.
    /// </summary>
    public void BeginIntroFor(AccountSession session)
    {
        // This does not add the actor to introTriggered, so the bunker scan can still start the
        // intro for it.
        if (session?.ActiveActor is null) return;
        WorldState.StoryManager.StartEventQuestForced(
            EN06_Intro.QuestFormId, // 5422538 — EN06_QF_IntroStartsMODUSRiff_05285F0C
            session);
    }

    public override void Tick(float deltaTime)
    {
        // The bunker scan runs every fifth tick and sits before the cooldown return, so intros
        // still start while a race is cooling down.
        if (++bunkerScanTicks >= 5)
        {
            bunkerScanTicks = 0;
            ScanBunkerEntries();
        }

        // Restart cooldown after a race before registration can open again.
        if (restartCooldown > 0f)
        {
            // Countdown and cooldown drop by one per tick whatever deltaTime is, so 60 and 600 are
            // counted in ticks.
            restartCooldown -= 1f;
            // Returning here also freezes the sign-up countdown, but no window can be open now:
            // RegisterPlayer refuses during the cooldown and LaunchRace closes the window before
            // setting it.
            return;
        }

        if (!registrationOpen) return;

        secondsToStart -= 1f;
        // Launches once the value reaches zero or below, so a 60 window fires on the 60th tick
        // after the first registration.
        if (secondsToStart > 0f) return;

        LaunchRace();
    }

    private void ScanBunkerEntries()
    {
        // The index is looked up once per scan rather than once per peer.
        var mqUsIndex = WorldState.DataService.GetQUSTIndex(EN02_MQ_Us);
        foreach (var session in WorldState.ActorManager.GetPeers())
        {
            var actor = session.ActiveActor;
            // An actor gets the intro at most once while it stays in this set. It is added before
            // the quest starts, so a later scan cannot start it twice.
            if (actor is null || introTriggered.Contains(actor.EntityId)) continue;

            var inBunker = IsInWhitespringBunker(actor);
            if (inBunker)
                Logging.Write(LogLevel.Debug, "EN06_Master: {0} in bunker (loc {1}), One-of-Us done={2}.",
                    actor.EntityId.ToHex(), actor.LocationId.ToHex(),
                    actor.completedQuestIndexes.Contains(mqUsIndex));
            // The intro needs EN02_MQ_Us completed as well as presence in the bunker.
            if (actor.completedQuestIndexes.Contains(mqUsIndex) && inBunker)
            {
                introTriggered.Add(actor.EntityId);
                Logging.Write(LogLevel.Debug,
                    "EN06_Master: {0} entered the bunker — starting the MODUS intro.", actor.EntityId.ToHex());
                WorldState.StoryManager.StartEventQuestForced(
                    EN06_Intro.QuestFormId, // 5422538 — EN06_QF_IntroStartsMODUSRiff_05285F0C
                    session);
            }
        }
    }

    /// <summary>
    ///     True when the actor's location, or the location of the cell it stands in, has the
    ///     bunker location in its parent chain.
    /// </summary>
    private bool IsInWhitespringBunker(Actor actor)
    {
        if (LocationChainContains(actor.LocationId)) return true;
        // The actor's LocationId is also looked up as a cell, whose own location is then walked.
        // With no such cell the value is 0 and the result is false.
        var cell = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.CELL>(actor.LocationId);
        return LocationChainContains(cell?.Location ?? 0);
    }

    private bool LocationChainContains(uint loc)
    {
        // At most 16 steps up the parent chain, so a cyclic chain cannot loop forever. A missing
        // location or parent ends the walk with false.
        for (var i = 0; loc != 0 && i < 16; i++)
        {
            if (loc == WhitespringBunkerLocation) return true;
            var parent = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.LCTN>(loc);
            loc = parent?.Parentlocation ?? 0;
        }
        return false;
    }

    /// <summary>
    ///     Launch the race with every queued player who is still online.
    /// </summary>
    private void LaunchRace()
    {
        // The window is closed first so a registration after the cooldown opens a fresh window.
        registrationOpen = false;
        secondsToStart = 0f;

        // Queued players who are offline or have no active actor are dropped. The queue is cleared
        // anyway, so they must register again.
        var racers = waitingPlayers
            .Select(id => WorldState.ActorManager.TryGetPeer(id, out var p) ? p : null)
            .Where(p => p?.ActiveActor is not null)
            .ToList();
        waitingPlayers.Clear();

        // With nobody to launch, no cooldown is set and the next registration can open a window at
        // once.
        if (racers.Count == 0)
        {
            // No one is left to race — quest stays running and waits.
            return;
        }

        Logging.Write(LogLevel.Debug, "EN06_Master: launching the Race for the Presidency for {0} player(s).",
            racers.Count);

        foreach (var racer in racers)
            WorldState.StoryManager.StartEventQuestForced(RaceEventFormId, racer!);

        // Start the restart cooldown so the next window opens after RaceRestartCooldownSeconds.
        restartCooldown = RaceRestartCooldownSeconds;
    }

    /// <summary>
    ///     The debate: every racer still online gets the debate event quest.
    /// </summary>
    internal void StartDebate(System.Collections.Generic.List<uint> racerIds)
    {
        // Ids with no online peer or no active actor are skipped, the same filter LaunchRace uses.
        var racers = racerIds
            .Select(id => WorldState.ActorManager.TryGetPeer(id, out var p) ? p : null)
            .Where(p => p?.ActiveActor is not null)
            .ToList();
        if (racers.Count == 0) return;
        Logging.Write(LogLevel.Debug, "EN06_Master: convening the debate for {0} racer(s).", racers.Count);
        foreach (var racer in racers)
            WorldState.StoryManager.StartEventQuestForced(0x002B4780, racer!); // 2836352 — EN06_QF_Debate01
    }
}
