/*
 * Connects world events to one quest instance run by the StoryTeller, and provides helpers that
 * queue a scene, enable or disable placed references, create per-player private copies of placed
 * references for aliases, and subscribe to an alias object's events. Most Notify methods follow
 * one order: check Active and the actor (usually requiring the owning player), let the quest
 * script handle the event first, try stage advances through watched forms and form links, then
 * dispatch to matching aliases through OnAliasObjectEvent. They return true when any of these
 * steps reports handling. Shared state includes the aliases dictionary, the plan, the monitored
 * set, privatePlacedAliasObjects and resolvedPositions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class StoryTeller
    {
        /// <summary>
        /// Looks up the scene in the plan by FormID, fills the speaker alias from the plan if
        /// needed, and resolves the alias to a live entity in the owner's location. Every actor
        /// slot used by the scene's actions is then mapped to that one speaker before the scene is
        /// queued with the dialogue manager.
        /// </summary>
        internal bool TryQueueRepeatableScene(uint sceneFormId, uint speakerAlias)
        {
            SCEN? scene = plan.Scenes.FirstOrDefault(value => value.FormID == sceneFormId);
            // uint.MaxValue marks an unset alias here, and a scene can only be queued while the
            // owner actor has a session.
            if (scene is null || speakerAlias == uint.MaxValue || OwnerActor?.Session is null)
                return false;
            TryFillAliasFromPlan(speakerAlias);
            uint speaker = GetAliasEntityId(speakerAlias);
            // Both 0 and uint.MaxValue count as an unfilled alias, so no scene is queued for them.
            if (speaker == 0 || speaker == uint.MaxValue)
                return false;
            // The alias may hold an original form id; if a live object with that id exists in the
            // owner's location, its entity id is used instead, otherwise the stored id is kept.
            TesObject? liveSpeaker = world.ObjectManager.GetByOriginalFormId(speaker, OwnerActor.LocationId);
            if (liveSpeaker is not null)
                speaker = liveSpeaker.EntityId;
            // Negative ActorIds are dropped and duplicates merged, e.g. actions with ActorIds 0,
            // 0, 2 and -1 give {0: speaker, 2: speaker}. If the scene has no Actions list, null is
            // passed on.
            Dictionary<int, uint>? participants = scene.Actions?
                .Select(action => action.ActorId)
                .Where(actorId => actorId >= 0)
                .Distinct()
                .ToDictionary(actorId => actorId, _ => speaker);
            return world.DialogueManager.QueueQuestScene(Owner, speaker, QuestFormID, InstanceID, scene, participants);
        }

        /// <summary>
        /// Makes a placed reference live if needed and sets its enabled state. Nothing happens
        /// unless a REFR record with a nonzero base object exists.
        /// </summary>
        internal void SetPlacedReferenceEnabled(uint refId, bool enabled)
        {
            var placed = world.DataService.Get<REFR>(refId);
            if (placed is null || placed.Reference == 0)
                return;

            var entity = ResolveEntity(refId);
            if (entity is null)
            {
                // References that are not currently served live are spawned in their interior cell,
                // all others world-wide.
                uint cellId = (world.ESM?.GetRawForm(refId) as TESObjectREFR)?.ParentObjectFormId ?? 0;
                var cell = cellId != 0 ? world.DataService.Get<CELL>(cellId) : null;
                uint target = cell?.Flags.HasFlag(CellFlags.Interior) == true ? cellId : WorldStateService.Appalachia;
                WorldSpaceSignature worldSignature = world.DataService.GetSignatureByFormID(placed.Reference)?.Signature ?? WorldSpaceSignature.Undefined;
                // Spawns with refId itself as the first argument, unlike
                // TryCreatePrivatePlacedAlias, which uses a fresh pool id. A scale of 0 or less
                // becomes 1, and a missing resource id is looked up by form id.
                entity = world.ObjectManager.CreateAndSpawnObject(refId, placed.ResourceId != 0 ? placed.ResourceId : world.DataService.GetResourceIDByFormID(refId), placed.Reference, placed.Scale <= 0f ? 1f : placed.Scale,
                    placed.Rotation is null ? Vector3.Zero : TypeHelpers.ToVector3(placed.Rotation), placed.Position is null ? Vector3.Zero : TypeHelpers.ToVector3(placed.Position), target, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
                    LockLevel.None, false, true, false, 0u, worldSignature);
            }
            // Spawning can fail, in which case the reference is left untouched.
            if (entity is null)
                return;
            // The entity object itself is always left not disabled; the enabled flag is carried
            // only by CanActivate and the snapshot's Disabled and DisableFade fields.
            entity.Disabled = false;
            entity.CanActivate = enabled;
            entity.IsLocationScopedPersistent = true;
            // Quest-placed scenery uses the normal REFR enabled/deleted snapshot path.
            entity.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            // The snapshot is rebuilt from the record on each call, with Count fixed at 1 and
            // Deleted cleared, so a reference can be re-enabled after being disabled.
            entity.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(component =>
            {
                component.BaseObjectID = placed.Reference;
                component.Scale = placed.Scale <= 0f ? 1f : placed.Scale;
                component.Count = 1;
                component.Disabled = !enabled;
                component.DisableFade = !enabled;
                component.Deleted = false;
            });
        }

        /// <summary>
        /// Returns true at once when the alias already holds a real entity; otherwise uses the
        /// plan's forced reference, and a forced ref of 0 makes the overload return false.
        /// </summary>
        internal bool TryCreatePrivatePlacedAlias(uint aliasId)
        {
            if (aliases.TryGetValue(aliasId, out Alias? existing) && existing.EntityId != 0 && existing.EntityId != uint.MaxValue)
                return true;
            return TryCreatePrivatePlacedAlias(aliasId, plan.ForcedRefFor(aliasId));
        }

        /// <summary>
        /// Spawns an instanced copy of a placed reference that only the owning player sees, then
        /// fills the alias with it. The filled-alias check is repeated because this overload can be
        /// called directly.
        /// </summary>
        internal bool TryCreatePrivatePlacedAlias(uint aliasId, uint placedRefId)
        {
            if (aliases.TryGetValue(aliasId, out Alias? existing) && existing.EntityId != 0
                && existing.EntityId != uint.MaxValue)
            {
                return true;
            }

            // A placedRefId of 0 means there is no reference to copy; an owner actor is also
            // required.
            var placed = placedRefId != 0 ? world.DataService.Get<REFR>(placedRefId) : null;
            if (placed is null || placed.Reference == 0 || OwnerActor is null)
                return false;
            // Placements from interior cells keep the private copy in its source cell.
            uint sourceCellId = (world.ESM?.GetRawForm(placedRefId) as TESObjectREFR)?.ParentObjectFormId ?? 0;
            var sourceCell = sourceCellId != 0 ? world.DataService.Get<CELL>(sourceCellId) : null;
            // Interior cells keep the copy in that cell; every other placement goes to Appalachia.
            uint locationId = sourceCell?.Flags.HasFlag(CellFlags.Interior) == true
                ? sourceCellId : WorldStateService.Appalachia;
            var worldSignature = world.DataService.GetSignatureByFormID(placed.Reference)?.Signature
                                 ?? WorldSpaceSignature.Undefined;
            // A fresh id from the ENTITY pool keeps the copy separate from the shared placed
            // reference, which may already be live under its own id; resource id 0 is passed.
            uint poolId = world.GetPoolId(PoolTypes.ENTITY);
            var copy = world.ObjectManager.CreateAndSpawnObject(poolId, 0, placed.Reference,
                placed.Scale <= 0f ? 1f : placed.Scale,
                placed.Rotation is null ? Vector3.Zero : TypeHelpers.ToVector3(placed.Rotation),
                placed.Position is null ? Vector3.Zero : TypeHelpers.ToVector3(placed.Position),
                locationId, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false,
                false, 500f, false, false, LockLevel.None, false, true, false, 0u, worldSignature,
                questIndex: QuestIndex);
            if (copy is null)
                return false;
            // The copy is marked as a quest item and instanced to OwningPlayer, with visibility
            // limited to that owner.
            MarkQuestItem(copy);
            copy.IsInstanced = true;
            copy.InstanceOwner = OwningPlayer;
            copy.ShowOnlyToInstanceOwner = true;
            // The pool id is recorded in privatePlacedAliasObjects and the spawn position cached
            // in resolvedPositions before the alias is filled with the copy and the base form.
            privatePlacedAliasObjects.Add(poolId);
            resolvedPositions[poolId] = copy.Position;
            FillAlias(aliasId, poolId, placed.Reference);
            return true;
        }

        /// <summary>Subscribes one alias's object-reference events.</summary>
        private void MonitorAlias(uint aliasId, uint entityId)
        {
            // The monitored set makes subscription happen at most once per entity, so an entity
            // shared by two aliases reports only under the first aliasId. If the entity cannot be
            // resolved, it is removed again so a later call can retry.
            if (entityId == 0 || entityId == uint.MaxValue || !monitored.Add(entityId)) return;
            var obj = ResolveEntity(entityId);
            if (obj is null) { monitored.Remove(entityId); return; }
            // A missing killer is reported as entity id 0. Death also runs the Papyrus
            // OnAliasDeath callback before the alias event.
            obj.OnDying += killer => OnAliasObjectEvent(aliasId, "dying", killer?.EntityId ?? 0, entityId);
            obj.OnDeath += killer =>
            {
                papyrus.RunMainCallback(QuestIndex, OwnerActor, "OnAliasDeath", false, (int)aliasId);
                OnAliasObjectEvent(aliasId, "death", killer?.EntityId ?? 0, entityId);
            };
            obj.OnDamaged += who =>
            {
                // Hits are forwarded only from session-bound attackers, or from any attacker when
                // the alias accepts NPC hits.
                if (who is not null && (who.IsSessionBound || AliasAcceptsNpcHit(aliasId)))
                {
                    OnAliasObjectEvent(aliasId, "hit", who.EntityId, entityId);
                }
            };
            // When the event gives no target, the monitored entity id is used.
            obj.OnActivated += (target, who) => OnAliasObjectEvent(aliasId, "activated", who?.EntityId ?? 0, target?.EntityId ?? entityId);
            obj.OnPickedUp += (target, who) => OnAliasObjectEvent(aliasId, "pickedup", who?.EntityId ?? 0, target?.EntityId ?? entityId);
            obj.OnFurnitureEntered += (_, who) =>
            {
                // Furniture entry is forwarded only for the owning player and goes both to Papyrus
                // and to the alias event.
                if (who is not null && who.EntityId == OwningPlayer)
                {
                    papyrus.RunMainCallback(QuestIndex, OwnerActor, "OnAliasFurnitureEntered", false, (int)aliasId, who);
                    OnAliasObjectEvent(aliasId, "furniture", who.EntityId, entityId);
                }
            };
            obj.OnFurnitureExited += (_, who) =>
            {
                // Furniture exit runs only the Papyrus callback; no alias object event is raised.
                if (who is not null && who.EntityId == OwningPlayer)
                {
                    papyrus.RunMainCallback(QuestIndex, OwnerActor, "OnAliasFurnitureExited", false, (int)aliasId, who);
                }
            };
            Logging.Write(LogLevel.Logic, "StoryTeller: monitoring alias 0x{0:X} object 0x{1:X8} on {2}", aliasId, entityId, QuestIndex);
        }

        /// <summary>
        /// Dispatches activated placed references to the quest script by their base form.
        /// </summary>
        public bool TryHandleRefActivated(uint refEntityId, Actor activator)
        {
            // Only activations by the owning player are routed, and a quest script must be
            // present.
            if (!Active || activator is null || questScript is null || activator.EntityId != OwningPlayer)
                return false;
            TesObject? target = ResolveEntity(refEntityId);
            // The entity's originalFormID is preferred when positive; otherwise the given id is
            // used. It serves only to look up the REFR record's base form when the live entity has
            // no ReferenceFormID.
            uint refId = target?.originalFormID is { } original && original > 0 ? target.originalFormID : refEntityId;
            uint baseId = target?.ReferenceFormID ?? 0;
            if (baseId == 0)
                baseId = world.DataService?.Get<REFR>(refId)?.Reference ?? 0;
            // The script receives the entity id as given, not the resolved original id.
            return questScript.HandleStoryRefActivated(activator, refEntityId, baseId);
        }

        /// <summary>
        /// Called whenever an object/actor is activated: advances linked stages and dispatches the
        /// activation to every alias or reference collection that matches the target.
        /// </summary>
        public bool NotifyActivated(uint targetEntityId, Actor activator)
        {
            // Unlike the other handlers, any activator is accepted here, not only the owning
            // player.
            if (!Active || activator is null)
                return false;

            var target = ResolveEntity(targetEntityId);
            // The form-link stage advance is attempted before alias matching and regardless of
            // whether any alias matches.
            bool advanced = TryAdvanceStageForFormLink(targetEntityId, target?.ReferenceFormID ?? 0, "activated");

            var matching = aliases.Values
                .Where(a => AliasMatchesTarget(a, targetEntityId, target))
                .Select(a => a.AliasId);
            // Reference collection aliases come from the quest definition and are matched
            // separately from filled aliases. A null collection list contributes nothing.
            var refCollectionTargets = def.RefCollectionAliases?
                .Where(alias => CollectionAliasMatches(alias.Id, targetEntityId))
                .Select(alias => alias.Id) ?? Enumerable.Empty<uint>();
            var activationTargets = matching.Concat(refCollectionTargets).Distinct().ToList();
            // With no alias targets, the result is only whether a stage advanced. Otherwise it is
            // true even if no stage advanced, e.g. no advance plus one matching alias gives true.
            if (activationTargets.Count == 0)
                return advanced;

            foreach (uint aliasId in activationTargets)
                OnAliasObjectEvent(aliasId, "activated", activator.EntityId, targetEntityId);
            return true;
        }

        /// <summary>
        /// Dispatches container deposits to matching aliases that have a deposit script or an active objective.
        /// </summary>
        public bool NotifyItemDeposited(uint containerRefId, Actor actor)
        {
            // Ids of 0 and uint.MaxValue are rejected as unset container references.
            if (!Active || actor is null || containerRefId == 0 || containerRefId == uint.MaxValue)
                return false;

            TesObject? target = ResolveEntity(containerRefId);
            var aliasIds = aliases.Values
                .Where(alias => AliasMatchesTarget(alias, containerRefId, target))
                .Select(alias => alias.AliasId)
                .Distinct()
                .ToList();
            bool notified = false;
            foreach (uint aliasId in aliasIds)
            {
                // An alias receives the deposit only if it has a deposited script or at least one
                // active objective targeting it, so the result is true only when some alias was
                // notified.
                if (!AliasHasScriptForKind(aliasId, "deposited") && ActiveObjectivesTargeting(aliasId).Count <= 0)
                    continue;
                OnAliasObjectEvent(aliasId, "deposited", actor.EntityId, containerRefId);
                notified = true;
            }
            return notified;
        }

        /// <summary>
        /// Dispatches a read book or note to the quest script, linked stages and matching aliases.
        /// </summary>
        public bool NotifyBookRead(uint bookId, Actor reader)
        {
            if (!Active || reader is null || bookId == 0 || bookId == uint.MaxValue)
                return false;
            var target = ResolveEntity(bookId);
            // The base form falls back from the live entity's reference form to the raw REFR's
            // base object, and finally to bookId itself, treating the id as a base form.
            uint baseFormId = target?.ReferenceFormID
                              ?? (world.ESM?.GetRawForm(bookId) as TESObjectREFR)?.BaseObjectFormId
                              ?? bookId;
            // When the quest script handles a read by the owning player, the method returns
            // immediately, skipping stages and aliases. Reads by other actors go straight to the
            // steps below.
            if (reader.EntityId == OwningPlayer && (questScript?.HandleStoryBookRead(reader, bookId, baseFormId) ?? false))
                return true;
            bool advanced = TryAdvanceStageForWatchedForm(bookId, target, "read");
            // The form-link check uses 0 rather than bookId as its last fallback base form.
            advanced |= TryAdvanceStageForFormLink(bookId, target?.ReferenceFormID
                                                            ?? (world.ESM?.GetRawForm(bookId) as TESObjectREFR)?.BaseObjectFormId
                                                            ?? 0, "read");

            // Aliases match either as the read target or by base form, so a book alias also
            // answers to copies of the same book.
            var readableTargets = aliases.Values
                .Where(alias => AliasMatchesTarget(alias, bookId, target) || AliasBaseFormMatches(alias, bookId))
                .Select(alias => alias.AliasId)
                .Distinct()
                .ToList();
            foreach (uint dynamicAliasId in plan.DynamicFillAliasIds)
            {
                if (readableTargets.Contains(dynamicAliasId))
                    continue;
                RefAlias? refAlias = plan.RefAliasDef(dynamicAliasId);
                // A dynamic alias is added when its CreateObject equals bookId and the high bit of
                // CreateAtAlias is set, e.g. 0x80000003 qualifies while 0x00000003 does not.
                if (refAlias?.CreateObject == bookId && (refAlias.CreateAtAlias.GetValueOrDefault() & 0x80000000u) != 0)
                    readableTargets.Add(dynamicAliasId);
            }

            if (readableTargets.Count == 0)
                return advanced;
            foreach (uint aliasId in readableTargets)
                OnAliasObjectEvent(aliasId, "read", reader.EntityId, bookId);
            return true;
        }

        /// <summary>Dispatches picked-up items to the quest script, watched forms, linked stages and matching aliases.</summary>
        public bool NotifyItemPickedUp(uint itemRefId, uint itemBaseFormId, Actor actor)
        {
            // Pickups are handled only for the owning player.
            if (!Active || actor is null || actor.EntityId != OwningPlayer)
                return false;
            // Script handlers must get first refusal.
            bool handled = questScript?.HandleStoryItemPickedUp(actor, itemRefId, itemBaseFormId) ?? false;
            // Active is checked again after the script call so that nothing further is dispatched
            // once the quest is no longer active.
            if (!Active)
                return handled;
            // The reference is checked as a watched form with its live entity; the base form is
            // checked separately only when it is nonzero and differs from the reference id.
            if (itemRefId != 0 && itemRefId != uint.MaxValue)
                handled |= TryAdvanceStageForWatchedForm(itemRefId, ResolveEntity(itemRefId), "pickedup");
            if (itemBaseFormId != 0 && itemBaseFormId != uint.MaxValue && itemBaseFormId != itemRefId)
                handled |= TryAdvanceStageForWatchedForm(itemBaseFormId, null, "pickedup");
            handled |= TryAdvanceStageForFormLink(itemRefId, itemBaseFormId, "pickedup");

            TesObject? target = itemRefId != 0 && itemRefId != uint.MaxValue ? ResolveEntity(itemRefId) : null;
            // An alias matches when it is the picked-up target, when its base form matches the ref
            // or base id, or when its entity or form id equals the base form id.
            var aliasIds = aliases.Values
                .Where(a => AliasMatchesTarget(a, itemRefId, target)
                    || (itemRefId != 0 && AliasBaseFormMatches(a, itemRefId))
                    || (itemBaseFormId != 0 && AliasBaseFormMatches(a, itemBaseFormId))
                    || (itemBaseFormId != 0 && (a.EntityId == itemBaseFormId || a.FormID == itemBaseFormId)))
                .Select(a => a.AliasId)
                .Distinct()
                .ToList();

            // Unfilled dynamic aliases whose created object is this item also receive the pickup.
            foreach (uint dynamicAliasId in plan.DynamicFillAliasIds)
            {
                if (aliasIds.Contains(dynamicAliasId))
                    continue;
                // Only dynamic aliases that are missing or still unfilled (0 or uint.MaxValue) are
                // considered, and they match when their CreateObject equals the ref id or the base
                // form id.
                if (!aliases.TryGetValue(dynamicAliasId, out Alias? current) || current.EntityId == 0 || current.EntityId == uint.MaxValue)
                {
                    uint createdBase = plan.RefAliasDef(dynamicAliasId)?.CreateObject ?? 0;
                    if (createdBase != 0 && (createdBase == itemRefId || createdBase == itemBaseFormId))
                        aliasIds.Add(dynamicAliasId);
                }
            }

            // A matching alias is notified only if it has a pickedup script, an active objective
            // targeting it, or the quest script watches its pickedup event.
            foreach (uint aliasId in aliasIds
                         .Where(id => AliasHasScriptForKind(id, "pickedup")
                             || ActiveObjectivesTargeting(id).Count > 0
                             || (questScript?.WatchesStoryAliasEvent(id, "pickedup") ?? false)))
            {
                // The event target is the reference id when nonzero; otherwise it is the base form
                // id.
                OnAliasObjectEvent(aliasId, "pickedup", actor.EntityId, itemRefId != 0 ? itemRefId : itemBaseFormId);
                handled = true;
            }
            // Objective count rules are always evaluated after alias dispatch, and their result is
            // added to the return value.
            handled |= TryCompleteObjectiveCountRules(itemRefId, itemBaseFormId, actor);
            return handled;
        }

        /// <summary>Routes water collection by the owning player to the quest script.</summary>
        public bool NotifyWaterCollected(uint waterSourceRefId, uint itemFormId, Actor actor)
        {
            // Returns false for any actor other than the owning player, or when no quest script is
            // present.
            return Active && actor?.EntityId == OwningPlayer
                ? questScript?.HandleStoryWaterCollected(actor, waterSourceRefId, itemFormId) ?? false
                : false;
        }

        /// <summary>Routes photos taken by the owning player to the quest script.</summary>
        public bool NotifyPhotoTaken(IReadOnlyCollection<uint> targetEntityIds, Actor actor)
        {
            // A null collection of photo targets is rejected before the script is called.
            return Active && actor is not null && actor.EntityId == OwningPlayer
                && targetEntityIds is not null && (questScript?.HandleStoryPhotoTaken(actor, targetEntityIds) ?? false);
        }

        public bool NotifyChallengeCompleted(uint challengeFormId, Actor actor)
        {
            // Routes completed challenges by the owning player to the quest script; a
            // challengeFormId of 0 returns false.
            return Active && actor is not null && actor.EntityId == OwningPlayer && challengeFormId != 0
                && (questScript?.HandleStoryChallengeCompleted(actor, challengeFormId) ?? false);
        }

        /// <summary>Routes passed exams to the quest script.</summary>
        public bool NotifyExamPassed(uint terminalRefId, uint passScreenBaseId, Actor actor)
        {
            // A passScreenBaseId of 0 is rejected, while terminalRefId is passed through
            // unchecked.
            return Active && actor is not null && actor.EntityId == OwningPlayer && passScreenBaseId != 0
                && (questScript?.HandleStoryExamPassed(actor, terminalRefId, passScreenBaseId) ?? false);
        }

        /// <summary>Dispatches keypad successes to linked stages and matching aliases.</summary>
        public bool NotifyKeypadSuccess(uint keypadRefId, Actor actor)
        {
            // Only the owning player's keypad successes on a real reference id (not 0 or
            // uint.MaxValue) are considered.
            if (!Active || actor is null || actor.EntityId != OwningPlayer || keypadRefId == 0 || keypadRefId == uint.MaxValue)
                return false;
            var target = ResolveEntity(keypadRefId);
            bool advanced = TryAdvanceStageForFormLink(keypadRefId, target?.ReferenceFormID ?? 0, "keypad");
            var aliasIds = aliases.Values
                .Where(a => AliasMatchesTarget(a, keypadRefId, target))
                .Select(a => a.AliasId)
                .Distinct()
                .ToList();
            foreach (uint aliasId in aliasIds)
            {
                // As with deposits, a matching alias needs a keypad script or an active objective
                // targeting it, and each such alias makes the result true.
                if (!AliasHasScriptForKind(aliasId, "keypad") && ActiveObjectivesTargeting(aliasId).Count <= 0)
                    continue;
                OnAliasObjectEvent(aliasId, "keypad", actor.EntityId, keypadRefId);
                advanced = true;
            }
            return advanced;
        }

        /// <summary>Dispatches crafted items to the quest script, watched forms, linked stages and count rules.</summary>
        public bool NotifyItemCrafted(uint itemBaseFormId, Actor actor)
        {
            if (!Active || actor is null || actor.EntityId != OwningPlayer || itemBaseFormId == 0 || itemBaseFormId == uint.MaxValue)
                return false;
            // The quest script gets the crafted item first; Active is then re-checked as in the
            // pickup handler.
            bool handled = questScript?.HandleStoryItemCrafted(actor, itemBaseFormId) ?? false;
            if (!Active)
                return handled;
            handled |= TryAdvanceStageForWatchedForm(itemBaseFormId, null, "crafted");
            // There is no reference for a crafted item, so the base form id is passed as both the
            // ref and the base id to the form-link check, and as base only, with ref 0, to the
            // count rules.
            handled |= TryAdvanceStageForFormLink(itemBaseFormId, itemBaseFormId, "crafted");
            handled |= TryCompleteObjectiveCountRules(0, itemBaseFormId, actor);
            return handled;
        }

        /// <summary>
        /// Dispatches workshop objects placed by the owning player to the quest script, watched forms and linked stages.
        /// </summary>
        public bool NotifyWorkshopObjectPlaced(TesObject? placedObject, Actor actor)
        {
            if (!Active || actor is null || actor.EntityId != OwningPlayer || placedObject is null)
                return false;
            bool handled = questScript?.HandleStoryWorkshopObjectPlaced(actor, placedObject) ?? false;
            if (!Active)
                return handled;
            // The watched-form check uses the placed object's base form, while the form-link check
            // gets both the placed entity id and the base form.
            uint formId = placedObject.ReferenceFormID;
            handled |= TryAdvanceStageForWatchedForm(formId, null, "placed");
            handled |= TryAdvanceStageForFormLink(placedObject.EntityId, formId, "placed");
            return handled;
        }

        /// <summary>Routes radio tuning by the owning player to the quest script.</summary>
        public bool NotifyRadioTuned(float frequency, Actor actor)
        {
            // The frequency is passed on unchecked; only Active, the owning player and the
            // script's own result decide the outcome.
            return Active && actor is not null && actor.EntityId == OwningPlayer
                && (questScript?.HandleStoryRadioTuned(actor, frequency) ?? false);
        }
    }
}
