/*
 * Routes world events such as activations, pickups, terminal selections, hits, deaths and dialogue
 * to StoryTeller instances kept in three registries: per-(player, quest) storytellers, one shared
 * public event per quest, and server-owned storytellers keyed by quest alone. Player storytellers
 * come from StartQuest, ResumeQuest, or EnsurePlayerStoryTellers, which wraps quest instances an
 * actor already holds and which most player-facing notifications call before they dispatch. Static
 * caches map quest form ids to Quests values and to QuestPlan objects, so every manager instance
 * shares them. Terminal start and dispense rules are read lazily from link-graph JSON files under
 * one lock, and debug helpers build snapshots and edit link graphs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Timers;
using Server76.Common;
using Server76.Common.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using QuestType = Server76.Logic.ESM.Signatures.QuestType;

namespace Server76.Logic.StoryTeller
{
    /// <summary>
    /// Keeps a storyteller per player, and routes story-relevant world events to it. One
    /// storyteller per (player, quest), so two players run independent instances.
    /// </summary>
    public sealed class StoryTellerManager
    {
        /// <summary>
        /// World state supplying the actor manager, data and ESM services, quest manager,
        /// inventories and cell manager that every method here reads from.
        /// </summary>
        private readonly WorldStateService world;

        // Location reference type of a map marker in LCTN static reference rows.
        private const uint MapMarkerRefType = 141087u;

        /// <summary>
        /// Entries are added by InitializePlayerStory (before startup runs) and by
        /// EnsurePlayerStoryTellers (after a successful start), and removed by Remove or by a
        /// failed initialization. Values can be inactive storytellers, which is why most lookups
        /// also check Active.
        /// </summary>
        private readonly ConcurrentDictionary<(uint Player, Quests Quest), StoryTeller> active = new();
        // Public event instances: one shared event per quest, joined by participants.
        private readonly ConcurrentDictionary<Quests, StoryTellerPublicEvent> publicEvents = new();
        // Server-owned storytellers (world-event quests with no player attached): StoryTellers
        // shared across every participant in a region, keyed by quest alone.
        private readonly ConcurrentDictionary<Quests, StoryTeller> serverOwned = new();

        // Class-backed, start-enabled dialogue controller quests, discovered once.
        private readonly object startEnabledDialogueLock = new();
        /// <summary>
        /// Stays null until StartEnabledDialogueControllerList first finds at least one candidate
        /// class. After that it is read without the lock.
        /// </summary>
        private IReadOnlyList<Quests> startEnabledDialogueControllers;

        /// <summary>
        /// One row of a quest script's MenuData or ValueSet array that names a terminal. It ties a
        /// menu item on that terminal to a stage window of the owning quest.
        /// </summary>
        private sealed class TerminalMenuRule
        {
            public uint QuestFormId { get; init; }
            public ushort MenuItemId { get; init; }
            /// <summary>
            /// Zero means the item has no prerequisite stage. BuildTerminalMenuRules clamps
            /// negative script values to zero.
            /// </summary>
            public ushort PreReqStage { get; init; }
            /// <summary>
            /// Zero means the item never shuts off by stage. Any other value hides the item once
            /// the quest reaches that stage.
            /// </summary>
            public ushort TurnOffStage { get; init; }
        }

        /// <summary>
        /// Built on first query for a terminal base id by scanning every QUST, then reused for the
        /// life of this manager. Records loaded later do not change a cached list.
        /// </summary>
        private readonly ConcurrentDictionary<uint, IReadOnlyList<TerminalMenuRule>> terminalMenuRules = new();
        /// <summary>
        /// Static and keyed by quest form id, so the first caller's QUST and data service decide
        /// the plan. Later calls with a different definition get the cached plan back.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, QuestPlan> planCache = new();
        // Reverse map from QUST form id to quest index.
        private static readonly Lazy<Dictionary<uint, Quests>> formToQuest =
            new(BuildFormMap);

        /// <summary>
        /// Guards the lazy loading of both terminal rule lists and each access to dispensedOnce.
        /// </summary>
        private readonly object terminalDispenseLock = new();
        /// <summary>
        /// Holds (player, terminal, menu item) triples that received a dispense limited to "once".
        /// The set lives only in this manager instance.
        /// </summary>
        private readonly HashSet<(uint Player, uint Terminal, int Item)> dispensedOnce = new();

        /// <summary>
        /// Enumerates every Quests value and keys it by its QUST form id. Values whose form id is 0
        /// are left out, and if two values share a form id the later one in enum order overwrites
        /// the earlier.
        /// </summary>
        private static Dictionary<uint, Quests> BuildFormMap()
        {
            var m = new Dictionary<uint, Quests>();
            foreach (var v in System.Enum.GetValues<Quests>())
            {
                uint fid = v.GetFormID();
                if (fid != 0) m[fid] = v;
            }
            Logging.Write(LogLevel.Debug, "StoryTellerManager: indexed {0} quest form ids", m.Count);
            return m;
        }

        /// <summary>
        /// Subscribing here routes actor deaths from the event service into NotifyActorDeath
        /// without any other caller having to forward them.
        /// </summary>
        public StoryTellerManager(WorldStateService world)
        {
            this.world = world;
            world.EventService.SubscribeActorDeath(NotifyActorDeath);
        }

        /// <summary>
        /// GetOrAdd keyed by form id: under contention the factory may run more than once, but only
        /// one plan is stored and returned to everyone. When a plan is already cached, def and data
        /// are ignored.
        /// </summary>
        public static QuestPlan PlanFor(Quests questIndex, QUST def, ESMDataService data)
        {
            return planCache.GetOrAdd(questIndex.GetFormID(), _ => new QuestPlan(questIndex, def, data));
        }

        /// <summary>
        /// Forces the lazy form map on first use, so the first call pays for enumerating every
        /// Quests value.
        /// </summary>
        public bool TryResolveQuest(uint formId, out Quests quest)
        {
            return formToQuest.Value.TryGetValue(formId, out quest);
        }

        /// <summary>
        /// A private storyteller for the pair wins. Otherwise a public event for the quest supplies
        /// that player's participant, and null means neither exists. Server-owned storytellers are
        /// not consulted here.
        /// </summary>
        public StoryTeller Get(uint player, Quests questIndex)
        {
            if (active.TryGetValue((player, questIndex), out var own)) return own;
            // Public instanced events: participants share one storyteller, so their scripted
            // actors' hits and deaths still reach FragmentLogic.
            if (publicEvents.TryGetValue(questIndex, out var shared)) return shared.ParticipantFor(player);
            return null;
        }

        /// <summary>
        /// True when a DefaultSendStoryEventOnMenuItemRun script on the terminal names a quest to
        /// start or a story event to send (ExpectedQuestToStart/StoryEventToSend) for this menu item,
        /// matched by the MenuData row's iMenuItemTarget.
        /// </summary>
        private bool TerminalMenuStartsQuest(uint terminalBaseId, ushort menuItemId)
        {
            // A missing TERM record, adapter or script list gives an empty loop, so the method
            // returns false.
            foreach (var script in world.DataService.Get<TERM>(terminalBaseId)?.Virtualmachineadapter?.Scripts ?? [])
            {
                // A case-insensitive substring match on the script name, so any script whose name
                // contains the marker text qualifies.
                if (script.Scriptname?.Contains("DefaultSendStoryEventOnMenuItemRun", StringComparison.OrdinalIgnoreCase) != true)
                    continue;
                // Only the script's MenuData array property is read. If that property is missing,
                // the row loop is empty.
                var menuData = script.Properties?.FirstOrDefault(property =>
                        string.Equals(property.Propertyname, "MenuData", StringComparison.OrdinalIgnoreCase))?
                    .Data?.ScriptArray ?? [];
                foreach (var row in menuData)
                {
                    // The -1 fallback means a row without an Int32 iMenuItemTarget can never equal
                    // a ushort menu id.
                    if (MenuRuleInt(row, "iMenuItemTarget", -1) != menuItemId) continue;
                    // Either a non-zero quest form or a non-zero story event form in the matching
                    // row is enough.
                    if (MenuRuleForm(row, "ExpectedQuestToStart") != 0 ||
                        MenuRuleForm(row, "StoryEventToSend") != 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a terminal menu item may be offered. Items that a quest's MenuData/ValueSet rows
        /// gate on that quest's stages surface only inside their prerequisite/shutdown stage window.
        /// </summary>
        public bool IsTerminalMenuItemAvailable(Actor actor, uint terminalBaseId, ushort menuItemId)
        {
            // Missing actor, terminal or item ids leave the item available rather than hidden.
            if (actor == null || terminalBaseId == 0 || menuItemId == 0)
                return true;
            // A start-capable item (SendStoryEventOnMenuItemRun with a quest target) is never occluded
            // by prereq/turn-off gating.
            if (TerminalMenuStartsQuest(terminalBaseId, menuItemId))
                return true;
            // Only rules for this menu item that carry a prerequisite or shutdown stage are kept.
            // Rules where both stages are zero have no effect on availability.
            var rules = terminalMenuRules.GetOrAdd(terminalBaseId, BuildTerminalMenuRules)
                .Where(rule => rule.MenuItemId == menuItemId && (rule.PreReqStage != 0 || rule.TurnOffStage != 0))
                .ToList();
            // With no gating rule, the item is offered.
            if (rules.Count == 0)
                return true;
            // One passing rule is enough. If two quests gate the same item and only one is inside
            // its window, the item is still shown.
            return rules.Any(rule => IsTerminalMenuRuleAvailable(actor, rule));
        }

        /// <summary>
        /// Reads the quest stage from the actor's storyteller, or else from the actor's quest
        /// instance record. Example with PreReq 20 and TurnOff 50: stage 30 shows the item; stage
        /// 10 hides it unless stage 20 was already hit; stage 50 hides it. With no known stage the
        /// item shows only when there is no prerequisite. If the storyteller is null, HasStage
        /// counts as not reached.
        /// </summary>
        private bool IsTerminalMenuRuleAvailable(Actor actor, TerminalMenuRule rule)
        {
            if (!TryResolveQuest(rule.QuestFormId, out var quest))
                return false;
            var teller = Get(actor.EntityId, quest);
            int? stage = teller?.CurrentStage;
            if (stage == null && actor.QuestInstances is { } instances && instances.TryGetValue(quest, out var instance))
                stage = (int)instance.CurrentStage;
            if (stage == null)
                return rule.PreReqStage == 0;
            // A quest that jumped past the prerequisite stage without passing through it is still
            // allowed, because either a higher current stage or a recorded prerequisite stage
            // passes this check.
            if (rule.PreReqStage != 0 && stage.Value < rule.PreReqStage && teller?.HasStage(rule.PreReqStage) != true)
                return false;
            // The turn-off check needs the stage to be below the shutdown stage and the shutdown
            // stage never recorded. Example: a storyteller at 40 that already set stage 50 is
            // hidden.
            return rule.TurnOffStage == 0 || (stage.Value < rule.TurnOffStage && teller?.HasStage(rule.TurnOffStage) != true);
        }

        /// <summary>
        /// Scans every QUST script property named MenuData or ValueSet for rows whose
        /// TargetTerminal is this terminal base id. Rows with no Int32 iMenuItemTarget (fallback
        /// -1) or a value above 65535 are skipped. Stage values are clamped into the ushort range,
        /// so a negative iPrereqStage becomes 0 and gates nothing.
        /// </summary>
        private IReadOnlyList<TerminalMenuRule> BuildTerminalMenuRules(uint terminalBaseId)
        {
            var rules = new List<TerminalMenuRule>();
            foreach (var quest in world.DataService.GetAll<QUST>())
            {
                foreach (var script in quest?.Virtualmachineadapter?.Scripts ?? [])
                {
                    foreach (var property in script.Properties ?? [])
                    {
                        if (!string.Equals(property.Propertyname, "MenuData", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(property.Propertyname, "ValueSet", StringComparison.OrdinalIgnoreCase))
                            continue;
                        foreach (var row in property.Data?.ScriptArray ?? [])
                        {
                            if (MenuRuleForm(row, "TargetTerminal") != terminalBaseId)
                                continue;
                            int menuItemTarget = MenuRuleInt(row, "iMenuItemTarget", -1);
                            if (menuItemTarget is < 0 or > ushort.MaxValue)
                                continue;
                            rules.Add(new TerminalMenuRule
                            {
                                QuestFormId = quest.FormID,
                                MenuItemId = (ushort)menuItemTarget,
                                PreReqStage = (ushort)Math.Clamp(MenuRuleInt(row, "iPrereqStage"), 0, ushort.MaxValue),
                                TurnOffStage = (ushort)Math.Clamp(MenuRuleInt(row, "iShutdownStage"), 0, ushort.MaxValue),
                            });
                        }
                    }
                }
            }
            return rules;
        }

        /// <summary>
        /// Returns the fallback unless the named property exists, is typed Int32 and has Int32
        /// data. Name matching ignores case.
        /// </summary>
        private static int MenuRuleInt(ScriptpropertiesStruct row, string propertyName, int fallback = 0)
        {
            var value = row?.Properties?.FirstOrDefault(candidate =>
                string.Equals(candidate.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase));
            return value?.Propertytype == VMADType.Int32 ? value.Data?.Int32Data ?? fallback : fallback;
        }

        /// <summary>
        /// Returns the form id of an Object-typed property, or 0 when the property is missing, has
        /// another type or has no object data.
        /// </summary>
        private static uint MenuRuleForm(ScriptpropertiesStruct row, string propertyName)
        {
            var value = row?.Properties?.FirstOrDefault(candidate =>
                string.Equals(candidate.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase));
            return value?.Propertytype == VMADType.Object ? value.Data?.ObjectData?.FormID ?? 0 : 0;
        }

        /// <summary>
        /// One debug group per connected actor plus one for server-owned quests (NPCs,
        /// world events, companions): participant quests, every quest instance the actor has
        /// touched (including ones whose StoryTeller parked), and the authored-vs-inferred link
        /// split per instance.
        /// </summary>
        public List<StoryTellerDebugActorSnapshot> GetDebugSnapshots()
        {
            // Groups are keyed by entity id, and id 0 is reserved for the server-owned group.
            var groups = new Dictionary<uint, StoryTellerDebugActorSnapshot>();
            // Memoizes one group per entity. Id 0 becomes "Server" with no actor lookup, and an
            // actor that cannot be found is labelled by its hex id with position zero.
            StoryTellerDebugActorSnapshot GroupFor(uint entityId)
            {
                if (groups.TryGetValue(entityId, out var existing))
                    return existing;
                var actor = entityId == 0 ? null : world.ActorManager.GetActor(entityId);
                var group = new StoryTellerDebugActorSnapshot
                {
                    EntityId = entityId,
                    Name = entityId == 0 ? "Server" : actor?.Name ?? $"0x{entityId:X8}",
                    IsPlayer = actor?.IsSessionBound ?? false,
                    LocationId = actor?.LocationId ?? 0,
                    Position = actor?.Position ?? Vector3.Zero,
                };
                groups[entityId] = group;
                return group;
            }

            // Seeds groups for session-bound actors and any actor with quest instances, so a
            // connected player shows up even with no quests. The final filter keeps such player
            // groups.
            foreach (var actor in world.ActorManager.GetActors())
                if (actor.IsSessionBound || (actor.QuestInstances?.Count ?? 0) > 0)
                    GroupFor(actor.EntityId);

            // Participant storytellers: live state (ordinals, binding progress, running scripts).
            foreach (var pair in active.ToArray())
                if (pair.Value != null)
                    GroupFor(pair.Key.Player).Quests.Add(pair.Value.GetDebugSnapshot("Player"));
            // Public-event participants are filed under their owning player and tagged "Public
            // Event".
            foreach (var publicEvent in publicEvents.Values.ToArray())
                foreach (var participant in publicEvent.ActiveParticipants)
                    GroupFor(participant.OwningPlayer).Quests.Add(participant.GetDebugSnapshot("Public Event"));
            // Server-owned storytellers all go into the group for id 0.
            foreach (var teller in serverOwned.Values.ToArray())
                if (teller != null)
                    GroupFor(0).Quests.Add(teller.GetDebugSnapshot("Server Owned"));

            // Every instance record the actor has: started, parked, or finished all carry stages;
            // instances not already covered by a StoryTeller above are derived from their stages.
            foreach (var actor in world.ActorManager.GetActors())
            {
                // Actors without an instance dictionary add nothing here. Their group may still
                // exist from the seeding pass.
                if (actor.QuestInstances == null) continue;
                var group = GroupFor(actor.EntityId);
                // Pairs of quest index and instance id already covered by a storyteller snapshot.
                // An instance's QuestSequence is compared against InstanceId, so an instance that
                // a live storyteller represents is not listed twice.
                var existing = group.Quests.Select(q => (q.QuestIndex, q.InstanceId)).ToHashSet();
                foreach (var pair in actor.QuestInstances)
                {
                    if (existing.Contains((pair.Key, pair.Value.QuestSequence))) continue;
                    // Same lookup order used throughout: the raw ESM record first, then the data
                    // service model.
                    var def = world.ESM?.GetRawTyped<QUST>(pair.Key.GetFormID(), "QUST")
                        ?? world.DataService?.Get<QUST>(pair.Key.GetFormID());
                    // Building a debug snapshot also creates and caches the quest's plan if none
                    // exists yet.
                    var plan = PlanFor(pair.Key, def, world.DataService);
                    // Derived snapshots are built only from the instance record and the plan.
                    // Active is set to true, objectives are evaluated against an empty state map,
                    // and Source names whichever backing object the instance carries.
                    group.Quests.Add(new StoryTellerDebugQuestSnapshot
                    {
                        QuestIndex = pair.Key,
                        QuestIndexName = pair.Key.ToString(),
                        QuestFormId = pair.Key.GetFormID(),
                        EditorId = def?.EditorId,
                        FullName = def?.FullName,
                        InstanceId = pair.Value.QuestSequence,
                        OwningPlayer = actor.EntityId,
                        CurrentStage = (ushort)pair.Value.CurrentStage,
                        Active = true,
                        Source = pair.Value.EventQuest != null ? "EventQuestBase"
                            : pair.Value.Quest != null ? "QuestBase"
                            : "QuestInstance",
                        Stages = plan.DebugStages(pair.Value.Stages?.Select(s => (ushort)s).ToList() ?? []).ToList(),
                        Objectives = plan.DebugObjectives(new Dictionary<short, QuestObjectiveState>(),
                            (ushort)pair.Value.CurrentStage,
                            pair.Value.Stages?.Select(s => (ushort)s).ToList() ?? [],
                            true,
                            false).ToList(),
                        Aliases = plan.DebugAliases(null).ToList(),
                        Scenes = plan.DebugScenes().ToList(),
                        Bindings = plan.DebugBindings().ToList(),
                        InferredLinks = plan.DebugInferredLinks().ToList(),
                        LinkGraph = plan.LinkGraph,
                    });
                }
            }

            // Within each group, active quests come first, then quests sorted by editor id,
            // falling back to the enum name when the editor id is missing.
            foreach (var kv in groups.Values)
                kv.Quests = kv.Quests.OrderByDescending(q => q.Active).ThenBy(q => q.EditorId ?? q.QuestIndexName).ToList();
            // Groups with no quests are dropped unless they belong to a player. Ordering on
            // EntityId == 0 puts the server group last, because false sorts before true. Player
            // groups come before other actors, then groups sort by name.
            return groups.Values
                .Where(g => g.Quests.Count > 0 || g.IsPlayer)
                .OrderBy(g => g.EntityId == 0)
                .ThenByDescending(g => g.IsPlayer)
                .ThenBy(g => g.Name)
                .ToList();
        }

        /// <summary>
        /// Lazily collects Terminal-"Starts"-Quest links from every link-graph file, then starts
        /// each matching target as a forced event quest. A rule matches when its terminal id equals
        /// either the ref id or the base id, and when its menu item is -1 (any item) or equals the
        /// selected one.
        /// </summary>
        private void StartQuestFromTerminal(Actor actor, uint terminalRefId, uint terminalBaseId, ushort menuItemId)
        {
            lock (terminalDispenseLock)
            {
                // Load-once guard. An empty list also counts as loaded, so an empty or missing
                // directory is not rescanned.
                if (terminalStartRules == null)
                {
                    terminalStartRules = [];
                    if (Directory.Exists(StoryTellerLinkGraph.DirectoryPath))
                        foreach (var file in Directory.GetFiles(StoryTellerLinkGraph.DirectoryPath, "*.json"))
                        {
                            // File names must parse as hexadecimal quest form ids. Any other json
                            // file is skipped.
                            if (!uint.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.HexNumber, null, out uint q))
                                continue;
                            foreach (var link in StoryTellerLinkGraph.Load(q).Links)
                            {
                                if (!string.Equals(link?.From?.Type, "Terminal", StringComparison.OrdinalIgnoreCase) ||
                                    !string.Equals(link.Relation, "Starts", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                if (!string.Equals(link.To?.Type, "Quest", StringComparison.OrdinalIgnoreCase) ||
                                    !uint.TryParse(link.From.Id, NumberStyles.HexNumber, null, out uint terminal) ||
                                    !uint.TryParse(link.To.Id, NumberStyles.HexNumber, null, out uint target))
                                    continue;
                                // A MenuItem that does not parse as an int becomes -1, which
                                // matches every menu item of that terminal.
                                terminalStartRules.Add((terminal, int.TryParse(link.MenuItem, out int item) ? item : -1, target));
                            }
                        }
                }
            }
            // Rules are loaded even for calls without a session, but only actors with a session
            // can start quests.
            if (actor?.Session == null)
                return;
            foreach (var rule in terminalStartRules)
            {
                if (rule.Terminal != terminalRefId && rule.Terminal != terminalBaseId) continue;
                if (rule.Item >= 0 && rule.Item != menuItemId) continue;
                // The target form id is mapped to a Quests value through GetQUSTIndex. A quest
                // already in the active event-quest table is not started again.
                if (world.QuestManager.ActiveEventQuests.ContainsKey((Quests)world.DataService.GetQUSTIndex(rule.Target)))
                    continue;
                // A null result is still logged, as "not started".
                var started = world.StoryManager.StartEventQuestForced(rule.Target, actor.Session);
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: terminal 0x{0:X8} menu {1} started 0x{2:X8} ({3})",
                    terminalBaseId, menuItemId, rule.Target, started?.GetType().Name ?? "not started");
            }
        }

        // Terminal form, menu item, item form, count, limit.
        private List<(uint Terminal, int Item, uint ItemLvli, uint Count, string Limit)> terminalDispenseRules;
        // Terminal "Starts" links from the link-graph files: terminal form, menu item, target quest form.
        private List<(uint Terminal, int Item, uint Target)> terminalStartRules;

        /// <summary>
        /// Lazily collects Terminal-"dispenses"-Item links, then gives every matching rule's item
        /// to the actor. Limit text is lowercased, and "missing" and "once" are the two values
        /// checked. Any other value, or none, dispenses on every selection.
        /// </summary>
        private void DispenseFromTerminal(Actor actor, uint terminalRefId, uint terminalBaseId, ushort menuItemId)
        {
            lock (terminalDispenseLock)
            {
                if (terminalDispenseRules == null)
                {
                    terminalDispenseRules = [];
                    if (Directory.Exists(StoryTellerLinkGraph.DirectoryPath))
                        foreach (var file in Directory.GetFiles(StoryTellerLinkGraph.DirectoryPath, "*.json"))
                        {
                            // File names that are not hexadecimal quest form ids are skipped.
                            if (!uint.TryParse(Path.GetFileNameWithoutExtension(file), System.Globalization.NumberStyles.HexNumber, null, out uint q)) continue;
                            foreach (var link in StoryTellerLinkGraph.Load(q).Links)
                            {
                                if (!string.Equals(link?.From?.Type, "Terminal", StringComparison.OrdinalIgnoreCase) ||
                                    !string.Equals(link.Relation, "dispenses", StringComparison.OrdinalIgnoreCase)) continue;
                                if (!string.Equals(link.To?.Type, "Item", StringComparison.OrdinalIgnoreCase) ||
                                    !uint.TryParse(link.From.Id, System.Globalization.NumberStyles.HexNumber, null, out uint terminal) ||
                                    !uint.TryParse(link.To.Id, System.Globalization.NumberStyles.HexNumber, null, out uint item)) continue;
                                // The To node's Value is the count. For example "3" gives 3, while
                                // "0", an empty value or text that does not parse gives 1.
                                uint count = uint.TryParse(link.To.Value, out uint value) && value > 0 ? value : 1u;
                                int index = int.TryParse(link.MenuItem, out int itemIndex) ? itemIndex : -1;
                                terminalDispenseRules.Add((terminal, index, item, count, link.Limit?.ToLowerInvariant()));
                            }
                        }
                }
            }
            // Without a session there is no player level or inventory owner to dispense to.
            if (actor?.Session == null)
                return;
            foreach (var rule in terminalDispenseRules)
            {
                // A rule matches either the terminal reference or its base form, and -1 as the
                // menu item matches every item.
                if (rule.Terminal != terminalRefId && rule.Terminal != terminalBaseId) continue;
                if (rule.Item >= 0 && rule.Item != menuItemId) continue;
                // "missing" skips the rule while the actor's container already holds that form.
                if (rule.Limit == "missing" && world.Inventories.ContainerHasItem(actor.EntityId, rule.ItemLvli)) continue;
                // "once" records the triple. A failed Add means this player already received it
                // from this terminal entry, so the rule is skipped. The key uses the rule's stored
                // terminal id and item index, which may be -1.
                if (rule.Limit == "once")
                    lock (terminalDispenseLock)
                    {
                        if (!dispensedOnce.Add((actor.EntityId, rule.Terminal, rule.Item))) continue;
                    }
                // A leveled list is resolved per count at the player's normalized level; any other
                // form is added directly.
                var lvli = world.DataService.Get<LVLI>(rule.ItemLvli);
                // Example: Count 3 on a leveled list gives three separate rolls at the player's
                // normalized level, with level 1 used when the session has no player level. A
                // plain form instead gets one AddItem call with quantity 3.
                if (lvli != null)
                {
                    int level = Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1);
                    for (uint i = 0; i < rule.Count; i++)
                        world.Inventories.ProcessLeveledItemList(
                            lvli, actor.EntityId, level, false, 1f, actor);
                }
                else
                    world.Inventories.AddItem(actor, rule.ItemLvli, (int)rule.Count);
                // Reports the dispensed base form as a pickup with ref id 0, so quests waiting to
                // acquire the item can react. That call also runs storyteller adoption for the
                // actor.
                NotifyItemPickedUp(actor, 0, rule.ItemLvli);
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: terminal 0x{0:X8} menu {1} dispensed {2}x 0x{3:X8} to 0x{4:X8}",
                    terminalBaseId, menuItemId, rule.Count, rule.ItemLvli, actor.EntityId);
            }
        }

        /// <summary>World-object notification (reactive quest stages/results watching a ref).</summary>
        public void NotifyWorldObjectSpawned(TesObject spawned)
        {
            // Goes to every per-player storyteller, active or not. Public events and server-owned
            // storytellers are not told.
            foreach (var teller in active.Values) teller.NotifyWorldObjectSpawned(spawned);
        }
        /// <summary>
        /// Untags the entity only in this actor's active storytellers that hold it in an alias. A
        /// null actor or entity id 0 does nothing.
        /// </summary>
        public void HideQuestItemFor(Actor actor, uint entityId)
        {
            if (actor == null || entityId == 0)
                return;
            foreach (var teller in active.Values)
                if (teller.OwnerActor?.EntityId == actor.EntityId &&
                    teller.Active &&
                    teller.HoldsAliasEntity(entityId))
                    teller.UntagQuestItem(entityId);
        }

        /// <summary>
        /// A cached plan answers with its in-memory graph. Otherwise the graph is loaded from its
        /// file, using the QUST editor id when one is found.
        /// </summary>
        public StoryTellerLinkGraph GetQuestLinks(uint questFormId)
        {
            // Quests with a cached plan answer from the plan's graph.
            if (TryResolveQuest(questFormId, out var quest) && planCache.TryGetValue(quest.GetFormID(), out var plan))
                return plan.LinkGraph;
            var def = world.ESM?.GetRawTyped<QUST>(questFormId, "QUST")
                ?? world.DataService?.Get<QUST>(questFormId);
            return StoryTellerLinkGraph.Load(questFormId, def?.EditorId);
        }

        /// <summary>
        /// Graphs with form id 0 are ignored. A quest that maps to a Quests value saves through its
        /// plan, creating the plan if needed. Any other graph saves itself directly.
        /// </summary>
        public void SaveQuestLinks(StoryTellerLinkGraph graph)
        {
            if (graph == null || graph.QuestFormId == 0)
                return;
            if (TryResolveQuest(graph.QuestFormId, out var quest))
            {
                var def = world.ESM?.GetRawTyped<QUST>(graph.QuestFormId, "QUST")
                    ?? world.DataService?.Get<QUST>(graph.QuestFormId);
                PlanFor(quest, def, world.DataService).SaveLinks(graph);
                return;
            }
            graph.Save();
        }

        /// <summary>
        /// Owner 0 and instance 0 act as wildcards in FindDebugStoryTellers. The first storyteller
        /// that accepts the link ends the search.
        /// </summary>
        public bool ApplyDebugLink(uint owningPlayer, uint questFormId, uint instanceId, StoryTellerLink link)
        {
            foreach (var teller in FindDebugStoryTellers(owningPlayer, questFormId, instanceId))
                if (teller.ApplyDebugLink(link))
                    return true;
            return false;
        }

        /// <summary>True when one of the actor's active quests carries the keyword in KWDA.</summary>
        public bool ActorHasActiveQuestKeyword(Actor actor, uint keywordId)
        {
            // A null actor or keyword id 0 gives false.
            if (actor == null || keywordId == 0)
                return false;
            foreach (var teller in ActiveStoryTellersFor(actor.EntityId))
            {
                // Keywords are read from the raw KWDA field of each active storyteller's QUST
                // record.
                var plan = world.ESM?.GetRawForm(teller.QuestIndex.GetFormID());
                var kwda = plan?.Field("KWDA");
                // Treats KWDA as consecutive 4-byte form ids. For example, a 10-byte field is read
                // at offsets 0 and 4, and the trailing 2 bytes are ignored.
                for (int i = 0; kwda != null && i + 4 <= kwda.Length; i += 4)
                    if (BitConverter.ToUInt32(kwda, i) == keywordId)
                        return true;
            }
            // Falls back to running event quests, which check the keyword for this actor
            // themselves.
            return world.QuestManager.ActiveEventQuests.Values.Any(ev => ev.ActorHasQuestKeyword(actor, keywordId));
        }

        /// <summary>
        /// Lazy enumeration over the live dictionary. Callers that dispatch events first copy it
        /// with ToArray or ToList.
        /// </summary>
        public IEnumerable<StoryTeller> ActiveStoryTellersFor(uint playerEntityId)
        {
            foreach (var pair in active)
                if (pair.Key.Player == playerEntityId && pair.Value?.Active == true)
                    yield return pair.Value;
        }

        /// <summary>
        /// A quest reference loaded in a cell: advances matching active quests to the stage when a
        /// player of theirs stands in that cell and the quest sits inside the prerequisite/turn-off window.
        /// </summary>
        public void NotifyReferenceLoaded(uint questFormId, int stage, int prerequisiteStage, int turnOffStage, CellGrid cell)
        {
            // Example with stage 60, prerequisite 20 and turn-off 50: a storyteller at 40
            // advances; one at 10 that never set 20 does not; one at 55 does not; one at 60 or
            // higher does not, because it is already there.
            bool ShouldAdvance(StoryTeller teller)
            {
                if (teller?.Active != true || teller.QuestFormID != questFormId || teller.CurrentStage >= stage)
                    return false;
                if (prerequisiteStage > 0 && teller.CurrentStage < prerequisiteStage && !teller.HasStage((ushort)prerequisiteStage))
                    return false;
                return turnOffStage <= 0 || teller.CurrentStage < turnOffStage;
            }

            // Quest form id 0 or a stage of 0 or less is ignored.
            if (questFormId == 0 || stage <= 0)
                return;
            // A player storyteller advances only when its owning player currently stands in the
            // loaded cell. The dictionary is copied first because SetStage runs inside the loop.
            foreach (var pair in active.ToArray())
            {
                var player = world.ActorManager.GetActor(pair.Key.Player);
                if (player != null && player.CurrentCell == cell && ShouldAdvance(pair.Value))
                    pair.Value.SetStage((ushort)stage, true);
            }
            // Externally driven public events are skipped. Each remaining participant is checked
            // against its own player's cell.
            foreach (var publicEvent in publicEvents.Values.Where(value => !value.ExternallyDriven).ToArray())
            {
                foreach (var participant in publicEvent.ActiveParticipants.ToList())
                {
                    var player = world.ActorManager.GetActor(participant.OwningPlayer);
                    if (player != null && player.CurrentCell == cell && ShouldAdvance(participant))
                        participant.SetStage((ushort)stage, true);
                }
            }
            // Server-owned storytellers have no player, so they advance without any cell check.
            foreach (var teller in serverOwned.Values.ToArray())
                if (ShouldAdvance(teller))
                    teller.SetStage((ushort)stage, true);
        }

        public void NotifyActivated(Actor actor, uint targetEntityId)
        {
            // 0 and uint.MaxValue are treated as "no target".
            if (actor == null || targetEntityId == 0 || targetEntityId == uint.MaxValue)
                return;
            // Adoption runs first, so quest instances the actor already holds can react to this
            // activation.
            EnsurePlayerStoryTellers(actor, _ => true, "activation");
            int notified = 0;
            // Every player's storyteller sees the activation, not only the activating actor's;
            // each one decides for itself whether the target matters. The count is used only for
            // logging.
            foreach (var pair in active)
                if (pair.Value.NotifyActivated(targetEntityId, actor))
                    notified++;
            foreach (var publicEvent in publicEvents.Values)
                if (publicEvent.NotifyActivated(targetEntityId, actor))
                    notified++;
            foreach (var teller in serverOwned.Values)
                if (teller.NotifyActivated(targetEntityId, actor))
                    notified++;
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: activation player 0x{0:X8} target 0x{1:X8} notified {2} matching storyteller instance(s)",
                actor.EntityId, targetEntityId, notified);
        }

        public void NotifyObjectHit(Actor attacker, TesObject target)
        {
            if (attacker == null || target == null)
                return;
            // Only the attacker's active storytellers receive the hit, through their quest script
            // if one exists. No adoption runs for hits.
            foreach (var teller in ActiveStoryTellersFor(attacker.EntityId).ToArray())
                teller.Script?.HandleStoryObjectHit(attacker, target);
        }

        public void NotifyActorHit(Actor attacker, Actor target, uint weaponFormId)
        {
            // Only attacks by session-bound actors are forwarded.
            if (attacker?.IsSessionBound != true || target == null)
                return;
            foreach (var teller in ActiveStoryTellersFor(attacker.EntityId).ToArray())
                teller.Script?.HandleStoryActorHit(attacker, target, weaponFormId);
        }

        public void NotifyFurnitureEntered(Actor actor, TesObject furniture)
        {
            // Only session-bound actors entering furniture are forwarded, to their own active
            // storytellers' scripts.
            if (actor?.IsSessionBound != true || furniture == null)
                return;
            foreach (var teller in ActiveStoryTellersFor(actor.EntityId).ToArray())
                teller.Script?.HandleStoryFurnitureEntered(actor, furniture);
        }

        public bool TryHandleRefActivated(Actor actor, uint refId)
        {
            // Returns true as soon as one storyteller handles the ref, so later storytellers are
            // not asked. Public events are not consulted.
            if (actor == null || refId == 0 || refId == uint.MaxValue)
                return false;
            EnsurePlayerStoryTellers(actor, _ => true, "ref activation");
            foreach (var pair in active)
                if (pair.Value.TryHandleRefActivated(refId, actor))
                    return true;
            foreach (var teller in serverOwned.Values)
                if (teller.TryHandleRefActivated(refId, actor))
                    return true;
            return false;
        }

        public void NotifyBookRead(Actor reader, uint bookId)
        {
            // 0 and uint.MaxValue are treated as "no book".
            if (reader == null || bookId == 0 || bookId == uint.MaxValue)
                return;
            EnsurePlayerStoryTellers(reader, _ => true, "book read");
            int notified = 0;
            // Every per-player and server-owned storyteller is asked. The count only feeds the log
            // line.
            foreach (var pair in active)
                if (pair.Value.NotifyBookRead(bookId, reader))
                    notified++;
            foreach (var teller in serverOwned.Values)
                if (teller.NotifyBookRead(bookId, reader))
                    notified++;
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: book read player 0x{0:X8} book 0x{1:X8} notified {2} matching storyteller instance(s)",
                reader.EntityId, bookId, notified);
        }

        public void NotifyInfoPlayed(Actor actor, uint infoFormId)
        {
            if (actor == null || infoFormId == 0 || infoFormId == uint.MaxValue)
                return;
            // Proceeds only if the ESM maps this INFO to a quest.
            if (world.ESM == null || !world.ESM.TryGetInfoQuest(infoFormId, out uint questFormId))
                return;
            var info = world.DataService.Get<INFO>(infoFormId);
            // Only responses that set their parent quest's stage matter here. Other lines return
            // early.
            if (info?.Setparentqueststage == null)
                return;
            if (!TryResolveQuest(questFormId, out var quest))
                return;
            // Get returns the actor's own storyteller or their public-event participant.
            // Server-owned quests are not reached from dialogue here.
            var teller = Get(actor.EntityId, quest);
            if (teller == null || !teller.Active)
                return;
            teller.NotifyInfoPlayed(info);
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: dialogue player 0x{0:X8} INFO 0x{1:X8} -> {2} NotifyInfoPlayed",
                actor.EntityId, infoFormId, quest);
        }

        /// <summary>
        /// No adoption runs here. Every storyteller keyed to this actor is told, including inactive
        /// ones.
        /// </summary>
        public void NotifyInventoryItemAdded(Actor actor, uint itemBaseFormId)
        {
            if (actor == null || itemBaseFormId == 0)
                return;
            foreach (var pair in active.Where(kv => kv.Key.Player == actor.EntityId).ToList())
                pair.Value.NotifyInventoryItemAdded(itemBaseFormId, actor);
        }

        public void NotifyItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId = 0)
        {
            // Either a ref id or a base form id is enough. NotifyItemPickedUp is called with ref 0
            // for dispensed items.
            if (actor == null || (itemRefId == 0 && itemBaseFormId == 0))
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "item pickup");
            int notified = 0;
            foreach (var pair in active)
                if (pair.Value.NotifyItemPickedUp(itemRefId, itemBaseFormId, actor))
                    notified++;
            foreach (var teller in serverOwned.Values)
                if (teller.NotifyItemPickedUp(itemRefId, itemBaseFormId, actor))
                    notified++;
            if (notified > 0)
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: item pickup player 0x{0:X8} item 0x{1:X8}/0x{2:X8} notified {3} storyteller instance(s)",
                    actor.EntityId, itemRefId, itemBaseFormId, notified);
        }

        /// <summary>
        /// Needs both the water source ref and the collected item form. Only this actor's
        /// storytellers hear about it.
        /// </summary>
        public void NotifyWaterCollected(Actor actor, uint waterSourceRefId, uint itemFormId)
        {
            if (actor == null || waterSourceRefId == 0 || itemFormId == 0)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "water collection");
            foreach (var teller in active.Where(pair => pair.Key.Player == actor.EntityId).Select(pair => pair.Value).ToList())
                teller.NotifyWaterCollected(waterSourceRefId, itemFormId, actor);
        }

        public void NotifyItemDeposited(Actor actor, uint containerRefId)
        {
            // Container ref 0 means there is nothing to match.
            if (actor == null || containerRefId == 0)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "item deposited");
            int notified = 0;
            // Deposits reach every per-player and server-owned storyteller. Logging happens only
            // when at least one matched.
            foreach (var pair in active)
                if (pair.Value.NotifyItemDeposited(containerRefId, actor))
                    notified++;
            foreach (var teller in serverOwned.Values)
                if (teller.NotifyItemDeposited(containerRefId, actor))
                    notified++;
            if (notified > 0)
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: item deposited player 0x{0:X8} container 0x{1:X8} notified {2} storyteller instance(s)",
                    actor.EntityId, containerRefId, notified);
        }

        public void NotifyKeypadSuccess(Actor actor, uint keypadRefId)
        {
            // Keypad ref 0 means there is nothing to match.
            if (actor == null || keypadRefId == 0)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "keypad success");
            int notified = 0;
            // Keypad successes reach every per-player and server-owned storyteller, which check
            // the keypad ref themselves.
            foreach (var pair in active)
                if (pair.Value.NotifyKeypadSuccess(keypadRefId, actor))
                    notified++;
            foreach (var teller in serverOwned.Values)
                if (teller.NotifyKeypadSuccess(keypadRefId, actor))
                    notified++;
            if (notified > 0)
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: keypad success player 0x{0:X8} keypad 0x{1:X8} notified {2} storyteller instance(s)",
                    actor.EntityId, keypadRefId, notified);
        }

        public void NotifyItemCrafted(Actor actor, uint itemBaseFormId)
        {
            // Item form 0 means there is nothing to match.
            if (actor == null || itemBaseFormId == 0)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "item crafted");
            int notified = 0;
            // Crafting reaches every per-player and server-owned storyteller. Logging happens only
            // when at least one matched.
            foreach (var pair in active)
                if (pair.Value.NotifyItemCrafted(itemBaseFormId, actor))
                    notified++;
            foreach (var teller in serverOwned.Values)
                if (teller.NotifyItemCrafted(itemBaseFormId, actor))
                    notified++;
            if (notified > 0)
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: item crafted player 0x{0:X8} item 0x{1:X8} notified {2} storyteller instance(s)",
                    actor.EntityId, itemBaseFormId, notified);
        }

        public void NotifyWorkshopObjectPlaced(Actor actor, TesObject placedObject)
        {
            if (actor == null || placedObject == null)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "workshop object placed");
            int notified = 0;
            // Unlike pickups, workshop placement goes only to this actor's own storytellers, plus
            // server-owned ones.
            foreach (var teller in active.Where(pair => pair.Key.Player == actor.EntityId).Select(pair => pair.Value).ToList())
                if (teller.NotifyWorkshopObjectPlaced(placedObject, actor))
                    notified++;
            foreach (var teller in serverOwned.Values.ToList())
                if (teller.NotifyWorkshopObjectPlaced(placedObject, actor))
                    notified++;
            if (notified > 0)
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: workshop placement player 0x{0:X8} object 0x{1:X8} notified {2} storyteller instance(s)",
                    actor.EntityId, placedObject.ReferenceFormID, notified);
        }

        public void NotifyRadioTuned(Actor actor, float frequency)
        {
            // The frequency is not filtered here. Each storyteller compares it itself.
            if (actor == null)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "radio tuned");
            // Only this actor's own storytellers and the server-owned ones receive the tuning.
            foreach (var teller in active.Where(pair => pair.Key.Player == actor.EntityId).Select(pair => pair.Value).ToList())
                teller.NotifyRadioTuned(frequency, actor);
            foreach (var teller in serverOwned.Values.ToList())
                teller.NotifyRadioTuned(frequency, actor);
        }

        /// <summary>
        /// Returns true if any receiver handled the bounds, but does not stop early, so every
        /// storyteller of this actor and every public event still receives it.
        /// </summary>
        public bool NotifyBoundsEntered(Actor actor, uint targetEntityId)
        {
            if (actor == null || targetEntityId == 0 || targetEntityId == uint.MaxValue)
                return false;
            EnsurePlayerStoryTellers(actor, _ => true, "bounds");
            bool handled = false;
            foreach (var pair in active.Where(kv => kv.Key.Player == actor.EntityId).ToList())
                if (pair.Value.NotifyBoundsEntered(targetEntityId, actor))
                    handled = true;
            foreach (var publicEvent in publicEvents.Values)
                if (publicEvent.NotifyBoundsEntered(targetEntityId, actor))
                    handled = true;
            return handled;
        }

        public bool NotifyBoundsLeft(Actor actor, uint targetEntityId)
        {
            // No adoption runs here, and public events are not told about leaving bounds.
            if (actor == null || targetEntityId == 0 || targetEntityId == uint.MaxValue)
                return false;
            bool handled = false;
            foreach (var pair in active.Where(kv => kv.Key.Player == actor.EntityId).ToList())
                if (pair.Value.NotifyBoundsLeft(targetEntityId, actor))
                    handled = true;
            return handled;
        }

        public bool NotifyScriptedObjectEvent(Actor actor, uint targetEntityId, string kind)
        {
            // A blank kind is rejected along with the usual sentinel target ids. The kind is also
            // added to the adoption reason text.
            if (actor == null || targetEntityId == 0 || targetEntityId == uint.MaxValue || string.IsNullOrWhiteSpace(kind))
                return false;
            EnsurePlayerStoryTellers(actor, _ => true, "scripted object " + kind);
            bool handled = false;
            foreach (var pair in active.Where(kv => kv.Key.Player == actor.EntityId).ToList())
                if (pair.Value.NotifyScriptedObjectEvent(targetEntityId, actor, kind))
                    handled = true;
            foreach (var publicEvent in publicEvents.Values)
                if (publicEvent.NotifyScriptedObjectEvent(targetEntityId, actor, kind))
                    handled = true;
            return handled;
        }

        public void NotifyTerminalSelection(Actor actor, uint terminalRefId, uint terminalBaseId, uint terminalIndex,
            ushort menuItemId, uint questInstanceId, TERM.MenuitemsStruct menuItem)
        {
            // The selection record copies the menu item's texts, submenu and type. A null menu
            // item leaves the texts null and the numbers 0.
            if (actor == null || terminalRefId == 0 || terminalRefId == uint.MaxValue)
                return;
            var selection = new StoryTellerTerminalSelection
            {
                ActorEntityId = actor.EntityId,
                TerminalRefId = terminalRefId,
                TerminalBaseId = terminalBaseId,
                TerminalIndex = terminalIndex,
                MenuItemId = menuItemId,
                QuestInstanceId = questInstanceId,
                MenuItemText = menuItem?.Itemtext,
                ResponseText = menuItem?.Responsetext,
                DisplayText = menuItem?.Displaytext,
                Submenu = menuItem?.Submenu ?? 0,
                Type = menuItem?.Type ?? 0,
            };
            int notified = 0;
            // Every per-player storyteller, public event and server-owned storyteller sees the
            // selection.
            foreach (var pair in active)
                if (pair.Value.NotifyTerminalSelection(selection))
                    notified++;
            foreach (var publicEvent in publicEvents.Values)
                if (publicEvent.NotifyTerminalSelection(selection))
                    notified++;
            foreach (var teller in serverOwned.Values)
                if (teller.NotifyTerminalSelection(selection))
                    notified++;
            // Link-graph dispenses and quest starts run whether or not any storyteller matched.
            // Dispensing comes first and itself reports a pickup, so quests started next do not
            // see that pickup.
            DispenseFromTerminal(actor, terminalRefId, terminalBaseId, menuItemId);
            StartQuestFromTerminal(actor, terminalRefId, terminalBaseId, menuItemId);
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: terminal selection player 0x{0:X8} terminal 0x{1:X8} base 0x{2:X8} menu {3} questInst 0x{4:X8} notified {5} matching storyteller instance(s)",
                actor.EntityId, terminalRefId, terminalBaseId, menuItemId, questInstanceId, notified);
        }

        public void NotifyItemEquipped(Actor actor, uint itemFormId)
        {
            if (actor == null || itemFormId == 0)
                return;
            // Adoption here is narrower than for most events: only held quests whose plan has a
            // form binding on this exact item are wrapped.
            EnsurePlayerStoryTellers(actor,
                plan => plan.FormBindingsWhere(_ => true).Any(binding => binding.FormId == itemFormId),
                "equip");
            int advanced = 0;
            // Kept as a list so its count can be logged next to the number of storytellers that
            // advanced.
            var own = active.Where(kv => kv.Key.Player == actor.EntityId).ToList();
            foreach (var pair in own)
                if (pair.Value.NotifyItemEquipped(actor, itemFormId))
                    advanced++;
            // Running event quests that include this player also get the equip. Distinct keeps a
            // quest object that appears under several keys from being called twice.
            foreach (var eventQuest in world.QuestManager.ActiveEventQuests.Values
                         .Where(value => value != null && value.IsRunning && value.players.Contains(actor.EntityId))
                         .Distinct().ToList())
                eventQuest.HandleItemEquipped(actor, itemFormId);
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: equip player 0x{0:X8} item 0x{1:X8} checked {2} storyteller instance(s), advanced {3}",
                actor.EntityId, itemFormId, own.Count, advanced);
        }

        public void NotifyItemUnequipped(Actor actor, uint itemFormId)
        {
            if (actor == null || itemFormId == 0)
                return;
            // Same narrow adoption as equip: only plans that bind this item form.
            EnsurePlayerStoryTellers(actor,
                plan => plan.FormBindingsWhere(_ => true).Any(binding => binding.FormId == itemFormId),
                "unequip");
            foreach (var teller in active.Where(pair => pair.Key.Player == actor.EntityId).Select(pair => pair.Value).ToList())
                teller.NotifyItemUnequipped(actor, itemFormId);
            // Running event quests that include the player receive the unequip too, each at most
            // once.
            foreach (var eventQuest in world.QuestManager.ActiveEventQuests.Values
                         .Where(value => value != null && value.IsRunning && value.players.Contains(actor.EntityId))
                         .Distinct().ToList())
                eventQuest.HandleItemUnequipped(actor, itemFormId);
        }

        public void NotifyActorDeath(Actor actor, Actor attacker)
        {
            // A null victim is ignored, but a null attacker is allowed.
            if (actor == null)
                return;
            // Only the attacker's storytellers hear about the kill. With a null attacker, none of
            // the per-player or public ones do.
            foreach (var teller in active.Where(pair => attacker != null && pair.Key.Player == attacker.EntityId)
                         .Select(pair => pair.Value).ToList())
                teller.NotifyActorDeath(actor, attacker);
            // Participants of public events that are not externally driven get the death only when
            // they belong to the attacker.
            foreach (var publicEvent in publicEvents.Values.Where(value => !value.ExternallyDriven).ToList())
                foreach (var participant in publicEvent.ActiveParticipants
                             .Where(teller => attacker != null && teller.OwningPlayer == attacker.EntityId).ToList())
                    participant.NotifyActorDeath(actor, attacker);
            // Server-owned storytellers receive every death, attacker or not.
            foreach (var teller in serverOwned.Values.ToList())
                teller.NotifyActorDeath(actor, attacker);
        }

        public void NotifyThrownItem(Actor actor, uint itemFormId)
        {
            if (actor == null || itemFormId == 0)
                return;
            // Thrown items go only to this actor's storytellers, with no adoption.
            foreach (var teller in active.Where(pair => pair.Key.Player == actor.EntityId).Select(pair => pair.Value).ToList())
                teller.NotifyThrownItem(actor, itemFormId);
        }

        public void NotifyProjectileImpact(Actor actor, uint itemFormId, Vector3 position, uint locationId)
        {
            if (actor == null || itemFormId == 0)
                return;
            // Projectile impacts go only to this actor's storytellers, with the impact position
            // and location id.
            foreach (var teller in active.Where(pair => pair.Key.Player == actor.EntityId).Select(pair => pair.Value).ToList())
                teller.NotifyProjectileImpact(actor, itemFormId, position, locationId);
        }

        /// <summary>
        /// Adopts quest instances the actor already holds (no scripted quest or event quest behind
        /// them) into storytellers, so events reach them.
        /// </summary>
        private void EnsurePlayerStoryTellers(Actor actor, Func<QuestPlan, bool> predicate, string reason)
        {
            // Needs a session and a quest-instance dictionary. Without either, nothing is adopted.
            if (actor?.Session == null || actor.QuestInstances == null)
                return;
            // Works on a copy of the instances, so the actor's dictionary is not enumerated while
            // storytellers start.
            foreach (var pair in actor.QuestInstances.ToList())
            {
                var key = (actor.EntityId, pair.Key);
                // Skips quests that already have a storyteller for this player, or that are
                // currently a public event for anyone.
                if (active.ContainsKey(key) || publicEvents.ContainsKey(pair.Key))
                    continue;
                var instance = pair.Value;
                // Only instances with a sequence number and neither a scripted quest nor an event
                // quest behind them are wrapped.
                if (instance == null || instance.QuestSequence == 0 || instance.Quest != null || instance.EventQuest != null)
                    continue;
                var def = world.ESM?.GetRawTyped<QUST>(pair.Key.GetFormID(), "QUST")
                    ?? world.DataService?.Get<QUST>(pair.Key.GetFormID());
                // Event and world-event quests are left to the StoryManager path, matching
                // StartQuest's delegation.
                if (def == null || def.General?.QuestType is QuestType.Event or QuestType.WorldEvent)
                    continue;
                var plan = PlanFor(pair.Key, def, world.DataService);
                // The caller's predicate sees the quest's plan. Equip and unequip use it to limit
                // adoption to item-bound quests.
                if (predicate != null && !predicate(plan))
                    continue;
                // Adopted storytellers get no quest script, unlike those created by StartQuest.
                var teller = new StoryTeller(world, pair.Key, null);
                // A saved stage above 0 is reused. Otherwise InitialStage picks the first stage
                // from the QUST record.
                ushort stage = instance.CurrentStage > 0 ? (ushort)instance.CurrentStage : InitialStage(def);
                // A storyteller that fails StartShared is dropped and never registered.
                if (!teller.StartShared(actor.Session, instance.QuestSequence, stage, 0, null, true, false))
                    continue;
                // Registration happens after a successful start, unlike InitializePlayerStory,
                // which registers before starting.
                active[key] = teller;
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: adopted existing quest {0} instance 0x{1:X8} for player 0x{2:X8} at stage {3} on {4}",
                    pair.Key, instance.QuestSequence, actor.EntityId, stage, reason);
            }
        }

        /// <summary>
        /// Picks the first stage whose flags have bit 0 set; failing that, the lowest stage index;
        /// with no stages at all, 10. Example: stages 20, 5 and 40 with none flagged gives 5.
        /// </summary>
        private static ushort InitialStage(QUST def)
        {
            var stages = def?.Stages?.Where(stage => stage != null).ToList();
            var startUp = stages?.FirstOrDefault(s => ((int)s.Flags & 1) != 0);
            if (startUp != null)
                return startUp.StageIndex;
            if (!(stages?.Count > 0))
                return 10;
            return stages.Min(s => s.StageIndex);
        }

        /// <summary>
        /// Starts each discovered dialogue controller quest for the session's actor at its initial
        /// stage, skipping quests already active for them and quests whose QUST cannot be found.
        /// </summary>
        public void StartEnabledDialogueControllers(AccountSession session)
        {
            if (session?.ActiveActor == null)
                return;
            foreach (var quest in StartEnabledDialogueControllerList())
            {
                if (Get(session.ActiveActor.EntityId, quest)?.Active == true)
                    continue;
                var def = world.ESM?.GetRawTyped<QUST>(quest.GetFormID(), "QUST")
                    ?? world.DataService?.Get<QUST>(quest.GetFormID());
                if (def != null)
                    StartQuest(session, quest, InitialStage(def), new StoryManagerEventData { actor = session.ActiveActor });
            }
        }

        /// <summary>
        /// Double-checked lock: after a successful discovery, readers return the field without
        /// locking. Candidates are quest classes deriving from StoryTellerQuestBase whose class
        /// name is a QUST editor id. They are kept when the quest is start-game-enabled, starts
        /// enabled, has dialogue data and has no objectives. An empty class list returns an empty
        /// array without setting the field, so discovery runs again next time.
        /// </summary>
        private IReadOnlyList<Quests> StartEnabledDialogueControllerList()
        {
            if (startEnabledDialogueControllers != null)
                return startEnabledDialogueControllers;
            lock (startEnabledDialogueLock)
            {
                if (startEnabledDialogueControllers != null)
                    return startEnabledDialogueControllers;
                var classes = world.QuestManager.questClasses
                    .Where(type => typeof(StoryTellerQuestBase).IsAssignableFrom(type))
                    .ToList();
                if (classes.Count == 0)
                    return Array.Empty<Quests>();
                var found = new List<Quests>();
                foreach (var type in classes)
                {
                    uint formId = world.ESM?.GetRawFormIdByEditorId(type.Name, "QUST") ?? 0;
                    if (formId == 0 || !TryResolveQuest(formId, out var quest))
                        continue;
                    var def = world.ESM?.GetRawTyped<QUST>(formId, "QUST")
                        ?? world.DataService?.Get<QUST>(formId);
                    var flags = def?.General?.Flags64 ?? default;
                    if (flags.HasFlag(QuestFlags64.StartGameEnabled) &&
                        flags.HasFlag(QuestFlags64.StartsEnabled) &&
                        flags.HasFlag(QuestFlags64.HasDialogueData) &&
                        (def?.Objectives?.Count ?? 0) == 0)
                        found.Add(quest);
                }
                // Sorted by form id, so start order does not depend on the order the classes were
                // listed in.
                startEnabledDialogueControllers = found.Distinct().OrderBy(quest => quest.GetFormID()).ToList();
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: discovered {0} class-backed start-enabled dialogue controller(s).",
                    startEnabledDialogueControllers.Count);
                return startEnabledDialogueControllers;
            }
        }

        /// <summary>
        /// Steps, in order: delegate event-type quests to StoryManager; return an already active
        /// storyteller; resume saved progress; adopt a held instance; otherwise resolve the
        /// starting branch and register a new storyteller. The default stage is 10.
        /// </summary>
        public StoryTeller StartQuest(AccountSession session, Quests questIndex, ushort stage = 10,
            StoryManagerEventData startEvent = null, StoryTellerQuestBase questScript = null)
        {
            if (session?.ActiveActor == null)
                return null;
            var def = world.ESM?.GetRawTyped<QUST>(questIndex.GetFormID(), "QUST")
                ?? world.DataService?.Get<QUST>(questIndex.GetFormID());
            // Event and world-event quests start as global event quests. The return value is this
            // player's participant in the registered public event, or null when no public event
            // exists for the quest.
            if (def?.General?.QuestType is QuestType.Event or QuestType.WorldEvent)
            {
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: {0} is a shared-event QUST; delegating start to StoryManager.", questIndex);
                var eventData = new StoryManagerEventData { actor = session.ActiveActor };
                if (!world.StoryManager.StartGlobalEventQuest(questIndex.GetFormID(), eventData))
                    return null;
                if (world.QuestManager.ActiveEventQuests.TryGetValue(questIndex, out var eventQuest))
                    eventQuest.ActorJoinQuest(session);
                return GetPublicEvent(questIndex)?.Join(session);
            }

            var key = (session.ActiveActor.EntityId, questIndex);
            if (active.TryGetValue(key, out var existing) && existing.Active)
            {
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: {0} already active for player 0x{1:X8}; ignoring duplicate start",
                    questIndex, session.ActiveActor.EntityId);
                return existing;
            }

            // Saved progress for this quest takes priority over a fresh start.
            var saved = session.ActiveActor.PendingQuestStates?.FirstOrDefault(state => state.QuestFormId == questIndex.GetFormID());
            if (saved != null)
            {
                // The pending entry is removed before resuming, so a failed resume falls through
                // to a fresh start and the saved state is not tried again.
                session.ActiveActor.PendingQuestStates.Remove(saved);
                var resumed = ResumeQuest(session, saved);
                if (resumed != null)
                {
                    Logging.Write(LogLevel.Debug,
                        "StoryTellerManager: {0} start for player 0x{1:X8} resumed its saved progress instead",
                        questIndex, session.ActiveActor.EntityId);
                    return resumed;
                }
            }

            QuestInstance instance = null;
            // A held instance with a sequence number and no backing quest object is adopted
            // instead of being duplicated. If adoption does not yield an active storyteller, a
            // fresh start follows.
            if (session.ActiveActor.QuestInstances?.TryGetValue(questIndex, out instance) == true &&
                instance?.QuestSequence != 0 && instance.Quest == null && instance.EventQuest == null)
            {
                EnsurePlayerStoryTellers(session.ActiveActor, _ => true, "duplicate start");
                if (active.TryGetValue(key, out existing) && existing.Active)
                {
                    Logging.Write(LogLevel.Debug,
                        "StoryTellerManager: adopted existing {0} instance 0x{1:X8} for duplicate start on player 0x{2:X8}",
                        questIndex, instance.QuestSequence, session.ActiveActor.EntityId);
                    return existing;
                }
            }

            var plan = PlanFor(questIndex, def, world.DataService);
            ushort requestedStage = stage;
            // The requested stage is kept as-is only when it has flag bit 0 and its own fragment
            // calls SetStage. Example: stage 10 flagged and Fragment_Stage_0010_Item_00 containing
            // SetStage( keeps 10.
            bool fragmentSetsStage =
                def?.Stages?.Any(s => s != null && s.StageIndex == stage && ((int)s.Flags & 1) != 0) == true &&
                StageFragmentSetsStage(def, stage);
            if (!fragmentSetsStage)
                stage = plan.ResolveInitialBranchStage(stage, IsActorAtQuestLocation(session.ActiveActor, plan, startEvent));
            if (stage != requestedStage)
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: resolved initial branch for {0} from stage {1} to stage {2}",
                    questIndex, requestedStage, stage);
            // A script passed in by the caller is kept. Otherwise a class named after the QUST
            // editor id is instantiated, which may give null.
            questScript ??= CreateQuestScript(def, questIndex, startEvent);
            var st = new StoryTeller(world, questIndex, questScript) { StartEvent = startEvent };
            return InitializePlayerStory(key, st, () => st.Start(session, stage, null));
        }

        public StoryTeller ResumeQuest(AccountSession session, SaveStateQuestModel saved)
        {
            // Rejects a missing actor or save entry, and form id 0.
            var actor = session?.ActiveActor;
            if (actor == null || saved == null || saved.QuestFormId == 0)
                return null;
            var def = world.ESM?.GetRawTyped<QUST>(saved.QuestFormId, "QUST")
                ?? world.DataService?.Get<QUST>(saved.QuestFormId);
            // Event-type quests are never resumed per player.
            if (def == null || def.General?.QuestType is QuestType.Event or QuestType.WorldEvent)
                return null;
            // Index 0 means the form id has no quest index. Quests the actor has completed are not
            // revived.
            var questIndex = (Quests)world.DataService.GetQUSTIndex(saved.QuestFormId);
            if (questIndex == 0 || actor.completedQuestIndexes.Contains((uint)questIndex))
                return null;
            var key = (actor.EntityId, questIndex);
            if (active.TryGetValue(key, out var existing) && existing.Active)
                return existing;
            // Random encounter quests are dropped from saves instead of resumed.
            if (PlanFor(questIndex, def, world.DataService).IsRandomEncounterQuest)
            {
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: dropped saved random encounter {0} for 0x{1:X8}; encounters restart from their triggers",
                    questIndex, actor.EntityId);
                return null;
            }
            // The script is created with no start event, since only the saved state is available.
            var st = new StoryTeller(world, questIndex, CreateQuestScript(def, questIndex, null));
            return InitializePlayerStory(key, st, () => st.Resume(session, saved));
        }

        /// <summary>
        /// Registers the storyteller before initialize runs, so it is already in the active set
        /// while starting. On false or an exception, finally removes the entry only if the key
        /// still maps to this very storyteller, leaving any replacement in place. Exceptions still
        /// propagate to the caller.
        /// </summary>
        internal StoryTeller InitializePlayerStory((uint Player, Quests Quest) key, StoryTeller story, Func<bool> initialize)
        {
            active[key] = story;
            bool started = false;
            try
            {
                started = initialize();
                return started ? story : null;
            }
            finally
            {
                if (!started)
                    active.TryRemove(new KeyValuePair<(uint Player, Quests Quest), StoryTeller>(key, story));
            }
        }

        /// <summary>True when the quest's stage fragment itself calls SetStage.</summary>
        internal static bool StageFragmentSetsStage(QUST def, ushort stage)
        {
            // Uses the first VMAD script whose name contains QF_.
            string fragmentScript = def?.Virtualmachineadapter?.Scripts?
                .Select(script => script.Scriptname)
                .FirstOrDefault(name => name != null && name.Contains("QF_", StringComparison.OrdinalIgnoreCase));
            // Only the Item_00 fragment of the stage is checked. Example: stage 5 looks up
            // Fragment_Stage_0005_Item_00. A missing script, missing source or missing fragment
            // gives false.
            if (fragmentScript == null ||
                !PapyrusSourceRepository.Shared.TryGet(fragmentScript, out var source) ||
                !source.Functions.TryGetValue($"Fragment_Stage_{stage:0000}_Item_00", out var fragment))
                return false;
            return ContainsSetStage(fragment.Statements);
        }

        /// <summary>
        /// Checks, in order: the start event's LCTN record and location id, then the actor's
        /// current and initial location, then proximity to each quest location's map marker. A plan
        /// without locations gives false.
        /// </summary>
        private bool IsActorAtQuestLocation(Actor actor, QuestPlan plan, StoryManagerEventData startEvent)
        {
            // 0 and uint.MaxValue mean "no location".
            bool IsValid(uint value) => value != 0 && value != uint.MaxValue;

            if (actor == null || plan?.QuestLocations == null || plan.QuestLocations.Count == 0)
                return false;
            var locations = plan.QuestLocations.ToHashSet();
            if (startEvent != null)
            {
                if (IsValid(startEvent.LCTNRecord) && locations.Contains(startEvent.LCTNRecord))
                    return true;
                if (IsValid(startEvent.locationId) && locations.Contains(startEvent.locationId))
                    return true;
            }
            if (IsValid(actor.LocationId) && locations.Contains(actor.LocationId))
                return true;
            if (IsValid(actor.InitialLocationId) && locations.Contains(actor.InitialLocationId))
                return true;
            foreach (uint location in locations)
            {
                // Locations without a resolvable marker ref, or whose marker has no queryable
                // model, are skipped.
                uint marker = ResolveLocationMarkerRef(location);
                if (marker == 0)
                    continue;
                var markerModel = world.DataService?.QueryByFormID(marker);
                if (markerModel == null)
                    continue;
                // Only X and Y are compared. The threshold 36,000,000 is 6,000 squared. Example:
                // dx 3000 and dy 4000 give 25,000,000, which counts as at the location.
                float dx = actor.Position.X - markerModel.positionX;
                float dy = actor.Position.Y - markerModel.positionY;
                if (dx * dx + dy * dy <= 36_000_000f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first static reference whose type is MapMarkerRefType with a non-zero
        /// marker, checking location-cell rows before actor-cell rows. Without such a row it
        /// returns the location's world marker ref. Form id 0 or an unknown form gives 0.
        /// </summary>
        private uint ResolveLocationMarkerRef(uint lctnFormId)
        {
            if (lctnFormId == 0)
                return 0;
            var location = world.ESM?.GetRawTyped<LCTN>(lctnFormId, "LCTN")
                ?? world.DataService?.Get<LCTN>(lctnFormId);
            if (location != null)
            {
                foreach (var references in new[] { location.Locationcellstaticreferences, location.Actorcellstaticreferences })
                {
                    if (references == null)
                        continue;
                    foreach (var reference in references)
                        if (reference.Locationreferencetype == MapMarkerRefType && reference.Marker != 0)
                            return reference.Marker;
                }
                return location.Worldlocationmarkerref;
            }
            // Fallback when no typed LCTN exists: the raw record is parsed directly and must carry
            // the LCTN signature.
            var raw = world.ESM?.GetRawForm(lctnFormId);
            if (raw == null || raw.Signature != "LCTN")
                return 0;
            uint worldMarker = 0;
            foreach (var field in raw.Fields())
            {
                // Remembers the MNAM marker but keeps scanning, because a map-marker row in LCSR
                // or ACSR takes precedence.
                if (field.Tag == "MNAM" && field.Data.Length >= 4)
                    worldMarker = BitConverter.ToUInt32(field.Data, 0);
                if (field.Tag is "LCSR" or "ACSR")
                {
                    // Reads 16-byte rows: ref type at offset 0, marker ref at offset 4. Example: a
                    // 40-byte field yields rows at 0 and 16, and the trailing 8 bytes are ignored.
                    for (int offset = 0; offset + 16 <= field.Data.Length; offset += 16)
                    {
                        uint refType = BitConverter.ToUInt32(field.Data, offset);
                        uint markerRef = BitConverter.ToUInt32(field.Data, offset + 4);
                        if (refType == MapMarkerRefType && markerRef != 0)
                            return markerRef;
                    }
                }
            }
            return worldMarker;
        }

        public void NotifyQuestCompleted(StoryTeller teller)
        {
            // The owner comes from the storyteller's session. Storytellers without an active actor
            // notify nobody.
            var actor = teller?.Owner?.ActiveActor;
            if (actor == null)
                return;
            // Only the same player's other active storytellers are told about the completion.
            foreach (var other in active
                         .Where(pair => pair.Key.Player == actor.EntityId && !ReferenceEquals(pair.Value, teller) && pair.Value.Active)
                         .Select(pair => pair.Value).ToList())
                other.NotifyRelatedQuestCompleted(teller);
        }

        public void NotifyPhotoTaken(Actor actor, IReadOnlyCollection<uint> targetEntityIds)
        {
            // A null or empty target list is ignored.
            if (actor == null || targetEntityIds == null || targetEntityIds.Count == 0)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "camera photo");
            // Every per-player storyteller, not only the photographer's, and every server-owned
            // one receives the photo.
            foreach (var teller in active.Values)
                teller.NotifyPhotoTaken(targetEntityIds, actor);
            foreach (var teller in serverOwned.Values)
                teller.NotifyPhotoTaken(targetEntityIds, actor);
        }

        public void NotifyChallengeCompleted(Actor actor, uint challengeFormId)
        {
            if (actor == null || challengeFormId == 0)
                return;
            EnsurePlayerStoryTellers(actor, _ => true, "challenge completion");
            // Challenge completions reach every per-player and server-owned storyteller, with no
            // Active filter.
            foreach (var teller in active.Values)
                teller.NotifyChallengeCompleted(challengeFormId, actor);
            foreach (var teller in serverOwned.Values)
                teller.NotifyChallengeCompleted(challengeFormId, actor);
        }

        public void NotifyExamPassed(Actor actor, uint terminalRefId, uint passScreenBaseId)
        {
            // The pass screen base id must be set, while terminal ref id 0 is passed through
            // unchanged.
            if (actor == null || passScreenBaseId == 0)
                return;
            int handled = 0;
            // No adoption runs here. Only the actor's active storytellers are asked, and the
            // handled count is logged.
            foreach (var teller in ActiveStoryTellersFor(actor.EntityId).ToList())
                if (teller.NotifyExamPassed(terminalRefId, passScreenBaseId, actor))
                    handled++;
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: exam passed player 0x{0:X8} screen 0x{1:X8} terminal 0x{2:X8} handled by {3} quest(s)",
                actor.EntityId, passScreenBaseId, terminalRefId, handled);
        }

        public StoryTeller StartServerOwnedQuest(Quests questIndex, ushort stage = 0)
        {
            // An active storyteller already registered for this quest is returned instead of
            // starting a second one.
            if (serverOwned.TryGetValue(questIndex, out var existing) && existing.Active)
                return existing;
            var def = world.ESM?.GetRawTyped<QUST>(questIndex.GetFormID(), "QUST")
                ?? world.DataService?.Get<QUST>(questIndex.GetFormID());
            if (def == null)
                return null;
            var script = CreateQuestScript(def, questIndex, new StoryManagerEventData());
            var teller = new StoryTeller(world, questIndex, script);
            // Stage 0 means "use the QUST's initial stage".
            ushort startStage = stage == 0 ? InitialStage(def) : stage;
            try
            {
                // Start failures and exceptions both return null. The storyteller is registered
                // only after a successful start.
                if (!teller.StartServerOwned(startStage))
                    return null;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error,
                    "StoryTellerManager: server-owned {0} (QUST 0x{1:X8}) failed to start at stage {2}: {3}",
                    questIndex, def.FormID, startStage, ex);
                return null;
            }
            serverOwned[questIndex] = teller;
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: started server-owned {0} at stage {1}", questIndex, teller.CurrentStage);
            return teller;
        }

        /// <summary>
        /// Starts every Server-type QUST flagged start-game-enabled and starts-enabled, except
        /// those flagged ExcludeFromDialogueExport. The returned count includes quests already
        /// running, because StartServerOwnedQuest returns those too.
        /// </summary>
        public int StartEnabledServerQuests()
        {
            int started = 0;
            foreach (var def in world.DataService.GetAll<QUST>())
            {
                if (def == null || def.General?.QuestType != QuestType.Server)
                    continue;
                var flags = def.General.Flags64;
                if (!flags.HasFlag(QuestFlags64.StartGameEnabled) ||
                    !flags.HasFlag(QuestFlags64.StartsEnabled) ||
                    flags.HasFlag(QuestFlags64.ExcludeFromDialogueExport))
                    continue;
                // A QUST with no Quests value cannot be registered and is only logged.
                if (!TryResolveQuest(def.FormID, out var quest))
                {
                    Logging.Write(LogLevel.Debug,
                        "StoryTellerManager: start-enabled server QUST 0x{0:X8} has no network quest index", def.FormID);
                    continue;
                }
                if (StartServerOwnedQuest(quest) != null)
                    started++;
            }
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: started {0} ESM start-enabled server quest(s).", started);
            return started;
        }

        private StoryTellerQuestBase CreateQuestScript(QUST def, Quests questIndex, StoryManagerEventData startEvent)
        {
            // The script class is matched by exact class name equal to the QUST editor id.
            var scriptType = world.QuestManager.questClasses.FirstOrDefault(type => type.Name == def?.EditorId);
            var script = scriptType == null ? null : TypeHelpers.GetInstance<QuestBase>(scriptType) as StoryTellerQuestBase;
            // A class that does not derive from StoryTellerQuestBase gives null, as does the
            // absence of a class.
            if (script == null)
                return null;
            // Init runs with the given start event, or an empty one, before QuestIndex is
            // assigned.
            script.Init(startEvent ?? new StoryManagerEventData());
            script.QuestIndex = questIndex;
            return script;
        }

        /// <summary>
        /// Applies "EnabledWhile" links (global -> form) from the link-graph files: the form's
        /// enable-parent children follow whether the global is at least 1.
        /// </summary>
        public void ApplyGlobalEnableLinks(uint changedGlobal = 0)
        {
            // The link-graph files are rescanned on every call, with no cache as there is for
            // terminal rules.
            if (!Directory.Exists(StoryTellerLinkGraph.DirectoryPath))
                return;
            foreach (var file in Directory.EnumerateFiles(StoryTellerLinkGraph.DirectoryPath, "*.json"))
            {
                // File names must be hexadecimal quest form ids.
                if (!uint.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.HexNumber, null, out uint quest))
                    continue;
                foreach (var link in StoryTellerLinkGraph.Load(quest).Links)
                {
                    if (!string.Equals(link?.Relation, "EnabledWhile", StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(link.From?.Type, "Global", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.Equals(link.To?.Type, "Form", StringComparison.OrdinalIgnoreCase) ||
                        !uint.TryParse(link.From.Id, NumberStyles.HexNumber, null, out uint global) ||
                        !uint.TryParse(link.To.Id, NumberStyles.HexNumber, null, out uint marker))
                        continue;
                    // changedGlobal 0 applies every EnabledWhile link, and any other value applies
                    // only the links driven by that global.
                    if (changedGlobal != 0 && global != changedGlobal)
                        continue;
                    // The global form is mapped to a Globals index. A value of 1 or more enables
                    // the target, so 0.5 counts as disabled.
                    bool enabled = world.GlobalValues.GetValue((Globals)world.DataService.GetGLOBIndex(global)) >= 1f;
                    world.CellManager.RefreshEnableParentChildren(marker, enabled);
                    Logging.Write(LogLevel.Info, "QuestLinks EnabledWhile: {0} -> marker {1} {2} (global {3})",
                        TypeHelpers.ToHex(quest), TypeHelpers.ToHex(marker), enabled ? "ENABLED" : "disabled", TypeHelpers.ToHex(global));
                }
            }
        }

        internal StoryTellerQuestBase CreateSharedQuestScript(Quests questIndex)
        {
            // Used for shared quests: the script gets an empty start event.
            var def = world.ESM?.GetRawTyped<QUST>(questIndex.GetFormID(), "QUST")
                ?? world.DataService?.Get<QUST>(questIndex.GetFormID());
            return CreateQuestScript(def, questIndex, new StoryManagerEventData());
        }

        public StoryTeller StartHolotapeContainerQuest(uint noteFormId)
        {
            // Note ids 0 and uint.MaxValue are ignored.
            if (noteFormId == 0 || noteFormId == uint.MaxValue)
                return null;
            var note = world.ESM?.GetRawTyped<NOTE>(noteFormId, "NOTE")
                ?? world.DataService?.Get<NOTE>(noteFormId);
            if (note == null)
                return null;
            uint questFormId = note.Quest;
            // A note without a quest falls back to the parent quest of its scene.
            if (questFormId == 0 && note.Scene != 0)
            {
                var scene = world.ESM?.GetRawTyped<SCEN>(note.Scene, "SCEN")
                    ?? world.DataService?.Get<SCEN>(note.Scene);
                questFormId = scene?.Parentquest ?? 0;
            }
            if (questFormId == 0)
                return null;
            var def = world.ESM?.GetRawTyped<QUST>(questFormId, "QUST")
                ?? world.DataService?.Get<QUST>(questFormId);
            // Only QUSTs flagged ContainerQuest start from a holotape.
            if (def?.General?.Flags64.HasFlag(QuestFlags64.ContainerQuest) != true)
                return null;
            if (!TryResolveQuest(questFormId, out var quest))
            {
                Logging.Write(LogLevel.Debug,
                    "StoryTellerManager: holotape 0x{0:X8} resolved QUST 0x{1:X8}, but no Quests enum exists",
                    noteFormId, questFormId);
                return null;
            }
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: holotape 0x{0:X8} resolved container quest {1}", noteFormId, quest);
            // Container quests run server-owned, so an already active one is returned rather than
            // restarted.
            return StartServerOwnedQuest(quest);
        }

        public StoryTellerPublicEvent StartPublicEvent(Quests questIndex, uint questFormId, uint instanceId, ushort stage,
            uint timerMs = 0, bool externallyDriven = false)
        {
            // The new event replaces any earlier entry for the same quest in the registry.
            var publicEvent = new StoryTellerPublicEvent(world, questIndex, questFormId, instanceId, stage, timerMs, externallyDriven);
            publicEvents[questIndex] = publicEvent;
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: started shared public event {0} instance 0x{1:X8} stage {2}",
                questIndex, instanceId, stage);
            return publicEvent;
        }

        public void RemovePublicEvent(Quests questIndex)
        {
            // Removing the event also stops every active participant.
            if (publicEvents.TryRemove(questIndex, out var publicEvent))
                foreach (var participant in publicEvent.ActiveParticipants)
                    participant.StopQuest();
        }

        public StoryTellerPublicEvent GetPublicEvent(Quests questIndex)
        {
            return publicEvents.TryGetValue(questIndex, out var publicEvent) ? publicEvent : null;
        }

        public void EndPublicEvent(Quests questIndex, ICollection<uint> instanceIds)
        {
            // The event is ended only when its instance id is in the supplied collection.
            if (!publicEvents.TryGetValue(questIndex, out var publicEvent) || !instanceIds.Contains(publicEvent.InstanceId))
                return;
            // The removal succeeds only if the quest still maps to this exact event, so an event
            // started in between is not ended by mistake.
            if (!publicEvents.TryRemove(new KeyValuePair<Quests, StoryTellerPublicEvent>(questIndex, publicEvent)))
                return;
            foreach (var participant in publicEvent.ActiveParticipants)
                participant.StopQuest();
            Logging.Write(LogLevel.Debug,
                "StoryTellerManager: ended shared public event {0} instance 0x{1:X8}", questIndex, publicEvent.InstanceId);
        }

        /// <summary>
        /// Four-character subrecord tags packed with Sig, matched against DIAL subtype values.
        /// </summary>
        private static readonly uint SubIdle = Sig("IDLE");
        private static readonly uint SubHelo = Sig("HELO");
        private static readonly uint SubGree = Sig("GREE");

        /// <summary>
        /// Packs four characters little-endian: the first character is the low byte. The string
        /// needs at least four characters, or indexing throws.
        /// </summary>
        private static uint Sig(string s)
        {
            return s[0] | (uint)s[1] << 8 | (uint)s[2] << 16 | (uint)s[3] << 24;
        }

        private static bool IsAmbient(uint subtype)
        {
            // Idle, hello and greeting subtypes count as ambient.
            return subtype == SubIdle || subtype == SubHelo || subtype == SubGree;
        }

        /// <summary>
        /// Caches each topic's DIAL subtype for one collection pass. A missing DIAL gives 0, which
        /// matches no ambient tag.
        /// </summary>
        private uint TopicSubtype(uint topic, Dictionary<uint, uint> cache)
        {
            if (!cache.TryGetValue(topic, out uint subtype))
            {
                subtype = (uint)(world.ESM?.GetRawTyped<DIAL>(topic, "DIAL")?.Subtypename ?? 0);
                cache[topic] = subtype;
            }
            return subtype;
        }

        /// <summary>Ambient (idle, hello, greeting) lines spoken by a quest alias or NPC base form.</summary>
        public List<ActorDialog> CollectAliasBarks(uint questFormId, int aliasId, uint npcBaseForm, IEnumerable<uint> extraDialogueQuests = null)
        {
            var barks = new List<ActorDialog>();
            if (world.ESM == null)
                return barks;
            var subtypes = new Dictionary<uint, uint>();
            var quests = new List<uint> { questFormId };
            if (extraDialogueQuests != null)
                quests.AddRange(extraDialogueQuests);
            // Ids of 0 are skipped and duplicates are removed, so the main quest and extra quests
            // are each read once.
            foreach (uint quest in quests.Where(q => q != 0).Distinct())
            {
                foreach (var line in world.ESM.GetRawQuestDialogue(quest))
                {
                    // A line qualifies when it is forced to the alias (aliasId of 0 or more) or
                    // spoken by the NPC base (form not 0), and its topic is ambient. A negative
                    // aliasId and npcBaseForm 0 together match nothing.
                    if (((aliasId >= 0 && line.ForcedAlias == aliasId) || (npcBaseForm != 0 && line.Speaker == npcBaseForm)) &&
                        IsAmbient(TopicSubtype(line.Topic, subtypes)))
                        barks.Add(new ActorDialog { TopicID = line.Topic, DialogID = line.Info });
                }
            }
            return barks;
        }

        public List<uint> CollectQuestBarkLines(uint questFormId, string subtypeFourCc)
        {
            var lines = new List<uint>();
            if (world.ESM == null)
                return lines;
            // The subtype is given as four characters. Example: "HELO" selects hello lines.
            uint subtype = Sig(subtypeFourCc);
            var subtypes = new Dictionary<uint, uint>();
            foreach (var line in world.ESM.GetRawQuestDialogue(questFormId))
                if (TopicSubtype(line.Topic, subtypes) == subtype)
                    lines.Add(line.Info);
            return lines;
        }

        public void Remove(uint player, Quests questIndex)
        {
            // Removes only the per-player entry for this pair.
            active.TryRemove((player, questIndex), out _);
            // Player 0 stands for the server, so its server-owned entry for the quest is cleared
            // too.
            if (player == 0)
                serverOwned.TryRemove(questIndex, out _);
        }

        /// <summary>
        /// Recurses into if bodies, else bodies and every else-if block. A statement matches when
        /// its text contains "SetStage(", ignoring case.
        /// </summary>
        internal static bool ContainsSetStage(IEnumerable<PapyrusStatement> statements)
        {
            return statements.Any(st =>
                (st.Text?.Contains("SetStage(", StringComparison.OrdinalIgnoreCase) ?? false) ||
                ContainsSetStage(st.Body) ||
                ContainsSetStage(st.ElseBody) ||
                st.ElseIfBlocks.Any(block => ContainsSetStage(block.Item2)));
        }

        /// <summary>
        /// Yields matching per-player storytellers, then public-event participants, then
        /// server-owned storytellers. Owner 0 and instance 0 match anything. Server-owned
        /// storytellers are not filtered by owner.
        /// </summary>
        private IEnumerable<StoryTeller> FindDebugStoryTellers(uint owningPlayer, uint questFormId, uint instanceId)
        {
            foreach (var pair in active.ToArray())
            {
                if (owningPlayer != 0 && pair.Key.Player != owningPlayer)
                    continue;
                if (pair.Value?.QuestFormID != questFormId || (instanceId != 0 && pair.Value.InstanceID != instanceId))
                    continue;
                yield return pair.Value;
            }
            foreach (var publicEvent in publicEvents.Values.ToArray())
            {
                foreach (var participant in publicEvent.ActiveParticipants)
                {
                    if ((owningPlayer != 0 && participant.OwningPlayer != owningPlayer) ||
                        participant.QuestFormID != questFormId ||
                        (instanceId != 0 && participant.InstanceID != instanceId))
                        continue;
                    yield return participant;
                }
            }
            foreach (var teller in serverOwned.Values.ToArray())
            {
                if (teller == null || teller.QuestFormID != questFormId || (instanceId != 0 && teller.InstanceID != instanceId))
                    continue;
                yield return teller;
            }
        }
    }
}
