/*
 * Runs a timed election event: it spawns ballots at three randomly chosen polling sites, plus
 * scanners, endorsement printers, vote counters and sound markers, then tracks each player's votes
 * on a five-place leaderboard. Init chooses the sites and spawns everything before any player is
 * started, because the spawned quest objects record the instance id that only exists after the
 * public event is registered. Play moves through Waiting, Collecting, FinalTurnIn and Ended,
 * either when Tick counts phaseTimer down or, for the first step only, when a registration scanner
 * is used. Turned-in items reach UpdateItemQuantities, which updates the shared playerVotes list
 * and the leaderboard fields, and BuildAliases and BuildTextVars read those fields for every HUD
 * refresh. EndRace grants rewards and the seal, starts the debate on the master quest, and retires
 * the event ten seconds later.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.EventQuests.Helpers;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// Most state is per run, not per player: the chosen sites, the vote tally, the leaderboard
    /// slots and the phase clock are fields shared by every racer.
    /// </summary>
    public class EN06_Pres : EventQuestBase
    {
        /// <summary>
        /// Init assigns this to questFormID before base.Init runs.
        /// </summary>
        public const uint FormId = 2836351;

        private const uint BallotBase = 2836730;
        private const uint EndorsementBase = 2836764;
        /// <summary>
        /// Read once in Init. If the global is absent, endorsementVoteValue keeps 20.
        /// </summary>
        private const uint EndorsementVoteValueGlob = 2841020;

        /// <summary>
        /// SpawnRegistrationScanners spawns every placed object of this base type that DataService
        /// returns.
        /// </summary>
        private const uint RegistrationScannerBase = 3325954;

        private const uint VoteCounterBase = 35205;

        private const uint MasterQuestFormId = 2836350;

        // How many of the state's seven town halls this run's ballots rotate through.
        private const int ConcurrentSites = 3;

        // The seven polling sites.
        private readonly List<VotingSite> allSites;

        /// <summary>
        /// One polling site. The ballot list is filled when the site is built, and the two counters
        /// only matter for sites picked into activeSites.
        /// </summary>
        private sealed class VotingSite
        {
            public uint Location;
            public string Name;
            public uint ActiveDialog;
            public List<uint> Ballots = new();
            /// <summary>
            /// Set by PickActiveSites to the site's ballot count. Ballots are never added later, so
            /// it stays fixed for the run.
            /// </summary>
            public int Total;
            /// <summary>
            /// Raised by one for each ballot reported through objective 10. It feeds text variable
            /// 0 on the HUD.
            /// </summary>
            public int Collected;
        }

        // The sites this run's ballots rotate through.
        private readonly List<VotingSite> activeSites = new();

        /// <summary>
        /// Entity ids of the five leaderboard places, filled by RankLeaderboard. A place with no
        /// player holds 0.
        /// </summary>
        private uint aliasVoteLeader, aliasVote02, aliasVote03, aliasVote04, aliasVote05;
        private float votes02, votes03, votes04, votes05;
        private float leaderVotes;

        /// <summary>
        /// Votes earned per endorsement. Init replaces it with the global's value when that global
        /// exists.
        /// </summary>
        private float endorsementVoteValue = 20f;

        /// <summary>
        /// Must be declared with an initializer so it is ready before either constructor body calls
        /// BuildSites, which reads it.
        /// </summary>
        private readonly EN06_Pres_Data data = new();
        /// <summary>
        /// One entry per player who has turned anything in. Players are matched in
        /// UpdateItemQuantities, and the list is never cleared during a run.
        /// </summary>
        private readonly List<PlayerVotes> playerVotes = new();

        // 120s of warmup first, then the collecting window, then the final turn-in window.
        private const float WaitSeconds = 120f;
        /// <summary>
        /// Counts down in Tick. Each phase change sets it again instead of adding to it, so any
        /// overshoot past zero is dropped.
        /// </summary>
        private float phaseTimer = WaitSeconds;

        /// <summary>
        /// Holds the collecting window in seconds. BeginCollecting falls back to 600 when it is
        /// missing.
        /// </summary>
        private const uint CollectBallotsTimerGlob = 2841478;
        /// <summary>
        /// Holds the final turn-in window in seconds. BeginFinalTurnIn falls back to 300 when it is
        /// missing.
        /// </summary>
        private const uint FinalTurnInTimerGlob = 2841024;
        private const uint SealStartKeyword = 2841025;

        /// <summary>
        /// EndRace sets this actor value to 1 on each victor.
        /// </summary>
        private const uint CanCollectSealValue = 3528963;

        /// <summary>
        /// Used as the objective state of the final window and as the reward and completion stage
        /// in EndRace.
        /// </summary>
        private const ushort RaceOverStage = 100;

        // At most this many top voters collect the seal.
        private const int Victors = 5;

        /// <summary>
        /// Phases only move forward. Ended is final, and Tick does nothing once it is reached.
        /// </summary>
        private enum RacePhase { Waiting, Collecting, FinalTurnIn, Ended }
        private RacePhase phase = RacePhase.Waiting;

        /// <summary>
        /// Both constructors build the seven sites. Site selection waits for Init.
        /// </summary>
        public EN06_Pres(WorldStateService service) : base(service)
        {
            allSites = BuildSites();
        }

        public EN06_Pres()
        {
            allSites = BuildSites();
        }

        /// <summary>
        /// Seven sites, each pairing a location, a dialog and its own ballot list from data. Only
        /// three of them become active in PickActiveSites.
        /// </summary>
        private List<VotingSite> BuildSites() => new()
        {
            new VotingSite { Location = 389310, Name = "Helvetia", ActiveDialog = 3528952, Ballots = data.HelvetiaBallots() },
            new VotingSite { Location = 450093, Name = "Grafton", ActiveDialog = 3528950, Ballots = data.GraftonBallots() },
            new VotingSite { Location = 631178, Name = "Summersville", ActiveDialog = 3528949, Ballots = data.SummervilleBallots() },
            new VotingSite { Location = 16715, Name = "Berkeley Springs", ActiveDialog = 3528951, Ballots = data.BerkeleySpringsBallots() },
            new VotingSite { Location = 459624, Name = "Harpers Ferry", ActiveDialog = 3528953, Ballots = data.HarpersFerryBallots() },
            new VotingSite { Location = 28060, Name = "Watoga", ActiveDialog = 3528955, Ballots = data.WatogaBallots() },
            new VotingSite { Location = 591214, Name = "Lewisburg", ActiveDialog = 3528954, Ballots = data.LewisburgBallots() },
        };

        /// <summary>
        /// Order matters here. The quest ids must be set before base.Init, the sites must be picked
        /// before the first ballot position is looked up, and instanceid must be read before the
        /// spawn methods record it on their quest objects.
        /// </summary>
        public override void Init()
        {
            questIndex = FormIDRemapper.FormIndexLists.Quests.EN06_Pres;
            questFormID = FormId;

            base.Init();

            PickActiveSites();

            // The quest root object is spawned at the first active ballot's position so it sits at
            // a polling site.
            var poolID = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            var firstBallot = activeSites
                .SelectMany(s => s.Ballots)
                .FirstOrDefault();
            // Falls back to the world origin when no active site has ballots or when the first
            // ballot has no REFR record.
            var firstLocation = firstBallot == 0
                ? Vector3.Zero
                : worldState.DataService.Get<REFR>(firstBallot) is { } first
                    ? first.Position.ToVector3()
                    : Vector3.Zero;

            var spawnedQuestObj = worldState.ObjectManager.CreateAndSpawnObject(
                poolID, 52, 52, 1, questIndex: questIndex, transform: firstLocation,
                locationId: WorldStateService.Appalachia, count: 1);
            qpRoot = spawnedQuestObj.EntityId;

            // Registers the public event for this quest on the spawned root entity. The arguments
            // are passed as given.
            worldState.EventQuestManager.PublicEvent(
                questFormID,
                FormIDRemapper.FormIndexLists.Quests.EN06_Pres,
                spawnedQuestObj.EntityId,
                true,
                5,
                [5],
                false,
                false,
                [],
                240000);

            // Each player's own quest sequence falls back to this id whenever they have no quest
            // instance.
            instanceid = worldState.EventQuestManager[FormIDRemapper.FormIndexLists.Quests.EN06_Pres].QuestInstanceId;

            endorsementVoteValue = worldState.DataService.Get<GLOB>(EndorsementVoteValueGlob)?.Fltv ?? 20f;

            // Every spawn step below records instanceid, so all of them have to follow the read
            // above.
            SpawnRegistrationScanners();
            SpawnBallotsAndCounters();
            SpawnEndorsementPrinters();
            SpawnAmbientSound();

            // Players already online are started here. Later arrivals are started through
            // ActorJoinQuest.
            foreach (var session in worldState.ActorManager.GetPeers())
            {
                StartForActor(session.ActiveActor);
            }
        }

        /// <summary>
        /// Draws up to ConcurrentSites sites from a copy of allSites, removing each pick from that
        /// copy, so no site is chosen twice. With seven sites, exactly three become active. The
        /// copy also keeps allSites unchanged.
        /// </summary>
        private void PickActiveSites()
        {
            var pool = allSites.ToList();
            for (int i = 0; i < ConcurrentSites && pool.Count > 0; i++)
            {
                var index = MersenneRandom.Random(0, pool.Count);
                activeSites.Add(pool[index]);
                pool.RemoveAt(index);
            }

            foreach (var site in activeSites)
            {
                // Example: if the active sites hold 10, 12 and 8 ballots, the totals sum to 30 on
                // the HUD.
                site.Total = site.Ballots.Count;
            }

            Logging.Write(LogLevel.Trace,
                "EN06_Pres: active voting sites = {0}", string.Join(", ", activeSites.Select(s => s.Name)));
        }

        // Each player's quest state: a new instance at stage 5, then the warmup clock and the
        // leaderboard.
        private void StartForActor(Actor actor)
        {
            // A session with no active actor is skipped.
            if (actor == null) return;

            var aliases = BuildAliases();
            var textVars = BuildTextVars();

            worldState.QuestManager.CreateInstanceAndStoreEventQuest(actor.Session, this);
            // Uses the player's own sequence once the instance is created. Otherwise it uses the
            // shared instanceid.
            var sequence = actor.GetQuestInstance(questIndex)?.QuestSequence ?? instanceid;

            worldState.QuestManager.InvokeQuest(
                actor, sequence, questIndex, 5, getFlags, stageitem: 0,
                eventtype: 6, currentRadiantID: 1, arvalue1: 0,
                arvalue2: false, arvalue3: true, lvlogstage: 0,
                objectiveindex: 65535, aliases: aliases,
                timerEnabled: false, time: 0, incrementTimer: false,
                textvals: textVars,
                rewards: null, currency: null, totalXPRewarded: 0);

            // Shows objectives 4 and 1 at state 5 with a 120000 ms countdown, which is WaitSeconds
            // in milliseconds.
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                actor, sequence, questIndex,
                EventType: [1, 1],
                Objectives: [4, 1],
                ObjectiveStates: [5, 5],
                timer: true,
                time: (uint)(WaitSeconds * 1000));

            worldState.QuestManager.SetHUDQuestText(
                sequence, questIndex, actor.Session, 0xFFFF, 0x7F72, 0, 0, aliases, textVars, null, 5);
        }

        /// <summary>
        /// Each ballot is spawned with an add-to-inventory action and registered as objective 10,
        /// so picking one up both hands over an item and reaches QuestObjectives.
        /// </summary>
        private void SpawnBallotsAndCounters()
        {
            List<string> functionList = ["AddItemToInventory"];
            List<List<string>> paramList = [["0x002B48FA"]];

            foreach (var bag in activeSites)
            {
                foreach (var ballot in bag.Ballots)
                {
                    worldState.ObjectManager.CreateAndSpawnObject(
                        ballot, 0, BallotBase,
                        formType: Server76.Common.Common.WorldSpaceSignature.MISC,
                        questIndex: FormIDRemapper.FormIndexLists.Quests.EN06_Pres,
                        actionStrings: functionList, actionParameters: paramList);

                    worldState.QuestManager.eventQuestObjects.Add(new QuestObjects
                    {
                        questObject = ballot,
                        objectBase = BallotBase,
                        QuestInstance = instanceid,
                        QuestIndex = questIndex,
                        LinkedObjective = 10,
                        objectFormType = "MISC",
                    });
                }
            }

            // The counters take both ballots and endorsements.
            foreach (var counter in data.voteCounters())
            {
                // Counters run two removal actions, one per item parameter, and are not added to
                // eventQuestObjects. This means turning items in at a counter is not routed
                // through QuestObjectives.
                worldState.ObjectManager.CreateAndSpawnObject(
                    counter, 0, VoteCounterBase,
                    questIndex: questIndex,
                    actionStrings: ["RemoveItemFromInventory", "RemoveItemFromInventory"],
                    actionParameters: [["002B48FA"], ["002B491C"]]);
            }
        }

        /// <summary>
        /// Each listed printer gets an add-to-inventory action and is registered as objective 30.
        /// </summary>
        private void SpawnEndorsementPrinters()
        {
            List<string> functionList = ["AddItemToInventory"];
            List<List<string>> paramList = [["0x002B491C"]];

            foreach (var printer in EndorsementPrinters)
            {
                worldState.ObjectManager.CreateAndSpawnObject(
                    printer, 0, EndorsementBase,
                    questIndex: FormIDRemapper.FormIndexLists.Quests.EN06_Pres,
                    actionStrings: functionList, actionParameters: paramList);

                // Printers are linked to the same instanceid as the ballots.
                worldState.QuestManager.eventQuestObjects.Add(new QuestObjects
                {
                    questObject = printer,
                    objectBase = EndorsementBase,
                    QuestInstance = instanceid,
                    QuestIndex = questIndex,
                    LinkedObjective = 30,
                    objectFormType = "ACTI",
                });
            }
        }

        /// <summary>
        /// The scanners carry placeholder actions. What they do comes from their objective 5
        /// registration, which QuestObjectives handles.
        /// </summary>
        private void SpawnRegistrationScanners()
        {
            foreach (var (objId, _) in worldState.DataService.GetObjectsByBaseType(RegistrationScannerBase))
            {
                worldState.ObjectManager.CreateAndSpawnObject(
                    objId, 0, RegistrationScannerBase,
                    questIndex: FormIDRemapper.FormIndexLists.Quests.EN06_Pres,
                    actionStrings: ["DUMMY"], actionParameters: [["DUMMY"]]);

                worldState.QuestManager.eventQuestObjects.Add(new QuestObjects
                {
                    questObject = objId,
                    objectBase = RegistrationScannerBase,
                    QuestInstance = instanceid,
                    QuestIndex = questIndex,
                    LinkedObjective = 5,
                    objectFormType = "ACTI",
                });
            }
        }

        /// <summary>
        /// The three marker lists each use their own base form. Quest index None leaves these
        /// objects outside the quest's object handling.
        /// </summary>
        private void SpawnAmbientSound()
        {
            foreach (var objId in data.SoundMarkers3000())
            {
                worldState.ObjectManager.CreateAndSpawnObject(
                    objId, 0, 2841483, questIndex: FormIDRemapper.FormIndexLists.Quests.None);
            }

            foreach (var objId in data.SoundMarkers6000())
            {
                worldState.ObjectManager.CreateAndSpawnObject(
                    objId, 0, 457425, questIndex: FormIDRemapper.FormIndexLists.Quests.None);
            }

            foreach (var objId in data.SoundMarkers8000())
            {
                worldState.ObjectManager.CreateAndSpawnObject(
                    objId, 0, 2841484, questIndex: FormIDRemapper.FormIndexLists.Quests.None);
            }
        }

        /// <summary>
        /// A null session or a session with no actor is ignored.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
            if (session?.ActiveActor == null) return;

            // This is checked before the base call so the sound, dialog and quest start run only
            // for an actor who was not already in joinedPlayers.
            bool alreadyJoined = joinedPlayers.Contains(session.ActiveActor.EntityId);

            base.ActorJoinQuest(session);

            if (alreadyJoined) return;

            var actor = session.ActiveActor;

            // The opening sound, played to the joiner only.
            worldState.QueueService.Queue(session, MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.SourceEntityID = actor.EntityId;
                item.FormID = FormIDRemapper.FormIndexLists.SoundDescriptors.SOUNDDescriptor_00001185;
            }));

            // Starts a moment after the sound so the two read as one beat.
            worldState.TimerService.CreateTimer(2.0, _ => worldState.DialogueManager.PlayDialog(
                EN06_DialogClimaxTucker01_First_3524855,
                actor.EntityId,
                actor));

            // The quest start runs after the sound and before the two-second dialog timer fires.
            StartForActor(actor);

            Logging.Write(LogLevel.Info, "Actor {0} joined EN06_Pres", actor.EntityId.ToHex());
        }

        /// <summary>
        /// Objectives other than 5 and 10 fall through the switch and are ignored.
        /// </summary>
        public override void QuestObjectives(QuestObjects objects)
        {
            switch (objects.LinkedObjective)
            {
                case 5: // registration scanner
                    // Switches the used scanner to synced state 6.
                    worldState.ObjectManager[objects.questObject]
                        ?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                        {
                            item.CurrentSyncedStates = [6];
                        });

                    // The first registration starts the collecting phase.
                    if (phase == RacePhase.Waiting)
                    {
                        // A scanner used during the warmup skips the rest of the 120-second wait.
                        // Because the phase changes at once, later scans cannot restart
                        // collecting.
                        BeginCollecting();
                    }

                    // Marked not updated after handling, in both cases.
                    objects.IsUpdated = false;
                    break;

                case 10: // a ballot piece — counts one for its bag
                    // Finds the active site whose list holds this ballot. A ballot from no active
                    // site is still disabled but counts for nothing.
                    var bag = activeSites.FirstOrDefault(s => s.Ballots.Contains(objects.questObject));
                    // Each report adds one. A ballot reported twice would be counted twice, since
                    // this code does not check for repeats.
                    if (bag != null) bag.Collected++;

                    worldState.ObjectManager[objects.questObject]
                        ?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                        {
                            item.DisableFade = true;
                            item.Disabled = true;
                        });
                    objects.IsUpdated = false;
                    break;
            }
        }

        // An endorsement turned in counts for more than one ballot.
        public override void UpdateItemQuantities(uint itemID, uint quantity, Actor player = null)
        {
            // Turn-ins with no player are dropped without changing any tally.
            if (player == null) return;

            // Endorsements count quantity times endorsementVoteValue, cut down to a whole number,
            // while any other item counts one vote each. Example: 3 endorsements at 20 give 60
            // votes; 3 at 2.5 would give 7.5, cut to 7.
            var votes = itemID == EndorsementBase
                ? (uint)(quantity * endorsementVoteValue)
                : quantity;

            // A player's first turn-in creates their entry, and later turn-ins add to it.
            var existing = playerVotes.FirstOrDefault(v => v.player == player);
            if (existing == null)
                playerVotes.Add(new PlayerVotes { player = player, votes = votes });
            else
                existing.votes += votes;

            // Ranks first so the aliases and text vars built below show the new standings.
            RankLeaderboard();

            var aliases = BuildAliases();
            var textVars = BuildTextVars();
            var players = worldState.EventQuestManager[FormIDRemapper.FormIndexLists.Quests.EN06_Pres]?.ActivePlayers()
                ?? [];

            // Every active racer gets the refresh, not only the player who turned items in.
            foreach (var racer in players)
            {
                var sequence = racer.GetQuestInstance(questIndex)?.QuestSequence ?? instanceid;

                // Sends objective states 200 through 204 in order, five messages per racer per
                // turn-in.
                for (short step = 200; step <= 204; step++)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        racer, sequence, questIndex,
                        EventType: [1, 1],
                        Objectives: [4, 1],
                        ObjectiveStates: [step, step],
                        timer: false,
                        time: 0);
                }

                // Refreshes the HUD text at stage 10 with the freshly built aliases and values.
                worldState.QuestManager.SetHUDQuestText(sequence, questIndex, racer.Session,
                    0xFFFF, 0x7F72, 0, 0, aliases, textVars, null, 10);
            }
        }

        // The leaderboard: the leader plus four runner-up slots.
        private void RankLeaderboard()
        {
            // OrderByDescending is a stable sort, so tied players keep the order in which they
            // first turned something in.
            var ranked = playerVotes.OrderByDescending(v => v.votes).ToList();

            // Everything is cleared first so that a place with no player shows 0 instead of an
            // earlier holder.
            aliasVoteLeader = aliasVote02 = aliasVote03 = aliasVote04 = aliasVote05 = 0;
            leaderVotes = votes02 = votes03 = votes04 = votes05 = 0;

            // Fills at most five places. Example: with two voters, the leader and second place are
            // filled and places three to five stay 0.
            for (int i = 0; i < ranked.Count && i < 5; i++)
            {
                switch (i)
                {
                    case 0:
                        aliasVoteLeader = ranked[i].player.EntityId;
                        leaderVotes = ranked[i].votes;
                        break;
                    case 1:
                        aliasVote02 = ranked[i].player.EntityId;
                        votes02 = ranked[i].votes;
                        break;
                    case 2:
                        aliasVote03 = ranked[i].player.EntityId;
                        votes03 = ranked[i].votes;
                        break;
                    case 3:
                        aliasVote04 = ranked[i].player.EntityId;
                        votes04 = ranked[i].votes;
                        break;
                    case 4:
                        aliasVote05 = ranked[i].player.EntityId;
                        votes05 = ranked[i].votes;
                        break;
                }
            }
        }

        /// <summary>
        /// deltaTime is taken as seconds, in the same unit as WaitSeconds and the timer globals.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            if (phase == RacePhase.Ended) return;

            // Nothing happens until the timer reaches zero or below. Then the next phase starts,
            // and that phase sets its own timer.
            phaseTimer -= deltaTime;
            if (phaseTimer > 0) return;

            // Example of a full run without registrations: 120 seconds of warmup, then the collect
            // global or 600, then the turn-in global or 300.
            switch (phase)
            {
                case RacePhase.Waiting:
                    BeginCollecting();
                    break;

                case RacePhase.Collecting:
                    BeginFinalTurnIn();
                    break;

                case RacePhase.FinalTurnIn:
                    EndRace();
                    break;
            }
        }

        /// <summary>
        /// Returns an empty sequence when the event manager has no entry for this quest.
        /// </summary>
        private IEnumerable<Actor> Racers() =>
            worldState.EventQuestManager[FormIDRemapper.FormIndexLists.Quests.EN06_Pres]?.ActivePlayers() ?? [];

        // A GLOB-driven wait, with the fallback when the global is missing.
        private float Global(uint form, float fallback) =>
            worldState.DataService.Get<GLOB>(form)?.Fltv ?? fallback;

        /// <summary>
        /// Can be reached either from Tick or from the first scanner use. The phase is set first,
        /// so whichever comes later finds the phase no longer Waiting.
        /// </summary>
        private void BeginCollecting()
        {
            phase = RacePhase.Collecting;
            // The objective timer below uses this value in milliseconds. Example: 600 seconds
            // becomes 600000.
            phaseTimer = Global(CollectBallotsTimerGlob, 600f);

            var aliases = BuildAliases();
            var textVars = BuildTextVars();

            foreach (var racer in Racers())
            {
                var sequence = racer.GetQuestInstance(questIndex)?.QuestSequence ?? instanceid;

                // The warmup objective ends and the collecting timer begins.
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    racer, sequence, questIndex,
                    EventType: [3],
                    Objectives: [3],
                    ObjectiveStates: [5],
                    timer: false,
                    time: 0);

                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    racer, sequence, questIndex,
                    EventType: [1, 1],
                    Objectives: [4, 1],
                    ObjectiveStates: [10, 10],
                    timer: true,
                    time: (uint)(phaseTimer * 1000));

                worldState.QuestManager.SetHUDQuestText(sequence, questIndex, racer.Session,
                    0xFFFF, 0x7F72, 0, 0, aliases, textVars, null, 10);

                // Plays the first active site's dialog, or the fallback id when there are no
                // active sites.
                worldState.DialogueManager.PlayDialog(
                    activeSites.FirstOrDefault()?.ActiveDialog ?? EN06_Dialog_Tucker_OnMultiPatriotSiteVisited_3528952,
                    racer.EntityId,
                    racer);
            }

            Logging.Write(LogLevel.Trace, "EN06_Pres: polls open for {0:0}s.", phaseTimer);
        }

        /// <summary>
        /// Reached only from Tick, when the collecting timer runs out.
        /// </summary>
        private void BeginFinalTurnIn()
        {
            phase = RacePhase.FinalTurnIn;
            phaseTimer = Global(FinalTurnInTimerGlob, 300f);

            // Whatever ballots are left go inert.
            foreach (var bag in activeSites)
            {
                // Ballots already picked up were disabled in QuestObjectives. Disabling them again
                // here does no harm.
                foreach (var ballot in bag.Ballots)
                {
                    worldState.ObjectManager[ballot]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                    {
                        item.DisableFade = true;
                        item.Disabled = true;
                    });
                }
            }

            foreach (var racer in Racers())
            {
                var sequence = racer.GetQuestInstance(questIndex)?.QuestSequence ?? instanceid;

                // Sets objective 3 to state 10, which closes the collecting stage before the final
                // timer is shown.
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    racer, sequence, questIndex,
                    EventType: [3],
                    Objectives: [3],
                    ObjectiveStates: [10],
                    timer: false,
                    time: 0);

                // Objectives 4 and 1 move to RaceOverStage, with the turn-in window as their
                // countdown.
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    racer, sequence, questIndex,
                    EventType: [1, 1],
                    Objectives: [4, 1],
                    ObjectiveStates: [(short)RaceOverStage, (short)RaceOverStage],
                    timer: true,
                    time: (uint)(phaseTimer * 1000));
            }

            Logging.Write(LogLevel.Trace, "EN06_Pres: polls closed; {0:0}s to turn in the last ballots.", phaseTimer);
        }

        // The race's close: every racer gets the final stage and its reward, the top voters get
        // the seal, the debate starts, and ten seconds later the event retires.
        private void EndRace()
        {
            // Set first so Tick stops at once, including during the ten-second delay below.
            phase = RacePhase.Ended;

            // The racer list is fixed now. Players who become active later get nothing from this
            // close.
            var racers = Racers().ToList();

            // This changes the shared flags for good, so any later use of getFlags in this object
            // carries Active and DisplayedInHUD.
            getFlags |= QuestFlags.Active | QuestFlags.DisplayedInHUD;

            foreach (var racer in racers)
            {
                var sequence = racer.GetQuestInstance(questIndex)?.QuestSequence ?? instanceid;

                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    racer, sequence, questIndex,
                    EventType: [3],
                    Objectives: [3],
                    ObjectiveStates: [(short)RaceOverStage],
                    timer: false,
                    time: 0);

                // The reward shows up when the player presses "Okay" on the popup.
                var (items, currency, xp) = GrantAuthoredReward(racer, RaceOverStage);
                var rewardAliases = BuildAliases();
                // Copied so the deferred popup call uses the flags as they are now.
                var rewardFlags = getFlags;
                // The call holding the items, currency and XP is deferred until the popup is
                // confirmed. The completion call below runs right away.
                worldState.QuestManager.DeliverRewardPopup(racer, () =>
                    worldState.QuestManager.InvokeQuest(
                        racer, sequence, questIndex, RaceOverStage, rewardFlags, 0, 11, 1, 0, false, true, 0, 0, 0xFFFF,
                        rewardAliases, false, 0, false, null, items, currency, null, null, xp));

                worldState.QuestManager.InvokeQuest(
                    racer, sequence, questIndex, RaceOverStage, getFlags | QuestFlags.Completed, 0, 2, 1, 0, false,
                    true, 0, 0, 0xFFFF, BuildAliases());

                // The ballots and endorsements left in hand are spent.
                foreach (var form in new[] { BallotBase, EndorsementBase })
                {
                    // Whatever is left in the racer's inventory is removed. A missing inventory
                    // counts as zero, and nothing is removed then.
                    var count = racer.Inventory?.GetItemCount(form) ?? 0;
                    if (count > 0) worldState.Inventories.RemoveSome(racer.EntityId, form, count);
                }
            }

            // Victors need at least one vote and a live session. Ties are ordered stably, and at
            // most five win. With three scoring players, all three win.
            var victors = playerVotes
                .Where(v => v.votes > 0 && v.player?.Session != null)
                .OrderByDescending(v => v.votes)
                .Take(Victors)
                .Select(v => v.player)
                .ToList();

            foreach (var victor in victors)
            {
                // Each victor gets the seal value and a story event keyed to SealStartKeyword.
                victor.SetActorValue(CanCollectSealValue, 1, true);

                worldState.StoryManager.InvokeScriptEvent(
                    new StoryManagerEventData { actor = victor, keywordID = SealStartKeyword });
            }

            Logging.Write(LogLevel.Trace,
                "EN06_Pres: race over — {0} racer(s), victors: {1}",
                racers.Count,
                victors.Count == 0 ? "none" : string.Join(", ", victors.Select(v => v.EntityId.ToHex())));

            // The debate starts only if the master quest is active and is an EN06_Master.
            // Otherwise it is skipped.
            var debate = worldState.QuestManager.ActivePrivateQuests
                .TryGetValue(MasterQuestFormId, out var masterQuest) ? masterQuest as EN06_Master : null;
            debate?.StartDebate(racers.Select(r => r.EntityId).ToList());

            // Only entity ids are kept. The timer looks each actor up again, so players who left
            // in the meantime are skipped.
            var finale = racers.Select(r => r.EntityId).ToList();
            worldState.TimerService.CreateTimer(10.0, _ =>
            {
                foreach (var entityId in finale)
                {
                    var racer = worldState.ActorManager.GetPeerActor(entityId);
                    if (racer == null) continue;
                    var sequence = racer.GetQuestInstance(questIndex)?.QuestSequence ?? instanceid;

                    // After the ten-second delay, each remaining racer moves to stage 110 with the
                    // Completed flag and an empty alias list.
                    worldState.QuestManager.InvokeQuest(
                        racer, sequence, questIndex, 110, getFlags | QuestFlags.Completed, 0, 7, 1, 0, false,
                        true, 0, 0, 0xFFFF, new List<Alias>());
                }

                // Retires the event even when every racer has left.
                RetireEvent();
            });
        }

        /// <summary>
        /// Fallback dialog when no site is active. Normally the first active site's dialog is used.
        /// </summary>
        private const uint EN06_Dialog_Tucker_OnMultiPatriotSiteVisited_3528952 = 3528952;
        private const uint EN06_DialogClimaxTucker01_First_3524855 = 3524855;

        // The endorsement printers.
        private static readonly uint[] EndorsementPrinters =
        [
            3527145, 3786448, 3786453, 3789228, 3789230, 3794889, 3794892, 3794922,
            3795091, 3795092, 3795094, 3795095, 3795099, 3799443, 3832222, 3832225,
            3850039, 3850040, 3850046, 5572521, 5572532,
        ];

        /// <summary>
        /// Aliases 17 and 2 both point at the first active site's location, or at 0 when no site is
        /// active. Aliases 0x14 through 0x18 carry the leaderboard entity ids, in order from first
        /// place to fifth.
        /// </summary>
        private List<Alias> BuildAliases() => new()
        {
            new Alias { FormID = activeSites.FirstOrDefault()?.Location ?? 0, EntityId = uint.MaxValue, AliasId = 17 },
            new Alias { FormID = activeSites.FirstOrDefault()?.Location ?? 0, EntityId = uint.MaxValue, AliasId = 2 },
            new Alias { FormID = aliasVoteLeader, EntityId = uint.MaxValue, AliasId = 0x14 },
            new Alias { FormID = aliasVote02, EntityId = uint.MaxValue, AliasId = 0x15 },
            new Alias { FormID = aliasVote03, EntityId = uint.MaxValue, AliasId = 0x16 },
            new Alias { FormID = aliasVote04, EntityId = uint.MaxValue, AliasId = 0x17 },
            new Alias { FormID = aliasVote05, EntityId = uint.MaxValue, AliasId = 0x18 },
        };

        // Collected this run, total this run, then the leaderboard's five vote counts.
        private List<TextVarVal> BuildTextVars() =>
        [
            new() { Id = 0, Value = activeSites.Sum(s => s.Collected) },
            new() { Id = 1, Value = activeSites.Sum(s => s.Total) },
            new() { Id = 2, Value = leaderVotes },
            new() { Id = 3, Value = votes02 },
            new() { Id = 4, Value = votes03 },
            new() { Id = 5, Value = votes04 },
            new() { Id = 6, Value = votes05 },
        ];
    }
}
