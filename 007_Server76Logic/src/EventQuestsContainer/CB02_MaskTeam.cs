using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// Community Event - Mask Team: a Candy Raid at Watoga High School.
    ///
    /// The event is rooted at the school map marker. A candy bucket is spawned at the
    /// marker's position and tracked for every joining player, and a squad of guard
    /// creatures is kept alive around it. Killing a guard awards candy to the killer,
    /// and the guard respawns after a short delay until the event is stopped.
    /// </summary>
    public class CB02_MaskTeam : EventQuestBase
    {
        /// <summary>Mask Team Candy Raid quest FormID.</summary>
        private const uint MaskTeamFormId = 0x0051AA0B;

        /// <summary>Watoga High School map marker (the school).</summary>
        private const uint SchoolMapMarker = 0x0007260C;

        /// <summary>The candy bucket static (5351948) SpawnCandyBucketAndGuards spawns at the school.</summary>
        private const uint CandyBucketBase = 0x0051AA0C;

        /// <summary>Candy-bucket objective index.</summary>
        private const short CandyBucketObjective = 100;

        /// <summary>The stage the event holds at.</summary>
        private const ushort ActiveStage = 10;

        /// <summary>Event activity radius around the school.</summary>
        private const float EventRadius = 6000f;

        /// <summary>Creature base used for the Mask Team guards.</summary>
        private const uint FeralGhoulBase = 0x00075337;

        /// <summary>Guards kept alive while the event runs.</summary>
        private const int GuardCount = 3;

        /// <summary>Respawn delay after a guard dies.</summary>
        private const int RespawnSeconds = 15;

        /// <summary>World position of the candy bucket and guard spawn point (the school).</summary>
        private Vector3 arena;

        /// <summary>Spawned candy bucket (0 until spawned).</summary>
        private uint candyBucketEntity;

        /// <summary>Guard creatures currently alive, keyed by entity id.</summary>
        private readonly HashSet<uint> guards = new();

        /// <summary>The candy bucket's ref in the quest-target block (alias 2).</summary>
        private readonly List<Alias> aliases = new();

        /// <summary>Quest-target delta lists, sent to joining players.</summary>
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

        /// <summary>Set when the companion is stopped.</summary>
        private bool stopped;

        /// <summary>Registry constructor.</summary>
        public CB02_MaskTeam() { }

        /// <summary>World-state constructor used when the quest is spawned by the event manager.</summary>
        public CB02_MaskTeam(WorldStateService service) : base(service) { }

        /// <summary>
        /// Starts the event: a PublicEvent at the school marker, the bucket and initial
        /// guards, and the tracker target for the bucket.
        /// </summary>
        public override void Init()
        {
            // worldState is null when the registry constructor was used, so it is fetched here.
            worldState ??= ServiceHost.GetService<WorldStateService>();

            questIndex = FormIndexLists.Quests.FmOneTimeQuestsSha01;
            questFormID = MaskTeamFormId;

            base.Init(); // registers the quest instance with the manager
            // Set after base.Init. The failure log below reports this value.
            qpRoot = SchoolMapMarker;
            // Exit uses 9000, wider than the 6000 entry radius.
            EntryRadius = EventRadius;
            ExitRadius = 9000f;

            // The school marker's position is used as the arena.
            var rootObject = SpawnQuestRootMarker();
            // On failure, Init returns before PublicEvent and before IsRunning is set, so the
            // event never runs.
            if (rootObject == null)
            {
                Logging.Write(LogLevel.Warning,
                    "CB02_MaskTeam: Watoga High School map marker 0x{0:X8} not found; event not started.", qpRoot);
                return;
            }

            worldState.EventQuestManager.PublicEvent(
                questFormID,
                questIndex,
                rootObject.EntityId,
                true,
                ActiveStage,
                new List<ushort> { ActiveStage },
                false,
                false,
                new List<NetworkQuestComponent.Widget>(),
                (uint)EventRadius);

            // BuildTarget and the join messages use this id, so it must be set before the target
            // is built below.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            SpawnCandyBucketAndGuards(rootObject.Position);

            // The objective is added even when the bucket failed to spawn, so joiners still get
            // its state.
            currentObjective.Add(CandyBucketObjective);

            // The candy-bucket pin, sent to every joining player.
            if (candyBucketEntity != 0)
            {
                aliases.Add(new Alias { AliasId = 2, EntityId = candyBucketEntity, FormID = CandyBucketBase });
                addedTargets.Add(BuildTarget(candyBucketEntity, CandyBucketObjective));
            }

            // Reached only when the school marker was found.
            IsRunning = true;

            Logging.Write(LogLevel.Information,
                "CB02_MaskTeam: candy event started at Watoga High School (instance 0x{0:X8}); bucket 0x{1:X8}, {2} guards.",
                instanceid, candyBucketEntity, guards.Count);
        }

        /// <summary>
        /// Sends the joining player the objectives, the quest header and objective
        /// updates at the active stage, the bucket tracker target and the closest
        /// quest-root state.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            var actor = session?.ActiveActor;
            if (actor == null)
                return;

            // ORed in, so repeated joins leave the flags set without changing them.
            getFlags |= QuestFlags.IsWarned;
            getFlags |= QuestFlags.IsQpBased;

            foreach (var order in currentObjective)
            {
                // The three lists are parallel: each state is paired with the objective and value
                // at the same position.
                worldState.QuestManager
                    .GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        actor, instanceid, questIndex,
                        new List<short> { 4, 1 }, // InProgress, ObjectiveTracked
                        new List<short> { order, order },
                        new List<short> { 1, 1 });
            }

            worldState.QuestManager.InvokeQuest(
                actor, instanceid, questIndex, ActiveStage, getFlags, 0,
                8, 1, 0, false, true, 0, 0, 65535, aliases);

            // This second call differs from the first only in the argument 4 instead of 8, and it
            // follows it.
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex,
                ActiveStage, this.getFlags, 0,
                4, 1, 0, false, true, 0, 0, 65535, aliases);

            if (addedTargets.Count > 0)
                UpdateQuestTargetList(addedTargets, removedTargets, session);

            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                // The entry radius is sent as a whole number, here 6000.
                item.ClosestQPRootActivityRadius = (uint)EntryRadius;
                item.IsInClosestQPBounds = true;
            });
        }

        /// <summary>Stops the event once: marks it for cleanup and removes the bucket and guards.</summary>
        public void StopCompanion()
        {
            // Only the first call does anything. Later calls return here, so nothing is removed
            // twice.
            if (stopped)
                return;

            stopped = true;
            IsRunning = false;
            ReadyForCleanUp = true;

            // Iterates a copy, so the set can change during removal without breaking enumeration.
            foreach (var entityId in guards.ToArray())
                RemoveSpawnedObject(entityId);
            guards.Clear();

            RemoveSpawnedObject(candyBucketEntity);
            // Zeroed so a later removal sees 0 and returns early.
            candyBucketEntity = 0;
        }

        /// <summary>Removes a spawned companion object by entity id.</summary>
        private void RemoveSpawnedObject(uint entityId)
        {
            // 0 means nothing was spawned, as when the bucket spawn failed.
            if (entityId == 0)
                return;

            var obj = worldState.ObjectManager[entityId]; // indexer takes an entity id
            if (obj != null)
                worldState.ObjectManager.RemoveObject(entityId, obj.ResourceId, obj.ReferenceFormID);
        }

        /// <summary>
        /// Spawns the candy bucket at the school and the initial guard squad around it.
        /// </summary>
        private void SpawnCandyBucketAndGuards(Vector3 center)
        {
            arena = center;

            var bucket = worldState.ObjectManager.CreateAndSpawnObject(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                worldState.DataService.GetResourceIDByFormID(CandyBucketBase),
                CandyBucketBase,
                1f,
                Vector3.Zero,
                center,
                WorldStateService.Appalachia,
                1);

            if (bucket != null)
            {
                bucket.IsQuestItem = true;
                candyBucketEntity = bucket.EntityId;
            }

            for (var i = 0; i < GuardCount; i++)
                SpawnGuard();
        }

        /// <summary>Spawns one guard creature near the school and wires its death handler.</summary>
        private void SpawnGuard()
        {
            // The angle runs from 0 to 6.28 radians in steps of 0.01, about a full circle. The
            // radius starts at 512 and adds up to 400 more. For a = 1.57 and r = 600, the offset
            // is about (0.5, 600). Z stays at the marker height.
            var a = MersenneRandom.Random(0, 628) * 0.01;
            var r = 512f + MersenneRandom.Random(0, 400);
            var pos = new Vector3(
                arena.X + (float)(Math.Cos(a) * r),
                arena.Y + (float)(Math.Sin(a) * r),
                arena.Z);

            var actor = SpawnCreature(FeralGhoulBase, pos);
            // A failed spawn is not tracked and is not retried here. Only a later death timer
            // spawns another guard.
            if (actor == null)
                return;

            // Track the guard and handle its death.
            guards.Add(actor.EntityId);
            // The handler ignores its argument and uses the id captured at spawn to find the
            // guard.
            var id = actor.EntityId;
            actor.OnDeath += _ => OnGuardDied(id);
        }

        /// <summary>Awards candy to the killing player and respawns the guard after a delay.</summary>
        private void OnGuardDied(uint guardEntity)
        {
            // Removed first, so the count drops below GuardCount and the respawn timer can refill
            // the slot.
            guards.Remove(guardEntity);

            // Award candy to the killer if it is an event player.
            if (worldState.ActorManager.TryGetActor(guardEntity, out var deadGuard))
            {
                var killer = deadGuard?.LastAttacker;
                if (killer != null && players.Contains(killer.EntityId))
                    CB02_Candy.AwardCandyForKill(worldState, killer, 0);
            }

            // Respawn into the squad unless the event is over.
            if (!stopped)
            {
                worldState.TimerService.CreateTimer(RespawnSeconds, _ =>
                {
                    // Checked again when the timer fires, because StopCompanion may run during the
                    // 15-second delay. The guard set is already cleared by then, so a guard
                    // spawned here would never be removed. The count check also keeps the squad at
                    // GuardCount or fewer.
                    if (!stopped && guards.Count < GuardCount)
                        SpawnGuard();
                });
            }
        }

        /// <summary>
        /// Spawns a server-side creature at a world position: resolve the base's raw
        /// LVLN/NPC_ data into a NPCDefinition, then BuildNPC.
        /// </summary>
        private Actor SpawnCreature(uint baseFormId, Vector3 pos)
        {
            var cell = WorldStateService.Appalachia;
            // NPC base data is tried first, then the levelled list. If ESM is null, null is passed
            // on.
            var data = worldState.DataService.GetNPCBaseData(baseFormId)
                       ?? worldState.NPCDataHelper.ProcessLevelledNPC(
                           worldState.ESM?.GetRawLvln(baseFormId), cell);
            if (data == null)
                return null;

            // A failed parse leaves race and npcId at their enum default. The template falls back
            // to npcId.
            Enum.TryParse("RACE_" + data.RaceID.ToHex(), out FormIndexLists.RaceList race);
            Enum.TryParse("NPC_" + data.FormID.ToHex(), out FormIndexLists.NPCs npcId);
            if (!Enum.TryParse("NPC_" + data.DefaultTemplateID.ToHex(), out FormIndexLists.NPCs template))
                template = npcId;

            // A base health of zero or less becomes 500.
            var npcDef = new NPCDefinition
            {
                achrID = 0,
                npcID = data.FormID,
                npc = npcId,
                templateNPC = template,
                race = race,
                Name = string.IsNullOrEmpty(data.FullName) ? data.ShortName : data.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cell,
                dialog = new List<ActorDialog>(),
                health = data.BaseHealth > 0 ? data.BaseHealth : 500f,
                resourceId = data.FormID
            };

            return worldState.NPCDataHelper.BuildNPC(npcDef, false, false);
        }

        /// <summary>Builds a quest-target entry the tracker can ride for a spawned ref.</summary>
        private LargeDataQuestTargetUpdate.Target BuildTarget(
            uint refEntity, short objective)
        {
            return new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = (ushort)instanceid,
                cFlags = 0x80,
                _Radius = 0,
                TargetRefsSize = 1,
                TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
                {
                    new()
                    {
                        Target = refEntity,
                        LocalTrackingTarget = refEntity,
                        WorldTrackingTarget = refEntity,
                        FallbackCoords = Vector2.Zero,
                        QuestItem = true,
                        Flags = 0x10
                    }
                },
                _QuestKey = new QuestKey
                {
                    QuestIndex = questIndex,
                    QuestInstanceID = instanceid,
                    ObjectiveIndex = (ushort)objective
                }
            };
        }
    }
}
