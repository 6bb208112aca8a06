/*
 * Keeps the server's record of each player's quests in step with what the client is told. It
 * builds quest-instance events, objective batches, target lists, daily content, challenges and map
 * markers, and queues them through the world's queue service. At the same time it maintains the
 * actor's QuestInstances, the slots in PlayerPrivateQuestComponent, instance ids from the quest
 * pool, and the virtual network quest objects stored under eventRoot plus the instance id. Quest
 * runtimes live in ActivePrivateQuests and ActiveEventQuests. Those that implement
 * IQuestObjectHooks are asked in turn about spawns, activations, keywords, gates and script RMIs.
 * Tick drives the runtimes once a second and retires finished event quests after a grace window;
 * ReleaseQuestInstance and RetireEventQuest hand instance ids back to the pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.PublicEvents;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using ESMProcessor = Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// One instance is built per WorldStateService, which it keeps. Most public members send
    /// messages and change bookkeeping in the same call, so a caller that only changes the
    /// bookkeeping leaves the client out of step with the server.
    /// </summary>
    public class QuestManager
    {
        /// <summary>
        /// Shared list of instances created by the tester, chargen and network/event quest paths,
        /// each tagged with its Player. ReleaseQuestInstance removes entries by QuestSequence,
        /// filtered by owner when one is given. ReleasePlayerQuestInstances gathers a player's ids
        /// from here.
        /// </summary>
        public List<QuestInstance> questInstances = new();
        /// <summary>
        /// Event quest objects polled by Tick once a second. An entry with IsUpdated set goes to
        /// the ActiveEventQuests runtime registered under its QuestIndex. RetireEventQuest removes
        /// every entry of the retired index while holding a lock on this list.
        /// </summary>
        public List<QuestObjects> eventQuestObjects = new();
        /// <summary>
        /// Private quest objects polled by Tick. An updated entry goes to each peer whose
        /// QuestInstances entry for that index has the same QuestSequence, and its IsUpdated flag
        /// is then cleared. CreateRadiusTriggerForQuest sets IsUpdated and IsActivated when a
        /// player walks into range.
        /// </summary>
        public List<QuestObjects> QuestObjects = new();
        public Dictionary<uint, QPEventData> publicEvents = new();
        public EventQuestsContainer.E01F_Fasnacht parade;
        /// <summary>
        /// Guarded by locking the list itself; PruneCharGenSlots drops the slots whose actorID no
        /// longer has a connected peer.
        /// </summary>
        public List<CharGenSlots> chargenSlots = new();

        /// <summary>
        /// Holds at most one event runtime per quest index. RetireEventQuest removes an entry only
        /// when both the key and the stored runtime match, so a newer runtime registered under the
        /// same index survives a late retire of the old one.
        /// </summary>
        public ConcurrentDictionary<FormIDRemapper.FormIndexLists.Quests, EventQuestBase> ActiveEventQuests = new();
        /// <summary>
        /// Keyed by quest form id rather than per player. CreateInstanceAndStoreQuest uses TryAdd,
        /// so the first runtime for a form id stays registered. The DailyOps rebuild path
        /// overwrites the entry instead.
        /// </summary>
        public ConcurrentDictionary<uint, QuestBase> ActivePrivateQuests = new();
        public ConcurrentDictionary<FormIDRemapper.FormIndexLists.Quests, EventRootMarkerData> PublicEventQuestsRootMarkers = new();
        /// <summary>
        /// Keyed by eventRoot + pooled instance id. GetQuestComponents streams these objects to
        /// peers, and ReleaseQuestInstance disposes them and removes them from peers.
        /// </summary>
        public ConcurrentDictionary<uint, TesObject> NetworkQuestObjects = new();
        /// <summary>
        /// Records the world timestamp at which Tick first saw an event quest report
        /// ReadyForCleanUp, which is the start of its grace window. RetireEventQuest drops the
        /// entry whichever path called it.
        /// </summary>
        private readonly ConcurrentDictionary<EventQuestBase, uint> retiringEvents = new();
        /// <summary>
        /// Base for network quest object ids: instance 0x15 becomes 0xFE800015.
        /// ReleasePlayerQuestInstances subtracts it again to get back the pool id.
        /// </summary>
        private readonly uint eventRoot = 0xFE800000;
        /// <summary>
        /// Quest indexes that are always reported as available daily content. The constructor seeds
        /// it from InitialDailyContent, and only AddDailyContentQuest grows it; duplicates are
        /// ignored.
        /// </summary>
        private readonly List<FormIDRemapper.FormIndexLists.Quests> dailyContent = new();
        private readonly object dailyContentLock = new();
        private readonly ConcurrentDictionary<FormIDRemapper.FormIndexLists.Quests, string> PublicEventPlayList = new();
        /// <summary>
        /// Filled by the constructor's background reflection scan. Until that scan finishes, these
        /// lists are empty and CreateForPeer finds nothing.
        /// </summary>
        public List<System.Type> eventQuestClasses = new();
        public List<System.Type> questClasses = new();

        /// <summary>
        /// Every service this class touches (queueing, pools, timers, data, actors, story tellers)
        /// is reached through this reference.
        /// </summary>
        private readonly WorldStateService world;

        private const int ChallengeWorldtypeAny = 0;
        /// <summary>
        /// Together with ChallengeWorldtypeAny, this filters the daily/weekly challenge pool that
        /// SendChallenges queries from the CHAL records.
        /// </summary>
        private const int ChallengeCategoryScore = 8;
        /// <summary>
        /// Maximum number of challenges SelectRotation returns for each rotation. It can return
        /// fewer when the pool has fewer distinct tracked stats.
        /// </summary>
        private const int DailyChallengeCount = 5;
        private const int WeeklyChallengeCount = 5;
        /// <summary>
        /// Delay before DeliverRewardPopup calls its send action, after the inventory has been
        /// flushed once right away.
        /// </summary>
        public const double RewardPopupDelaySeconds = 1.5;

        /// <summary>
        /// Appears both as an entry in the daily lists and as the QuestIndex header of every
        /// LargeDataDailyContent payload built here.
        /// </summary>
        private const uint DailyContentQuest = 1577;

        /// <summary>
        /// Startup contents of dailyContent, added by the constructor's background task.
        /// </summary>
        private static readonly uint[] InitialDailyContent = { 18, 70, 84, 131, 139, 141, DailyContentQuest };

        /// <summary>
        /// Sent by SendDailyQuests on top of dailyContent. The duplicated DailyContentQuest entry
        /// collapses because BuildDailyContentList merges everything into a HashSet.
        /// </summary>
        private static readonly uint[] DailyQuestIndexes =
        {
            18, 70, 84, 131, 139, 141, 178, 199, 234, 240, 244, 253, 254, 263, 274, 296, 309, 319, 408, 409, 410,
            891, 892, 928, 929, 1119, 1124, 1131, 1137, DailyContentQuest, DailyContentQuest
        };

        // quest index, arValue
        private static readonly (ushort Quest, byte ArValue)[] InQuestEvents =
        {
            (238, 0), (230, 1), (408, 5), (409, 4), (410, 2), (360, 1), (1001, 1), (997, 1), (1033, 0), (684, 0),
            (739, 1), (1052, 0), (959, 0), (604, 1), (605, 1), (1271, 0), (912, 1), (34, 0), (261, 1), (331, 1),
            (84, 2), (382, 0), (111, 1), (3, 0), (133, 1), (932, 1), (933, 1), (172, 2), (893, 1), (926, 1),
            (898, 1), (973, 0), (162, 13), (535, 0), (83, 0), (956, 0), (913, 1), (158, 1), (480, 1), (481, 1),
            (482, 1), (483, 1), (195, 1), (1019, 1), (541, 2), (254, 3), (671, 5), (916, 1), (1062, 0), (998, 1),
            (725, 0), (726, 0), (727, 0), (737, 1), (152, 1), (235, 46), (362, 1), (427, 0), (487, 1), (141, 2),
            (793, 1), (794, 1), (757, 1), (537, 0), (538, 0), (539, 0), (1616, 0), (53, 0), (629, 2), (572, 1),
            (573, 1), (449, 1), (533, 0), (1201, 0), (1025, 2), (463, 1), (464, 1), (1038, 1), (185, 1), (999, 0),
            (915, 1), (315, 1), (8, 1), (929, 7), (963, 1), (296, 2), (669, 0), (995, 1), (206, 1), (996, 1),
            (294, 2), (244, 1), (223, 1), (25, 1), (1133, 0), (1134, 1), (457, 1), (459, 1), (646, 1), (647, 1),
            (648, 1), (145, 1), (650, 1), (651, 1), (652, 1), (653, 1), (654, 1), (139, 1), (174, 0), (657, 1),
            (658, 1), (659, 1), (109, 1), (55, 1), (372, 0), (374, 1), (641, 1), (180, 1), (1104, 1), (865, 1),
            (1040, 1), (556, 1), (18, 0), (101, 1), (906, 1), (240, 1), (947, 1), (713, 0), (714, 1), (927, 1),
            (748, 1), (1041, 1), (176, 1), (63, 1), (891, 1), (892, 1), (1577, 1), (1544, 0), (969, 0), (1380, 1),
            (1322, 0), (1124, 0), (1102, 1), (1100, 0), (761, 1), (555, 1), (763, 1), (274, 0), (234, 1), (1039, 1),
            (1037, 1), (1032, 1), (992, 0), (764, 2), (263, 4), (236, 1), (79, 0), (655, 1), (48, 23), (934, 1),
            (928, 17), (923, 1), (721, 1), (656, 1), (319, 1), (989, 1), (334, 1), (649, 1), (488, 1), (253, 0),
            (288, 0), (990, 1), (31, 0), (131, 4), (991, 1), (178, 5), (309, 1)
        };

        /// <summary>
        /// Each id here is tracked by EnableMarkersActivate with the same resource id, base id and
        /// transform.
        /// </summary>
        private static readonly uint[] MarkerEntityIds =
        {
            4123231, 4146947, 4148512, 4148513, 4177723, 4189776, 4213413, 4213414, 4213415, 4213416,
            4235498, 4235499, 4342996, 4343137, 5804341, 5821371, 5822712, 5858659, 5861205, 5862110,
            5868163, 5870926, 5870927, 5870928, 5871683, 5871684, 5871685, 5884808, 5884810, 5884811,
            5887267, 5918821, 5920897, 5990451, 6065808, 6105850, 6106044
        };

        /// <summary>
        /// Eleven flag values. EventMarker turns each one into a MapMarkerFlags entry that shares a
        /// single form id.
        /// </summary>
        private static readonly byte[] EventMarkerFlags = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 12 };

        /// <summary>
        /// The background task below fills the class lists and the daily seed. Callers that need
        /// questClasses or eventQuestClasses right after construction can find them still empty.
        /// </summary>
        public QuestManager(WorldStateService worldState)
        {
            Logging.Write(LogLevel.DEBUG, "Quest Service initializing... ");
            world = worldState;

            // When a peer leaves, its entity id is purged from every registered event quest
            // runtime. Null runtimes are skipped by the null-conditional call.
            world.ActorManager.PeerRemoved += (session, entityId) =>
            {
                foreach (var eventQuest in ActiveEventQuests.Values)
                    eventQuest?.PurgePlayer(entityId);
            };

            // Reflection over the whole assembly runs off the constructor thread. An exception is
            // logged and leaves whatever was filled before it.
            SafeTask.Start(() =>
            {
                try
                {
                    foreach (var index in InitialDailyContent)
                        dailyContent.Add((FormIDRemapper.FormIndexLists.Quests)index);

                    // IsSubclassOf walks the full inheritance chain, so indirect subclasses count;
                    // abstract types and non-classes are filtered out.
                    eventQuestClasses = Assembly.GetExecutingAssembly().GetTypes()
                        .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(EventQuestBase)))
                        .ToList().Distinct().ToList();

                    questClasses = Assembly.GetExecutingAssembly().GetTypes()
                        .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(QuestBase)))
                        .ToList().Distinct().ToList();
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.ERROR, "Error during QuestManager Initialization :: {0}", ex);
                }
            });
        }

        // Side-effect dispatch: every active quest runtime that implements
        // IQuestObjectHooks gets to react to the objects the player touches, so new quests
        // add hook implementations without QuestManager growing a branch per case.
        // Private quests come first, event quests after them.
        private IEnumerable<IQuestObjectHooks> QuestObjectHooks =>
            ActivePrivateQuests.Values.OfType<IQuestObjectHooks>()
                .Concat(ActiveEventQuests.Values.OfType<IQuestObjectHooks>());

        // Lifecycle hooks. A quest instance can only react to a world object once
        // that object has been spawned.  Iterate and test, no early exit. We want
        // every active quest to see the spawn, not just the first one that claims it.
        public void NotifyQuestObjectSpawned(TesObject obj)
        {
            // A null object is dropped before any hook sees it.
            if (obj == null)
                return;

            foreach (var hooks in QuestObjectHooks)
                hooks.OnObjectSpawned(obj);
        }

        // Returns true if any quest runtime handled the activation; the caller can then
        // skip its own side-effect script RMI (LocRef target scan, activator scan).
        public bool TryQuestActivation(Actor actor, TesObject obj)
        {
            // Any stops at the first hook that returns true, so hooks later in the order (private
            // runtimes come before event runtimes) are not called. A null object returns false
            // without asking any hook.
            return obj != null && QuestObjectHooks.Any(hooks => hooks.OnObjectActivated(actor, obj));
        }

        // Asks active quest runtimes about an object's keyword membership before the
        // caller falls back to the raw ESM keyword list. Returns the first quest's
        // verdict so a quest can override CELL/record keywords; null means no quest
        // claims the object and the caller should consult the ESM record as usual.
        public bool? QuestObjectHasKeyword(TesObject obj, uint objForm, uint keyword)
        {
            // The first non-null answer wins. Because private runtimes are enumerated first, a
            // private quest's answer takes precedence over an event quest's.
            foreach (var hooks in QuestObjectHooks)
            {
                bool? v = hooks.ObjectHasKeyword(obj, objForm, keyword);

                if (v != null)
                    return v;
            }

            return null;
        }

        // The quest runtime's verdict: true pass, false blocked, null "I don't
        // manage this gate" so the caller falls through to its ESM proofs.
        public bool? QuestGatePassage(Actor actor, TesObject gate)
        {
            // Same first-non-null rule as the keyword query. Example: the private runtime returns
            // null and the event runtime returns false, so passage is refused.
            foreach (var hooks in QuestObjectHooks)
            {
                bool? v = hooks.GatePassage(actor, gate);

                if (v != null)
                    return v;
            }

            return null;
        }

        // Quest-data-driven RMI dispatch. The first active quest runtime that
        // handles the RMI claims it.
        public bool TryQuestScriptRMI(AccountSession session, string scriptName, string functionName, uint entityId)
        {
            // Any stops at the first runtime that returns true. No other runtime sees the RMI, so
            // two quests cannot both act on one call.
            return QuestObjectHooks.Any(hooks =>
                hooks.OnScriptRMI(session, scriptName, functionName, entityId));
        }


        public void PruneCharGenSlots()
        {
            // Lock on the list itself, matching any other code that locks chargenSlots.
            lock (chargenSlots)
                chargenSlots.RemoveAll(item => !world.ActorManager.HasPeer(item.actorID));
        }

        /// <summary>
        /// Sends an InstanceAssigned quest-data transfer, reserves a private slot, then sends a
        /// second type 8 event through InvokeQuest. It records the slot in the component and stores
        /// a new QuestInstance. If the actor already holds an instance for this index, TryAdd keeps
        /// the old entry, and the returned struct is not the stored one.
        /// </summary>
        public QuestInstance CreateQuestInstance(AccountSession session, FormIDRemapper.FormIndexLists.Quests questIndex, ushort stage, uint flags, List<short> EventType, List<short> Objectives, List<short> ObjectiveStates, List<Alias> questAliases, List<TextVarVal> questText,
            byte announcestate = 0x00, byte stageitem = 0x00, uint initialeventtype = 0x00, uint currentRadiantID = 0x00, uint arvalue1 = 0x00, bool arvalue2 = false, bool arvalue3 = false, ushort lvlogstage = 0x00,
            byte lvstageitem = 0x00, ushort objectiveindex = 0xFFFF, bool hasTimer = false, uint timerValue = 0x00, bool incrementTimer = false, bool pauseTimer = false, uint pauseTime = 0x00, bool active = true, bool existingInstance = false)
        {
            var actor = session.ActiveActor;
            // A fresh id from the QUEST pool. It stays taken until ReleaseQuestInstance marks it
            // available again.
            var instanceid = GetQuestInstanceId();
            // Resolves to 0 when the enum member has no description attribute; the instance is
            // still created with form id 0.
            var quest = GetQuestFormId(questIndex);

            Logging.Write(LogLevel.EVIL, "OUT CreateQuestInstance -> player 0x{0:X8} quest {1} (0x{2:X8}) inst 0x{3:X8} stage {4} flags 0x{5:X8} aliases[{6}]", actor.EntityId, questIndex, quest, instanceid, stage, flags, FormatAliases(questAliases));

            // The initial transfer carries the aliases and text variables with a timer set 60000
            // ahead of world.Timestamp, the same units the other quest timers here use.
            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>((item) =>
            {
                item.TransferType = LargeDataTransferTypes.QuestData; //Quest Data
                item.DataStream = new LargeDataQuestText //Quest Data
                {
                    Data = new TESQuestInstanceEvent
                    {
                        questKey = new QuestKey
                        {
                            QuestIndex = questIndex,
                            QuestInstanceID = instanceid,
                            ObjectiveIndex = 0xFFFF
                        },
                        Stage = stage,
                        Flags = (QuestFlags)flags,
                        Reserved1 = 0x00,
                        Reserved2 = false,
                        ShowFanfare = false,
                        CurrentRadiantID = 0xFFFFFFFF,
                        TESQuestInstanceEventType = TESQuestInstanceEventType.InstanceAssigned,
                        StageItem = 0,
                        timeManager = new NetworkedTimeManager
                        {
                            hasTimer = true,
                            isPaused = false,
                            IncrementingTimer = false,
                            pauseTime = 0,
                            serverTimeMS = world.Timestamp + 60000,
                        }, //does nothing in public events
                        globalValArray = new List<GlobalValue>(),
                        TextVarValArray = questText,
                        aliasArray = questAliases,
                        OptionalRefHandle = 0xFFFFFFFF, //quest objective
                        totalXPRewarded = 0x00,
                        numberOfRewardItems = 0,
                        RewardItems = new List<RewardItem>(),
                        CurrencyItems = new List<CurrencyItem>(),
                        LastValidLogStage = 32766, //0x7FFE  //idle quest
                        LastValidLogStageItem = 0,
                    },
                };
            }));

            // The slot is chosen after the transfer is queued. FreeQuestSlot returns a slot
            // already holding this index and instance id before it looks for an empty one.
            var slot = FreeQuestSlot(actor, questIndex, instanceid);
            Logging.Write(LogLevel.DEBUG, "Assigning quest for entity {0}, slot {1}, quest {2}", actor.EntityId.ToHex(), slot, questIndex);

            // Type 0x08 InstanceAssigned. arvalue3 is passed as !existingInstance, so fanfare is
            // only requested for new instances, and ShouldShowFanfare still suppresses it while
            // the session restores quests.
            InvokeQuest(actor, instanceid, questIndex, stage, (QuestFlags)flags, 0, 0x08, 0x00, 0x00,
                        false, !existingInstance, 0x7FFE, 0x00, 0xFFFF, questAliases, false, 0, false, null, null, null, null, null, 0);
            actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(slot, questIndex, instanceid, active, true));

            var questinstancestruct = new QuestInstance
            {
                PrivateQuestIndex = (uint)slot,
                QuestFormID = quest,
                Player = actor.EntityId,
                QuestIndex = questIndex,
                CurrentStage = stage,
                Objectives = Objectives,
                QuestSequence = instanceid
            };

            // TryAdd leaves an existing entry for the same quest index untouched rather than
            // overwriting it.
            actor.QuestInstances.TryAdd(questIndex, questinstancestruct);

            return questinstancestruct;
        }

        /// <summary>
        /// Slot 0 is never chosen. The first pass reuses a slot already holding this index and
        /// instance. The second picks the lowest index that no QuestInstance claims and whose
        /// component slot is null, has id 0 or is inactive. Example: instances use {1,2,4} and slot
        /// 3 is empty, so the result is 3.
        /// </summary>
        public static int FreeQuestSlot(Actor actor, FormIDRemapper.FormIndexLists.Quests questIndex, uint instance)
        {
            var privateQuests = actor.GetComponent<PlayerPrivateQuestComponent>()?.PrivateQuests;

            if (privateQuests != null)
            {
                for (var i = 1; i < privateQuests.Length; i++)
                    if (privateQuests[i] != null && privateQuests[i].QuestIndex == questIndex && privateQuests[i].QuestInstanceID == instance)
                        return i;
            }

            var usedSlots = actor.QuestInstances.Values.Select(item => (int)item.PrivateQuestIndex).ToHashSet();
            // Without a component only the QuestInstances claims are checked, against a fixed
            // range of 45 slots.
            var count = privateQuests != null ? privateQuests.Length : 45;

            // If nothing is free, the result is min(instance count + 1, count - 1). For example,
            // 50 instances against 45 slots gives 44, which may share a slot with another quest.
            for (var i = 1; i < count; i++)
                if (!usedSlots.Contains(i) && (privateQuests == null || privateQuests[i] == null || privateQuests[i].QuestInstanceID == 0 || !privateQuests[i].Active))
                    return i;

            //our last resort
            return Math.Min(actor.QuestInstances.Count + 1, count - 1);
        }

        /// <summary>
        /// Flushes inventory right away and again just before send runs 1.5 seconds later. The
        /// delayed flush means items granted during the delay reach the client before the popup.
        /// </summary>
        public void DeliverRewardPopup(Actor actor, Action send)
        {
            if (actor?.Session == null || send == null)
                return;

            world.Inventories.FlushTo(actor);
            world.TimerService.CreateTimer(RewardPopupDelaySeconds, _ =>
            {
                // The player may have disconnected during the delay; in that case the popup is
                // dropped without sending.
                if (actor.Session == null)
                    return;

                world.Inventories.FlushTo(actor);
                send();
            }, false, false, false);
        }

        /// <summary>
        /// Compares squared horizontal distance only; Z is ignored. Example: actor at (3,4) and
        /// marker at (0,0) with radius 5 gives 25 &lt;= 25, so true. A different LocationId returns
        /// false at any distance.
        /// </summary>
        public bool InEventRadius(AccountSession session, Vector3 markerPos, uint markerLocation, uint radius)
        {
            if (session.ActiveActor.LocationId == markerLocation)
            {
                var peerPos = new Vector2(session.ActiveActor.Position.X, session.ActiveActor.Position.Y);
                if (MathF.Pow(peerPos.X - markerPos.X, 2) + MathF.Pow(peerPos.Y - markerPos.Y, 2) <= MathF.Pow(radius, 2))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one TESQuestInstanceEvent as a quest-data transfer. Null list arguments become
        /// empty lists, so the byte-sized counts match the arrays. A completed flag is also
        /// recorded against the actor and credited to the challenge tracker once.
        /// </summary>
        public void InvokeQuest(Actor actor, uint questInstanceId, FormIDRemapper.FormIndexLists.Quests questIndex, ushort stage, QuestFlags flags, byte stageitem = 0x00, uint eventtype = 0x06, uint currentRadiantID = 0x00, uint arvalue1 = 0x00,
            bool arvalue2 = false, bool arvalue3 = false, ushort lvlogstage = 0x00, byte lvstageitem = 0x00, ushort objectiveindex = 0xFFFF, List<Alias>? aliases = null, bool timerEnabled = false, uint time = 0, bool incrementTimer = false,
            List<TextVarVal>? textvals = null, List<RewardItem>? rewards = null, List<CurrencyItem>? currency = null, List<GlobalValue>? globalvals = null, Action callback = null, uint totalXPRewarded = 0x00)
        {
            // With no actor, nothing is sent and any completion is not recorded.
            if (actor == null)
                return;

            // Type 8 InstanceAssigned without aliases for an instance the player already
            // holds is logged loudly together with its caller.
            if (eventtype == 0x08 && (aliases == null || aliases.Count == 0))
            {
                if (actor.QuestInstances.ContainsKey(questIndex))
                {
                    // Logging only: the event is still sent. The first two stack lines are skipped
                    // to hide the trace machinery, and at most ten caller frames are printed.
                    Logging.Write(LogLevel.WARN,
                        $"QuestManager: InstanceAssigned for {questIndex} inst 0x{questInstanceId:X8} with no aliases from:\n" +
                        string.Join("\n", Environment.StackTrace.Split('\n').Skip(2).Take(10)));
                }
            }

            // Defaults are applied before the counts are taken, so every size field below reflects
            // an actual list.
            textvals ??= new List<TextVarVal>();
            aliases ??= new List<Alias>();
            rewards ??= new List<RewardItem>();
            currency ??= new List<CurrencyItem>();
            globalvals ??= new List<GlobalValue>();

            // Fanfare = the quest side-panel popup. It is only shown when requested, and a
            // type 8 InstanceAssigned stays silent while the session is restoring its quests.
            var showFanfare = ShouldShowFanfare(actor.Session, eventtype, arvalue3);

            Logging.Write(LogLevel.EVIL, "OUT InvokeQuest -> player 0x{0:X8} quest {1} inst 0x{2:X8} type {3}({4}) stage {5} flags 0x{6:X8} obj {7} lvLogStage {8} fanfare {9} aliases[{10}]", actor.EntityId, questIndex, questInstanceId, (TESQuestInstanceEventType)eventtype, eventtype, stage, (uint)flags, objectiveindex, lvlogstage, showFanfare, FormatAliases(aliases));

            // Record the completion once per quest and credit the challenge tracker for it.
            if (flags.HasFlag(QuestFlags.Completed))
            {
                // Resolved before taking the lock. A result of 0 means the enum has no
                // description, and the challenge credit is then skipped.
                var questFormId = GetQuestFormId(questIndex);
                var freshlyAdded = false;
                // Lock on the actor's completed list so that two completion events arriving
                // together add the index once and credit the challenge once.
                lock (actor.completedQuestIndexes)
                {
                    var idx = (uint)questIndex;
                    if (!actor.completedQuestIndexes.Contains(idx))
                    {
                        actor.completedQuestIndexes.Add(idx);
                        freshlyAdded = true;
                    }
                }
                // Only the first completion of an index credits challenges. Repeated completion
                // events for the same quest are recorded but do not count again.
                if (freshlyAdded && questFormId != 0)
                    world.ChallengeManager.OnQuestCompleted(actor.EntityId, questFormId);
            }
            
            // Every size field is a byte cast of its list's Count, so a list of 256 entries
            // reports 0. Reserved1 and Reserved2 carry arvalue1 and arvalue2 unchanged.
            world.QueueService.Queue(actor.Session, MessageTransformer.New<StartLargeDataTransferMsg>((item) =>
            {
                item.TransferType = LargeDataTransferTypes.QuestData;
                item.DataStream = new LargeDataQuestText //Quest Data
                {
                    Data = new TESQuestInstanceEvent
                    {
                        TESQuestInstanceEventType = (TESQuestInstanceEventType)eventtype,
                        questKey = new QuestKey
                        {
                            QuestIndex = questIndex,
                            QuestInstanceID = questInstanceId,
                            ObjectiveIndex = objectiveindex
                        },
                        Flags = flags,
                        CurrentRadiantID = currentRadiantID,
                        Stage = stage,
                        StageItem = stageitem,
                        LastValidLogStage = lvlogstage,
                        LastValidLogStageItem = lvstageitem,
                        timeManager = new NetworkedTimeManager
                        {
                            hasTimer = timerEnabled,
                            isPaused = false,
                            IncrementingTimer = incrementTimer,
                            pauseTime = 0,
                            serverTimeMS = world.Timestamp + time,
                        }, //does nothing in public events
                        globalValArray = globalvals,
                        globalValArraySize = (byte)globalvals.Count,
                        aliasArraySize = (byte)aliases.Count,
                        aliasArray = aliases,
                        TextVarValArray = textvals,
                        textVarValArraySize = (byte)textvals.Count,
                        OptionalRefHandle = 0xFFFFFFFF, //quest objective
                        totalXPRewarded = totalXPRewarded,
                        numberOfRewardItems = (byte)rewards.Count,
                        RewardItems = rewards,
                        CurrencyItems = currency,
                        numberOfCurrencyItems = (byte)currency.Count,
                        Reserved1 = arvalue1,
                        Reserved2 = arvalue2,
                        ShowFanfare = showFanfare,
                    },
                };
            }));

        }

        /// <summary>
        /// Fanfare needs a request, and a type 0x08 event stays silent while the session is
        /// restoring quests. Example: requested type 0x08 during restore gives false; type 0x06
        /// during restore gives true; a null session gives true because null != true.
        /// </summary>
        internal static bool ShouldShowFanfare(AccountSession session, uint eventType, bool requested)
        {
            if (!requested)
                return false;

            return eventType != 0x08 || session?.IsRestoringQuests != true;
        }

        /// <summary>
        /// Always sends with the flag value 0x40000, stage 10 by default and a fixed log stage. The
        /// caller's event type is translated by the switch below, and the callback is handed to the
        /// queue service.
        /// </summary>
        public void SetHUDQuestText(uint questinstance, FormIDRemapper.FormIndexLists.Quests questIndex, AccountSession session, ushort objectiveindex = 0xFFFF, ushort lvlogstage = 0x7F72, uint eventtype = 0x00, uint time = 0,
            List<Alias>? aliases = null, List<TextVarVal>? textvals = null, List<GlobalValue>? globals = null, ushort stage = 10, Action callback = null)
        {
            var peer = session.ActiveActor;
            if (peer == null) return;

            Logging.Write(LogLevel.EVIL, "OUT SetHUDQuestText -> player 0x{0:X8} quest {1} inst 0x{2:X8} stage {3} eventtype {4} obj {5} aliases[{6}]", peer.EntityId, questIndex, questinstance, stage, eventtype, objectiveindex, FormatAliases(aliases));

            textvals ??= new List<TextVarVal>();
            aliases ??= new List<Alias>();
            globals ??= new List<GlobalValue>();

            // SetHUDQuestText drives the small corner objective readout; the requested
            // event type is mapped onto the message event type the client expects.
            uint msgeventtype = 0x06;
            // Unlisted values, including the default 0, keep 0x06. Example: eventtype 0x4 maps to
            // 0x08, so ShouldShowFanfare below suppresses the fanfare during a quest restore.
            switch (eventtype)
            {
                case 0x1:
                    msgeventtype = 0x01; //stage started
                    break;
                case 0x2:
                    msgeventtype = 0x02; //joined quest
                    break;
                case 0x3:
                    msgeventtype = 0x03; //completed
                    break;
                case 0x4:
                    msgeventtype = 0x08; //instanceassigned
                    break;
                case 0x5:
                    msgeventtype = 0x03; //objective completed
                    break;
                case 0x6:
                    msgeventtype = 0x02; //joined quest
                    break;
                case 0x8:
                    msgeventtype = 0x08; //instanceassigned
                    break;
                case 0x0E: // stage started
                    msgeventtype = 0x01; //stage started
                    break;
                case 0xF: // stage completed
                    msgeventtype = 0x01;
                    break;
            }

            // A timer is enabled only for a nonzero time, set that many units past
            // world.Timestamp.
            world.QueueService.Queue(peer.Session, MessageTransformer.New<StartLargeDataTransferMsg>((item) =>
            {
                item.TransferType = LargeDataTransferTypes.QuestData;
                item.DataStream = new LargeDataQuestText //Quest Data
                {
                    Data = new TESQuestInstanceEvent
                    {
                        TESQuestInstanceEventType = (TESQuestInstanceEventType)msgeventtype,
                        questKey = new QuestKey
                        {
                            QuestIndex = questIndex,
                            QuestInstanceID = questinstance,
                            ObjectiveIndex = 0xFFFF
                        },
                        Stage = stage,
                        Flags = (QuestFlags)0x40000, // very important that the HUD quest text flag is set
                        Reserved1 = 0x00,
                        Reserved2 = false,
                        ShowFanfare = ShouldShowFanfare(session, msgeventtype, true),
                        CurrentRadiantID = 0,
                        StageItem = 0, //0 = objecive, 255 means stage
                        timeManager = new NetworkedTimeManager
                        {
                            hasTimer = time != 0,
                            isPaused = false,
                            IncrementingTimer = false,
                            pauseTime = 0,
                            serverTimeMS = world.Timestamp + time,
                        }, //does nothing in public events
                        globalValArraySize = (byte)globals.Count,
                        globalValArray = globals,
                        aliasArraySize = (byte)aliases.Count,
                        aliasArray = aliases,
                        TextVarValArray = textvals,
                        textVarValArraySize = (byte)textvals.Count,
                        OptionalRefHandle = 0xFFFFFFFF, //quest objective
                        totalXPRewarded = 0x00,
                        numberOfRewardItems = 0,
                        RewardItems = new List<RewardItem>(),
                        CurrencyItems = new List<CurrencyItem>(),
                        LastValidLogStage = 0x7FFE,  //idle quest
                        LastValidLogStageItem = 0
                    },
                };
            }), callback);
        }
        
        /// <summary>
        /// Wraps the current targets in a single TargetList. A null session sends nothing, and null
        /// lists are sent as empty lists.
        /// </summary>
        public void UpdateQuestTargetList(AccountSession session, List<LargeDataQuestTargetUpdate.Target> currentTargets, List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets)
        {
            if (session == null)
                return;

            // The log line treats a missing actor or missing lists as zero counts, so it never
            // throws before the message is queued.
            Logging.Write(LogLevel.EVIL, "OUT UpdateQuestTargetList -> player 0x{0:X8} targets[{1}] removed[{2}] :: {3}",
                session.ActiveActor?.EntityId ?? 0, currentTargets?.Count ?? 0, removedTargets?.Count ?? 0,
                FormatTargets(currentTargets));

            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>((item) =>
            {
                item.TransferType = LargeDataTransferTypes.TargetListUpdate;
                item.DataStream = new LargeDataQuestTargetUpdate
                {
                    TargetLists = new List<LargeDataQuestTargetUpdate.TargetList>()
                    {
                        new LargeDataQuestTargetUpdate.TargetList
                        {
                            Targets = currentTargets ?? new List<LargeDataQuestTargetUpdate.Target>(),
                        }
                    },
                    RemovedTargets = removedTargets ?? new List<LargeDataQuestTargetUpdate.RemovedTarget>(),
                };
            }));
        }

        /// <summary>
        /// Extends the caller's list in place by repeating its last value. Example: [1,2] padded to
        /// 4 becomes [1,2,2,2]. An empty list is left empty because there is no value to repeat.
        /// </summary>
        private static void PadToCount(List<short> list, int count)
        {
            if (list.Count == 0)
                return;

            var last = list[list.Count - 1];
            while (list.Count < count)
                list.Add(last);
        }
        
        /// <summary>
        /// Sends one batched objective message whose three parallel columns must have equal length,
        /// optionally followed by a TESQuestEvent. The columns passed in are modified in place when
        /// padded.
        /// </summary>
        public void GetBGSQuestObjectiveInstanceEventBatchedEventMsg(Actor actor, uint questInstanceId, FormIDRemapper.FormIndexLists.Quests questIndex, List<short> EventType, List<short> Objectives, List<short> ObjectiveStates, byte announcestate = 0x00, bool timer = false, uint time = 0, Action callback = null, byte progressMeter = 255, bool incrementingTimer = false, bool emitQuestEvent = true)
        {
            Logging.Write(LogLevel.EVIL, "OUT BGSQuestObjectiveBatch -> player 0x{0:X8} quest {1} inst 0x{2:X8} announce {3} count {4} events[{5}] indices[{6}] states[{7}]", actor?.EntityId ?? 0, questIndex, questInstanceId, announcestate, Objectives?.Count ?? 0, string.Join(",", EventType ?? new List<short>()), string.Join(",", Objectives ?? new List<short>()), string.Join(",", ObjectiveStates ?? new List<short>()));

            EventType ??= new List<short>();
            Objectives ??= new List<short>();
            ObjectiveStates ??= new List<short>();

            // len is the longest column. Example: events [4], indices [1,2,3], states [1,1] give
            // len 3, and after padding events become [4,4,4] and states [1,1,1].
            var len = Math.Max(EventType.Count, Math.Max(Objectives.Count, ObjectiveStates.Count));
            if (len == 0)
                return;

            // every list must carry the same number of entries; a short or empty list makes the client read past the buffer and crash
            // Pad length mismatch with last value, drop actually empty cols.
            if (EventType.Count != len || Objectives.Count != len || ObjectiveStates.Count != len)
            {
                // A column with no entries cannot be padded, so the whole batch is dropped rather
                // than sent with a column length of zero.
                if (EventType.Count == 0 || Objectives.Count == 0 || ObjectiveStates.Count == 0)
                {
                    Logging.Write(LogLevel.ERROR, "BGSQuestObjectiveBatch for quest {0} inst 0x{1:X8} has an empty column (events={2} indices={3} states={4}) — dropping batch to avoid client crash",
                        questIndex, questInstanceId, EventType.Count, Objectives.Count, ObjectiveStates.Count);
                    return;
                }
                Logging.Write(LogLevel.ERROR, "BGSQuestObjectiveBatch length mismatch for quest {0} inst 0x{1:X8} (events={2} indices={3} states={4}) — padding to {5} to avoid client crash",
                    questIndex, questInstanceId, EventType.Count, Objectives.Count, ObjectiveStates.Count, len);
                PadToCount(EventType, len);
                PadToCount(Objectives, len);
                PadToCount(ObjectiveStates, len);
            }

            // The session check comes after validation, so a batch for an offline player still
            // gets its length-mismatch log before returning.
            if (actor?.Session == null)
                return;

            world.QueueService.Queue(actor.Session, MessageTransformer.New<BGSQuestObjectiveInstanceEventBatchedEventMsg>((item) =>
            {
                item.ProgressMeter = progressMeter;
                item.QuestInstanceID = questInstanceId;
                item.QuestIndex = questIndex;
                item.AnnounceState = announcestate;
                // uint.MaxValue is used as the shared-from player id for every batch sent here.
                item.SharedFromPlayerID = uint.MaxValue;
                item.timeManager = new NetworkedTimeManager
                {
                    hasTimer = timer,
                    isPaused = false,
                    IncrementingTimer = incrementingTimer,
                    pauseTime = 0,
                    serverTimeMS = world.Timestamp + time,
                }; //does nothing in public events
                item.BGSQuestObjectiveInstanceEventType = EventType;
                item.ObjectiveIndices = Objectives;
                // ConvertAll builds a new enum-typed list; the padded short list passed in is not
                // attached to the message.
                item.QuestObjectiveStates = ObjectiveStates.ConvertAll(s => (QuestObjectiveState)s);
            }), callback);

            // incrementingTimer above drives the HUD count-up; the quest event below is the other half
            if (!emitQuestEvent)
                return;

            // Objectives[0] exists here because every column holds len > 0 entries by now. The
            // quest event reuses the first objective index of the batch.
            world.QueueService.Queue(actor.Session, MessageTransformer.New<TESQuestEventEventMsg>((item) =>
            {
                item.arValue = 0;
                item.TESQuestEventType = 0;
                item.Questkey = new QuestKey
                {
                    ObjectiveIndex = (ushort)Objectives[0],
                    QuestIndex = questIndex,
                    QuestInstanceID = questInstanceId,
                };
            }));
        }

        /// <summary>
        /// Log-only formatting: null or empty returns an empty string, otherwise each alias appears
        /// as id=entity/form in hex.
        /// </summary>
        private static string FormatAliases(List<Alias> aliases)
        {
            if (aliases == null || aliases.Count == 0)
                return "";

            return string.Join(" ", aliases.Select(a => $"0x{a.AliasId:X}=ent:0x{a.EntityId:X8}/form:0x{a.FormID:X8}"));
        }

        /// <summary>
        /// Log-only formatting; it returns "none" so an empty update is visible in the log.
        /// </summary>
        private static string FormatTargets(List<LargeDataQuestTargetUpdate.Target> targets)
        {
            if (targets == null || targets.Count == 0)
                return "none";

            return string.Join(" | ", targets.Select(t =>
                $"obj {t._QuestKey?.ObjectiveIndex} inst {t.TargetInstanceID} refs[" +
                string.Join(",", (t.TargetRefs ?? new List<LargeDataQuestTargetUpdate.TargetRef>())
                    .Select(r => $"0x{r.Target:X8}@{r.FallbackCoords.X:0},{r.FallbackCoords.Y:0}")) +
                "]"));
        }

        /// <summary>
        /// The component is enabled before UpdateComponent runs so the update has something to
        /// write to. The script snapshot component is ensured afterwards.
        /// </summary>
        public void AnimateObject(TesObject obj, string animEventStr, string progressController, float progress = 0f, float duration = 0f, bool reverse = false)
        {
            if (!obj.HasComponent<AnimationProgressComponent>())
                obj.EnableComponent<AnimationProgressComponent>();

            obj.UpdateComponent<AnimationProgressComponent>((item) =>
            {
                item.AnimEventStr = animEventStr;
                item.ProgressController = progressController;
                item.Duration = duration;
                item.Progress = progress;
                item.Reverse = reverse;
            });

            if (!obj.HasComponent<ScriptObjectSnapshotComponent>())
                obj.EnableComponent<ScriptObjectSnapshotComponent>();
        }

        /// <summary>
        /// Entity id 0 is rejected with null, so callers must check the result. The object is
        /// tracked in the Mojave worldspace whatever locationId is passed, and the core snapshot is
        /// then given the scale, pack-in ids, count and marker flag.
        /// </summary>
        public TesObject CreateSimpleObject(uint entityId, uint resourceId, uint baseId, float scale, Vector3 angle, Vector3 transform, uint locationId = WorldStateService.Appalachia, short count = 1, uint packInCell = 0x00, uint packInRefId = 0x0, bool ismarker = false)
        {
            if (entityId == 0) return null;

            var newobject = world.ObjectManager.TrackObject(entityId, resourceId, baseId, true, angle, transform, locationId, WorldSpaceSignature.Mojave, 1f, false, false, 0L, true);

            newobject.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.Scale = scale;
                item.OriginalPackInRefFormID = packInRefId;
                item.SourcePackInID = packInCell;
                item.Count = count; // small arms ammo and food items
                item.IsMarker = ismarker;
            });

            return newobject;
        }

        public void RemoveObject(uint entityId, uint resourceId, uint baseId)
        {
            // Forwards to the object manager with its final flag set to false.
            world.ObjectManager.RemoveObject(entityId, resourceId, baseId, false);
        }

        // Respawn point from whichever active DailyOps_Mode01_Quest this player has joined.
        // Returns false if no DailyOps_Mode01_Quest is active, or the player isn't
        // in one.
        public bool TryGetDailyOpRespawn(Actor player, out Vector3 pos, out uint loc)
        {
            pos = default;
            loc = 0;
            if (player == null) return false;
            // The first DailyOps_Mode01_Quest that contains the player and yields a respawn wins.
            // A runtime that contains the player but fails still writes pos and loc through its
            // out parameters, and the scan continues.
            foreach (var q in ActivePrivateQuests.Values)
            {
                if (q is DailyOps_Mode01_Quest doq && doq.ContainsPlayer(player.EntityId))
                    if (doq.TryGetRespawn(player, out pos, out loc))
                        return true;
            }
            return false;
        }

        public void DeathFromAbove(AccountSession session, Vector3 nukepoint = default, bool babylon = false, Vector2 originalNukePoint = default, uint silo = 0)
        {
            // Builds a fresh EN07_MQ_FleeBlast each call and runs it directly; it is not added to
            // ActivePrivateQuests, so Tick does not drive it.
            var runquest = new EN07_MQ_FleeBlast(world);
            runquest.RunQuest(session, nukepoint, silo, babylon, originalNukePoint);
        }

        /// <summary>
        /// Debug helper that reuses or creates a questInstances entry, then sends a raw quest
        /// event, a quest instance event with fanfare requested, HUD text, and a slot update.
        /// </summary>
        public void QuestEventTester(AccountSession session, Actor actor, FormIDRemapper.FormIndexLists.Quests questindex, ushort stage, uint eventtype)
        {
            Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} quest event test started");
            var instanceid = uint.MaxValue;
            var instancepresent = false;

            // Matches on quest index only, without a break, so with several entries the last one's
            // sequence is used.
            foreach (var instances in questInstances)
            {
                if (instances.QuestIndex == questindex)
                {
                    instanceid = instances.QuestSequence;
                    instancepresent = true;
                    Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} found quest instance {instances.QuestSequence} ");
                }
            }

            if (!instancepresent)
            {
                // A new entry is recorded in questInstances but not in actor.QuestInstances, so
                // ReleasePlayerQuestInstances finds it through the Player field.
                instanceid = GetQuestInstanceId();
                questInstances.Add(new QuestInstance { QuestIndex = questindex, QuestSequence = instanceid, Player = actor.EntityId });
                Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} created new quest sequence");
            }

            world.QueueService.Queue(actor.Session, MessageTransformer.New<TESQuestEventEventMsg>((item) =>
            {
                item.arValue = 0;
                item.TESQuestEventType = (TESQuestEventType)eventtype;
                item.Questkey = new QuestKey
                {
                    ObjectiveIndex = 65535,
                    QuestIndex = questindex,
                    QuestInstanceID = instanceid,
                };
            }));

            Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} sending quest msg, type {eventtype}");

            // arvalue2 and arvalue3 are both true, so fanfare is requested. The caller's eventtype
            // is forwarded unchanged, including whether it is 0x08.
            InvokeQuest(actor, instanceid, questindex, stage, (QuestFlags)0x200ACA1, 0x00,
                        eventtype, 0x01, 0x00, true, true);

            SetHUDQuestText(instanceid, questindex, session);

            // Slot 10 is written directly rather than found through FreeQuestSlot, so it can
            // overwrite another quest in that slot.
            actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(10, questindex, instanceid, true, true));
        }

        public void QuestObjectiveTester(AccountSession session, Actor actor, short objevt, short objstatus)
        {
            Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} quest event test started");

            var DeathFromAboveQuestIndex = FormIDRemapper.FormIndexLists.Quests.DeathFromAbove;
            var instanceid = uint.MaxValue;
            var instancepresent = false;

            foreach (var instances in questInstances)
            {
                if (instances.QuestIndex == DeathFromAboveQuestIndex)
                {
                    instanceid = instances.QuestSequence;
                    instancepresent = true;
                    Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} found quest instance {instances.QuestSequence} ");
                }
            }

            if (!instancepresent)
            {
                instanceid = GetQuestInstanceId();
                questInstances.Add(new QuestInstance { QuestIndex = DeathFromAboveQuestIndex, QuestSequence = instanceid, Player = actor.EntityId });
                Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} created new quest sequence");

            }

            // One-entry batch for objective index 0x0A with announce state 1; the batch method
            // then also sends the follow-up quest event.
            GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, DeathFromAboveQuestIndex, new List<short>() { objevt }, new List<short>() { 0x0A }, new List<short>() { objstatus }, 0x1, false, 0, null);
            Logging.Write(LogLevel.DEBUG, $"Player {actor.EntityId} sent objective update");
            // Writes the same fixed slot 10 as QuestEventTester.
            actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(10, DeathFromAboveQuestIndex, instanceid, true, true));
        }

        public void DropBriefcase(AccountSession session)
        {
            // Everything runs inside a 10 second one-shot timer and reads session.ActiveActor at
            // that moment, so the object lands where the actor stands when the timer fires.
            world.TimerService.CreateTimer(10, (id) =>
            {
                world.DialogueManager.PlayDialog(2611902, session.ActiveActor.EntityId, session.ActiveActor);
                world.DialogueManager.PlayDialog(3082484, session.ActiveActor.EntityId, session.ActiveActor);
                var obj = world.ObjectManager.TrackObject(5390638, 409090897, 48262, true, Vector3.Zero, session.ActiveActor.Position, session.ActiveActor.LocationId,
                    WorldSpaceSignature.Mojave, 1f);

                // Plays the JumpState02 animation event driven by DropSpeed from progress 0 over a
                // duration of 16.6.
                AnimateObject(obj, "JumpState02", "DropSpeed", 0.00f, 16.6f, false);

            }, false, false, false);
        }

        public void SpawnNukeTerminal(AccountSession session)
        {
            // Tracked at the origin first, then moved. The final position keeps X and Y at zero
            // and sets Z 500 above the actor's current cell space Z.
            var nukeobj = world.ObjectManager.TrackObject(3422501, 67358632, 3422500, false, Vector3.Zero, Vector3.Zero, 0,
                    WorldSpaceSignature.Mojave, 1f);

            nukeobj.SetPosition(Vector3.Zero, new Vector3(0, 0, session.ActiveActor.CurrentCellSpace.Z + 500), session.ActiveActor.LocationId, false,
                    true, 1, false, 0x332260, MotionSequence.SetPosition3D);
        }

        /// <summary>
        /// Processes a client quest action request message. Handles message types:
        /// 0 = Update (logged only),
        /// 1 = Reject (mark the quest inactive),
        /// 2 = Confirm (mark the quest active),
        /// 3 = Track (toggle the quest's AlwaysTracked so it shows in the client's quest tracker).
        /// </summary>
        public void ClientQuestActionRequest(AccountSession session, ClientQuestActionRequestMsg msg)
        {
            Logging.Write(LogLevel.DEBUG, $"Player {session.ActiveActor.EntityId.ToHex()} sent quest action request. {msg.ToString()}");
            var getPrivatePlayerQuests = session.ActiveActor.GetComponent<PlayerPrivateQuestComponent>();
            if (getPrivatePlayerQuests != null)
            {
                // msg.Value is treated as a quest instance id and matched against each component
                // slot's QuestInstanceID.
                var quest = getPrivatePlayerQuests.PrivateQuests.Where(item => item?.QuestInstanceID == msg.Value).FirstOrDefault();
                if (quest == null)
                {
                    // When no slot holds the instance but the actor still knows it, the instance
                    // is given the first null or zero-id slot. Array.FindIndex starts at index 0,
                    // unlike FreeQuestSlot, which starts at 1.
                    var instance = session.ActiveActor.QuestInstances.Values.FirstOrDefault(qi => qi?.QuestSequence == msg.Value);
                    var free = Array.FindIndex(getPrivatePlayerQuests.PrivateQuests, item => item == null || item.QuestInstanceID == 0);

                    // An unknown instance, or a full component, is logged and ignored without any
                    // reply to the client.
                    if (instance == null || free < 0)
                    {
                        Logging.Write(LogLevel.DEBUG, $"Quest action {msg.ActionType} for unknown instance 0x{msg.Value:X8} from {session.ActiveActor.EntityId.ToHex()} ignored.");
                        return;
                    }

                    // The adopted slot starts inactive and untracked, so a Confirm in this same
                    // request is what makes it active.
                    session.ActiveActor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(free, instance.QuestIndex, instance.QuestSequence, false, false));
                    instance.PrivateQuestIndex = (uint)free;
                    quest = getPrivatePlayerQuests.PrivateQuests[free];
                }
                // IndexOf compares by reference, so it finds the exact slot object returned by the
                // lookup above.
                var index = Array.IndexOf(getPrivatePlayerQuests.PrivateQuests, quest);
                var active = quest.Active;
                var alwaysTracked = quest.AlwaysTracked;
                // Confirm sets Active, Reject clears it, Track flips AlwaysTracked; any other
                // action only logs and writes back the unchanged values.
                switch(msg.ActionType)
                {
                    case ClientQuestAction.Confirm:
                        Logging.Write(LogLevel.DEBUG, $"Confirming quest for slot {msg.Value} for {session.ActiveActor.EntityId.ToHex()}");
                        active = true;
                        break;
                    case ClientQuestAction.Reject:
                        Logging.Write(LogLevel.DEBUG, $"Rejecting quest for slot {msg.Value} for {session.ActiveActor.EntityId.ToHex()}");
                        if (active == true)
                        {
                            active = false;
                        }

                        break;
                    case ClientQuestAction.Track:
                        Logging.Write(LogLevel.DEBUG, $"Tracking quest for slot {msg.Value} for {session.ActiveActor.EntityId.ToHex()}");
                        if (alwaysTracked)
                            alwaysTracked = false;
                        else
                            alwaysTracked = true;
                        break;
                    default:
                        Logging.Write(LogLevel.DEBUG, $"Unknown update quest for slot {msg.Value} for {session.ActiveActor.EntityId.ToHex()}");
                        break;
                }
                quest.Active = active;
                quest.AlwaysTracked = alwaysTracked;

                // The slot is written back into the array and then the same array is assigned
                // again inside UpdateComponent, so the component receives the edited array.
                getPrivatePlayerQuests.PrivateQuests[index] = quest;

                session.ActiveActor.UpdateComponent<PlayerPrivateQuestComponent>((item) =>
                {
                    item.PrivateQuests = getPrivatePlayerQuests.PrivateQuests;
                });
            }

        }

        public void SendInQuestEvents(AccountSession session)
        {
            // One TESQuestEvent per table entry, with only the arValue varying; instance
            // 0xFFFFFFFF, objective 0xFFFF and event type 0 come from TESQuestEventEvent's
            // defaults.
            foreach (var (quest, arValue) in InQuestEvents)
                TESQuestEventEvent(session, (FormIDRemapper.FormIndexLists.Quests)quest, arvalue: arValue);
        }


        /// <summary>
        /// Send the initial chargen quests when a client reaches character generation.
        /// </summary>
        private void SendLoadInQuests(AccountSession session)
        {
            var actor = session.ActiveActor;
            if (actor == null)
                return;

            // Each chargen quest gets its own pooled id and a type 0x08 event with fanfare
            // requested, then a questInstances record with a fixed form id. Neither is placed in
            // actor.QuestInstances or a component slot.
            var questIndex = FormIDRemapper.FormIndexLists.Quests.CharacterPerks;
            var instanceId = GetQuestInstanceId();
            InvokeQuest(actor, instanceId, questIndex, 10, (QuestFlags)0x8811, 0, 0x08, 0x00, 0x00, false, true, 0xFFFF, 0xFF);
            questInstances.Add(new QuestInstance { QuestIndex = questIndex, QuestSequence = instanceId, Player = actor.EntityId, QuestFormID = 0x4F7AF6 });

            questIndex = FormIDRemapper.FormIndexLists.Quests.CharacterTraitsandSPECIAL;
            instanceId = GetQuestInstanceId();
            InvokeQuest(actor, instanceId, questIndex, 10, (QuestFlags)0x2908C81, 0, 0x08, 0x00, 0x00, false, true, 0xFFFF, 0xFF);
            questInstances.Add(new QuestInstance { QuestIndex = questIndex, QuestSequence = instanceId, Player = actor.EntityId, QuestFormID = 0x3FEC96 });

            // After both chargen quests are queued, the story tellers start the pre-war quest at
            // stage 100.
            world.StoryTellers.StartQuest(session, FormIDRemapper.FormIndexLists.Quests.Refugee1PreWar, 100);
        }

        public void CreateForPeer(AccountSession session, string questName)
        {
            // The first class whose short Name equals questName is used. An unknown name, or a
            // call made before the constructor's scan finishes, does nothing.
            var quest = questClasses.Where(c => c.Name == questName).FirstOrDefault();
            if (quest != null)
            {
                var q = TypeHelpers.GetInstance<QuestBase>(quest);
                q.Init(new StoryManagerEventData());
                CreateInstanceAndStoreQuest(session, q);
                // The join runs after registration, so the runtime already appears in
                // ActivePrivateQuests and actor.QuestInstances when ActorJoinQuest executes.
                q.ActorJoinQuest(session);
            }
        }

        /// <summary>
        /// Registers the runtime by form id and, when the actor has no instance for the quest
        /// index, takes a pooled id and a slot and stores a QuestInstance pointing back at the
        /// runtime. If an instance already exists, only the runtime registration can change.
        /// </summary>
        public void CreateInstanceAndStoreQuest(AccountSession session, QuestBase quest)
        {
            var actor = session.ActiveActor;

            ActivePrivateQuests.TryAdd(quest.QuestFormID, quest);
            if (!actor.QuestInstances.ContainsKey(quest.GetQuestIndex()))
            {
                var instanceid = GetQuestInstanceId();
                var index = quest.QuestIndex;
                var quid = quest.QuestFormID;
                // FreeQuestSlot is called with the brand-new id, so the reuse pass finds nothing
                // and a free slot is chosen.
                var privateSlot = FreeQuestSlot(actor, index, instanceid);
                actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(privateSlot, index, instanceid, true, true));

                var questinstancestruct = new QuestInstance
                {
                    PrivateQuestIndex = (uint)privateSlot,
                    QuestFormID = quid,
                    Player = actor.EntityId,
                    QuestIndex = index,
                    CurrentStage = 0,
                    Objectives = new List<short>(),
                    QuestSequence = instanceid,
                    Quest = quest,  //used internally
                };

                // Storing Quest here is what lets Tick route private quest objects to this
                // runtime.
                actor.QuestInstances.Add(quest.QuestIndex, questinstancestruct);
            }
        }

        // like CreateInstanceAndStoreQuest but reuses a caller supplied quest instance id
        // (a rebuilt runtime adopting a living instance).
        public void CreateInstanceAndStoreQuest(AccountSession session, QuestBase quest, uint instanceid)
        {
            var actor = session.ActiveActor;

            // DailyOps daily rebuild gets a new instance id every reset, but the player's slot lookup is
            // keyed by quest index. Replace the existing slot so the client stack unwinds in place instead
            // of leaking another ref-quest entry.
            if (quest is DailyOps_Mode01_Quest && actor.QuestInstances.TryGetValue(quest.GetQuestIndex(), out var existing))
            {
                // The previous runtime for this slot is disposed before the replacement is stored;
                // the null-conditional skips instances without a runtime.
                existing.Quest?.Dispose();

                // The old slot is reused when it lies in 0..44; any other value falls back to
                // FreeQuestSlot with the new id.
                var slot = (int)existing.PrivateQuestIndex;
                if (slot < 0 || slot >= 45)
                    slot = FreeQuestSlot(actor, quest.QuestIndex, instanceid);

                actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(slot, quest.QuestIndex, instanceid, true, true));

                // Replaces the whole QuestInstance, so stage and objectives restart at 0 and empty
                // for the new instance id.
                actor.QuestInstances[quest.QuestIndex] = new QuestInstance
                {
                    PrivateQuestIndex = (uint)slot,
                    QuestFormID = quest.QuestFormID,
                    Player = actor.EntityId,
                    QuestIndex = quest.QuestIndex,
                    CurrentStage = 0,
                    Objectives = new List<short>(),
                    QuestSequence = instanceid,
                    Quest = quest,
                };

                // Overwrites by form id, unlike the TryAdd on the other paths, so the rebuilt
                // runtime replaces the old one for Tick.
                ActivePrivateQuests[quest.QuestFormID] = quest;
                Logging.Write(LogLevel.ACDEBUG, "Daily Ops: refreshed player {0} private quest slot {1} from instance {2} to {3}", actor.EntityId.ToHex(), slot, existing.QuestSequence, instanceid);
                return;
            }

            // Outside the DailyOps case this matches the other overload, except that the caller's
            // instance id is used instead of a pooled one.
            ActivePrivateQuests.TryAdd(quest.QuestFormID, quest);
            if (!actor.QuestInstances.ContainsKey(quest.GetQuestIndex()))
            {
                var index = quest.QuestIndex;
                var quid = quest.QuestFormID;
                var privateSlot = FreeQuestSlot(actor, index, instanceid);
                actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(privateSlot, index, instanceid, true, true));

                var questinstancestruct = new QuestInstance
                {
                    PrivateQuestIndex = (uint)privateSlot,
                    QuestFormID = quid,
                    Player = actor.EntityId,
                    QuestIndex = index,
                    CurrentStage = 0,
                    Objectives = new List<short>(),
                    QuestSequence = instanceid,
                    Quest = quest,
                };

                actor.QuestInstances.Add(quest.QuestIndex, questinstancestruct);
            }
        }

        // Event-quest variant: the instance id comes from the running public event if there is one.
        public void CreateInstanceAndStoreEventQuest(AccountSession session, EventQuestBase quest)
        {
            var actor = session.ActiveActor;

            if (!actor.QuestInstances.ContainsKey(quest.questIndex))
            {
                // Id precedence: the running public event's instance id, then the runtime's own
                // nonzero id, then a fresh pool id. This lets every player in one public event
                // share one instance id.
                var publicEvent = world.EventQuestManager[quest.questIndex];
                var instanceid = publicEvent != null
                    ? publicEvent.QuestInstanceId
                    : (quest.instanceid != 0 ? quest.instanceid : GetQuestInstanceId());
                var index = quest.questIndex;
                var quid = quest.questFormID;
                var privateSlot = FreeQuestSlot(actor, index, instanceid);
                actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(privateSlot, index, instanceid, true, true));

                var questinstancestruct = new QuestInstance
                {
                    PrivateQuestIndex = (uint)privateSlot,
                    QuestFormID = quid,
                    Player = actor.EntityId,
                    QuestIndex = index,
                    CurrentStage = 0,
                    Objectives = new List<short>(),
                    QuestSequence = instanceid,
                    EventQuest = quest,
                };

                actor.QuestInstances.Add(quest.questIndex, questinstancestruct);
            }
        }

        /// <summary>
        /// Ids come from the QUEST pool and go back through ReleaseQuestInstance via MarkAvailable.
        /// </summary>
        public uint GetQuestInstanceId() => world.PoolService.GetFreeID(PoolTypes.QUEST);

        // Components of the virtual network quest objects this peer may see.
        public IEnumerable<SnapshotEntry> GetQuestComponents(AccountSession peer)
        {
            // Objects that are instanced and owner-only are skipped for every other peer.
            // Enumerating a ConcurrentDictionary tolerates concurrent changes, so objects added or
            // removed mid-stream may or may not appear.
            foreach (var kv in NetworkQuestObjects)
            {
                var obj = kv.Value;
                if (obj.IsInstanced && obj.ShowOnlyToInstanceOwner && obj.InstanceOwner != peer.ActiveActor.EntityId)
                    continue;
                foreach (var entry in obj.GetComponents(peer))
                    yield return entry;
            }
        }

        public void StartNpcDialogueQuest(Actor actor, uint questFormId, int? filledAliasId = null, bool serverOwned = false)
        {
            // A quest is ignored when the actor is null, the form id is 0, or a dialogue quest is
            // already running; the actor's entity id doubles as its instance id.
            if (actor == null || questFormId == 0 || actor.DialogueQuest != null) return;
            actor.DialogueQuest = new NpcDialogueQuestState { QuestFormID = questFormId, InstanceId = actor.EntityId, Stage = 0, FilledAliasId = filledAliasId, ServerOwnedQuest = serverOwned };
            Logging.Write(LogLevel.DEBUG, "Started server dialogue quest {0} (alias {1}) for actor {2}", TypeHelpers.ToHex(questFormId), filledAliasId?.ToString() ?? "-", TypeHelpers.ToHex(actor.EntityId));
        }

        public void TESQuestEventEvent(AccountSession session, FormIDRemapper.FormIndexLists.Quests questIndex, uint arvalue = 0, uint questEventType = 0, uint questInstance = 0xFFFFFFFF, ushort objectiveIndex = 0xFFFF)
        {
            // The defaults give an instance-less event (0xFFFFFFFF) with no objective (0xFFFF) and
            // event type 0.
            world.QueueService.Queue(session, MessageTransformer.New<TESQuestEventEventMsg>((item) =>
            {
                item.Questkey = new QuestKey
                {
                    ObjectiveIndex = objectiveIndex,
                    QuestIndex = questIndex,
                    QuestInstanceID = questInstance,
                };
                item.arValue = arvalue;
                item.TESQuestEventType = (TESQuestEventType)questEventType;
            }));
        }

        public void CreateNetworkQuest(AccountSession session, FormIDRemapper.FormIndexLists.Quests questID, uint quest, byte questtype = 0, uint rootObjectid = 0, ushort stage = 0)
        {
            var actor = session.ActiveActor;
            var instanceid = GetQuestInstanceId();
            // The network object id is eventRoot plus the pooled id, so ReleaseQuestInstance can
            // find it from the instance id alone.
            var eventid = eventRoot + instanceid;

            questInstances.Add(new QuestInstance { QuestIndex = questID, QuestSequence = instanceid, Player = actor.EntityId, QuestFormID = quest });

            Logging.Write(LogLevel.DEBUG, "test event id {0}", eventid.ToString());
            // Type 0 counts as an event quest, which adds the EventQuestSnapshotComponent; other
            // types get only the network quest component.
            var netobject = GetOrCreateNetworkQuestObject(eventid, actor, questtype == 0);
            netobject.UpdateComponent<NetworkQuestSnapshotComponent>((item) =>
            {
                item.NetworkQuestType = questtype;
                item.QuestId = quest;
                item.QuestInstanceId = instanceid;
            });

            // The event component starts with stage 100 already listed as done and the done count
            // set to 1.
            if (questtype == 0)
            {
                netobject.UpdateComponent<EventQuestSnapshotComponent>((item) =>
                {
                    item.QuestComponent = new NetworkQuestComponent
                    {
                        RootTESObjectId = rootObjectid,
                        ShouldWaitingForRootEntityOnNetwork = true,
                        CurrentStage = stage,
                        StagesDone = new List<ushort>() { 100 },
                        StagesDoneCount = 1,
                        LateJoinDisabled = false,
                        InstancedCopy = false,
                        NumActivePlayers = 0,
                        WidgetCount = 0,
                        serverTimeMS = world.Timestamp,
                        Widgets = new List<NetworkQuestComponent.Widget>(),
                    };
                });
            }
        }

        /// <summary>
        /// Builds a per-player event instance: a pooled id, a virtual network object with both
        /// quest components, an initial type 0x06 transfer, then a type 0x08 event with a timer, a
        /// slot, and an actor QuestInstance. A missing actor returns before any id is taken.
        /// </summary>
        public void CreateEventInstance(AccountSession session, FormIDRemapper.FormIndexLists.Quests questIndex, uint quest, uint rootObject, ushort stage, uint flags, List<short> EventType, List<short> Objectives, List<short> ObjectiveStates, List<Alias> aliases, List<TextVarVal> textvars,
            byte announcestate = 0x00, byte stageitem = 0x00, uint initialeventtype = 0x00, uint currentRadiantID = 0x00, uint arvalue1 = 0x00, bool arvalue2 = false, bool arvalue3 = false, ushort lvlogstage = 0x00,
            byte lvstageitem = 0x00, ushort objectiveindex = 0xFFFF, bool hasTimer = false, uint timerValue = 0x00, bool incrementTimer = false, bool pauseTimer = false, uint pauseTime = 0x00, Vector3 rootObjectPos = default, List<GlobalValue> globals = null)
        {
            var actor = session.ActiveActor;
            if (actor == null)
                return;

            var instanceid = GetQuestInstanceId();
            var eventid = eventRoot + instanceid;
            var rootObjectid = rootObject;

            textvars ??= new List<TextVarVal>();
            globals ??= new List<GlobalValue>();
            aliases ??= new List<Alias>();

            // Recorded in questInstances as well as in the actor's map below, so both release
            // sweeps find it.
            questInstances.Add(new QuestInstance { QuestIndex = questIndex, QuestSequence = instanceid, Player = actor.EntityId, QuestFormID = quest });

            Logging.Write(LogLevel.DEBUG, "test event id {0}", eventid.ToString());
            var netobject = GetOrCreateNetworkQuestObject(eventid, actor, true);
            netobject.UpdateComponent<NetworkQuestSnapshotComponent>((item) =>
            {
                item.NetworkQuestType = 0;
                item.QuestId = quest;
                item.QuestInstanceId = instanceid;
            });

            netobject.UpdateComponent<EventQuestSnapshotComponent>((item) =>
            {
                item.QuestComponent = new NetworkQuestComponent
                {
                    RootTESObjectId = rootObjectid,
                    ShouldWaitingForRootEntityOnNetwork = true,
                    CurrentStage = stage,
                    StagesDone = new List<ushort>(),
                    StagesDoneCount = 0,
                    LateJoinDisabled = false,
                    InstancedCopy = false,
                    NumActivePlayers = 0,
                    WidgetCount = 0,
                    serverTimeMS = world.Timestamp,
                    Widgets = new List<NetworkQuestComponent.Widget>(),
                };
            });

            // The initial transfer always says stage 0 and flags 0 with fanfare on, whatever stage
            // and flags the caller passed; the caller's stage only reaches the network component
            // and the QuestInstance.
            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>((item) =>
            {
                item.TransferType = LargeDataTransferTypes.QuestData;
                item.DataStream = new LargeDataQuestText
                {
                    Data = new TESQuestInstanceEvent
                    {
                        questKey = new QuestKey
                        {
                            QuestIndex = questIndex,
                            QuestInstanceID = instanceid,
                            ObjectiveIndex = 0xFFFF
                        },
                        Stage = 0,
                        Flags = 0,
                        Reserved1 = 0x00,
                        Reserved2 = false,
                        ShowFanfare = true,
                        CurrentRadiantID = 0,
                        TESQuestInstanceEventType = (TESQuestInstanceEventType)0x06,
                        StageItem = 0,
                        timeManager = new NetworkedTimeManager
                        {
                            hasTimer = hasTimer,
                            isPaused = false,
                            IncrementingTimer = false,
                            pauseTime = 0,
                            serverTimeMS = world.Timestamp + timerValue,
                        },
                        aliasArray = aliases,
                        globalValArray = globals,
                        globalValArraySize = (byte)globals.Count,
                        TextVarValArray = textvars,
                        OptionalRefHandle = 0xFFFFFFFF,
                        totalXPRewarded = 0x00,
                        numberOfRewardItems = 0,
                        RewardItems = new List<RewardItem>(),
                        CurrencyItems = new List<CurrencyItem>(),
                        LastValidLogStage = 0x7FFE,
                        LastValidLogStageItem = 0,
                    },
                };
            }));

            var slot = FreeQuestSlot(actor, questIndex, instanceid);
            Logging.Write(LogLevel.DEBUG, "CreateEventInstance for {0}, quest {1}, slot {2}", actor.EntityId.ToHex(), questIndex, slot);

            // Type 0x08 with arvalue1 set to uint.MaxValue, fanfare requested, and a timer 60000
            // ahead of world.Timestamp.
            InvokeQuest(actor, instanceid, questIndex, 0, 0, 0, 0x08, 0x00, uint.MaxValue,
                        false, true, 0, 0, 0xFFFF, aliases, true, 60000);

            actor.UpdateComponent<PlayerPrivateQuestComponent>(item => item.SetQuest(slot, questIndex, instanceid, true, true));

            // Add rather than TryAdd is used here, unlike CreateQuestInstance, which keeps an
            // existing entry.
            actor.QuestInstances.Add(questIndex, new QuestInstance
            {
                PrivateQuestIndex = (uint)slot,
                QuestFormID = quest,
                Player = actor.EntityId,
                QuestIndex = questIndex,
                CurrentStage = stage,
                Objectives = Objectives,
                QuestSequence = instanceid
            });
        }

        // Virtual object for an event-quest network instance. Instanced copies are shown
        // only to their owner.
        private TesObject GetOrCreateNetworkQuestObject(uint networkInstanceId, Actor owner, bool isEventQuest)
        {
            // GetOrAdd returns an existing object for the id unchanged; its owner and component
            // set are fixed when it is first built.
            return NetworkQuestObjects.GetOrAdd(networkInstanceId, id =>
            {
                var types = new List<ComponentType> { ComponentType.NetworkQuestSnapshotComponent };
                if (isEventQuest)
                    types.Add(ComponentType.EventQuestSnapshotComponent);

                // The object is owned by the creating actor and, being instanced and owner-only,
                // is filtered out for other peers in GetQuestComponents.
                return new TesObject(id, uint.MaxValue, PoolTypes.QUEST, types, false)
                {
                    IsQuestItem = true,
                    IsInstanced = true,
                    InstanceOwner = owner.EntityId,
                    ShowOnlyToInstanceOwner = true,
                };
            });
        }

        // Release a quest network instance. `owner` narrows the sweep to one player's
        // instances; pass null to release it for everyone.
        public void ReleaseQuestInstance(Actor owner, uint instanceId)
        {
            // Id 0 is never a pooled id here and is ignored.
            if (instanceId == 0)
                return;

            // The object is disposed and deleted from peers only if it exists, but the pool id
            // below is marked available either way.
            var eventid = eventRoot + instanceId;
            if (NetworkQuestObjects.TryRemove(eventid, out var netobject))
            {
                netobject.Dispose();
                world.DeleteEntityFromPeerBase(eventid);
            }

            // With a null owner, every player's record with this sequence is removed.
            questInstances.RemoveAll(qi => qi.QuestSequence == instanceId && (owner == null || qi.Player == owner.EntityId));
            if (owner is not null)
            {
                // ToList copies the matches first, so the dictionary is not changed while it is
                // being enumerated.
                foreach (KeyValuePair<FormIDRemapper.FormIndexLists.Quests, QuestInstance> instance in
                    owner.QuestInstances.Where(kv => kv.Value?.QuestSequence == instanceId).ToList())
                    owner.QuestInstances.Remove(instance.Key);
            }
            // Marking the id available lets GetQuestInstanceId hand it out again, so callers must
            // not keep using the id after this.
            world.PoolService.MarkAvailable(PoolTypes.QUEST, instanceId);

            Logging.Write(LogLevel.EVIL, "Released quest instance 0x{0:X8} (owner {1})", instanceId, owner?.EntityId.ToHex() ?? "-");
        }

        // tear down every per-player runtime of a retired public event: stop the refcounted
        // set, kill the virtual NetworkQuest object, release the instance ids, and purge
        // each connected player's QuestInstance + slot.
        public void RetireEventQuest(EventQuestBase eventQuest)
        {
            if (eventQuest == null)
                return;

            // Removed first, so the grace-window entry is gone whichever path retires the event.
            retiringEvents.TryRemove(eventQuest, out _);

            var questIndex = eventQuest.questIndex;

            // Already retired: only drop a leftover registration.
            if (eventQuest.Retired)
            {
                // Key-value removal only removes this exact runtime, leaving a newer one
                // registered under the same index.
                ActiveEventQuests.TryRemove(new KeyValuePair<FormIDRemapper.FormIndexLists.Quests, EventQuestBase>(questIndex, eventQuest));
                return;
            }

            // Only retire the runtime still registered under this index. An event restarted while
            // this quest was timer-disposing must not have its replacement instance torn down by the
            // superseded runtime's late retire.
            if (ActiveEventQuests.TryGetValue(questIndex, out var current) && current != null && !ReferenceEquals(current, eventQuest))
                return;

            // Both flags are set before teardown, so a second retire call takes the early-return
            // path above.
            eventQuest.Retired = true;
            eventQuest.IsRunning = false;

            // Combines every instance id the public event ended with the runtime's own id; the
            // HashSet removes duplicates. Example: ended ids {0x20} plus runtime id 0x20 give
            // {0x20}.
            var freed = new HashSet<uint>(world.EventQuestManager.EndPublicEvent(questIndex));

            if (eventQuest.instanceid != 0)
                freed.Add(eventQuest.instanceid);

            // Uses the same key-value removal, so a replacement runtime is left alone.
            ActiveEventQuests.TryRemove(new KeyValuePair<FormIDRemapper.FormIndexLists.Quests, EventQuestBase>(questIndex, eventQuest));

            lock (eventQuestObjects)
                eventQuestObjects.RemoveAll(obj => obj.QuestIndex == questIndex);

            // The story tellers receive the full freed set so they can end the matching instances.
            world.StoryTellers.EndPublicEvent(questIndex, freed);

            // Mark the StoryManager quest stopped so it can't relaunch this event.
            foreach (var sq in world.StoryManager.quests.ToArray())
            {
                // Matched by form id: every storyteller quest with this form id is stopped, not
                // just one.
                if (sq.QuestID == eventQuest.questFormID)
                    sq.Stopped = true;
            }

            try
            {
                // Dispose failure is caught and logged so the per-player cleanup and id release
                // below still run.
                eventQuest.Dispose();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.ERROR, "RetireEventQuest: {0} Dispose failed :: {1}", eventQuest.GetType().Name, ex);
            }

            // Clear every connected player's end-state the same way a completed quest does.
            foreach (var session in world.ActorManager.GetPeers())
            {
                var actor = session?.ActiveActor;
                var state = actor?.GetQuestInstance(questIndex);
                // Only players whose instance sequence is one of the freed ids are cleared. A
                // player holding another sequence for the same index keeps it.
                if (state != null && freed.Contains(state.QuestSequence))
                {
                    var slot = (int)state.PrivateQuestIndex;
                    var sequence = state.QuestSequence;
                    actor!.UpdateComponent<PlayerPrivateQuestComponent>(item =>
                    {
                        // The bounds check guards slots recorded from the fallback paths; the slot
                        // is rewritten inactive and untracked rather than cleared.
                        if (slot >= 0 && slot < item.PrivateQuests.Length)
                            item.SetQuest(slot, questIndex, sequence, false, false);
                    });
                    actor.QuestInstances.Remove(questIndex);
                }
            }

            // A null owner removes the network objects and questInstances records for all players
            // and returns each id to the pool.
            foreach (var instanceId in freed)
                ReleaseQuestInstance(null, instanceId);

            Logging.Write(LogLevel.INFO, "Retired event quest {0} ({1}); released instance(s) {2}.",
                eventQuest.GetType().Name, questIndex, string.Join(", ", freed.Select(id => $"0x{id:X}")));
        }

        // Release a player's quest instances (private instances, tracked instances and owned
        // network quest objects), keeping those of public events that are still running.
        public void ReleasePlayerQuestInstances(Actor owner)
        {
            if (owner == null)
                return;

            // Ids from three sources are merged: the actor's instances, the shared questInstances
            // records, and network objects the actor owns.
            var ids = new HashSet<uint>();

            foreach (var qi in owner.QuestInstances.Values)
            {
                // The pattern drops null instances and sequence 0 in one test.
                if (qi?.QuestSequence is uint sequence and not 0)
                    ids.Add(sequence);
            }

            foreach (var qi in questInstances.Where(qi => qi.Player == owner.EntityId).ToList())
            {
                if (qi.QuestSequence != 0)
                    ids.Add(qi.QuestSequence);
            }

            // Unsigned subtraction recovers the pool id: key 0xFE800030 gives 0x30.
            foreach (var kv in NetworkQuestObjects.Where(kv => kv.Value?.InstanceOwner == owner.EntityId).ToList())
                ids.Add(kv.Key - eventRoot);

            // instances of public events that are still running stay alive
            ids.ExceptWith(world.EventQuestManager.currentPublicEvents.Values.Select(e => e.QuestInstanceId));

            // Ids still used by a running public event were removed above; each remaining id is
            // released with this owner, clearing only this player's records.
            foreach (var id in ids)
                ReleaseQuestInstance(owner, id);
        }

        public void CreateRadiusTriggerForQuest(AccountSession session, TesObject objectrefrentity, float radius, uint questInstanceId = 0)
        {
            // The trigger centre is taken once, at call time, so later movement of the object does
            // not move the circle.
            var pos = objectrefrentity.Position;
            var source = new Circle(pos.ToVector2(), radius);
            // Repeating one-second check. The timer deletes itself once the player enters the 2D
            // circle or once the session has no active actor.
            world.TimerService.CreateTimer(1, (id) =>
            {
                if (session.ActiveActor != null)
                {
                    var ppos = session.ActiveActor.Position;
                    if (source.PointWithinCircle(ppos.ToVector2()))
                    {
                        // A questInstanceId of 0 matches any instance; when nothing matches, the
                        // timer is still deleted and no object is flagged.
                        var info = QuestObjects.Where(item => item.questObject == objectrefrentity.EntityId && (questInstanceId == 0 || item.QuestInstance == questInstanceId)).FirstOrDefault();
                        if (info != null)
                        {
                            info.IsUpdated = true;
                            info.IsActivated = true;
                        }
                        world.TimerService.Delete(id);
                    }
                }
                else
                {
                    world.TimerService.Delete(id);
                }

            }, true, true, true);
        }


        public void SendDailyQuests(AccountSession session)
        {
            // Sends to one session: the static daily indexes merged with dailyContent, with
            // duplicates removed.
            var dailyQuests = DailyQuestIndexes.Select(index => (FormIDRemapper.FormIndexLists.Quests)index).ToList();

            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.DailyContent;
                item.DataStream = BuildDailyContentPayload(dailyQuests);
            }));

        }

        public void AddDailyContentQuest(FormIDRemapper.FormIndexLists.Quests quest, bool pushToClients = true)
        {
            // Quest index 0 is rejected before the lock.
            if (quest == 0)
                return;

            var added = false;
            lock (dailyContentLock)
            {
                if (!dailyContent.Contains(quest))
                {
                    dailyContent.Add(quest);
                    added = true;
                }
            }

            if (added)
                Logging.Write(LogLevel.DEBUG, "QuestManager adding {0} to Daily Content availability list.", quest);

            // The push to all clients happens even when the quest was already listed, so repeated
            // calls resend the same list.
            if (pushToClients)
                SendDailyContentToAll();
        }

        private List<LargeDataDailyContent.DailyContent> BuildDailyContentList(IEnumerable<FormIDRemapper.FormIndexLists.Quests> extraQuests = null)
        {
            var quests = new HashSet<FormIDRemapper.FormIndexLists.Quests>();

            // Copies dailyContent while holding the lock, so the merge below works on a snapshot.
            lock (dailyContentLock)
                quests.UnionWith(dailyContent);

            if (extraQuests != null)
            {
                foreach (var quest in extraQuests)
                    if (quest != 0)
                        quests.Add(quest);
            }

            // Order follows HashSet enumeration, not insertion order, and every entry is flagged
            // available.
            return quests.Select(quest => new LargeDataDailyContent.DailyContent
            {
                QuestIndex = quest,
                isAvailable = true,
            }).ToList();
        }

        private LargeDataDailyContent BuildDailyContentPayload(IEnumerable<FormIDRemapper.FormIndexLists.Quests> extraQuests = null)
        {
            var list = BuildDailyContentList(extraQuests);

            // The header fields come from the current Settings, and the location index is resolved
            // through DailyOps_Mode01_Quest's arena lookup each time a payload is built.
            return new LargeDataDailyContent
            {
                QuestIndex = (FormIDRemapper.FormIndexLists.Quests)DailyContentQuest,
                SpellIndex = Settings.Instance.DailyOpsEnemyMutationSpellIndex,
                KeywordIndex = Settings.Instance.DailyOpsEnemyWaveKeywordIndex,
                LocationIndex = DailyOps_Mode01_Quest.ResolveArenaLocationIndex(world, Settings.Instance.DailyOpsLocationIndex),
                numDailyContent = (uint)list.Count,
                DailyContentList = list,
            };
        }

        public void SendDailyContentToAll()
        {
            // The payload is built inside the transformer callback, so it reflects dailyContent at
            // the moment the message is materialised.
            world.QueueAll(MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.DailyContent;
                item.DataStream = BuildDailyContentPayload();
            }), null);
        }

        private static List<CHAL> SelectRotation(List<CHAL> pool, int seed, int count)
        {
            // Sorting by FormID first makes the seeded shuffle independent of the order the data
            // service returns. The same pool and seed give the same picks.
            var ordered = pool.OrderBy(c => c.FormID).ToList();
            var rng = new Random(seed);

            // Fisher–Yates shuffle driven by the seed, which is the day or week number, so every
            // player sees the same rotation in that period.
            for (var i = ordered.Count - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (ordered[i], ordered[j]) = (ordered[j], ordered[i]);
            }

            // one challenge per tracked stat
            var picks = new List<CHAL>(count);
            var usedStats = new HashSet<uint>();
            foreach (var chal in ordered)
            {
                if (picks.Count >= count)
                    break;

                // A challenge whose stat is not in ChallengeStatTable is skipped, and a second
                // challenge on an already chosen stat is skipped too. The result can therefore
                // hold fewer than count entries.
                if (ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out var statId) && usedStats.Add(statId))
                    picks.Add(chal);
            }

            return picks;
        }

        // per tracked stat, prefer the lowest unfinished threshold
        private List<CHAL> SelectLifetimePicks(Actor actor, List<CHAL> pool, int cap)
        {
            // Keeps one challenge per stat id.
            var best = new Dictionary<uint, (CHAL Chal, uint Threshold, bool Done)>();

            foreach (var chal in pool)
            {
                if (!ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out var statId))
                    continue;

                var threshold = ResolveThreshold(chal);
                var done = actor.GetChallengeStatAmount(statId) >= threshold;

                // A not-done challenge replaces a done one; within the same done state the lower
                // threshold wins. Example: thresholds 10 (done), 50 and 100 (not done) leave 50.
                if (!best.TryGetValue(statId, out var current))
                    best[statId] = (chal, threshold, done);
                else if ((!done && current.Done) || (done == current.Done && threshold < current.Threshold))
                    best[statId] = (chal, threshold, done);
            }

            // Take caps the result; which entries survive the cap depends on dictionary
            // enumeration order.
            return best.Values.Select(v => v.Chal).Take(cap).ToList();
        }

        private uint ResolveAtomsReward(CHAL chal)
        {
            // Only the first reward is considered. A missing reward, a global id of 0 or an
            // unknown GLOB gives 0.
            var reward = chal.Rewards.FirstOrDefault();
            if (reward is null || reward.Unkownglobal == 0)
                return 0;

            var global = world.DataService.Get<GLOB>(reward.Unkownglobal);
            if (global is null)
                return 0;

            // The float global value is truncated to a whole number, so 12.9 becomes 12.
            return (uint)global.Fltv;
        }

        private uint ResolveThreshold(CHAL chal)
        {
            // A direct required count wins. Otherwise the global is read, and any missing data
            // gives 0, which makes the challenge count as completed because progress >= 0.
            if (chal.Requiredcount != 0)
                return chal.Requiredcount;

            if (chal.Requiredcountglobal == 0)
                return 0;

            var global = world.DataService.Get<GLOB>(chal.Requiredcountglobal);
            if (global is null)
                return 0;

            return (uint)global.Fltv;
        }

        public void SendChallenges(AccountSession session)
        {
            List<LargeDataChallenges.ChallengeData> challengeDataList;

            try
            {
                var actor = session.ActiveActor;
                var now = DateTime.UtcNow;
                // Seconds until the next UTC midnight: at 18:00 UTC that is 21600.
                var dailyExpiry = (ulong)(now.Date.AddDays(1) - now).TotalSeconds;
                // Seconds until UTC midnight at the start of a Monday. On Wednesday at 12:00 the
                // target is five days later, giving 388800. On Sunday the +8 reaches the Monday
                // eight days later.
                var weeklyExpiry = (ulong)(now.Date.AddDays(8 - (int)now.DayOfWeek) - now).TotalSeconds;

                // Daily and weekly candidates share one query, split by frequency 0 and 1 below;
                // frequency 2 feeds the lifetime list, capped at 200.
                var pool = world.DataService.Query<CHAL>(c => c.Worldtype == ChallengeWorldtypeAny && c.Challengecategory == ChallengeCategoryScore && (c.Challengefrequency == 0 || c.Challengefrequency == 1));
                var lifetimePicks = SelectLifetimePicks(actor, world.DataService.Query<CHAL>(c => c.Worldtype == ChallengeWorldtypeAny && c.Challengefrequency == 2), 200);

                Logging.Write(LogLevel.WARN, "SendChallenges: RawEsmReady={0} CHAL allRawIds={1} pool={2} lifetimePool={3}",
                    world.ESM.RawEsmReady, world.ESM.GetRawFormIdsByType("CHAL").Count, pool.Count, lifetimePicks.Count);

                // Whole days since the Unix epoch in UTC. Dividing by 7 gives the week seed; for
                // example, day 20000 gives week 2857.
                var dayNumber = (int)(now.Date - DateTime.UnixEpoch).TotalDays;
                var weekNumber = dayNumber / 7;

                var dailyPicks = SelectRotation(pool.Where(c => c.Challengefrequency == 0).ToList(), dayNumber, DailyChallengeCount);
                var weeklyPicks = SelectRotation(pool.Where(c => c.Challengefrequency == 1).ToList(), weekNumber, WeeklyChallengeCount);

                Logging.Write(LogLevel.WARN, "SendChallenges: dailyPicks={0} weeklyPicks={1}", dailyPicks.Count, weeklyPicks.Count);

                challengeDataList = new List<LargeDataChallenges.ChallengeData>();
                // Cleared before the rebuild, so only the daily and weekly picks with a known stat
                // end up tracked; lifetime challenges are never added.
                actor.TrackedChallenges.Clear();

                foreach (var chal in dailyPicks.Concat(weeklyPicks))
                {
                    var formId = chal.FormID;
                    var atoms = ResolveAtomsReward(chal);
                    var threshold = ResolveThreshold(chal);
                    var tracked = ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out var statId);
                    // Progress comes from the actor's stat totals; an untracked stat shows 0 and
                    // only counts as complete at threshold 0.
                    var progress = tracked ? actor.GetChallengeStatAmount(statId) : 0u;
                    var isDaily = chal.Challengefrequency == 0;
                    var challengeType = (byte)chal.Challengefrequency;

                    // AtomsReward is narrowed to ushort, so a reward above 65535 wraps.
                    challengeDataList.Add(new LargeDataChallenges.ChallengeData
                    {
                        formID = formId,
                        ChallengeID = formId,
                        Completed = progress >= threshold,
                        AtomsReward = (ushort)atoms,
                        ChallengeType = challengeType,
                        Active = true,
                        ExpirationTime = isDaily ? dailyExpiry : weeklyExpiry,
                        Threshold = threshold,
                    });

                    // The tracker is seeded with the current progress for every daily and weekly
                    // pick, tracked stat or not.
                    actor.SetChallengeTrackerProgress(formId, progress);

                    if (tracked)
                    {
                        actor.TrackedChallenges.Add(new TrackedChallengeSlot
                        {
                            FormId = formId,
                            StatId = statId,
                            Threshold = threshold,
                            AtomsReward = atoms,
                            ChallengeType = challengeType,
                        });
                    }
                }

                // Lifetime entries use expiration time 0 and are sent for display only, not added
                // to TrackedChallenges.
                foreach (var chal in lifetimePicks)
                {
                    var formId = chal.FormID;
                    var atoms = ResolveAtomsReward(chal);
                    var threshold = ResolveThreshold(chal);
                    var progress = ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out var statId) ? actor.GetChallengeStatAmount(statId) : 0u;

                    challengeDataList.Add(new LargeDataChallenges.ChallengeData
                    {
                        formID = formId,
                        ChallengeID = formId,
                        Completed = progress >= threshold,
                        AtomsReward = (ushort)atoms,
                        ChallengeType = (byte)chal.Challengefrequency,
                        Active = true,
                        ExpirationTime = 0,
                        Threshold = threshold,
                    });
                }
            }
            catch (Exception ex)
            {
                // On any failure nothing is sent, because the queue call sits outside the try.
                Logging.Write(LogLevel.ERROR, "SendChallenges failed: {0}", ex.ToString());
                return;
            }

            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.Challenges;
                item.DataStream = new LargeDataChallenges
                {
                    syncTime = 0,
                    challengeDataList = challengeDataList,
                };
            }));
        }

        public void EventMarker(AccountSession session)
        {
            // One map-marker transfer holding an entry for each value in EventMarkerFlags, all
            // with the same form id.
            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.MapMarkers;
                item.DataStream = new LargeDataMapMarkerData
                {
                    MapMarkerFlagList = EventMarkerFlags.Select(flags => new LargeDataMapMarkerData.MapMarkerFlags
                    {
                        FormID = 0x498882,
                        Flags = flags,
                    }).ToList(),
                };
            }));
        }

        /// <summary>
        /// Only sets the flag; the resend happens at the next five-second pass of Tick.
        /// </summary>
        public void TriggerDaily() => updateDailyOps = true;

        /// <summary>
        /// Last settings values seen by Tick. They start at 0, so nonzero settings trigger a resend
        /// on the first five-second pass.
        /// </summary>
        public uint DailyOpsLocation, DailyOpsEnemyKeywordIndex, DailyOpsSpellIndex;
        public bool updateDailyOps = false;
        private float everySecondUpdate = 0;
        private float every5SecondUpdate = 0;
        /// <summary>
        /// Grace window in world.Timestamp units, the same units the quest timers add their
        /// millisecond offsets to.
        /// </summary>
        private const uint EventRetireGraceMs = 10_000;

        // One pass of the server quest tick: once a second the event and private quest
        // objects and runtimes are updated, every five seconds the daily ops settings are checked.
        public void Tick(float deltaSeconds)
        {
            // Both accumulators reset to 0 when they fire instead of subtracting the interval.
            // Example: steps of 0.6 fire at 1.2, then again at 2.4.
            everySecondUpdate += deltaSeconds;
            every5SecondUpdate += deltaSeconds;

            if (everySecondUpdate >= 1f)
            {
                var tickStart = Stopwatch.GetTimestamp();

                long markA = tickStart;

                // part one, Event quest objectives
                foreach (var obj in eventQuestObjects.ToArray())
                {
                    // Only set flags are dispatched. The flag is cleared here only when the
                    // runtime throws, so an object whose quest is not active is reported again
                    // every second.
                    if (obj.IsUpdated)
                    {
                        Logging.Write(LogLevel.DEBUG, "Event Quest object {0} has an update!", obj.questObject.ToString());
                        if (ActiveEventQuests.TryGetValue(obj.QuestIndex, out var questInstance) && questInstance != null)
                        {
                            try
                            {
                                questInstance.QuestObjectives(obj);
                            }
                            catch (Exception ex)
                            {
                                obj.IsUpdated = false;
                                Logging.Write(LogLevel.ERROR, $"{questInstance.GetType().Name}: quest object {obj.questObject.ToHex()} update failed :: {ex}");
                            }
                        }
                        else
                        {
                            Logging.Write(LogLevel.DEBUG, "Event Quest object {0} has an update but quest {1} not active.", obj.questObject.ToString(), obj.QuestIndex);
                        }
                    }
                }
                double evtObjScanMs = ElapsedMs(markA);

                markA = Stopwatch.GetTimestamp();

                // part two, private quest objectives
                foreach (var obj in QuestObjects.ToArray())
                {
                    if (obj.IsUpdated)
                    {
                        Logging.Write(LogLevel.DEBUG, "Private Quest object {0} has an update!", obj.questObject.ToString());
                        // Dispatch reaches only peers holding this quest index with the same
                        // QuestSequence. The flag is cleared afterwards whether or not any peer
                        // matched.
                        foreach (var peer in world.ActorManager.GetPeers().Where(peer => peer.ActiveActor.QuestInstances.ContainsKey(obj.QuestIndex)))
                        {
                            var quest = peer.ActiveActor.QuestInstances[obj.QuestIndex];
                            if (quest != null && quest.QuestSequence == obj.QuestInstance)
                            {
                                peer.ActiveActor.QuestInstances[obj.QuestIndex].Quest.QuestObjectives(obj, peer.ActiveActor);
                            }
                        }

                        obj.IsUpdated = false;
                    }
                }

                double privObjScanMs = ElapsedMs(markA);

                markA = Stopwatch.GetTimestamp();

                // part 3 tick the event quests
                foreach (var kvp in ActiveEventQuests.ToArray())
                {
                    var eventQuest = kvp.Value;
                    if (eventQuest == null)
                        continue;

                    // GetOrAdd stores the first time the event was seen ready, so later ticks
                    // measure from then. Example: first seen at 5000, retired at the first tick at
                    // or after 15000. The continue keeps it from being ticked meanwhile.
                    if (eventQuest.ReadyForCleanUp)
                    {
                        // give a quest that is ready for clean-up a grace window before we tear it down ourselves
                        if (world.Timestamp - retiringEvents.GetOrAdd(eventQuest, world.Timestamp) >= EventRetireGraceMs)
                            RetireEventQuest(eventQuest);
                        continue;
                    }

                    eventQuest.Tick(deltaSeconds);
                }
                double evtQuestTickMs = ElapsedMs(markA);

                markA = Stopwatch.GetTimestamp();

                // part 4 tick private quests
                foreach (var kvp in ActivePrivateQuests.ToArray())
                {
                    // The ToArray snapshot lets runtimes register or remove quests during their
                    // own Tick without disturbing this loop.
                    kvp.Value?.Tick(deltaSeconds);
                }
                double privQuestTickMs = ElapsedMs(markA);

                double tickMs = ElapsedMs(tickStart);
                // A slow second is logged with the time each phase took and the collection sizes,
                // to show which phase was slow.
                if (tickMs > 50)
                    Logging.Write(LogLevel.WARN,
                        $"QuestTick {tickMs:0}ms | evtObjScan {evtObjScanMs:0} (n={eventQuestObjects.Count}) privObjScan {privObjScanMs:0} (n={QuestObjects.Count}) evtQuestTick {evtQuestTickMs:0} (n={ActiveEventQuests.Count}) privQuestTick {privQuestTickMs:0} (n={ActivePrivateQuests.Count})");

                everySecondUpdate = 0;
            }

            //Every 5 seconds we send the dailyops spell/keyword indexes so they can be matched on arenas
            if (every5SecondUpdate >= 5)
            {
                // Any change in the three settings sets updateDailyOps; a change or a TriggerDaily
                // call leads to one SendDailyContentToAll and a cleared flag.
                if (Settings.Instance.DailyOpsEnemyMutationSpellIndex != DailyOpsSpellIndex)
                {
                    DailyOpsSpellIndex = Settings.Instance.DailyOpsEnemyMutationSpellIndex;
                    updateDailyOps = true;
                }

                if (Settings.Instance.DailyOpsEnemyWaveKeywordIndex != DailyOpsEnemyKeywordIndex)
                {
                    DailyOpsEnemyKeywordIndex = Settings.Instance.DailyOpsEnemyWaveKeywordIndex;
                    updateDailyOps = true;
                }

                if (Settings.Instance.DailyOpsLocationIndex != DailyOpsLocation)
                {
                    DailyOpsLocation = Settings.Instance.DailyOpsLocationIndex;
                    updateDailyOps = true;
                }

                if (updateDailyOps)
                {
                    SendDailyContentToAll();
                    updateDailyOps = false;
                }

                every5SecondUpdate = 0;
            }
        }

        internal static double ElapsedMs(long startTimestamp)
        {
            // Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000, a difference
            // of 250,000 ticks is 25 ms.
            return (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;
        }

        // enum into game index
        private static uint GetQuestFormId(FormIDRemapper.FormIndexLists.Quests questIndex)
        {
            // The form id is read only when the enum member carries a description attribute;
            // otherwise 0 is returned and logged, and InvokeQuest skips its challenge credit.
            var enumAttribute = questIndex.GetEnumDescription();
            if (enumAttribute is not null)
                return questIndex.GetFormID();
            Logging.Write(LogLevel.ERROR, "Quest enum {0} has no EnumDescription; unable to resolve QUST form id.", questIndex);
            return 0;
        }

        public void EnableMarkersActivate()
        {
            var transform = new Vector3(143797.58f, 200455.7f, 20528.346f);

            // Every marker entity is created at the same fixed transform with no rotation, sharing
            // resource and base id 0xE4610.
            foreach (var entityId in MarkerEntityIds)
                CreateSimpleObject(entityId: entityId, resourceId: 0xE4610, baseId: 0xE4610, scale: 1f, angle: Vector3.Zero, transform: transform);

            CreateSimpleObject(entityId: 6106045, resourceId: 101906913, baseId: 0xE4610, scale: 1f, angle: Vector3.Zero, transform: transform);
            // This entity's resource id is looked up from data by its own form id rather than
            // given as a constant.
            CreateSimpleObject(entityId: 5804341, resourceId: world.DataService.GetResourceIDByFormID(5804341), baseId: 0xE4610, scale: 1f, angle: Vector3.Zero, transform: transform);
            CreateSimpleObject(entityId: 1217863, resourceId: 0xE4610, baseId: 0xE4610, scale: 1f, angle: Vector3.Zero, transform: transform);
        }

        //Object Manager
        public void EnableVendingMachines()
        {
            // Each call passes true to refresh the children of an enable parent.
            world.CellManager.RefreshEnableParentChildren(0x4244D4, true);
            world.CellManager.RefreshEnableParentChildren(0x5A5881, true);

        }
    }
}
