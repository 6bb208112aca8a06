/*
 * Runs one Vault 94 raid mission as a chain of activation checks over world references that are
 * resolved once in Init. HandleActivation routes each activated entity through a fixed order of
 * checks: ops, atrium and council steps, then the vote, then the wing tasks, wing entries and the
 * GECK room. Any activation left unmatched goes to the story and to the base class. Boolean flags
 * record which steps have happened and make most steps one-shot. Progress runs from ID cards cast
 * at the Aye reader, through five Ayes unlocking all wings and four finished wings granting GECK
 * access, to the GECK control terminal completing the mission. The public Force methods drive the
 * same state for debugging and share the private helpers, so both paths set the same stages,
 * objectives and rewards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Project 0505 (V94_2).
    /// The player enters the operations room, uses the Operations
    /// Board, reaches the Council and starts a vote. ID cards are
    /// found in the vault's areas and cast at the Aye / Nay readers.
    ///
    /// Five Aye votes pass the vote and every building wing of
    /// Vault 94 opens. Each wing is its own short task (Residential
    /// robots, Engineering core subsystem, Agriculture pumps and
    /// controllers, Utility room) and completing one banks its zone
    /// reward and pushes the failure timer out. Completing every
    /// building wing unlocks the GECK wing, whose control terminal
    /// completes the mission.
    /// </summary>
    public class V94_2 : V94MissionBase
    {
        #region FormIDs

        /// <summary>
        /// Init resolves every keyword below against the Vault 94 interior location. The
        /// instance-enable marker becomes qpRoot, the root reference written to the start log.
        /// </summary>
        private const uint QuestForm = 0x003F4720;
        private const uint Vault94InteriorLocation = 0x000AFBA5;
        private const uint KeywordInstanceEnableMarker = 0x003F17CD;

        // Ops entry + Operations Board.
        private const uint KeywordOpsEntryButton = 0x003F7FD9;
        private const uint KeywordOpsTerminal = 0x003F60E7;

        // Vote Board corridor.
        private const uint KeywordAtriumEntryButton = 0x003F60DA;
        private const uint KeywordAtriumExitButton = 0x003F701A;
        private const uint KeywordCouncilTrigger = 0x003F60F8;
        private const uint KeywordCouncilTerminal = 0x003F60E8;

        // GECK room.
        private const uint KeywordGeckEntryButton = 0x003F60E1;
        private const uint KeywordGeckTrigger = 0x003F60F7;
        private const uint KeywordGeckControlTerminal = 0x003F60F3;

        // The ID card item and the two vote readers.
        private const uint IDCardItemForm = 0x0005A2D0;
        /// <summary>
        /// Each reader keyword is resolved to a list of references, and Init picks one at random
        /// per run. If the list is empty the reader stays 0, and no vote of that kind can be cast.
        /// </summary>
        private const uint KeywordAyeReader = 0x003F6D2C;
        private const uint KeywordNayReader = 0x003F6D2D;

        // Aye votes needed to pass the vote.
        private const int VotesToPass = 5;

        // Residential wing.
        private const uint KeywordMrHandymanFabricator = 0x003F60EE;
        private const uint KeywordMsMaidFabricator = 0x003F60EF;

        // Engineering wing.
        private const uint KeywordCoreSubsystemController = 0x003F78DA;

        // Agriculture wing.
        private const uint KeywordGreenhouseController = 0x003F7C6D;
        private const uint KeywordSeedBankController = 0x003F6EF2;
        private const uint KeywordChemBankController = 0x003F6F0B;

        // Utility wing.
        private const uint KeywordUtilityRoomController = 0x003F8798;

        #endregion

        #region Ops / Atrium / Council

        private uint opsEntryButton, opsTerminal;
        private uint atriumEntryButton, atriumExitButton;
        private uint councilTrigger, councilTerminal;
        private bool opsEntered, atriumEntered, councilEntered;

        #endregion

        #region Wings

        /// <summary>
        /// These indices address Wings, the per-wing runtime arrays, WingEnterObjective and
        /// WingTaskObjectives. The matching vote area is the wing index plus one, because area 0 is
        /// the Atrium. For example, Utility (3) pairs with vote area 4.
        /// </summary>
        private const int WingResidential = 0;
        private const int WingEngineering = 1;
        private const int WingAgriculture = 2;
        private const int WingUtility = 3;

        /// <summary>
        /// Static description of a building wing: a display name for logs, the keyword of its entry
        /// button, and the story stages set when the wing is entered and when it is completed.
        /// </summary>
        private struct Wing
        {
            public string Name;
            public uint EntryButtonKeyword;
            public ushort EnterStage;
            public ushort CompleteStage;

            public Wing(string name, uint entry, ushort enterStage,
                        ushort completeStage)
            {
                Name = name;
                EntryButtonKeyword = entry;
                EnterStage = enterStage;
                CompleteStage = completeStage;
            }
        }

        // Per vote area: the "collect the ID card" objective.
        private static readonly short[] AreaCollectObjective =
            { 250, 320, 420, 520, 620 };
        // Per wing: the "Enter {wing} Wing" objective.
        private static readonly short[] WingEnterObjective =
            { 260, 270, 280, 290 };
        // Per wing: the task objectives shown once the wing is entered.
        private static readonly short[][] WingTaskObjectives =
            { new short[]{ 321 },
              new short[]{ 421 },
              new short[]{ 521, 530 },
              new short[]{ 621 } };
        /// <summary>
        /// The entry order here must match the Wing index constants above. Each entry's stages are
        /// used by the wing-entry branch (EnterStage) and by CompleteWing (CompleteStage).
        /// </summary>
        private static readonly Wing[] Wings =
        {
            new Wing("Residential", 0x003F60DC,
                     300, 330),
            new Wing("Engineering", 0x003F60DE,
                     400, 480),
            new Wing("Agriculture", 0x003F60DF,
                     500, 580),
            new Wing("Utility", 0x003F60E0,
                     600, 690),
        };

        /// <summary>
        /// Runtime per-wing state, parallel to Wings. A zero entry button is never matched.
        /// wingEntered and wingCompleted each flip to true once and are never cleared.
        /// </summary>
        private readonly uint[] wingEntryButtons = new uint[Wings.Length];
        private readonly bool[] wingEntered = new bool[Wings.Length];
        private readonly bool[] wingCompleted = new bool[Wings.Length];

        #endregion

        #region Vote steps

        // Five vote areas, each with a search trigger and a set of
        // possible ID card spawn points; searching an area spawns
        // its card at one randomly chosen point.
        private static readonly (string Area, uint SearchTrigger,
            uint SpawnMarker)[] VoteAreas =
        {
            ("Atrium",      0x003F60E9, 0x003F6D2E),
            ("Residential", 0x003F60ED, 0x003F6D30),
            ("Engineering", 0x003F60EA, 0x003F6D32),
            ("Agriculture", 0x003F60F4, 0x003F6D34),
            ("Utility",     0x003F60F5, 0x003F6D36),
        };
        /// <summary>
        /// Runtime per-area vote state, parallel to VoteAreas. areaSearched blocks a second spawn.
        /// areaCardHeld is true between pickup and the moment the card is cast.
        /// </summary>
        private readonly uint[] areaSearchTriggers = new uint[VoteAreas.Length];
        private readonly List<uint>[] areaCardSpawnPoints =
            new List<uint>[VoteAreas.Length];
        private readonly bool[] areaSearched = new bool[VoteAreas.Length];
        /// <summary>
        /// Entity id of the card spawned for each area. 0 means no card was spawned, either because
        /// the area was not searched yet or because it had no spawn points.
        /// </summary>
        private readonly uint[] areaSpawnedCard = new uint[VoteAreas.Length];
        private readonly bool[] areaCardHeld = new bool[VoteAreas.Length];
        private uint ayeReader, nayReader;
        /// <summary>
        /// Nay votes are only counted, logged and reported by Status. Only ayeVotes drives
        /// objectives, stages and PassVote.
        /// </summary>
        private int ayeVotes, nayVotes;
        private bool votePassed;

        #endregion

        #region Greenhouse controllers

        // Four green water pump keypads.
        private static readonly (uint Keypad, ushort Stage)[]
            GreenPumpKeypads =
        {
            (0x00454D74, 431),
            (0x00454D75, 432),
            (0x00454D76, 433),
            (0x00454D77, 434),
        };
        /// <summary>
        /// Resolved keypad references, parallel to GreenPumpKeypads. greenPumpsReset marks each
        /// keypad once it has been activated.
        /// </summary>
        private readonly uint[] greenPumpKeypads =
            new uint[GreenPumpKeypads.Length];
        private readonly bool[] greenPumpsReset =
            new bool[GreenPumpKeypads.Length];
        private uint greenhouseController;
        private uint seedBankController;
        private uint chemBankController;
        private bool greenhouseSolved, seedBankSolved, chemBankSolved;

        // Ms. Maid / Mr. Handyman robot fabricators.
        private uint mrHandymanFabricator, msMaidFabricator;
        private bool mrHandymanBuilt, msMaidBuilt;

        // Core subsystem controller.
        private uint coreSubsystemController;
        private bool coreSolved;

        // Utility Room controller.
        private uint utilityRoomController;

        #endregion

        #region GECK wing

        /// <summary>
        /// Reward ids are ZoneRewardNovice plus the wing index: 970 Residential, 971 Engineering,
        /// 972 Agriculture, 973 Utility, and 974 for GECK access. The stride is passed unchanged to
        /// PayDifficultyReward.
        /// </summary>
        private const ushort ZoneRewardNovice = 970;
        private const int ZoneRewardStride = 10;
        private uint geckEntryButton, geckTrigger, geckControlTerminal;
        private bool geckAccessGranted;
        private bool geckEntered;

        #endregion

        #region Quest flow

        /// <summary>
        /// Sets the quest identity, resolves every reference the mission listens for, picks the
        /// vote readers and then starts the raid. When BeginRaid fails, the references stay
        /// resolved but the briefing and start log are skipped.
        /// </summary>
        public override void Init()
        {
            // These two are assigned before base.Init() is called, so the base setup runs with
            // this mission's quest index and form already in place.
            questIndex = FormIndexLists.Quests.V94_2;
            questFormID = QuestForm;
            base.Init();

            // Each ResolveLocationMarker result may be 0. Every activation check below tests for a
            // non-zero handle first, so an unresolved reference never matches an activated entity.
            qpRoot = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordInstanceEnableMarker);
            opsEntryButton = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordOpsEntryButton);
            opsTerminal = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordOpsTerminal);
            atriumEntryButton = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordAtriumEntryButton);
            atriumExitButton = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordAtriumExitButton);
            councilTrigger = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordCouncilTrigger);
            councilTerminal = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordCouncilTerminal);
            geckEntryButton = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordGeckEntryButton);
            geckTrigger = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordGeckTrigger);
            geckControlTerminal = PowerPlantMaster.ResolveLocationMarker(
                worldState, Vault94InteriorLocation,
                KeywordGeckControlTerminal);
            // One entry button per wing, looked up through each Wing's EntryButtonKeyword in table
            // order.
            for (int w = 0; w < Wings.Length; w++)
                wingEntryButtons[w] =
                    PowerPlantMaster.ResolveLocationMarker(worldState,
                        Vault94InteriorLocation,
                        Wings[w].EntryButtonKeyword);
            // Each area gets a single search trigger but a list of possible card spawn points. The
            // list is kept so SpawnVoteCard can choose among the points later.
            for (int a = 0; a < VoteAreas.Length; a++)
            {
                areaSearchTriggers[a] =
                    PowerPlantMaster.ResolveLocationMarker(worldState,
                        Vault94InteriorLocation, VoteAreas[a].SearchTrigger);
                areaCardSpawnPoints[a] =
                    PowerPlantMaster.ResolveLocationMarkers(worldState,
                        Vault94InteriorLocation, VoteAreas[a].SpawnMarker);
            }
            List<uint> ayeCandidates =
                PowerPlantMaster.ResolveLocationMarkers(worldState,
                    Vault94InteriorLocation, KeywordAyeReader);
            List<uint> nayCandidates =
                PowerPlantMaster.ResolveLocationMarkers(worldState,
                    Vault94InteriorLocation, KeywordNayReader);
            // One reader is chosen with MersenneRandom.Random(0, Count) over the candidate list.
            // With no candidates the reader is 0 and that vote kind is disabled.
            ayeReader = ayeCandidates.Count > 0
                ? ayeCandidates[Server76.Common.MersenneRandom.Random(0,
                      ayeCandidates.Count)] : 0;
            nayReader = nayCandidates.Count > 0
                ? nayCandidates[Server76.Common.MersenneRandom.Random(0,
                      nayCandidates.Count)] : 0;
            mrHandymanFabricator =
                PowerPlantMaster.ResolveLocationMarker(worldState,
                    Vault94InteriorLocation, KeywordMrHandymanFabricator);
            msMaidFabricator =
                PowerPlantMaster.ResolveLocationMarker(worldState,
                    Vault94InteriorLocation, KeywordMsMaidFabricator);
            coreSubsystemController =
                PowerPlantMaster.ResolveLocationMarker(worldState,
                    Vault94InteriorLocation, KeywordCoreSubsystemController);
            for (int k = 0; k < GreenPumpKeypads.Length; k++)
                greenPumpKeypads[k] =
                    PowerPlantMaster.ResolveLocationMarker(worldState,
                        Vault94InteriorLocation, GreenPumpKeypads[k].Keypad);
            greenhouseController =
                PowerPlantMaster.ResolveLocationMarker(worldState,
                    Vault94InteriorLocation, KeywordGreenhouseController);
            seedBankController =
                PowerPlantMaster.ResolveLocationMarker(worldState,
                    Vault94InteriorLocation, KeywordSeedBankController);
            chemBankController =
                PowerPlantMaster.ResolveLocationMarker(worldState,
                    Vault94InteriorLocation, KeywordChemBankController);
            utilityRoomController =
                PowerPlantMaster.ResolveLocationMarker(worldState,
                    Vault94InteriorLocation, KeywordUtilityRoomController);

            // BeginRaid decides whether the mission actually starts; on false the briefing at
            // stage 20 never runs.
            if (!BeginRaid())
                return;

            RunBriefing(20);
            Server76.Logic.Common.Logging.Write(
                Server76.Logic.Common.LogLevel.DEBUG,
                "V94_2 started with root 0x{0:X8}, instance 0x{1:X8}.",
                qpRoot, instanceid);
        }

        /// <summary>
        /// Difficulty 2 reads a different global from the other difficulties. Both pass 480 seconds
        /// as the fallback value to Global.
        /// </summary>
        protected override float InitialSeconds(int difficulty) =>
            difficulty == 2
                ? Global(0x0055CE54, 480f)
                : Global(0x0055CE62, 480f);

        #endregion

        #region Timer extensions

        // Each completed wing adds time to the raid timer; opening
        // the GECK wing does the same.
        private float WingExtension => Difficulty ==
            2 ? Global(0x0055CE61, 220f) :
            Global(0x0055CE60, 300f);

        /// <summary>
        /// Time added when the GECK wing opens: 120 seconds as the fallback on every difficulty.
        /// WingExtension instead falls back to 220 seconds on difficulty 2 and 300 otherwise.
        /// </summary>
        private float GeckExtension => Difficulty ==
            2 ? Global(0x0055CE63, 120f) :
            Global(0x0055CE64, 120f);

        #endregion

        #region Vote Board

        // One ID card per area; each card is cast at the Aye or Nay
        // reader. Five Ayes pass the vote.
        private bool voteStarted;
        /// <summary>
        /// Pushes the full set of vote counters to quest variables when the vote starts.
        /// SecurityLevel is VotesToPass + 1 - ayeVotes, so it reads 6 with no Ayes and 1 after the
        /// fifth. The next-target pair is fixed at 0 of 1.
        /// </summary>
        private void RefreshVoteVariables()
        {
            SetQuestVariable("V94_2_UnusedIDCardCount",
                areaCardHeld.Count(h => h));
            SetQuestVariable("V94_2_VotesNextTargetCurrent", 0);
            SetQuestVariable("V94_2_VotesNextTargetTotal", 1);
            SetQuestVariable("V94_2_VotesOverallCurrent", ayeVotes);
            SetQuestVariable("V94_2_VotesOverallTotal", VotesToPass);
            SetQuestVariable("V94_2_SecurityLevel", VotesToPass + 1 - ayeVotes);
        }

        /// <summary>
        /// Handles every vote-related activation while a vote is open, returning true when the id
        /// was consumed. Searching an area spawns its card, activating that card picks it up, and a
        /// reader casts a vote only while at least one card is held.
        /// </summary>
        private bool HandleVoteActivation(uint id)
        {
            if (!voteStarted || votePassed)
                return false;
            // Each area is checked for both its search trigger and its spawned card. The first
            // match returns, so one activation does at most one step.
            for (int a = 0; a < VoteAreas.Length; a++)
            {
                if (areaSearchTriggers[a] != 0 &&
                    id == areaSearchTriggers[a] && !areaSearched[a])
                {
                    SpawnVoteCard(a);
                    return true;
                }
                // Picking up a card completes that area's collect objective, for example objective
                // 420 for Engineering (area 2). It also refreshes the unused-card counter.
                if (areaSpawnedCard[a] != 0 &&
                    id == areaSpawnedCard[a] && !areaCardHeld[a])
                {
                    areaCardHeld[a] = true;
                    CompleteObjective(new short[]
                        { AreaCollectObjective[a] });
                    SetQuestVariable("V94_2_UnusedIDCardCount",
                        areaCardHeld.Count(h => h));
                    Server76.Logic.Common.Logging.Write(
                        Server76.Logic.Common.LogLevel.DEBUG,
                        "V94_2: picked up {0} ID card.", VoteAreas[a].Area);
                    return true;
                }
            }
            // Activating either reader with no held card falls through and returns false, so
            // HandleActivation keeps looking for another match.
            if (ayeReader != 0 && id == ayeReader &&
                areaCardHeld.Any(h => h))
            {
                CastVote(true);
                return true;
            }
            if (nayReader != 0 && id == nayReader &&
                areaCardHeld.Any(h => h))
            {
                CastVote(false);
                return true;
            }
            return false;
        }

        // Searching an area spawns its ID card at one of the area's
        // spawn points; without spawn points the card is handed over
        // directly.
        private void SpawnVoteCard(int i)
        {
            // The area is marked searched before any spawn attempt, so even an area without spawn
            // points cannot be searched twice.
            areaSearched[i] = true;
            List<uint> candidates = areaCardSpawnPoints[i];
            // With no spawn points, the card counts as held at once and areaSpawnedCard stays 0.
            if (candidates == null || candidates.Count == 0)
            {
                areaCardHeld[i] = true;
                return;
            }
            // One spawn point is chosen at random. Its world position comes from
            // ResolveMarkerPosition, so a marker that cannot be resolved places the card at the
            // origin.
            uint marker = candidates[Server76.Common.MersenneRandom.Random(0,
                candidates.Count)];
            System.Numerics.Vector3 pos = ResolveMarkerPosition(marker);
            // The card gets a fresh id from the entity pool. That id is stored below so that a
            // later activation of the card is recognised as the pickup.
            uint cardId = worldState.PoolService.GetFreeID(
                World.Managers.PoolTypes.ENTITY);
            worldState.ObjectManager.CreateAndSpawnObject(cardId,
                IDCardItemForm, IDCardItemForm, 1f, System.Numerics.Vector3.Zero,
                pos, SpawnLocation, 1, 0, 0, false, false, 0u, false, 0u, 0u, false, 0u,
                0u, false, false, 500f, false, false, Server76.Common.Common.LockLevel.NONE,
                false, false, false, default,
                Server76.Common.Common.WorldSpaceSignature.TESLand, null, null,
                FormIndexLists.Quests.None, true);
            areaSpawnedCard[i] = cardId;
            Server76.Logic.Common.Logging.Write(
                Server76.Logic.Common.LogLevel.DEBUG,
                "V94_2: spawned {0} ID card at 0x{1:X8} " +
                "(1 of {2} candidates).",
                VoteAreas[i].Area, marker, candidates.Count);
        }

        /// <summary>
        /// Consumes one held card and records the vote. Aye votes advance the per-vote objectives
        /// and stages and pass the vote at VotesToPass; Nay votes only increment a counter.
        /// </summary>
        private void CastVote(bool aye)
        {
            // Uses the lowest-index area whose card is held, not necessarily the card picked up
            // last. For example, with cards held for areas 1 and 3, area 1's card is spent first.
            int held = Array.FindIndex(areaCardHeld, h => h);
            if (held < 0)
                return;
            areaCardHeld[held] = false;
            SetQuestVariable("V94_2_UnusedIDCardCount",
                areaCardHeld.Count(h => h));

            if (aye)
            {
                ayeVotes++;
                // Objective and stage numbers follow the Aye count. The first Aye completes
                // objective 230, shows 231 and sets stage 231. The fifth completes 234, shows
                // nothing and sets stage 235.
                CompleteObjective(new short[]
                    { (short)(229 + ayeVotes) });
                if (ayeVotes < VotesToPass)
                    ShowObjective(new short[]
                        { (short)(230 + ayeVotes) });
                SetQuestVariable("V94_2_VotesOverallCurrent", ayeVotes);
                SetQuestVariable("V94_2_SecurityLevel",
                    VotesToPass + 1 - ayeVotes);
                if (ayeVotes <= VotesToPass)
                    story?.SetStage((ushort)(230 + ayeVotes));
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: Aye vote cast ({0}/{1}).",
                    ayeVotes, VotesToPass);
                // Reaching the threshold passes the vote. HandleVoteActivation ignores later
                // reader activations because votePassed is then set.
                if (ayeVotes >= VotesToPass)
                    PassVote();
            }
            else
            {
                // A Nay still uses up a card, so that card can no longer count toward the Ayes.
                nayVotes++;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: Nay vote cast ({0} total).", nayVotes);
            }
        }

        /// <summary>
        /// Idempotent through votePassed. It sets stage 246, completes the vote-board objectives
        /// shown when the vote started plus those for the individual Ayes, and then unlocks every
        /// wing.
        /// </summary>
        private void PassVote()
        {
            if (votePassed)
                return;
            votePassed = true;
            story?.SetStage(246);
            CompleteObjective(new short[]
                { 221, 230, 231, 232, 233, 234, 240, 241 });
            UnlockAllWings();
        }

        /// <summary>
        /// Finds a marker's position. It prefers the runtime REFR from the data service, falls back
        /// to the raw ESM reference, and returns Vector3.Zero when neither is available.
        /// </summary>
        private System.Numerics.Vector3 ResolveMarkerPosition(
            uint markerFormId)
        {
            Server76.Logic.ESM.Signatures.REFR runtime =
                worldState.DataService.Get<
                    Server76.Logic.ESM.Signatures.REFR>(markerFormId);
            if (runtime != null)
                return Server76.Common.TypeHelpers.ToVector3(runtime.Position);
            Server76.Logic.ESM.Raw.TESObjectREFR raw =
                worldState.ESM?.GetRawForm(markerFormId)
                as Server76.Logic.ESM.Raw.TESObjectREFR;
            return raw != null
                ? raw.Position : System.Numerics.Vector3.Zero;
        }

        #endregion

        #region Wings unlock

        /// <summary>
        /// Opens every building wing at once. It is guarded by wingsUnlocked, so repeated calls do
        /// nothing. Stages 260 to 290 match the per-wing enter objectives shown just below.
        /// </summary>
        public void UnlockAllWings()
        {
            if (wingsUnlocked)
                return;
            wingsUnlocked = true;
            story?.SetStage(260);
            story?.SetStage(270);
            story?.SetStage(280);
            story?.SetStage(290);
            story?.SetStage(299);
            ShowObjective(new short[] { 242 });
            ShowObjective(WingEnterObjective);
            Server76.Logic.Common.Logging.Write(
                Server76.Logic.Common.LogLevel.DEBUG,
                "V94_2: all wings unlocked.");
        }
        private bool wingsUnlocked;

        #endregion

        #region Wing activations

        /// <summary>
        /// Routes an activation through a fixed order of checks and returns after the first match.
        /// Only activations that match nothing are passed to story.NotifyActivated and
        /// base.HandleActivation. Every check compares against the normalized id.
        /// </summary>
        public override void HandleActivation(
            Server76.Logic.World.Classes.TesObject tesObject,
            Server76.Logic.World.Classes.Actor interactingActor = null)
        {
            if (tesObject == null || !IsRunning)
                return;
            // All comparisons use this normalized id. The unmatched fallthrough at the end still
            // passes the raw EntityId.
            uint id = Normalize(tesObject.EntityId);

            // Entering ops ends the briefing, swaps objective 20 for 100, and unlocks the
            // operations terminal check below.
            if (opsEntryButton != 0 && id == opsEntryButton && !opsEntered)
            {
                opsEntered = true;
                story?.SetStage(100);
                EndBriefing();
                CompleteObjective(new short[] { 20 });
                ShowObjective(new short[] { 100 });
                return;
            }

            // The terminal has no one-shot flag, so each use sets stage 190 again. Objective 190
            // is shown only while the council has not yet been reached.
            if (opsTerminal != 0 && id == opsTerminal && opsEntered)
            {
                story?.SetStage(190);
                CompleteObjective(new short[] { 100 });
                if (!councilEntered)
                    ShowObjective(new short[] { 190 });
                return;
            }

            if (atriumEntryButton != 0 && id == atriumEntryButton && !atriumEntered)
            {
                atriumEntered = true;
                story?.SetStage(200);
                return;
            }

            if (councilTrigger != 0 && id == councilTrigger && !councilEntered)
            {
                councilEntered = true;
                story?.SetStage(210);
                CompleteObjective(new short[] { 190 });
                ShowObjective(new short[] { 210 });
                return;
            }

            // Starting the vote requires the council to have been entered and is one-shot through
            // voteStarted. It must happen before any card or reader activation counts, because
            // HandleVoteActivation returns false until voteStarted is set.
            if (councilTerminal != 0 && id == councilTerminal &&
                councilEntered && !voteStarted)
            {
                voteStarted = true;
                story?.SetStage(230);
                story?.SetStage(240);
                RefreshVoteVariables();
                ShowObjective(new short[]
                    { 221, 230, 240, 241, 250 });
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: vote started; search the vault for ID cards.");
                return;
            }

            // Vote handling comes before the wing tasks, so while a vote is open, search triggers,
            // cards and readers are matched first.
            if (HandleVoteActivation(id))
                return;
            if (HandleRobotActivation(id))
                return;
            if (coreSubsystemController != 0 &&
                id == coreSubsystemController)
            {
                SolveCore();
                return;
            }
            if (HandleGreenActivation(id))
                return;
            // The Utility wing has a single controller, so one activation completes it.
            // CompleteWing ignores repeats.
            if (utilityRoomController != 0 && id == utilityRoomController)
            {
                CompleteWing(WingUtility);
                return;
            }

            // Wing entries, once every wing is unlocked.
            for (int w = 0; w < Wings.Length; w++)
            {
                // Entry buttons respond only after UnlockAllWings, and each only once.
                if (wingEntryButtons[w] != 0 &&
                    id == wingEntryButtons[w] &&
                    wingsUnlocked && !wingEntered[w])
                {
                    wingEntered[w] = true;
                    story?.SetStage(Wings[w].EnterStage);
                    EnteredWingObjectives(w);
                    Server76.Logic.Common.Logging.Write(
                        Server76.Logic.Common.LogLevel.DEBUG,
                        "V94_2: entered {0} wing.", Wings[w].Name);
                    return;
                }
            }

            // GECK wing entry + control terminal.
            if (geckEntryButton != 0 && id == geckEntryButton &&
                geckAccessGranted && !geckEntered)
            {
                // The GECK entry opens only after GrantGeckAccess and only once. The control
                // terminal below then requires geckEntered.
                geckEntered = true;
                story?.SetStage(800);
                EnteredGeckObjectives();
                return;
            }
            if (geckControlTerminal != 0 && id == geckControlTerminal &&
                geckEntered)
            {
                CompleteContainment();
                return;
            }

            // Reached only when no mission check matched.
            story?.NotifyActivated(tesObject.EntityId, interactingActor);
            base.HandleActivation(tesObject, interactingActor);
        }

        /// <summary>
        /// Swaps the wing's enter objective for its task objectives. While the vote is still open
        /// and the wing's vote area is unsearched, it also shows that area's card objective, for
        /// example 320 for Residential (area 1).
        /// </summary>
        private void EnteredWingObjectives(int wingIndex)
        {
            CompleteObjective(new short[] { WingEnterObjective[wingIndex] });
            ShowObjective(WingTaskObjectives[wingIndex]);
            // While the vote is still open, the wing's own ID card
            // objective is shown too.
            if (!votePassed && !areaSearched[wingIndex + 1])
                ShowObjective(new short[]
                    { AreaCollectObjective[wingIndex + 1] });
        }

        #endregion

        #region Building-wing missions

        /// <summary>
        /// Idempotent per wing. It sets the completion stage, completes the task objectives, pays
        /// the wing's zone reward and adds WingExtension to the timer. When this completion is the
        /// last of the four, it also grants GECK access.
        /// </summary>
        private void CompleteWing(int wingIndex)
        {
            if (wingCompleted[wingIndex])
                return;
            wingCompleted[wingIndex] = true;
            story?.SetStage(Wings[wingIndex].CompleteStage);
            CompleteObjective(WingTaskObjectives[wingIndex]);
            // For example, Agriculture (2) pays reward 972 with stride 10.
            PayDifficultyReward((ushort)(ZoneRewardNovice +
                wingIndex), ZoneRewardStride);
            ExtendTimer(WingExtension, Wings[wingIndex].Name +
                " wing completed");
            Server76.Logic.Common.Logging.Write(
                Server76.Logic.Common.LogLevel.DEBUG,
                "V94_2: {0} wing completed.", Wings[wingIndex].Name);

            // The check runs after the current wing is marked, so the fourth wing to finish,
            // whichever it is, triggers GrantGeckAccess.
            if (!geckAccessGranted &&
                wingCompleted.All(c => c))
                GrantGeckAccess();
        }

        #endregion

        #region GECK wing

        private const short GeckObjective = 780;

        /// <summary>
        /// Has no guard of its own. Callers check geckAccessGranted first, so the reward 974 and
        /// GeckExtension are each applied once.
        /// </summary>
        private void GrantGeckAccess()
        {
            geckAccessGranted = true;
            story?.SetStage(920);
            story?.SetStage(770);
            story?.SetStage(780);
            story?.SetStage(790);
            // Closes objective 242, shown by UnlockAllWings, and the council objective 210, then
            // points the player at the GECK objective.
            CompleteObjective(new short[] { 242, 210 });
            ShowObjective(new short[] { GeckObjective });
            PayDifficultyReward(ZoneRewardNovice + 4, ZoneRewardStride);
            ExtendTimer(GeckExtension, "GECK wing opened");
            Server76.Logic.Common.Logging.Write(
                Server76.Logic.Common.LogLevel.DEBUG,
                "V94_2: GECK access granted.");
        }

        /// <summary>
        /// Entering the GECK room completes the GECK objective and shows the room's two follow-up
        /// objectives.
        /// </summary>
        private void EnteredGeckObjectives()
        {
            CompleteObjective(new short[] { GeckObjective });
            ShowObjective(new short[] { 796, 801 });
        }

        /// <summary>
        /// Sets the closing stages in order and then completes the mission. This method has no
        /// guard of its own, so each call repeats the whole sequence.
        /// </summary>
        private void CompleteContainment()
        {
            story?.SetStage(810);
            story?.SetStage(811);
            story?.SetStage(812);
            story?.SetStage(813);
            CompleteMission();
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// One-line state dump for diagnostics. The wing arrays are written as comma-joined
        /// booleans in Wings order.
        /// </summary>
        public string Status() =>
            $"ops={opsEntered} atrium={atriumEntered} " +
            $"council={councilEntered} voteStarted={voteStarted} " +
            $"ayeVotes={ayeVotes} nayVotes={nayVotes} " +
            $"votePassed={votePassed} " +
            $"wingsUnlocked={wingsUnlocked} " +
            $"entered=[{string.Join(",", wingEntered)}] " +
            $"completed=[{string.Join(",", wingCompleted)}] " +
            $"geckAccess={geckAccessGranted} " +
            $"geckEntered={geckEntered}";

        #endregion

        #region Debug triggers / Robots / Green

        /// <summary>
        /// Each fabricator builds once and sets two stages, 320 and 330 for Mr. Handyman, 321 and
        /// 331 for Ms. Maid. Both builds are needed before the Residential wing completes.
        /// </summary>
        private bool HandleRobotActivation(uint id)
        {
            if (mrHandymanFabricator != 0 &&
                id == mrHandymanFabricator && !mrHandymanBuilt)
            {
                mrHandymanBuilt = true;
                story?.SetStage(320);
                story?.SetStage(330);
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: Mr. Handyman built.");
                CheckRobotsComplete();
                return true;
            }
            if (msMaidFabricator != 0 &&
                id == msMaidFabricator && !msMaidBuilt)
            {
                msMaidBuilt = true;
                story?.SetStage(321);
                story?.SetStage(331);
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: Ms. Maid built.");
                CheckRobotsComplete();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after each build, so whichever robot is built second sets stage 322 and completes
        /// the wing.
        /// </summary>
        private void CheckRobotsComplete()
        {
            // Both builds complete the wing.
            if (mrHandymanBuilt && msMaidBuilt)
            {
                story?.SetStage(322);
                CompleteWing(WingResidential);
            }
        }

        /// <summary>
        /// One-shot guard for the single core controller. Completing the Engineering wing is its
        /// whole effect beyond the log line.
        /// </summary>
        private void SolveCore()
        {
            if (coreSolved)
                return;
            coreSolved = true;
            Server76.Logic.Common.Logging.Write(
                Server76.Logic.Common.LogLevel.DEBUG,
                "V94_2: Core subsystem repaired.");
            CompleteWing(WingEngineering);
        }

        // The four green water pumps plus the greenhouse, seed bank
        // and chem bank controllers complete the Agriculture wing.
        private bool HandleGreenActivation(uint id)
        {
            // Agriculture needs seven one-shot activations: four pump keypads and three
            // controllers. Each one re-checks completion, so the last of the seven completes the
            // wing, in any order.
            for (int k = 0; k < greenPumpKeypads.Length; k++)
            {
                if (greenPumpKeypads[k] != 0 &&
                    id == greenPumpKeypads[k] && !greenPumpsReset[k])
                {
                    greenPumpsReset[k] = true;
                    Server76.Logic.Common.Logging.Write(
                        Server76.Logic.Common.LogLevel.DEBUG,
                        "V94_2: green pump {0} reset.", k + 1);
                    CheckGreenComplete();
                    return true;
                }
            }
            if (greenhouseController != 0 && id == greenhouseController &&
                !greenhouseSolved)
            {
                greenhouseSolved = true;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: greenhouse controller solved.");
                CheckGreenComplete();
                return true;
            }
            if (seedBankController != 0 && id == seedBankController &&
                !seedBankSolved)
            {
                seedBankSolved = true;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: seed bank controller solved.");
                CheckGreenComplete();
                return true;
            }
            if (chemBankController != 0 && id == chemBankController &&
                !chemBankSolved)
            {
                chemBankSolved = true;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.DEBUG,
                    "V94_2: chem bank controller solved.");
                CheckGreenComplete();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requires every pump keypad plus all three controllers. CompleteWing's own guard makes
        /// any later calls harmless.
        /// </summary>
        private void CheckGreenComplete()
        {
            if (greenPumpsReset.All(p => p) &&
                greenhouseSolved && seedBankSolved && chemBankSolved)
                CompleteWing(WingAgriculture);
        }

        #endregion

        #region Debug triggers

        // Lands the ops, atrium and council steps at once.
        public void ForceReachCouncil()
        {
            // Each flag is set and its stage applied only if it was not already set, so the
            // objective changes of the normal path are skipped.
            if (!opsEntered) { opsEntered = true; story?.SetStage(100); }
            if (!atriumEntered) { atriumEntered = true; story?.SetStage(200); }
            if (!councilEntered) { councilEntered = true; story?.SetStage(210); }
        }

        /// <summary>
        /// Unlike the council terminal path, this sets only stage 240. It also skips
        /// RefreshVoteVariables and the vote objectives.
        /// </summary>
        public bool ForceStartVote()
        {
            if (!councilEntered || voteStarted)
                return false;
            voteStarted = true;
            story?.SetStage(240);
            return true;
        }

        // Spawns and picks up the area's card if needed, then casts
        // an Aye vote.
        public bool ForceCastAyeVote(int area)
        {
            // Rejects an out-of-range area and does nothing unless a vote is open.
            if (area < 0 || area >= VoteAreas.Length ||
                !voteStarted || votePassed)
                return false;
            if (!areaSearched[area])
                SpawnVoteCard(area);
            // A spawned card is marked held directly. An area without spawn points was already
            // marked held inside SpawnVoteCard.
            if (areaSpawnedCard[area] != 0)
                areaCardHeld[area] = true;
            // CastVote spends the lowest-index held card, which may belong to a different area if
            // earlier cards are still held.
            CastVote(true);
            return true;
        }

        /// <summary>
        /// Mirrors the entry-button branch of HandleActivation, with an added bounds check, and
        /// returns false when the wing is locked or already entered.
        /// </summary>
        public bool ForceEnterWing(int wingIndex)
        {
            if (wingIndex < 0 || wingIndex >= Wings.Length ||
                !wingsUnlocked || wingEntered[wingIndex])
                return false;
            wingEntered[wingIndex] = true;
            story?.SetStage(Wings[wingIndex].EnterStage);
            EnteredWingObjectives(wingIndex);
            Server76.Logic.Common.Logging.Write(
                Server76.Logic.Common.LogLevel.DEBUG,
                "V94_2: entered {0} wing.", Wings[wingIndex].Name);
            return true;
        }

        /// <summary>
        /// Requires the wing to be entered and not yet completed. After that it goes through
        /// CompleteWing, so rewards, timer and GECK unlocking behave as in normal play.
        /// </summary>
        public bool ForceCompleteWing(int wingIndex)
        {
            if (wingIndex < 0 || wingIndex >= Wings.Length ||
                !wingEntered[wingIndex] || wingCompleted[wingIndex])
                return false;
            CompleteWing(wingIndex);
            return true;
        }

        /// <summary>
        /// Guarded here because GrantGeckAccess itself would pay the reward and extend the timer
        /// again.
        /// </summary>
        public void ForceGrantGeckAccess()
        {
            if (!geckAccessGranted)
                GrantGeckAccess();
        }

        /// <summary>
        /// Same effect as the GECK entry button, with the same access and one-shot preconditions.
        /// </summary>
        public bool ForceEnterGeck()
        {
            if (!geckAccessGranted || geckEntered)
                return false;
            geckEntered = true;
            story?.SetStage(800);
            EnteredGeckObjectives();
            return true;
        }

        /// <summary>
        /// Does nothing until the GECK room has been entered.
        /// </summary>
        public void ForceCompleteContainment()
        {
            if (!geckEntered)
                return;
            CompleteContainment();
        }

        #endregion
    }
}
