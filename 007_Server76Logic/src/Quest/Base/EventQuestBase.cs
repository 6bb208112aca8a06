using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Interface;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using Server76.Logic.World.Managers.PublicEvents;
using System.Numerics;
using Server76.Common.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Quest.Base;

/// <summary>
/// Generic base for scripted event quests. Subclass this, set <see cref="questFormID"/> to the event's root quest and
/// <see cref="ExitRadius"/> to its radius, and the base decides join/leave for
/// you as peers move near or away from the root marker. Override the virtual hooks
/// (<see cref="SpawnQuestObjects"/>, <see cref="QuestObjectives"/>,
/// <see cref="CustomButtonPressEventHandler"/>, ...) to add scaffolding and events.
/// </summary>
/// <remarks>
/// Set either the quest index or the form ID; the other is filled in automatically.
/// </remarks>
public abstract class EventQuestBase : IEventQuest
{
    /// <summary>Quest instance id of the public event</summary>
    public uint instanceid;
    public FormIndexLists.Quests questIndex { get; set; }
    public uint questFormID { get; set; }
    /// <summary>The event's quest FormID (<see cref="questFormID"/>).</summary>
    public uint GetFormID() => questFormID;
    public QuestFlags getFlags { get; set; }
    /// <summary>Fallback root marker for distance-based join/leave, used when the quest manager holds
    /// no root marker data for the event.</summary>
    public uint qpRoot;
    public WorldStateService worldState;
    public QUST getQuest;
    /// <summary>
    /// Stays 0 until Init finds a stage.
    /// </summary>
    public ushort startStage = 0;
    /// <summary>Distance (world units) beyond which a joined peer is marked as leaving the event. Defaults to 5000.</summary>
    public float ExitRadius { get; set; } = 5000.0F;
    /// <summary>Distance (world units) within which a peer is considered to have joined the event. Defaults to 5000.</summary>
    public float EntryRadius { get; set; } = 5000.0F;
    /// <summary>
    /// Peers waiting to hear the emergency broadcast. The list is cleared after playing.
    /// </summary>
    public List<uint> ebsPlayers = new();
    public List<uint> joinedPlayers = new();
    /// <summary>
    /// Membership list used for the distance checks, broadcasts and reward payouts.
    /// </summary>
    public List<uint> players = new();
    /// <summary>
    /// Peers outside the exit radius waiting out the grace timer.
    /// </summary>
    public List<uint> playersExitingEvent = new();
    public virtual bool ReadyForCleanUp { get; set; }
    /// <summary>True once the event is fully retired and its quest entry removed (see <see cref="RetireEvent"/>).</summary>
    public bool Retired { get; internal set; }
    /// <summary>Set to true once the event is no longer needed to be used and can be disposed</summary>
    public virtual bool CanDispose { get; set; }
    /// <summary>Will be set to true once the event QuestInvoke has a quest index set</summary>
    public virtual bool IsRunning { get; set; }
    /// <summary>Return true or false to set if the event can be rolled on from a public setter</summary>
    public virtual bool AvailableForPublicEvent { get; set; }
    /// <summary>Object Reference ID used for the interaction trigger. Set to 0 if there is no object. If that happens you will need to override the activation function</summary>
    public uint TriggerRefId { get; set; }
    /// <summary>Keep track of currentObjective and pass to client when updating</summary>
    public List<short> currentObjective = new List<short>();
    public List<ushort> currentStage = new List<ushort>();
    /// <summary>Keep track of completedObjective and pass to client when updating</summary>
    public List<short> completedObjective = new List<short>();
    public List<ushort> completedStage = new List<ushort>();
    /// <summary>Dialogue info group used for the emergency broadcast lines.</summary>
    public uint infogroup = uint.MaxValue;
    /// <summary>List of DialogueInfo to play</summary>
    public List<uint> dialogToPlay = new();
    /// <summary>Whether the quest runs the emergency broadcast script</summary>
    public bool usesEmergencyBroadcastSystem;
    private bool baseInitialized;
    protected const uint EbsIntroJingle = 0x3C337A;
    protected const uint EbsOutroJingle = 0x3C337B;
    /// <summary>
    /// A value of 0 means no quest timer is armed.
    /// </summary>
    private uint questTimerDeadlineMs;
    private Action questTimerExpired;
    private readonly List<LargeDataQuestTargetUpdate.Target> questTargets = new();
    public WorldStateService WorldState => ServiceHost.GetService<WorldStateService>();
    public TimerManager TimerService => WorldState.TimerService;
    public QuestManager QuestService => WorldState.QuestManager;
    public PoolManager PoolService => WorldState.PoolService;
    public NetworkQueueManager QueueService => WorldState.QueueService;

    /// <summary>
    /// Init replaces this worldState from ServiceHost.
    /// </summary>
    public EventQuestBase(WorldStateService worldState)
    {
        this.worldState = worldState;
    }

