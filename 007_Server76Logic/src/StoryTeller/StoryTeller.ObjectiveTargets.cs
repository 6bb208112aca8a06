/*
 * Turns a quest's objective and alias state into map target markers, and plays simple scenes that
 * move the quest through its stages. AddObjectiveTargets gathers entity ids for a displayed
 * objective from its active target aliases and from the quest script. It finds a position for each
 * entity, builds one Target, stores it in both objectiveTargets and questTargets, and sends it.
 * RemoveObjectiveTargets undoes those three steps. Target aliases come from plan.TargetAliasesFor,
 * minus retiredTargetAliases, with EvaluateWorldCondition answering distance and same-location
 * conditions. An alias activation can start a scene whose callback, CompleteScene, sets its
 * completion stage and may chain one more stage.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class StoryTeller
    {
        /// <summary>
        /// Only impacts by the owning player's actor are forwarded, and only while the quest is
        /// active. A null questScript makes the comparison with true fail, so the method returns
        /// false.
        /// </summary>
        public bool NotifyProjectileImpact(Actor actor, uint itemFormId, Vector3 position, uint locationId)
        {
            if (!Active || actor == null || actor.EntityId != OwningPlayer)
                return false;

            return questScript?.HandleStoryProjectileImpact(actor, itemFormId, position, locationId) == true;
        }

        private bool TryPlayNextSimpleSceneForAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            // Only "activated" and "terminal" events can start a scene, and container aliases
            // never do.
            if ((kind != "activated" && kind != "terminal") || IsContainerAlias(aliasId))
                return false;
            // Comparing with false means a null questScript does not block scenes; only an
            // explicit false does.
            if (questScript?.PlaysSimpleScenesOnActivation == false)
                return false;
            // NextStageMentioning already returns only stages after CurrentStage. So for a
            // timeclock alias, any later stage whose log text mentions clothing terms suppresses
            // the scene.
            if (plan.AliasName(aliasId).Contains("timeclock", StringComparison.OrdinalIgnoreCase))
            {
                ushort? uniformStage = NextStageMentioning("uniform", "outfit", "clothes", "wear", "equip");
                if (uniformStage.HasValue && uniformStage.Value > CurrentStage)
                    return false;
            }

            // An actorEntityId of 0 falls back to the owner. Without a session no scene can be
            // shown.
            Actor? actor = actorEntityId != 0 ? world.ActorManager.GetActor(actorEntityId) : OwnerActor;
            if (actor?.Session == null)
                return false;

            (SCEN Scene, ushort CompletionStage) scene = plan.ScenesCompletingAfter(CurrentStage)
                .Select(s => (Scene: s, CompletionStage: SceneCompletionStageAfter(s, CurrentStage)))
                .Where(s => s.CompletionStage > CurrentStage && HasSimpleDialogue(s.Scene))
                .OrderBy(s => s.CompletionStage)
                .FirstOrDefault();
            // The query keeps scenes whose first completion stage lies past CurrentStage and that
            // have dialogue with a topic, then takes the earliest. With CurrentStage 10 and
            // candidates completing at 30 and 20, the 20 scene wins. When none qualify, the
            // default tuple has a null Scene.
            if (scene.Scene == null) return false;

            // The speaker is the target entity, then the actor entity, then the resolved actor's
            // own id. 0 and uint.MaxValue both count as absent at each step.
            uint speaker = targetEntityId != 0 && targetEntityId != uint.MaxValue ? targetEntityId : actorEntityId;
            if (speaker == 0 || speaker == uint.MaxValue)
                speaker = actor.EntityId;
            // The callback captures this scene and its completion stage, so finishing the scene
            // sets exactly the stage chosen here.
            bool played = world.DialogueManager.PlaySimpleScene(
                actor.Session,
                speaker,
                scene.Scene,
                () => CompleteScene(scene.Scene, scene.CompletionStage));
            if (played)
            {
                Logging.Write(LogLevel.Debug,
                    "StoryTeller: {0} alias 0x{1:X} {2} started scene 0x{3:X8}; completion stage {4}",
                    QuestIndex, aliasId, kind, scene.Scene.FormID, scene.CompletionStage);
            }
            return played;
        }

        private void CompleteScene(SCEN? scene, ushort completionStage)
        {
            // A completion stage of 0 means no later stage was found, so nothing is set.
            if (!Active || scene == null || completionStage == 0)
                return;
            SetStage(completionStage, true);
            // After the completion stage is set, its log text may direct one further stage.
            AdvanceCommentDirectedStage(completionStage);
        }

        private void AdvanceCommentDirectedStage(ushort stage)
        {
            // The next valid stage is the smallest one above this stage. FirstOrDefault yields 0
            // when none exists, and that cannot be a real next stage because every candidate is
            // greater than stage.
            ushort next = validStages.Where(s => s > stage).OrderBy(s => s).FirstOrDefault();
            if (next == 0) return;
            // Note, Comments and LogEntry of every log entry of this stage are joined into one
            // text, skipping blank parts.
            string comments = string.Join(" ", def?.Stages?
                .Where(s => s.StageIndex == stage)
                .SelectMany(s => s.LogEntries ?? new())
                .SelectMany(l => new[] { l.Note, l.Comments, l.LogEntry })
                .Where(s => !string.IsNullOrWhiteSpace(s)) ?? Enumerable.Empty<string>());
            // Matching is a case-insensitive substring test. With stage 20 and next 30, text such
            // as "set stage to 30" or "go to stage 30" advances to 30.
            if (comments.Contains($"stage to {next}", StringComparison.OrdinalIgnoreCase) ||
                comments.Contains($"stage {next}", StringComparison.OrdinalIgnoreCase))
            {
                Logging.Write(LogLevel.Debug,
                    "StoryTeller: {0} stage {1} comment directs next stage {2}; advancing",
                    QuestIndex, stage, next);
                SetStage(next, true);
            }
        }

        /// <summary>
        /// Returns the first stage after CurrentStage whose joined log text contains any of the
        /// terms, ignoring case. It returns null when def or its Stages are null or nothing
        /// matches.
        /// </summary>
        private ushort? NextStageMentioning(params string[] terms) =>
            def?.Stages?.Where(s => s.StageIndex > CurrentStage)
                .OrderBy(s => s.StageIndex)
                .FirstOrDefault(s =>
                {
                    string text = string.Join(" ", (s.LogEntries ?? new()).SelectMany(l => new[] { l.Note, l.Comments, l.LogEntry })
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                    return terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
                })
                ?.StageIndex;

        /// <summary>
        /// A scene counts as simple when at least one Dialogue action carries a nonzero topic. A
        /// null scene or action list yields false.
        /// </summary>
        private static bool HasSimpleDialogue(SCEN scene) =>
            scene?.Actions?.Any(a => a.Type == SceneActionType.Dialogue &&
                (a.DialogueActionPayload?.Topic ?? 0) != 0) == true;

        /// <summary>
        /// Uses the lowest phase ParentStageOnCompletion above stage. Failing that, it uses the
        /// scene's OnEnd stage if that is above stage, and otherwise returns 0. Example: stage 10
        /// with phase stages 5, 40 and 20 gives 20.
        /// </summary>
        private static ushort SceneCompletionStageAfter(SCEN scene, ushort stage)
        {
            ushort completionStage = scene?.PhaseList?.Where(p => p.ParentStageOnCompletion > stage)
                .Select(p => (ushort)p.ParentStageOnCompletion)
                .OrderBy(s => s)
                .FirstOrDefault() ?? 0;
            if (completionStage != 0) return completionStage;
            int? onEnd = scene?.SetParentQuestStage?.OnEnd;
            if (onEnd.GetValueOrDefault() > stage)
                return scene.SetParentQuestStage.OnEnd;
            return 0;
        }

        /// <summary>
        /// Displayed, incomplete objectives whose target collection references the alias.
        /// </summary>
        internal IReadOnlyCollection<short> ActiveObjectivesTargeting(uint aliasId)
        {
            // An objective qualifies while it is Displayed but neither Completed nor Failed, and
            // this alias is among its currently active target aliases.
            return objectiveStates
                .Where(kv => kv.Value.HasFlag(QuestObjectiveState.Displayed)
                              && !kv.Value.HasFlag(QuestObjectiveState.Completed)
                              && !kv.Value.HasFlag(QuestObjectiveState.Failed)
                              && ActiveTargetAliasesFor(kv.Key).Contains((int)aliasId))
                .Select(kv => kv.Key).ToList();
        }

        /// <summary>
        /// Uses the same state test as ActiveObjectivesTargeting, without the alias filter.
        /// </summary>
        internal IReadOnlyCollection<short> ActiveDisplayedObjectives()
        {
            return objectiveStates
                .Where(kv => kv.Value.HasFlag(QuestObjectiveState.Displayed)
                              && !kv.Value.HasFlag(QuestObjectiveState.Completed)
                              && !kv.Value.HasFlag(QuestObjectiveState.Failed))
                .Select(kv => kv.Key).ToList();
        }

        private IReadOnlyList<int> ActiveTargetAliasesFor(short objective)
        {
            // Negative objective indexes have no target aliases.
            if (objective < 0)
                return Array.Empty<int>();
            // Only non-negative alias values are checked against the retired set; negative entries
            // pass through unchanged. EvaluateWorldCondition answers world conditions for the
            // plan.
            return plan.TargetAliasesFor((ushort)objective, CurrentStage, stagesDone, Active, Complete, EvaluateWorldCondition)
                .Where(alias => alias < 0 || !retiredTargetAliases.Contains((uint)alias))
                .ToList();
        }

        /// <summary>
        /// A refresh happens only when the alias is newly retired, so retiring it again does
        /// nothing.
        /// </summary>
        internal void RetireObjectiveTargetAlias(short objective, uint aliasId)
        { if (retiredTargetAliases.Add(aliasId)) RefreshObjectiveTargets(objective); }

        private float? EvaluateWorldCondition(CTDA.ConditionsStruct c)
        {
            // Only two functions are evaluated here. Every other function returns null.
            switch ((PapyrusFunctionIndex)c.Function)
            {
                // When Runon is 5 and Paramthree names an alias whose actor exists, distance is
                // measured from that actor, otherwise from the owner. The result is null with no
                // source actor and 0 when no display value is available.
                case PapyrusFunctionIndex.GetDistance:
                { Actor? source = c.Runon == 5 &&
                    aliases.TryGetValue((uint)c.Paramthree, out Alias? distanceAlias) &&
                    world.ActorManager.TryGetActor(distanceAlias.EntityId, out Actor? distanceActor)
                        ? distanceActor : OwnerActor;
                    if (source is null) return null;
                    return source.TryGetDisplayValue(c.Paramone, out float distance) ? distance : 0f; }
                case PapyrusFunctionIndex.IsEntityInSamePackageLocation:
                    // Only the form with Paramtwo 0 is handled. The result is 1 or 0, or null when
                    // either location is unknown.
                    if (c.Paramtwo != 0) return null;
                    bool? sameLocation = OwnerInSameCurrentLocationAsAlias(c.Paramone);
                    return sameLocation.HasValue ? sameLocation.Value ? 1f : 0f : null;
                default: return null;
            }
        }

        private bool? OwnerInSameCurrentLocationAsAlias(uint aliasId)
        {
            // Returns null when there is no owner, the alias is unknown, or the alias is unfilled
            // (0 or uint.MaxValue).
            if (OwnerActor == null || !aliases.TryGetValue(aliasId, out Alias? alias) ||
                alias.EntityId == 0 || alias.EntityId == uint.MaxValue)
                return null;
            uint otherLocation = CurrentLocationOfEntity(alias.EntityId);
            uint ownerLocation = CurrentLocationAt(OwnerActor.LocationId, OwnerActor.Position);
            // When either location resolves to 0 the answer is null, so an unknown location is
            // never reported as a mismatch.
            return otherLocation != 0 && ownerLocation != 0 ? otherLocation == ownerLocation : null;
        }

        /// <summary>
        /// A referenced object's current authored location: loaded entity data,
        /// otherwise its persisted ESM location override, otherwise the location
        /// of its parent cell.
        /// </summary>
        private uint CurrentLocationOfEntity(uint entityId)
        {
            // A loaded entity's live location and position take priority over authored data.
            if (ResolveEntity(entityId) is { } live)
                return CurrentLocationAt(live.LocationId, live.Position);
            if (world.ESM?.GetRawForm(entityId) is TESObjectREFR raw)
            {
                // The XLCN location stored on the reference overrides the location of its parent
                // cell.
                uint location = raw.GetFormId("XLCN").GetValueOrDefault();
                return location != 0 ? location : CellLocation(raw.SourceNode.ParentObjectFormId);
            }
            return 0;
        }

        private uint CurrentLocationAt(uint locationId, Vector3 position)
        {
            // A nonzero location other than Appalachia is treated as a cell id, possibly
            // instanced, whose authored location is used. Otherwise the exterior grid cell under
            // the position supplies it.
            if (locationId != 0 && locationId != WorldStateService.Appalachia)
                return CellLocation(ResolveInstancedParentCell(locationId));

            var grid = position.ToCell();
            return world.ESM?.GetExteriorCellAtGrid(grid.X, grid.Y)?.Location ?? 0;
        }

        private uint ResolveInstancedParentCell(uint locationId)
        {
            // Only ids in the 0xFC000000–0xFC7FFFFF range are looked up as instanced cells.
            if (locationId < 0xFC000000U || locationId > 0xFC7FFFFFU)
                return locationId;

            // The lookup key clears the low 14 bits, so 0xFC004005 looks up 0xFC004000. Unknown
            // instances return the id unchanged.
            return world.CellManager.instancedCells.TryGetValue(locationId & 0xFFFFC000U, out InstancedCell? cell)
                ? cell.ParentCell
                : locationId;
        }

        private uint CellLocation(uint cellFormId)
        {
            if (cellFormId == 0)
                return 0;

            // The cell is read from the ESM first, then from the data service.
            var cell = world.ESM?.GetRawTyped<CELL>(cellFormId, "CELL")
                       ?? world.DataService?.Get<CELL>(cellFormId);
            return cell?.Location ?? 0;
        }

        private List<Alias> AliasList() => aliases.Values.ToList();

        internal void SetObjectiveTargetReferences(short objective, IEnumerable<uint> references)
        {
            // This replaces any earlier list for the objective. It drops 0 and uint.MaxValue and
            // removes duplicates, and a null sequence clears the list.
            runtimeObjectiveTargetReferences[objective] = (references ?? Enumerable.Empty<uint>())
                .Where(value => value != 0 && value != uint.MaxValue)
                .Distinct()
                .ToList();
            RefreshObjectiveTargets(objective);
        }

        private void AddObjectiveTargets(short index)
        {
            // An objective that already has a target is skipped, so changing its markers requires
            // removing the target first.
            if (Owner == null || objectiveTargets.ContainsKey(index)) return;
            // Records the sorted alias set as text. For example, aliases 7, -1 and 3 become
            // "-1,3,7".
            emittedTargetAliasKeys[index] = string.Join(",", ActiveTargetAliasesFor(index).OrderBy(a => a));

            var targetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>();
            var seenReferenceIds = new HashSet<uint>();
            // Negative alias values cannot be filled and are dropped. The quest script may add
            // extra aliases, and Distinct removes repeats.
            var candidateAliases = ActiveTargetAliasesFor(index).Where(alias => alias >= 0).Select(alias => (uint)alias).ToList();
            candidateAliases.AddRange(questScript?.AdditionalStoryTargetAliases(index) ?? Enumerable.Empty<uint>());
            foreach (uint aliasId in candidateAliases.Distinct())
            {
                // Fills the alias from the plan first, so its entity can be read below.
                TryFillAliasFromPlan(aliasId);
                // Location collection references come first. The alias's own filled entity is used
                // only when there are none.
                var references = LocationCollectionReferences(aliasId).ToList();
                if (references.Count == 0 && aliases.TryGetValue(aliasId, out Alias? alias) &&
                    alias.EntityId != 0 && alias.EntityId != uint.MaxValue)
                    references.Add(alias.EntityId);
                Server76.Logic.ESM.Signatures.RefAlias? aliasDef = plan.RefAliasDef(aliasId);
                // A CreateAtAlias with the high bit set names another alias in its low 31 bits.
                // For example, 0x80000005 means alias 5, whose filled entity is then used.
                if (references.Count == 0 && aliasDef?.CreateAtAlias is > 0 and uint derefAlias &&
                    (derefAlias & 0x8000_0000) != 0 &&
                    TryFillAliasFromPlan(derefAlias & 0x7FFF_FFFF) &&
                    aliases.TryGetValue(derefAlias & 0x7FFF_FFFF, out Alias? derefValue) &&
                    derefValue.EntityId != 0 && derefValue.EntityId != uint.MaxValue)
                    references.Add(derefValue.EntityId);
                foreach (uint entityId in references)
                {
                    // Collection aliases are monitored for every entity before the duplicate
                    // check. Repeated entities are still monitored but get only one marker.
                    if (plan.IsCollectionAlias(aliasId))
                        MonitorAlias(aliasId, entityId);
                    if (!seenReferenceIds.Add(entityId)) continue;
                    // The quest script may substitute a world tracking target. When it does not,
                    // an entity inside an interior cell is tracked through that cell's exterior
                    // entrance door.
                    uint worldTrackingTarget = questScript?.StoryWorldTrackingTarget(index, aliasId, entityId) ?? entityId;
                    if (worldTrackingTarget == entityId)
                    {
                        uint interiorCell = InteriorCellFor(entityId);
                        if (interiorCell != 0 && world.CellManager.TryGetExteriorEntranceDoor(interiorCell, out var entrance))
                            worldTrackingTarget = entrance;
                    }
                    // A substituted target uses its own position; otherwise the position is
                    // resolved through the alias.
                    Vector3? position = worldTrackingTarget != entityId
                        ? ResolvePosition(worldTrackingTarget) : ResolveTargetPosition(aliasId, entityId);
                    if (!position.HasValue)
                    {
                        Logging.Write(LogLevel.Debug,
                            "StoryTeller: {0} objective {1} alias 0x{2:X} ref 0x{3:X8} has no resolvable position — no marker added",
                            QuestIndex, index, aliasId, entityId);
                        continue;
                    }

                    // Only X and Y of the resolved position go into FallbackCoords.
                    targetRefs.Add(new LargeDataQuestTargetUpdate.TargetRef
                    {
                        Target = entityId,
                        LocalTrackingTarget = entityId,
                        WorldTrackingTarget = worldTrackingTarget,
                        FallbackCoords = new System.Numerics.Vector2(
                            position.Value.X,
                            position.Value.Y),
                        QuestItem = false,
                        Flags = 0x10
                    });
                }
            }

            // Extra references from the quest script and from SetObjectiveTargetReferences are
            // flagged as quest items. An entity already added for an alias is skipped.
            foreach (uint entityId in (questScript?.AdditionalStoryTargetReferences(index) ?? Enumerable.Empty<uint>())
                .Concat(runtimeObjectiveTargetReferences.TryGetValue(index, out var resolved) ? resolved : Array.Empty<uint>()))
            {
                if (entityId == 0 || entityId == uint.MaxValue || !seenReferenceIds.Add(entityId)) continue;
                Vector3? position = ResolvePosition(entityId);
                if (!position.HasValue) continue;
                targetRefs.Add(new LargeDataQuestTargetUpdate.TargetRef
                {
                    Target = entityId,
                    LocalTrackingTarget = entityId,
                    WorldTrackingTarget = entityId,
                    FallbackCoords = new Vector2(position.Value.X, position.Value.Y),
                    QuestItem = true,
                    Flags = 0x10
                });
            }

            // When nothing resolved, objectiveTargets gets no entry, so a later call can try this
            // objective again.
            if (targetRefs.Count == 0) return;

            var target = new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = (ushort)InstanceID,
                cFlags = 128,
                _Radius = 0,
                TargetRefs = targetRefs,
                TargetRefsSize = (ushort)targetRefs.Count,
                _QuestKey = new Server76.Logic.Data.Snapshots.Models.QuestKey
                {
                    QuestIndex = QuestIndex,
                    QuestInstanceID = InstanceID,
                    ObjectiveIndex = (ushort)index
                }
            };

            // The target is kept in both collections until RemoveObjectiveTargets drops it from
            // both. It is sent with an empty removal list.
            objectiveTargets[index] = target;
            questTargets.Add(target);
            SendTargets(new List<LargeDataQuestTargetUpdate.RemovedTarget>());
        }

        private void RemoveObjectiveTargets(short index)
        {
            // Removing an index with no target does nothing.
            if (!objectiveTargets.TryGetValue(index, out var target))
                return;

            objectiveTargets.Remove(index);
            questTargets.Remove(target);

            // The removal message is identified by the instance id and quest key of the stored
            // target.
            SendTargets(new List<LargeDataQuestTargetUpdate.RemovedTarget>
            {
                new()
                {
                    TargetInstanceID = target.TargetInstanceID,
                    _QuestKey = target._QuestKey
                }
            });
        }

        private void AddTargetsReferencingAlias(uint aliasId)
        {
            // Only displayed objectives that have no target yet are added.
            foreach (short index in DisplayedObjectivesReferencing(aliasId))
                AddObjectiveTargets(index);
        }

        internal void RemoveTargetsForAlias(uint aliasId)
        {
            // ToList copies the keys first, because RemoveObjectiveTargets changes
            // objectiveTargets inside the loop.
            foreach (short index in objectiveTargets.Keys
                .Where(i => ActiveTargetAliasesFor(i).Contains((int)aliasId)).ToList())
            {
                RemoveObjectiveTargets(index);
            }
        }

        private IEnumerable<short> DisplayedObjectivesReferencing(uint aliasId)
        {
            // Uses the same test as ActiveObjectivesTargeting, but leaves out objectives that
            // already have a target.
            return objectiveStates
                .Where(kv => kv.Value.HasFlag(QuestObjectiveState.Displayed)
                              && !kv.Value.HasFlag(QuestObjectiveState.Completed)
                              && !kv.Value.HasFlag(QuestObjectiveState.Failed)
                              && !objectiveTargets.ContainsKey(kv.Key)
                              && ActiveTargetAliasesFor(kv.Key).Contains((int)aliasId))
                .Select(kv => kv.Key).ToList();
        }
    }
}
