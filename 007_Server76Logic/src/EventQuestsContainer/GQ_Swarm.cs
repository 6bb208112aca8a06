/*
 * Runs a wave-survival public event centred on where one player stood when it started. It spawns a
 * marker there as the event root, publishes the event and, after a timer, starts wave 1. Each Tick
 * drops dead or missing creatures from livingWave, and an empty set calls AdvanceWave. AdvanceWave
 * completes the cleared wave's objective, shows the next one and spawns 3 plus the wave number of
 * creatures in a ring. After the sixth wave clears the event finishes once, and players who join
 * get the open objectives, the quest invocations and the event root.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Alias = Server76.Logic.Data.Snapshots.Models.Alias;
using LargeDataQuestTargetUpdate = Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate;
using Target = Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.Target;
using RemovedTarget = Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.RemovedTarget;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    // Swarm: six escalating waves of creatures around the triggering player's spawned
    // event marker; the event completes when all waves are cleared.
    public class GQ_Swarm : EventQuestBase
    {
        private const uint SwarmCenterMarkerBase = 0x31811;
        private const uint XMarkerHeadingRef = 0x34;
        private const uint SwarmCreatureKeyword = 0x67D1;
        private const int WaveCount = 6;
        /// <summary>
        /// Objective id per wave: wave n shows WaveObjectives[n-1], so wave 1 shows 10 and wave 6
        /// shows 100.
        /// </summary>
        private static readonly short[] WaveObjectives = { 10, 20, 30, 40, 50, 100 };

        private readonly List<RemovedTarget> removedTargets = new List<RemovedTarget>();
        private readonly List<Target> addedTargets = new List<Target>();
        private readonly List<Alias> aliases = new List<Alias>();

        private Vector3 center;
        private int currentWave;              // 1..WaveCount while running
        /// <summary>
        /// Entity ids of the current wave's creatures still counted as alive; both Tick's pruning
        /// and each creature's OnDeath handler remove ids from it.
        /// </summary>
        private readonly HashSet<uint> livingWave = new HashSet<uint>();
        /// <summary>
        /// Set only by CompleteEvent; it guards AdvanceWave and CompleteEvent so the finish runs a
        /// single time even if the timer and Tick both reach it.
        /// </summary>
        private bool completed;

        /// <summary>
        /// Sets the quest index, form id and world state before base.Init, then starts the event
        /// only when TriggerRefId names an actor that can be found; 0 and uint.MaxValue both count
        /// as no trigger.
        /// </summary>
        public override void Init()
        {
            questIndex = Quests.GQ_Swarm;
            worldState ??= ServiceHost.GetService<WorldStateService>();
            questFormID = questIndex.GetFormID<Quests>();
            base.Init();

            // Event-only quest: begin for the player the trigger was rolled on.
            if (TriggerRefId != 0 && TriggerRefId != uint.MaxValue &&
                worldState.ActorManager.TryGetActor(TriggerRefId, out var triggerPlayer) && triggerPlayer != null)
                TriggerForPlayer(triggerPlayer);
            else
                Logging.Write(LogLevel.INFO, $"GQ_Swarm.Init: no triggering player (TriggerRefId 0x{TriggerRefId:X8}); event not started.");
        }

        /// <summary>
        /// Starts the event at the player's position and also works without Init, resolving world
        /// state itself and running base.Init when getQuest is still null. A null player is
        /// ignored.
        /// </summary>
        public void TriggerForPlayer(Actor player)
        {
            worldState ??= ServiceHost.GetService<WorldStateService>();
            if (player == null) return;

            questIndex = Quests.GQ_Swarm;
            questFormID = questIndex.GetFormID<Quests>();
            if (getQuest == null)
                base.Init();
            // center is fixed here and reused for every wave, so later waves spawn around the
            // starting spot, not around where players are now.
            center = player.Position;

            // Spawn the event marker (handler root) next to the player so the client knows the
            // event location. Quest-item flag keeps it out of persistent sessions.
            var marker = worldState.ObjectManager.CreateAndSpawnObject(
                SwarmCenterMarkerBase, 0, XMarkerHeadingRef,
                1.0f, Vector3.Zero, center,
                WorldStateService.Appalachia, 1, 0, 0,
                false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false, default);
            if (marker != null)
                marker.IsQuestItem = true;
            // Without a marker, the player's own entity becomes the event root.
            qpRoot = marker?.EntityId ?? player.EntityId;
            EntryRadius = 8000f;
            ExitRadius = -1f;

            worldState.EventQuestManager.PublicEvent(questFormID, questIndex, qpRoot, true, startStage, new List<ushort> { startStage }, false, false, new List<NetworkQuestComponent.Widget>(), 18_000u, true);
            // instanceid is read from the manager's entry for this quest once PublicEvent has run,
            // and every later objective message and join uses it.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // The first objective is listed before wave 1 spawns so early joiners see it;
            // DisplayObjective then skips adding it a second time.
            currentObjective.Add(WaveObjectives[0]);
            IsRunning = true;

            // Brief warm-up, then the first wave.
            worldState.TimerService.CreateTimer(6, _ => AdvanceWave());
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            // Nothing runs before the warm-up timer sets wave 1 or after the last wave.
            if (completed || currentWave == 0 || currentWave > WaveCount)
                return;

            // Wave clears when every spawned creature is dead or gone.
            livingWave.RemoveWhere(id => !worldState.ActorManager.TryGetActor(id, out var a) || a == null || a.IsDead);
            // If a wave spawned no creatures the set is already empty, so the next Tick moves
            // straight on to the following wave.
            if (livingWave.Count == 0)
                AdvanceWave();
        }

        /// <summary>
        /// Moves from one wave to the next; the warm-up timer calls it for wave 1 and Tick calls it
        /// after that.
        /// </summary>
        private void AdvanceWave()
        {
            if (completed)
                return;

            // Close out the objective for the wave that just cleared.
            if (currentWave >= 1 && currentWave <= WaveCount)
                CompleteObjective(WaveObjectives[currentWave - 1]);

            currentWave++;
            // After wave 6 clears, currentWave becomes 7 and the event completes instead of
            // spawning.
            if (currentWave > WaveCount)
            {
                CompleteEvent();
                return;
            }

            DisplayObjective(WaveObjectives[currentWave - 1]);

            int size = 3 + currentWave;   // 4..9 per wave
            // Zero or duplicate ids are dropped by TrackWaveMember, so livingWave.Count can be
            // smaller than size.
            foreach (uint id in SpawnWave(SwarmCreatureKeyword, center, size))
                TrackWaveMember(id);

            Logging.Write(LogLevel.INFO, $"GQ_Swarm: wave {currentWave}/{WaveCount} spawned ({livingWave.Count} enemies).");
        }

        private void CompleteEvent()
        {
            if (completed)
                return;
            // Set before FinishEvent so any later AdvanceWave or CompleteEvent call returns at its
            // guard.
            completed = true;
            Logging.Write(LogLevel.INFO, "GQ_Swarm: all waves cleared — event complete.");
            FinishEvent(true);
            IsRunning = false;
        }

        private void TrackWaveMember(uint entityId)
        {
            // Zero ids and ids already tracked are ignored, so no creature gets a second OnDeath
            // handler. The handler removes the id between Ticks, and Tick's pruning still covers
            // actors that vanish without dying.
            if (entityId == 0 || !livingWave.Add(entityId))
                return;
            if (worldState.ActorManager.TryGetActor(entityId, out var a) && a != null)
                a.OnDeath += _ => livingWave.Remove(entityId);
        }

        // --- Objective push ------------------------------------------------------------------

        private void DisplayObjective(short objective)
        {
            // Records the objective as current, then sends the same two-entry batch to every
            // player with a session and an active actor; other players are skipped.
            if (!currentObjective.Contains(objective))
                currentObjective.Add(objective);

            foreach (uint id in players)
            {
                if (!worldState.ActorManager.TryGetPeer(id, out AccountSession session)) continue;
                if (session?.ActiveActor == null) continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid,
                    questIndex, new() { 4, 1 }, new() { objective, objective }, new() { 1, 1 });
            }
        }

        private void CompleteObjective(short objective)
        {
            // Sends a one-entry batch for the objective to each connected player.
            foreach (uint id in players)
            {
                if (!worldState.ActorManager.TryGetPeer(id, out AccountSession session)) continue;
                if (session?.ActiveActor == null) continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid,
                    questIndex, new() { 3 }, new() { objective }, new() { 3 });
            }
            // Moving the objective out of currentObjective means later joiners no longer receive
            // it in ActorJoinQuest.
            currentObjective.Remove(objective);
            completedObjective.Add(objective);
        }

        // --- Spawning ------------------------------------------------------------------------

        private List<uint> SpawnWave(uint keyword, Vector3 origin, int count)
        {
            // Holds the ids of creatures that actually spawned, which may be fewer than count, or
            // none when DangerRoom has no wave for the keyword.
            var spawned = new List<uint>();
            var waves = worldState.DangerRoom?.WavesForKeyword(keyword);
            if (waves == null || waves.Count == 0) return spawned;

            // Prefer a non-boss wave so waves stay a mix of standard enemies.
            List<WAVE.WaveencounterdefinitionStruct> entries =
                (waves.FirstOrDefault(w => w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) != true) ?? waves[0])
                .Waveencounterdefinitions;
            // The chosen wave is the first whose EditorId is null or lacks "Boss", else waves[0];
            // an empty encounter list yields no spawns.
            if (entries == null || entries.Count == 0) return spawned;

            for (int i = 0; i < count; i++)
            {
                // Creatures are spread evenly round a circle with a small random shift. For count
                // 4 the base angles are 0, π/2, π and 3π/2 radians, each moved by Random(0, 60) ×
                // 0.01, up to about 0.6 radians.
                double angle = (i * (2 * Math.PI / Math.Max(1, count))) + (MersenneRandom.Random(0, 60) * 0.01);
                // Distance from center is 500 plus Random(0, 500) units; Z stays at the center's
                // height.
                float radius = 500f + MersenneRandom.Random(0, 500);
                Vector3 pos = new Vector3(origin.X + (float)(Math.Cos(angle) * radius),
                                          origin.Y + (float)(Math.Sin(angle) * radius), origin.Z);
                // Encounter entries are used in turn: with 4 creatures and 3 entries they take
                // entries 0, 1, 2, 0.
                var a = SpawnCreature(entries[i % entries.Count].Spawnreference, pos);
                if (a != null) spawned.Add(a.EntityId);
            }
            return spawned;
        }

        /// <summary>
        /// Builds an NPC from its base data, or else resolves the form id as a levelled list in the
        /// Appalachia cell; returns null when neither yields data.
        /// </summary>
        private Actor SpawnCreature(uint baseFormId, Vector3 pos)
        {
            uint cell = WorldStateService.Appalachia;
            var npcData = worldState.DataService.GetNPCBaseData(baseFormId)
                       ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), cell);
            if (npcData == null)
                return null;
            // Enum lookups put the hex form id into the member name. A failed parse leaves the
            // race or NPC value at the enum default, and the template falls back to the NPC's own
            // value.
            Enum.TryParse<FormIndexLists.RaceList>("RACE_" + TypeHelpers.ToHex(npcData.RaceID), out var raceID);
            Enum.TryParse<FormIndexLists.NPCs>("NPC_" + TypeHelpers.ToHex(npcData.FormID), out var npcDefaultTemplateFormID);
            if (!Enum.TryParse<FormIndexLists.NPCs>("NPC_" + TypeHelpers.ToHex(npcData.DefaultTemplateID), out var npcTemplateFormID))
                npcTemplateFormID = npcDefaultTemplateFormID;
            // An empty full name falls back to ShortName, and a non-positive base health becomes
            // 400.
            var def = new NPCDefinition
            {
                achrID = 0,
                npcID = npcData.FormID,
                npc = npcDefaultTemplateFormID,
                templateNPC = npcTemplateFormID,
                race = raceID,
                Name = string.IsNullOrEmpty(npcData.FullName) ? npcData.ShortName : npcData.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cell,
                dialog = new(),
                health = npcData.BaseHealth > 0 ? npcData.BaseHealth : 400f,
                resourceId = npcData.FormID,
            };
            return worldState.NPCDataHelper.BuildNPC(def);
        }

        // --- Player join / quest sync ---

        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            var actor = session.ActiveActor;

            // Quest data must exist for the form id; without it the joiner gets no objectives or
            // quest invocations but still receives the event root and the target lists.
            if (worldState.DataService.Get<QUST>(questFormID) != null)
            {
                getFlags |= QuestFlags.IsEvent;
                getFlags |= QuestFlags.DisplayInMenu;
                // Replays each open objective with the same batch that DisplayObjective sends.
                foreach (var objective in currentObjective)
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid,
                        questIndex, new() { 4, 1 }, new() { objective, objective }, new() { 1, 1 });

                // The three InvokeQuest calls differ only in the seventh argument, 8, 6 and then
                // 4, and go out in that order.
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage,
                    getFlags, 0, 8, 1, 0, false, true, 0, 0, UInt16.MaxValue, this.aliases, false, 0, false, new() { new TextVarVal() });
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage,
                    getFlags, 0, 6, 1, 0, false, true, 0, 0, UInt16.MaxValue, this.aliases, false, 0, false, new() { new TextVarVal() });
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage,
                    getFlags, 0, 4, 1, 0, false, true, 0, 0, UInt16.MaxValue, this.aliases, false, 0, false, new() { new TextVarVal() });
            }

            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                item.ClosestQPRootActivityRadius = 4500;
                item.IsInClosestQPBounds = true;
            });

            UpdateQuestTargetList(addedTargets, removedTargets, session);
        }
    }
}
