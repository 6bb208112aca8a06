/*
 * Every 60 seconds of accumulated tick time, one stored world event is announced to all clients
 * through the world state service. Init must run before ticking starts, because it resolves the
 * WorldStateService and seeds the event dictionary. Tick adds up elapsed seconds and, once the
 * threshold is reached, calls UpdateEvents and resets the counter. UpdateEvents picks one event at
 * random, queues a quest-text transfer and an objective update for it, then tracks its map marker
 * object at the event position.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;

namespace Server76.Logic.Services.ServiceClasses
{
    public class WorldEventScheduler
    {
        /// <summary>
        /// Null until Init runs, and UpdateEvents dereferences it, so Tick must not cross the
        /// threshold before Init.
        /// </summary>
        private WorldStateService worldState;

        /// <summary>
        /// Seconds accumulated since the last update; it carries over between Tick calls.
        /// </summary>
        private double lastDelta;
        /// <summary>
        /// Keyed by a map marker value cast to uint, so TryAdd in a repeated Init keeps the
        /// existing entry for that key rather than replacing it.
        /// </summary>
        public ConcurrentDictionary<uint, WorldEvent> WorldEvents { get; set; } = new();

        /// <summary>
        /// Threshold in seconds that Tick compares against the accumulated delta.
        /// </summary>
        private readonly uint EventChangeSeconds = 60;
       
        /// <summary>
        /// Only logs; the service lookup and event seeding happen in Init.
        /// </summary>
        public WorldEventScheduler()
        {
            Logging.Write(LogLevel.Important, "World Event Scheduler initializing... ");
        }

        public void Init()
        {
            worldState = ServiceHost.GetService<WorldStateService>();

            // For now just hardcode 1 world event
            WorldEvents.TryAdd((uint)MapMarkers.ExquisiteTyranosaurVenison, new WorldEvent { questIndex = Quests.Name_75AllAmericanWasteland, questID = 4819054, IsActive = false, IsHourly = true, LastUpdate = 0, markerID = 4819074, markerResourceID = 195530044, Position = new Vector3(-35277.664f, 32517.47f, 9509.493f) });
        }

        /// <summary>
        /// Clears the events but leaves worldState set.
        /// </summary>
        public void Dispose()
        {
            WorldEvents.Clear();
        }

        /// <summary>
        /// With 0.5 s ticks, lastDelta reaches 60 on the 120th call and triggers an update; if it
        /// lands at 60.4 instead, the extra 0.4 s is dropped by the reset, so each interval is at
        /// least 60 s.
        /// </summary>
        public void Tick(double deltaSeconds)
        {
            lastDelta += deltaSeconds;

            if (lastDelta < EventChangeSeconds)
            {
                return;
            }

            UpdateEvents();

            lastDelta = 0; // Reset the delta
        }

        private void UpdateEvents()
        {
            var numEvents = WorldEvents.Count;
            // Random index used to pick one event; this relies on the dictionary holding at least
            // one entry, which Init provides.
            var randomEvent = MersenneRandom.Random(0, numEvents);

            // ElementAt enumerates the dictionary to reach the chosen position.
            var worldEvent = WorldEvents.ElementAt(randomEvent).Value;

            // Both queued messages use the same questIndex and QuestInstanceID 1, so they refer to
            // one quest instance. Both timers end at Timestamp + 60 * 1000 ms, which is 60 s ahead
            // and matches EventChangeSeconds.
            Logging.Write(LogLevel.Important, "Updating world event");

            // - Queue a quest text for this quest -
            worldState.QueueAll(new StartLargeDataTransferMsg
            {          
                Channel = (byte)Channel.Events,
                TransferType = LargeDataTransferTypes.LargeDataQuestText,
                BatchCount = 1, // Always 1
                DataStream = new LargeDataQuestText
                {
                    Data = new TESQuestInstanceEvent
                    {
                        TESQuestInstanceEventType = TESQuestInstanceEventType.numetwork_QuestStageChanged,
                        questKey = new QuestKey
                        {
                            QuestIndex = worldEvent.questIndex,
                            ObjectiveIndex = 0xFFFF,
                            QuestInstanceID = 1,
                        },
                        Flags = QuestFlags.waveConnectorQuest,
                        Stage = 10,
                        StageItem = 0,
                        Reserved1 = 0,
                        Reserved2 = false,
                        ShowFanfare = true,
                        CurrentRadiantID = 0, // 0 for non radiants,
                        timeManager = new NetworkedTimeManager
                        {
                            hasTimer = true,
                            isPaused = false,
                            IncrementingTimer = false,
                            pauseTime = 0,
                            serverTimeMS = worldState.Timestamp + (60 * 1000),
                        },
                        globalValArray = new(),

                        aliasArray = new(),
                        aliasArraySize = 0,
                        RewardItems = new(),
                        CurrencyItems = new(),
                        TextVarValArray = new(),
                        textVarValArraySize = 0,
                        OptionalRefHandle = 0xFFFF_FFFF,

                        numberOfRewardItems = 0,
                        totalXPRewarded = 0,
                        LastValidLogStage = 0x7FFE,
                        LastValidLogStageItem = 0
                    },
                }
            });

            // - Update the quest objective (required to have an objective list or the client will crash) -
            worldState.QueueAll(new BGSQuestObjectiveInstanceEventBatchedEventMsg
            {
                Channel = (byte)Channel.Events,
                ProgressMeter = 255,
                QuestInstanceID = 1,
                QuestIndex = worldEvent.questIndex,
                AnnounceState = (byte)QuestObjectiveState.QuestObjectiveState_Displayed,
                SharedFromPlayerID = 0xFFFFFFFF,  // Origination player
                timeManager = new NetworkedTimeManager
                {
                    hasTimer = true,
                    isPaused = false,
                    IncrementingTimer = false,
                    pauseTime = 0,
                    serverTimeMS = worldState.Timestamp + (60 * 1000),
                },
                BGSQuestObjectiveInstanceEventType = new()
                {
                    1
                },
                ObjectiveIndices = new()
                {
                    10
                },
                QuestObjectiveStates = new()
                {
                    QuestObjectiveState.QuestObjectiveState_Displayed
                }
            });

            // XP marker
            worldState.ObjectManager.TrackObject(worldEvent.markerID, worldEvent.markerResourceID,
                                                52,
                                                true, Vector3.Zero, worldEvent.Position,
                                                WorldStateService.Appalachia, WorldSpaceSignature.DEFRLayer_Appalachia,
                                                1f, false, false, 0, true)
                .UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                {
                    // Applied to the core component of the object returned by TrackObject, so the
                    // marker shows with a count of one and normal scale.
                    item.Count = 1;
                    item.Scale = 1;
                    item.WorkshopPackInGroup = 0xFFFFFFFF;
                });
        }
    }
    /// <summary>
    /// Plain data for one scheduled event; the scheduler reads questIndex, markerID,
    /// markerResourceID and Position from it.
    /// </summary>
    public class WorldEvent
    {
        /// <summary>
        /// Numeric quest form id, stored alongside questIndex, which is the value the messages
        /// actually send.
        /// </summary>
        public uint questID { get; set; }
        public Quests questIndex { get; set; }
        public uint markerID { get; set; }
        public uint markerResourceID { get; set; }
        /// <summary>
        /// World coordinates in the Appalachia worldspace where the marker object is placed.
        /// </summary>
        public Vector3 Position { get; set; }
        // whether or not to make this event a hourly event; for now all events are hourly by default
        public bool IsHourly { get; set; }
        /// <summary>
        /// Init sets this to false, and the scheduler leaves it unchanged.
        /// </summary>
        public bool IsActive { get; set; }
        // if this event is an hourly, then this is the timestamp of it's last update ran
        // otherwise this is a timestmap of when this event was added
        public uint LastUpdate { get; set; }
        /// <summary>
        /// Left at its default by Init; the scheduler neither reads nor writes it.
        /// </summary>
        public uint NextUpdate { get; set; }

        public WorldEvent()
        {
        }
    }
}
