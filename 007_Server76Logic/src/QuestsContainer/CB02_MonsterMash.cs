/*
 * Runs a timed candy-hunt public event. Init finds the root map marker, registers the event
 * instance, spawns a fixed pool of ghouls, sets a quest target on one reference, starts the
 * companion Mask Team quest if it isn't already running, and arms a timer that calls
 * CompleteEvent. Each ghoul death gives candy through CB02_Candy to a killer who is an event
 * player, moves the Mask role to the new candy leader, and schedules a respawn. The equip hooks
 * let players take or give up the Mask role directly. The shared completed flag stops respawns and
 * join messages once the timer ranks players and pays out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Challenge 2 "Monster Mash": a 5-minute candy hunt at Watoga High School.
    /// Killing a ghoul awards candy to the killer, and the current candy leader
    /// wears the Mask. At the end players are ranked by the candy they grabbed.
    /// </summary>
    public class CB02_MonsterMash : EventQuestBase
    {
        private const uint MonsterMashFormId = 0x02443Au;
        private const uint MaskTeamFormId = 0x51AA0Bu;
        private const uint SchoolMapMarker = 0x07260Cu;
        private const uint FeralGhoulBase = 0x075337u;
        private const uint VendingMachineRef = 0x51AA02u;
        private const uint MaskArmo = 0x1EB731u;
        /// <summary>
        /// HUD message ids passed to ShowHUDMessage when the Mask role is taken or lost.
        /// </summary>
        private const uint MaskTookMsg = 101u;
        private const uint MaskDroppedMsg = 106u;
        private const SoundDescriptors CandyReplenishSnd = SoundDescriptors.TESTTONE;

        // Start/end PA scenes
        private const uint PaStartScene = 0x521A19u;
        private const uint PaEndScene = 0x3A1084u;

        /// <summary>
        /// Target population of live ghouls: Init spawns this many, and respawn timers only add one
        /// while fewer are alive.
        /// </summary>
        private const int GhoulCount = 3;
        /// <summary>
        /// Extra candy passed to CB02_Candy when the killer already held the Mask at the moment of
        /// the kill.
        /// </summary>
        private const int MaskCandyBonus = 2;

        private const int RespawnSeconds = 15;
        /// <summary>
        /// Used both as the entry radius and as the radius given to PublicEvent; ghouls spawn 700
        /// to about 1600 units from the centre, well inside it.
        /// </summary>
        private const float SpawnRadius = 6000f;
        private const short TimedObjective = 110;
        private const short VendingObjective = 101;
        /// <summary>
        /// Five minutes; ActorJoinQuest also sends it as 300000 ms for the objective timer.
        /// </summary>
        private const uint EventDurationSeconds = 300;
        private const ushort ActiveStage = 10;
        private const ushort CleanupStage = 999;

        /// <summary>
        /// Ranking positions 0, 1 and 2 map to objective ids 1, 2 and 3; players ranked fourth or
        /// lower get no rank objective.
        /// </summary>
        private static readonly short[] RankObjectives = { 1, 2, 3 }; // 1st / 2nd / 3rd place

        /// <summary>
        /// Centre for ghoul spawns, taken from the root marker in Init; stays a zero vector if Init
        /// returns early.
        /// </summary>
        private Vector3 arena;
        /// <summary>
        /// Entity id of the current Mask holder; 0 means nobody holds it.
        /// </summary>
        private uint maskWearer;
        /// <summary>
        /// Set once by CompleteEvent and checked by joins, respawn scheduling and the respawn timer
        /// itself.
        /// </summary>
        private bool completed;

        /// <summary>
        /// Passed to every InvokeQuest call; nothing in this class adds to it, and removedTargets
        /// likewise stays empty.
        /// </summary>
        private readonly List<Alias> aliases = new();
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

        /// <summary>Ghouls spawned this event that are still alive.</summary>
        private readonly HashSet<uint> ghouls = new();

        /// <summary>Players who have been granted the Mask (one grant per player).</summary>
        private readonly HashSet<uint> maskGranted = new();

        public CB02_MonsterMash()
            : base()
        {
        }

        public CB02_MonsterMash(WorldStateService service)
            : base(service)
        {
        }

        public override void Init()
        {
            // The parameterless constructor leaves worldState unset, so it is fetched from the
            // service host here.
            if (worldState == null)
                worldState = ServiceHost.GetService<WorldStateService>();

            questIndex = Quests.QU_CB02_MonsterMash_00151129;
            questFormID = MonsterMashFormId;

            // Quest index and form id are assigned before base.Init runs.
            base.Init();

            qpRoot = SchoolMapMarker;
            EntryRadius = SpawnRadius;
            ExitRadius = 9000f;

            // With no marker the method returns before registering anything, so no ghouls, no
            // timer, and IsRunning stays false.
            var start = SpawnQuestRootMarker();
            if (start == null)
            {
                Logging.Write(LogLevel.Warning,
                    "CB02_MonsterMash: Watoga High School map marker 0x{0:X8} not found; event not started.", qpRoot);
                return;
            }
            arena = start.Position;

            worldState.EventQuestManager.PublicEvent(
                questFormID, questIndex, start.EntityId, true, ActiveStage,
                new List<ushort> { ActiveStage }, false, false,
                new List<NetworkQuestComponent.Widget>(), (uint)SpawnRadius, true);
            // The instance id is read back after PublicEvent registers it; BuildTarget below and
            // every later message use it, so this must come first.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // Both objectives are sent to joiners and marked complete in CompleteEvent.
            currentObjective.Add(TimedObjective);
            currentObjective.Add(VendingObjective);

            // SpawnGhoul can fail without error, so fewer than three ghouls may exist; the log
            // line reports the real count.
            for (int i = 0; i < GhoulCount; i++)
                SpawnGhoul();

            addedTargets.Add(BuildTarget(VendingMachineRef, VendingObjective));

            // Start the companion Mask Team quest if it isn't running yet.
            if (!worldState.QuestManager.ActiveEventQuests.ContainsKey(Quests.QU_CB02B_MaskTeam_00151493))
                worldState.StoryManager.StartEventQuestForced(MaskTeamFormId);

            IsRunning = true;
            AnnouncePa(PaStartScene);

            // Fires once after the duration; CompleteEvent's completed check makes any repeated
            // call a no-op.
            worldState.TimerService.CreateTimer(EventDurationSeconds, _ => CompleteEvent());

            Logging.Write(LogLevel.Info,
                "CB02_MonsterMash: Monster Mash started at Watoga High School (instance 0x{0:X8}); {1} ghouls, {2}s timer.",
                instanceid, ghouls.Count, EventDurationSeconds);
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            // Base bookkeeping runs even for a null session or a finished event; everything below
            // needs a live actor during the event.
            base.ActorJoinQuest(session);

            var actor = session?.ActiveActor;
            if (actor == null || completed)
                return;

            // Flags accumulate on the shared getFlags field, which CompleteEvent reuses for the
            // cleanup stage.
            getFlags |= QuestFlags.AddObjectives;
            getFlags |= QuestFlags.Started;

            // Per objective, one batched message pairs codes 4 and 1 with the same objective id
            // and value 1, carrying the full duration in milliseconds.
            foreach (var objId in currentObjective)
            {
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex,
                    new List<short> { 4, 1 },
                    new List<short> { objId, objId },
                    new List<short> { 1, 1 },
                    0, true, EventDurationSeconds * 1000u);
            }

            // The two InvokeQuest calls differ only in one argument, 8u then 4u.
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, ActiveStage, getFlags,
                0, 8u, 1u, 0u, false, true, 0, 0, 65535, aliases, false, 0u, false, new List<TextVarVal>());
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, ActiveStage, getFlags,
                0, 4u, 1u, 0u, false, true, 0, 0, 65535, aliases, false, 0u, false, new List<TextVarVal>());

            // Sends the target built in Init with an empty removal list.
            UpdateQuestTargetList(addedTargets, removedTargets, session);

            // Points the player's private core component at this event's root marker and instance,
            // stamped with the current server time.
            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(e =>
            {
                e.ClosestQPRootID = qpRoot;
                e.ClosestQPRootQuestID = questFormID;
                e.ClosestQPRootQuestInstanceID = instanceid;
                e.ClosestQPServerTimeMS = worldState.Timestamp;
                e.ClosestQPRootActivityRadius = (uint)EntryRadius;
                e.IsInClosestQPBounds = true;
            });
        }

        /// <summary>
        /// Spawn a feral ghoul at a random spot around the school, with the
        /// hook that handles its death.
        /// </summary>
        private void SpawnGhoul()
        {
            // Angle in hundredths of a radian, roughly 0 to 6.28, a full circle.
            double angle = MersenneRandom.Random(0, 628) * 0.01;
            // Example: angle 1.57 and distance 1000 give about arena.X + 0.8 and arena.Y + 1000,
            // at the arena's height.
            float distance = 700f + MersenneRandom.Random(0, 900);
            Vector3 pos = new Vector3(
                arena.X + (float)(Math.Cos(angle) * distance),
                arena.Y + (float)(Math.Sin(angle) * distance),
                arena.Z);

            // A null result means no id is tracked and no death hook is attached, so that slot is
            // never refilled.
            var ghoul = SpawnCreature(FeralGhoulBase, pos);
            if (ghoul == null)
                return;

            ghouls.Add(ghoul.EntityId);
            // The handler captures only the id, which OnGhoulDied uses to remove the entry and
            // look the actor up.
            uint id = ghoul.EntityId;
            ghoul.OnDeath += _ => OnGhoulDied(id);
        }

        /// <summary>
        /// Ghoul death: give the killer candy, recompute who wears the Mask,
        /// and queue a delayed respawn so the fight lasts.
        /// </summary>
        private void OnGhoulDied(uint ghoulEntity)
        {
            // Removed before the respawn check so ghouls.Count reflects only live ghouls.
            ghouls.Remove(ghoulEntity);

            // Candy is paid only when the dead ghoul can still be resolved, has a last attacker,
            // and that attacker is an event player; a respawn is queued either way.
            if (worldState.ActorManager.TryGetActor(ghoulEntity, out var ghoul)
                && ghoul?.LastAttacker is { } killer
                && this.players.Contains(killer.EntityId))
            {
                // The bonus depends on the holder before this kill; UpdateMaskWearer afterwards
                // may hand the role to the killer.
                int mask = killer.EntityId == maskWearer ? MaskCandyBonus : 0;
                CB02_Candy.AwardCandyForKill(worldState, killer, mask);
                UpdateMaskWearer();
            }

            // completed is checked when scheduling and again when the timer fires 15 seconds
            // later, since the event may end in between; the count check stops spawning once three
            // are alive.
            if (!completed)
                worldState.TimerService.CreateTimer(RespawnSeconds, _ =>
                {
                    if (!completed && ghouls.Count < GhoulCount)
                        SpawnGhoul();
                });
        }

        /// <summary>
        /// The current candy leader becomes the Mask wearer: notify the previous
        /// and the new wearer, and grant the Mask once per player.
        /// </summary>
        private void UpdateMaskWearer()
        {
            // Strict greater-than means zero-candy players never lead and ties keep the first
            // player met. Example: candy 4, 6, 6 gives the second player.
            uint leader = 0;
            float best = 0f;
            foreach (var entity in players)
            {
                if (worldState.ActorManager.TryGetPeer(entity, out var peer)
                    && peer?.ActiveActor is { } actor)
                {
                    float candy = CB02_Candy.CandyOf(actor);
                    if (candy > best)
                    {
                        best = candy;
                        leader = entity;
                    }
                }
            }

            // No change when nobody has candy or the leader already holds the role.
            if (leader == 0 || leader == maskWearer)
                return;

            // The previous holder is told only if they still have an active actor.
            if (maskWearer != 0 && worldState.ActorManager.TryGetPeer(maskWearer, out var previous)
                && previous?.ActiveActor != null)
            {
                worldState.ShowHUDMessage(previous, MaskDroppedMsg);
            }

            maskWearer = leader;

            if (worldState.ActorManager.TryGetPeer(leader, out var current)
                && current?.ActiveActor != null)
            {
                worldState.ShowHUDMessage(current, MaskTookMsg);

                // HashSet.Add returns false on repeats, so the Mask item is given once per player
                // per event even if the lead swaps back and forth; the HUD message still shows
                // each time.
                if (maskGranted.Add(leader))
                    worldState.Inventories.AddItem(current.ActiveActor, MaskArmo, 1, -2, true, ItemTransferReason.Quest,
                        false, false, null, true, true, false, false, false, false);
            }
        }

        // Equipping or unequipping the Mask updates who wears it.
        public override void HandleItemEquipped(Actor actor, uint itemFormId)
        {
            // Only event players equipping the Mask item count.
            if (actor == null || itemFormId != MaskArmo || !this.players.Contains(actor.EntityId))
                return;

            // Equipping claims the role regardless of candy, and the previous holder is told.
            if (maskWearer != 0 && maskWearer != actor.EntityId
                && worldState.ActorManager.TryGetPeer(maskWearer, out var previous))
            {
                worldState.ShowHUDMessage(previous, MaskDroppedMsg);
            }

            maskWearer = actor.EntityId;
        }

        public override void HandleItemUnequipped(Actor actor, uint itemFormId)
        {
            // Only the current holder unequipping clears the role.
            if (actor == null || itemFormId != MaskArmo || maskWearer != actor.EntityId)
                return;

            // The role stays empty until the next kill's UpdateMaskWearer or another equip; that
            // update reassigns it to the leader, who may be this same player.
            maskWearer = 0;

            if (worldState.ActorManager.TryGetPeer(actor.EntityId, out var previous))
                worldState.ShowHUDMessage(previous, MaskDroppedMsg);
        }

        /// <summary>
        /// End of the candy hunt: stop the Mask Team companion, rank players by
        /// candy, complete their objectives, pay out candy, then clean up.
        /// </summary>
        private void CompleteEvent()
        {
            // The flag is set before any other work so a second call does nothing.
            if (completed)
                return;

            completed = true;

            // The companion is stopped only when it is registered and is a CB02_MaskTeam.
            if (worldState.QuestManager.ActiveEventQuests.TryGetValue(Quests.QU_CB02B_MaskTeam_00151493, out var companion)
                && companion is CB02_MaskTeam mask)
            {
                mask.StopCompanion();
            }

            AnnouncePa(PaEndScene);

            // Players without an active actor are dropped; OrderByDescending is stable, so candy
            // 3, 7, 3 for A, B, C ranks B, A, C.
            var rankings = players
                .Select(e => worldState.ActorManager.TryGetPeer(e, out var p) ? p : null)
                .Where(p => p?.ActiveActor != null)
                .OrderByDescending(p => CB02_Candy.CandyOf(p.ActiveActor))
                .ToList();

            // ToArray copies the objectives before they are marked complete.
            foreach (var objectiveId in currentObjective.ToArray())
                completedObjective.Add(objectiveId);

            for (int rank = 0; rank < rankings.Count; rank++)
            {
                var actor = rankings[rank].ActiveActor;
                // The cast truncates, so 4.9 candy pays 4.
                int candy = (int)CB02_Candy.CandyOf(actor);

                // Every ranked player gets a code-3 message for each objective.
                foreach (var objectiveId in currentObjective)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        actor, instanceid, questIndex,
                        new List<short> { 3 },
                        new List<short> { objectiveId },
                        new List<short> { 3 },
                        0, false, 0u);
                }

                // Only the first three positions get a rank objective.
                if (rank < RankObjectives.Length)
                {
                    short star = RankObjectives[rank];
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        actor, instanceid, questIndex,
                        new List<short> { 4, 1 },
                        new List<short> { star, star },
                        new List<short> { 1, 1 },
                        0, false, 0u);
                }

                // Awards that many of item 5351932u; players with no candy get nothing.
                if (candy > 0)
                {
                    worldState.Inventories.AddItem(actor, 5351932u, candy, -2, true, ItemTransferReason.Quest,
                        false, false, null, false, true, false, false, false, false);
                }

                // Each ranked player is moved to the cleanup stage with the shared getFlags.
                worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, CleanupStage, getFlags,
                    0, 7u, 1u, 0u, false, true, 0, 0, 65535, aliases, false, 0u, false, new List<TextVarVal>());
            }

            // Cleared only after the loop, which reads currentObjective for every player.
            currentObjective.Clear();

            Logging.Write(LogLevel.Info,
                "CB02_MonsterMash: event over — ranked {0} players by candy grabbed, payout done.",
                rankings.Count);

            // Marking the event for cleanup comes last, after all payouts.
            ReadyForCleanUp = true;
            IsRunning = false;
        }

        /// <summary>
        /// Plays the PA sound to every connected player, then the given scene's
        /// dialogue.
        /// </summary>
        private void AnnouncePa(uint sceneFormId)
        {
            // Every peer from GetPeers hears the tone, not only event players; null entries are
            // skipped.
            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                if (peer != null)
                    worldState.TestSoundMsg(peer, SoundDescriptors.TESTTONE);
            }

            // The scene's dialogue follows the tones, with 4d passed as the second argument.
            PlaySceneDialogue(sceneFormId, 4d);
        }

        private Actor SpawnCreature(uint baseFormId, Vector3 pos)
        {
            // Spawns always go into the Appalachia world cell.
            uint cell = WorldStateService.Appalachia;

            // Falls back to processing the levelled list for this form when no direct NPC base
            // data exists; both failing returns null.
            var baseData = worldState.DataService.GetNPCBaseData(baseFormId)
                           ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), cell);
            if (baseData == null)
                return null;

            // Parse results are ignored, so a missing enum value leaves the default.
            Enum.TryParse("RACE_" + baseData.RaceID.ToHex(), out RaceList race);
            Enum.TryParse("NPC_" + baseData.FormID.ToHex(), out NPCs npcId);
            // The template falls back to the NPC's own id when its template isn't in the enum.
            if (!Enum.TryParse("NPC_" + baseData.DefaultTemplateID.ToHex(), out NPCs templateId))
                templateId = npcId;

            // Health falls back to 500 when base health is zero or less, and the name falls back
            // to the short name.
            var definition = new NPCDefinition
            {
                achrID = 0,
                npcID = baseData.FormID,
                npc = npcId,
                templateNPC = templateId,
                race = race,
                Name = string.IsNullOrEmpty(baseData.FullName) ? baseData.ShortName : baseData.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cell,
                dialog = new List<ActorDialog>(),
                health = baseData.BaseHealth > 0 ? baseData.BaseHealth : 500,
                resourceId = baseData.FormID
            };

            return worldState.NPCDataHelper.BuildNPC(definition, false, false);
        }

        /// <summary>
        /// One visible target ref per target; instanceid is narrowed to ushort for TargetInstanceID
        /// but kept whole in the quest key.
        /// </summary>
        private LargeDataQuestTargetUpdate.Target BuildTarget(uint refFormId, short objective) => new()
        {
            TargetInstanceID = (ushort)instanceid,
            cFlags = (ushort)LargeDataQuestTargetUpdate.CFlags.OnlyAliasPlayers,
            TargetRefsSize = 1,
            _Radius = 0,
            TargetRefs = new() { new()
            {
                // The same reference id is used for the direct, local and world tracking targets,
                // with zero fallback coordinates.
                Target = refFormId,
                LocalTrackingTarget = refFormId,
                WorldTrackingTarget = refFormId,
                FallbackCoords = Vector2.Zero,
                QuestItem = true,
                Flags = (byte)LargeDataQuestTargetUpdate.TargetRefFlags.Visible
            } },
            _QuestKey = new()
            {
                QuestIndex = questIndex,
                QuestInstanceID = instanceid,
                ObjectiveIndex = (ushort)objective
            }
        };
    }
}
