/*
 * Runs a public horde event. TriggerForPlayer spawns a leader from a boss wave at an offset from a
 * player, then hands it to the four-argument Init. That Init creates a disabled holder object as
 * the quest root, publishes the event, registers it as active, records aliases and objective 200,
 * and spawns five support creatures in a ring. Every tracked member gets a death handler that
 * removes it from livingHorde, and when the set empties CompleteEvent finishes objective 200 and
 * the event once, guarded by completed. ActorJoinQuest sends each joining player the open
 * objectives, the quest invocations and the quest-root position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using static Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Alias = Server76.Logic.Data.Snapshots.Models.Alias;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// Horde event: an alpha boss spawns near a player together with a supporting
    /// wave around him. The event completes once the whole horde is dead.
    /// </summary>
    public class GQ_Horde : EventQuestBase
    {
        // Fallback object used as the quest holder when no spawn marker is given
        private const uint XMarkerHeadingRef = 0x00000034u;

        // Keyword of the waves the alpha boss is picked from
        private const uint AlphaBossKeyword = 0x000067D1u;

        // Keyword of the waves the supporting horde is picked from
        private const uint SupportHordeKeyword = 0x000067D1u;

        /// <summary>
        /// Both target lists are handed to UpdateQuestTargetList on every join.
        /// </summary>
        private readonly List<RemovedTarget> removedTargets = new List<RemovedTarget>();
        private readonly List<Target> addedTargets = new List<Target>();
        /// <summary>
        /// Filled by the four-argument Init and sent with each InvokeQuest call in ActorJoinQuest.
        /// </summary>
        private readonly List<Alias> aliases = new List<Alias>();

        // Horde members still alive; the event completes when the set empties.
        private readonly HashSet<uint> livingHorde = new HashSet<uint>();

        /// <summary>
        /// Set by CompleteObjective and cleared again in Tick.
        /// </summary>
        private bool updatePlayers;
        /// <summary>
        /// Lets completion run at most once, even if more death events arrive after the horde set
        /// is already empty.
        /// </summary>
        private bool completed;

        /// <summary>
        /// Entry point driven by TriggerRefId; on success TriggerForPlayer calls the four-argument
        /// Init, so base.Init runs a second time on that path.
        /// </summary>
        public override void Init()
        {
            questIndex = FormIndexLists.Quests.EVENT_PUBLIC_Horde;
            worldState ??= ServiceHost.GetService<WorldStateService>();
            questFormID = questIndex.GetFormID();

            base.Init();

            // A TriggerRefId of 0 or uint.MaxValue both count as no trigger, as does an ID that no
            // actor resolves to.
            if (TriggerRefId != 0 && TriggerRefId != uint.MaxValue && worldState.ActorManager.TryGetActor(TriggerRefId, out var triggering) && triggering != null)
            {
                TriggerForPlayer(triggering);
            }
            else
            {
                Logging.Write(LogLevel.WARNING, "GQ_Horde.Init: no triggering player (TriggerRefId 0x{0:X8}); event not started.", TriggerRefId);
            }
        }

        /// <summary>
        /// Spawns the alpha boss near the player and starts the event around him
        /// </summary>
        public void TriggerForPlayer(Actor player, uint bossKeyword = 0u)
        {
            // Resolved here as well because this method can be called directly, without Init
            // having run first.
            worldState ??= ServiceHost.GetService<WorldStateService>();
            if (player == null)
            {
                return;
            }

            questFormID = FormIndexLists.Quests.EVENT_PUBLIC_Horde.GetFormID();
            // The spawn point sits 2500 units off on both X and Y at the player's height, e.g. a
            // player at (100, 200, 50) gives (2600, 2700, 50).
            var center = player.Position + new Vector3(2500, 2500, 0);

            // A bossKeyword of 0 selects the default AlphaBossKeyword.
            var leader = SpawnBoss(bossKeyword != 0 ? bossKeyword : AlphaBossKeyword, center);
            if (leader == null)
            {
                Logging.Write(LogLevel.ERROR, "GQ_Horde: could not spawn alpha boss for {0}.", player.EntityId.ToHex());
                return;
            }
            leader.AI.SetAlwaysActive(true);

            // Passing 0 as spawnMarker makes the holder object fall back to XMarkerHeadingRef.
            Init(leader.ReferenceFormID, player.LocationId, leader.EntityId, 0u);
        }

        public override void Init(uint raceId, uint regionId, uint alphaActor, uint spawnMarker)
        {
            questIndex = FormIndexLists.Quests.EVENT_PUBLIC_Horde;
            worldState ??= ServiceHost.GetService<WorldStateService>();
            questFormID = questIndex.GetFormID();

            base.Init();

            Logging.Write(LogLevel.DEBUG, "GQ_Horde starting: alpha 0x{0:X8}, region 0x{1:X8}.", alphaActor, regionId);

            // Aborting here happens before any object is created or the event is published, so
            // IsRunning is left untouched.
            if (!worldState.ActorManager.TryGetActor(alphaActor, out var leader) || leader == null)
            {
                Logging.Write(LogLevel.ERROR, "GQ_Horde: alpha actor 0x{0:X8} not found; aborting.", alphaActor);
                return;
            }

            var spawnPos = leader.Position;
            // With no marker, or a marker whose record is not found, spawnRef falls back to
            // XMarkerHeadingRef.
            var spawnCell = spawnMarker != 0 ? worldState.DataService.Get<REFR>(spawnMarker) : null;
            var spawnRef = spawnCell?.Reference ?? XMarkerHeadingRef;

            // The holder takes a free ID from the entity pool and is spawned disabled at the
            // leader's position.
            var questHolder = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            var questObject = worldState.ObjectManager.CreateAndSpawnObject(questHolder, 0u, spawnRef, 1f, Vector3.Zero, spawnPos, WorldStateService.Appalachia, 1, isLocked: false, isOpen: false, disabled: true);

            // If the holder object cannot be created, the alpha actor itself becomes the quest
            // root.
            qpRoot = questObject?.EntityId ?? alphaActor;
            EntryRadius = 10000;
            ExitRadius = -1;

            // startStage is passed both as the starting stage and as the only entry of the stage
            // list.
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
                18000,
                true);

            // Must follow PublicEvent, since the instance ID is read from the entry that call
            // registers for questIndex.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

            // TryAdd keeps any event already registered under questIndex instead of replacing it.
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // Alias 1 carries the region with no entity (uint.MaxValue), while alias 17 binds the
            // leader's reference form to its entity.
            aliases.Add(new Alias { AliasId = 1, FormID = regionId, EntityId = uint.MaxValue });
            aliases.Add(new Alias { AliasId = 17, FormID = leader.ReferenceFormID, EntityId = alphaActor });
            // Objective 200 is the one CompleteEvent finishes and the one ActorJoinQuest shows to
            // joining players.
            currentObjective.Add(200);

            TrackHordeMember(alphaActor);

            // Five supporting creatures around the alpha
            foreach (var supportId in SpawnHorde(SupportHordeKeyword, spawnPos, 5, bossPreferred: false))
            {
                TrackHordeMember(supportId);
            }

            // Reached only when the leader resolved, so every early return above leaves the event
            // not running.
            IsRunning = true;
        }

        /// <summary>
        /// Registers a horde member and hooks its death event, so the quest can
        /// complete once the whole horde is dead
        /// </summary>
        private void TrackHordeMember(uint entityId)
        {
            // A zero ID or one already in the set is ignored, so no member ever gets two death
            // handlers.
            if (entityId == 0 || !livingHorde.Add(entityId))
            {
                return;
            }

            if (worldState.ActorManager.TryGetActor(entityId, out var member) && member != null)
            {
                // The handler captures entityId and ignores the argument the death event passes.
                member.OnDeath += _ => OnHordeMemberDied(entityId);
            }
        }

        private void OnHordeMemberDied(uint entityId)
        {
            // Removing an ID that is already gone is harmless and leaves the count unchanged.
            livingHorde.Remove(entityId);

            // The completed check stops later deaths from starting completion again.
            if (!completed && livingHorde.Count == 0)
            {
                CompleteEvent();
            }
        }

        /// <summary>
        /// Completes objective 200 and ends the event
        /// </summary>
        private void CompleteEvent()
        {
            // Guards repeated calls.
            if (completed)
            {
                return;
            }

            // Set before the calls below, so any re-entrant death notification returns at once.
            completed = true;
            CompleteObjective(200);

            Logging.Write(LogLevel.WARNING, "GQ_Horde: horde defeated — event complete.");
            FinishEvent(true);
            IsRunning = false;
        }

        /// <summary>
        /// Marks an event objective complete (value 3) for every player in the event
        /// </summary>
        private void CompleteObjective(short objective)
        {
            // Players with no peer session or no active actor are skipped.
            foreach (var contact in players)
            {
                if (!worldState.ActorManager.TryGetPeer(contact, out var session))
                {
                    continue;
                }

                if (session?.ActiveActor == null)
                {
                    continue;
                }

                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex, new List<short> { 3 }, new List<short> { objective }, new List<short> { 3 }, 0, false, 0, null);
            }

            // Moving the objective out of currentObjective means players who join later are no
            // longer sent it.
            currentObjective.Remove(objective);
            completedObjective.Add(objective);
            updatePlayers = true;
        }

        /// <summary>
        /// Spawns the alpha leader for the event: the first encounter of a boss wave
        /// carrying <paramref name="keyword"/>, spawned at <paramref name="pos"/>
        /// </summary>
        private Actor SpawnBoss(uint keyword, Vector3 pos)
        {
            // Asks for a wave whose EditorId mentions Boss.
            var wave = ResolveWaveRecord(keyword, bossPreferred: true);
            var encounter = wave?.Waveencounterdefinitions;
            if (encounter == null || encounter.Count == 0)
            {
                return null;
            }

            // Only the first encounter definition's spawn reference becomes the leader; any
            // further entries are ignored here.
            var leaderFormId = encounter[0].Spawnreference;

            return SpawnCreature(leaderFormId, pos);
        }

        /// <summary>
        /// Picks a wave carrying the keyword: the first boss wave when bossPreferred,
        /// otherwise the first non-boss wave; falls back to the first wave of the list
        /// </summary>
        private WAVE ResolveWaveRecord(uint keyword, bool bossPreferred)
        {
            // A missing DangerRoom or an empty pool yields null, which makes SpawnBoss return null
            // and SpawnHorde return an empty list.
            var pool = worldState.DangerRoom?.WavesForKeyword(keyword);
            if (pool == null || pool.Count == 0)
            {
                return null;
            }

            WAVE wave;
            if (bossPreferred)
            {
                // Boss means the EditorId contains "Boss" ignoring case; a null EditorId does not
                // count, and with no match the first wave is used.
                wave = pool.FirstOrDefault(w => w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) ?? false) ?? pool[0];
            }
            else
            {
                // Comparing against true makes a null EditorId count as non-boss; if every wave is
                // a boss wave, the first wave is returned.
                wave = pool.FirstOrDefault(w => w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) != true);
                if (wave == null)
                {
                    return pool[0];
                }
            }

            return wave;
        }

        /// <summary>
        /// Spawns a group from a wave carrying <paramref name="keyword"/>,
        /// scattered around <paramref name="center"/>
        /// </summary>
        private List<uint> SpawnHorde(uint keyword, Vector3 center, int count, bool bossPreferred)
        {
            var spawned = new List<uint>();
            var wave = ResolveWaveRecord(keyword, bossPreferred);
            var encounter = wave?.Waveencounterdefinitions;
            if (encounter == null || encounter.Count == 0)
            {
                return spawned;
            }

            // Scattered ring around the center out to 900 units, so the horde spreads
            // instead of spawning on one tile
            for (var i = 0; i < count; i++)
            {
                // Members are spaced evenly with a small jitter. With count 5 the step is 2π/5 ≈
                // 1.257 rad, so i = 2 with zero jitter gives about 2.513 rad, and the jitter adds
                // 0.01 times the value from MersenneRandom.Random(0, 60).
                var angle = (i * (2 * Math.PI / Math.Max(1, count))) + (MersenneRandom.Random(0, 60) * 0.01);
                // The distance starts at 500, and MersenneRandom.Random(0, 400) adds up to about
                // 400 more, which gives the 900-unit outer edge.
                var distance = 500f + MersenneRandom.Random(0, 400);
                // Z stays at the center's height.
                var pos = new Vector3(center.X + (float)(Math.Cos(angle) * distance), center.Y + (float)(Math.Sin(angle) * distance), center.Z);

                // Encounter definitions are used in turn. With 3 definitions, i = 0..4 picks 0, 1,
                // 2, 0, 1.
                var spawn = encounter[i % encounter.Count].Spawnreference;
                var actor = SpawnCreature(spawn, pos);
                // Failed spawns are skipped, so the list can hold fewer than count IDs.
                if (actor != null)
                {
                    spawned.Add(actor.EntityId);
                }
            }

            return spawned;
        }

        /// <summary>
        /// Resolves a (possibly leveled) NPC base through the data service and builds it
        /// as a world actor via NPCDataHelper.BuildNPC
        /// </summary>
        private Actor SpawnCreature(uint baseFormId, Vector3 pos)
        {
            // Every creature is placed in the Appalachia cell.
            var cell = WorldStateService.Appalachia;
            // Direct base data is tried first, and only if that fails is the ID resolved as a
            // leveled list.
            var npcBaseData = worldState.DataService.GetNPCBaseData(baseFormId) ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), cell);
            if (npcBaseData == null)
            {
                return null;
            }

            // A failed parse leaves the enum at its default value.
            Enum.TryParse("RACE_" + npcBaseData.RaceID.ToHex(), out FormIndexLists.RaceList race);
            Enum.TryParse("NPC_" + npcBaseData.FormID.ToHex(), out FormIndexLists.NPCs actualNPC);
            // When the default template has no matching enum entry, the actual NPC doubles as its
            // template.
            if (!Enum.TryParse("NPC_" + npcBaseData.DefaultTemplateID.ToHex(), out FormIndexLists.NPCs templateNPC))
            {
                templateNPC = actualNPC;
            }

            var definition = new NPCDefinition
            {
                achrID = 0,
                npcID = npcBaseData.FormID,
                npc = actualNPC,
                templateNPC = templateNPC,
                race = race,
                Name = string.IsNullOrEmpty(npcBaseData.FullName) ? npcBaseData.ShortName : npcBaseData.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cell,
                dialog = new List<ActorDialog>(),
                // 500 is the fallback for a creature whose record carries no base health
                health = npcBaseData.BaseHealth > 0 ? npcBaseData.BaseHealth : 500f,
                resourceId = npcBaseData.FormID
            };

            // Returns whatever BuildNPC produces, so callers check the result for null.
            return worldState.NPCDataHelper.BuildNPC(definition, false, false);
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            // Base handling runs first, before the quest messages below are sent.
            base.ActorJoinQuest(session);

            var actor = session.ActiveActor;

            // The objective and quest messages go out only when the QUST record resolves; the
            // snapshot and target list below are sent either way.
            if (worldState.DataService.Get<QUST>(questFormID) != null)
            {
                // The flags are OR-ed into a shared field, so they stay set for every later join.
                getFlags |= QuestFlags.Event;
                getFlags |= QuestFlags.Public;

                // Each open objective is sent twice in one batch, paired with the values 4 and 1.
                foreach (var objective in currentObjective)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, questIndex, new List<short> { 4, 1 }, new List<short> { objective, objective }, new List<short> { 1, 1 }, 0, false, 0, null);
                }

                // The three InvokeQuest calls differ only in their seventh argument: 8, then 6,
                // then 4.
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage, getFlags, 0, 8, 1, 0, false, true, 0, 0, 65535, aliases, false, 0, false, new List<TextVarVal> { new TextVarVal() }, null, null, null, null, 0u);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage, getFlags, 0, 6, 1, 0, false, true, 0, 0, 65535, aliases, false, 0, false, new List<TextVarVal> { new TextVarVal() }, null, null, null, null, 0u);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage, getFlags, 0, 4, 1, 0, false, true, 0, 0, 65535, aliases, false, 0, false, new List<TextVarVal> { new TextVarVal() }, null, null, null, null, 0u);
            }

            // Points the player's private core snapshot at the quest root, with a 4500 activity
            // radius, the current world timestamp, and the player marked inside its bounds.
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

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            // The flag is cleared here without any further action.
            if (updatePlayers)
            {
                updatePlayers = false;
            }
        }
    }
}
