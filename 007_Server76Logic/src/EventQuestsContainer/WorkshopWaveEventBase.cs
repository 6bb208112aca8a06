/*
 * Runs an event quest bound to one workshop in one of two modes. In the wave defence, enemy groups
 * spawn around the workshop, and the next group comes once the current one is dead. In the claim
 * quest, the code tracks who stands inside the workshop until it is claimed. TriggerAtWorkshop
 * must succeed before anything runs: it registers this instance as the world's active event for
 * its quest, resolves the center, location and radius, publishes the event and sets IsRunning.
 * Tick then dispatches to the claim update or to the defence checks and the livingWave
 * bookkeeping, and the first wave comes from a timer. Both modes end through FailEvent or
 * CompleteEvent, which share the completed flag so an event finishes once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer {
    /// <summary>
    /// Workshop wave events: a wave defense with a boss finale, and a claim
    /// race. Both are Event quests bound to a workshop — only the quest record,
    /// the wave definition and the text aliases differ per family.
    /// </summary>
    public abstract class WorkshopWaveEventBase : EventQuestBase {
        // The keyword used to look up the wave definitions.
        protected virtual uint CreatureKeyword => 360929u;

        // The objective shown for each wave.
        protected virtual short[] WaveObjectives => new short[] { 10, 20, 30, 40, 50 };
        /// <summary>
        /// Defaults to the length of the objective array, so the default five objectives give five
        /// waves; an override can make them differ, which is why ObjectiveForWave clamps.
        /// </summary>
        protected virtual int WaveCount => WaveObjectives.Length;

        // Whether the last wave is a single boss.
        protected virtual bool LastWaveIsBoss => true;

        // Claim quests track presence at the workshop instead of spawning waves.
        protected virtual bool IsClaimQuest => false;

        /// <summary>
        /// Clamps the wave to 1..Length and indexes from zero. With the defaults, wave 0 and wave 1
        /// both give 10, wave 3 gives 30, and wave 7 clamps to index 4 and gives 50. WaveObjectives
        /// must hold at least one entry.
        /// </summary>
        private short ObjectiveForWave(int wave) =>
            WaveObjectives[Math.Min(Math.Max(wave, 1) - 1, WaveObjectives.Length - 1)];

        // The workshop this instance is bound to.
        public uint WorkshopId { get; set; }

        // Quest of the concrete family
        protected abstract FormIndexLists.Quests WorkshopQuestIndex { get; }
        /// <summary>
        /// Exposes the concrete family's quest under a public name; it is the same value that Init
        /// and TriggerAtWorkshop copy into questIndex.
        /// </summary>
        public FormIndexLists.Quests EventQuestIndex => WorkshopQuestIndex;

        /// <summary>
        /// Passed together with addedTargets to UpdateQuestTargetList whenever a player joins.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();
        /// <summary>
        /// Entity ids of the current wave's members still alive. It is shrunk both by OnDeath
        /// handlers and by the sweep in Tick, and its first entry feeds an alias in SendQuestText.
        /// </summary>
        private readonly HashSet<uint> livingWave = new();

        // The workshop's location, center marker, id and owner.
        private uint workshopLocation;
        private uint centerMarker;
        /// <summary>
        /// Private copy of WorkshopId set on trigger; every later lookup of the workshop object
        /// uses this field.
        /// </summary>
        private uint workshopId;
        /// <summary>
        /// Claimant captured at trigger time; the defence fails as soon as the snapshot's claimant
        /// differs from it.
        /// </summary>
        private uint defendingOwner;
        private Vector3 center;
        /// <summary>
        /// Zero until the timer starts the first wave, then 1..WaveCount; advancing past WaveCount
        /// completes the event.
        /// </summary>
        private int currentWave;
        /// <summary>
        /// Set once by FailEvent or CompleteEvent and checked at every entry point, so the
        /// finishing work runs a single time.
        /// </summary>
        private bool completed;
        /// <summary>
        /// Grows by deltaTime while the owner is away and resets to zero when the owner is back
        /// inside.
        /// </summary>
        private float absentSeconds;
        /// <summary>
        /// Owner absence threshold in seconds; reaching it fails the defence and releases the
        /// workshop.
        /// </summary>
        private const float AbandonSeconds = 120f;

        /// <summary>
        /// Sets the quest identity before base.Init, then starts at once if a workshop context is
        /// known.
        /// </summary>
        public override void Init() {
            questIndex = WorkshopQuestIndex;
            worldState ??= ServiceHost.GetService<WorldStateService>();
            questFormID = questIndex.GetFormID<FormIndexLists.Quests>();

            base.Init();

            // An explicit WorkshopId takes precedence over TriggerRefId. Both 0 and uint.MaxValue
            // count as no workshop, and in that case the event is only logged, not started.
            uint givenId = WorkshopId != 0 ? WorkshopId : TriggerRefId;
            if (givenId != 0 && givenId != uint.MaxValue) {
                TriggerAtWorkshop(givenId);
                return;
            }

            Logging.Write(LogLevel.Info,
                $"{GetType().Name}.Init: no workshop context; event not started.");
        }

        // Starts the event at a workshop. Does nothing if it is already running,
        // finished, or another instance of the same quest is active.
        public void TriggerAtWorkshop(uint workshop) {
            // Makes repeated triggers harmless, including one arriving after the event has ended.
            if (IsRunning || completed || Retired) return;

            worldState ??= ServiceHost.GetService<WorldStateService>();
            questIndex = WorkshopQuestIndex;
            questFormID = questIndex.GetFormID<FormIndexLists.Quests>();
            // Lets this method be called without Init: quest data is loaded only if it has not
            // been loaded yet.
            if (getQuest == null) base.Init();

            TesObject? workshopObject = worldState.ObjectManager[workshop];
            if (workshopObject == null) {
                Logging.Write(LogLevel.Error,
                    $"{GetType().Name}: workshop 0x{workshop:X8} not found; aborting.");
                return;
            }

            WorkshopNetworkSnapshotComponent? snapshot =
                workshopObject.GetComponent<WorkshopNetworkSnapshotComponent>();
            // The defence needs a Claimed workshop with a nonzero claimant, and the claim quest
            // needs Unclaimed, Neutral or Enemies. These returns come before the registration
            // below, so nothing is left to undo.
            if (getQuest == null || snapshot == null ||
                (!IsClaimQuest ? snapshot.WorkshopState != WorkshopState.Claimed || snapshot.Claimant == 0 :
                snapshot.WorkshopState is not (WorkshopState.Unclaimed or WorkshopState.Neutral or WorkshopState.Enemies)))
                return;

            // One event per quest per world.
            if (!worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this)) {
                // TryAdd fails when the quest already has an entry, and then the method goes on
                // only if that entry is this same instance.
                if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(questIndex, out var existing)
                    || !ReferenceEquals(existing, this))
                    return;
            }

            // Both the public property and the private field are set, and later code reads the
            // field.
            WorkshopId = workshop;
            workshopId = workshop;
            defendingOwner = snapshot.Claimant;
            // Used as the spawn ring origin and as the point the owner's distance is measured
            // from.
            center = workshopObject.Position;
            qpRoot = workshop;

            // Claim quests use the workshop's claim radius, defenses a fixed radius.
            EntryRadius = IsClaimQuest ? worldState.WorkshopNetManager.ClaimRadius(workshop) : 6000f;
            ExitRadius = -1f;

            // The linked wave-center marker, falling back to the workshop itself.
            REFR? refr = worldState.DataService.Get<REFR>(workshop);
            // Picks the first linked reference with that key. When the record or the link is
            // missing, the value is 0.
            centerMarker = refr?.Linkedreferences?
                .FirstOrDefault(link => link.Key == 232459u)
                .Value ?? 0;
            // Falls back to the workshop itself, so centerMarker is never 0 after this line.
            if (centerMarker == 0) centerMarker = workshop;

            // Resolve the location from the workshop, then its center marker, then its cell.
            workshopLocation = worldState.ESM!.ResolveLocationId(workshop, 0);
            // Tries the workshop, then the center marker, then the workshop with its cell id; each
            // later attempt runs only if the previous one gave 0.
            if (workshopLocation == 0)
                workshopLocation = worldState.ESM!.ResolveLocationId(centerMarker, 0);
            if (workshopLocation == 0)
                workshopLocation = worldState.ESM!.ResolveLocationId(workshop,
                    worldState.DataService.QueryByFormID(workshop)?.CellId ?? 0);

            // The event still starts without a location, and only the location-based alias
            // suffers.
            if (workshopLocation == 0)
                Logging.Write(LogLevel.Error,
                    $"{GetType().Name}: no location resolved for workshop 0x{workshop:X8}; name alias unavailable.");

            // Publishes the event at startStage, with the entry radius truncated to an unsigned
            // integer.
            worldState.EventQuestManager.PublicEvent(
                questFormID,
                questIndex,
                qpRoot,
                true,
                startStage,
                new List<ushort> { startStage },
                false,
                false,
                new List<NetworkQuestComponent.Widget>(),
                (uint)EntryRadius,
                true);
            // The instance id is read back from the manager after publishing, and every later
            // quest message carries it.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

            // Records the first wave's objective without sending anything. Joining players get it
            // from ActorJoinQuest, and AdvanceWave's later DisplayObjective for wave 1 returns
            // early because the objective is already present.
            currentObjective.Add(ObjectiveForWave(1));
            IsRunning = true;

            Logging.Write(LogLevel.Info,
                $"{GetType().Name}: event beginning on workshop 0x{workshop:X8}.");

            // The first wave starts from a timer rather than at once; claim quests never spawn
            // waves.
            if (!IsClaimQuest)
                worldState.TimerService.CreateTimer(6, _ => AdvanceWave(), false, false);
        }

        public override void Tick(float deltaTime) {
            // Claim quests skip base.Tick and do their own join and leave handling in
            // UpdateClaimQuest.
            if (completed || ReadyForCleanUp || Retired) return;
            if (IsClaimQuest) {
                UpdateClaimQuest();
                return;
            }

            base.Tick(deltaTime); // rejoins/leaves around the workshop
            // Waits while currentWave is still 0, because the startup timer starts the first wave.
            if (completed || currentWave == 0 || currentWave > WaveCount)
                return;

            // A true result means the event already failed inside CheckDefence, so the wave sweep
            // must not run.
            if (CheckDefence(deltaTime))
                return;

            // The sweep also drops members whose actor can no longer be found, which the death
            // handlers alone would miss.
            livingWave.RemoveWhere(id =>
                !worldState.ActorManager.TryGetActor(id, out Actor? actor) || actor == null || actor.IsDead);
            if (livingWave.Count == 0)
                AdvanceWave();
        }

        /// <summary>
        /// CheckDefence(0) rechecks ownership without adding absence time, so a timer-driven call
        /// cannot push the owner toward abandonment.
        /// </summary>
        private void AdvanceWave() {
            if (completed || ReadyForCleanUp || Retired || CheckDefence(0)) return;

            int total = WaveCount;
            // Reaching this with currentWave at the total means the last wave was cleared. With
            // the defaults that is wave 5: objective 50 is completed and the event succeeds.
            if (currentWave >= total && currentWave >= 1) {
                CompleteObjective(ObjectiveForWave(total));
                CompleteEvent();
                return;
            }

            // Objectives move on only when consecutive waves map to different ones. With the
            // defaults, going from wave 2 to wave 3 completes 20 and shows 30.
            if (currentWave >= 1) {
                short oldObjective = ObjectiveForWave(currentWave);
                short nextObjective = ObjectiveForWave(currentWave + 1);
                if (nextObjective != oldObjective) {
                    CompleteObjective(oldObjective);
                    DisplayObjective(nextObjective);
                }
            }

            currentWave++;
            DisplayObjective(ObjectiveForWave(currentWave));

            // Only the final wave can be a boss wave. It has one enemy; other waves have three
            // plus the wave number, so wave 1 has 4 and wave 4 has 7.
            bool boss = LastWaveIsBoss && currentWave == total;
            int quantity = boss ? 1 : 3 + currentWave;
            // SpawnWave may return fewer ids than requested, because failed spawns are skipped.
            foreach (uint entityId in SpawnWave(CreatureKeyword, center, quantity, boss))
                TrackWaveMember(entityId);

            // Refresh the quest text so the current wave number is shown.
            foreach (uint player in players.ToArray())
                if (worldState.ActorManager.TryGetPeer(player, out AccountSession? session) &&
                    session?.ActiveActor != null)
                    SendQuestText(session);

            // A wave with nobody tracked would be cleared on the next tick, so an empty spawn
            // fails the event instead.
            if (livingWave.Count == 0) {
                Logging.Write(LogLevel.Error,
                    $"{GetType().Name}: wave {currentWave} spawned no enemies; failing instead of granting a free defense.");
                FailEvent(false);
                return;
            }

            Logging.Write(LogLevel.Info,
                $"{GetType().Name}: wave {currentWave}/{total} on workshop 0x{workshopId:X8} ({livingWave.Count} enemies, boss={boss}).");
        }

        // Shared end conditions. True when the defence has ended and the caller
        // must stop: the workshop is no longer held by its owner, or the owner
        // has been away from it for AbandonSeconds, in which case it is released.
        private bool CheckDefence(float deltaTime) {
            TesObject? workshopObject = worldState.ObjectManager[workshopId];
            WorkshopNetworkSnapshotComponent? snapshot = workshopObject?.GetComponent<WorkshopNetworkSnapshotComponent>();
            // Fails when the workshop or its snapshot is gone, when the state is neither Claimed
            // nor Contested, or when the claimant changed.
            if (snapshot == null || (snapshot.WorkshopState is not (WorkshopState.Claimed or WorkshopState.Contested) || snapshot.Claimant != defendingOwner)) {
                FailEvent(false);
                return true;
            }

            // The owner counts as present only if found, alive, in the workshop's location and
            // within EntryRadius on the horizontal plane. The height difference is ignored.
            bool anyoneInside = worldState.ActorManager.TryGetActor(snapshot.Claimant, out Actor? owner)
                && !owner.IsDead && owner.LocationId == workshopObject.LocationId
                && Vector2.Distance(new Vector2(center.X, center.Y), new Vector2(owner.Position.X, owner.Position.Y)) <= EntryRadius;

            // Ticks of 0.5 seconds with the owner away add up to 120 after 240 ticks, and that
            // fails the event. A single tick with the owner present resets the total.
            absentSeconds = anyoneInside ? 0 : absentSeconds + deltaTime;
            if (absentSeconds < AbandonSeconds)
                return false;

            // Passing true releases the workshop as well as failing the event.
            FailEvent(true);
            return true;
        }

        /// <summary>
        /// Sets completed before doing any work, so calls from Tick, AdvanceWave or the claim
        /// update that arrive afterwards return immediately.
        /// </summary>
        private void FailEvent(bool workshopLost) {
            if (completed) return;
            completed = true;

            Logging.Write(LogLevel.Info,
                $"{GetType().Name}: workshop 0x{workshopId:X8} {(workshopLost ? "abandoned and lost" : "no longer held")} — event failed.");

            // The workshop is released only on abandonment; a lost claim leaves ownership as it
            // is.
            if (workshopLost)
                worldState.WorkshopNetManager.ReleaseWorkshop(workshopId);
            FinishEvent(false);
            IsRunning = false;
        }

        /// <summary>
        /// Sends the completion stage before FinishEvent so players still listed in players receive
        /// it.
        /// </summary>
        private void CompleteEvent() {
            if (completed) return;
            completed = true;

            Logging.Write(LogLevel.Info,
                $"{GetType().Name}: workshop 0x{workshopId:X8} {(IsClaimQuest ? "claimed" : "defended")} — event complete.");

            SendCompleted();
            FinishEvent(true);
            IsRunning = false;
        }

        // Sends the quest's completing stage with the completion fanfare to
        // every player in the event.
        private void SendCompleted() {
            // Adds Completed and RunOnce to the current flags and clears the two first-sighting
            // and HUD flags.
            QuestFlags flags = (getFlags
                                | QuestFlags.Completed
                                | QuestFlags.RunOnce)
                & ~(QuestFlags.ShowFirstSighting | QuestFlags.ShutdownHudMsg);
            // Uses the first stage with a log entry flagged CompleteQuest, and falls back to
            // startStage if the quest has none.
            ushort completedStage = getQuest?.Stages?
                .FirstOrDefault(s => s.LogEntries?.Any(e =>
                    e.StageFlags.HasFlag(QuestLogEntryFlags.CompleteQuest)) == true)?.StageIndex
                ?? startStage;

            foreach (uint player in players.ToArray())
                if (worldState.ActorManager.TryGetPeer(player, out AccountSession? session) &&
                    session?.ActiveActor != null)
                    worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex,
                        completedStage, flags, 0,
                        2, 1, 0,
                        false, true, 32766, 0, 65535);
        }

        // ------------------------------------------------ live wave membership

        // Counts a spawned wave member until its death.
        private void TrackWaveMember(uint entityId) {
            // Ignores id 0 and duplicates. The id is added before the actor lookup, so an actor
            // not found now stays tracked until the Tick sweep removes it.
            if (entityId == 0 || !livingWave.Add(entityId)) return;
            if (!worldState.ActorManager.TryGetActor(entityId, out Actor? actor) || actor == null) return;

            // Removes the member as soon as its death fires, without waiting for the next sweep.
            actor.OnDeath += _ => livingWave.Remove(entityId);
        }

        private void UpdateClaimQuest() {
            TesObject? workshopObject = worldState.ObjectManager[workshopId];
            WorkshopNetworkSnapshotComponent? snapshot = workshopObject?.GetComponent<WorkshopNetworkSnapshotComponent>();
            // A vanished workshop fails the claim quest.
            if (snapshot == null) {
                FailEvent(false);
                return;
            }
            // Once claimed, players other than the claimant are removed, both objectives are
            // completed and the event succeeds. Player ids are compared directly with the
            // claimant.
            if (snapshot.WorkshopState == WorkshopState.Claimed) {
                foreach (uint player in players.ToArray()) {
                    if (player != snapshot.Claimant &&
                        worldState.ActorManager.TryGetPeer(player, out AccountSession? session)) {
                        ActorExitQuest(session);
                    }
                }
                CompleteObjective(100);
                CompleteObjective(200);
                CompleteEvent();
                return;
            }

            // Membership is rebuilt on each tick from the peers the workshop manager reports as
            // inside.
            List<AccountSession> inside = worldState.ActorManager.GetPeers()
                .Where(p => worldState.WorkshopNetManager.IsInsideWorkshop(workshopId, p.ActiveActor))
                .ToList();
            foreach (AccountSession session in inside) {
                if (!players.Contains(session.ActiveActor.EntityId))
                    ActorJoinQuest(session);
            }

            foreach (uint player in players.ToArray()) {
                if (!inside.Any(p => p.ActiveActor.EntityId == player) &&
                    worldState.ActorManager.TryGetPeer(player, out AccountSession? session)) {
                    ActorExitQuest(session);
                }
            }

            // With nobody inside, the claim attempt fails.
            if (inside.Count == 0) {
                FailEvent(false);
                return;
            }

            // Objective 100 shows while hostiles are near any player inside, and 200 otherwise.
            // The other one is completed so only one is active at a time.
            bool hostilesInside = inside.Any(p =>
                worldState.WorkshopNetManager.HostilesNearWorkshop(workshopId, p.ActiveActor));
            short activeObjective = hostilesInside ? (short)100 : (short)200;
            short oldObjective = hostilesInside ? (short)200 : (short)100;
            if (currentObjective.Contains(oldObjective))
                CompleteObjective(oldObjective);
            // Clearing the completed mark lets an objective that was finished earlier be shown
            // again when the situation flips back.
            completedObjective.Remove(activeObjective);
            DisplayObjective(activeObjective);
        }

        private void DisplayObjective(short objective) {
            // Skips objectives already shown, which prevents duplicate messages when it is called
            // on every tick.
            if (currentObjective.Contains(objective)) return;
            currentObjective.Add(objective);
            foreach (uint player in players) {
                if (worldState.ActorManager.TryGetPeer(player, out AccountSession? session) &&
                    session?.ActiveActor != null) {
                    SendQuestText(session);
                    // Sends two paired events for the objective, each with value 1, after
                    // refreshing the quest text.
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        session.ActiveActor, instanceid, questIndex,
                        new List<short> { 4, 1 }, new List<short> { objective, objective },
                        new List<short> { 1, 1 }, 0);
                }
            }
        }

        /// <summary>
        /// Notifies players even if the objective was never displayed, then moves it from current
        /// to completed without adding a duplicate.
        /// </summary>
        private void CompleteObjective(short objective) {
            foreach (uint player in players) {
                if (worldState.ActorManager.TryGetPeer(player, out AccountSession? session) &&
                    session?.ActiveActor != null) {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        session.ActiveActor, instanceid, questIndex,
                        new List<short> { 3 }, new List<short> { objective },
                        new List<short> { 3 }, 0);
                }
            }

            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective))
                completedObjective.Add(objective);
        }

        // Wave contents come from the wave definitions found for the keyword;
        // boss waves prefer a definition whose editor id names a boss.
        private List<uint> SpawnWave(uint keyword, Vector3 origin, int count, bool bossPreferred) {
            List<uint> spawned = new();
            // An absent wave service or no definitions for the keyword yields an empty list, and
            // AdvanceWave treats that as a failed wave.
            IReadOnlyList<WAVE>? waves = worldState.DangerRoom?.WavesForKeyword(keyword);
            if (waves == null || waves.Count == 0) return spawned;

            WAVE? wave;
            // Normal waves prefer the first definition whose editor id lacks "Boss", and boss
            // waves prefer the first that has it. Either way the first definition is the fallback.
            if (!bossPreferred)
                wave = waves.FirstOrDefault(w => !(w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) == true))
                    ?? waves[0];
            else
                wave = waves.FirstOrDefault(w => w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) == true)
                    ?? waves[0];

            List<WAVE.WaveencounterdefinitionStruct>? bundles = wave.Waveencounterdefinitions;
            if (bundles == null || bundles.Count == 0) return spawned;

            // Spreads spawns evenly on a circle with a small random angle offset and a radius
            // between 600 and 1200 units. With a count of 4, the base angles are 0, π/2, π and
            // 3π/2. The height is copied from the origin.
            for (int i = 0; i < count; i++) {
                double angle = i * (Math.PI * 2 / Math.Max(1, count)) + MersenneRandom.Random(0, 60) * 0.01;
                float ring = 600f + MersenneRandom.Random(0, 600);
                Vector3 at = new(
                    origin.X + (float)(Math.Cos(angle) * ring),
                    origin.Y + (float)(Math.Sin(angle) * ring),
                    origin.Z);

                // Cycles through the encounter entries, so 2 entries and 5 spawns use entries 0,
                // 1, 0, 1, 0.
                Actor? actor = SpawnCreature(bundles[i % bundles.Count].Spawnreference, at);
                if (actor != null) spawned.Add(actor.EntityId);
            }
            return spawned;
        }

        // Builds an NPC from its base data, resolving levelled lists when needed.
        private Actor? SpawnCreature(uint baseFormId, Vector3 pos) {
            uint appalachia = WorldStateService.Appalachia;
            // Looks up direct base data first and resolves a levelled list only when that lookup
            // gives nothing.
            NPCBaseDataModel? def = worldState.DataService.GetNPCBaseData(baseFormId)
                ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), appalachia);
            if (def == null) return null;

            // A failed parse leaves the enum at its default value. The template falls back to the
            // NPC itself.
            Enum.TryParse("RACE_" + def.RaceID.ToHex(), out FormIndexLists.RaceList race);
            Enum.TryParse("NPC_" + def.FormID.ToHex(), out FormIndexLists.NPCs npc);
            if (!Enum.TryParse("NPC_" + def.DefaultTemplateID.ToHex(), out FormIndexLists.NPCs template))
                template = npc;

            NPCDefinition definition = new() {
                achrID = 0,
                npcID = def.FormID,
                npc = npc,
                templateNPC = template,
                race = race,
                Name = string.IsNullOrEmpty(def.FullName) ? def.ShortName : def.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = appalachia,
                realCellID = appalachia,
                dialog = new List<ActorDialog>(),
                health = def.BaseHealth > 0 ? def.BaseHealth : 500,
                resourceId = def.FormID
            };
            return worldState.NPCDataHelper.BuildNPC(definition, false, false);
        }

        public override void ActorJoinQuest(AccountSession? session) {
            // Claim quests admit only players the workshop manager reports as inside.
            if (session?.ActiveActor == null || completed || ReadyForCleanUp || Retired ||
                (IsClaimQuest && !worldState.WorkshopNetManager.IsInsideWorkshop(workshopId, session.ActiveActor))) return;

            base.ActorJoinQuest(session);
            Actor? actor = session.ActiveActor;

            // Quest text and objectives are sent only when the quest record exists, but the root
            // binding below happens either way.
            if (worldState.DataService.Get<QUST>(questFormID) != null) {
                getFlags |= QuestFlags.RunOnce;
                getFlags |= QuestFlags.ShowFirstSighting;

                // The quest-entered notification, then the regular quest text.
                SendQuestText(session, eventType: 8, fanfare: true);
                SendQuestText(session);

                // Show every current objective to the joining player.
                foreach (short objective in currentObjective)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        actor, instanceid, questIndex,
                        new List<short> { 4, 1 }, new List<short> { objective, objective },
                        new List<short> { 1, 1 }, 0);
                }
            }

            // Bind the player to this event's quest root.
            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item => {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                item.ClosestQPRootActivityRadius = (uint)EntryRadius;

                item.IsInClosestQPBounds = true;
            });

            UpdateQuestTargetList(addedTargets, removedTargets, session);
        }

        // Sends the quest text with the workshop aliases, the quest's display
        // globals and the wave counter variables.
        private void SendQuestText(AccountSession session, uint eventType = 6, bool fanfare = false) {
            TesObject? workshopObject = worldState.ObjectManager[workshopId];
            WorkshopNetworkSnapshotComponent? snapshot =
                workshopObject?.GetComponent<WorkshopNetworkSnapshotComponent>();
            // Aliases include the current claimant and one living wave member, or 0 for each when
            // none exists.
            List<Alias> aliases = WorkshopQuestBindings.BuildAliases(
                getQuest, workshopId, workshopLocation, centerMarker, session.ActiveActor.EntityId,
                snapshot?.Claimant ?? 0, livingWave.FirstOrDefault());

            // The quest's text display globals with their current values.
            List<GlobalValue> frameData = getQuest.QTGL_TextDisplayGlobals
                .Select(form => new GlobalValue {
                    FormID = form,
                    Value = worldState.DataService.Get<GLOB>(form)?.Fltv ?? 0f
                })
                .ToList();

            // Always sends startStage; the wave counter text comes from WaveCount and currentWave,
            // so calling this after each wave starts updates the displayed count.
            worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex,
                startStage, getFlags, 0, eventType, 0, 0,
                false, fanfare, 32766, 0, 65535, aliases,
                false, 0, false,
                WorkshopQuestBindings.BuildTextVariables(getQuest, WaveCount, currentWave),
                null, null, frameData);
        }
    }
}