    /// <summary>
    /// worldState stays null until Init or ActorJoinQuest fetches it.
    /// </summary>
    public EventQuestBase()
    {
    }
    /// <summary>Fills in the missing quest identifier and, on the first call, reads the quest record.</summary>
    public virtual void Init()
    {
        // Replaces any WorldStateService passed to the constructor.
        worldState = ServiceHost.GetService<WorldStateService>();
        // Derive whichever identifier is missing from the other.
        if (questIndex == 0 && questFormID != 0)
        {
            questIndex = (FormIndexLists.Quests)worldState.DataService.GetQUSTIndex(questFormID);
        }
        else if (questFormID == 0 && questIndex != 0)
        {
            questFormID = questIndex.GetFormID();
        }
        // The identifier derivation above runs on every call. The quest record is read only on the
        // first call.
        if (baseInitialized)
        {
            return;
        }
        getQuest = worldState.DataService.Get<QUST>(questFormID);
        if (getQuest != null)
        {
            if (getQuest.Virtualmachineadapter != null)
            {
                foreach (VMAD.ScriptStruct script in getQuest.Virtualmachineadapter.Scripts)
                {
                    // This name is matched case-sensitively, unlike the other script lookups in
                    // this class.
                    if (script.Scriptname == "defaultquestemergencybroadcastscript")
                    {
                        usesEmergencyBroadcastSystem = true;
                        ParseEbsData(script);
                    }
                }
            }
            // The entry stage is the one flagged "start-up", falling back to the first defined stage.
            QuestStage?
                startStage =
                    getQuest.Stages
                        .Where(item => item.Flags.HasFlag(StageIndexFlags.StartUpStage))
                        .FirstOrDefault();
            // Falls back to the first defined stage. With no stages, startStage stays 0.
            if (startStage != null)
            {
                this.startStage = startStage.StageIndex;
            }
            else if (getQuest.Stages.Count != 0)
            {
                this.startStage = getQuest.Stages[0].StageIndex;
            }
            getFlags = (QuestFlags)(int)getQuest.General.Flags64;
        }
        baseInitialized = true;
    }
    /// <summary>Simple inherit of Init where you can get the reference ids it should find. Use these IDS for stuff like triggering scene activator functions and more</summary>
    /// <param name="param1"></param>
    /// <param name="param2"></param>
    /// <param name="param3"></param>
    /// <param name="param4"></param>
    public virtual void Init(uint param1, uint param2, uint param3, uint param4)
    {
    }
    /// <summary>
    /// Adds the player to the quest. If the quest uses the EBS system it will ensure they get those dialog as well
    /// </summary>
    /// <param name="session"></param>
    public virtual void ActorJoinQuest(AccountSession session)
    {
        // Joins are ignored once the event is finishing or retired.
        if (session?.ActiveActor == null || ReadyForCleanUp || Retired)
        {
            return;
        }
        if (worldState == null)
        {
            worldState = ServiceHost.GetService<WorldStateService>();
        }
        // Derive whichever identifier is missing from the other.
        if (questIndex == 0 && questFormID != 0)
        {
            questIndex = (FormIndexLists.Quests)worldState.DataService.GetQUSTIndex(questFormID);
        }
        else if (questFormID == 0 && questIndex != 0)
        {
            questFormID = questIndex.GetFormID();
        }
        if (questIndex != 0)
        {
            // TryAdd keeps whichever instance registered first for this quest index.
            QuestService.ActiveEventQuests.TryAdd(questIndex, this);
            EventQuest? getQuest = worldState.EventQuestManager[questIndex];
            if (getQuest != null)
            {
                // Create the player's quest instance first when it is missing.
                if (session.ActiveActor.GetQuestInstance(questIndex) == null)
                {
                    // The player's quest instance must exist before the public event join.
                    worldState.QuestManager.CreateInstanceAndStoreEventQuest(session, this);
                }
                getQuest.Join(session.ActiveActor);
                // Every successful join overwrites instanceid with the public event's instance id.
                instanceid = getQuest.QuestInstanceId;
            }
            else
            {
                Logging.Write(LogLevel.Quest, "EVENTQUEST - Actor {0} joined quest {1}, but no public event instance exists yet.", TypeHelpers.ToHex(session.ActiveActor.EntityId), questIndex);
            }
        }
        // Each list is kept free of duplicates. A peer is still listed when no public event exists
        // yet.
        if (usesEmergencyBroadcastSystem && !ebsPlayers.Contains(session.ActiveActor.EntityId))
        {
            ebsPlayers.Add(session.ActiveActor.EntityId);
        }
        if (!joinedPlayers.Contains(session.ActiveActor.EntityId))
        {
            joinedPlayers.Add(session.ActiveActor.EntityId);
        }
        if (!players.Contains(session.ActiveActor.EntityId))
        {
            players.Add(session.ActiveActor.EntityId);
        }
    }
    /// <summary>
    /// Removes the player from the quest. Use RetireEvent to remove the quest from the index once its fully finished
    /// </summary>
    /// <param name="session"></param>
    public virtual void ActorExitQuest(AccountSession session)
    {
        if (session?.ActiveActor == null)
        {
            return;
        }
        // Reread from the loaded record, so Init must have loaded getQuest before any exit.
        QuestFlags getFlags = (QuestFlags)(int)getQuest.General.Flags64;
        Actor player = session.ActiveActor;
        QuestInstance? getInstance = player.GetQuestInstance(questIndex);
        // Instance id priority: the player's own quest sequence, then the public event's instance,
        // then the stored instanceid.
        uint questInstance = getInstance?.QuestSequence ?? (worldState.EventQuestManager[questIndex]?.QuestInstanceId ?? instanceid);
        foreach (short index in currentObjective)
        {
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(player, questInstance, questIndex, [(short)QuestObjectiveInstanceEvent.Removed], [index], [(short)QuestObjectiveState.Removed], 0, false, 0, null, 255, false);
        }
        foreach (short index in completedObjective)
        {
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(player, questInstance, questIndex, [(short)QuestObjectiveInstanceEvent.Removed], [index], [(short)QuestObjectiveState.Removed], 0, false, 0, null, 255, false);
        }
        worldState.QuestManager.InvokeQuest(player, questInstance, questIndex, startStage, getFlags, 0, 7u, 1u, 0u, false, false, 0, 0, 65535, new List<Alias>(), false, 0u, false, new List<TextVarVal> { new TextVarVal { Id = 0, Value = 0f } }, null, null, null, null, 0u);
        worldState.EventQuestManager[questIndex]?.Leave(player);
        players.Remove(player.EntityId);
        joinedPlayers.Remove(player.EntityId);
        // Clearing the pending-exit entry means a grace timer still running for this peer finds
        // nothing and cannot exit the peer a second time.
        playersExitingEvent.Remove(player.EntityId);
        if (getInstance != null)
        {
            // The private quest slot is written only when it lies within the component's array.
            // The instance is removed either way.
            int slot = (int)getInstance.PrivateQuestIndex;
            player.UpdateComponent<PlayerPrivateQuestComponent>(item =>
            {
                if (slot >= 0 && slot < item.PrivateQuests.Length)
                {
                    item.SetQuest(slot, questIndex, questInstance, false, false);
                }
            });
            player.QuestInstances.Remove(questIndex);
        }
    }
    /// <summary>Drops any per-peer quest state for a peer that is being purged from the world.</summary>
    /// <param name="entityId">The original peer's entity id.</param>
    public virtual void PurgePlayer(uint entityId)
    {
        players.Remove(entityId);
        joinedPlayers.Remove(entityId);
        ebsPlayers.Remove(entityId);
        playersExitingEvent.Remove(entityId);
    }
    /// <summary>Applies the entry/exit radii authored on the quest's DefaultEventQuest script. Returns the
    /// entry radius that was applied, or 0 when none was authored.</summary>
    protected float ApplyDefaultEventQuestRadii()
    {
        VMAD.ScriptStruct? script = getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, "DefaultEventQuest", StringComparison.OrdinalIgnoreCase));
        if (script?.Properties == null)
        {
            return 0f;
        }
        float entryRadius = 0f;
        foreach (VMAD.VmadPropertyStruct property in script.Properties)
        {
            // Only positive float values apply. Anything else leaves the current radius as it is.
            if (property.Propertytype == VMADType.Float && property.Data != null)
            {
                if (string.Equals(property.Propertyname, "ActivityEnterRadius", StringComparison.OrdinalIgnoreCase) && property.Data.FloatData > 0f)
                {
                    EntryRadius = entryRadius = property.Data.FloatData;
                }
                else if (string.Equals(property.Propertyname, "ActivityExitRadius", StringComparison.OrdinalIgnoreCase) && property.Data.FloatData > 0f)
                {
                    ExitRadius = property.Data.FloatData;
                }
            }
        }
        // Only the entry radius is returned. The exit radius is applied but not reported.
        return entryRadius;
    }
    /// <summary>Applies the radii authored on the root reference's radius override script, if it has one.</summary>
    protected void ApplyEventRootRadiusOverride(uint rootReference)
    {
        // A reference of 0 applies nothing.
        REFR? rootRef = rootReference != 0 ? worldState?.DataService?.Get<REFR>(rootReference) : null;
        VMAD.ScriptStruct? script = rootRef?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, "DefaultEventRadiusOverrideScript", StringComparison.OrdinalIgnoreCase));
        if (script?.Properties == null)
        {
            return;
        }
        foreach (VMAD.VmadPropertyStruct property in script.Properties)
        {
            if (property.Propertytype != VMADType.Float || property.Data == null || property.Data.FloatData <= 0f)
            {
                continue;
            }
            // Both radius methods write the same properties, so whichever runs last wins.
            if (string.Equals(property.Propertyname, "ActivityEnterRadius", StringComparison.OrdinalIgnoreCase))
            {
                EntryRadius = property.Data.FloatData;
            }
            else if (string.Equals(property.Propertyname, "ActivityExitRadius", StringComparison.OrdinalIgnoreCase))
            {
                ExitRadius = property.Data.FloatData;
            }
        }
    }
    /// <summary>Spawns the root marker reference as a quest item. Returns null when the reference is unknown.</summary>
    protected TesObject SpawnQuestRootMarker()
    {
        REFR? rootRef = worldState.DataService.Get<REFR>(qpRoot);
        if (rootRef == null)
        {
            return null;
        }
        TesObject marker = worldState.ObjectManager.SpawnPlacedRef(rootRef, WorldStateService.Appalachia);
        marker.IsQuestItem = true;
        return marker;
    }
    /// <summary>Adds the player to the quest as a HUD quest, replays the current objectives and stages and
    /// sends the quest targets when the target objective is active.</summary>
    protected void JoinAsHudQuest(AccountSession session, List<LargeDataQuestTargetUpdate.Target> addedTargets, List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets)
    {
        Actor player = session.ActiveActor;
        // TryAdd keeps any instance the player already has. The slot is counted before the add.
        // Example: two existing instances give PrivateQuestIndex 3.
        session.ActiveActor.QuestInstances.TryAdd(questIndex, new QuestInstance
        {
            PrivateQuestIndex = (uint)(session.ActiveActor.QuestInstances.Count + 1),
            QuestFormID = questFormID,
            Player = session.ActiveActor.EntityId,
            QuestIndex = questIndex,
            CurrentStage = 0,
            Objectives = new List<short>(),
            QuestSequence = instanceid,
            EventQuest = null,
            Quest = null,
        });
        if (!players.Contains(player.EntityId))
        {
            players.Add(player.EntityId);
        }
        if (getQuest != null)
        {
            // These flags are ORed into the property itself and stay set for later calls.
            getFlags |= QuestFlags.ClearWaypointOnStageSet;
            getFlags |= QuestFlags.StartQuest;
            foreach (short objective in currentObjective)
            {
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(player, instanceid, questIndex, new List<short> { 4, 1 }, new List<short> { objective, objective }, new List<short> { 1, 1 }, 0, false, 0, null, 255, false, true);
            }
            foreach (ushort stage in currentStage)
            {
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 8u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false, new List<TextVarVal>(), null, null, null, null, 0u);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 6u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false, new List<TextVarVal>(), null, null, null, null, 0u);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 4u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false, new List<TextVarVal>(), null, null, null, null, 0u);
            }
        }
        player.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
        {
            item.ClosestQPRootID = qpRoot;
            item.ClosestQPRootQuestID = questFormID;
            item.ClosestQPRootQuestInstanceID = instanceid;
            item.ClosestQPServerTimeMS = worldState.Timestamp;
            // A fixed radius is reported here instead of EntryRadius.
            item.ClosestQPRootActivityRadius = 3000;
            item.IsInClosestQPBounds = true;
        });
        if (currentObjective.Contains(300))
        {
            UpdateQuestTargetList(addedTargets, removedTargets, session);
        }
    }
    public virtual void QuestObjectives(QuestObjects objects)
    {
    }
    public virtual void QuestStages(QuestObjects objects)
    {
    }
    public virtual void SpawnQuestObjects()
    {
    }
    public virtual void CustomButtonPressEventHandler(ActiveUIEvents activeUIEvents, RequestButtonPressOnServer msg)
    {
    }
    /// <summary>
    /// Returns items or timer based events that need to be updated with the new quantities of items left etc Should only be used with controllers
    /// </summary>
    /// <param name="itemID"></param>
    /// <param name="quantity"></param>
    /// <param name="player"></param>
    public virtual void UpdateItemQuantities(uint itemID, uint quantity, Actor player = null)
    {
    }
    /// <summary>
    /// Called when you want to test an event.
    /// </summary>
    public virtual void TestingEntryPoint()
    {
    }
    /// <summary>Handles a developer "event" action. Returns null when the action is not supported.</summary>
    public virtual string DebugCommand(string action, Actor player)
    {
        // Null tells the caller the action is not supported.
        return null;
    }
    public virtual bool HandleEventFastTravel(AccountSession session)
    {
        return false;
    }

    /// <summary>
    /// Track the given actor lists so they can never hold a removed actor: whenever an actor is
    /// removed from the world it is purged from every tracked list.
    /// </summary>
    protected void TrackActorList(params List<Actor>[] lists)
    {
        if (lists == null)
        {
            return;
        }
        foreach (List<Actor> list in lists)
        {
            if (list != null && !trackedActorLists.Contains(list))
            {
                trackedActorLists.Add(list);
            }
        }
        // A single handler is subscribed for the life of the instance. Lists added later are still
        // purged because the handler reads trackedActorLists when it runs.
        if (trackedActorPurge != null || trackedActorLists.Count == 0)
        {
            return;
        }
        trackedActorPurge = removed =>
        {
            uint removedId = removed.EntityId;
            foreach (List<Actor> list in trackedActorLists)
            {
                // Null entries are dropped together with the removed actor.
                list.RemoveAll(actor => actor == null || actor.EntityId == removedId);
            }
        };
        (worldState ?? WorldState).ActorManager.ActorRemoved += trackedActorPurge;
    }

    /// <summary>EBS dialogue topics keyed by the quest stage that triggers them, harvested from the
    /// EBS script's StageOrMessageID/EBSTopic property pairs at Init.</summary>
    protected readonly Dictionary<ushort, uint> ebsStageTopics = new();
    private readonly List<List<Actor>> trackedActorLists = new();
    private Action<Actor> trackedActorPurge;

    /// <summary>The stage holding the quest's authored reward: a stage with a log entry holding a legendary reward, a reward form, rewarded items, an XP amount, or a currency amount.</summary>
    protected ushort AuthoredRewardStage()
    {
        // Rewards count only when a log entry carries one. Currency needs both a currency form and
        // a nonzero amount global.
        List<QuestStage> stages = (worldState ?? WorldState).DataService.Get<QUST>(questFormID)?.Stages;
        List<QuestStage> candidates =
            stages?.Where(s => s.LogEntries != null && s.LogEntries.Any(e =>
                e.HasLegendaryReward
                || (e.RewardForm ?? 0) > 0
                || e.RewardedItems.Count > 0
                || (e.XpAmountGlobal ?? 0) > 0
                || (e.XpAmount ?? 0) > 0
                || ((e.RewardCurrency ?? 0) > 0 && (e.CurrencyAmountGlobal ?? 0) != 0)))
            .ToList();
        // Returning 0 means "no reward stage". FinishEvent pays nothing for stage 0, so a reward
        // authored on stage 0 is never paid.
        if (candidates == null || candidates.Count <= 0)
        {
            return 0;
        }
        // Prefer a stage explicitly flagged CompletesQuest; if none exists, fall back to the first candidate.
        return (candidates.FirstOrDefault(s => s.LogEntries.Any(e => e.StageFlags.HasFlag(QuestLogEntryFlags.CompletesQuest))) ?? candidates[0]).StageIndex;
    }

    /// <summary>Quest timer duration in seconds, read from the QUST's QTLM timer-length global; falls back
    /// to <paramref name="fallback"/> when the quest authors no positive value.</summary>
    protected double AuthoredQuestTimerSeconds(double fallback)
    {
        WorldStateService ws = worldState ?? WorldState;
        uint max = ws.DataService.Get<QUST>(questFormID)?.QTLM_TimerLengthMax_GLOB ?? 0;
        // A missing or zero global id, an unknown GLOB, or a value of 0 or less all use the
        // fallback. Example: a GLOB of 300 gives 300 s, and -1 gives the fallback.
        float seconds = max != 0 ? ws.DataService.Get<GLOB>(max)?.Fltv ?? 0f : 0f;
        return seconds > 0 ? seconds : fallback;
    }

    /// <summary>Arms the quest timer: once it expires, <paramref name="onExpired"/> runs and the event
    /// is finished as failed (see <see cref="Tick"/>).</summary>
    protected void ArmQuestTimer(double fallbackSeconds, Action onExpired = null)
    {
        // The deadline is in milliseconds on the world timestamp. Example: 600 s gives Timestamp +
        // 600000. Arming again replaces both the deadline and the callback.
        questTimerDeadlineMs = (worldState ?? WorldState).Timestamp
            + (uint)(AuthoredQuestTimerSeconds(fallbackSeconds) * 1000.0);
        questTimerExpired = onExpired;
    }

    /// <summary>Remaining quest timer countdown in milliseconds.</summary>
    protected uint QuestTimerRemainingMs()
    {
        uint now = (worldState ?? WorldState).Timestamp;
        // Returns 0 once the deadline has passed instead of wrapping below zero.
        return questTimerDeadlineMs > now ? questTimerDeadlineMs - now : 0u;
    }

    /// <summary>
    /// Ends the event: on success pays the authored reward (XP, leveled lists, item rewards and currency)
    /// plus the reward popup to every player, then marks the event ready for clean-up. A second call
    /// after the event is ready for clean-up or retired does nothing.
    /// </summary>
    /// <param name="success">It is a good job if true</param>
    protected void FinishEvent(bool success)
    {
        // Rewards are paid at most once. A repeat call after finishing or retiring returns here.
        if (ReadyForCleanUp || Retired)
        {
            return;
        }
        // A failed event pays no rewards at all.
        ushort stage = success ? AuthoredRewardStage() : (ushort)0;
        if (stage != 0)
        {
            // Grant first, then send the popup for what was granted.
            foreach (uint playerEntityId in players.ToArray())
            {
                // Only peers that are present right now are rewarded. ReadyForCleanUp is set after
                // paying, and from then on joins are refused.
                if ((worldState ?? WorldState).ActorManager.TryGetPeerActor(playerEntityId, out Actor peer))
                {
                    (List<RewardItem> rewardItems, List<CurrencyItem> rewardCurrency, uint rewardXp) = GrantAuthoredReward(peer, stage);
                    SendRewardPopup(peer, stage, rewardItems, rewardCurrency, rewardXp);
                }
            }
        }
        ReadyForCleanUp = true;
        Logging.Write(LogLevel.Quest, "{0}: event {1}{2}.", GetType().Name, success ? "succeeded" : "failed", stage != 0 ? $" (stage {stage} rewards paid)" : "");
    }

    /// <summary>Grants one player the authored reward of the given stage: the reward leveled list, the
    /// rewarded items, legendary rewards, XP and currency. Returns what was granted for the reward popup;
    /// returns empty results for an actor without a session or a stage without a reward entry.</summary>
    protected (List<RewardItem> items, List<CurrencyItem> currency, uint xp) GrantAuthoredReward(Actor actor, ushort stage)
    {
        List<RewardItem> rewardItems = new();
        List<CurrencyItem> rewardCurrency = new();
        WorldStateService world = worldState ?? WorldState;
        if (actor?.Session == null)
        {
            return (rewardItems, rewardCurrency, 0);
        }
        // The reward-entry test must match the one in AuthoredRewardStage. If the two differ, the
        // chosen stage can yield no entry and nothing is paid.
        QuestLogEntry? entry = world.DataService.Get<QUST>(questFormID)
            ?.Stages?.FirstOrDefault(s => s.StageIndex == stage)
            ?.LogEntries?.FirstOrDefault(e => e.HasLegendaryReward || (e.RewardForm ?? 0) > 0 || e.RewardedItems.Count > 0 || (e.XpAmountGlobal ?? 0) > 0 || (e.XpAmount ?? 0) > 0 || ((e.RewardCurrency ?? 0) > 0 && (e.CurrencyAmountGlobal ?? 0) != 0));
        if (entry == null)
        {
            return (rewardItems, rewardCurrency, 0);
        }
        // Snapshot the inventory so the newly granted items can be reported afterwards.
        Dictionary<uint, uint> before = actor.Inventory.GetAllItems()
            .ToDictionary(item => item.SerializeID, item => item.Count);
        // The leveled list is looked up in the data service first, then read raw from the ESM. A
        // missing session level counts as level 1.
        if (entry.RewardForm is uint listId && listId != 0
            && (world.DataService.Get<LVLI>(listId) ?? world.ESM?.GetRawTyped<LVLI>(listId, "LVLI")) is { } rewardList)
        {
            world.Inventories.ProcessLeveledItemList(rewardList, actor.EntityId,
                Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1), false);
        }
        foreach (RewardeditemStruct grant in entry.RewardedItems.Where(value => value.Item != 0 && value.Count != 0))
        {
            // Zero items and zero counts were filtered out above. The count is capped at
            // int.MaxValue first, so the checked cast cannot overflow.
            world.Inventories.AddRewardedItem(actor, grant.Item, checked((int)Math.Min(grant.Count, int.MaxValue)));
        }
        world.Inventories.GrantLegendaryRewards(actor, entry);
        // A stack is reported only when its count rose above the snapshot taken before granting; a
        // new stack counts from 0. Example: 3 before and 5 after reports 2. The snapshot is built
        // with ToDictionary, which throws on a repeated SerializeID.
        rewardItems = actor.Inventory.GetAllItems()
            .Where(item => item.Count > (before.TryGetValue(item.SerializeID, out uint had) ? had : 0))
            .Select(item => new RewardItem
            {
                itemHandle = item.SerializeID,
                LeveledListFormID = entry.RewardForm.GetValueOrDefault(),
                itemID = item.ItemFormID,
                numOfRewardedItems = item.Count - (before.TryGetValue(item.SerializeID, out uint had) ? had : 0),
            })
            .ToList();
        // rewardXpValue is unsigned — a negative result must not wrap; negatives floor at zero.
        uint xp = (uint)Math.Clamp(MathF.Round(Glob(entry.XpAmountGlobal, entry.XpAmount)), 0f, 30000f);
        // xp was rounded and clamped to 0..30000. Example: 12.6 gives 13, -5 gives 0, 45000 gives
        // 30000. A set global wins over the literal XpAmount. A global that cannot be found falls
        // back to the literal.
        if (xp > 0)
        {
            world.Progression.ApplyXP(actor.Session, checked((int)xp), XPSource.Quest);
        }
        uint currencyId = entry.RewardCurrency ?? 0;
        // Currency has no literal amount, only its global. The cap is ushort.MaxValue >> 2 =
        // 16383, so a global of 20000 pays 16383.
        uint currencyAmount = (uint)Math.Clamp(MathF.Round(Glob(entry.CurrencyAmountGlobal, null)), 0f, ushort.MaxValue >> 2);
        if (currencyId != 0 && currencyAmount > 0)
        {
            if (currencyId == 15U)
            {
                // Caps need their currency record before the caps are modified.
                if (!world.Inventories.GetCurrencies(actor.EntityId).ContainsKey(currencyId))
                {
                    world.Inventories.AddCurrency(actor.EntityId, currencyId, 0);
                }
                actor.Inventory.ModifyCaps(actor.Session, checked((int)currencyAmount));
            }
            else
            {
                world.Inventories.AddCurrency(actor.EntityId, currencyId, currencyAmount);
            }
            rewardCurrency.Add(new CurrencyItem { currencyID = currencyId, currencyAmount = currencyAmount });
        }
        Logging.Write(LogLevel.Quest, "{0}: stage {1} reward for {2:X8}: {3} XP, {4} item stack(s), {5} currency", GetType().Name, stage, actor.EntityId, xp, rewardItems.Count, currencyAmount);
        return (rewardItems, rewardCurrency, xp);

        // Reads the value of a global when one is set, otherwise the literal amount.
        float Glob(uint? globalId, float? literal)
        {
            if (globalId is uint id && id != 0)
            {
                return world.DataService.Get<GLOB>(id)?.Fltv ?? literal.GetValueOrDefault();
            }
            return literal.GetValueOrDefault();
        }
    }

    /// <summary>Shows the client reward popup for an already-granted authored reward by invoking the
    /// reward stage with the granted items, currency and XP.</summary>
    protected void SendRewardPopup(Actor actor, ushort stage, List<RewardItem> items, List<CurrencyItem> currency, uint xp)
    {
        // No popup when nothing was granted, or when the actor has no session.
        if (actor?.Session == null || (items.Count == 0 && currency.Count == 0 && xp == 0))
        {
            return;
        }
        WorldStateService world = worldState ?? WorldState;
        // A local copy, so the getFlags property is left unchanged.
        QuestFlags flags = getFlags | QuestFlags.ClearWaypointOnStageSet | QuestFlags.StartQuest;
        // The quest manager decides when the deferred invoke runs.
        world.QuestManager.DeliverRewardPopup(actor, () => world.QuestManager.InvokeQuest(
            actor, instanceid, questIndex, stage, flags, 0, 11u, 1u, 0u, false, true, 0, 0, 65535,
            new List<Alias>(), false, 0u, false, null, items, currency, null, null, xp));
    }

    /// <summary>
    /// Completely disposes and clears the player list. The same as using RetireEvent
    /// </summary>
    public void ForceRetire()
    {
        RetireEvent();
    }

    /// <summary>
    /// Marks the event ready for clean-up and retires it from the quest manager.
    /// </summary>
    protected void RetireEvent()
    {
        // Marked ready for clean-up first, so FinishEvent and ActorJoinQuest do nothing from here
        // on.
        ReadyForCleanUp = true;
        (worldState ?? WorldState).QuestManager.RetireEventQuest(this);
    }
    /// <summary>Releases per-event tracking. Overrides should call base.Dispose().</summary>
    public virtual void Dispose()
    {
        // Nothing to release when no list was ever tracked. A second call also returns here.
        if (trackedActorPurge == null)
        {
            return;
        }
        (worldState ?? WorldState).ActorManager.ActorRemoved -= trackedActorPurge;
        // The ActorRemoved subscription holds a reference to this instance until it is removed.
        trackedActorPurge = null;
        trackedActorLists.Clear();
    }
    private void ParseEbsData(VMAD.ScriptStruct script)
    {
        // The EBS data is an array of structs holding a stage and a dialogue topic each.
        VMAD.VmadPropertyStruct? getItem = script.Properties?.FirstOrDefault(p => p.Propertyname.Equals("EBSData", StringComparison.OrdinalIgnoreCase) && p.Propertytype == VMADType.ArrayOfStructs);
        if (getItem?.Data?.ScriptArray == null)
        {
            return;
        }
        foreach (VMAD.ScriptpropertiesStruct current in getItem.Data.ScriptArray)
        {
            if (current.Properties == null)
            {
                continue;
            }
            // Entries with a missing or negative stage, or with no topic, are skipped. A repeated
            // stage keeps the last topic.
            int stage = current.Properties.FirstOrDefault(p => p.Propertyname.Equals("StageOrMessageID", StringComparison.OrdinalIgnoreCase) && p.Propertytype == VMADType.Int32)?.Data?.Int32Data ?? -1;
            uint topic = current.Properties.FirstOrDefault(p => p.Propertyname.Equals("EBSTopic", StringComparison.OrdinalIgnoreCase) && p.Propertytype == VMADType.Object)?.Data?.ObjectData?.FormID ?? 0;
            if (stage >= 0 && topic != 0)
            {
                ebsStageTopics[(ushort)stage] = topic;
            }
        }
    }

    /// <summary>Broadcasts the EBS intro/line/outro for a stage's dialogue topic, if that stage has one.</summary>
    protected bool BroadcastEbsForStage(ushort stage)
    {
        // Returns whether the stage has a topic, not whether anyone heard it.
        if (!ebsStageTopics.TryGetValue(stage, out uint topic))
        {
            return false;
        }
        BroadcastEbs(topic);
        return true;
    }

    protected void BroadcastEbs(uint dialTopic)
    {
        if (dialTopic == 0 || worldState?.DialogueManager == null)
        {
            return;
        }
        List<uint>? infos = worldState.DataService.GetDialogueData(dialTopic)?.InfoId;
        if (infos == null || infos.Count == 0)
        {
            return;
        }
        // One line is picked for the whole broadcast, so every player hears the same line.
        uint dialogue = infos[MersenneRandom.Random(0, infos.Count)];
        // Iterate a snapshot of the player list.
        foreach (uint entityId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(entityId, out AccountSession session) || session?.ActiveActor == null)
            {
                continue;
            }
            Actor peer = session.ActiveActor;
            // Each player gets the intro jingle, the line and the outro jingle, in that order.
            worldState.DialogueManager.PlayDialog(EbsIntroJingle, entityId, peer, uint.MaxValue);
            worldState.DialogueManager.PlayDialog(dialogue, entityId, peer, uint.MaxValue);
            worldState.DialogueManager.PlayDialog(EbsOutroJingle, entityId, peer, uint.MaxValue);
        }
    }

    /// <summary>
    /// Plays a SCEN script's lines to the players in order. Dialogue actions contribute their topic's
    /// first info, radio actions the radio topic's first info; lines play in the action's Index order,
    /// lineDelaySeconds apart. Returns the number of lines scheduled (or played immediately).
    /// </summary>
    protected int PlaySceneDialogue(uint sceneFormId, double lineDelaySeconds = 4)
    {
        SCEN? scene = worldState.DataService.Get<SCEN>(sceneFormId)
            ?? worldState.ESM?.GetRawTyped<SCEN>(sceneFormId, "SCEN");
        if (scene?.Actions == null)
        {
            return 0;
        }
        int order = 0;
        foreach (SceneAction action in scene.Actions.OrderBy(a => a.Index))
        {
            uint topic = action.Type switch
            {
                SceneActionType.Dialog => action.DialogueActionPayload?.Topic ?? 0,
                SceneActionType.Radio => action.RadioActionPayload?.Topic ?? 0,
                _ => 0u,
            };
            if (topic == 0)
            {
                continue;
            }
            uint info = worldState.DataService.GetDialogueData(topic)?.InfoId?.FirstOrDefault() ?? 0;
            if (info == 0)
            {
                continue;
            }
            // The first line plays at once and line n plays n × lineDelaySeconds later. Example:
            // with a delay of 4, three lines play at 0, 4 and 8 s. Skipped actions do not advance
            // order, so they leave no gap.
            if (order == 0)
            {
                BroadcastSceneLine(info);
            }
            else
            {
                // The timer calls BroadcastSceneLine, which reads players when it fires, so peers
                // who join later still hear the later lines.
                worldState.TimerService.CreateTimer(order * lineDelaySeconds, _ => BroadcastSceneLine(info));
            }
            order++;
        }
        return order;
    }
    private void BroadcastSceneLine(uint info)
    {
        foreach (uint entityId in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(entityId, out AccountSession session)
                && session?.ActiveActor != null)
            {
                worldState.DialogueManager?.PlayDialog(info, entityId, session.ActiveActor, uint.MaxValue);
            }
        }
    }
    /// <summary>
    /// Plays the Emergency BroadCast System dialogue. Called during a tick event and is only opened after a player enters their quest radius
    /// </summary>
    public virtual void EmergencyBroadcastSystem()
    {
        List<INFO> findRandomDialogue = worldState.DataService.Query<INFO>(item => item.Infogroup == this.infogroup);
        if (findRandomDialogue.Count() > 0)
        {
            bool foundBroadcastLine = false;
            foreach (INFO item in findRandomDialogue)
            {
                ResponseFlags getFlags = (ResponseFlags)(int)item.Responseflags.Flags;
                if (getFlags.HasFlag(ResponseFlags.UseEmergencyBroadCastSystem))
                {
                    dialogToPlay.Add(item.FormID);
                    foundBroadcastLine = true;
                }
            }
            if (foundBroadcastLine)
            {
                // One random line is shared by every peer in this broadcast.
                int random = MersenneRandom.Random(0, dialogToPlay.Count);
                foreach (uint entityId in ebsPlayers)
                {
                    if (worldState.ActorManager.TryGetPeerActor(entityId, out var peer))
                    {
                        worldState.DialogueManager.PlayDialog(EbsIntroJingle, entityId, peer, uint.MaxValue);
                        worldState.DialogueManager.PlayDialog(dialogToPlay[random], entityId, peer, uint.MaxValue);
                        worldState.DialogueManager.PlayDialog(EbsOutroJingle, entityId, peer, uint.MaxValue);
                    }
                }
                // Clearing ensures each joined peer hears the broadcast once, not on every tick.
                ebsPlayers.Clear();
            }
            return;
        }
        // This path runs when the infogroup has no INFO records.
        int fallbackIndex = MersenneRandom.Random(0, dialogToPlay.Count);
        foreach (uint entityId in ebsPlayers)
        {
            if (worldState.ActorManager.TryGetPeerActor(entityId, out var peer))
            {
                worldState.DialogueManager.PlayDialog(EbsIntroJingle, entityId, peer, uint.MaxValue);
                // With no lines collected, peers still hear the intro and outro jingles.
                if (dialogToPlay.Count() > 0)
                {
                    worldState.DialogueManager.PlayDialog(dialogToPlay[fallbackIndex], entityId, peer, uint.MaxValue);
                }
                worldState.DialogueManager.PlayDialog(EbsOutroJingle, entityId, peer, uint.MaxValue);
            }
        }
        ebsPlayers.Clear();
    }
    /// <summary>
    /// The heartbeat function that is called each tick and managed the public event quest system and also the targeting system
    /// </summary>
    /// <param name="deltaTime"></param>
    public virtual void Tick(float deltaTime)
    {
        // The deadline is zeroed before the callback runs so the timer fires only once, even when
        // the callback throws. The exception is logged and the event is still finished as failed.
        // Returning here skips join/leave handling for the rest of this tick.
        if (questTimerDeadlineMs != 0 && !ReadyForCleanUp && worldState.Timestamp >= questTimerDeadlineMs)
        {
            questTimerDeadlineMs = 0;
            try
            {
                questTimerExpired?.Invoke();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "{0}: quest-timer cleanup failed :: {1}", GetType().Name, ex);
            }
            FinishEvent(false);
            return;
        }
        // The root marker comes from the quest manager's marker data and falls back to qpRoot.
        // Without a spawned root object the tick ends here, and no join, leave or EBS runs.
        QuestService.PublicEventQuestsRootMarkers!.TryGetValue(questIndex, out EventRootMarkerData? getMarkerData);
        uint rootMarkerId = getMarkerData?.rootMarkerID ?? qpRoot;
        TesObject? getRootObject = worldState.ObjectManager[rootMarkerId];
        if (getRootObject == null)
        {
            return;
        }
        float entryRadius = getMarkerData?.rootMarkerEnterRadius is not null and var radius ? (float)radius : EntryRadius;
        // An ExitRadius of -1 turns leaving off entirely; otherwise a positive exit radius from
        // the root marker data wins over ExitRadius.
        float exitRadius = ExitRadius == -1 ? -1 : getMarkerData?.rootMarkerExitRadius > 0 ? getMarkerData.rootMarkerExitRadius : ExitRadius;
        // The exit radius never drops below the entry radius, which leaves a band where members
        // stay and non-members are not added. Example: entry 5000 and exit 3000 becomes exit 5000,
        // so a peer at 4000 is neither dropped nor added again each tick.
        if (exitRadius != -1 && exitRadius < entryRadius)
        {
            exitRadius = entryRadius;
        }
        // Iterate a snapshot: leaving changes the membership of the player list.
        foreach (uint entityId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeerActor(entityId, out Actor player))
            {
                continue;
            }
            // Leaving is checked only in Appalachia. When exitRadius is -1 every distance passes
            // this test, so the -1 check below is what blocks the exit. A pending peer found
            // inside the radius, or outside Appalachia, drops to the else branch and has the
            // pending exit cancelled.
            if (Vector3.Distance(getRootObject.Position, player.Position) > exitRadius && player.LocationId == WorldStateService.Appalachia)
            {
                if (exitRadius != -1 && !playersExitingEvent.Contains(player.EntityId))
                {
                    playersExitingEvent.Add(player.EntityId);
                    QuestInstance? getQuest = player.GetQuestInstance(questIndex);
                    player.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                    {
                        item.ClosestQPRootID = rootMarkerId;
                        item.ClosestQPRootQuestID = questFormID;
                        item.ClosestQPRootQuestInstanceID = getQuest?.QuestSequence ?? (worldState.EventQuestManager[questIndex]?.QuestInstanceId ?? instanceid);
                        item.ClosestQPServerTimeMS = worldState.Timestamp;
                        item.ClosestQPRootActivityRadius = (uint)entryRadius;
                        item.IsInClosestQPBounds = false;
                        item.IsQPOutOfBounds = true;
                    });
                    // Ten-second grace period. The timer exits the peer only if it is still
                    // pending then; coming back inside the radius removes it from
                    // playersExitingEvent, so the timer does nothing.
                    worldState.TimerService.CreateTimer(10, id =>
                    {
                        if (playersExitingEvent.Contains(player.EntityId))
                        {
                            ActorExitQuest(player.Session);
                        }
                    });
                }
            }
            else if (playersExitingEvent.Contains(player.EntityId))
            {
                playersExitingEvent.Remove(player.EntityId);
                QuestInstance? getQuest = player.GetQuestInstance(questIndex);
                player.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                {
                    item.ClosestQPRootID = rootMarkerId;
                    item.ClosestQPRootQuestID = questFormID;
                    item.ClosestQPRootQuestInstanceID = getQuest?.QuestSequence ?? (worldState.EventQuestManager[questIndex]?.QuestInstanceId ?? instanceid);
                    item.ClosestQPServerTimeMS = worldState.Timestamp;
                    item.ClosestQPRootActivityRadius = (uint)entryRadius;
                    item.IsInClosestQPBounds = true;
                    item.IsQPOutOfBounds = false;
                });
            }
        }
        foreach (AccountSession session in worldState.ActorManager.GetPeers())
        {
            // Joining uses a strict "closer than entryRadius" test, only in Appalachia, and only
            // for peers not already in players.
            if (Vector3.Distance(getRootObject.Position, session.ActiveActor.Position) < entryRadius && !players.Contains(session.ActiveActor.EntityId) && session.ActiveActor.LocationId == WorldStateService.Appalachia)
            {
                // Read before the join. When the manager holds no public event for this quest, the
                // stored instanceid is used.
                uint getQuest = worldState.EventQuestManager[questIndex]?.QuestInstanceId ?? instanceid;
                ActorJoinQuest(session);
                session.ActiveActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                {
                    item.ClosestQPRootID = rootMarkerId;
                    item.ClosestQPRootQuestID = questFormID;
                    item.ClosestQPRootQuestInstanceID = getQuest;
                    item.ClosestQPServerTimeMS = worldState.Timestamp;
                    item.ClosestQPRootActivityRadius = (uint)entryRadius;
                    item.IsInClosestQPBounds = true;
                    item.IsQPOutOfBounds = false;
                });
            }
        }
        // ebsPlayers holds only peers that joined since the last broadcast;
        // EmergencyBroadcastSystem clears it once it has played.
        if (ebsPlayers.Count > 0)
        {
            EmergencyBroadcastSystem();
        }
    }
    /// <summary>Updates the tracked quest targets and sends the full target list to the quest owner.</summary>
    public void UpdateQuestTargetList(List<LargeDataQuestTargetUpdate.Target> targets, List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets, AccountSession questOwner)
    {
        List<LargeDataQuestTargetUpdate.TargetList> newQuestTargets = new();
        foreach (LargeDataQuestTargetUpdate.RemovedTarget remove in removedTargets)
        {
            // Removals run before additions.
            questTargets.RemoveAll(x => x.TargetInstanceID == remove.TargetInstanceID && x._QuestKey == remove._QuestKey);
        }
        foreach (LargeDataQuestTargetUpdate.Target target in targets)
        {
            questTargets.RemoveAll(x => x.TargetInstanceID == target.TargetInstanceID && x._QuestKey == target._QuestKey);
            questTargets.Add(target);
        }
        // The whole accumulated list is sent, together with the removals, to this one owner.
        newQuestTargets.Add(new LargeDataQuestTargetUpdate.TargetList { Targets = questTargets });
        worldState.QueueService.Queue(questOwner, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.QuestTargetUpdate;
            item.DataStream = new LargeDataQuestTargetUpdate { TargetLists = newQuestTargets, RemovedTargets = removedTargets };
        }));
    }
    /// <summary>Handles actor interaction and activation for this quest.</summary>
    /// <param name="tesObject">Tes object involved in the action.</param>
    public virtual void HandleActivation(TesObject tesObject, Actor interactingActor = null)
    {
        if (tesObject == null)
        {
            return;
        }
        Logging.Write(LogLevel.Script, "Activated object {0} on quest {1}", TypeHelpers.ToHex(tesObject.EntityId), questFormID.ToString());
    }
    /// <summary>
    /// By default the requested terminal base is used unchanged.
    /// </summary>
    public virtual uint ResolveTerminalBase(Actor actor, uint terminalRefId, uint requestedTerminalBaseId) => requestedTerminalBaseId;

    /// <summary>True when the actor is in the running quest and the keyword is in the QUST keyword
    /// list or on the quest's activePlayers alias.</summary>
    public virtual bool ActorHasQuestKeyword(Actor actor, uint keywordId)
    {
        // Only members of a running event that is not finishing can match.
        if (actor == null || keywordId == 0 || !IsRunning || ReadyForCleanUp || !players.Contains(actor.EntityId))
        {
            return false;
        }
        return getQuest?.Keywords.Contains(keywordId) == true || AliasHasKeyword("activePlayers", keywordId);
    }
    /// <summary>True when the quest authors <paramref name="keywordId"/> on its alias <paramref name="aliasName"/>.</summary>
    protected bool AliasHasKeyword(string aliasName, uint keywordId)
    {
        // The alias name is matched case-insensitively.
        return getQuest?.RefAliases?.Any(a => string.Equals(a.Name, aliasName, StringComparison.OrdinalIgnoreCase)
            && a.Keywords.Contains(keywordId)) == true;
    }
    public virtual void HandleTerminalSelection(StoryTeller.StoryTellerTerminalSelection selection)
    {
    }
    public virtual void HandleItemEquipped(Actor actor, uint itemFormId)
    {
    }
    public virtual void HandleItemUnequipped(Actor actor, uint itemFormId)
    {
    }
}
