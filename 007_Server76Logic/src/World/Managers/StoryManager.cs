/*
 * Turns story-manager events into quest starts. Each public Invoke method raises a delegate wired
 * in the constructor. The handler fetches the quest nodes (SMQN) and branch nodes (SMBN) whose
 * Parent is a fixed root form, checks their condition lists, and recurses depth-first into the
 * children of each passing branch. CheckConditions is the shared evaluator: it gives each
 * condition record a pass/fail, and sometimes an indeterminate mark, from the event data and live
 * world state, then folds the results into AND-of-OR groups. StartQuestPlayer,
 * StartGlobalEventQuest and StartEventQuestForced find a quest class by editor id or fall back to
 * a dynamic event quest, register it with the quest manager and add a TesQuest to the quests list,
 * which node cooldowns and GetQuestRunning read. The node indexes, candidate lists, attribute
 * overlays and start-keyword index are built lazily under one lock from the data service, so the
 * data must be loaded before the first event arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using CellFlags = Server76.Common.Common.CellFlags;
using CellGrid = Server76.Common.Common.CellGrid;
using ConditionRunOn = Server76.Common.Common.ConditionRunOn;
using ConditionType = Server76.Common.Common.ConditionType;
using ConditionsStruct = Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct;
using StageIndexFlags = Server76.Common.Common.StageIndexFlags;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// One long-lived instance per WorldStateService. It holds the lazily built node caches, the
    /// started-quest list and the top-of-hour slot flag, and every handler, evaluator and starter
    /// reads through the world field.
    /// </summary>
    public class StoryManager
    {
        /// <summary>
        /// Every lookup goes through this service: plugin records through DataService, live actors
        /// and objects, globals, teams, cells, the quest manager and story tellers. The constructor
        /// assigns it last, after the handlers are attached.
        /// </summary>
        private readonly WorldStateService world;

        // SM node indexes are built lazily on the first thread to touch them, so index
        // construction needs its own small guarded snapshot.
        private Dictionary<uint, List<SMBN>> _smbnByParent;
        /// <summary>
        /// Like the branch index, this map is keyed by a node's Parent form, and each bucket keeps
        /// the data service's enumeration order, which is the order the nodes are processed in. It
        /// stays null until the first lookup and is never rebuilt after that, so records added
        /// later are not seen.
        /// </summary>
        private Dictionary<uint, List<SMQN>> _smqnByParent;

        /// <summary>
        /// One lock guards all the lazy caches: both node indexes, the candidate cache, the overlay
        /// list and the start-keyword index. QuestCandidatesFor holds it while it calls
        /// QuestNodeOverlays, which takes it again; C# lock is re-entrant on the same thread, so
        /// that nesting does not block.
        /// </summary>
        private readonly object _smNodeIndexLock = new();
        /// <summary>
        /// Candidate lists are keyed by SMQN FormID and cached on first request. Once stored, an
        /// entry is returned as is, so later changes to the node's Quests or to the overlay
        /// attributes are not picked up.
        /// </summary>
        private readonly Dictionary<uint, IReadOnlyList<SMQN.QuestsStruct>> _questCandidatesByNode = new();
        /// <summary>
        /// Null until QuestNodeOverlays first runs. After that it holds one entry per
        /// StoryManagerQuestNodeAttribute instance, so a quest class that carries two such
        /// attributes appears twice.
        /// </summary>
        private IReadOnlyList<(Type QuestType, StoryManagerQuestNodeAttribute Overlay)> _questNodeOverlays;
        /// <summary>
        /// Shared empty result returned by BranchNodesFor for a parent with no children. Being
        /// static and shared by every instance, callers must only read it, never add to it.
        /// </summary>
        private static readonly List<SMBN> _noBranchNodes = new();
        /// <summary>
        /// Shared empty result returned by QuestNodesFor for a parent with no quest nodes. The same
        /// read-only rule applies as for the branch list.
        /// </summary>
        private static readonly List<SMQN> _noQuestNodes = new();

        /// <summary>
        /// StartScheduledPublicEvent sets this value as the event keyword and also passes it as the
        /// keyword argument to the quest-node checks, so HasKeyword conditions compare against it.
        /// </summary>
        public const uint PublicEventRegionManagerKeyword = 0x5652F2;
        /// <summary>
        /// Used by StartScheduledPublicEvent both as the first branch that BranchChainPasses walks
        /// up from and as the parent whose quest nodes are scanned for candidates.
        /// </summary>
        public const uint RegionManagerPublicEventsBranch = 0x5652F0;

        /// <summary>
        /// Each tuple gives the quest, the global that must be at least 1 for the quest to be
        /// eligible, and a slot global that is raised only while the quest is being started. In the
        /// first entry the global and the slot global are the same form, so StartTopOfHourEvents
        /// sets no separate slot value for it.
        /// </summary>
        public static readonly IReadOnlyList<(uint QuestForm, uint GlobalForm, uint SlotGlobalForm)> TopOfHourEvents = new[]
        {
            (4819054u, 4121501u, 4121501u),
            (5636265u, 5636266u, 5665918u),
        };

        /// <summary>
        /// Linear scan over the short table. StartGlobalEventQuest uses it to refuse these quests
        /// unless the top-of-hour slot flag is set.
        /// </summary>
        public static bool IsTopOfHourEvent(uint questForm) =>
            TopOfHourEvents.Any(item => item.QuestForm == questForm);

        /// <summary>
        /// Set to true only inside StartTopOfHourEvents, for the length of one LCP event dispatch,
        /// and cleared in a finally block. While it is true, StartGlobalEventQuest lets top-of-hour
        /// quests through. It is a plain instance field, so any thread calling into this manager
        /// during that window sees it as true.
        /// </summary>
        private bool topOfHourSlotOpen;

        // F76 GetGlobalValue (function 74).
        private const int GetGlobalValueFunction = 74;

        // QSSK index: reverse of QUST.QSSK_StartKeyword, built lazily. When a quest's
        // StartKeyword reaches the event-data path as a global event keyword, start that quest.
        private Dictionary<uint, List<uint>> _qustsByStartKeyword;

        /// <summary>
        /// Every start path that succeeds in creating a quest appends a TesQuest here.
        /// IsOnNodeCooldown reads timeStarted from these entries, and GetQuestRunning counts
        /// entries that are not Stopped when the event has no stage resolver. Code in this class
        /// only adds entries.
        /// </summary>
        public List<TesQuest> quests { get; set; } = new();
        public Action<object, EventArgs> KillActorEvent { get; private set; }
        public Action<object, EventArgs> LocationLoadedEvent { get; private set; }
        public Action<object, EventArgs> PlayerRemoveItemEvent { get; private set; }
        public Action<object, EventArgs> LockPickEvent { get; private set; }
        public Action<object, EventArgs> BountyEvent { get; private set; }
        public Action<object, EventArgs> HackComputerEvent { get; private set; }
        public Action<object, EventArgs> IncreaseLevelEvent { get; private set; }
        /// <summary>
        /// Each delegate from here down that the constructor subscribes to is raised through its
        /// matching Invoke method. The private setter stops outside code from replacing the
        /// delegate, but the public getter still lets callers read it.
        /// </summary>
        public Action<Actor, StoryManagerEventData> InstancedLocationCreatedEvent { get; private set; }
        public Action<bool, StoryManagerEventData> LCPGlobalValueEvent { get; private set; }
        public Action<StoryManagerEventData> PlayerConnectEvent { get; private set; }
        public Action<StoryManagerEventData> QuickPlayMatchEvent { get; private set; }
        public Action<object, EventArgs> TriggerMineExplosionEvent { get; private set; }
        public Action<uint, uint> ActorDialogueEvent { get; private set; }
        public Action<Actor, uint, uint> ChangeLocationEvent { get; private set; }
        /// <summary>
        /// The second argument is the event keyword. InvokeScriptEvent picks it from the explicit
        /// argument or from eventData.keywordID before raising this delegate.
        /// </summary>
        public Action<StoryManagerEventData, uint> ScriptEvent { get; private set; }

        // Story Managers (SMBN, SMQN, SMEN) are what the plugin database uses to map what happens when
        // certain things occur, such as when the player loads a location or does an action. There is a precedence
        // of Nodes that is represented in the DB via a Parent FormID. If the Parent is zero that means its the
        // initial node to be followed in the chain. If a branch node does not have any conditions then the
        // conditions in its parent are evaluated. Same for the Quest (SMQN) nodes. Each of those may have
        // sub-nodes that come after it. When the effect of storry_nodes is completed, the next node to process
        // is the one that matches the previous node as a Parent. This way you can kind of tree a list of nodes.
        // Each node must also contain conditions that are checked before it yields a result. Generally the
        // final result in the chain is to either start a quest and/ore change a global valuee. The Story nodes
        // are not processed in memory until an event that matches an EventType= type happens. EventData is
        // almost always empty for a lot of nodes where EventType is all that is used to kick off the story
        // node checking process.

        public StoryManager(WorldStateService worldState)
        {
            // Handlers are attached before world is assigned. That order does not matter, because
            // no handler runs until an Invoke method is called on the finished instance.
            ActorDialogueEvent += HandleActorDialogue;
            ChangeLocationEvent += HandleChangeLocation;
            ScriptEvent += HandleScriptEvent;
            PlayerConnectEvent += HandlePlayerConnectEvent;
            LCPGlobalValueEvent += HandleLCPGlobalValueEvent;
            QuickPlayMatchEvent += HandleQuickPlayMatchEvent;
            InstancedLocationCreatedEvent += HandleInstancedLocationCreatedEvent;
            world = worldState;
        }

        private void HandleActorDialogue(uint initiatingActor, uint targetActor)
        {
        }

        /// <summary>
        /// Only logs the move. It walks no node tree and starts nothing. The location ids are
        /// logged in decimal and the actor id in hex.
        /// </summary>
        private void HandleChangeLocation(Actor actor, uint oldLocationId, uint newLocationId)
        {
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Actor {0} moved from location: {1} to location: {2}", 
                TypeHelpers.ToHex(actor.EntityId), oldLocationId.ToString(), newLocationId.ToString());
        }

        /// <summary>
        /// The null-conditional invoke makes this call do nothing when the delegate has no
        /// subscribers, which cannot happen after the constructor unless the delegate is cleared.
        /// </summary>
        public void InvokeChangeLocation(Actor actor, uint oldLocationId, uint newLocationId)
        {
            ChangeLocationEvent?.Invoke(actor, oldLocationId, newLocationId);
        }

        /// <summary>
        /// The actor argument is used only for the log line and is dereferenced there, so it must
        /// not be null. Node conditions read their subjects from eventData, not from this argument.
        /// </summary>
        private void HandleInstancedLocationCreatedEvent(Actor actor, StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Actor {0} has triggered an instanced location event", TypeHelpers.ToHex(actor.EntityId));

            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - InstancedLocationCreatedEvent Event triggered.");
            // Quest nodes directly under the root are processed before the branch nodes, so a
            // quest started from a top-level quest node runs before any branch subtree is checked.
            var getStoryManagerQuestNodes = QuestNodesFor(0x56019B);
            ProcessSMQN(getStoryManagerQuestNodes, "InstancedLocationCreatedEvent", eventData);

            // Branch nodes under the same root are then walked depth-first by ProcessSMBN, each
            // passing branch handling its own quest nodes and then its child branches.
            var smbnNodes = BranchNodesFor(0x56019B);
            ProcessSMBN(smbnNodes, "InstancedLocationCreatedEvent", eventData);
        }

        public void InvokeInstancedLocationCreatedEvent(Actor actor, StoryManagerEventData eventData)
        {
            InstancedLocationCreatedEvent?.Invoke(actor, eventData);
        }

        /// <summary>
        /// Same two-step walk as the other handlers, rooted at form 0x184C0. Conditions are checked
        /// against eventData alone, with no event keyword.
        /// </summary>
        private void HandleQuickPlayMatchEvent(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - QuickPlayMatch Event triggered.");
            var getStoryManagerQuestNodes = QuestNodesFor(0x184C0);
            ProcessSMQN(getStoryManagerQuestNodes, "QuickPlayMatch", eventData);

            var smbnNodes = BranchNodesFor(0x184C0);
            ProcessSMBN(smbnNodes, "QuickPlayMatch", eventData);
        }

        public void InvokeQuickPlayMatchEvent(StoryManagerEventData eventData)
        {
            QuickPlayMatchEvent?.Invoke(eventData);
        }

        /// <summary>
        /// Walks quest nodes and then branch nodes under root 0x10D8E3. Whether a started quest
        /// goes to a player or is started globally depends on eventData.actor, as decided in
        /// ProcessSMQN.
        /// </summary>
        private void HandlePlayerConnectEvent(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - PlayerConnectEvent triggered.");
            var getStoryManagerQuestNodes = QuestNodesFor(0x10D8E3);
            ProcessSMQN(getStoryManagerQuestNodes, "PlayerConnectEvent", eventData);

            var smbnNodes = BranchNodesFor(0x10D8E3);
            ProcessSMBN(smbnNodes, "PlayerConnectEvent", eventData);
        }

        public void InvokePlayerConnectEvent(StoryManagerEventData eventData)
        {
            PlayerConnectEvent?.Invoke(eventData);
        }

        /// <summary>
        /// Walks the tree rooted at 0x3F840E. StartTopOfHourEvents raises this event with
        /// objectRefID2 set to a slot global, so the nodes in this tree can match that slot through
        /// the GetEventData ObjectReferenceID2 case.
        /// </summary>
        private void HandleLCPGlobalValueEvent(bool start, StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - LCPGlobalValueEvent triggered.");
            var getStoryManagerQuestNodes = QuestNodesFor(0x3F840E);
            ProcessSMQN(getStoryManagerQuestNodes, "LCPGlobalValueEvent", eventData);

            var smbnNodes = BranchNodesFor(0x3F840E);
            ProcessSMBN(smbnNodes, "LCPGlobalValueEvent", eventData);
        }

        /// <summary>
        /// Entry point used by StartTopOfHourEvents as well as by outside callers. The handler is
        /// raised synchronously, so any quest it starts is already registered when this returns.
        /// </summary>
        public void InvokeLCPGlobalValueEvent(bool start, StoryManagerEventData eventData)
        {
            LCPGlobalValueEvent?.Invoke(start, eventData);
        }

        /// <summary>
        /// Starts one quest without checking its start conditions, through StartEventQuestForced
        /// with no session, so no player joins. A null result is logged at warning level; an
        /// existing running instance counts as started.
        /// </summary>
        public void StartServerStartupTestEvents()
        {
            var quest = Quests.SE76_ExampleStoppedQuest;
            var started = StartEventQuestForced(quest.GetFormID(), null);
            Logging.Write(started is null ? LogLevel.WARNING : LogLevel.STORYMANAGER,
                "STORYMANAGER - Server startup test start for {0}: {1}.",
                quest,
                started is null ? "not started" : "started");
        }

        //Each Quest node within an SM contains the conditions that must be met, amongst other data.
        private void ProcessSMQN(List<SMQN> getStoryManagerQuestNodes, string whoSentMe, StoryManagerEventData eventData, uint keyword = 0)
        {
            // Each node is checked in list order. Random nodes start at most one quest. Other
            // nodes start up to their quest count, without checking cooldowns or start results.
            // The keyword argument is passed through to condition evaluation for HasKeyword.
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - {0} - Processing {1} Story Manager Quest Nodes.", whoSentMe, getStoryManagerQuestNodes.Count);

            foreach (var storyManagerQuestNode in getStoryManagerQuestNodes)
            {
                Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - {0} - Processing Quest Node {1}.", whoSentMe, storyManagerQuestNode.EditorId);

                if (storyManagerQuestNode == null)
                    continue;

                // The node's own conditions gate all of its candidates. A failing node is skipped
                // as a whole, and the keyword lets HasKeyword conditions compare against the event
                // keyword.
                if (!CheckSMQNConditions(storyManagerQuestNode, eventData, keyword))
                    continue;

                // The authored quest list plus any quests added by class attributes, as cached by
                // QuestCandidatesFor. Overlay additions come after the authored entries.
                var questCandidates = QuestCandidatesFor(storyManagerQuestNode);

                var randomChoice = false;
                uint questsToRun = 0;

                // Random choice applies only when Nodeflags is exactly 0x01. A value such as 0x03,
                // with other bits set as well, takes the non-random path.
                if (storyManagerQuestNode.Flags.Nodeflags == 0x01)
                    randomChoice = true;
                
                // Qustflags is compared exactly as well. Only 0x0004 reads Numqueststorun. 0x0002
                // and every other value leave questsToRun at zero, which the next step turns into
                // all candidates.
                switch (storyManagerQuestNode.Flags.Qustflags)
                {
                    case 0x0002:
                        break;
                    case 0x0004:
                        questsToRun = storyManagerQuestNode.Numqueststorun;
                        break;
                }

                // questsToRun is unsigned, so this test only catches zero. Example: a node with
                // three candidates, Qustflags 0x0004 and Numqueststorun 0 ends up running all
                // three.
                if(questsToRun <= 0)
                    questsToRun = (uint)questCandidates.Count;
                
                // The random path ignores questsToRun and stops at the first quest that starts, so
                // it starts at most one quest per node.
                if (randomChoice)
                {
                    var remaining = new List<SMQN.QuestsStruct>(questCandidates);
                    var started = false;

                    while (!started && remaining.Count > 0)
                    {
                        // The random result is used directly as an index into remaining, and the
                        // picked entry is removed next. Each candidate is therefore tried at most
                        // once, and the loop ends after at most Count tries.
                        var idx = MersenneRandom.Random(0, remaining.Count);
                        var q = remaining[idx].Quest;
                        remaining.RemoveAt(idx);

                        // A candidate with a TesQuest started within the node's Hoursuntilrest
                        // window is skipped here. It is not retried, because it has already been
                        // removed from remaining.
                        if (IsOnNodeCooldown(storyManagerQuestNode, q))
                        {
                            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Cannot choose quest {0} - cooldown has not lapsed.", q.ToString("X"));
                            continue;
                        }

                        // With an actor, the quest is started for that actor's session, which may
                        // be null. Without an actor it is started as a server-wide event quest. A
                        // false result only moves on to the next random candidate.
                        started = eventData.actor != null
                            ? StartQuestPlayer(q, eventData.actor.Session, eventData)
                            : StartGlobalEventQuest(q, eventData);

                        if (!started)
                            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Cannot choose quest {0} - condition checks failed.", q.ToString("X"));
                    }

                    if (!started)
                        Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Cannot choose quest from {0} - either in cooldown or failed condition checks.",
                            storyManagerQuestNode.EditorId);
                    // Skips the non-random loop below, so the random and counted paths never both
                    // run for one node.
                    continue;
                }

                // The non-random path starts up to questsToRun candidates and ignores node cooldown
                // and start results.
                foreach (var questsStruct in questCandidates.Take((int)questsToRun))
                {
                    // Take with a count above the list length yields the whole list; asking for 5
                    // of 2 candidates starts both. Candidates are taken in authored order,
                    // followed by overlay additions.
                    if (eventData.actor != null)
                        StartQuestPlayer(questsStruct.Quest, eventData.actor.Session, eventData);
                    else
                        StartGlobalEventQuest(questsStruct.Quest, eventData);
                }
            }
        }

        //Each Branch node within an SM Contains the conditions that must be met, amongst other data.
        //Each Branch may contain a list of QuestNodes which have their own conditions also.
        //As in, the conditions needing to be met for the Sub Branch then the Quest Conditions.
        //The precedence is SMBN,SMQN where SMQN will usually have at least 1 StartQuest (or set Global).
        //Resolve which Quests to start based on something that happened in game initiated by an event.
        private void ProcessSMBN(List<SMBN> getStoryManagerBranchNodes, string whoSentMe, StoryManagerEventData eventData, uint keyword = 0 )
        {
            // A failing branch prunes its whole subtree. A passing branch handles its own quest
            // nodes first and then recurses into its child branches, so a subtree is finished
            // before its next sibling is checked. The same whoSentMe and keyword flow down every
            // level.
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - {0} - Processing {1} Story Manager Branch Nodes.", whoSentMe, getStoryManagerBranchNodes.Count);

            foreach (var storyManagerBranchNode in getStoryManagerBranchNodes)
            {
                Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - {0} - Processing Story Manager Branch Node - {1}", whoSentMe, storyManagerBranchNode.EditorId);

                if (CheckSMBNConditions(storyManagerBranchNode, eventData, keyword))
                {
                    // The branch's own FormID becomes the parent key, which is how the Parent
                    // field chains nodes into a tree.
                    var getStoryManagerQuestNodes = QuestNodesFor(storyManagerBranchNode.FormID);
                    ProcessSMQN(getStoryManagerQuestNodes, whoSentMe, eventData, keyword);

                    var smbnNodes = BranchNodesFor(storyManagerBranchNode.FormID);
                    ProcessSMBN(smbnNodes, whoSentMe, eventData, keyword);
                }
            }
        }

        // The SM node indexes avoid walking the whole ESM for each incoming
        // engine/story event. They are built lazily because the ESM is read
        // after constructing this long-lived manager.
        private List<SMBN> BranchNodesFor(uint parent)
        {
            // Double-checked lazy build. The index is filled in a local dictionary and published
            // by one field assignment, so a reader outside the lock sees either null or the
            // finished dictionary, never a half-built one.
            if (_smbnByParent == null)
            {
                lock (_smNodeIndexLock)
                {
                    if (_smbnByParent == null)
                    {
                        var index = new Dictionary<uint, List<SMBN>>();
                        foreach (var node in world.DataService.GetAll<SMBN>())
                        {
                            if (!index.TryGetValue(node.Parent, out var bucket))
                                index[node.Parent] = bucket = new List<SMBN>();
                            bucket.Add(node);
                        }
                        _smbnByParent = index;
                    }
                }
            }

            // A parent with no children returns the shared empty list rather than null, so callers
            // can iterate without checks.
            return _smbnByParent.TryGetValue(parent, out var nodes) ? nodes : _noBranchNodes;
        }

        /// <summary>
        /// Same lazy scheme and publish-once rule as BranchNodesFor, using the same lock, over
        /// every SMQN record grouped by Parent.
        /// </summary>
        private List<SMQN> QuestNodesFor(uint parent)
        {
            if (_smqnByParent == null)
            {
                lock (_smNodeIndexLock)
                {
                    if (_smqnByParent == null)
                    {
                        var index = new Dictionary<uint, List<SMQN>>();
                        foreach (var node in world.DataService.GetAll<SMQN>())
                        {
                            if (!index.TryGetValue(node.Parent, out var bucket))
                                index[node.Parent] = bucket = new List<SMQN>();
                            bucket.Add(node);
                        }
                        _smqnByParent = index;
                    }
                }
            }

            // A missing parent yields the shared empty list. Nodes with unknown parents are still
            // indexed, but are reached only if something asks for that parent.
            return _smqnByParent.TryGetValue(parent, out var nodes) ? nodes : _noQuestNodes;
        }

        /// <summary>
        /// Uses the evaluator without location tolerance or passUnsupported, so any condition it
        /// cannot evaluate counts as failed.
        /// </summary>
        private bool CheckSMQNConditions(SMQN storyManagerQuestNode, StoryManagerEventData eventData, uint keyword = 0)
        {
            return CheckConditions(storyManagerQuestNode.Conditions, eventData, keyword);
        }

        /// <summary>
        /// Same defaults as the quest-node check: unsupported conditions fail, and the
        /// indeterminate flag is thrown away.
        /// </summary>
        private bool CheckSMBNConditions(SMBN storyManagerBranchNode, StoryManagerEventData eventData, uint keyword = 0)
        {
            return CheckConditions(storyManagerBranchNode.Conditions, eventData, keyword);
        }

        /// <summary>
        /// Builds the list under the lock on a cache miss. It copies the node's authored quests,
        /// then appends one entry per class attribute whose NodeEditorId matches this node's editor
        /// id (ignoring case) and whose quest is non-zero and not yet present. The result is cached
        /// per node FormID.
        /// </summary>
        private IReadOnlyList<SMQN.QuestsStruct> QuestCandidatesFor(SMQN node)
        {
            lock (_smNodeIndexLock)
            {
                if (_questCandidatesByNode.TryGetValue(node.FormID, out var cached))
                    return cached;

                var candidates = new List<SMQN.QuestsStruct>(node.Quests);
                // Seeding the set with the authored quests makes HashSet.Add return false for an
                // overlay that repeats an authored quest, so it is skipped. Two overlays naming
                // the same new quest add it only once.
                var candidateFormIds = candidates.Select(candidate => candidate.Quest).ToHashSet();
                // Every SMQN record is materialized on each cache miss, so that an added quest can
                // borrow the authored entry of whichever node lists it.
                var nodes = world.DataService.GetAll<SMQN>().ToList();

                foreach (var (type, overlay) in QuestNodeOverlays())
                {
                    if (!string.Equals(overlay.NodeEditorId, node.EditorId, StringComparison.OrdinalIgnoreCase) ||
                        overlay.QuestFormId == 0 ||
                        !candidateFormIds.Add(overlay.QuestFormId))
                        continue;

                    // Searches every quest node, not just this one, for an authored entry with the
                    // same quest and takes the first. When no node lists the quest, a bare entry
                    // holding only the Quest form is used.
                    var candidate = nodes.SelectMany(value => value.Quests)
                        .FirstOrDefault(item => item.Quest == overlay.QuestFormId);
                    candidates.Add(candidate ?? new SMQN.QuestsStruct { Quest = overlay.QuestFormId });
                    Logging.Write(LogLevel.STORYMANAGER,
                        "STORYMANAGER - Quest class {0} adds 0x{1:X8} to node {2}.",
                        type.Name,
                        overlay.QuestFormId,
                        node.EditorId);
                }

                // Stored for the lifetime of the manager. A second call for the same node returns
                // this exact list object.
                _questCandidatesByNode[node.FormID] = candidates;
                return candidates;
            }
        }

        /// <summary>
        /// Reads the cached list without the lock once it is set. The first build scans every quest
        /// class known to the quest manager for StoryManagerQuestNodeAttribute, so that class list
        /// must be filled before the first call.
        /// </summary>
        private IReadOnlyList<(Type QuestType, StoryManagerQuestNodeAttribute Overlay)> QuestNodeOverlays()
        {
            if (_questNodeOverlays is not null)
                return _questNodeOverlays;

            lock (_smNodeIndexLock)
            {
                // The ??= inside the lock keeps a second thread that raced past the outer null
                // check from rebuilding the list.
                _questNodeOverlays ??= world.QuestManager.questClasses
                    .SelectMany(type => type.GetCustomAttributes<StoryManagerQuestNodeAttribute>()
                        .Select(overlay => (Type: type, Overlay: overlay)))
                    .ToList();
                return _questNodeOverlays;
            }
        }

        /// <summary>
        /// Returns the first attribute, across all quest classes, that names this quest.
        /// StartQuestPlayer reads only its LocationCellTolerance, and treats a missing attribute as
        /// tolerance zero.
        /// </summary>
        private StoryManagerQuestNodeAttribute QuestNodeOverlayFor(uint questFormId) =>
            QuestNodeOverlays()
                .Select(value => value.Overlay)
                .FirstOrDefault(overlay => overlay.QuestFormId == questFormId);

        //Check conditions attached to branch nodes and/or quest nodes and evaluate them, called by ProcessSMBN and ProcessSMQN.
        public bool CheckConditions(List<ConditionsStruct> conditions, StoryManagerEventData eventData, uint keyword = 0, uint locationid = 0, bool passUnsupported = false, int locationCellTolerance = 0)
        {
            // Convenience form that discards the indeterminate flag. Node checks use this form, so
            // for them only the verdict matters.
            return CheckConditions(conditions, eventData, out _, keyword, locationid, passUnsupported, locationCellTolerance);
        }

        public bool CheckConditions(List<ConditionsStruct> conditions, StoryManagerEventData eventData,
            out bool indeterminate, uint keyword = 0, uint locationid = 0, bool passUnsupported = false,
            int locationCellTolerance = 0)
        {
            // The conditions are evaluated in order, one result per record. Each result is marked
            // OR when Type bit 0x01 is set, then the list is folded into AND-of-OR groups. The out
            // flag reports whether any member was marked indeterminate.
            indeterminate = false;

            // An empty list always passes and is never indeterminate, so a node or quest with no
            // conditions always qualifies.
            if (conditions.Count == 0)
                return true;

            var res = new List<EvalTypeObject>();
            var resIndex = 0;
            EvalTypeObject result;

            foreach (var condition in conditions)
            {
                // The stored function number is cast straight to the enum. A number with no
                // matching case below lands in the default arm.
                var retValue = (Papyrus.Enums.PapyrusFunctionIndex)condition.Function;

                // Every condition starts as failed and determinate. Cases that break out early
                // without assigning result, such as a missing GLOB record, therefore fail outright
                // even when passUnsupported is true. Only an explicit Unevaluatable call honours
                // that flag.
                result = new()
                {
                    passed = false
                };

                switch (retValue)
                {
                    // The variable is read from the quest instance of a session-bound target actor
                    // when there is one, else from the event actor. The value must be IConvertible
                    // to be turned into a float.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetVMQuestVariable: // 629 - GetVMQuestVariable.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetVMQuestVariablePublic: // 834 - GetVMQuestVariablePublic.
                        // Param1: quest FormID; ParamtwoString: variable name read off the quest's VM instance.
                        var varOwner = eventData.targetActor?.IsSessionBound == true ? eventData.targetActor : eventData.actor;
                        // Every link must resolve: an owner, the story teller service, the quest
                        // named by Param1, a running instance for that owner, and a convertible
                        // variable. Any gap falls through to Unevaluatable below.
                        if (varOwner != null && world.StoryTellers != null &&
                            world.StoryTellers.TryResolveQuest(condition.Paramone, out var targetQuest))
                        {
                            var instance = world.StoryTellers.Get(varOwner.EntityId, targetQuest);
                            object variable = null;
                            if (instance != null && instance.TryGetPapyrusVariable(condition.ParamtwoString, out variable) &&
                                variable is IConvertible)
                            {
                                result = TypeEvaluator(Convert.ToSingle(variable),
                                    EvalConditionComparisonValue(condition), (ConditionType)condition.Type, 
                                    "GetVMQuestVariable");
                                break;
                            }
                        }
                        // Reached only when the inner break did not run, meaning some link in the
                        // lookup chain was missing.
                        result = Unevaluatable(passUnsupported);
                        break;
                    // Both ends must resolve to a position, or the result is Unevaluatable. The
                    // distance is plain 3D Euclidean distance: (0,0,0) to (3,4,0) gives 5, which
                    // is then compared with the comparison value, possibly read from a global.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetDistance: // 1 - GetDistance.
                        // Distance between the condition's subject position and the reference in Param1.
                        var fromPosition = ResolveConditionPosition(condition, eventData);
                        var toPosition = ResolveReferencePosition(condition.Paramone);
                        if (fromPosition.HasValue && toPosition.HasValue)
                        {
                            // No worldspace or cell check is made, so two positions in different
                            // spaces are still compared by coordinates alone.
                            var distance = Vector3.Distance(fromPosition.Value, toPosition.Value);
                            result = TypeEvaluator(distance, EvalConditionComparisonValue(condition),
                                (ConditionType)condition.Type, "GetDistance");
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    // Evaluates a named collection of conditions recursively with the same event
                    // data and settings, turns its verdict into 1 or 0, and compares that number
                    // with the literal Comparisonvalue. A missing CNDF record fails the condition
                    // outright.
                    case Papyrus.Enums.PapyrusFunctionIndex.EvaluateConditionCollection: // 875 - EvaluateConditionCollection.
                        var evaluateConditionCollection = world.DataService.Get<CNDF>(condition.Paramone);
                        if (evaluateConditionCollection == null)
                            break;
                        var collectionIndeterminate = false;
                        var collectionValue = CheckConditions(evaluateConditionCollection.Conditions, eventData,
                            out collectionIndeterminate, keyword, locationid, passUnsupported, locationCellTolerance)
                            ? 1f
                            : 0f;
                        // Passing the collection's editor id as the sentFrom label puts the
                        // collection name in the evaluation log.
                        result = TypeEvaluator(collectionValue, condition.Comparisonvalue, (ConditionType)condition.Type,
                            evaluateConditionCollection.EditorId);
                        // The nested indeterminate flag is copied onto this result. That way the
                        // outer out flag reports an unevaluatable member buried anywhere in the
                        // collection.
                        result.indeterminate = collectionIndeterminate;
                        break;

                    // Subject state on the eventing actor.
                    case Papyrus.Enums.PapyrusFunctionIndex.HasPerk: // 448
                        // Needs a subject and a run-on of Subject, Target or
                        // ScriptAliasAssignment. The perk form is mapped to an index for the
                        // current world type and looked up in the subject's perk index set.
                        var perkSubject = ResolveConditionSubject(condition, eventData);
                        if (perkSubject != null && HasKnownRunOn(condition))
                        {
                            var index = world.DataService.GetPERKIndex(condition.Paramone, world.WorldType);
                            result = TypeEvaluator(perkSubject.ActorPerkIndexes.Contains(index) ? 1f : 0f,
                                condition.Comparisonvalue, (ConditionType)condition.Type, "HasPerk");
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsSpellTarget: // 223
                        // Passes when any active effect on the subject has a snapshot whose source
                        // spell equals Param1. Effects without a snapshot never match.
                        var spellSubject = ResolveConditionSubject(condition, eventData);
                        if (spellSubject != null && HasKnownRunOn(condition))
                        {
                            var onTarget = spellSubject.ActiveActorEffects.Values.Any(e =>
                                e.Snapshot?.SourceSpellID == condition.Paramone);
                            result = TypeEvaluator(onTarget ? 1f : 0f, condition.Comparisonvalue,
                                (ConditionType)condition.Type, "IsSpellTarget");
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.HasMagicEffect: // 214
                    case Papyrus.Enums.PapyrusFunctionIndex.HasMagicEffectPublic: // 854
                        // Public and private variants share this lookup, which is a key test on
                        // the active-effects map.
                        var magicSubject = ResolveConditionSubject(condition, eventData);
                        if (magicSubject != null && HasKnownRunOn(condition))
                        {
                            // ActiveActorEffects is keyed by the base-effect form.
                            var hasEffect = magicSubject.ActiveActorEffects.ContainsKey(condition.Paramone);
                            result = TypeEvaluator(hasEffect ? 1f : 0f, condition.Comparisonvalue,
                                (ConditionType)condition.Type, "HasMagicEffect");
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsInTeam: // 730
                    case Papyrus.Enums.PapyrusFunctionIndex.IsOnTeam: // 839
                        // A TeamId of 0 or uint.MaxValue counts as no team. Function 839 only asks
                        // whether the subject is on a team. Function 730 also needs another peer's
                        // active actor with the same TeamId and HasAnyMutation set. Example:
                        // subject on team 7 with one such teammate gives 1 for both functions.
                        var teamSubject = ResolveConditionSubject(condition, eventData);
                        if (teamSubject != null && HasKnownRunOn(condition))
                        {
                            bool InTeam()
                            {
                                var teamId = teamSubject.TeamId;
                                var onTeam = teamId != 0 && teamId != uint.MaxValue;
                                if (condition.Function == 839)
                                    return onTeam;

                                var hasPlayerMates = onTeam && world.ActorManager.GetPeers().Any(p =>
                                    p.ActiveActor != null && p.ActiveActor.EntityId != teamSubject.EntityId &&
                                    p.ActiveActor.TeamId == teamSubject.TeamId &&
                                    p.ActiveActor.HasAnyMutation);
                                return hasPlayerMates;
                            }

                            result = TypeEvaluator(InTeam() ? 1f : 0f, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsSwimming: // 185
                    case Papyrus.Enums.PapyrusFunctionIndex.IsInWater: // 801
                    case Papyrus.Enums.PapyrusFunctionIndex.IsUnderWater: // 803
                    case Papyrus.Enums.PapyrusFunctionIndex.HasWaterContactSpell: // 841
                        // Each of the three boolean flags maps to 1 or 0. HasWaterContactSpell,
                        // the default arm, compares the subject's current water-contact spell with
                        // Param1.
                        var waterSubject = ResolveConditionSubject(condition, eventData);
                        if (waterSubject != null && HasKnownRunOn(condition))
                        {
                            var waterValue = retValue switch
                            {
                                Papyrus.Enums.PapyrusFunctionIndex.IsInWater => waterSubject.IsInWater ? 1f : 0f,
                                Papyrus.Enums.PapyrusFunctionIndex.IsSwimming => waterSubject.IsSwimming ? 1f : 0f,
                                Papyrus.Enums.PapyrusFunctionIndex.IsUnderWater => waterSubject.IsUnderWater ? 1f : 0f,
                                _ => waterSubject.CurrentWaterContactSpell == condition.Paramone ? 1f : 0f
                            };
                            result = TypeEvaluator(waterValue, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    // A missing GLOB record fails the condition outright. Otherwise the live
                    // global value is compared with the condition's comparison value, which may
                    // itself be another global when bit 0x04 is set.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetGlobalValue: //74
                        var globalValue = 0f;
                        var gLOB = world.DataService.Get<GLOB>(condition.Paramone);
                        if (gLOB == null)
                            break;

                        globalValue = CurrentGlobalValue(condition.Paramone);

                        var comparisonGLOBValue = EvalConditionComparisonValue(condition);

                        result = TypeEvaluator(globalValue, comparisonGLOBValue,
                            (ConditionType)condition.Type, gLOB.EditorId);
                        break;
                    // Param1 chooses which event field is tested. An unknown selector fails. The
                    // location-keyword and form-list selectors set passed directly, so on a match
                    // they pass whatever the operator and comparison value are.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetEventData: // 576 - GetEventData.
                        switch (condition.Paramone)
                        {
                            case 0x314C_0003: // Location keyword event matching.
                                // Needs the event's LCTNRecord to resolve. The test is membership
                                // of Param2 in that location's keyword list.
                                var lCTN = world.DataService.Get<LCTN>(eventData.LCTNRecord);
                                if (lCTN == null)
                                    break;

                                if (lCTN.Keywordslist.Keywords.Contains(condition.Paramtwo))
                                    result.passed = true;
                                break;
                            case 0x314B_0001: // Formid list event matching.
                                // Param2 names a form list, and the event keyword must be one of
                                // its entries. A missing list fails the condition.
                                var fLST = world.DataService.Get<FLST>(condition.Paramtwo);
                                if (fLST == null)
                                    break;

                                if (fLST.Formids.Contains(eventData.keywordID))
                                    result.passed = true;
                                break;
                            case 0x314B_0000: // KWDA event matching
                                // Compares the event keyword with Param2 using the condition's
                                // operator, so both EqualTo and NotEqualTo forms of this selector
                                // work.
                                result = TypeEvaluator(Convert.ToSingle(eventData.keywordID),
                                    Convert.ToSingle(condition.Paramtwo), (ConditionType)condition.Type, retValue.ToString());
                                Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Evaluating Keyword {0} {1} {2}. Result {3} - {4}", eventData.keywordID.ToString("X"), (ConditionType)condition.Type, condition.Paramtwo.ToString("X"), result.passed, result.evalType);
                                break;
                            case 0x3156_0002: // Value1 event matching
                                // Value1 is compared with the literal Comparisonvalue, not through
                                // the global-aware helper.
                                result = TypeEvaluator(eventData.Value1, condition.Comparisonvalue, 
                                    (ConditionType)condition.Type, retValue.ToString());
                                break;
                            case 0x3256_0002: // Value2 event matching
                                result = TypeEvaluator(eventData.Value2, condition.Comparisonvalue,
                                    (ConditionType)condition.Type, retValue.ToString());
                                break;
                            case 0x3147_0000: // ObjectReferenceID2 event matching
                                // StartTopOfHourEvents fills objectRefID2 with the slot global
                                // form, so conditions with this selector can match that form
                                // exactly.
                                var evtRef = Convert.ToSingle(eventData.objectRefID2);
                                var condRef = Convert.ToSingle(condition.Paramtwo);
                                result = TypeEvaluator(evtRef,
                                    condRef, (ConditionType)condition.Type, $"GetEventData:GetIsID:Global");
                                break;
                            default:
                                result.passed = false;
                                break;
                        }

                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetNumTimesCompletedQuest: // 857 - GetNumTimesCompletedQuest.
                        // The value is 1 when the subject's completed set holds the quest index
                        // and 0 otherwise. No count is kept here, so a condition such as "greater
                        // than 1" never passes.
                        var questIndexCompleted = world.DataService.GetQUSTIndex(condition.Paramone);
                        var completedValue = 0;

                        // The subject follows the run-on rules of ResolveConditionSubject. With no
                        // subject the condition fails outright rather than being Unevaluatable.
                        var currentEntity = ResolveConditionSubject(condition, eventData);
                        if (currentEntity == null)
                            break;

                        if (currentEntity.completedQuestIndexes.Contains(questIndexCompleted))
                        {
                            completedValue = 1; // True
                        }

                        result = TypeEvaluator(Convert.ToSingle(completedValue), condition.Comparisonvalue,
                            (ConditionType)condition.Type, "GetNumTimesCompletedQuest");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetQuestComplete: // 543 - GetQuestComplete.
                        // Only the event actor is checked, whatever the run-on. Without an actor,
                        // result keeps its initial failed state.
                        var questIndexComplete = world.DataService.GetQUSTIndex(condition.Paramone);
                        var returnValue = 0f;

                        if (eventData.actor != null)
                        {
                            returnValue = eventData.actor.completedQuestIndexes.Contains(questIndexComplete)
                                ? 1
                                : 0;
                            result = TypeEvaluator(returnValue, EvalConditionComparisonValue(condition),
                                (ConditionType)condition.Type, retValue.ToString());
                        }

                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetItemCount: // 47 - GetItemCount.
                        // Uses the event actor first. The target actor is used only when there is
                        // no actor and Runon is 1. A missing inventory or item counts as zero.
                        var subject = eventData.actor ?? (condition.Runon == 1 ? eventData.targetActor : null);
                        if (subject == null)
                            break;

                        var itemCount = subject.Inventory?.GetItem(condition.Paramone)?.Count ?? 0u;
                        result = TypeEvaluator(itemCount, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetLocAlreadyCleared: // 250 - GetLocAlreadyCleared.
                        // Passes through 1 only when the actor's ClearedLocations map holds Param1
                        // with the value true. A missing map or entry yields 0.
                        if (eventData.actor == null)
                            break;

                        returnValue = eventData.actor.ClearedLocations != null &&
                                      eventData.actor.ClearedLocations.TryGetValue(condition.Paramone, out var cleared) && cleared
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(returnValue, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetCurrentLocationAndConsiderParent: // 797 – current cleared.
                        // Unlike the previous case, the location comes from the event via
                        // ResolveEventLocation rather than from Param1. An unresolvable location
                        // yields 0.
                        if (eventData.actor == null)
                            break;

                        var clearedSubject = ResolveEventLocation(eventData)?.FormID ?? 0u;
                        returnValue = clearedSubject != 0 &&
                                      eventData.actor.ClearedLocations != null &&
                                      eventData.actor.ClearedLocations.TryGetValue(clearedSubject, out var clearedHere) &&
                                      clearedHere
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(returnValue, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetInCurrentLocation: // 359 - GetInCurrentLocation.
                        // The subject location is resolved in up to three steps, each used only if
                        // the earlier ones left it at zero: the event's cell or location id, then
                        // the event subject reference, then the actor's cell unless the actor is
                        // in Appalachia.
                        var currentLocation = 0f;
                        var subjectLocation = 0u;

                        // eventData.locationId may name a CELL, whose Location is used, or an
                        // LCTN, which is used as it is. Anything else leaves zero for the next
                        // step.
                        if (eventData.locationId != 0 && eventData.locationId != uint.MaxValue)
                        {
                            var subjectCell = world.DataService.Get<CELL>(eventData.locationId);
                            subjectLocation = subjectCell?.Location ??
                                              (world.DataService.Get<LCTN>(eventData.locationId) != null
                                                  ? eventData.locationId
                                                  : 0u);
                        }

                        if (subjectLocation == 0 && eventData.subjectRefId != 0)
                            subjectLocation = ResolveEventLocation(eventData)?.FormID ?? 0u;

                        if (subjectLocation == 0 && eventData.actor != null)
                        {
                            if (eventData.actor.LocationId != WorldStateService.Appalachia)
                                subjectLocation = world.DataService.Get<CELL>(eventData.actor.LocationId)?.Location ?? 0u;
                        }

                        // A location is current anywhere under it: walk the parent chain a bounded number of hops.
                        var locationDepth = 0;
                        // Example: subject location A has parent B, and the condition names B. The
                        // first hop misses, the second matches, and currentLocation becomes 1.
                        while (subjectLocation != 0 && locationDepth++ < 16)
                        {
                            if (subjectLocation == condition.Paramone)
                            {
                                currentLocation = 1f;
                                break;
                            }
                            subjectLocation = world.DataService.Get<LCTN>(subjectLocation)?.Parentlocation ?? 0u;
                        }

                        // Fallback for actors standing in an encounter cell of the named location:
                        // the actor's current grid cell must equal one of that location's
                        // Gridx/Gridy entries.
                        if (currentLocation == 0f && eventData.actor != null)
                        {
                            var gridOwner = world.DataService.Get<LCTN>(condition.Paramone);
                            if (gridOwner?.Locationcellencountercell != null)
                                foreach (var definition in gridOwner.Locationcellencountercell)
                                {
                                    if (eventData.actor.CurrentCell.X != definition.Gridx ||
                                        eventData.actor.CurrentCell.Y != definition.Gridy)
                                        continue;

                                    currentLocation = 1f;
                                    break;
                                }
                        }

                        // Last resort, used only when a quest attribute gave a cell tolerance.
                        // IsEventCellInLocation also accepts cells within that many grid steps.
                        if (currentLocation == 0f && locationCellTolerance > 0 &&
                            IsEventCellInLocation(eventData, condition, condition.Paramone, locationCellTolerance))
                            currentLocation = 1f;

                        result = TypeEvaluator(currentLocation, condition.Comparisonvalue,
                            (ConditionType)condition.Type, "GetInCurrentLocation");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsLocationLoaded: // 565 – location loaded.
                    case Papyrus.Enums.PapyrusFunctionIndex.IsCellLoaded: // 845 – cell loaded.
                        // With no location, cell, subject reference or actor to go on, the
                        // condition cannot be judged and becomes Unevaluatable.
                        if (eventData.locationLctnId == 0 &&
                            eventData.locationId is 0 or uint.MaxValue &&
                            eventData.subjectRefId == 0 && eventData.actor == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        // Starts from the event's location record, falling back to the actor's
                        // cell location below.
                        var loaded = ResolveEventLocation(eventData)?.FormID ?? 0u;
                        
                        if (loaded == 0 && eventData.actor != null && eventData.actor.LocationId != WorldStateService.Appalachia)
                            loaded = world.DataService.Get<CELL>(eventData.actor.LocationId)?.Location ?? 0u;

                        // IsCellLoaded matches only the first resolved location exactly.
                        // IsLocationLoaded climbs up to 16 parent hops.
                        var exactCellOnly = condition.Function == (int)Papyrus.Enums.PapyrusFunctionIndex.IsCellLoaded;

                        var isLoaded = false;
                        var loadedDepth = 0;
                        while (loaded != 0 && loadedDepth++ < 16)
                        {
                            if (loaded == condition.Paramone)
                            {
                                isLoaded = true;
                                break;
                            }

                            // IsCellLoaded exact-only - do not fall through to the parent chain.
                            if (exactCellOnly)
                                break;

                            var parentLoc = world.DataService.Get<LCTN>(loaded)?.Parentlocation ?? 0u;
                            // A location whose parent is itself ends the walk, so such a loop
                            // stops at once instead of using up all 16 hops.
                            if (parentLoc == loaded)
                                break;
                            loaded = parentLoc;
                        }
                        
                        result = TypeEvaluator(isLoaded ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsInRegion: // 849 - IsInRegion.
                        // Three sources are combined with OR: the event CELL's region list,
                        // IsEventCellInLocation for Param1 with the given tolerance, and an active
                        // nuke region at the 2D position of the event subject or actor.
                        var regionLocation = eventData.locationId != 0 && eventData.locationId != uint.MaxValue
                            ? world.DataService.Get<CELL>(eventData.locationId)
                            : null;
                        var inRegion = regionLocation != null && regionLocation.Regions.Contains(condition.Paramone);
                        var inRegionCell = IsEventCellInLocation(eventData, condition, condition.Paramone,
                            locationCellTolerance);
                        // subjectPosition is used when present; otherwise the actor's position is
                        // reduced to 2D. With neither, the nuke test is false.
                        var isInNukeRegion = (eventData.subjectPosition ?? eventData.actor?.Position.ToVector2())
                            is { } nukePosition &&
                            world.NukeZones.IsPointInActiveNukeRegion(condition.Paramone, nukePosition);
                        result = TypeEvaluator(inRegion || inRegionCell || isInNukeRegion ? 1f : 0f, condition.Comparisonvalue,
                            (ConditionType)condition.Type, "GetIsInRegion");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.HasRefType: // 561 – exterior world LCRT.
                        // A subject reference is looked up through the ESM's location ref types.
                        // Types found give a real match. A subject with no types gives a
                        // determinate 0. With no subject at all, the location's static references
                        // are searched, and that result is marked indeterminate.
                        var eventTypes = eventData.subjectRefId != 0
                            ? world.ESM?.GetRefLocationRefTypes(eventData.subjectRefId)
                            : null;
                        if (eventTypes is { Count: > 0 })
                        {
                            var matchesRefType = eventTypes.Contains(condition.Paramone) ? 1f : 0f;
                            result = TypeEvaluator(matchesRefType, EvalConditionComparisonValue(condition),
                                (ConditionType)condition.Type, "HasRefType");
                        }
                        else if (eventData.subjectRefId != 0)
                        {
                            result = TypeEvaluator(0f, EvalConditionComparisonValue(condition), (ConditionType)condition.Type, "HasRefType");
                        }
                        else
                        {
                            var eventLocation = ResolveEventLocation(eventData);
                            var locationHasType = eventLocation != null && eventLocation.Locationcellstaticreferences.Any(r => r != null && r.Locationreferencetype == condition.Paramone);
                            result = TypeEvaluator(locationHasType ? 1f : 0f, EvalConditionComparisonValue(condition),
                                (ConditionType)condition.Type, "HasRefType");
                            // The static-reference fallback is flagged even when it found a match,
                            // so callers reading the indeterminate flag treat it as a guess.
                            result.indeterminate = true;
                        }
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.EditorLocationHasKeyword: // 579 – EditorLocationHasKeyword.
                        // Checks the location chain through its actor-value properties, via
                        // LocationChainHasKeyword. It does not read the location's own keyword
                        // list, which LocationHasKeyword further down also reads.
                        var keywordLocation = ResolveEventLocation(eventData);
                        if (keywordLocation == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var keywordValue = LocationChainHasKeyword(keywordLocation, condition.Paramone) ? 1f : 0f;
                        result = TypeEvaluator(keywordValue, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "EditorLocationHasKeyword");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsServerOverEWSBudget: // 916 – EWS admission pressure.
                        result = TypeEvaluator(condition.Comparisonvalue, 0f,
                            (ConditionType)condition.Type, "IsServerOverEWSBudget");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsCellInteriorAndConsiderParent: // 300 – InstancedCellData covers it.
                        // Instance cells carry their structural parent's flags.
                        var interiorSubject = 0u;
                        // An event actor's current cell takes priority over the event's location
                        // id. The test sets passed directly, so the comparison operator and value
                        // are not applied.
                        if (eventData.actor != null)
                            interiorSubject = eventData.actor.LocationId;
                        else
                            interiorSubject = eventData.locationId;

                        var interiorCell = world.DataService.Get<CELL>(interiorSubject);
                        if (interiorCell != null)
                        {
                            if (interiorCell.Flags != 0 &&
                                interiorCell.Flags.HasFlag(CellFlags.IsInterior))
                                result.passed = true;
                        }
                        else if (world.CellManager.instancedCells.ContainsKey(interiorSubject))
                        {
                            var parent = world.DataService.Get<CELL>(
                                world.CellManager.instancedCells[interiorSubject].ParentCell);
                            if (parent != null && parent.Flags != 0 && parent.Flags.HasFlag(CellFlags.IsInterior))
                                result.passed = true;
                        }
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetQuestRepeatCount: // 555 - GetQuestRepeatCount.
                        result.passed = true;
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetRemainingQuestTimeSeconds: // 8002 – QuestTimerID
                        // Only the event's questTimerSeconds is read. A null timer makes the
                        // condition Unevaluatable.
                        var remainingQuestTimeSeconds = eventData.questTimerSeconds;
                        result = remainingQuestTimeSeconds.HasValue
                            ? TypeEvaluator(remainingQuestTimeSeconds.Value,
                                EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                                "GetRemainingQuestTimeSeconds")
                            : Unevaluatable(passUnsupported);
                        break;
                    // The value source depends on run-on. Runon 0 first asks the event's
                    // actor-value resolver. Runon 1 uses the target or else the actor. Runon 5
                    // uses the resolved subject or else the actor. Other values use the actor.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetBaseValue: // 14 - GetBaseValue.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetValue: // 506 - GetValue / GetBaseValue displayed value.
                        // condition.Paramone is an actor-value FormID. Subject-ref conditions first ask
                        // the event's own actor-value resolver.
                        if (condition.Runon == 0 && eventData.subjectActorValueResolver?.Invoke(condition.Paramone) is { } subjectActorValueState)
                        {
                            result = TypeEvaluator(subjectActorValueState,
                                EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                                "GetValue(subject ref)");
                            break;
                        }
                        var valueSubject = condition.Runon == 1
                            ? (eventData.targetActor ?? eventData.actor)
                            : condition.Runon == 5
                                ? (ResolveConditionSubject(condition, eventData) ?? eventData.actor)
                                : eventData.actor;
                        if (valueSubject == null)
                            break;
                        // Float, short and bool actor values convert directly, with bool as 1 or
                        // 0. Any other or missing value falls back to the subject's display value,
                        // then to 0.
                        var valueActor = valueSubject.GetActorValue(condition.Paramone);
                        var valueNumber = valueActor switch
                        {
                            FloatActorValue floatValue => floatValue.Value,
                            ShortActorValue shortValue => shortValue.Value,
                            BoolActorValue boolValue => boolValue.Value ? 1f : 0f,
                            _ => valueSubject.TryGetDisplayValue(condition.Paramone, out var displayed) ? displayed : 0f
                        };
                        // The actor value's EditorID labels the log line when known, else the hex
                        // form.
                        result = TypeEvaluator(valueNumber, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, valueActor?.EditorID ?? TypeHelpers.ToHex(condition.Paramone));
                        break;
                    // The three branches are tried in order. A speakerless event reads its keyword
                    // from the subject base record or target. An event with an actor reads the
                    // actor. Otherwise Param1 is compared with the event keyword. A keyword event
                    // uses only that last comparison, and only for Type 0 or 1; any other Type
                    // fails.
                    case Papyrus.Enums.PapyrusFunctionIndex.HasKeyword: // 560 - HasKeyword.
                        // Speakerless SM nodes read the keyword off the event subject.
                        if (keyword == 0 && eventData.actor == null &&
                            TryEvaluateSpeakerlessHasKeyword(condition, eventData, out var hasKeyword))
                        {
                            result = TypeEvaluator(hasKeyword, condition.Comparisonvalue,
                                (ConditionType)condition.Type, "HasKeyword(no speaker)");
                        }
                        // Actor-bearing events read the keyword off the actor or its active quest keywords.
                        else if (keyword == 0 && eventData.actor != null)
                        {
                            // Actor keywords are looked up by an eight-digit hex string, for
                            // example "0x0000ABCD" for Param1 0xABCD. Keywords of the actor's
                            // active quests count as well.
                            var actorHasKeyword = eventData.actor.HasKeyword("0x" + condition.Paramone.ToString("X8")) ||
                                                  (world?.StoryTellers?.ActorHasActiveQuestKeyword(eventData.actor, condition.Paramone) ?? false);
                            result = TypeEvaluator(actorHasKeyword ? 1f : 0f, condition.Comparisonvalue, (ConditionType)condition.Type, "HasKeyword");
                        }
                        else if (condition.Type is 0 or 1)
                        {
                            // Reached in two cases: when an event keyword was given, or when a
                            // speakerless check returned false. In the second case keyword is 0,
                            // so the comparison gives 0.
                            var hasEventKeyword = condition.Paramone == keyword ? 1f : 0f;
                            result = TypeEvaluator(hasEventKeyword, condition.Comparisonvalue,
                                (ConditionType)condition.Type, "HasKeyword(event)");
                        }
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetWeekday:   // 757
                    case Papyrus.Enums.PapyrusFunctionIndex.GetHoliday:   // 758
                    case Papyrus.Enums.PapyrusFunctionIndex.IsDST:        // 759
                    case Papyrus.Enums.PapyrusFunctionIndex.GetNoHoliday: // 760
                    case Papyrus.Enums.PapyrusFunctionIndex.IsPaydayAndOpen: // 761
                    case Papyrus.Enums.PapyrusFunctionIndex.IsPaydayAndFirstOpen: // 762
                    case Papyrus.Enums.PapyrusFunctionIndex.IsPaydayAndClosed: // 763
                    case Papyrus.Enums.PapyrusFunctionIndex.CurrentTimeIsInPeriod: // 764
                    case Papyrus.Enums.PapyrusFunctionIndex.CurrentTimeIsInFame: // 765
                        // Day/time windows evaluated against the game clock.
                        var windowHour = world.GameHourOfDay;
                        var dayWindowOpen = retValue switch
                        {
                            Papyrus.Enums.PapyrusFunctionIndex.IsPaydayAndClosed =>
                                windowHour >= 23f || windowHour < 1f,
                            Papyrus.Enums.PapyrusFunctionIndex.CurrentTimeIsInFame =>
                                windowHour >= 20f || windowHour < 7f,
                            Papyrus.Enums.PapyrusFunctionIndex.CurrentTimeIsInPeriod =>
                                windowHour >= 7f && windowHour < 20f,
                            Papyrus.Enums.PapyrusFunctionIndex.GetWeekday => windowHour >= 5f && windowHour < 7f,
                            Papyrus.Enums.PapyrusFunctionIndex.GetHoliday => windowHour >= 7f && windowHour < 12f,
                            Papyrus.Enums.PapyrusFunctionIndex.IsDST => windowHour >= 12f && windowHour < 17f,
                            Papyrus.Enums.PapyrusFunctionIndex.GetNoHoliday => windowHour >= 17f && windowHour < 20f,
                            Papyrus.Enums.PapyrusFunctionIndex.IsPaydayAndOpen => windowHour >= 18f && windowHour < 20f,
                            _ => windowHour >= 22f || windowHour < 6f
                        };
                        result = TypeEvaluator(dayWindowOpen ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.EntitlementOwned: // 859
                        // Ownership fact for the acting player's account.
                        var ownerAccountId = eventData.actor?.Session?.AccountInfo?.Id
                                             ?? eventData.targetActor?.Session?.AccountInfo?.Id ?? 0u;
                        var owned = ownerAccountId != 0 &&
                                    Server76.Logic.Data.WebMessages.Managers.SeasonRewardService.Owns(ownerAccountId, condition.Paramone);
                        result = TypeEvaluator(owned ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "HasEntitlement");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsID: // 72 - GetIsID.
                        // With an event actor, Param1 is matched against the actor's NPC_ and RACE
                        // forms. Without one, the subject base form is used, but only for Runon 0.
                        // Otherwise result stays failed.
                        if (eventData.actor != null)
                        {
                            // FormID comparison against the actor's NPC_ and RACE records
                            // (EntityId is a server-local ref id and must stay out of FormID logic).
                            var actorNpcFormId = eventData.actor.baseNPCType.GetFormID();
                            var actorRaceFormId = eventData.actor.Race.GetFormID();
                            var actorIsType = condition.Paramone == actorNpcFormId ||
                                              condition.Paramone == actorRaceFormId
                                ? 1f
                                : 0f;
                            result = TypeEvaluator(actorIsType, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                        }
                        else if (eventData.subjectBaseFormId != 0 && condition.Runon == 0)
                        {
                            var subjectIsType = condition.Paramone == eventData.subjectBaseFormId ? 1f : 0f;
                            result = TypeEvaluator(subjectIsType, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                        }
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsIDPublic: // 566
                        // The event's alias matcher runs first and may return null for no opinion.
                        // Then an AI subject's filled dialogue alias is compared. A non-AI subject
                        // is Unevaluatable. With no subject at all, the event's subjectAliasId is
                        // used, but only if it is non-negative.
                        if (eventData.subjectIsAliasRef is { } subjectAliasMatcher &&
                            eventData.subjectRefId != 0 &&
                            condition.Runon == 0)
                        {
                            var authoredMatch = subjectAliasMatcher(condition.Paramone);
                            if (authoredMatch.HasValue)
                            {
                                result = TypeEvaluator(authoredMatch.Value ? 1f : 0f,
                                    condition.Comparisonvalue, (ConditionType)condition.Type, retValue.ToString());
                                break;
                            }
                        }

                        var publicSubject = ResolveConditionSubject(condition, eventData);
                        if (publicSubject != null && !publicSubject.IsAI)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }
                        var publicAliasId = publicSubject?.DialogueQuest?.FilledAliasId;
                        if (publicAliasId is { } filledAliasId)
                        {
                            var matches = (int)condition.Paramone == filledAliasId ? 1f : 0f;
                            result = TypeEvaluator(matches, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                            break;
                        }
                        // An AI subject with no filled alias fails here, as does a negative event
                        // alias id, so neither reaches the event-alias comparison.
                        if (publicSubject != null || eventData.subjectAliasId < 0)
                            break;

                        var matchesAlias = (int)condition.Paramone == eventData.subjectAliasId ? 1f : 0f;
                        result = TypeEvaluator(matchesAlias, condition.Comparisonvalue,
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    // Runon 5 is the only run-on value for which a missing subject still gives a
                    // result (dead). For every other value, a missing or unknown subject makes the
                    // condition Unevaluatable. A deleted subject also counts as dead.
                    case Papyrus.Enums.PapyrusFunctionIndex.IsDead: // 46 - IsDead.
                        // A quest-alias subject that can no longer be found counts as dead.
                        var deadSubject = HasKnownRunOn(condition)
                            ? ResolveConditionSubject(condition, eventData)
                            : null;
                        if (deadSubject == null && condition.Runon != 5)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }
                        var dead = deadSubject == null || deadSubject.IsDead || deadSubject.Deleted ? 1f : 0f;
                        result = TypeEvaluator(dead, condition.Comparisonvalue,
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    // As with IsDead, Runon 5 without a subject still yields a result, here 0.
                    // Being in combat needs a live, non-deleted subject whose AI combat state has
                    // a target.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetInCombat: // 289 - GetInCombat.
                        // Subject participation: only a live combat target counts as combat.
                        var combatSubject = HasKnownRunOn(condition)
                            ? ResolveConditionSubject(condition, eventData)
                            : null;
                        if (combatSubject != null || condition.Runon == 5)
                        {
                            var inCombat = combatSubject != null && !combatSubject.IsDead &&
                                           !combatSubject.Deleted && combatSubject.AI?.Combat?.HasTarget == true
                                ? 1f
                                : 0f;
                            result = TypeEvaluator(inCombat, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetSex: // 70 - GetSex.
                        // Female maps to 1 and anything else to 0, matched against Param1, and the
                        // match is then compared with Comparisonvalue. A female subject with
                        // Param1 1, Comparisonvalue 1 and EqualTo passes.
                        var sexSubject = ResolveConditionSubject(condition, eventData);
                        if (sexSubject == null)
                            break;

                        var sexMatches = (sexSubject.Female ? 1f : 0f) == condition.Paramone ? 1f : 0f;
                        result = TypeEvaluator(sexMatches, condition.Comparisonvalue,
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.HasItemWithKeyword: // 682
                    case Papyrus.Enums.PapyrusFunctionIndex.GetItemCountWithKeyword: // 722
                        // A session-bound target wins, then the run-on subject, then the event
                        // actor. All inventory entries are read, and only entries with a positive
                        // count are considered.
                        var keywordItemSubject = eventData.targetActor?.IsSessionBound == true
                            ? eventData.targetActor
                            : ResolveConditionSubject(condition, eventData) ?? eventData.actor;
                        var keywordItems = keywordItemSubject?.Inventory?.GetAllItems(true);
                        if (keywordItems == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var keywordMatches = keywordItems.Count(item => item.Count > 0 &&
                            world.DataService.GetRawKeywords(item.ItemFormID).Contains(condition.Paramone));
                        // Function 682 yields 1 or 0. Function 722 yields the number of matching
                        // inventory entries, not the sum of their counts. Two matching stacks of 3
                        // and 5 give 2 here, whereas GetKeywordItemCount gives 8.
                        var keywordItemValue = condition.Function == 682
                            ? (keywordMatches > 0 ? 1f : 0f)
                            : keywordMatches;
                        result = TypeEvaluator(keywordItemValue, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetEquipped: // 182 - GetEquipped.
                        // A target actor is used first, whatever the run-on, and only then the
                        // resolved subject. A missing inventory is Unevaluatable.
                        var equipSubject = eventData.targetActor ?? ResolveConditionSubject(condition, eventData);
                        if (equipSubject?.Inventory != null)
                        {
                            var equipped = equipSubject.Inventory.IsItemEquipped(condition.Paramone) ? 1f : 0f;
                            result = TypeEvaluator(equipped, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                        }
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetStage: // 58 - GetStage.
                        // Tried in order: the owning quest's stage from the event resolver, then
                        // the actor's dialogue quest stage. Last, the resolver is asked again with
                        // null taken as stage 0; that step runs only when an owning quest and a
                        // resolver exist but the first lookup returned null.
                        if (eventData.owningQuestFormId != 0 &&
                            eventData.questStageResolver?.Invoke(eventData.owningQuestFormId) is { } owningQuestStage)
                        {
                            result = TypeEvaluator(owningQuestStage, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                            break;
                        }

                        if (eventData.actor?.DialogueQuest != null)
                        {
                            result = TypeEvaluator((float)eventData.actor.DialogueQuest.Stage, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                            break;
                        }

                        if (eventData.owningQuestFormId == 0 || eventData.questStageResolver == null)
                            break;

                        var resolvedStage = eventData.questStageResolver(eventData.owningQuestFormId).GetValueOrDefault();
                        result = TypeEvaluator(resolvedStage, condition.Comparisonvalue,
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetStagePublic: // 832 - GetStage of a named quest.
                        // The actor's dialogue quest is used only when it is the quest named in
                        // Param1. Otherwise the resolver is asked, with a null answer taken as
                        // stage 0. Without a resolver the condition fails.
                        if (eventData.actor?.DialogueQuest != null &&
                            condition.Paramone == eventData.actor.DialogueQuest.QuestFormID)
                        {
                            result = TypeEvaluator((float)eventData.actor.DialogueQuest.Stage, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                            break;
                        }

                        if (eventData.questStageResolver == null)
                            break;

                        var namedQuestStage = eventData.questStageResolver(condition.Paramone).GetValueOrDefault();
                        result = TypeEvaluator(namedQuestStage, condition.Comparisonvalue,
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetStageDone: // 59
                    case Papyrus.Enums.PapyrusFunctionIndex.GetStageDonePublic: // 833
                    case Papyrus.Enums.PapyrusFunctionIndex.GetStageDoneLocal: // 894
                    case Papyrus.Enums.PapyrusFunctionIndex.GetQuestStageDone: // 917
                        // 833 and 917 name the quest in Param1 and the stage in Param2.
                        var questScopedStage = (condition.Function == 833 || condition.Function == 917) &&
                                               condition.Paramone > 0xFFFF;
                        // A quest-scoped check on a quest other than the owning one reads the
                        // player's own story-teller instance. If the stage in Param2 does not fit
                        // a ushort, the condition fails. So does the lack of a player, the
                        // service, the quest or an instance.
                        if (questScopedStage && eventData.owningQuestFormId != 0 &&
                            condition.Paramone != eventData.owningQuestFormId)
                        {
                            var stagePlayer = eventData.targetActor?.Session != null ? eventData.targetActor :
                                eventData.actor?.Session != null ? eventData.actor : null;
                            if (stagePlayer == null || condition.Paramtwo > 0xFFFF || world.StoryTellers == null ||
                                !world.StoryTellers.TryResolveQuest(condition.Paramone, out var stageQuest))
                                break;

                            var stageInstance = world.StoryTellers.Get(stagePlayer.EntityId, stageQuest);
                            if (stageInstance == null)
                                break;

                            result = TypeEvaluator(stageInstance.HasStage((ushort)condition.Paramtwo) ? 1f : 0f,
                                condition.Comparisonvalue, (ConditionType)condition.Type, retValue.ToString());
                            break;
                        }

                        // Example: function 833 with Param1 0x12345, Param2 20, and an owning
                        // quest of 0x12345 skips the block above and checks stage 20 through the
                        // resolvers below.
                        var stageNumber = questScopedStage ? condition.Paramtwo : condition.Paramone;
                        var stageDone = eventData.questStageDoneResolver?.Invoke(stageNumber);
                        if (stageDone.HasValue)
                        {
                            result = TypeEvaluator(stageDone.Value ? 1f : 0f, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                            break;
                        }

                        if (eventData.actor?.DialogueQuest != null)
                        {
                            var doneInDialogue = eventData.actor.DialogueQuest.StagesDone.Contains((int)stageNumber) ? 1f : 0f;
                            result = TypeEvaluator(doneInDialogue, condition.Comparisonvalue,
                                (ConditionType)condition.Type, retValue.ToString());
                            break;
                        }

                        if (eventData.owningQuestFormId == 0 || eventData.questStageResolver == null)
                            break;

                        var owningStage = eventData.questStageResolver(eventData.owningQuestFormId);
                        // With only the owning quest's current stage to go on, a stage counts as
                        // done when the current stage is at or past it: current stage 30 makes
                        // stage 20 done.
                        result = TypeEvaluator(owningStage.GetValueOrDefault() >= stageNumber ? 1f : 0f,
                            condition.Comparisonvalue, (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetRandomPercent: // 77 - GetRandomPercent.
                        // A fresh random number is drawn on each evaluation, so the same node can
                        // pass on one event and fail on the next.
                        float randomPercent = MersenneRandom.Random(0, 100);
                        result = TypeEvaluator(randomPercent, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetRandomPercent");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsPlayer: // 828
                        // Passes for any non-AI event actor and sets passed directly, so the
                        // operator and comparison value are not applied.
                        if (eventData.actor == null || eventData.actor.IsAI)
                            break;
                        result.passed = true;
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetQuestRunning: // 56
                    case Papyrus.Enums.PapyrusFunctionIndex.GetQuestRunningPublic: // 856
                        // Without a resolver, running TesQuest entries for the quest are counted,
                        // which can exceed 1. With a resolver the value is 1 when it reports any
                        // stage and 0 otherwise.
                        var runningCount = eventData.questStageResolver == null
                            ? quests.Count(item => item.QuestID == condition.Paramone && !item.Stopped)
                            : eventData.questStageResolver(condition.Paramone).HasValue ? 1 : 0;
                        result = TypeEvaluator(runningCount, condition.Comparisonvalue,
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetVMScriptVariable: // 660 - GetVMScriptVariable.
                        // The event's script-variable resolver has priority. Only when it returns
                        // null does the two-state activator fallback run. A null from both is
                        // Unevaluatable.
                        var scriptVariable = eventData.scriptVariableResolver?.Invoke(condition.ParamoneString, condition.ParamtwoString)
                                             ?? ReferenceScriptVariable(condition, eventData);
                        if (scriptVariable.HasValue)
                            result = TypeEvaluator(scriptVariable.Value, condition.Comparisonvalue,
                                (ConditionType)condition.Type,
                                $"GetVMScriptVariable({condition.ParamoneString}.{condition.ParamtwoString})");
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetInFaction: // 71 - GetInFaction.
                        // A subject with no faction list is Unevaluatable. A subject that has a
                        // list but is missing Param1 yields 0.
                        var factionSubject = ResolveConditionSubject(condition, eventData);
                        if (factionSubject?.Factions == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var inFaction = factionSubject.Factions.Any(item => item.FormID == condition.Paramone)
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(inFaction, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetInFaction");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetLevel: // 80 - GetLevel.
                        // Reads actor value form 812 through ActorValueNumber. A missing subject
                        // or value makes the condition Unevaluatable rather than zero.
                        var levelValue = ActorValueNumber(ResolveConditionSubject(condition, eventData), 812u);
                        if (levelValue.HasValue)
                            result = TypeEvaluator(levelValue.Value, EvalConditionComparisonValue(condition),
                                (ConditionType)condition.Type, "GetLevel");
                        else
                            result = Unevaluatable(passUnsupported);
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsRace: // 69 - GetIsRace.
                        // Compares the subject's race form with Param1. A missing subject is
                        // Unevaluatable.
                        var raceSubject = ResolveConditionSubject(condition, eventData);
                        if (raceSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var isRace = raceSubject.Race.GetFormID() == condition.Paramone ? 1f : 0f;
                        result = TypeEvaluator(isRace, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetIsRace");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetHealthPercentage: // 430 - GetHealthPercentage.
                        // Needs the actor core component with a positive BaseHealth, which also
                        // keeps the division away from zero.
                        var healthSubject = ResolveConditionSubject(condition, eventData);
                        var core = healthSubject?.GetComponent<ActorCoreSnapshotComponent>();
                        if (core == null || core.BaseHealth <= 0f)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        // The result is a fraction clamped to 0..1, so comparison values must be
                        // fractions too: 45 HP of a 150 base gives 0.3.
                        var health = Math.Clamp(healthSubject.GetCurrentHP() / core.BaseHealth, 0f, 1f);
                        result = TypeEvaluator(health, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetHealthPercentage");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsBleedingOut: // 580 - IsBleedingOut.
                        // Reads the subject's bleed-out flag as 1 or 0. A missing subject is
                        // Unevaluatable.
                        var bleedingSubject = ResolveConditionSubject(condition, eventData);
                        if (bleedingSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(bleedingSubject.IsBleedingOut ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "IsBleedingOut");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsSneaking: // 286 - IsSneaking.
                        // Reads the subject's sneaking state as 1 or 0, with the same
                        // missing-subject rule.
                        var sneakingSubject = ResolveConditionSubject(condition, eventData);
                        if (sneakingSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(sneakingSubject.IsSneaking() ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "IsSneaking");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsActor: // 353 - IsActor.
                        // A resolved subject actor counts as an actor outright. Otherwise a
                        // resolved reference's IsActor flag decides. With neither, the condition
                        // is Unevaluatable.
                        var actorSubject = ResolveConditionSubject(condition, eventData);
                        var actorReference = ResolveConditionReference(condition, eventData);
                        if (actorSubject == null && actorReference == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(actorSubject != null || actorReference?.IsActor == true ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "IsActor");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsActivePlayer: // 837 - IsActivePlayer.
                        // Needs a session-bound target or actor. The value is then 1 when the
                        // subject is that player, when there is no subject, or when the subject is
                        // any session-bound actor, so any player counts.
                        var activeSubject = ResolveConditionSubject(condition, eventData);
                        var activePlayer = eventData.targetActor?.IsSessionBound == true
                            ? eventData.targetActor
                            : eventData.actor?.IsSessionBound == true
                                ? eventData.actor
                                : null;
                        if (activePlayer == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var isActivePlayer = ReferenceEquals(activeSubject, activePlayer) || activeSubject == null ||
                                             activeSubject.IsSessionBound
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(isActivePlayer, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "IsActivePlayer");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.HasLearnedRecipe: // 853 - HasLearnedRecipe.
                        // Only session-bound actors are checked, the target first. Param1 must be
                        // in the known recipe set. A missing set is Unevaluatable.
                        var recipeSubject = eventData.targetActor?.IsSessionBound == true
                            ? eventData.targetActor
                            : eventData.actor?.IsSessionBound == true
                                ? eventData.actor
                                : null;
                        if (recipeSubject?.known_COBJ_Recipes == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(recipeSubject.known_COBJ_Recipes.Contains(condition.Paramone) ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "HasLearnedRecipe");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetDisabled: // 35 - GetDisabled.
                        // A deleted reference also counts as disabled.
                        var disabledReference = ResolveConditionReference(condition, eventData);
                        if (disabledReference == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(disabledReference.Disabled || disabledReference.Deleted ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetDisabled");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetLocked: // 5 - GetLocked.
                        // Reads the lock flag of the resolved reference. A missing reference is
                        // Unevaluatable.
                        var lockedReference = ResolveConditionReference(condition, eventData);
                        if (lockedReference == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(lockedReference.IsLocked ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetLocked");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetLockLevel: // 65 - GetLockLevel.
                        // The lock level enum is turned into its integer value before comparison.
                        var lockLevelReference = ResolveConditionReference(condition, eventData);
                        if (lockLevelReference == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator((float)(int)lockLevelReference.LockLevel,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetLockLevel");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetDestroyed: // 203 - GetDestroyed.
                        // Only a missing reference is Unevaluatable. A reference without a core
                        // snapshot yields 0 (not destroyed).
                        var destroyedObject = ResolveConditionReference(condition, eventData);
                        var destroyedSnapshot = destroyedObject?.GetComponent<TESObjectREFRCoreSnapshotComponent>();
                        if (destroyedObject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(destroyedSnapshot?.FormFlagDestroyed == true ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetDestroyed");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.HasLinkedRef: // 362 - HasLinkedRef.
                        // The source is the reference's authored form when set, else its entity
                        // id, else the event subject ref. Its authored REFR must hold a link keyed
                        // by Param1 to a non-zero target.
                        var linkedSourceObject = ResolveConditionReference(condition, eventData);
                        var linkedSourceForm = linkedSourceObject is { originalFormID: not 0 }
                            ? linkedSourceObject.originalFormID
                            : linkedSourceObject?.EntityId ?? eventData.subjectRefId;
                        if (linkedSourceForm == 0)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var linkedSource = world.DataService?.Get<REFR>(linkedSourceForm);
                        var hasLinkedRef = linkedSource?.Linkedreferences != null &&
                            linkedSource.Linkedreferences.TryGetValue(condition.Paramone, out var linkedRef) &&
                            linkedRef != 0u;
                        result = TypeEvaluator(hasLinkedRef ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "HasLinkedRef");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsReference: // 136 - GetIsReference.
                        // Alias-flagged parameters cannot be compared here and are Unevaluatable.
                        // A match on either the live entity id or the authored form counts.
                        var referenceObject = ResolveConditionReference(condition, eventData);
                        if (referenceObject == null || ParametersAreAliases(condition))
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var isReference = referenceObject.EntityId == condition.Paramone ||
                                          referenceObject.originalFormID == condition.Paramone
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(isReference, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetIsReference");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetInCell: // 67 - GetInCell.
                        // Passes when Param1 equals the reference's location id or its parent
                        // location id. Alias-flagged parameters are Unevaluatable.
                        var cellObject = ResolveConditionReference(condition, eventData);
                        if (cellObject == null || ParametersAreAliases(condition))
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var inCell = cellObject.LocationId == condition.Paramone ||
                                     cellObject.ParentLocationId == condition.Paramone
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(inCell, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetInCell");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetWithinDistance: // 639 - GetWithinDistance.
                        var distanceObject = ResolveConditionReference(condition, eventData);
                        // Param2 holds the raw bits of a float radius: 0x43C80000 reads as 400.0.
                        // A radius of zero or less is Unevaluatable.
                        var distanceTarget = BitConverter.UInt32BitsToSingle(condition.Paramtwo);
                        Vector3? sourcePosition = null;
                        var sameWorldspace = true;
                        if (distanceObject is not null && !ParametersAreAliases(condition) &&
                            condition.Paramone != 0)
                        {
                            // The position source is tried in order: a live object or live actor
                            // named by Param1, then an authored REFR or ACHR position. Live
                            // sources must share the reference's LocationId. An authored source
                            // counts as the same worldspace when the reference's LocationId is a
                            // WRLD record.
                            var source = world.ObjectManager?.TryGet(condition.Paramone) ??
                                         world.ActorManager?.GetActor(condition.Paramone);
                            if (source is not null)
                            {
                                sourcePosition = source.Position;
                                sameWorldspace = source.LocationId == distanceObject.LocationId;
                            }
                            else
                            {
                                var authored = world.DataService.Get<REFR>(condition.Paramone) ??
                                               world.DataService.Get<ACHR>(condition.Paramone);
                                var authoredPosition = authored?.Position;
                                if (authoredPosition is { Length: >= 3 })
                                {
                                    sourcePosition = new Vector3(authoredPosition[0], authoredPosition[1],
                                        authoredPosition[2]);
                                    sameWorldspace =
                                        world.DataService.Get<WRLD>(distanceObject.LocationId) is not null;
                                }
                            }
                        }

                        if (distanceObject == null || sourcePosition is null || distanceTarget <= 0)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        // An object in a different worldspace is outside whatever its coordinates
                        // say. Otherwise the distance must be at or under the radius.
                        var insideDistance = sameWorldspace &&
                                             Vector3.Distance(distanceObject.Position, sourcePosition.Value) <=
                                             distanceTarget
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(insideDistance, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetWithinDistance");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsLinkedTo: // 650 - IsLinkedTo.
                        // The source's authored links are searched. A non-zero Param2 selects one
                        // link keyword, whose target must match. A zero Param2 accepts any link
                        // pointing at the target. Both forms must resolve, alias flag included.
                        var linkedObjectForm = ResolveConditionSourceRef(condition, eventData);
                        var linkedTargetForm = ResolveConditionFormOrAlias(condition.Paramone, condition, eventData);
                        if (linkedObjectForm == 0 || linkedTargetForm == 0)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var linkedObject = world.DataService?.Get<REFR>(linkedObjectForm);
                        var isLinkedTo = false;
                        if (linkedObject?.Linkedreferences is { } links)
                        {
                            if (condition.Paramtwo != 0)
                                isLinkedTo = links.TryGetValue(condition.Paramtwo, out var specificLinkedRef) &&
                                             specificLinkedRef == linkedTargetForm;
                            else
                                isLinkedTo = links.Values.Contains(linkedTargetForm);
                        }

                        result = TypeEvaluator(isLinkedTo ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "IsLinkedTo");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetInCurrentLocationAlias: // 360 - GetInCurrentLocationAlias.
                        // Param1 may name an alias, which is resolved first. The aliased object
                        // must be live. The reference counts as inside when its location or parent
                        // location equals the alias object's location.
                        var aliasReferenceForm = ResolveConditionFormOrAlias(condition.Paramone, condition, eventData);
                        var locationObject = ResolveConditionReference(condition, eventData);
                        var locationAlias = aliasReferenceForm == 0 ? null : world.ObjectManager?.TryGet(aliasReferenceForm);
                        if (locationObject == null || locationAlias == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var inAliasedLocation = locationObject.LocationId == locationAlias.LocationId ||
                                                locationObject.ParentLocationId == locationAlias.LocationId
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(inAliasedLocation, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetInCurrentLocationAlias");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.LocationHasKeyword: // 562 - LocationHasKeyword.
                        // The location's own keyword list is checked first, then the location
                        // chain through its property actor values.
                        var keywordLocationRecord = ResolveEventLocation(eventData);
                        if (keywordLocationRecord == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var recordHasKeyword = keywordLocationRecord.Keywordslist?.Keywords?.Contains(condition.Paramone) == true;
                        var locationHasKeyword = recordHasKeyword || LocationChainHasKeyword(keywordLocationRecord, condition.Paramone);
                        result = TypeEvaluator(locationHasKeyword ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "LocationHasKeyword");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.LocationHasRefType: // 563 - LocationHasRefType.
                        // Asks the data service for ref-type markers of Param1 in the event
                        // location. Any marker counts.
                        var refTypeLocation = ResolveEventLocation(eventData);
                        if (refTypeLocation == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var hasRefType = world.DataService.GetLocationRefTypeMarkers(refTypeLocation.FormID,
                                new[] { condition.Paramone }).Count > 0;
                        result = TypeEvaluator(hasRefType ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "LocationHasRefType");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsVoiceType: // 426 - GetIsVoiceType.
                        // The subject's NPC_ record supplies the voice. A missing subject, record
                        // or voice of zero is Unevaluatable.
                        var voiceSubject = ResolveConditionSubject(condition, eventData);
                        var voice = voiceSubject == null
                            ? 0u
                            : world.DataService?.Get<NPC_>(voiceSubject.baseNPCType.GetFormID())?.Voice ?? 0u;
                        if (voice == 0)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(voice == condition.Paramone ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetIsVoiceType");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsInScene: // 590 - IsInScene.
                        // The subject must come from a known run-on. Scene membership is asked of
                        // the dialogue manager by entity id.
                        var sceneSubject = HasKnownRunOn(condition) ? ResolveConditionSubject(condition, eventData) : null;
                        if (sceneSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(world.DialogueManager.IsActorInScene(sceneSubject.EntityId) ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type, "IsInScene");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetCurrentTime: // 18 - GetCurrentTime.
                        // Compares the game hour of day directly, so comparison values are hours
                        // such as 13.5.
                        result = TypeEvaluator(world.GameHourOfDay, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetCurrentTime");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetCurrency: // 852 - GetCurrency.
                        // Param1 names the currency. An absent entry counts as zero.
                        var currencySubject = ResolveConditionSubject(condition, eventData);
                        if (currencySubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var currencyAmount = (float)(world.Inventories.GetCurrencies(currencySubject.EntityId, true)
                            .TryGetValue(condition.Paramone, out var amount) ? amount : 0u);
                        result = TypeEvaluator(currencyAmount, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetCurrency");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetKeywordItemCount: // 465 - GetKeywordItemCount.
                        // Unlike GetItemCountWithKeyword, the counts of every matching stack are
                        // summed.
                        var keywordInventory = ResolveConditionSubject(condition, eventData)?.Inventory?.GetAllItems();
                        if (keywordInventory == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var keywordItemCount = keywordInventory
                            .Where(item => item.Count > 0 &&
                                           world.DataService.GetRawKeywords(item.ItemFormID).Contains(condition.Paramone))
                            .Sum(item => (float)item.Count);
                        result = TypeEvaluator(keywordItemCount, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetKeywordItemCount");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.Eval_GetOpenState: // 157 - GetOpenState.
                        // An open reference maps to 1 and anything else to 3, the same pair that
                        // ReferenceScriptVariable returns.
                        var openReference = ResolveConditionReference(condition, eventData);
                        var openSnapshot = openReference?.GetComponent<TESObjectREFRCoreSnapshotComponent>();
                        if (openSnapshot == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(openSnapshot.Open ? 1f : 3f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetOpenState");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetFactionRank: // 73 - GetFactionRank.
                        // A subject that is not in the faction, or has no faction list, gets rank
                        // -1, so a "greater than or equal to 0" test works as a membership check.
                        var factionRankSubject = ResolveConditionSubject(condition, eventData);
                        if (factionRankSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var membership = factionRankSubject.Factions?.FirstOrDefault(f =>
                            f.FormID == condition.Paramone);
                        result = TypeEvaluator(membership?.Rank ?? -1f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetFactionRank");
                        break;
                    // QUST alias conditions: the alias is filled / the alias is empty.
                    case Papyrus.Enums.PapyrusFunctionIndex.Exists: // 414 - Exists.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetRefTypeAlive: // 726 - GetRefTypeAlive / IsQuestAliasEmpty.
                        // Exists passes when the alias or reference resolves to a live,
                        // non-deleted object. Function 726 inverts that. When existence cannot be
                        // known, the condition is Unevaluatable.
                        var aliasFormId = ResolveExistence(condition, eventData, out var aliasKnown);
                        if (!aliasKnown)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var evalTruth = retValue == Papyrus.Enums.PapyrusFunctionIndex.Exists
                            ? aliasFormId
                            : !aliasFormId;
                        result = TypeEvaluator(evalTruth ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsInstanceOwner: // 911 - IsInstanceOwner.
                        // Location ids at or above 0xFC000000 are treated as instanced. Masking
                        // with 0xFFFFC000 clears the low 14 bits to find the owning cell:
                        // 0xFC005678 becomes 0xFC004000.
                        var ownerSubject = ResolveConditionSubject(condition, eventData);
                        if (ownerSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var isInstanceOwner = ownerSubject.LocationId >= 0xFC000000u &&
                            world.CellManager.instancedCells.TryGetValue(
                                ownerSubject.LocationId & 0xFFFFC000u, out var ownedCell) &&
                            ownedCell.Owner == ownerSubject.EntityId;
                        result = TypeEvaluator(isInstanceOwner ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "IsInstanceOwner");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetNumElementsInRefCollection: // 907 - GetNumElementsInRefCollection.
                        // Only the event's resolver can answer. A null resolver or a null count is
                        // Unevaluatable.
                        var refCollectionCount = eventData.refCollectionCountResolver?.Invoke(condition.Paramone);
                        if (!refCollectionCount.HasValue)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(refCollectionCount.Value, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetNumElementsInRefCollection");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetWorldType: // 898 - GetWorldType.
                        // The world type enum is compared through its integer value.
                        result = TypeEvaluator((float)(int)world.WorldType,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetWorldType");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetSleeping: // 49 - GetSleeping.
                        // A sleeping subject maps to 3 and any other to 0.
                        var sleepingSubject = ResolveConditionSubject(condition, eventData);
                        if (sleepingSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(sleepingSubject.Sleeping ? 3f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetSleeping");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetCombatState: // 323 - GetCombatState.
                        // Unlike GetInCombat, a deleted subject is not excluded here, and there is
                        // no Runon 5 fallback for a missing subject.
                        var combatStateSubject = HasKnownRunOn(condition)
                            ? ResolveConditionSubject(condition, eventData)
                            : null;
                        if (combatStateSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        var combatState = !combatStateSubject.IsDead &&
                            combatStateSubject.AI?.Combat?.HasTarget == true
                            ? 1f
                            : 0f;
                        result = TypeEvaluator(combatState, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "GetCombatState");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsWeaponOut: // 263 - IsWeaponOut.
                        // Reads WeaponDrawn from the subject's behavior component. A missing
                        // component is Unevaluatable.
                        var weaponSubject = ResolveConditionSubject(condition, eventData)
                            ?.GetComponent<RemoteServerActorBehaviorComponent>();
                        if (weaponSubject?.BehaviorComponent == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(weaponSubject.BehaviorComponent.WeaponDrawn ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "IsWeaponOut");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsCurrentPackage: // 161 - GetIsCurrentPackage.
                        // Only AI subjects are judged. A player or missing subject is
                        // Unevaluatable.
                        var packageSubject = ResolveConditionSubject(condition, eventData);
                        if (packageSubject?.IsAI != true)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(packageSubject.AI?.ActivePackageId == condition.Paramone ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetIsCurrentPackage");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetInWorldspace: // 310 - GetInWorldspace.
                        // Compares the reference's location id directly with Param1, without
                        // climbing parents.
                        var worldspaceObject = ResolveConditionReference(condition, eventData);
                        if (worldspaceObject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(worldspaceObject.LocationId == condition.Paramone ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "GetInWorldspace");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.IsTeamLeader: // 908 - IsTeamLeader.
                        // A non-team actor leads themselves.
                        var teamLeaderSubject = ResolveConditionSubject(condition, eventData);
                        if (teamLeaderSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        // A team the TeamManager cannot find gives a null leader, which never
                        // equals the subject's id, so the value is 0.
                        var isTeamLeader = teamLeaderSubject.TeamId is 0u or uint.MaxValue ||
                                           world.TeamManager[teamLeaderSubject.TeamId]?.GetTeamLeader() == teamLeaderSubject.EntityId;
                        result = TypeEvaluator(isTeamLeader ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, "IsTeamLeader");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetIsTeamCamp: // 886 - GetIsTeamCamp.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetCampByActor: // 902 - GetCampByActor.
                    case Papyrus.Enums.PapyrusFunctionIndex.GetOwned: // 903 - GetOwned.
                        // Which player's camp the subject is standing in.
                        var campSubject = ResolveConditionSubject(condition, eventData);
                        if (campSubject == null)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }
                        var campOwner = FindCampOwnerAt(campSubject);
                        var campMatches = retValue switch
                        {
                            Papyrus.Enums.PapyrusFunctionIndex.GetCampByActor => campOwner?.EntityId == campSubject.EntityId,
                            Papyrus.Enums.PapyrusFunctionIndex.GetOwned =>
                                campSubject.TeamId is not 0 and not uint.MaxValue &&
                                campOwner?.EntityId != campSubject.EntityId &&
                                campOwner?.TeamId == campSubject.TeamId,
                            _ => campOwner != null
                        };
                        result = TypeEvaluator(campMatches ? 1f : 0f, EvalConditionComparisonValue(condition),
                            (ConditionType)condition.Type, retValue.ToString());
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.HasCompletedChallenge: // 906 - Challenge Completed.
                        // Only session-bound subjects with a challenge set are judged. Param1 must
                        // be in that set.
                        var challengeActor = ResolveConditionSubject(condition, eventData);
                        if (challengeActor?.CompletedChallenges == null || !challengeActor.IsSessionBound)
                        {
                            result = Unevaluatable(passUnsupported);
                            break;
                        }

                        result = TypeEvaluator(challengeActor.CompletedChallenges.Contains(condition.Paramone) ? 1f : 0f,
                            EvalConditionComparisonValue(condition), (ConditionType)condition.Type,
                            "HasCompletedChallenge");
                        break;
                    case Papyrus.Enums.PapyrusFunctionIndex.GetPlayerControlsDisabled: // 896 - GetPlayerControlsDisabled.
                        break;
                    default:
                        // Unknown functions follow passUnsupported and are always marked
                        // indeterminate, so a caller can both let them through and know they were
                        // guessed.
                        result = Unevaluatable(passUnsupported);
                        Logging.Write(LogLevel.STORYMANAGER,
                            "STORYMANAGER - Eval {0} for {1} - Type {2} Value {3} Not Yet Supported (passUnsupported={4})",
                            (Papyrus.Enums.PapyrusFunctionIndex)condition.Function, condition.Paramone.ToString("X"), (ConditionType)condition.Type, condition.Comparisonvalue, passUnsupported);
                        break;
                }

                // Logged after every case, with Param2 last among the format arguments even though
                // it appears earlier in the text.
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - Evaluating {0} for Param1:{1}, Param2:{5} - Type {2} Value {3} Condition passed = {4}",
                    (Papyrus.Enums.PapyrusFunctionIndex)condition.Function, condition.Paramone.ToString("X"), (ConditionType)condition.Type,
                    condition.Comparisonvalue, result.passed, condition.Paramtwo.ToString("X"));

                // The OR flag joins this condition with the next one.
                if ((condition.Type & 1) != 0)
                    result.evalType = TypeReturned.OR;

                // Results keep the order of the conditions, which the grouping loop below depends
                // on.
                res.Add(result);
                resIndex++;
            }

            // The conditions fold into AND-of-OR groups. A member whose evalType is OR joins the
            // member after it. A group closes at the first member without OR, or at the last
            // member. Example: [A(OR)=true, B=false, C(OR)=false, D=false] gives (A||B)=true and
            // then (C||D)=false, so verdict is false. An OR flag on the last member cannot open a
            // group that never closes.
            var verdict = true;

            var orCheck = false;
            for (var i = 0; i < res.Count; i++)
            {
                orCheck |= res[i].passed;
                if (!(res[i].evalType == TypeReturned.OR && i < res.Count - 1))
                {
                    verdict &= orCheck;
                    orCheck = false;
                }
            }
            // Any member that could not be evaluated taints the verdict.
            foreach (var item in res)
            {
                if (!item.indeterminate)
                    continue;
                indeterminate = true;
                break;
            }

            // The verdict and the indeterminate flag are independent. An Unevaluatable member
            // passed through passUnsupported can give true along with indeterminate set.
            return verdict;
        }

        /// <summary>
        /// Handles only the OpenState_var variable on a script whose name contains 2StateActivator;
        /// anything else returns null. A live reference snapshot answers first. Otherwise, for
        /// Runon 4, the subject's authored link is followed and the linked activator's isOpen
        /// script property is read. Open maps to 1 and anything else to 3.
        /// </summary>
        private float? ReferenceScriptVariable(
            ConditionsStruct condition,
            StoryManagerEventData eventData)
        {
            const string variableName = "::OpenState_var";
            if (!string.Equals(condition.ParamtwoString, variableName, StringComparison.OrdinalIgnoreCase) ||
                !(condition.ParamoneString ?? "").Contains("2StateActivator", StringComparison.OrdinalIgnoreCase))
                return null;

            // Prefer the live reference's open state; fall back to the authored linked activator's script.
            var conditionReference = ResolveConditionReference(condition, eventData);
            var conditionSnapshot =
                conditionReference?.GetComponent<TESObjectREFRCoreSnapshotComponent>();
            if (conditionSnapshot is not null)
                return conditionSnapshot.Open ? 1f : 3f;

            uint linkedFormId = 0;
            // Only Runon 4 follows a link. Every other run-on without a live snapshot ends with
            // null.
            if (condition.Runon == 4)
            {
                var owner = eventData.subjectRefId;
                if (owner != 0 && owner != uint.MaxValue)
                {
                    var links = world.DataService.Get<REFR>(eventData.subjectRefId)?.Linkedreferences;
                    // A positive Param3 selects the link group. Group zero falls back to the first
                    // link when no zero-keyed link exists. A missing non-zero group leaves
                    // linkedFormId at 0.
                    var linkGroup = (uint)(condition.Paramthree > 0 ? condition.Paramthree : 0);
                    if (links != null && !links.TryGetValue(linkGroup, out linkedFormId) && linkGroup == 0)
                        linkedFormId = links.Values.FirstOrDefault();
                }
            }

            var target = linkedFormId == 0
                ? null
                : world.DataService.Get<REFR>(linkedFormId);
            if (target == null)
                return null;

            // The reference's own script adapter has priority over its base ACTI's. A missing
            // isOpen property reads as closed, giving 3, not null.
            var script = target.Virtualmachineadapter ??
                         world.DataService.Get<ACTI>(target.Reference)?.Virtualmachineadapter;
            var open = script?.Scripts?
                .SelectMany(s => s.Properties ?? new())
                .FirstOrDefault(p => p.Propertyname == "isOpen")?.Data?.BooleanData;
            return (open == true) ? 1f : 3f;
        }

        /// <summary>
        /// Sets passed to the caller's passUnsupported choice and always marks the result
        /// indeterminate.
        /// </summary>
        private static EvalTypeObject Unevaluatable(bool passUnsupported) =>
            new() { passed = passUnsupported, indeterminate = true };

        /// <summary>
        /// Resolution order: an explicit LCTN id, then, when no cell id is present, the subject
        /// reference's location through the ESM, then the CELL's Location. A locationId that names
        /// an LCTN and not a CELL gives null here, unlike in GetInCurrentLocation.
        /// </summary>
        private LCTN ResolveEventLocation(StoryManagerEventData eventData)
        {
            if (eventData.locationLctnId != 0)
                return world.DataService.Get<LCTN>(eventData.locationLctnId);

            uint locationFormId;
            if (eventData.locationId is 0 or uint.MaxValue)
            {
                if (eventData.subjectRefId == 0)
                    return null;
                var resolved = world.ESM?.ResolveLocationId(eventData.subjectRefId, 0) ?? 0u;
                if (resolved == 0)
                    return null;
                return world.DataService.Get<LCTN>(resolved);
            }

            locationFormId = world.DataService.Get<CELL>(eventData.locationId)?.Location ?? 0u;
            if (locationFormId == 0)
                return null;
            return world.DataService.Get<LCTN>(locationFormId);
        }

        /// <summary>
        /// Returns whether it could judge the keyword. Subject run-on reads the subject base
        /// record's raw KWDA bytes. Target run-on reads the target actor. Any other run-on returns
        /// false, so the caller's later branches decide.
        /// </summary>
        private bool TryEvaluateSpeakerlessHasKeyword(
            ConditionsStruct condition,
            StoryManagerEventData eventData,
            out float hasKeyword)
        {
            hasKeyword = 0f;
            switch ((ConditionRunOn)condition.Runon)
            {
                case ConditionRunOn.Subject:
                    if (eventData.subjectBaseFormId == 0)
                        return false;

                    var raw = world?.ESM?.GetRawForm(eventData.subjectBaseFormId);
                    var keywordsData = raw?.Field("KWDA");
                    // KWDA is read as 4-byte form ids in host byte order through BitConverter. A
                    // trailing part shorter than 4 bytes is ignored, and a missing field still
                    // counts as evaluated, with result 0.
                    for (var offset = 0; keywordsData != null && offset + 4 <= keywordsData.Length; offset += 4)
                    {
                        if (BitConverter.ToUInt32(keywordsData, offset) != condition.Paramone)
                            continue;

                        hasKeyword = 1f;
                        break;
                    }
                    return true;
                case ConditionRunOn.Target when eventData.targetActor != null:
                    hasKeyword = (eventData.targetActor.HasKeyword("0x" + condition.Paramone.ToString("X8")) ||
                                  (world?.StoryTellers?.ActorHasActiveQuestKeyword(eventData.targetActor, condition.Paramone) ?? false))
                        ? 1f
                        : 0f;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks from the location up through its parents. The visited set ends the walk on a
        /// repeated form, so a parent loop cannot spin. At each level, a property's actor value
        /// must carry the keyword.
        /// </summary>
        private bool LocationChainHasKeyword(LCTN location, uint keyword)
        {
            var visited = new HashSet<uint>();
            for (var current = location; current != null && visited.Add(current.FormID); current = current.Parentlocation != 0 ? world.DataService.Get<LCTN>(current.Parentlocation) : null)
            {
                foreach (var property in current.Properties)
                {
                    if (world.DataService.Get<AVIF>(property.Actorvalue)?.Actorvaluekeyword == keyword)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ActiveRef and LinkedReference are not in this set, so checks guarded by it give
        /// Unevaluatable for those run-ons.
        /// </summary>
        private static bool HasKnownRunOn(ConditionsStruct condition) =>
            (ConditionRunOn)condition.Runon is ConditionRunOn.Subject
                or ConditionRunOn.Target
                or ConditionRunOn.ScriptAliasAssignment;

        /// <summary>
        /// With the alias flag set, the parameter is an alias id turned into a form by the event's
        /// resolver. A missing resolver gives 0, which callers treat as unresolved.
        /// </summary>
        private uint ResolveConditionFormOrAlias(uint parameter, ConditionsStruct condition,
            StoryManagerEventData eventData) =>
            ParametersAreAliases(condition) ? eventData.aliasRefResolver?.Invoke(parameter) ?? 0u : parameter;

        /// <summary>
        /// Returns the authored form of the resolved reference when it has one, else its live
        /// entity id. Without a reference it returns the event's subject ref, which may be 0.
        /// </summary>
        private uint ResolveConditionSourceRef(ConditionsStruct condition, StoryManagerEventData eventData)
        {
            var reference = ResolveConditionReference(condition, eventData);
            if (reference != null)
                return reference.originalFormID == 0 ? reference.EntityId : reference.originalFormID;

            return eventData.subjectRefId;
        }

        /// <summary>
        /// Type bit 0x02 marks the parameters as alias ids. TypeEvaluator masks this bit out, so it
        /// only affects how parameters are resolved.
        /// </summary>
        private static bool ParametersAreAliases(ConditionsStruct condition) => (condition.Type & 2) != 0;

        /// <summary>
        /// Order: a linked reference for LinkedReference run-on, then the run-on subject actor,
        /// then the live object for the event subject ref, then objectRefID1 and objectRefID2. A
        /// non-zero subject ref that is not live returns null without trying the object refs.
        /// </summary>
        private TesObject ResolveConditionReference(ConditionsStruct condition, StoryManagerEventData eventData)
        {
            if ((ConditionRunOn)condition.Runon == ConditionRunOn.LinkedReference)
                return ResolveLinkedReference(condition, eventData);

            var subject = ResolveConditionSubject(condition, eventData);
            if (subject != null)
                return subject;

            if (eventData.subjectRefId != 0)
                return world.ObjectManager?.TryGet(eventData.subjectRefId);

            foreach (var referenceId in new[] { eventData.objectRefID1, eventData.objectRefID2 })
            {
                if (referenceId is 0 or uint.MaxValue)
                    continue;
                var candidate = world.ObjectManager?.TryGet(referenceId);
                if (candidate != null)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Follows the subject ref's authored links, using the same group rule as
        /// ReferenceScriptVariable, then maps the linked authored form to a live object.
        /// </summary>
        private TesObject ResolveLinkedReference(ConditionsStruct condition, StoryManagerEventData eventData)
        {
            var linkedSource = eventData.subjectRefId;
            if (linkedSource is 0 or uint.MaxValue)
                return null;

            var links = world.DataService?.Get<REFR>(eventData.subjectRefId)?.Linkedreferences;
            if (links == null || links.Count == 0)
                return null;

            var linkGroup = (uint)(condition.Paramthree > 0 ? condition.Paramthree : 0);
            uint linkedFormId;
            if (!links.TryGetValue(linkGroup, out linkedFormId) && linkGroup == 0)
                linkedFormId = links.Values.FirstOrDefault();
            return linkedFormId != 0 ? ResolveLiveReference(linkedFormId) : null;
        }

        /// <summary>
        /// A direct lookup by form is tried first. Otherwise every instanced cell's object map is
        /// scanned for an entry whose original form matches, so the cost grows with the number of
        /// instanced objects.
        /// </summary>
        private TesObject ResolveLiveReference(uint authoredForm)
        {
            var direct = world.ObjectManager?.TryGet(authoredForm);
            if (direct != null)
                return direct;

            // Interior residents are registered as instanced objects while their original form is
            // the ESM identity.
            foreach (var cell in world.CellManager.instancedCells.Values)
            {
                foreach (var (liveFormId, original) in cell.ObjectMap)
                {
                    if (original.OriginalFormID != authoredForm)
                        continue;
                    var live = world.ObjectManager?.TryGet(liveFormId);
                    if (live != null)
                        return live;
                }
            }
            return null;
        }

        /// <summary>
        /// known is false only when the answer cannot be found: an alias-flagged Param1 without a
        /// resolver, or a ScriptAliasAssignment condition with neither a usable resolver nor a
        /// dialogue quest. In every other case a missing or deleted object simply gives false.
        /// </summary>
        private bool ResolveExistence(
            ConditionsStruct condition, StoryManagerEventData eventData, out bool known)
        {
            known = true;
            if (condition.Paramone != 0)
            {
                if (ParametersAreAliases(condition) && eventData.aliasRefResolver == null)
                {
                    known = false;
                    return false;
                }

                var authoredForm = ResolveConditionFormOrAlias(condition.Paramone, condition, eventData);
                if (authoredForm == 0)
                    return false;
                var candidate = ResolveLiveReference(authoredForm);
                return candidate is not null && !candidate.Deleted;
            }

            // Param3 here holds the alias id. With a resolver and a non-negative id, the resolved
            // form must be live and not deleted.
            if ((ConditionRunOn)condition.Runon == ConditionRunOn.ScriptAliasAssignment)
            {
                if (eventData.aliasRefResolver != null && condition.Paramthree >= 0)
                {
                    var assignedForm = eventData.aliasRefResolver((uint)condition.Paramthree);
                    if (assignedForm == 0)
                        return false;
                    var candidate = ResolveLiveReference(assignedForm);
                    return candidate is not null && !candidate.Deleted;
                }

                if (eventData.actor?.DialogueQuest == null)
                {
                    known = false;
                    return false;
                }

                var subject = ResolveConditionSubject(condition, eventData);
                return subject is not null && !subject.Deleted;
            }

            var reference = ResolveConditionReference(condition, eventData);
            return reference is not null && !reference.Deleted;
        }

        /// <summary>
        /// Mirrors the actor-value switch in the GetValue case, but returns null instead of 0 when
        /// nothing is found, so callers can make the condition Unevaluatable.
        /// </summary>
        private static float? ActorValueNumber(Actor actor, uint actorValueForm)
        {
            if (actor == null)
                return null;
            switch (actor.GetActorValue(actorValueForm))
            {
                case FloatActorValue floatValue:
                    return floatValue.Value;
                case ShortActorValue shortValue:
                    return shortValue.Value;
                case BoolActorValue boolValue:
                    return boolValue.Value ? 1f : 0f;
                default:
                    return actor.TryGetDisplayValue(actorValueForm, out var displayedValue)
                        ? displayedValue
                        : null;
            }
        }

        /// <summary>
        /// Checks every peer's camp object, keeping only camps in the subject's location within the
        /// camp build radius on the X/Y plane. The subject's own camp returns at once. Otherwise
        /// the first other owner found in peer order is returned, or null.
        /// </summary>
        private Actor FindCampOwnerAt(Actor subject)
        {
            Actor teamMember = null;
            // A camp counts when its object lies within the camp build radius of the subject.
            var radius = world.WorkshopNetManager.CampBuildRadius;
            var position = new Vector2(subject.Position.X, subject.Position.Y);
            foreach (var peer in world.ActorManager.GetPeers())
            {
                var owner = peer?.ActiveActor;
                if (owner == null || owner.CampId == 0)
                    continue;
                var camp = world.ObjectManager?.TryGet(owner.CampId);
                if (camp == null || camp.LocationId != subject.LocationId ||
                    Vector2.Distance(new Vector2(camp.Position.X, camp.Position.Y), position) > radius)
                    continue;

                if (owner.EntityId == subject.EntityId)
                    return owner;
                teamMember ??= owner;
            }

            return teamMember;
        }

        // Direct Event Condition Subject lookup for the following conditions.
        // F76 uses the runOn part of the condition to determine which actor to check if something is the case.
        // We use the same, so that conditions on the speaker or a quest alias resolve to that actor
        // rather than to the player.
        private Actor ResolveConditionSubject(ConditionsStruct condition, StoryManagerEventData eventData)
        {
            // Target run-on uses the target, else the actor. Subject and every other run-on use
            // the event actor. ScriptAliasAssignment finds the actor filling alias Param3 in the
            // owning or dialogue quest, preferring one in the actor's location, then any, then the
            // player's own quest alias.
            switch ((ConditionRunOn)condition.Runon)
            {
                case ConditionRunOn.Target:
                    return eventData.targetActor ?? eventData.actor;
                case ConditionRunOn.ScriptAliasAssignment:
                    var activeActor = eventData.actor;
                    // The owning quest from the event has priority over the actor's dialogue
                    // quest. With neither, alias resolution is impossible and null is returned.
                    var dialogueQuestId = eventData.owningQuestFormId != 0
                        ? eventData.owningQuestFormId
                        : activeActor?.DialogueQuest?.QuestFormID ?? 0;
                    if (dialogueQuestId == 0)
                        return null;

                    if (activeActor?.DialogueQuest?.QuestFormID == dialogueQuestId &&
                        activeActor.DialogueQuest.FilledAliasId == condition.Paramthree)
                        return activeActor;

                    Actor fallback = null;
                    foreach (var other in world.ActorManager.GetActors())
                    {
                        if (other?.DialogueQuest?.QuestFormID != dialogueQuestId ||
                            other.DialogueQuest.FilledAliasId != condition.Paramthree)
                            continue;
                        // An actor in the same location as the event actor is returned at once.
                        // The first match elsewhere is kept only as a fallback.
                        if (activeActor == null || other.LocationId == activeActor.LocationId)
                            return other;
                        fallback ??= other;
                    }
                    return fallback ?? ResolvePlayerQuestAlias(
                        dialogueQuestId, condition.Paramthree, eventData);
                default:
                    return eventData.actor;
            }
        }

        /// <summary>
        /// The player is a target or actor that has a session. The player's own story-teller
        /// instance is asked for the alias's entity. If that fails, the alias counts as the player
        /// only when its authored name contains "player", ignoring case.
        /// </summary>
        private Actor ResolvePlayerQuestAlias(uint questFormId, int aliasId,
            StoryManagerEventData eventData)
        {
            var player = eventData.targetActor?.Session != null ? eventData.targetActor :
                eventData.actor?.Session != null ? eventData.actor : null;
            if (player == null || aliasId < 0)
                return null;

            // Resolve only this emitting player's own quest instance alias.
            if (world.StoryTellers != null &&
                world.StoryTellers.TryResolveQuest(questFormId, out var quest))
            {
                var instance = world.StoryTellers.Get(player.EntityId, quest);
                if (instance != null)
                {
                    // An entity id of 0 or uint.MaxValue means the alias is empty, so the lookup
                    // falls through to the authored-name rule.
                    var entityId = instance.GetAliasEntityId((uint)aliasId);
                    if (entityId == player.EntityId)
                        return player;
                    if (entityId is not 0 and not uint.MaxValue)
                    {
                        var owner = world.ActorManager.GetActor(entityId);
                        if (owner != null)
                            return owner;
                    }
                }
            }

            // Otherwise the alias counts as the player only when its authored name says so.
            var playerAlias = world.ESM?.GetRawTyped<QUST>(questFormId, "QUST")?.RefAliases?
                .FirstOrDefault(alias => (int)alias.Id == aliasId)?.Name;
            if (playerAlias == null ||
                !playerAlias.Contains("player", StringComparison.OrdinalIgnoreCase))
                return null;
            return player;
        }

        /// <summary>
        /// ActiveRef conditions take their position from an event reference chosen by Param3.
        /// Param3 values map to objectRefID1, objectRefID2 or the actor, and any other value gives
        /// no position. Other run-ons use the subject actor's position, but only for the three
        /// known run-ons.
        /// </summary>
        private Vector3? ResolveConditionPosition(ConditionsStruct condition,
            StoryManagerEventData eventData)
        {
            // Event-data conditions name in Param3 which event reference carries the position.
            if ((ConditionRunOn)condition.Runon == ConditionRunOn.ActiveRef)
            {
                var referenceId = condition.Paramthree switch
                {
                    0x3152 => eventData.objectRefID1,
                    0x3252 => eventData.objectRefID2,
                    0x3352 or 0x3452 => eventData.actor?.EntityId ?? 0u,
                    _ => 0u
                };
                return ResolveReferencePosition(referenceId);
            }

            if (!HasKnownRunOn(condition))
                return null;

            return ResolveConditionSubject(condition, eventData)?.Position;
        }

        /// <summary>
        /// Looks first for a live actor, then a world object, then a raw ESM reference record's
        /// authored position. Ids 0 and uint.MaxValue give null.
        /// </summary>
        private Vector3? ResolveReferencePosition(uint referenceId)
        {
            if (referenceId == 0 || referenceId == uint.MaxValue)
                return null;

            return world.ActorManager.GetActor(referenceId)?.Position ??
                   world.GetObject(referenceId)?.Position ??
                   (world.ESM?.GetRawForm(referenceId) as Server76.Logic.ESM.Raw.TESObjectREFR)?.Position;
        }

        /// <summary>
        /// Tried in order: the event cell's location chain, then the exterior cell at the subject's
        /// grid and its chain, then an exact encounter-cell match, then a match within tolerance,
        /// then the event cell's own grid, then the actor's current cell. Each chain walk stops
        /// after 16 hops or at a self-parent.
        /// </summary>
        private bool IsEventCellInLocation(
            StoryManagerEventData eventData,
            ConditionsStruct condition,
            uint locationFormId,
            int cellTolerance)
        {
            var location = world.DataService.Get<LCTN>(locationFormId);
            if (location == null)
                return false;

            var cell = eventData.locationId != 0 && eventData.locationId != uint.MaxValue
                ? world.DataService.Get<CELL>(eventData.locationId)
                : null;
            var subjectLocation = cell?.Location ?? 0u;
            for (var depth = 0; subjectLocation != 0 && depth < 16; depth++)
            {
                if (subjectLocation == locationFormId)
                    return true;

                var parent = world.DataService.Get<LCTN>(subjectLocation)?.Parentlocation ?? 0u;
                if (parent == subjectLocation)
                    break;

                subjectLocation = parent;
            }

            CellGrid? subjectGrid = null;
            if (ResolveConditionPosition(condition, eventData) is { } subjectPosition)
                subjectGrid = CellSpaceHelper.ToCell(subjectPosition);

            if (subjectGrid.HasValue)
            {
                var exteriorLocation = world.ESM?.GetExteriorCellAtGrid(
                        subjectGrid.Value.X, subjectGrid.Value.Y)?.Location ?? 0u;
                for (var depth = 0; exteriorLocation != 0 && depth < 16; depth++)
                {
                    if (exteriorLocation == locationFormId)
                        return true;

                    var parent = world.DataService.Get<LCTN>(exteriorLocation)?.Parentlocation ?? 0u;
                    if (parent == exteriorLocation)
                        break;

                    exteriorLocation = parent;
                }
            }

            if (subjectGrid.HasValue && location.Locationcellencountercell.Any(entry =>
                    entry.Gridx == subjectGrid.Value.X &&
                    entry.Gridy == subjectGrid.Value.Y))
                return true;

            // The tolerance uses the larger of the X and Y grid gaps. With tolerance 1 and subject
            // cell (10,-3), entry (11,-2) gives max(1,1)=1 and passes, while entry (12,-3) gives 2
            // and fails.
            if (subjectGrid.HasValue && cellTolerance > 0 &&
                location.Locationcellencountercell.Any(entry =>
                    Math.Max(Math.Abs(entry.Gridx - subjectGrid.Value.X),
                             Math.Abs(entry.Gridy - subjectGrid.Value.Y)) <= cellTolerance))
                return true;

            if (cell?.HasCellData == true &&
                location.Locationcellencountercell.Any(entry =>
                    entry.Gridx == cell.CellX && entry.Gridy == cell.CellY))
                return true;

            return eventData.actor != null && location.Locationcellencountercell.Any(entry =>
                entry.Gridx == eventData.actor.CurrentCell.X &&
                entry.Gridy == eventData.actor.CurrentCell.Y);
        }

        // Shared by every float conversion in the condition evaluator: floats and booleans map
        // directly; everything else converts through the invariant culture.
        private static float ToFloat(object value) => value switch
        {
            null => 0f,
            float f => f,
            bool b => b ? 1f : 0f,
            _ => Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Returns 0 for form 0 or a form with no GLOB record. Otherwise the form is mapped to its
        /// global index and the live value is read.
        /// </summary>
        private float CurrentGlobalValue(uint globalForm)
        {
            if (globalForm == 0 || world.DataService.Get<GLOB>(globalForm) == null)
                return 0f;
            
            var globalIndex = (Globals)world.DataService.GetGLOBIndex(globalForm);
            var globalValue = world.GlobalValues.GetValue(globalIndex);

            return globalValue;
        }

        /// <summary>
        /// Without flag 0x04 the literal comparison value is returned. With it, the global form
        /// comes from Comparisonglobal, else TypeValue, else the raw bits of Comparisonvalue. A
        /// form with no GLOB record falls back to the literal value.
        /// </summary>
        private float EvalConditionComparisonValue(ConditionsStruct condition)
        {
            var comparisonValue = condition.Comparisonvalue;
            if ((condition.Type & 0x04) == 0x04)
            {
                var globalForm = condition.Comparisonglobal != 0
                    ? condition.Comparisonglobal
                    : condition.TypeValue != 0
                        ? condition.TypeValue
                        : BitConverter.ToUInt32(BitConverter.GetBytes(
                            condition.Comparisonvalue), 0);
                var liveGlobal = world.DataService.Get<GLOB>(globalForm);
                if (liveGlobal is null)
                    return comparisonValue;
                var comparisonGlobal = world.GlobalValues.GetValue(
                    (Globals)world.DataService.GetGLOBIndex(globalForm));
                return comparisonGlobal == liveGlobal.Fltv ? liveGlobal.Fltv : comparisonGlobal;
            }

            return comparisonValue;
        }

        /// <summary>
        /// Both sides are turned into floats. The masked Type picks the operator. Any exception is
        /// logged, leaving the result failed and not indeterminate.
        /// </summary>
        public EvalTypeObject TypeEvaluator(object value1, object value2, ConditionType conditionType, string sentFrom)
        {
            var result = new EvalTypeObject();
            try
            {
                // The OR flag 0x01 is recorded on the result first. The mask 228 (0xE4) then keeps
                // the operator bits 0xE0 and the flag bit 0x04, and clears 0x01, 0x02, 0x08 and
                // 0x10. The alias flag therefore never changes which case is taken. A remaining
                // combination with no case below is logged and fails.
                if (((int)conditionType & 1) != 0)
                    result.evalType = TypeReturned.OR;
                conditionType &= (ConditionType)228;
                // ToFloat converts unsigned ids by value, so 812u becomes 812f. A string that
                // cannot be parsed throws here and is caught below.
                var leftHand = ToFloat(value1);
                var rightHand = ToFloat(value2);

                switch (conditionType)
                {
                    case ConditionType.NotEqualTo:
                        if (leftHand != rightHand)
                            result.passed = true;
                        break;
                    case ConditionType.EqualTo:
                        if (leftHand == rightHand)
                            result.passed = true;
                        break;
                    case ConditionType.OREqualTo:
                        if (leftHand == rightHand)
                            result.passed = true;
                        result.evalType = TypeReturned.OR;
                        break;
                    case ConditionType.GreaterThan:
                        if (leftHand > rightHand)
                            result.passed = true;
                        break;
                    case ConditionType.GreaterThanOrEqualTo:
                    case ConditionType.GreaterThanOrEqualToZeroFour:
                        if (leftHand >= rightHand)
                            result.passed = true;
                        break;
                    case ConditionType.ORGreaterThanOrEqualTo:
                        if (leftHand >= rightHand)
                            result.passed = true;
                        result.evalType = TypeReturned.OR;
                        break;
                    case ConditionType.LessThan:
                    case ConditionType.LessThanZeroFour:
                        if (leftHand < rightHand)
                            result.passed = true;
                        break;
                    case ConditionType.ORLessThan:
                        if (leftHand < rightHand)
                            result.passed = true;
                        result.evalType = TypeReturned.OR;
                        break;
                    case ConditionType.LessThanOrEqualTo:
                    case ConditionType.LessThanOrEqualToZeroFour:
                        if (leftHand <= rightHand)
                            result.passed = true;
                        break;
                    case ConditionType.ORLessThanOrEqualTo:
                        if (leftHand <= rightHand)
                            result.passed = true;
                        result.evalType = TypeReturned.OR;
                        break;
                    default:
                        Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Evaluating Eval type {0} not yet supported.",
                            conditionType);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.ERROR, "STORYMANAGER - Exception from {0} - {1}", sentFrom, ex.ToString());
            }

            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Evaluating value from {0} - Passed check: {1}", sentFrom, result.passed);

            return result;
        }


        // Called by the SMBN/SMQN branch evaluation path.
        // Starts a player-bound quest immediately if the QUST conditions say so.
        public bool StartQuestPlayer(uint questID, AccountSession session, StoryManagerEventData eventData)
        {
            // In Babylon Mode, any quest not on the Babylon quest list is skipped regardless of what started it.
            if (world.WorldType == WorldTypes.Babylon)
            {
                // In Babylon mode a quest must be in this form list. If the list record itself is
                // missing, no filtering is done.
                var babylonList = world.DataService.Get<FLST>(0x0052CF1F);
                if (babylonList != null && !babylonList.Formids.Contains(questID))
                {
                    Logging.Write(LogLevel.STORYMANAGER,
                        "STORYMANAGER - Server is in Babylon Mode - {0} quest is not permitted.", questID.ToString("X"));
                    return false;
                }
            }

            var retVal = false;
            // An unknown quest form returns false without logging.
            var getQuestRecord = world.DataService.Get<QUST>(questID);

            if (getQuestRecord != null)
            {
                // A quest class attribute may widen GetInCurrentLocation matching by this many
                // grid cells for the quest's own start conditions.
                var locationTolerance = QuestNodeOverlayFor(questID)?.LocationCellTolerance ?? 0;
                if (CheckConditions(getQuestRecord.Conditions, eventData,
                        locationCellTolerance: locationTolerance))
                {
                    retVal = true;

                    // Editor ids can begin with a digit where the C# class names carry a leading underscore.
                    var questClassName = getQuestRecord.EditorId;
                    // An editor id whose first character is neither a letter nor '_' gets one '_'
                    // in front, so "1Quest" is looked up as "_1Quest". An id already starting with
                    // '_' is left as is.
                    if (!string.IsNullOrEmpty(questClassName) &&
                        !char.IsLetter(questClassName[0]) && questClassName[0] != '_')
                        questClassName = "_" + questClassName;

                    // Player quest classes are checked first. A name found there never reaches the
                    // event-quest branches below.
                    var typeClass = world.QuestManager.questClasses
                        .Where(c => c.Name == questClassName).FirstOrDefault();
                    var eventQuestTypeClass = world.QuestManager.eventQuestClasses
                        .Where(c => c.Name == questClassName).FirstOrDefault();

                    if (typeClass != null)
                    {
                        Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Starting player quest {0}.",
                            getQuestRecord.EditorId);

                        var questType = TypeHelpers.GetInstance<QuestBase>(typeClass);

                        if (questType != null)
                        {
                            // The instance id is placed on eventData before Init, so Init can read
                            // it.
                            eventData.QuestInstanceId = world.QuestManager.GetQuestInstanceId();
                            questType.Init(eventData);

                            //Player will likely have a few different instances of the quest they have accepted, this lets us identify those separately.
                            var questIndex = world.DataService.GetQUSTIndex(questID);
                            questType.QuestIndex = (Quests)questIndex;

                            // With no session the quest is initialised, but nobody joins it.
                            // StoryTellerQuestBase subclasses join directly, without
                            // CreateInstanceAndStoreQuest.
                            if (session != null)
                            {
                                if (questType is StoryTellerQuestBase)
                                    questType.ActorJoinQuest(session);
                                else
                                {
                                    world.QuestManager.CreateInstanceAndStoreQuest(session, questType,
                                        eventData.QuestInstanceId);
                                    questType.ActorJoinQuest(session);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Public event quests with a class are shared: start or join the single running instance.
                        if (eventQuestTypeClass != null &&
                            getQuestRecord.General?.QuestType == Server76.Logic.ESM.Signatures.QuestType.PublicEvents)
                        {
                            var gameQuestWithIndex = (Quests)world.DataService.GetQUSTIndex(questID);
                            retVal = world.QuestManager.ActiveEventQuests.ContainsKey(gameQuestWithIndex) ||
                                     StartGlobalEventQuest(questID, eventData);

                            if (retVal && session != null &&
                                world.QuestManager.ActiveEventQuests.TryGetValue(gameQuestWithIndex, out var getEQT))
                                JoinPlayer(getEQT, gameQuestWithIndex, session);

                            return retVal;
                        }

                        // Any other event quest with a class that is already running is joined
                        // instead of started again, and this counts as success.
                        if (eventQuestTypeClass != null &&
                            world.QuestManager.ActiveEventQuests.TryGetValue(
                                (Quests)world.DataService.GetQUSTIndex(questID), out var existingEventQuestT))
                        {
                            JoinPlayer(existingEventQuestT, (Quests)world.DataService.GetQUSTIndex(questID), session);
                            return true;
                        }

                        // This path builds a new event quest for the caller only. It is stored
                        // against the session and not added to ActiveEventQuests, so a later call
                        // does not find it in the check above.
                        if (eventQuestTypeClass != null)
                        {
                            var getEQT = TypeHelpers.GetInstance<EventQuestBase>(eventQuestTypeClass);

                            getEQT.instanceid = world.QuestManager.GetQuestInstanceId();

                            if (eventData != null && eventData.objectRefID1 != 0 &&
                                eventData.objectRefID1 != uint.MaxValue)
                                getEQT.TriggerRefId = eventData.objectRefID1;

                            getEQT.Init();

                            getEQT.questFormID = questID;
                            var index = world.DataService.GetQUSTIndex(questID);
                            getEQT.questIndex = (Quests)index;

                            if (session != null)
                            {
                                world.QuestManager.CreateInstanceAndStoreEventQuest(session, getEQT);

                                getEQT.ActorJoinQuest(session);
                            }

                            // The cast of -0x01800000 to uint gives 0xFE800000, so pool id 5
                            // yields TesQuest id 0xFE800005.
                            var getNextQuestId = -0x01800000;
                            var uniqueQuestId = world.PoolService.GetFreeID(PoolTypes.QUEST);
                            var combinedQuest =
                                new TesQuest((uint)getNextQuestId + uniqueQuestId, questID, uniqueQuestId, session);

                            quests.Add(combinedQuest);
                        }
                        else
                        {
                            // Public and shareable events without a class start dynamically.
                            var newSharedEvent =
                                getQuestRecord.General?.QuestType is Server76.Logic.ESM.Signatures.QuestType.PublicEvents
                                    or Server76.Logic.ESM.Signatures.QuestType.ShareableEvent;

                            // A public or shareable event without any class is started globally as
                            // a dynamic event. A session with an active actor then joins it.
                            if (newSharedEvent)
                            {
                                Logging.Write(LogLevel.STORYMANAGER,
                                    "STORYMANAGER - No player quest class for shared event {0}; starting dynamically through StoryTeller.",
                                    getQuestRecord.EditorId);
                                retVal = StartGlobalEventQuest(questID, eventData);
                                if (retVal && session?.ActiveActor != null &&
                                    world.QuestManager.ActiveEventQuests.TryGetValue(
                                        (Quests)world.DataService.GetQUSTIndex(questID), out var shared))
                                    JoinPlayer(shared, (Quests)world.DataService.GetQUSTIndex(questID), session);
                                return retVal;
                            }

                            // Other quests without a class start through the story teller at a
                            // chosen stage: the StartupOnly stage when present, else the lowest
                            // stage, else 10. Stages 10 and 20 with 20 marked StartupOnly start at
                            // 20.
                            if (session?.ActiveActor != null &&
                                world.StoryTellers.TryResolveQuest(questID, out var oq))
                            {
                                ushort offset = 10;
                                var startupStage = getQuestRecord.Stages?
                                    .FirstOrDefault(s => s.Flags.HasFlag(StageIndexFlags.StartupOnly));

                                if (startupStage != null)
                                    offset = startupStage.StageIndex;
                                else if (getQuestRecord.Stages != null && getQuestRecord.Stages.Count > 0)
                                    offset = getQuestRecord.Stages.Min(s => s.StageIndex);

                                Logging.Write(LogLevel.STORYMANAGER,
                                    "STORYMANAGER - No class for {0}; starting generically via StoryTeller at stage {1}.",
                                    getQuestRecord.EditorId, offset);

                                retVal = world.StoryTellers.StartQuest(session, oq, offset, eventData, null) != null;
                                if (retVal)
                                {
                                    var uniqueId = world.PoolService.GetFreeID(PoolTypes.QUEST);
                                    // Unlike the event path above, these ids are based at
                                    // 0xFE000000, so pool id 5 gives 0xFE000005.
                                    quests.Add(new TesQuest(0xFE000000u + uniqueId, questID, uniqueId, session));
                                }
                            }
                            else
                            {
                                Logging.Write(LogLevel.STORYMANAGER,
                                    "STORYMANAGER - No class and could not resolve quest enum for player quest {0}; not started.",
                                    getQuestRecord.EditorId);
                                retVal = false;
                            }
                        }
                    }
                }
                else
                    retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Hours become milliseconds, 2 hours giving 7,200,000, and world.Timestamp minus
        /// timeStarted is compared with that. Any TesQuest of the quest inside the window blocks
        /// it. A cooldown of zero or less never blocks.
        /// </summary>
        private bool IsOnNodeCooldown(SMQN node, uint quest)
        {
            if (node.Hoursuntilrest <= 0f)
                return false;

            var cooldownMs = node.Hoursuntilrest * 60f * 60f * 1000f;
            return quests.Any(item => item.QuestID == quest &&
                                      (world.Timestamp - item.timeStarted) < cooldownMs);
        }

        // Seasonal events start only in the top-of-hour slot, while their season global is on.
        public string StartTopOfHourEvents()
        {
            // For each table entry whose season global is at least 1, raises one LCP global-value
            // event with the slot flag open, then reports whether the quest became active. Returns
            // the joined status texts, or null.
            var started = new List<string>();
            foreach (var (questForm, globalForm, slotGlobalForm) in TopOfHourEvents)
            {
                var questRecord = world.DataService.Get<QUST>(questForm);
                if (questRecord == null || CurrentGlobalValue(globalForm) < 1f)
                    continue;

                var questIndex = (Quests)world.DataService.GetQUSTIndex(questForm);
                // A quest that is still running is reported and not started again.
                if (world.QuestManager.ActiveEventQuests.ContainsKey(questIndex))
                {
                    started.Add(questRecord.EditorId + " still running");
                    continue;
                }

                // When the slot global differs from the season global, it is set to 1 for the
                // dispatch and restored to its previous value afterwards.
                var separateSlot = slotGlobalForm != globalForm;
                var slotIndex = (Globals)world.DataService.GetGLOBIndex(slotGlobalForm);
                var previousSlotValue = world.GlobalValues.GetValue(slotIndex);
                // Opening the flag lets StartGlobalEventQuest accept top-of-hour quests during the
                // synchronous dispatch below. The finally block closes it even if a handler
                // throws.
                topOfHourSlotOpen = true;
                try
                {
                    if (separateSlot)
                        world.GlobalValues.SetValue(slotIndex, 1f);
                    // No actor, so every quest started from the LCP tree starts globally.
                    // objectRefID2 carries the slot global for GetEventData matching.
                    InvokeLCPGlobalValueEvent(true, new StoryManagerEventData
                    {
                        actor = null,
                        objectRefID2 = slotGlobalForm
                    });
                }
                finally
                {
                    topOfHourSlotOpen = false;
                    if (separateSlot)
                        world.GlobalValues.SetValue(slotIndex, previousSlotValue);
                }

                // Success is judged only by the quest being in ActiveEventQuests after the
                // dispatch, not by any return value.
                if (world.QuestManager.ActiveEventQuests.ContainsKey(questIndex))
                    started.Add("started " + questRecord.EditorId);
                else
                    Logging.Write(LogLevel.WARNING,
                        "STORYMANAGER - {0}'s season is on but it did not start at the top of the hour.",
                        questRecord.EditorId);
            }

            return started.Count != 0 ? string.Join(", ", started) : null;
        }

        // The public-event scheduler pulse: the region manager branch must pass, then one
        // not-yet-running, not-on-cooldown quest of a passing node is picked at random.
        public string StartScheduledPublicEvent()
        {
            var context = new StoryManagerEventData
            {
                actor = null,
                keywordID = PublicEventRegionManagerKeyword
            };
            // Every branch from the region manager branch up to its root must pass before any
            // quest node is looked at.
            if (!BranchChainPasses(RegionManagerPublicEventsBranch, context))
            {
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - RegionManagerPublicEventsBranch did not pass for the public-event pulse.");
                return null;
            }

            // Only quest nodes directly under the branch are used. Child branches are not walked
            // here.
            var getNodes = QuestNodesFor(RegionManagerPublicEventsBranch);
            foreach (var storyManagerQuestNode in getNodes)
            {
                if (!CheckSMQNConditions(storyManagerQuestNode, context, PublicEventRegionManagerKeyword))
                {
                    Logging.Write(LogLevel.STORYMANAGER,
                        "STORYMANAGER - {0} is gated off (PublicEventsOnCD).",
                        storyManagerQuestNode.EditorId);
                    continue;
                }

                // Candidates that are already running, or that are on the node's cooldown, are
                // dropped before the random draw.
                var remaining = QuestCandidatesFor(storyManagerQuestNode).Select(questItem => questItem.Quest)
                    .Where(quest => !world.QuestManager.ActiveEventQuests.ContainsKey(
                        (Quests)world.DataService.GetQUSTIndex(quest)) &&
                        !IsOnNodeCooldown(storyManagerQuestNode, quest)).ToList();
                while (remaining.Count > 0)
                {
                    // Quests are drawn at random without replacement. The first quest that
                    // StartGlobalEventQuest accepts ends the whole pulse, across every node.
                    var quest = remaining[MersenneRandom.Random(0, remaining.Count)];
                    remaining.Remove(quest);
                    if (StartGlobalEventQuest(quest, context))
                    {
                        var name = world.DataService.Get<QUST>(quest)?.EditorId ?? quest.ToString("X8");
                        return $"started {name} (0x{quest:X8})";
                    }
                    Logging.Write(LogLevel.STORYMANAGER,
                        "STORYMANAGER - Scheduled public event 0x{0:X8} did not pass its start conditions.",
                        quest);
                }
            }
            return null;
        }

        /// <summary>
        /// Walks upward through Parent at most 16 times. A missing record ends the walk: it is true
        /// when at least one branch has passed, and false when the starting form itself is missing.
        /// Branch B with parent A, whose parent is 0, passes when both B and A pass.
        /// </summary>
        private bool BranchChainPasses(uint branchForm, StoryManagerEventData eventData)
        {
            uint current = branchForm;
            for (var depth = 0; depth < 16; depth++)
            {
                var branch = world.DataService.Get<SMBN>(current);
                if (branch == null)
                    return depth > 0;
                if (!CheckSMBNConditions(branch, eventData, eventData.keywordID))
                    return false;
                current = branch.Parent;
            }
            return true;
        }
        // Start a global Quest server-side.
        public bool StartGlobalEventQuest(uint questID, StoryManagerEventData eventData)
        {
            // Same Babylon list gate as StartQuestPlayer, applied before anything else.
            if (world.WorldType == WorldTypes.Babylon)
            {
                var babylonList = world.DataService.Get<FLST>(0x0052CF1F);
                if (babylonList != null && !babylonList.Formids.Contains(questID))
                {
                    Logging.Write(LogLevel.STORYMANAGER,
                        "STORYMANAGER - Server is in Babylon Mode - {0} quest is not permitted.", questID.ToString("X"));
                    return false;
                }
            }

            var getQuestRecord = world.DataService.Get<QUST>(questID);

            if (getQuestRecord == null)
                return false;

            // Event quest classes are named after the editor id, with a leading "_" where the id starts with a digit.
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Attempting to find class for global quest {0}.",
                getQuestRecord.EditorId);
            // Checked without location tolerance or passUnsupported, so unsupported conditions
            // block the start.
            if (!CheckConditions(getQuestRecord.Conditions, eventData))
                return false;
            var questIndex = (Quests)world.DataService.GetQUSTIndex(questID);
            // A running quest counts as success, so callers see true for a duplicate trigger.
            if (world.QuestManager.ActiveEventQuests.ContainsKey(questIndex))
            {
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - Global event quest {0} is already active; suppressing duplicate trigger.",
                    getQuestRecord.EditorId);
                return true;
            }
            // Top-of-hour quests are refused unless StartTopOfHourEvents has the slot open. This
            // runs after the duplicate check, so a running one still reports true.
            if (!topOfHourSlotOpen && IsTopOfHourEvent(questID))
            {
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - {0} is a seasonal event; it starts at the top of the hour.",
                    getQuestRecord.EditorId);
                return false;
            }

            var editorId = getQuestRecord.EditorId;
            // Any first character other than a letter gets a '_' in front, including '_' itself,
            // so "_Q" is looked up as "__Q".
            if (!string.IsNullOrEmpty(editorId) && !char.IsLetter(editorId[0]))
                editorId = "_" + editorId;

            // Only event-quest classes are searched. Player quest classes are ignored here.
            var getType = world.QuestManager.eventQuestClasses.FirstOrDefault(t => t.Name == editorId);

            EventQuestBase eventQuest = null;
            if (getType != null)
            {
                Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Starting global quest {0}.", editorId);
                eventQuest = TypeHelpers.GetInstance<EventQuestBase>(getType);
            }
            else if (getQuestRecord.General?.QuestType ==
                     Server76.Logic.ESM.Signatures.QuestType.PublicEvents)
            {
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - No class exists for public event {0}; starting generic StoryTeller public event.",
                    editorId);
                eventQuest = new Server76.Logic.EventQuestsContainer.DynamicPublicEventQuest(questIndex, questID);
            }
            else if (getQuestRecord.General?.QuestType ==
                     Server76.Logic.ESM.Signatures.QuestType.ShareableEvent)
            {
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - No class exists for event {0}; starting generic shared StoryTeller event.",
                    editorId);
                eventQuest = new Server76.Logic.EventQuestsContainer.DynamicSharedEventQuest(questIndex, questID);
            }
            else
            {
                Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - No class exists for global quest {0}; not starting.",
                    editorId);
                return false;
            }

            // The index, form, instance id and trigger ref are all set before Init, which may read
            // them.
            eventQuest.questIndex = questIndex;
            eventQuest.questFormID = questID;
            eventQuest.instanceid = world.QuestManager.GetQuestInstanceId();

            if (eventData != null && eventData.objectRefID1 != 0 && eventData.objectRefID1 != uint.MaxValue)
                eventQuest.TriggerRefId = eventData.objectRefID1;

            eventQuest.Init();
            // A GenericPublicEventQuest must have created its network event root during Init.
            // Without it the start fails, and nothing is registered or added to quests.
            if (eventQuest is Server76.Logic.EventQuestsContainer.GenericPublicEventQuest &&
                world.EventQuestManager[questIndex] == null)
            {
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - Shared event {0} did not create a network event root; start failed.", editorId);
                return false;
            }
            // TryAdd keeps any instance another thread registered first; the instance built here
            // is then still added to quests.
            world.QuestManager.ActiveEventQuests.TryAdd(questIndex, eventQuest);
            var getNextQuestId = -0x01800000;
            var uniqueQuestId = world.PoolService.GetFreeID(PoolTypes.QUEST);
            var combinedQuest = new TesQuest((uint)getNextQuestId + uniqueQuestId, questID, uniqueQuestId, null);
            quests.Add(combinedQuest);
            return true;
        }

        // Collects the globals (and their minimum values) that gate a quest: every GetGlobalValue
        // condition on the SM nodes holding the quest and on their parent chain, plus the globals
        // that keep its StoryTeller graph enabled.
        public IReadOnlyDictionary<uint, float> GlobalsRequiredFor(uint questForm)
        {
            // Walks every quest node that lists the quest, plus its ancestor chain, collecting
            // GetGlobalValue gates. Globals that the quest's story-teller graph needs enabled are
            // then raised to at least 1. Each global keeps the highest minimum found.
            var required = new Dictionary<uint, float>();
            foreach (var node in world.DataService.GetAll<SMQN>() ?? Enumerable.Empty<SMQN>())
            {
                if (node == null || node.Quests?.Any(q => q.Quest == questForm) != true)
                    continue;
                ReadGateConditions(node.Conditions, required);
                var parent = node.Parent;
                // A parent may be a branch, another quest node or an encounter node. An encounter
                // node ends the walk, as does a missing form, form 0 or 16 hops.
                for (var depth = 0; parent != 0 && depth < 16; depth++)
                {
                    var branch = world.DataService.Get<SMBN>(parent);
                    if (branch != null)
                    {
                        ReadGateConditions(branch.Conditions, required);
                        parent = branch.Parent;
                        continue;
                    }
                    var sibling = world.DataService.Get<SMQN>(parent);
                    if (sibling != null)
                    {
                        ReadGateConditions(sibling.Conditions, required);
                        parent = sibling.Parent;
                        continue;
                    }
                    var encounter = world.DataService.Get<SMEN>(parent);
                    if (encounter != null)
                        ReadGateConditions(encounter.Conditions, required);
                    break;
                }
            }

            // Globals that keep the quest's StoryTeller graph enabled.
            foreach (var enabled in StoryTellerLinkGraph.Load(questForm, null).Links)
            {
                // Only EnabledWhile links coming from a Global are used. The global's id is parsed
                // as hex, and an id that fails to parse is skipped.
                if (!string.Equals(enabled?.Relation, "EnabledWhile",
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(enabled.From?.Type, "Global",
                        StringComparison.OrdinalIgnoreCase) ||
                    !uint.TryParse(enabled.From.Id, System.Globalization.NumberStyles.HexNumber,
                        null, out var globalForm))
                    continue;
                required[globalForm] = System.Math.Max(
                    1f, required.GetValueOrDefault(globalForm));
            }
            return required;
        }

        // GetGlobalValue conditions compared against a literal value: record the lowest
        // value of the global that lets the condition pass.
        private void ReadGateConditions(IEnumerable<ConditionsStruct> conditions, Dictionary<uint, float> required)
        {
            // Conditions that compare against another global (flag 0x04) are skipped, as are
            // conditions with no global. EqualTo and GreaterThanOrEqualTo require the value
            // itself, GreaterThan requires value + 1 ("> 2" requires 3), and other operators add
            // nothing.
            foreach (var condition in conditions ?? Enumerable.Empty<ConditionsStruct>())
            {
                if (condition.Function != GetGlobalValueFunction ||
                    condition.Paramone == 0 ||
                    (condition.Type & 0x04) != 0)
                    continue;

                float? threshold = (ConditionType)(condition.Type & 0xE0) switch
                {
                    ConditionType.EqualTo => condition.Comparisonvalue,
                    ConditionType.GreaterThanOrEqualTo => condition.Comparisonvalue,
                    ConditionType.GreaterThan => condition.Comparisonvalue + 1f,
                    _ => null
                };
                if (threshold is { } gate)
                    required[condition.Paramone] = Math.Max(gate, required.GetValueOrDefault(condition.Paramone));
            }
        }

        // Starts an event quest without evaluating its start conditions, and joins the player to it.
        public EventQuestBase StartEventQuestForced(uint questID, AccountSession session = null)
        {
            // Skips start conditions, the Babylon list and the top-of-hour gate. An already
            // running quest is joined and returned instead of started again.
            var getQuestRecord = world.DataService.Get<QUST>(questID);
            if (getQuestRecord == null)
                return null;
            var index = (Quests)world.DataService.GetQUSTIndex(questID);
            if (world.QuestManager.ActiveEventQuests.TryGetValue(index, out var existing))
            {
                JoinPlayer(existing, index, session);
                return existing;
            }
            var editorId = getQuestRecord.EditorId;
            // Same class-name rule as StartGlobalEventQuest: any non-letter first character gets a
            // '_' prefix.
            if (!string.IsNullOrEmpty(editorId) && !char.IsLetter(editorId[0]))
                editorId = "_" + editorId;
            var getType = world.QuestManager.eventQuestClasses.FirstOrDefault(item => item.Name == editorId);
            EventQuestBase eventQuest;
            if (getType != null)
                eventQuest = TypeHelpers.GetInstance<EventQuestBase>(getType);
            else if (getQuestRecord.General?.QuestType ==
                     Server76.Logic.ESM.Signatures.QuestType.PublicEvents)
                eventQuest = new Server76.Logic.EventQuestsContainer.DynamicPublicEventQuest(index, questID);
            else if (getQuestRecord.General?.QuestType ==
                     Server76.Logic.ESM.Signatures.QuestType.ShareableEvent)
                eventQuest = new Server76.Logic.EventQuestsContainer.DynamicSharedEventQuest(index, questID);
            else
            {
                Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - No event class for {0}.", editorId);
                return null;
            }
            // Unlike StartGlobalEventQuest, no TriggerRefId is set and the network root is not
            // checked after Init.
            eventQuest.instanceid = world.QuestManager.GetQuestInstanceId();
            eventQuest.questFormID = questID;
            eventQuest.questIndex = index;
            eventQuest.Init();
            world.QuestManager.ActiveEventQuests.TryAdd(index, eventQuest);
            // Join happens after registration. A null session or one without an active actor is
            // ignored by JoinPlayer.
            JoinPlayer(eventQuest, index, session);
            var uniqueQuestId = world.PoolService.GetFreeID(PoolTypes.QUEST);
            quests.Add(new TesQuest(0xFE000000 + uniqueQuestId, questID, uniqueQuestId, session));
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - Force-started event {0} for {1}.",
                editorId, session?.AccountInfo?.Username ?? "no player");
            return eventQuest;
        }

        /// <summary>
        /// Does nothing when the session has no active actor or the actor already has an instance
        /// of this quest, so repeated joins do not add a second instance.
        /// </summary>
        private void JoinPlayer(EventQuestBase eventQuest, Quests questIndex, AccountSession session)
        {
            if (session?.ActiveActor == null ||
                session.ActiveActor.GetQuestInstance(questIndex) != null)
                return;
            world.QuestManager.CreateInstanceAndStoreEventQuest(session, eventQuest);
            eventQuest.ActorJoinQuest(session);
        }

        //Handle Story Manager Events like ScriptEvent (all quest stages and objectives thrown from packet 1A).
        private void HandleScriptEvent(StoryManagerEventData eventData, uint keyword = 0)
        {
            // The event tree under root 0x00029152 is walked with the keyword, and then quests
            // whose start keyword equals it are started.
            Logging.Write(LogLevel.STORYMANAGER, "STORYMANAGER - ScriptEvent triggered.");
            var getStoryManagerQuestNodes = QuestNodesFor(0x00029152);
            ProcessSMQN(getStoryManagerQuestNodes, "ScriptEvent", eventData, keyword);

            var smbnNodes = BranchNodesFor(0x00029152);
            ProcessSMBN(smbnNodes, "ScriptEvent", eventData, keyword);
            // Runs after both tree walks, so quests started by the tree come first.
            StartQuestsByStartKeyword(eventData, keyword);
        }

        private void StartQuestsByStartKeyword(StoryManagerEventData eventData, uint keyword)
        {
            // 0 and uint.MaxValue mean no keyword, and no quest is started for them.
            if (keyword == 0 || keyword == uint.MaxValue) return;
            if (_qustsByStartKeyword == null)
            {
                lock (_smNodeIndexLock)
                {
                    if (_qustsByStartKeyword == null)
                    {
                        // A QSSK quest that is also an SM-tree member is started by its tree;
                        // exclude tree members so it is not started twice.
                        var treeMembers = new HashSet<uint>();
                        // Quests listed by any quest node are left out of the index, so they are
                        // started only by their tree.
                        foreach (var smqn in world.DataService.GetAll<SMQN>())
                            foreach (var q in smqn.Quests)
                                treeMembers.Add(q.Quest);
                        var next = new Dictionary<uint, List<uint>>();
                        foreach (var quest in world.DataService.GetAll<QUST>())
                        {
                            var startKeyword = quest?.QSSK_StartKeyword;
                            if (startKeyword is { } startKeywordValue && startKeywordValue != 0 &&
                                !treeMembers.Contains(quest.FormID))
                            {
                                if (!next.TryGetValue(startKeywordValue, out var bucket))
                                    next[startKeywordValue] = bucket = new List<uint>();
                                bucket.Add(quest.FormID);
                            }
                        }
                        _qustsByStartKeyword = next;
                    }
                }
            }
            // A keyword with no indexed quests ends here. Otherwise every listed quest is tried,
            // in data order.
            if (!_qustsByStartKeyword.TryGetValue(keyword, out var questsForKeyword)) return;
            foreach (var questForm in questsForKeyword)
            {
                Logging.Write(LogLevel.STORYMANAGER,
                    "STORYMANAGER - Event keyword 0x{0:X8} matches QSSK of quest 0x{1:X8}; starting.",
                    keyword, questForm);
                // With an actor, the quest is started for the actor's session. Without one it is
                // started globally, the same choice ProcessSMQN makes.
                if (eventData.actor != null)
                    StartQuestPlayer(questForm, eventData.actor.Session, eventData);
                else
                    StartGlobalEventQuest(questForm, eventData);
            }
        }

        /// <summary>
        /// An explicit keyword other than 0 or uint.MaxValue has priority. Otherwise the event's
        /// keywordID is used, or 0 when eventData is null. Example: a keyword argument of 0 with
        /// keywordID 0x1234 passes 0x1234 to the handler.
        /// </summary>
        public void InvokeScriptEvent(StoryManagerEventData eventData, uint keyword = 0)
        {
            ScriptEvent?.Invoke(eventData, keyword != 0 && keyword != uint.MaxValue ? keyword : eventData?.keywordID ?? 0);
        }
    }
}
