/*
 * Runs a timed four-wing vault raid. Wings are entered in forward order, and the last three can be
 * left only after their task is done: three access keys in Residential, a reactor restart in
 * Engineering, and four pumps plus the Strangler Heart in Agriculture. Init resolves
 * keyword-tagged references in the vault interior to entity ids, and HandleActivation matches each
 * activated id against them, picking handlers by currentWing. Handlers set flags, story stages and
 * objectives; ExitWing checks those flags, pays rewards, extends the timer and ends the mission
 * after the last wing. Force methods reuse these paths.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Numerics;
    using Common;
    using Common.FormIDRemapper;
    using Data.Snapshots.Components;
    using ESM.Raw;
    using ESM.Signatures;
    using Papyrus.Scripts;
    using World.Classes;
    using World.Managers;

    /// <summary>
    /// Vault 94 mission: wing repairs, the access-key puzzle, the reactor restart, the flood
    /// control pumps and the Strangler Heart.
    /// </summary>
    public class V94_1 : V94MissionBase, IVaultActiveObjectKeywords
    {
        private const uint QuestForm = 0x5A240;

        /// <summary>
        /// Interior location within which every marker in Init is resolved.
        /// </summary>
        private const uint Vault94InteriorLocation = 0xAFBA5;

        /// <summary>
        /// Keyword whose reference becomes qpRoot in Init.
        /// </summary>
        private const uint KeywordInstanceEnableMarker = 0x3F17CB;

        /// <summary>
        /// Difficulty value that selects the survival timer globals in InitialSeconds and ExitWing;
        /// any other value uses the normal ones.
        /// </summary>
        private const int SurvivalDifficulty = 2;

        /// <summary>
        /// Indexes into Wings; index 0 is the Atrium, which has no named constant and no exit gate
        /// in ExitWing.
        /// </summary>
        private const int WingResidential = 1;
        private const int WingEngineering = 2;
        private const int WingAgriculture = 3;

        /// <summary>
        /// Per-wing data: the keywords of the buttons that enter and leave the wing, and the stages
        /// set on entering it and on finishing its repairs.
        /// </summary>
        private struct Wing
        {
            public string Name;
            public uint EntryButtonKeyword;
            public uint ExitButtonKeyword;
            public ushort EnterStage;
            public ushort RepairsCompleteStage;

            public Wing(string name, uint entry, uint exit, ushort enterStage, ushort repairsCompleteStage)
            {
                this.Name = name;
                this.EntryButtonKeyword = entry;
                this.ExitButtonKeyword = exit;
                this.EnterStage = enterStage;
                this.RepairsCompleteStage = repairsCompleteStage;
            }
        }

        /// <summary>
        /// Ordered by wing index; EnterWing only moves to a higher index, so this order is the
        /// order the raid follows, and the last entry is the wing whose exit completes the mission.
        /// </summary>
        private static readonly Wing[] Wings =
        [
            new Wing("Atrium", 0x46EAF9, 0x454D6D, 100, 160),
            new Wing("Residential", 0x46EAFD, 0x454D6C, 200, 260),
            new Wing("Engineering", 0x46EAFC, 0x454D6E, 310, 360),
            new Wing("Agriculture", 0x46EAF5, 0x454D6A, 400, 460),
        ];

        /// <summary>
        /// Keywords of single references resolved once in Init; a reference that resolves to 0 is
        /// never matched by the activation checks.
        /// </summary>
        private const uint KeywordReactorControlTerminal = 0x454D7C;
        private const uint KeywordPumpMasterControlTerminal = 0x454D73;
        private const uint KeywordTyronesFoyerTrigger = 0x45AED5;
        private const uint KeywordTyronesFoyerTerminal = 0x454D7A;
        private const uint KeywordDoor1 = 0x454DCC;
        private const uint KeywordDoor2 = 0x454DCD;
        private const uint KeywordDoor3 = 0x454DCE;
        private const uint KeywordDoorTyrone = 0x459955;
        private const uint KeywordDoorTyroneIDCardReader = 0x46AAB5;
        private const uint KeywordTyronesTerminal = 0x454D79;
        private const uint KeywordStranglerHeart = 0x468945;

        /// <summary>(door keyword, key spawn marker keyword, key base form, stage).</summary>
        private static readonly (uint door, uint keyMarker, uint citm, ushort stage)[] AccessDoors =
        [
            (KeywordDoor1, 0x454DC9, 0x459957, 241),
            (KeywordDoor2, 0x454DCA, 0x459958, 242),
            (KeywordDoor3, 0x454DCB, 0x459959, 243),
        ];

        /// <summary>(pump keypad keyword, stage).</summary>
        private static readonly (uint keywords, ushort stage)[] PumpKeypads =
        [
            (0x454D74, 431), (0x454D75, 432), (0x454D76, 433), (0x454D77, 434),
        ];

        /// <summary>Per wing: the (normal, survival) timer extension globals.</summary>
        private static readonly (uint normal, uint survival)[] WingTimeExtensions =
            [(0x55CE50, 0x55CE4C), (0x55CE51, 0x55CE4D), (0x55CE52, 0x55CE4E), (0x55CE53, 0x55CE4F)];

        /// <summary>
        /// Objective ids per wing index. Each wing's enter objective is completed on entry, and the
        /// next wing's is shown by the step before it: 190 on entering the Atrium, 290 on finishing
        /// access, 390 on restarting the reactor.
        /// </summary>
        private static readonly short[] WingEnterObjective = [20, 190, 290, 390];
        /// <summary>
        /// Shown on entering the wing and completed on leaving it.
        /// </summary>
        private static readonly short[] WingRepairObjective = [120, 220, 320, 420];
        /// <summary>
        /// Shown and then completed straight away on leaving the wing.
        /// </summary>
        private static readonly short[] WingDrainObjective = [170, 270, 370, 470];
        /// <summary>
        /// Reward ids paid through PayDifficultyReward when each wing is left.
        /// </summary>
        private static readonly ushort[] WingMidquestRewards = [197, 297, 397, 497];

        /// <summary>
        /// -1 until the first wing is entered. Only EnterWing raises it and ExitWing leaves it
        /// unchanged, so after leaving a wing the value still names that wing.
        /// </summary>
        private int currentWing = -1;
        /// <summary>
        /// Resolved button ids, parallel to Wings by index.
        /// </summary>
        private readonly uint[] entryButtons = new uint[Wings.Length];
        private readonly uint[] exitButtons = new uint[Wings.Length];

        /// <summary>
        /// Resolved door ids and per-door state, all parallel to AccessDoors by index.
        /// </summary>
        private readonly uint[] accessDoors = new uint[AccessDoors.Length];
        /// <summary>
        /// Every candidate marker for a key; SpawnAccessKey picks one at random. A null or empty
        /// list makes the key count as acquired without spawning anything.
        /// </summary>
        private readonly List<uint>[] accessKeySpawnPoints =
            new List<uint>[AccessDoors.Length];
        /// <summary>The spawned access key's entity id while it waits to be found.</summary>
        private readonly uint[] accessSpawnedKey = new uint[AccessDoors.Length];
        /// <summary>
        /// Set once per key and never cleared; once all are true, Tyrone's door, card reader or
        /// terminal can finish the access puzzle.
        /// </summary>
        private readonly bool[] accessKeysAcquired = new bool[AccessDoors.Length];

        private uint reactorControlTerminal;
        private uint pumpMasterControlTerminal;
        /// <summary>
        /// Keypad ids and reset flags, parallel to PumpKeypads by index.
        /// </summary>
        private readonly uint[] pumpKeypads = new uint[PumpKeypads.Length];
        private readonly bool[] pumpsReset = new bool[PumpKeypads.Length];
        private uint tyronesFoyerTrigger;
        private uint tyronesFoyerTerminal;
        private uint doorTyrone;
        private uint doorTyroneIDCardReader;
        private uint tyronesTerminal;

        /// <summary>
        /// Makes the foyer trigger act only once.
        /// </summary>
        private bool tyronesFoyerTriggered;
        /// <summary>
        /// With reactorRestarted, allPumpsReset and stranglerHeartDefeated, these are the flags
        /// ExitWing reads as the exit gates for Residential, Engineering and Agriculture.
        /// </summary>
        private bool accessComplete;
        private bool reactorRestarted;
        private bool allPumpsReset;

        /// <summary>
        /// Resolved reference id compared against the normalized id of every actor that dies.
        /// </summary>
        private uint stranglerHeart;
        /// <summary>
        /// Set by OnActorDeath or ForceDefeatStranglerHeart; together with allPumpsReset it gates
        /// leaving Agriculture.
        /// </summary>
        private bool stranglerHeartDefeated;

        /// <summary>
        /// Starting timer length: survival reads one global and every other difficulty another,
        /// with 120 and 240 seconds passed alongside as defaults.
        /// </summary>
        protected override float InitialSeconds(int difficulty) =>
            difficulty == SurvivalDifficulty
                ? this.Global(0x55CE4B, 120f)
                : this.Global(0x55CE4A, 240f);

        public override void Init()
        {
            // The quest index and form id are assigned before base.Init runs.
            this.questIndex = FormIndexLists.Quests.Vault94_1;
            this.questFormID = QuestForm;
            base.Init();

            // Each lookup resolves a keyword to a reference inside the vault interior; 0 marks one
            // that was not found, and every later comparison skips it.
            this.qpRoot = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordInstanceEnableMarker);
            this.reactorControlTerminal = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordReactorControlTerminal);
            this.pumpMasterControlTerminal = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordPumpMasterControlTerminal);

            for (var i = 0; i < Wings.Length; i++)
            {
                this.entryButtons[i] = PowerPlantMaster.ResolveLocationMarker(
                    this.worldState,
                    Vault94InteriorLocation,
                    Wings[i].EntryButtonKeyword);
                this.exitButtons[i] = PowerPlantMaster.ResolveLocationMarker(
                    this.worldState,
                    Vault94InteriorLocation,
                    Wings[i].ExitButtonKeyword);
            }

            this.tyronesFoyerTrigger = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordTyronesFoyerTrigger);
            this.tyronesFoyerTerminal = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordTyronesFoyerTerminal);
            this.doorTyrone = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordDoorTyrone);
            this.doorTyroneIDCardReader = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordDoorTyroneIDCardReader);
            this.tyronesTerminal = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordTyronesTerminal);
            for (var i = 0; i < AccessDoors.Length; i++)
            {
                this.accessDoors[i] = PowerPlantMaster.ResolveLocationMarker(
                    this.worldState,
                    Vault94InteriorLocation,
                    AccessDoors[i].door);
                // Key markers resolve to a list rather than one id, since any of several markers
                // may host the key.
                this.accessKeySpawnPoints[i] = PowerPlantMaster.ResolveLocationMarkers(
                    this.worldState,
                    Vault94InteriorLocation,
                    AccessDoors[i].keyMarker);
            }

            for (var i = 0; i < PumpKeypads.Length; i++)
            {
                this.pumpKeypads[i] = PowerPlantMaster.ResolveLocationMarker(
                    this.worldState,
                    Vault94InteriorLocation,
                    PumpKeypads[i].keywords);
            }

            this.stranglerHeart = PowerPlantMaster.ResolveLocationMarker(
                this.worldState,
                Vault94InteriorLocation,
                KeywordStranglerHeart);

            // Subscribed before BeginRaid, so the handler stays registered even when BeginRaid
            // returns false; OnActorDeath checks IsRunning itself.
            this.worldState.EventService.SubscribeActorDeath(this.OnActorDeath);

            if (!this.BeginRaid())
            {
                return;
            }

            // The briefing starts with objective 20, the Atrium's enter objective that
            // EnterWing(0) completes.
            this.RunBriefing(20);
            Logging.Write(LogLevel.Information, "V94_1 started with root 0x{0:X8}, instance 0x{1:X8}.", this.qpRoot, this.instanceid);
        }

        /// <summary>
        /// Reported active by IsObjectKeywordActive; every other keyword is reported inactive.
        /// </summary>
        private const uint KeywordReactorEventActiveObject = 0x465433;

        /// <summary>
        /// The reactor's event keyword is active while the engineering wing runs and the
        /// reactor has not been restarted.
        /// </summary>
        public bool IsObjectKeywordActive(uint keyword, TesObject obj) =>
            keyword == KeywordReactorEventActiveObject &&
            this.IsRunning &&
            this.currentWing == WingEngineering &&
            !this.reactorRestarted;

        /// <summary>
        /// Routes an activation by checking in a fixed order: the current wing's puzzle, the pump
        /// master control, then every wing's entry and exit button. Only ids that none of these
        /// claims reach the story and the base. For example, in Engineering the reactor terminal
        /// restarts the reactor and returns before the button loop.
        /// </summary>
        public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
        {
            if (tesObject == null || !this.IsRunning)
            {
                return;
            }

            // Ids are normalized here and in OnActorDeath before they are compared with the
            // resolved reference ids.
            var id = Normalize(tesObject.EntityId);

            if (this.currentWing == WingResidential && this.HandleAccessActivation(id))
            {
                return;
            }

            if (this.currentWing == WingEngineering &&
                this.reactorControlTerminal != 0 &&
                id == this.reactorControlTerminal)
            {
                this.RestartReactor();
                return;
            }

            if (this.currentWing == WingAgriculture && this.HandlePumpActivation(id))
            {
                return;
            }

            // Unlike the keypads, the master control is not tied to the Agriculture wing, so it
            // resets the pumps whatever wing is current.
            if (this.pumpMasterControlTerminal != 0 && id == this.pumpMasterControlTerminal)
            {
                // The master control resets every pump at once.
                for (var p = 0; p < this.pumpKeypads.Length; p++)
                {
                    this.MarkPumpReset(p);
                }

                return;
            }

            // A button whose EnterWing or ExitWing call is refused does not return here and falls
            // through to the story and base. An example is the Atrium entry when currentWing is 2.
            for (var i = 0; i < Wings.Length; i++)
            {
                if (this.entryButtons[i] != 0 && id == this.entryButtons[i] && this.EnterWing(i))
                {
                    return;
                }

                if (this.exitButtons[i] != 0 && id == this.exitButtons[i] && this.ExitWing(i))
                {
                    return;
                }
            }

            this.story?.NotifyActivated(tesObject.EntityId, interactingActor);
            base.HandleActivation(tesObject, interactingActor);
        }

        /// <summary>
        /// Handles the Residential puzzle and returns true when it claims the id. It checks in
        /// order: foyer trigger, foyer terminal, per-door key spawn or key pickup, then Tyrone's
        /// references once all keys are held.
        /// </summary>
        private bool HandleAccessActivation(uint id)
        {
            if (this.tyronesFoyerTrigger != 0 && id == this.tyronesFoyerTrigger && !this.tyronesFoyerTriggered)
            {
                this.tyronesFoyerTriggered = true;
                this.story?.SetStage(235, 0, false);
                this.FoundEngineersRoom();
                return true;
            }

            // The foyer terminal sets stage 240 on every activation; it has no once-only flag.
            if (this.tyronesFoyerTerminal != 0 && id == this.tyronesFoyerTerminal)
            {
                this.story?.SetStage(240, 0, false);
                return true;
            }

            for (var i = 0; i < this.accessDoors.Length; i++)
            {
                // A door spawns its key only while no key has been spawned and the key is not
                // held; activating the door again afterwards is not claimed by this loop.
                if (this.accessDoors[i] != 0 &&
                    id == this.accessDoors[i] &&
                    this.accessSpawnedKey[i] == 0 &&
                    !this.accessKeysAcquired[i])
                {
                    this.SpawnAccessKey(i);
                    return true;
                }

                // accessSpawnedKey keeps its id after pickup, so the acquired flag is what stops a
                // second pickup.
                if (this.accessSpawnedKey[i] != 0 && id == this.accessSpawnedKey[i] && !this.accessKeysAcquired[i])
                {
                    this.AcquireAccessKey(i);
                    return true;
                }
            }

            // Any of the three Tyrone references finishes the puzzle, but only after all keys are
            // held and only once.
            if (!this.accessComplete && this.accessKeysAcquired.All(k => k))
            {
                if ((this.doorTyrone != 0 && id == this.doorTyrone) ||
                    (this.doorTyroneIDCardReader != 0 && id == this.doorTyroneIDCardReader) ||
                    (this.tyronesTerminal != 0 && id == this.tyronesTerminal))
                {
                    this.accessComplete = true;
                    this.story?.SetStage(255, 0, false);
                    this.story?.SetStage(256, 0, false);
                    // Completes the whole access chain at once, including objectives that may
                    // already be complete, and shows 290, the Engineering enter objective.
                    this.CompleteObjective(230, 235, 245, 250);
                    this.ShowObjective(290);
                    Logging.Write(LogLevel.Information, "V94_1: Access puzzle completed.");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Spawns key i as a new entity at a randomly chosen marker and stores its id, so that
        /// activating it calls AcquireAccessKey.
        /// </summary>
        private void SpawnAccessKey(int i)
        {
            var points = this.accessKeySpawnPoints[i];
            // With no candidate markers, the key is granted at once instead of spawned.
            if (points == null || points.Count == 0)
            {
                this.AcquireAccessKey(i);
                return;
            }

            var point = points[Server76.Common.MersenneRandom.Random(0, points.Count)];
            // The position comes from the snapshot REFR if there is one, otherwise from the raw
            // ESM record, and otherwise the origin.
            var position = this.worldState.DataService.Get<REFR>(point) is { } refr
                ? Server76.Common.TypeHelpers.ToVector3(refr.Position)
                : this.worldState.ESM?.GetRawForm(point) is TESObjectREFR raw
                    ? raw.Position
                    : Vector3.Zero;
            // A new entity id from the pool; the key's base form is passed in both form slots.
            var id = this.worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            var baseRef = AccessDoors[i].citm;

            this.worldState.ObjectManager.CreateAndSpawnObject(
                id,
                baseRef,
                baseRef,
                1f,
                Vector3.Zero,
                position,
                this.SpawnLocation,
                1);
            this.accessSpawnedKey[i] = id;
            Logging.Write(
                LogLevel.Information,
                "V94_1: spawned access key {0} (0x{1:X8}) at 0x{2:X8} (1 of {3} candidates).",
                i + 1,
                baseRef,
                point,
                points.Count);
        }

        /// <summary>
        /// Idempotent: marks key i held, sets its stage from AccessDoors and advances the foyer
        /// objective. The last key to be taken also sets stage 250 and swaps objective 235 for 245
        /// and 250.
        /// </summary>
        private void AcquireAccessKey(int i)
        {
            if (this.accessKeysAcquired[i])
            {
                return;
            }

            this.accessKeysAcquired[i] = true;
            this.story?.SetStage(AccessDoors[i].stage, 0, false);
            this.FoundEngineersRoom();
            Logging.Write(LogLevel.Information, "V94_1: access key {0} acquired.", i + 1);

            if (this.accessKeysAcquired.All(k => k))
            {
                this.story?.SetStage(250, 0, false);
                this.CompleteObjective(235);
                this.ShowObjective(245, 250);
                Logging.Write(LogLevel.Information, "V94_1: all access keys acquired; Tyrone's room unlocked.");
            }
        }

        /// <summary>
        /// Swaps objective 230 for 235, but only while 230 is shown, so whichever comes first, the
        /// foyer trigger or a key pickup, does it.
        /// </summary>
        private void FoundEngineersRoom()
        {
            if (!this.ObjectiveShown(230))
            {
                return;
            }

            this.CompleteObjective(230);
            this.ShowObjective(235);
        }

        /// <summary>
        /// Runs once; later calls return at the flag. It shows 390, the Agriculture enter
        /// objective.
        /// </summary>
        private void RestartReactor()
        {
            if (this.reactorRestarted)
            {
                return;
            }

            this.reactorRestarted = true;
            this.story?.SetStage(340, 0, false);
            this.story?.SetStage(341, 0, false);
            this.CompleteObjective(330);
            this.ShowObjective(390);
            Logging.Write(LogLevel.Information, "V94_1: reactor restarted.");
        }

        /// <summary>
        /// Claims a keypad id only while that pump is not yet reset; a repeat activation returns
        /// false and falls through in HandleActivation.
        /// </summary>
        private bool HandlePumpActivation(uint id)
        {
            for (var i = 0; i < this.pumpKeypads.Length; i++)
            {
                if (this.pumpKeypads[i] != 0 && id == this.pumpKeypads[i] && !this.pumpsReset[i])
                {
                    this.MarkPumpReset(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Idempotent per pump. Each reset writes the count of reset pumps to a quest variable,
        /// e.g. 2 after the second pump. The fourth reset also sets stages 435 and 436 and
        /// completes 430.
        /// </summary>
        private void MarkPumpReset(int i)
        {
            if (this.pumpsReset[i])
            {
                return;
            }

            this.pumpsReset[i] = true;
            this.story?.SetStage(PumpKeypads[i].stage, 0, false);
            this.SetQuestVariable("V94_1_RestartValueCurrent", this.pumpsReset.Count(p => p));
            Logging.Write(LogLevel.Information, "V94_1: pump {0} reset.", i + 1);

            if (!this.allPumpsReset && this.pumpsReset.All(p => p))
            {
                this.allPumpsReset = true;
                this.story?.SetStage(435, 0, false);
                this.story?.SetStage(436, 0, false);
                this.CompleteObjective(430);
                // Objective 471 is shown only if the Strangler Heart is still alive; if it died
                // first, the kill completes 471 without it ever being shown.
                if (!this.stranglerHeartDefeated)
                {
                    this.ShowObjective(471);
                }

                Logging.Write(LogLevel.Information, "V94_1: all flood control pumps reset.");
            }
        }

        /// <summary>
        /// Acts only on the first death of the resolved Strangler Heart while the raid runs; any
        /// other actor, or a repeat death, is ignored.
        /// </summary>
        private void OnActorDeath(Actor actor, Actor attacker)
        {
            if (!this.IsRunning || this.stranglerHeartDefeated || this.stranglerHeart == 0 ||
                actor == null || Normalize(actor.EntityId) != this.stranglerHeart)
            {
                return;
            }

            this.stranglerHeartDefeated = true;
            this.story?.SetStage(475, 0, false);
            this.PayDifficultyReward(476);
            this.CompleteObjective(471);
            this.ShowObjective(490);
            Logging.Write(LogLevel.Information, "V94_1: Strangler Heart defeated.");
        }

        /// <summary>
        /// Same outcome as OnActorDeath, but without the IsRunning, reference or actor checks.
        /// </summary>
        public void ForceDefeatStranglerHeart()
        {
            if (this.stranglerHeartDefeated)
            {
                return;
            }

            this.stranglerHeartDefeated = true;
            this.story?.SetStage(475, 0, false);
            this.PayDifficultyReward(476);
            this.CompleteObjective(471);
            this.ShowObjective(490);
            Logging.Write(LogLevel.Information, "V94_1: Strangler Heart defeated (forced).");
        }

        /// <summary>
        /// Index into Wings, or -1 before the first entry.
        /// </summary>
        public int CurrentWing => this.currentWing;

        /// <summary>
        /// Takes a 0-based wing index; EnterWing and ExitWing apply the same checks as for button
        /// presses.
        /// </summary>
        public bool ForceEnterWing(int wingIndex) => this.EnterWing(wingIndex);

        public bool ForceExitWing(int wingIndex) => this.ExitWing(wingIndex);

        /// <summary>
        /// Takes a 1-based key number. It goes straight through HandleAccessActivation with the
        /// door id, so it skips the Residential check in HandleActivation. It returns false for a
        /// bad number, an unresolved door, or a door the handler does not claim.
        /// </summary>
        public bool ForceOpenAccessDoor(int key)
        {
            if (key < 1 || key > this.accessDoors.Length || this.accessDoors[key - 1] == 0)
            {
                return false;
            }

            return this.HandleAccessActivation(this.accessDoors[key - 1]);
        }

        /// <summary>
        /// Takes a 1-based key number. It opens the door first if needed, then activates the
        /// spawned key, and returns true when the key is taken here. If the key was spawned and
        /// already taken, its id is no longer claimed and the result is false. A key granted
        /// without spawning returns its flag, which is true.
        /// </summary>
        public bool ForceAcquireAccessKey(int key)
        {
            if (key < 1 || key > this.accessDoors.Length)
            {
                return false;
            }

            var i = key - 1;
            if (this.accessSpawnedKey[i] == 0 && !this.accessKeysAcquired[i])
            {
                this.ForceOpenAccessDoor(key);
            }

            return this.accessSpawnedKey[i] != 0
                ? this.HandleAccessActivation(this.accessSpawnedKey[i])
                : this.accessKeysAcquired[i];
        }

        /// <summary>
        /// Takes each key, then activates Tyrone's terminal. It returns false if the terminal did
        /// not resolve or access was already complete.
        /// </summary>
        public bool ForceCompleteAccess()
        {
            for (var key = 1; key <= this.accessDoors.Length; key++)
            {
                this.ForceAcquireAccessKey(key);
            }

            return this.tyronesTerminal != 0 && this.HandleAccessActivation(this.tyronesTerminal);
        }

        public void ForceRestartReactor() => this.RestartReactor();

        /// <summary>
        /// Takes a 1-based pump number and returns true for any valid number, including a pump
        /// already reset.
        /// </summary>
        public bool ForceResetPump(int pump)
        {
            if (pump < 1 || pump > this.pumpKeypads.Length)
            {
                return false;
            }

            this.MarkPumpReset(pump - 1);
            return true;
        }

        /// <summary>
        /// Moves only forward: an index at or below currentWing is refused, and -1 lets any wing
        /// in. It sets the wing's enter stage, ends the briefing, completes the enter objective,
        /// and shows the repair objective plus the wing-specific one.
        /// </summary>
        private bool EnterWing(int i)
        {
            if (i < 0 || i >= Wings.Length || this.currentWing >= i)
            {
                return false;
            }

            this.currentWing = i;
            var wing = Wings[i];
            this.story?.SetStage(wing.EnterStage, 0, false);
            this.EndBriefing();
            this.CompleteObjective(WingEnterObjective[i]);
            this.ShowObjective(WingRepairObjective[i]);

            switch (i)
            {
                case 0:
                    this.ShowObjective(190);
                    break;
                case WingResidential:
                    this.ShowObjective(230);
                    break;
                case WingEngineering:
                    this.ShowObjective(330);
                    break;
                case WingAgriculture:
                    // Sets the total to 4 and writes the current count, so pumps reset earlier,
                    // e.g. by the master control, are already counted.
                    this.SetQuestVariable("V94_1_RestartValueTotal", this.pumpsReset.Length);
                    this.SetQuestVariable("V94_1_RestartValueCurrent", this.pumpsReset.Count(p => p));
                    this.ShowObjective(430);
                    break;
            }

            Logging.Write(LogLevel.Information, "V94_1: entered {0} wing.", wing.Name);
            return true;
        }

        /// <summary>
        /// Only the current wing can be left, and Residential, Engineering and Agriculture only
        /// once their flags are set; the Atrium has no gate. Leaving a wing does not change
        /// currentWing.
        /// </summary>
        private bool ExitWing(int i)
        {
            if (i < 0 || i >= Wings.Length || this.currentWing != i)
            {
                return false;
            }

            if (i == WingResidential && !this.accessComplete)
            {
                return false;
            }

            if (i == WingEngineering && !this.reactorRestarted)
            {
                return false;
            }

            if (i == WingAgriculture && (!this.allPumpsReset || !this.stranglerHeartDefeated))
            {
                return false;
            }

            var wing = Wings[i];

            this.story?.SetStage(wing.RepairsCompleteStage, 0, false);
            this.CompleteObjective(WingRepairObjective[i]);
            this.ShowObjective(WingDrainObjective[i]);
            this.CompleteObjective(WingDrainObjective[i]);
            if (i == WingAgriculture)
            {
                this.CompleteObjective(490);
            }

            this.PayDifficultyReward(WingMidquestRewards[i]);

            // The extension is read from the survival or normal global according to difficulty,
            // with 0 passed as the default.
            var (normal, survival) = WingTimeExtensions[i];
            this.ExtendTimer(
                this.Difficulty == SurvivalDifficulty ? this.Global(survival, 0) : this.Global(normal, 0),
                wing.Name + " repaired");

            Logging.Write(LogLevel.Information, "V94_1: {0} wing repairs complete.", wing.Name);

            // Leaving Agriculture, the last wing, completes the mission.
            if (i == Wings.Length - 1)
            {
                this.CompleteMission();
            }

            return true;
        }
    }
}
