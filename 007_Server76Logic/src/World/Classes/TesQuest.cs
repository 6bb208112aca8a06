/*
 * Represents one quest instance as a TesObject built from the matching QUST record in the game
 * data. The constructor copies the record's flags, stages and objectives, turns on snapshot
 * components according to quest flags and type, and records which players take part. The remaining
 * methods build quest messages and queue them to a player's session. UpdateObjectives also queues
 * a follow-up quest event, and UpdateStage sends its data as a large data transfer.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Managers;
using System.Collections.Concurrent;
using static Server76.Logic.Common.Logging;
using Quests = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests;

namespace Server76.Logic.World.Classes;

public class TesQuest: TesObject
{
    public QuestFlags questFlags { get; set; }
    /// <summary>
    /// Keyed by StageIndex from the QUST record; a stage index that repeats keeps its first entry.
    /// </summary>
    public ConcurrentDictionary<ushort, QuestStages> stages { get; set; } = new();
    public ConcurrentDictionary<ushort, QuestObjectives> objectives { get; set; } = new();

    public List<uint> activePlayerIds { get; } = [];

    /// <summary>
    /// Rebuilt on every access, so it allocates a new list each time; ids whose actor the
    /// ActorManager no longer returns are dropped.
    /// </summary>
    public List<Actor> activePlayers => activePlayerIds.Select(id => worldState.ActorManager.GetActor(id)).Where(actor => actor != null).ToList();

    public uint QuestID { get; set; }

    public uint InstanceId { get; set; }
    public uint timeStarted { get; set; }
    public bool Stopped { get; set; }
    public TesQuest(uint entityID, uint resourceId, uint instanceId, AccountSession session = null) :
       base(entityID, resourceId, PoolTypes.QUEST, null, true, session)
    {
        // An id of 0 skips all the setup below, so QuestID, InstanceId, stages and objectives keep
        // their defaults.
        if (entityID == 0)
        {
            Logging.Write(LogLevel.Warning, "WARNING - Cannot create quest entityId 0 in ObjRefrNetwork collection from {0}",
                StackTrace.WhoCalled(".ctor"));
            return;
        }

        PauseComponents(false);
        EntityId = entityID;
        ResourceId = resourceId;
        QuestID = resourceId;
        ReferenceFormID = resourceId;
        // Start time comes from the world clock, the same clock that feeds the serverTimeMS fields
        // used below.
        timeStarted = worldState.Timestamp;

        var quest = worldState.DataService.Get<QUST>(resourceId);
        // If no QUST record exists, the instanceId argument is ignored and the quest has no
        // stages, objectives or players.
        if (quest is not null)
        {
            Logging.Write(LogLevel.Debug,
                "Found Quest {0} - {1} in ESM Data, Creating Quest TesObject.",
                quest.EditorId, quest.FullName);
            questFlags = (QuestFlags)quest.General.Flags64;
            // QuestIndex is the quest's position in the data service's quest index, which the
            // messages below send instead of the form id.
            QuestIndex = (Quests)worldState.DataService.GetQUSTIndex(resourceId);

            // Only start-game quests get the event component and only Miscellaneous quests get the
            // network component; a quest may get both or neither.
            if (questFlags.HasFlag(QuestFlags.StartGameQuest))
                EnableComponent<EventQuestSnapshotComponent>();

            if (quest.General.QuestType is Server76.Logic.ESM.Signatures.QuestType.Miscellaneous)
                EnableComponent<NetworkQuestSnapshotComponent>();
            
            InstanceId = instanceId;

            // With a session only that player joins; without one, every connected peer with an
            // active actor joins.
            if (session is not null)
            {
                if (session.ActiveActor is not null)
                    activePlayerIds.Add(session.ActiveActor.EntityId);
            }
            else
                foreach (var peer in worldState.ActorManager.GetPeers())
                    if (peer?.ActiveActor is not null)
                        activePlayerIds.Add(peer.ActiveActor.EntityId);

            foreach (var s in quest.Stages)
            {
                var q = new QuestStages
                {
                    StageIndex = s.StageIndex,
                    StageIndexFlags = s.Flags,
                    StageComplete = false
                };
                stages.TryAdd(s.StageIndex, q);
                Logging.Write(LogLevel.Debug, "Reading Quest {0}  - Stage {1} - Stage Flags {2}",
                    quest.EditorId, s.StageIndex, s.Flags);
            }

            foreach (var o in quest.Objectives)
            {
                var objectiveFlags = o.Flags;
                var q = new QuestObjectives
                {
                    ObjectiveIndex = o.Index
                };
                // TryAdd keeps the first objective when the record repeats an index.
                objectives.TryAdd(o.Index, q);
                Logging.Write(LogLevel.Debug, "Reading Quest {0}  - Objective {1} - ",
                    quest.EditorId, o.Index, objectiveFlags);
            }
        }
    }

    /// <summary>
    /// Slot number is the actor's current instance count plus one, so an actor holding 2 instances
    /// gets slot 3. It uses this quest's QuestIndex but the InstanceId of the quest argument, and
    /// it needs the session to have an ActiveActor.
    /// </summary>
    public void AssignInstance(AccountSession session, TesQuest quest)
    {
        session.ActiveActor.UpdateComponent<PlayerPrivateQuestComponent>(item =>
        {
            item.SetQuest(session.ActiveActor.QuestInstances.Count + 1, QuestIndex, quest.InstanceId, true, true);
        });
    }

    /// <summary>
    /// Only draws a free id from the QUEST pool; it does not store it in InstanceId.
    /// </summary>
    public uint GetQuestInstanceId() => worldState.PoolService.GetFreeID(PoolTypes.QUEST);

    public void TESQuestEventEvent(AccountSession session, Quests questIndex, uint arvalue = 0,
        uint questEventType = 0, uint questInstance = uint.MaxValue, ushort objectiveIndex = ushort.MaxValue)
    {
        // Queued on the session instead of being sent at once; questEventType is cast straight to
        // TESQuestEventType.
        worldState.QueueService.Queue(session, MessageTransformer.New<TESQuestEventEventMsg>(item =>
        {
            item.Questkey = new QuestKey
            {
                ObjectiveIndex = objectiveIndex,
                QuestIndex = questIndex,
                QuestInstanceID = questInstance
            };
            item.arValue = arvalue;
            item.TESQuestEventType = (TESQuestEventType)questEventType;
        }));
    }

    public void UpdateObjectives(Actor actor, uint questInstanceId, Quests questIndex,
        List<short> EventType, List<short> Objectives, List<short> ObjectiveStates,
        byte announcestate = 0, bool timer = false, uint time = 0,
        Action callback = null, byte progressMeter = 0xFF)
    {
        // The callback goes to the queue together with this message.
        worldState.QueueService.Queue(actor.Session, MessageTransformer.New<BGSQuestObjectiveInstanceEventBatchedEventMsg>(item =>
        {
            item.ProgressMeter = progressMeter;
            item.QuestInstanceID = questInstanceId;
            item.QuestIndex = questIndex;
            item.AnnounceState = announcestate;
            item.SharedFromPlayerID = uint.MaxValue; // 0xffffffff
            // The timer deadline is the world clock plus time, e.g. a timestamp of 50000 and a
            // time of 30000 give serverTimeMS 80000.
            item.timeManager = new NetworkedTimeManager()
            {
                hasTimer = timer,
                isPaused = false,
                IncrementingTimer = false,
                pauseTime = 0,
                serverTimeMS = worldState.Timestamp + time
            };
            item.BGSQuestObjectiveInstanceEventType = EventType;
            item.ObjectiveIndices = Objectives;
            // Each state is cut to its low byte before the enum cast, so 257 becomes 1.
            item.QuestObjectiveStates = ObjectiveStates.ConvertAll(s => (QuestObjectiveState)(byte)s);
        }), callback);

        // Reads Objectives[0], so the list must not be empty; a negative index such as -1 becomes
        // 65535 after the cast.
        TESQuestEventEvent(actor.Session, questIndex, arvalue: 0, questEventType: 8, questInstance: questInstanceId, objectiveIndex: (ushort)Objectives[0]);
    }


    public void UpdateStage(Actor actor, uint questInstanceId, Quests questIndex,
    ushort stage, QuestFlags flags, byte stageitem = 0, uint eventtype = 6, uint currentRadiantID = 0,
    uint arvalue1 = 0, bool arvalue2 = false, bool arvalue3 = false,
    ushort lvlogstage = 0, byte lvstageitem = 0,
    ushort objectiveindex = ushort.MaxValue, List<Alias> aliases = null,
    bool timerEnabled = false, uint time = 0, bool incrementTimer = false, List<TextVarVal> textvals = null,
    List<RewardItem> rewards = null, List<CurrencyItem> currency = null, List<GlobalValue> globalvals = null, Action callback = null)
    {
        // Nothing changes this value, so every stage update reports 0 XP.
        uint totalXpRewarded = 0;
        // A null actor returns before any message is queued.
        if (actor == null)
            return;

        // Null lists become empty ones, so the array sizes below read 0 instead of throwing.
        if (textvals == null)
            textvals = [];

        if (aliases == null)
            aliases = [];

        if (rewards == null)
            rewards = [];

        if (currency == null)
            currency = [];

        if (globalvals == null)
            globalvals = [];

        worldState.QueueService.Queue(actor.Session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.TESQuestInstanceText;
            // Each count is cast to byte, so 256 entries would be sent as 0. arvalue1 feeds
            // Reserved1, arvalue2 feeds Reserved2 and arvalue3 feeds ShowFanfare, and eventtype
            // defaults to 6.
            item.DataStream = new LargeDataQuestText
            {
                Data = new TESQuestInstanceEvent()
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
                        serverTimeMS = worldState.Timestamp + time
                    },
                    globalValArray = globalvals,
                    globalValArraySize = (byte)globalvals.Count,
                    aliasArraySize = (byte)aliases.Count,
                    aliasArray = aliases,
                    TextVarValArray = textvals,
                    textVarValArraySize = (byte)textvals.Count,
                    OptionalRefHandle = uint.MaxValue,
                    totalXPRewarded = totalXpRewarded,
                    numberOfRewardItems = (byte)rewards.Count,
                    RewardItems = rewards,
                    CurrencyItems = currency,
                    numberOfCurrencyItems = (byte)currency.Count,
                    Reserved1 = arvalue1,
                    Reserved2 = arvalue2,
                    ShowFanfare = arvalue3
                }
            };
        }));
    }

    /// <summary>
    /// A disabled quest skips the base tick entirely.
    /// </summary>
    public override void Tick(double deltaTime)
    {
        if (Disabled)
            return;
        base.Tick(deltaTime);
    }

}

/// <summary>
/// Built from QUST stage data with StageComplete false; StageStarted is left at its default of
/// false.
/// </summary>
public class QuestStages
{
    public ushort StageIndex { get; set; }
    public StageIndexFlags StageIndexFlags { get; set; }
    public bool StageStarted { get; set; }
    public bool StageComplete { get; set; }
}

/// <summary>
/// The constructor sets only ObjectiveIndex, so both status flags begin as false.
/// </summary>
public class QuestObjectives
{
    public ushort ObjectiveIndex { get; set; }
    public bool ObjectiveStarted { get; set; }
    public bool ObjectiveComplete { get; set; }
}
