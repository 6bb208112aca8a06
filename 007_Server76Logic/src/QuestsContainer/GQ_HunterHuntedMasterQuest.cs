using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Linq;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Hunter/Hunted game coordinator. Operatives opt in by tuning in to the station's master scene.
    /// Once enough are listening, a countdown runs and then the round starts. Each operative hunts
    /// the next one in a ring, and the round clock steps through the master script's TimerStages.
    /// The last operative left is the victor.
    /// </summary>
    public class GQ_HunterHuntedMasterQuest : QuestBase
    {
        private const string MasterScript = "HunterHuntedMasterQuestScript";
        private const int MinimumLevel = 5;
        private const int RequiredPlayers = 4;

        private const uint TextVarCurrent = 0;   //operatives ready
        private const uint TextVarMax = 1;       //required to start

        private const ushort PreparationGetReady = 100;
        private const ushort PreparationStartGame = 200;
        internal const ushort TimeExpiredStage = 700;

        /// <summary>
        /// The round scripts' gameState conditions compare against these as integers (Idle 0,
        /// Waiting 1, Ready 2, Running 3), so reordering or inserting members changes what they
        /// match.
        /// </summary>
        private enum GameState
        {
            Idle,
            Waiting,    //some operatives tuned in; fewer than RequiredPlayers
            Ready,      //enough tuned in; StartTimer counting down
            Running,    //rounds in progress
        }

        private GameState state = GameState.Idle;
        private SCEN masterScene;

        //Resolved once out of the master script's properties.
        private uint belowMinLevelMessage;
        private uint readyMessage;
        //What a pairing is signalled by.
        private uint playerQuestKeyword;

        //StartTimer: 120s unless HunterHuntedStartTimeGlobal overrides it.
        private float countdownSeconds = 120f;
        //TimerStages from the VMAD: each row is "set StageToSet, then wait nextTimer".
        private readonly System.Collections.Generic.List<(int delay, ushort stage)> timerStages = new();

        //Tuned in, not yet in a round. A disconnected operative is removed.
        private readonly System.Collections.Generic.List<uint> waiting = new();

        //Who is hunting who. Whoever is left at the end is the Victor.
        private readonly System.Collections.Generic.Dictionary<uint, uint> targetOf = new();
        /// <summary>
        /// Entries are reset to 0 only for operatives entering a new round and are never cleared,
        /// so counts stay readable after a round.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, int> kills = new();

        internal static GQ_HunterHuntedMasterQuest Instance { get; private set; }

        private uint countdownTimer;
        private uint clockTimer;
        private int clockIndex;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.GQ_HunterHuntedMaster;
            base.Init(eventData);

            // One coordinator per world: one left from a world that has since stopped is replaced.
            if (Instance != null && WorldState.QuestManager.ActivePrivateQuests.Values.Contains(Instance))
            {
                Logging.Write(LogLevel.Debug, "GQ_HunterHuntedMasterQuest: coordinator already running; ignoring duplicate start");
                return;
            }
            Instance = this;

            masterScene = WorldState.DataService.Get<SCEN>(Property("HHMasterQuestRadioMasterScene"));
            belowMinLevelMessage = Property("HunterHunted_BelowMinLevelMessage");
            readyMessage = Property("HunterHunted_HunterReadyMessage");
            playerQuestKeyword = Property("HunterHuntedQuestKeyword");

            // The countdown held once enough operatives have tuned in.
            GLOB countdownGlobal = WorldState.DataService.Get<GLOB>(Property("HunterHuntedStartTimeGlobal"));
            // A missing global or a non-positive value keeps the 120s default.
            if (countdownGlobal != null && countdownGlobal.Fltv > 0f) countdownSeconds = countdownGlobal.Fltv;

            var rows = Script()?.Properties?.FirstOrDefault(p => p.Propertyname == "TimerStages")
                ?.Data.ScriptArray ?? new();
            foreach (var row in rows)
            {
                int delay = RowInt(row, "nextTimer");
                int stage = RowInt(row, "StageToSet");
                // Rows with no StageToSet, or with StageToSet of zero or less, are skipped. The
                // cast to ushort keeps only the low 16 bits.
                if (stage > 0) timerStages.Add((delay, (ushort)stage));
            }

            // Station up on the RadioTransmitter alias.
            uint transmitter = getQuest?.RefAliases?.FirstOrDefault(a => a.Name == "RadioTransmitter")?.Id ?? 4;
            if (!WorldState.QuestRadio.RegisterOpenStation(QuestFormID, transmitter, masterScene, MasterLineFilter))
                Logging.Write(LogLevel.Warning, "GQ_HunterHuntedMasterQuest: Hunter/Hunted Station did not register");

            WorldState.QuestRadio.StationTuned += OnStationTuned;
            WorldState.EventService.SubscribePlayerDeath(OnPlayerDeath);

            Logging.Write(LogLevel.Message, "GQ_HunterHuntedMasterQuest: station up, {0}s countdown, {1} clock stages",
                countdownSeconds, timerStages.Count);
        }

        // ---- opting in
        private void OnStationTuned(World.Classes.Actor actor, uint questFormId, uint transmitter)
        {
            // Tune-ins to other quests' stations and actors without a session are ignored.
            if (questFormId != QuestFormID || actor?.Session == null) return;

            if (state == GameState.Running)
            {
                Logging.Write(LogLevel.Debug, "Hunter/Hunted: 0x{0:X8} tuned in mid-round", actor.EntityId);
                return;
            }
            // A repeated tune-in does nothing, so no one is counted twice.
            if (waiting.Contains(actor.EntityId)) return;     //already listening

            // A character under the minimum level cannot join.
            if (World.Classes.Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1) < MinimumLevel)
            {
                WorldState.ShowHUDMessage(actor.Session, belowMinLevelMessage);
                return;
            }

            waiting.Add(actor.EntityId);

            var wait = WorldState.StoryTellers.StartQuest(actor.Session, QuestIndex, 10);
            if (wait != null) wait.Transient = true;

            Logging.Write(LogLevel.Message, "Hunter/Hunted: 0x{0:X8} opted in ({1}/{2})",
                actor.EntityId, waiting.Count, RequiredPlayers);

            if (state == GameState.Idle) state = GameState.Waiting;

            if (state == GameState.Waiting && waiting.Count >= RequiredPlayers)
                BeginCountdown();
            else if (state == GameState.Ready)
                Preparation(actor.EntityId)?.DisplayObjective(20);

            RefreshPreparation();
        }

        private void BeginCountdown()
        {
            state = GameState.Ready;
            //Everyone already listening moves on to objective 20.
            foreach (uint id in waiting)
            {
                var wait = Preparation(id);
                // The HasStage check keeps operatives who have already reached GetReady from being
                // staged and having their objectives redone.
                if (wait != null && !wait.HasStage(PreparationGetReady))
                {
                    wait.SetStage(PreparationGetReady, true);
                    wait.CompleteObjective(10);
                    wait.DisplayObjective(20);
                }
            }
            //Everyone else hears that a hunter is ready.
            foreach (AccountSession peer in WorldState.ActorManager.GetPeers())
            {
                var actor = peer?.ActiveActor;
                // Players still in character creation, and those already listening, get no ready
                // message.
                if (actor == null || actor.IsInCharGen || waiting.Contains(actor.EntityId)) continue;
                WorldState.ShowHUDMessage(peer, readyMessage);
            }

            WorldState.QuestRadio.PlayOpenScene(QuestFormID, masterScene);

            countdownTimer = WorldState.TimerService.CreateTimer(countdownSeconds, _ =>
            {
                // The handle is cleared before StartRound so that Tick never deletes a timer that
                // has already fired.
                countdownTimer = 0;
                StartRound();
            });
            Logging.Write(LogLevel.Message, "Hunter/Hunted: {0} operatives ready, round in {1}s", waiting.Count, countdownSeconds);
        }

        private void RefreshPreparation()
        {
            foreach (uint id in waiting)
            {
                var wait = Preparation(id);
                if (wait == null) continue;
                wait.SetTextVariable(TextVarCurrent, waiting.Count);
                wait.SetTextVariable(TextVarMax, RequiredPlayers);
                wait.RefreshHud();
            }
        }

        private StoryTeller.StoryTeller Preparation(uint player)
        {
            var teller = WorldState.StoryTellers.Get(player, QuestIndex);
            return teller?.Active == true ? teller : null;
        }

        //Master scene lines conditioned on gameState are checked against the current state.
        private bool MasterLineFilter(INFO info) => info.Conditions.All(condition =>
            condition.Function != 629 || !string.Equals(condition.ParamtwoString, "gameState", System.StringComparison.OrdinalIgnoreCase)
                || Compare((int)state, condition));

        // ---- the round
        //Everyone still listening, connected and alive, in random order.
        private void StartRound()
        {
            // Operatives who are dead, disconnected or have no live actor are dropped. The random
            // sort key makes the ring order random.
            var operatives = waiting.Select(id =>
            {
                AccountSession peer;
                return WorldState.ActorManager.TryGetPeer(id, out peer) ? peer?.ActiveActor : null;
            }).Where(actor => actor?.Session != null && !actor.IsDead)
              .OrderBy(_ => MersenneRandom.Random(0, int.MaxValue)).ToList();

            // The countdown does not restart here. BeginCountdown runs again only when a new
            // operative tunes in while Waiting with enough ids listed.
            if (operatives.Count < RequiredPlayers)
            {
                state = GameState.Waiting;        //too few left at the start sends us back
                Logging.Write(LogLevel.Message, "Hunter/Hunted: only {0} operatives left at the start; still waiting", operatives.Count);
                RefreshPreparation();
                return;
            }

            state = GameState.Running;

            //The starting stage on each preparation quest.
            foreach (World.Classes.Actor operative in operatives)
            {
                Preparation(operative.EntityId)?.SetStage(PreparationStartGame, true);
                kills[operative.EntityId] = 0;
            }
            // Anyone filtered out above is dropped too and must tune in again.
            waiting.Clear();

            //Everyone is in PvP with everyone.
            for (int i = 0; i < operatives.Count; i++)
                for (int j = i + 1; j < operatives.Count; j++)
                    WorldState.Pvp.EngagePvp(operatives[i], operatives[j]);

            //Each hunts the next in the ring.
            for (int i = 0; i < operatives.Count; i++) targetOf[operatives[i].EntityId] = operatives[(i + 1) % operatives.Count].EntityId;
            foreach (World.Classes.Actor operative in operatives)
                WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData
                {
                    actor = operative,
                    keywordID = playerQuestKeyword,
                    objectRefID1 = targetOf[operative.EntityId],
                }, 0u);

            clockIndex = 0;
            AdvanceClock();

            WorldState.QuestRadio.PlayOpenScene(QuestFormID, masterScene);
            Logging.Write(LogLevel.Message, "Hunter/Hunted: round started with {0} operatives", operatives.Count);
        }

        //Sets the next clock stage on every round quest; when the stages run out the round expires.
        private void AdvanceClock()
        {
            // This stops a clock timer that was already queued from acting after the round has
            // ended.
            if (state != GameState.Running) return;
            // With no usable TimerStages, the round expires on the very first call, right at the
            // start.
            if (clockIndex >= timerStages.Count)
            {
                // These loops iterate over a copy so the round quest callbacks can change targetOf
                // during the loop.
                foreach (uint id in targetOf.Keys.ToList()) RoundQuest(id)?.ExpireRound();
                EndRound("time expired");
                return;
            }

            var stage = timerStages[clockIndex++];
            foreach (uint id in targetOf.Keys.ToList()) RoundQuest(id)?.SetClockStage(stage.stage);

            // A missing or non-positive nextTimer reads as 0, so each stage waits at least 1
            // second instead of firing the next one at once.
            clockTimer = WorldState.TimerService.CreateTimer(System.Math.Max(1, stage.delay), _ =>
            {
                clockTimer = 0;
                AdvanceClock();
            });
        }

        // ---- kills
        private void OnPlayerDeath(World.Classes.Actor victim, World.Classes.Actor killer)
        {
            if (state != GameState.Running || victim == null || !targetOf.ContainsKey(victim.EntityId)) return;
            Eliminate(victim.EntityId, killer?.EntityId ?? 0);
        }

        /// <summary>
        /// The victim's hunter inherits the victim's target, so the ring closes around whoever is
        /// left, and the player count itself ends the game.
        /// </summary>
        private void Eliminate(uint victim, uint killer)
        {
            // A second elimination of the same operative, such as a death and a disconnect in one
            // tick, finds no entry and does nothing.
            if (!targetOf.Remove(victim, out uint victimsTarget)) return;
            // The victim's own entry is already removed. If nobody hunts the victim, the default
            // pair gives a key of 0, which is treated below as "no hunter".
            uint victimsHunter = targetOf.FirstOrDefault(pair => pair.Value == victim).Key;

            // Killer 0 means a disconnect or an unknown cause. Self-kills and kills by operatives
            // outside the round earn no credit.
            if (killer != 0 && killer != victim && targetOf.ContainsKey(killer))
            {
                kills[killer] = kills.GetValueOrDefault(killer) + 1;
                var round = RoundQuest(killer);
                // The victim's hunter got their target; anyone else got another operative.
                if (killer == victimsHunter) round?.TargetEliminatedByMe();
                else round?.OperativeEliminatedByMe(victimsTarget == killer);
            }

            if (victimsHunter != 0 && targetOf.ContainsKey(victimsHunter))
            {
                // If the victim was hunting its own hunter, only these two were left, so the
                // hunter keeps no target and the count check below names it victor. For example,
                // in ring A→B→C→A, if B dies, A inherits C.
                uint inherited = victimsTarget != victimsHunter ? victimsTarget : victim;    //nobody left to inherit but itself = victor
                if (inherited != victim)
                {
                    targetOf[victimsHunter] = inherited;
                    RoundQuest(victimsHunter)?.NewTarget(inherited, victimsHunter == killer);
                }
            }
            RoundQuest(victim)?.Eliminated();

            Logging.Write(LogLevel.Message, "Hunter/Hunted: 0x{0:X8} eliminated by 0x{1:X8}; {2} left",
                victim, killer, targetOf.Count);

            //Everyone still in the running learns the new count.
            foreach (uint id in targetOf.Keys.ToList()) RoundQuest(id)?.OperativesRemainingChanged();

            // EndRound clears targetOf, so the victor's entry is gone once this returns.
            if (targetOf.Count == 1) { RoundQuest(targetOf.Keys.First())?.Victory(); EndRound("victor"); }
            else if (targetOf.Count == 0) EndRound("no operatives left");
        }

        private void EndRound(string why)
        {
            // countdownTimer is already 0 by this point; only the clock can still be pending.
            if (clockTimer != 0) WorldState.TimerService.Delete(clockTimer);
            clockTimer = 0;
            targetOf.Clear();
            // waiting is emptied at round start and tune-ins are refused while Running, so after a
            // round this lands on Idle.
            state = waiting.Count > 0 ? GameState.Waiting : GameState.Idle;
            WorldState.QuestRadio.PlayOpenScene(QuestFormID, masterScene);
            Logging.Write(LogLevel.Message, "Hunter/Hunted: round over ({0})", why);
        }

        // ---- state the round scripts read back
        internal int KillCount(uint player) => kills.GetValueOrDefault(player);
        internal int OperativesRemaining => targetOf.Count;
        /// <summary>
        /// Returns 0 for a player who is not in the round.
        /// </summary>
        internal uint TargetOf(uint player) => targetOf.GetValueOrDefault(player);
        internal bool IsHunted(uint player) => targetOf.ContainsValue(player);
        internal bool InRound(uint player) => state == GameState.Running && targetOf.ContainsKey(player);

        private GQ_HunterHuntedQuest RoundQuest(uint player)
            => WorldState.StoryTellers.Get(player, FormIDRemapper.FormIndexLists.Quests.GQ_HunterHunted)?.Script as GQ_HunterHuntedQuest;

        // ---- operatives who drop
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            // Only the coordinator held in Instance prunes leavers; a duplicate started in the
            // same world stays inert.
            if (Instance != this) return;

            if (waiting.RemoveAll(id =>
            {
                AccountSession peer;
                // A missing peer, a null peer and a disconnected peer all count as gone.
                return !WorldState.ActorManager.TryGetPeer(id, out peer) || peer?.IsDisconnected != false;
            }) > 0)
            {
                // Dropping below RequiredPlayers during the countdown cancels it, and the scene
                // replays for the new state.
                if (state == GameState.Ready && waiting.Count < RequiredPlayers)
                {
                    //Too few left: back to waiting.
                    if (countdownTimer != 0) WorldState.TimerService.Delete(countdownTimer);
                    countdownTimer = 0;
                    state = waiting.Count > 0 ? GameState.Waiting : GameState.Idle;
                    WorldState.QuestRadio.PlayOpenScene(QuestFormID, masterScene);
                }
                else if (state == GameState.Waiting && waiting.Count == 0) state = GameState.Idle;
                RefreshPreparation();
            }

            // A disconnected operative is eliminated.
            if (state == GameState.Running)
            {
                // This iterates over a copy because Eliminate removes entries and may end the
                // round, which clears the dictionary. Later ids then find no entry and return
                // early.
                foreach (uint id in targetOf.Keys.ToList())
                {
                    AccountSession peer;
                    if (!WorldState.ActorManager.TryGetPeer(id, out peer) || peer?.IsDisconnected != false)
                        Eliminate(id, 0);
                }
            }
        }

        // ---- master script reads
        private ScriptStruct Script()
            => getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(s => s.Scriptname == MasterScript);

        private uint Property(string name)
            => Script()?.Properties?.FirstOrDefault(p => p.Propertyname == name)?.Data?.ObjectData?.FormID ?? 0;

        private static int RowInt(ScriptpropertiesStruct row, string name)
        {
            VmadPropertyStruct field = row?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, System.StringComparison.OrdinalIgnoreCase));
            if (field == null) return 0;
            // Float fields are truncated toward zero. A missing field reads as 0.
            return field.Propertytype == VMADType.Float ? (int)field.Data.FloatData : field.Data.Int32Data;
        }

        /// <summary>
        /// The operator sits in the top three bits of Type. For example, 0x60 &gt;&gt; 5 = 3 means
        /// "&gt;=". Codes 6 and 7 never match.
        /// </summary>
        private static bool Compare(float value, ConditionsStruct condition)
            => (condition.Type >> 5) switch
            {
                0 => value == condition.Comparisonvalue,
                1 => value != condition.Comparisonvalue,
                2 => value >  condition.Comparisonvalue,
                3 => value >= condition.Comparisonvalue,
                4 => value <  condition.Comparisonvalue,
                5 => value <= condition.Comparisonvalue,
                _ => false,
            };

        // ---- the dispatcher's surface, which this quest does not need
        public override void ActorJoinQuest(AccountSession session) { }
        public override void QuestObjectives(QuestObjects objects, World.Classes.Actor actor) { }
        public override void QuestStages(QuestObjects objects, World.Classes.Actor actor) { }
        public override FormIDRemapper.FormIndexLists.Quests GetQuestIndex() => QuestIndex;
        public override uint GetQuestFormID() => QuestFormID;
    }
}
