/*
 * Drives a quest's stages from the world rather than from client reports. It polls the
 * authoritative inventory, the owner's location and equipped items, and the answers to challenge
 * message boxes, then calls SetStage when an authored alias script or link-graph rule is met. It
 * also spawns parsed encounter waves and respawn rules and tracks their actors' deaths. Quest
 * variables, the HUD block, objective batches and reward popups are handled here too. The parts
 * share CurrentStage, stagesDone, the armed-watch sets, activeWaveActors and
 * collectionExtraActors. Every polling timer re-checks Active and its target stage on each tick
 * and deletes itself once the stage is reached or made moot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Globalization;
using System.Diagnostics;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.StoryTeller
{
    /// <summary>
    /// The runtime for ONE quest, built from its decompiled Papyrus
    /// (<see cref="ScriptTranspiler"/>). It keeps no generic bits in code: everything a
    /// quest says — its stages, its objectives and their markers, its dialogue,
    /// its start, its rewards — is Papyrus:
    /// conditions parsed into the snapshot, actions executed from a generated
    /// script. The only quest-specific data here is what Papyrus references by
    /// FormID (an alias's reference, an overshoulder camera, a scene): taken
    /// from the snapshot when present, from the authored table in the generated
    /// script otherwise.
    ///
    /// ONE instance per quest, server-wide — quest state is the world, shared
    /// by everyone. Per-client delivery is the QuestManager's protocol work.
    /// </summary>
    public sealed partial class StoryTeller
    {
        /// <summary>
        /// Collects the item forms tied to one alias: the script's WatchedForms, the TargetObject
        /// of any MakeAliasRefForInv script on any alias whose TargetAlias points back at aliasId,
        /// and the alias definition's CreateObject. For example, WatchedForms {0x10, 0}, a
        /// MakeAliasRefForInv script aimed at this alias with TargetObject 0x20, and CreateObject
        /// 0x30 yield {0x10, 0x20, 0x30}.
        /// </summary>
        private HashSet<uint> InventoryItemsFor(uint aliasId, QuestAliasScript script)
        {
            // A new set is built from WatchedForms, so the additions below leave the script's own
            // collection unchanged.
            var items = new HashSet<uint>(script.WatchedForms);
            // Scripts of every alias are scanned, because the inventory-ref script is attached to
            // some other alias and names this one only through its TargetAlias property.
            foreach (var candidate in plan.AliasIdsWithScripts.SelectMany(plan.AliasScriptsFor))
            {
                if (candidate.Name?.Contains("MakeAliasRefForInv", StringComparison.OrdinalIgnoreCase) == true
                    && candidate.AliasProperties.TryGetValue("TargetAlias", out int targetAlias)
                    && targetAlias == (int)aliasId
                    && candidate.ObjectProperties.TryGetValue("TargetObject", out uint targetObject)
                    && targetObject != 0)
                {
                    items.Add(targetObject);
                }
            }
            // A missing alias definition or a null CreateObject fails the pattern and adds
            // nothing.
            if (plan.RefAliasDef(aliasId)?.CreateObject is uint createObject && createObject != 0) items.Add(createObject);
            // Zero can still arrive through WatchedForms; removing it means an unset form id never
            // matches.
            items.Remove(0u);
            return items;
        }

        /// <summary>
        /// For each OnItemRemoved or ContainerChangedFrom alias script whose stage is still ahead,
        /// a polling timer compares the held count of the alias's item between ticks and sets the
        /// stage as soon as that count falls.
        /// </summary>
        private void ArmInventoryRemovalWatches()
        {
            // OnItemRemoved fragments are observed through the authoritative
            // inventory instead of requiring client-supplied identifiers.
            foreach (var aliasId in plan.AliasIdsWithScripts)
            foreach (var script in plan.AliasScriptsFor(aliasId))
            {
                // Only scripts that set a stage and whose name carries one of the two event names
                // are watched.
                if (script.StageToSet == 0
                    || (script.Name?.Contains("OnItemRemoved", StringComparison.OrdinalIgnoreCase) != true
                        && script.Name?.Contains("ContainerChangedFrom", StringComparison.OrdinalIgnoreCase) != true))
                    continue;
                // A stage already passed or already done needs no watch.
                if (script.StageToSet <= CurrentStage || stagesDone.Contains(script.StageToSet)) continue;
                // armedInventoryWatches holds each script once, so calling this method again never
                // starts a second timer for the same script.
                if (!armedInventoryWatches.Add(script)) continue;
                // lastHeld belongs to this script's closure and stays null until the first tick,
                // so that first tick only records a baseline.
                long? lastHeld = null;
                world.TimerService.CreateTimer(1, owningId =>
                {
                    // The watch removes its own timer once the quest is inactive or the stage was
                    // reached some other way.
                    if (!Active || script.StageToSet <= CurrentStage || stagesDone.Contains(script.StageToSet))
                    {
                        world.TimerService.Delete(owningId);
                        return;
                    }
                    var owner = OwnerActor;
                    // The alias's filled entity id is the form looked up in the inventories below.
                    var formId = GetAliasEntityId(aliasId);
                    InventoryItemNetworkData item = null;
                    Server76.Logic.World.Classes.Actor holder = null;
                    if (owner != null && formId != 0)
                    {
                        item = owner.Inventory?.GetItem(formId);
                        if (item != null) holder = owner;
                        else
                        {
                            // When the owner does not hold the item, the speaker alias of this
                            // alias's dialogue topic is checked instead, and that inventory is the
                            // one compared.
                            var topic = plan.DialogueTopicForAlias(aliasId);
                            if (topic?.SpeakerAlias is int speakerAlias)
                            {
                                var speakerEntity = GetAliasEntityId((uint)speakerAlias);
                                if (speakerEntity != 0 && world.ActorManager.TryGetActor(speakerEntity, out var speaker))
                                {
                                    item = speaker.Inventory?.GetItem(formId);
                                    if (item != null) holder = speaker;
                                }
                            }
                        }
                    }
                    // An item no holder has counts as 0.
                    long currentCount = item?.Count ?? 0;
                    // The stage fires only on a drop from a positive baseline: 3 then 1 fires; 0
                    // then 0 does not; the first tick, with no baseline, never fires.
                    if (lastHeld is long previous && previous > 0 && currentCount < previous)
                    {
                        Logging.Write(LogLevel.Debug, "StoryTeller: {0} OnItemRemoved 0x{1:X} - `{2}'", QuestIndex, formId, script.Name);
                        SetStage(script.StageToSet);
                        world.TimerService.Delete(owningId);
                    }
                    // The baseline moves on every tick.
                    lastHeld = currentCount;
                }, true, true, false, 0);
            }
        }

        /// <summary>
        /// Sets the stage of the first OnEquipped alias script whose item set contains the equipped
        /// form and returns true. At most one stage is set per call, and false means no script
        /// matched.
        /// </summary>
        private bool TryAdvanceStageForEquippedAliasItem(uint itemFormId)
        {
            foreach (var aliasId in plan.AliasIdsWithScripts)
            foreach (var script in plan.AliasScriptsFor(aliasId))
            {
                // A script is skipped when its stage is done, when its TurnOffStage is reached or
                // done, or when its PreReqStage is neither reached nor done. For example, with
                // PreReqStage 20 and CurrentStage 10, the script is skipped unless 20 is in
                // stagesDone.
                if (script.Name?.Contains("OnEquipped", StringComparison.OrdinalIgnoreCase) != true
                    || script.StageToSet == 0 || stagesDone.Contains(script.StageToSet)
                    || (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage)))
                    || (script.PreReqStage != 0 && CurrentStage < script.PreReqStage && !stagesDone.Contains(script.PreReqStage)))
                    continue;
                // Membership uses the full alias item set, so an item made by CreateObject or
                // pointed at by MakeAliasRefForInv also counts.
                if (!InventoryItemsFor(aliasId, script).Contains(itemFormId)) continue;
                SetStage(script.StageToSet);
                return true;
            }
            return false;
        }

        /// <summary>
        /// ChallengeMessageOnActivate is authored alias state: the script reads
        /// the alias object/ref and checks either an inventory form or a luck
        /// special before SendCustomCompletionMessageAndSetStage. Keep it generic
        /// by executing those expression edges.
        /// </summary>
        private void TryRunChallengeMessage(uint aliasId, Server76.Logic.World.Classes.Actor player)
        {
            // The message box needs a live session to be shown at all.
            if (player?.Session == null) return;
            foreach (var script in plan.AliasScriptsFor(aliasId))
            {
                if (script.Name?.Contains("ChallengeMessageOnActivate", StringComparison.OrdinalIgnoreCase) != true
                    || script.ChallengeRows.Count == 0 || script.MessageToShow == 0) continue;
                // TurnOffStageSingle is tested only against stagesDone, while TurnOffStage below
                // also turns the script off once CurrentStage reaches it.
                int turnOffStage = script.IntValue("TurnOffStageSingle", 0);
                if (turnOffStage != 0 && stagesDone.Contains((ushort)turnOffStage)) continue;
                if (script.PreReqStage != 0 && CurrentStage < script.PreReqStage && !stagesDone.Contains(script.PreReqStage)) continue;
                if (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage))) continue;
                var rows = script.ChallengeRows;
                // The box gets at least 4 buttons, or the highest row button plus one; rows on
                // buttons 0, 1 and 5 give 6. The loop does not stop after a match, so each
                // qualifying script opens its own box.
                MessageBoxes.Show(world, player, script.MessageToShow, Math.Max(4, rows.Max(r => r.Button) + 1), (chooser, button) =>
                {
                    // A button with no row, or a quest that went inactive while the box was open,
                    // does nothing.
                    var row = rows.FirstOrDefault(r => r.Button == button);
                    if (!Active || row == null) return;
                    // A row that names neither an item nor a special passes outright.
                    bool passed = true;
                    if (row.ItemToCheck != 0)
                    {
                        // At least one item is always required: ItemCountNeeded 0 or 1 both need a
                        // count of 1.
                        passed = (chooser.Inventory?.GetItem(row.ItemToCheck)?.Count ?? 0) >= Math.Max(1, row.ItemCountNeeded);
                    }
                    else if (row.SpecialToCheck != 0)
                    {
                        chooser.TryGetDisplayValue(row.SpecialToCheck, out var value);
                        // The global is read through its GLOB index; with no global set, the
                        // threshold is 0.
                        var global = row.SpecialGlobal == 0 ? 0 : world.GlobalValues.GetValue((FormIndexLists.Globals)world.DataService.GetGLOBIndex(row.SpecialGlobal));
                        passed = value >= global;
                    }
                    var outcome = passed ? row.PassMessage : row.FailMessage;
                    // The pass or fail message is shown whenever it is set, even when no stage
                    // follows.
                    if (outcome != 0 && chooser.Session != null) world.ShowHUDMessage(chooser.Session, outcome);
                    // A stage is set only on a pass, only when StageOnPass lies strictly between 0
                    // and ushort.MaxValue, and only once it is not already done.
                    if (passed && row.StageOnPass is > 0 and < ushort.MaxValue && !stagesDone.Contains((ushort)row.StageOnPass))
                        SetStage((ushort)row.StageOnPass);
                }, null, QuestFormID, InstanceID, true);
            }
        }

        /// <summary>
        /// Arms location polling from two sources: alias scripts with WatchedLocations, and
        /// link-graph edges of the form Location enter Stage. Each watch polls the owner's location
        /// on a 2-unit timer and sets its stage once.
        /// </summary>
        private void ArmLocationWatches()
        {
            // A server-owned quest has no owner player whose location could be watched.
            if (ServerOwned) return;
            foreach (var aliasId in plan.AliasIdsWithScripts)
            foreach (var script in plan.AliasScriptsFor(aliasId))
            {
                // Scripts with no locations, no stage, or a stage already passed or done are not
                // armed.
                if (script.WatchedLocations.Count == 0 || script.StageToSet == 0
                    || script.StageToSet <= CurrentStage || stagesDone.Contains(script.StageToSet)) continue;
                // armedLocationWatches keeps this safe to call again without creating duplicate
                // timers.
                if (!armedLocationWatches.Add(script)) continue;
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} armed location watch {1} — {2} {3} location(s) sets stage {4}",
                    QuestIndex, script.Name, script.LocationWatchOnExit ? "leaving" : "entering",
                    script.WatchedLocations.Count, script.StageToSet);
                // This closure's own transition state: whether a baseline has been taken, and
                // whether the owner was inside at the last tick.
                bool transitionInitialized = false;
                bool wasInside = false;
                world.TimerService.CreateTimer(2, id =>
                {
                    // Besides a finished quest or a reached stage, a reached or done TurnOffStage
                    // also retires the watch.
                    if (!Active || Complete || Failed || script.StageToSet <= CurrentStage
                        || stagesDone.Contains(script.StageToSet)
                        || (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage))))
                    {
                        world.TimerService.Delete(id);
                        return;
                    }
                    var owner = OwnerActor;
                    // With no owner actor, the watch keeps polling instead of retiring.
                    if (owner == null) return;
                    bool inside = PlayerInsideWatchedLocation(owner, script.WatchedLocations);
                    // Transition mode fires on a change only. With LocationWatchOnExit, inside
                    // then outside fires; otherwise outside then inside fires. Every tick updates
                    // wasInside.
                    if (script.LocationWatchRequiresTransition)
                    {
                        if (!transitionInitialized)
                        {
                            transitionInitialized = true;
                            wasInside = inside;
                            return; // Never infer OnEnter from the initial action state.
                        }
                        bool transition = script.LocationWatchOnExit
                            ? wasInside && !inside
                            : !wasInside && inside;
                        wasInside = inside;
                        if (!transition) return;
                    }
                    else if (!inside) return;
                    // An unmet prerequisite keeps the watch armed and polling.
                    if (script.PreReqStage != 0 && CurrentStage < script.PreReqStage && !stagesDone.Contains(script.PreReqStage)) return;
                    // The timer is deleted before SetStage, so the watch fires only once.
                    world.TimerService.Delete(id);
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} location watch {1} tripped — setting authored stage {2}",
                        QuestIndex, script.Name, script.StageToSet);
                    SetStage(script.StageToSet);
                }, true, true, true, 0);
            }
            // Link-graph edges give a second source of enter-location rules, each armed once per
            // link.
            foreach (var link in plan.LinkGraph.Links)
            {
                if (link?.From == null || link.To == null
                    || !string.Equals(link.From.Type, "Location", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(link.Relation, "enter", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(link.To.Type, "Stage", StringComparison.OrdinalIgnoreCase)) continue;
                // The LCTN id is parsed as hex with any 0x or 0X prefix stripped, so "0x0012AB34"
                // and "0012AB34" both parse to the same form.
                var txt = (link.From.Id ?? string.Empty).Replace("0x", string.Empty).Replace("0X", string.Empty);
                if (!uint.TryParse(txt, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var watchedLctn)
                    || watchedLctn == 0) continue;
                // The stage id is parsed as decimal, and 0 or unparsable ids are skipped.
                if (!ushort.TryParse(link.To.Id, out var stageToSet) || stageToSet == 0) continue;
                // With AllowOutOfOrderStages, a link may still arm for a stage numbered below the
                // current one, as long as that stage is not done.
                if (!plan.LinkGraph.AllowOutOfOrderStages && stageToSet <= CurrentStage) continue;
                if (stagesDone.Contains(stageToSet)) continue;
                // armedLocationLinks holds each link object once.
                if (!armedLocationLinks.Add(link)) continue;
                // An unparsable or missing PreReqStage leaves 0, meaning no prerequisite.
                ushort.TryParse(link.PreReqStage, out var preReqStage);
                Logging.Write(LogLevel.Debug,
                    "StoryTeller: {0} armed location link — entering LCTN 0x{1:X8} sets stage {2}",
                    QuestIndex, watchedLctn, stageToSet);
                world.TimerService.CreateTimer(2, id =>
                {
                    if (!Active || Complete || Failed
                        || (!plan.LinkGraph.AllowOutOfOrderStages && stageToSet <= CurrentStage)
                        || stagesDone.Contains(stageToSet))
                    {
                        world.TimerService.Delete(id);
                        return;
                    }
                    // The prerequisite counts as met when it is done or, with out-of-order stages
                    // allowed, when CurrentStage has reached it. Otherwise the tick returns and
                    // the timer stays armed.
                    if (preReqStage != 0 && !stagesDone.Contains(preReqStage)
                        && (!plan.LinkGraph.AllowOutOfOrderStages || CurrentStage < preReqStage)) return;
                    var owner = OwnerActor;
                    if (owner != null) LogLinkLocationChange(owner);
                    // The single LCTN is matched through the owner's location parent chain, so
                    // standing in a child location also trips the link.
                    if (owner == null || !PlayerInsideWatchedLocation(owner, new[] { watchedLctn })) return;
                    world.TimerService.Delete(id);
                    Logging.Write(LogLevel.Debug,
                        "StoryTeller: {0} location link LCTN 0x{1:X8} tripped — setting stage {2}",
                        QuestIndex, watchedLctn, stageToSet);
                    SetStage(stageToSet);
                }, true, true, true, 0);
            }
        }

        /// <summary>
        /// Logs the player's current location as it changes, so a link watch
        /// that does not fire can be compared with the link's recorded LCTN.
        /// </summary>
        private void LogLinkLocationChange(Server76.Logic.World.Classes.Actor actor)
        {
            // lastLoggedLinkLocation is shared by every link timer of this quest, so each change
            // is logged once, not once per link.
            uint current = CurrentLocationAt(actor.LocationId, actor.Position);
            if (current == lastLoggedLinkLocation) return;
            lastLoggedLinkLocation = current;
            Logging.Write(LogLevel.Debug,
                "StoryTeller: {0} link-watch player location now LCTN 0x{1:X8} (locationId 0x{2:X8}, cell {3},{4})",
                QuestIndex, current, actor.LocationId, actor.CurrentCell.X, actor.CurrentCell.Y);
        }

        /// <summary>
        /// Starts an unscripted random encounter: a single parsed wave is
        /// spawned, then the parsed respawn rules are started.
        /// </summary>
        private void StartUnscriptedRandomEncounterRuntime()
        {
            // Runs only for an active random-encounter quest that has no quest script.
            if (!Active || !plan.IsRandomEncounterQuest || questScript != null) return;
            // A wave starts here only when the plan has exactly one wave and it has an id; plans
            // with several waves start none here.
            if (plan.EncounterWaves.Count == 1 && !string.IsNullOrWhiteSpace(plan.EncounterWaves[0].Id))
                StartEncounterWave(plan.EncounterWaves[0].Id);
            // Respawn rules start whether or not a wave was started.
            StartParsedRespawns();
        }

        internal void StartParsedRespawns()
        {
            // Each rule is started at most once, because StartDefaultRespawn records it in
            // startedRespawnRules.
            foreach (var rule in plan.RespawnRules) StartDefaultRespawn(rule);
        }

        private void StartDefaultRespawn(QuestRespawnRule rule)
        {
            // Adding to startedRespawnRules both blocks repeats and marks the rule live for the
            // death handlers in ArmDefaultRespawn.
            if (rule == null || !startedRespawnRules.Add(rule)) return;
            // When the rule names a SpawnStage the quest defines and has not reached, the quest
            // moves to that stage before spawning.
            if (rule.SpawnStage != 0 && CurrentStage < rule.SpawnStage && DefinesStage(rule.SpawnStage)) SetStage(rule.SpawnStage);
            // The spawn-area alias must be fillable from the plan, and its entity must resolve to
            // a position, or nothing spawns.
            if (!TryFillAliasFromPlan((uint)rule.SpawnAreaAlias)) return;
            var spawn = ResolvePosition(GetAliasEntityId((uint)rule.SpawnAreaAlias));
            if (spawn == null) return;
            // Actors spawn at the owner's location id, or at Appalachia when there is no owner.
            var actors = EncounterWaveSpawner.SpawnExplicit(world, rule.ActorBases, spawn.Value, OwnerActor?.LocationId ?? WorldStateService.Appalachia, rule.Count, rule.RadiusMin, rule.RadiusMax);
            if (actors.Count == 0) return;
            // A negative CollectionAlias means no collection. Otherwise the collection list is
            // replaced by these actors and the alias is filled with the first one.
            if (rule.CollectionAlias >= 0)
            {
                uint collection = (uint)rule.CollectionAlias;
                collectionExtraActors[collection] = actors.Select(actor => actor.EntityId).ToList();
                FillAlias(collection, actors[0].EntityId, 0, 0);
            }
            // Every spawned actor gets its own death hook, so each death brings exactly one
            // replacement.
            foreach (var actor in actors) ArmDefaultRespawn(rule, actor);
            Logging.Write(LogLevel.Debug, "StoryTeller: {0} DefaultSimpleRespawn spawned {1} actor(s) for collection 0x{2:X}", QuestIndex, actors.Count, rule.CollectionAlias);
        }

        private void ArmDefaultRespawn(QuestRespawnRule rule, Server76.Logic.World.Classes.Actor actor)
        {
            // On death, a replacement is scheduled after 15 timer units, but only while the quest
            // is active and the rule is still in startedRespawnRules.
            actor.OnDeath += _ => { if (Active && startedRespawnRules.Contains(rule)) world.TimerService.CreateTimer(15, _ => RespawnOneDefaultActor(rule), false, true, false, 0); };
        }

        private void RespawnOneDefaultActor(QuestRespawnRule rule)
        {
            if (!Active || !TryFillAliasFromPlan((uint)rule.SpawnAreaAlias)) return;
            var spawn = ResolvePosition(GetAliasEntityId((uint)rule.SpawnAreaAlias));
            if (spawn == null) return;
            // Spawns one actor with the rule's bases and radius.
            var actors = EncounterWaveSpawner.SpawnExplicit(world, rule.ActorBases, spawn.Value, OwnerActor?.LocationId ?? WorldStateService.Appalachia, 1, rule.RadiusMin, rule.RadiusMax);
            var actor = actors.FirstOrDefault();
            if (actor == null) return;
            if (rule.CollectionAlias >= 0)
            {
                uint collection = (uint)rule.CollectionAlias;
                // The collection list is created when no earlier spawn made one.
                if (!collectionExtraActors.TryGetValue(collection, out var members)) collectionExtraActors[collection] = members = new();
                // Dead, deleted or vanished members are pruned before the replacement is added, so
                // the list tracks only live actors.
                members.RemoveAll(id => !world.ActorManager.TryGetActor(id, out var same) || same.IsDead || same.Deleted);
                members.Add(actor.EntityId);
            }
            // The replacement is armed in turn, so the respawn chain lasts as long as the quest is
            // active.
            ArmDefaultRespawn(rule, actor);
        }

        /// <summary>
        /// Materializes a parsed wave at its spawn-area alias (or the owner's
        /// position) and subscribes its actors' deaths to the wave state machine.
        /// Returns <c>false</c> (no synthetic NPC) when unresolved.
        /// </summary>
        public bool StartEncounterWave(string waveId, ushort endStageOverride = 0,
            Action<Server76.Logic.World.Classes.Actor> onActorDeath = null,
            Action onWaveCleared = null,
            Action<IReadOnlyList<Server76.Logic.World.Classes.Actor>> onWaveSpawned = null)
        {
            // An unknown wave id is logged and returns false.
            var wave = plan.WaveById(waveId);
            if (wave == null)
            {
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} has no encounter wave '{1}'", QuestIndex, waveId);
                return false;
            }
            // A wave already on the ground returns true without spawning again.
            if (activeWaveActors.ContainsKey(wave.Id)) return true; // wave already on the ground
            Vector3? origin = null;
            // The origin is the spawn-area alias's entity when that alias fills to an id other
            // than 0 or uint.MaxValue; otherwise it is the owner's position. If neither exists,
            // the method returns false.
            if (wave.SpawnAreaAlias >= 0 && TryFillAliasFromPlan((uint)wave.SpawnAreaAlias)
                && aliases.TryGetValue((uint)wave.SpawnAreaAlias, out var area)
                && area.EntityId != 0 && area.EntityId != uint.MaxValue)
                origin = ResolvePosition(area.EntityId);
            origin ??= OwnerActor?.Position;
            if (origin == null) return false;

            // An explicit override always wins. Without one, a quest with an AssaultRule keeps the
            // end stage at 0, leaving completion to CheckAssaultCompletion; other quests use the
            // wave's StageToSetAtEnd.
            if (plan.AssaultRule != null && endStageOverride == 0) endStageOverride = 0;
            else if (endStageOverride == 0) endStageOverride = wave.StageToSetAtEnd;
            var spawned = new List<uint>();
            var location = OwnerActor?.LocationId ?? WorldStateService.Appalachia;
            foreach (var actor in EncounterWaveSpawner.Spawn(world, wave, origin.Value, location, null, true, 0))
            {
                spawned.Add(actor.EntityId);
                // Deaths are subscribed only when some reaction exists: an end stage, a callback,
                // or an assault rule.
                if (endStageOverride != 0
                    || onActorDeath != null || onWaveCleared != null || plan.AssaultRule != null)
                {
                    ushort stageAtEnd = endStageOverride;
                    var currentWaveId = wave.Id;
                    SubscribeWaveDeath(actor, deadActor =>
                    {
                        // A death counts only while activeWaveActors still maps this wave id to
                        // this exact list. After EndConfiguredEncounterWave or a later spawn of
                        // the same id, deaths of older actors are ignored.
                        if (!activeWaveActors.TryGetValue(currentWaveId, out var live) || !ReferenceEquals(live, spawned)) return;
                        onActorDeath?.Invoke(deadActor);
                        // Threshold and end-stage values are taken from this wave and this call.
                        OnWaveActorDeath(currentWaveId, stageAtEnd, wave.AttackersRemainingThreshold, wave.StageToSetOnThreshold, onWaveCleared);
                        // Re-check assault completion at each death.
                        if (Active && plan.AssaultRule != null)
                        { CheckAssaultCompletion(); }
                    });
                }
            }
            // When nothing spawned, nothing is registered and the caller gets false.
            if (spawned.Count == 0) return false;
            if (wave.WaveRefCollectionAlias >= 0)
            {
                uint collection = (uint)wave.WaveRefCollectionAlias;
                if (!collectionExtraActors.TryGetValue(collection, out var members))
                    collectionExtraActors[collection] = members = new List<uint>();
                // Spawned ids are appended to the collection without duplicating ids already
                // listed.
                members.AddRange(spawned.Where(id => !members.Contains(id)));
                // The collection alias is filled with the first spawned actor only when it is
                // empty or holds uint.MaxValue.
                if (GetAliasEntityId(collection) is 0 or uint.MaxValue) FillAlias(collection, spawned[0], 0, 0);
                foreach (uint id in spawned) ApplyAliasActorPackages(collection, id);
            }
            // Registering the list is what activates the death guard above.
            activeWaveActors[wave.Id] = spawned;
            // The callback receives the actors that can still be looked up by id; any that cannot
            // are dropped.
            onWaveSpawned?.Invoke(spawned
                .Select(id => world.ActorManager.TryGetActor(id, out var actor) ? actor : null)
                .Where(actor => actor != null).ToList());
            Logging.Write(LogLevel.Debug, "StoryTeller: {0} wave '{1}' spawned {2} actor(s) at {3} (end stage {4})",
                QuestIndex, wave.Id, spawned.Count, origin.Value, endStageOverride);
            return true;
        }

        /// <summary>
        /// OnDeathCallback: bridge one authored actor's death to the wave
        /// state machine with its reference captured.
        /// </summary>
        internal static void SubscribeWaveDeath(Server76.Logic.World.Classes.Actor victim,
            Action<Server76.Logic.World.Classes.Actor> onDeath)
            => victim.OnDeath += _ => onDeath(victim);

        /// <summary>
        /// Starts configured encounter wave n by index. A wave that needs
        /// encounter-system creature selection is skipped, never substituted.
        /// </summary>
        public bool StartConfiguredEncounterWave(int index)
        {
            // Out-of-range indexes return false.
            if (index < 0 || index >= plan.ConfiguredEncounterWaves.Count) return false;
            var wave = plan.ConfiguredEncounterWaves[index];
            // A Papyrus creature-selection wave must remain on the encounter
            // system; an NPC substitution would hide that the real selector
            // did not run.
            if (wave.EncounterTypeKeyword == 0)
            {
                Logging.Write(LogLevel.Error,
                    "Papyrus wave {0}[{1}] needs encounter-system creature selection; no arbitrary NPC will be substituted.",
                    QuestIndex, index);
                return false;
            }
            // A configured wave that has a keyword starts like any parsed wave.
            return StartEncounterWave(wave.Id);
        }

        /// <summary>
        /// Dropping the entry turns the wave's pending death handlers into no-ops and lets the same
        /// id be started again.
        /// </summary>
        public void EndConfiguredEncounterWave(string waveId) => activeWaveActors.Remove(waveId);

        /// <summary>
        /// Counts the wave's live members after each death, sets the threshold stage once few
        /// enough remain, and on a full clear unregisters the wave, runs the callback and sets the
        /// end stage.
        /// </summary>
        private void OnWaveActorDeath(string waveId, ushort endStage,
            int attackersRemainingThreshold, ushort stageAtThreshold, Action onWaveCleared = null)
        {
            if (!Active || !activeWaveActors.TryGetValue(waveId, out var wave)) return;
            int alive = 0;
            // Members that are dead, deleted or no longer found are not counted as alive.
            foreach (var entity in wave)
                if (world.ActorManager.TryGetActor(entity, out var victim) && !victim.IsDead && !victim.Deleted) alive++;
            // AttackersRemainingThreshold: the authored stage set once few
            // enough attackers remain alive.
            if (attackersRemainingThreshold > 0 && stageAtThreshold != 0
                && alive <= attackersRemainingThreshold && !stagesDone.Contains(stageAtThreshold))
            {
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} wave '{1}' reached {2} remaining actor(s) — setting stage {3}",
                    QuestIndex, waveId, alive, stageAtThreshold);
                SetStage(stageAtThreshold);
            }
            // Only a fully cleared wave goes further.
            if (alive != 0) return;
            // The entry is removed before the callback, so a callback that restarts the same wave
            // is not stopped by the already-on-the-ground check.
            activeWaveActors.Remove(waveId);
            onWaveCleared?.Invoke();
            // The end stage is set only when it is ahead of CurrentStage and not yet done.
            if (endStage != 0 && endStage > CurrentStage && !stagesDone.Contains(endStage))
            {
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} wave '{1}' cleared — setting stage {2}", QuestIndex, waveId, endStage);
                SetStage(endStage);
            }
        }

        /// <summary>
        /// True when the player's current location is — at any depth of its
        /// parent chain — one of the watched LCTN forms. Bounded: a
        /// malformed parent chain cannot loop forever.
        /// </summary>
        private bool PlayerInsideWatchedLocation(Server76.Logic.World.Classes.Actor actor,
            IReadOnlyCollection<uint> watchedLocations)
        {
            // The walk is capped at 8 levels and ends at location 0. For a chain A, B, C with C
            // watched, the match is found at depth 2.
            uint location = CurrentLocationAt(actor.LocationId, actor.Position);
            for (int depth = 0; depth < 8 && location != 0; depth++)
            {
                if (watchedLocations.Contains(location)) return true;
                // A missing data service or LCTN record gives parent 0, which ends the walk.
                uint parent = world.DataService?.Get<LCTN>(location)?.Parentlocation ?? 0;
                // A location that is its own parent ends the walk at once.
                if (parent == location) break;
                location = parent;
            }
            return false;
        }

        /// <summary>set a quest global this instance reads.</summary>
        public void SetGlobal(uint formId, float value)
        {
            // Any earlier entry for the form is removed first, so each form keeps one value in the
            // list.
            globals.RemoveAll(global => global.FormID == formId);
            globals.Add(new GlobalValue { FormID = formId, Value = value });
        }

        /// <summary>
        /// Shares the upsert path with the batch form.
        /// </summary>
        public void SetTextVariable(uint id, float value) => UpsertTextVariable(id, value);

        public void SetTextVariables(System.Collections.Generic.IEnumerable<TextVarVal> values)
        {
            // A null batch is ignored.
            if (values == null) return;
            foreach (var value in values) UpsertTextVariable(value.Id, value.Value);
        }

        /// <summary>
        /// Updates an existing variable in place, or adds a new one and re-sorts, so textVars stays
        /// ordered by id.
        /// </summary>
        private void UpsertTextVariable(uint id, float value)
        {
            var existing = textVars.FirstOrDefault(t => t.Id == id);
            if (existing != null) { existing.Value = value; return; }
            textVars.Add(new TextVarVal { Id = id, Value = value });
            textVars.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        /// <summary>
        /// Push the quest HUD block to the owner: stage, aliases and var* values.
        /// </summary>
        public void RefreshHud(ushort? stage = null, uint time = 0, IEnumerable<TextVarVal> values = null)
        {
            // Only an active HUD quest with an owner gets an update.
            if (!Active || Owner == null || !IsHudQuest) return;
            // Supplied values are merged before the push, so this call sends them.
            if (values != null) SetTextVariables(values);
            // A supplied stage passes through SnapStage before it becomes CurrentStage.
            if (stage is ushort current) CurrentStage = SnapStage(current);
            world.QuestManager.SetHUDQuestText(InstanceID, QuestIndex, Owner,
                NoObjectiveIndex, 32626, 0, time, AliasList(), textVars, null, CurrentStage, null);
        }

        /// <summary>
        /// Batched changes to the tracked objective list. Undefined objectives
        /// are dropped; completed or failed rows lose their targets, displayed
        /// rows get their aliases filled and their targets added.
        /// </summary>
        public void SetObjectiveBatch(List<short> eventTypes, List<short> indices, List<short> states,
            byte announceState = 0, bool timer = false, uint time = 0, byte progressMeter = 0xFF, bool incrementingTimer = false)
        {
            // Any null list or an inactive quest cancels the whole batch.
            if (!Active || eventTypes == null || indices == null || states == null) return;
            // Only as many rows as the shortest list are processed; counts of 3, 2 and 3 process 2
            // rows.
            int n = Math.Min(eventTypes.Count, Math.Min(indices.Count, states.Count));
            var completed = new List<short>();
            var displayed = new List<short>();
            for (int i = 0; i < n; i++)
            {
                short objective = indices[i];
                var state = (QuestObjectiveState)(byte)states[i];
                // Filtering happens only when validObjectives is non-empty, and objectives at or
                // below 0 are never filtered.
                if (validObjectives.Count > 0 && objective > 0 && !validObjectives.Contains((ushort)objective))
                {
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} dropping undefined objective {1} (not in QUST)", QuestIndex, objective);
                    continue;
                }
                objectiveStates[objective] = state;
                // A Completed or Failed flag takes priority over Displayed when a row sets both.
                if (state.HasFlag(QuestObjectiveState.Completed) || state.HasFlag(QuestObjectiveState.Failed)) completed.Add(objective);
                else if (state.HasFlag(QuestObjectiveState.Displayed))
                {
                    EnsureObjectiveAliasesFilled(objective);
                    displayed.Add(objective);
                }
            }
            // The batch goes out before markers change, and server-owned quests stop here with no
            // target updates.
            EmitObjectiveBatch(eventTypes, indices, states, announceState, timer, time, progressMeter, incrementingTimer);
            if (ServerOwned) return;
            // Completed and failed objectives lose their targets, and displayed ones then gain
            // theirs.
            foreach (var objective in completed) RemoveObjectiveTargets(objective);
            foreach (var objective in displayed)
            {
                AddObjectiveTargets(objective);
            }
        }

        /// <summary>
        /// Delivers reward items, currency and XP to the owner as one reward popup.
        /// </summary>
        public void SendRewardItems(List<RewardItem> rewards, List<CurrencyItem> currency = null, uint xp = 0)
        {
            // Null lists become empty, so the emptiness check below covers every case.
            rewards ??= new List<RewardItem>();
            currency ??= new List<CurrencyItem>();
            // Nothing is sent when the quest is inactive or server-owned, when there is no owner,
            // or when rewards, currency and XP are all empty.
            if (!Active || ServerOwned || OwnerActor == null
                || (rewards.Count == 0 && currency.Count == 0 && xp == 0)) return;
            var owner = OwnerActor;
            // rewardPopupPending stays true until the delivery callback ends; the finally block
            // clears it even if InvokeQuest throws.
            rewardPopupPending = true;
            // Stage, flags and aliases are captured now, so a popup delivered later still shows
            // the state at the time of this call.
            ushort stage = CurrentStage;
            QuestFlags flags = Flags;
            var aliasList = AliasList();
            world.QuestManager.DeliverRewardPopup(owner, () =>
            {
                try
                {
                    world.QuestManager.InvokeQuest(
                        owner, InstanceID, QuestIndex, stage, flags,
                        0, 0x0B, 0,
                        0, false, false, NoLogStage, 0, NoObjectiveIndex,
                        aliasList, false, 0, false, null,
                        rewards, currency, null, null, xp);
                }
                finally { rewardPopupPending = false; }
            });
        }

        /// <summary>
        /// Completion and failure both go through Finish; only the flag passed differs.
        /// </summary>
        public void CompleteQuest() => Finish(false);

        public void FailQuest() => Finish(true);

        /// <summary>
        /// Stops an active quest, removing its instance and sending completion.
        /// </summary>
        public void StopQuest()
        {
            // Shutdown runs only for an active quest, so stopping twice does nothing.
            if (Active) Shutdown(true, true);
        }
    }
}
