/*
 * Tracks magic effects applied to actors, each as a networked entity with an ID drawn from the
 * SPELL pool. currentEffects holds every live entity keyed by entity ID, while each actor's
 * ActiveActorEffects maps a magic effect form ID to an entry that points back at that entity.
 * ActiveEffect creates or refreshes an entry and arms its expiry. That expiry is either a one-shot
 * timer for the remaining duration or a repeating check that lasts while re-applications keep
 * coming. Expiry and removal drop the actor's entry, notify scripts, and later delete the entity
 * and free its ID; Tick also sweeps effects whose target is gone or dead. The Dispatch methods
 * forward game events to the scripts of effects that have a VMAD, and GetEffectComponents supplies
 * the visible effects to a peer's snapshot.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Common;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Effects;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers
{
    public class EffectsManager
    {
        /// <summary>
        /// Supplies entity IDs for new effect entities; FinalizeTeardown hands each ID back through
        /// MarkAvailable.
        /// </summary>
        private readonly PoolManager poolService;
        private readonly WorldStateService world;
        /// <summary>
        /// Keyed by effect entity ID, not by magic effect form ID. Being present here is the
        /// liveness test that the timers and FinalizeTeardown rely on: once an entity is removed,
        /// pending callbacks for it do nothing.
        /// </summary>
        private readonly ConcurrentDictionary<uint, ActiveEffects> currentEffects;
        /// <summary>
        /// Delay passed to CreateTimer between dropping an actor's entry and deleting the entity.
        /// </summary>
        private const float TeardownGraceSeconds = 5f;
        private const float OrphanSweepSeconds = 5f;
        /// <summary>
        /// Compared with the difference of two world.Timestamp values in ScheduleExpiry; a
        /// re-application closer than this keeps a repeating effect alive.
        /// </summary>
        private const uint FieldExpiryGraceMs = 2000u;
        /// <summary>
        /// Sums the Tick deltas. Tick resets it to zero rather than subtracting the threshold, so
        /// any time past the threshold is dropped.
        /// </summary>
        private float sweepAccumulator;

        public EffectsManager(PoolManager poolService, WorldStateService world)
        {
            this.poolService = poolService;
            this.world = world;
            currentEffects = new ConcurrentDictionary<uint, ActiveEffects>();
        }

        /// <summary>
        /// The sweep runs only once at least OrphanSweepSeconds have accumulated. For example,
        /// ticks of 2, 2 and 2 reach 6 on the third call, which sweeps and resets to 0, losing the
        /// extra 1.
        /// </summary>
        public void Tick(float delta)
        {
            sweepAccumulator += delta;
            if (sweepAccumulator < OrphanSweepSeconds)
                return;
            sweepAccumulator = 0f;

            // Enumerating a ConcurrentDictionary does not throw when FinalizeTeardown removes
            // entries during the loop.
            foreach (var entry in currentEffects)
            {
                var snapshot = entry.Value.EffectObject.GetComponent<ActiveEffectSnapshotComponent>();
                if (snapshot == null)
                    continue;
                // An effect survives only when its target exists and is alive, not deleted and not
                // disabled. A missing target, or any one of those flags, leads to teardown.
                var target = world.ActorManager.GetActor(snapshot.TargetID);
                if (target != null && !target.IsDead && !target.Deleted && !target.Disabled)
                    continue;

                if (target != null)
                {
                    // Drops the target's entry pointing at this entity so the actor no longer
                    // refers to an entity about to be deleted. This path does not call
                    // DispatchEffectFinish.
                    foreach (var actorEntry in target.ActiveActorEffects)
                    {
                        if (actorEntry.Value.EntityId == entry.Key)
                        {
                            target.ActiveActorEffects.TryRemove(actorEntry.Key, out _);
                            break;
                        }
                    }
                }
                Logging.Write(LogLevel.DEBUG, "Effect entity {0} orphaned (target {1} gone/dead), tearing down",
                    TypeHelpers.ToHex(entry.Key), TypeHelpers.ToHex(snapshot.TargetID));
                // Tears down immediately, skipping the grace delay. A TeardownEntity timer still
                // pending for this ID then finds nothing to remove.
                FinalizeTeardown(entry.Key);
            }
        }

        /// <summary>
        /// Returns null for an unknown entity ID. The setter inserts a new entry or overwrites an
        /// existing one.
        /// </summary>
        public ActiveEffects this[uint entity]
        {
            get
            {
                if (currentEffects.ContainsKey(entity))
                    return currentEffects[entity];
                return null;
            }

            set
            {
                if (currentEffects.ContainsKey(entity))
                {
                    currentEffects[entity] = value;
                }
                else
                {
                    currentEffects.TryAdd(entity, value);
                }
            }
        }

        /// <summary>
        /// Expires only effects whose MGEF carries a script named ClearActiveEffectOnRespawn,
        /// compared case-insensitively. A missing MGEF, VMAD or script list gives null, which is
        /// not true, so that effect survives respawn.
        /// </summary>
        public void ClearEffectsOnRespawn(Actor actor)
        {
            if (actor == null)
                return;

            // The keys are copied first because ExpireActiveEffect removes entries from this same
            // dictionary inside the loop.
            var effectIds = actor.ActiveActorEffects.Keys.ToArray();
            foreach (var effectId in effectIds)
            {
                var mgef = world.DataService.Get<MGEF>(effectId);
                if (mgef?.Virtualmachineadapter?.Scripts?.Any(script =>
                        string.Equals(script.Scriptname, "ClearActiveEffectOnRespawn",
                            StringComparison.OrdinalIgnoreCase)) == true)
                    ExpireActiveEffect(actor, effectId);
            }
        }

        /// <summary>
        /// Keeps one entity per magic effect per actor. Applying an effectId the actor already has
        /// refreshes the existing entity and ignores every argument except magnitude. Otherwise a
        /// new entity is built, its expiry is armed, and it is registered on both the actor and
        /// currentEffects.
        /// </summary>
        public void ActiveEffect(uint effectId, uint sourcespellid, uint targetid, uint caster,
            uint displacementSpellID, uint effectentity = 0xFFFFFFFF,
            CastingSource magicSystemCastingSource = CastingSource.OTHER,
            bool hascaster = false, bool hasconditions = false, uint effectitemindex = 0, bool conditionstrue = false,
            uint duration = 0, float magnitude = 0, uint elapsed = 0, object AVIFModified = null,
            bool AddToActorValue = false)
        {
            var actor = world.ActorManager.GetActor(targetid);
            // An unknown target allocates no ID and changes nothing.
            if (actor == null)
                return; //Just do nothing for now this is a pain to quickly get working now
            
            if (actor.ActiveActorEffects.TryGetValue(effectId, out var existingEffect))
            {
                // If the actor still has an entry but its entity has left currentEffects, nothing
                // is refreshed and no new entity is made.
                if (currentEffects.TryGetValue(existingEffect.EntityId, out var existing))
                {
                    existing.LastApplied = world.Timestamp;
                    existing.ApplyCount++;
                    // Arms the repeating check on the first re-application of an effect that had
                    // no expiry. Constant effects of casting type 0 reach this point, so
                    // re-applying one starts ScheduleExpiry for it.
                    if (!existing.AutoExpiryArmed)
                    {
                        existing.AutoExpiryArmed = true;
                        ScheduleExpiry(actor, effectId, existing);
                    }

                    var snapshot = existing.EffectObject.GetComponent<ActiveEffectSnapshotComponent>();
                    if (snapshot != null && snapshot.Magnitude != magnitude)
                        existing.EffectObject.UpdateComponent<ActiveEffectSnapshotComponent>(item => item.Magnitude = magnitude);
                }
                return;
            }

            var effect = new ActiveEffects(poolService.GetFreeID(PoolTypes.SPELL), sourcespellid, effectId,
                world.Timestamp);
            // IsVisibleTo relies on OwnedBy to decide which peers receive this entity.
            effect.EffectObject.OwnedBy = targetid;
            effect.LastApplied = world.Timestamp;
            effect.ApplyCount = 1;
            effect.EffectObject.UpdateComponent<ActiveEffectSnapshotComponent>(item =>
            {
                item.Duration = duration;
                item.Elapsed = elapsed;
                item.Magnitude = magnitude;
                item.SourceSpellID = sourcespellid;
                item.EffectItemIndex = effectitemindex;
                item.TargetID = targetid;
                item.HasCaster = hascaster;
                item.CasterID = caster;
                item.DisplacementSpellID = displacementSpellID;
                item.HasConditions = hasconditions;
                item.ConditionsTrue = conditionstrue;
                item.MagicSystemCastingSource = magicSystemCastingSource;
            });
            Logging.Write(LogLevel.DEBUG,
                "Applying magic effect {0}, spell id {1} on actor {2}. Effect will expire in {3} - if 0, does not expire.",
                TypeHelpers.ToHex(effectId), TypeHelpers.ToHex(sourcespellid), TypeHelpers.ToHex(targetid),
                duration.ToString());
            if (duration != 0)
            {
                // The remaining time is duration minus elapsed: duration 30 with elapsed 10 gives
                // 20. When elapsed is 30 or more, it gives 1 so the timer still fires promptly.
                var expiry = elapsed >= duration ? 1u : duration - elapsed;
                world.TimerService.CreateTimer(expiry, id =>
                {
                    // A later application of the same magic effect owns the actor's entry now.
                    if (actor.ActiveActorEffects.TryGetValue(effectId, out var current) &&
                        (!currentEffects.TryGetValue(current.EntityId, out var live) || !ReferenceEquals(live, effect)))
                        return;
                    // Publishes a final state of duration 0, magnitude 0 and conditions false,
                    // with elapsed set to the full duration, before the entry is removed.
                    effect.EffectObject.UpdateComponent<ActiveEffectSnapshotComponent>(item =>
                    {
                        item.Duration = 0f;
                        item.Elapsed = duration;
                        item.Magnitude = 0f;
                        item.SourceSpellID = sourcespellid;
                        item.EffectItemIndex = effectitemindex;
                        item.TargetID = targetid;
                        item.HasCaster = hascaster;
                        item.CasterID = caster;
                        item.DisplacementSpellID = displacementSpellID;
                        item.HasConditions = hasconditions;
                        item.ConditionsTrue = false;
                        item.MagicSystemCastingSource = magicSystemCastingSource;
                    });
                    // Drops the actor's entry, notifies scripts and schedules the delayed entity
                    // teardown.
                    RemoveActiveEffect(actor, effectId);
                    Logging.Write(LogLevel.DEBUG,
                        "Removing magic effect {0}, spell id {1} from actor {2}. Effect has expired.",
                        TypeHelpers.ToHex(effectId), TypeHelpers.ToHex(sourcespellid), TypeHelpers.ToHex(targetid));
                    // Undoes the actor value change the effect made: magnitude is subtracted when
                    // AddToActorValue is set and added otherwise. Form ID 737 goes through SetRads
                    // instead of the component value.
                    if (AVIFModified != null)
                    {
                        var avif = (ActorValue)AVIFModified;
                        if (avif.FormID == 737)
                        {
                            var target = world.ActorManager.GetActor(targetid);
                            if (target != null)
                                target.SetRads(target.currentRads + (AddToActorValue ? -magnitude : magnitude));
                        }
                        else
                            switch (avif.ComponentValueType)
                            {
                                case ActorValueComponentValueType.FloatComponent:
                                    var floatValue = (FloatActorValue)AVIFModified;
                                    if (AddToActorValue)
                                        floatValue.Value -= magnitude;
                                    else
                                        floatValue.Value += magnitude;

                                    // Clamps to the actor value's range. For example, 95 plus
                                    // magnitude 10 with MaxValue 100 gives 105, which is clamped
                                    // to 100.
                                    if (floatValue.Value < avif.MinValue)
                                        floatValue.Value = avif.MinValue;
                                    if (floatValue.Value > avif.MaxValue)
                                        floatValue.Value = avif.MaxValue;
                                    var target1 = world.ActorManager.GetActor(targetid);
                                    if (target1 != null)
                                        target1.SetActorValue(avif.FormID, floatValue.Value, false);
                                    break;
                                case ActorValueComponentValueType.ShortComponent:
                                    // The sum is computed as float and cast to short, which
                                    // truncates toward zero: 5 minus 2.5 becomes 2. Clamping
                                    // happens after the cast.
                                    var shortValue = (ShortActorValue)AVIFModified;
                                    if (AddToActorValue)
                                        shortValue.Value = (short)(shortValue.Value - magnitude);
                                    else
                                        shortValue.Value = (short)(shortValue.Value + magnitude);

                                    if (shortValue.Value < avif.MinValue)
                                        shortValue.Value = (short)avif.MinValue;
                                    if (shortValue.Value > avif.MaxValue)
                                        shortValue.Value = (short)avif.MaxValue;
                                    var target2 = world.ActorManager.GetActor(targetid);
                                    if (target2 != null)
                                        target2.SetActorValue(avif.FormID, shortValue.Value, false);
                                    break;
                            }
                    }
                }, false, false, true);
                // Marks expiry as handled, so a re-application does not also start a
                // ScheduleExpiry loop.
                effect.AutoExpiryArmed = true;
            }
            else
            {
                var mgef = world.DataService.Get<MGEF>(effectId);
                // A missing MGEF also takes this branch, so it gets the re-apply-or-expire check.
                // Only a known constant effect (casting type 0) with zero duration never expires on
                // its own.
                if (mgef?.Castingtype != 0)
                {
                    ScheduleExpiry(actor, effectId, effect);
                    effect.AutoExpiryArmed = true;
                }
            }

            // Starts the entity with an empty script object state: no synced states, no variables
            // and zeroed counters.
            effect.EffectObject.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.DefaultData = false;
                item.CurrentSyncedStates = new List<uint>();
                item.CurrentSyncedStatesCount = 0;
                item.ResetCounter = 0;
                item.NumTotalBroadcasts = 0;
                item.NextClientBroadcastIndex = 0;
                item.VariableCount = 0;
                item.Variables = new List<ScriptObjectSnapshotComponent.Variable>();
            }, false, false);
            // The dictionary key is the magic effect ID, while the entry's EffectId stores the
            // effectentity argument, which defaults to 0xFFFFFFFF.
            actor.ActiveActorEffects.TryAdd(effectId, new ActiveEffect
            {
                EntityId = effect.EntityID, EffectId = effectentity,
                Snapshot = effect.EffectObject.GetComponent<ActiveEffectSnapshotComponent>()
            });
            // The expiry checks armed above test currentEffects, so the entity has to be
            // registered here for them to act on it.
            currentEffects.TryAdd(effect.EntityID, effect);
        }

        // Re-checks every second; an effect that keeps being re-applied within the grace window stays alive,
        // otherwise it expires.
        private void ScheduleExpiry(Actor actor, uint effectId, ActiveEffects effect)
        {
            // An entity already removed stops the loop without expiring anything. Rescheduling
            // needs both ApplyCount above 1 and a recent re-application. An effect applied once
            // therefore expires at the first check. With ApplyCount 3, a re-application 1500 ms
            // ago is rescheduled, while one 2500 ms ago expires.
            world.TimerService.CreateTimer(1d, _ =>
            {
                if (!currentEffects.ContainsKey(effect.EntityID))
                    return;

                if (effect.ApplyCount > 1 && world.Timestamp - effect.LastApplied < FieldExpiryGraceMs)
                {
                    ScheduleExpiry(actor, effectId, effect);
                    return;
                }

                ExpireActiveEffect(actor, effectId);
            }, false, false);
        }

        /// <summary>
        /// Does nothing for a null actor or an effect the actor lacks. Without a snapshot the
        /// caster ID is 0, so no caster is passed to the scripts.
        /// </summary>
        public void RemoveActiveEffect(Actor actor, uint effectid)
        {
            if (actor != null && actor.ActiveActorEffects.TryRemove(effectid, out var effect))
            {
                DispatchEffectFinish(actor, effectid, effect.Snapshot?.CasterID ?? 0);
                TeardownEntity(effect.EntityId);
            }
        }

        private void DispatchEffectFinish(Actor target, uint effectId, uint casterId)
        {
            // Only effects with a VMAD have scripts to notify.
            if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                return;

            // Builds a transient object, using the effect ID as both of its IDs, only to run the
            // effect's scripts; the object is never registered anywhere.
            var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
            var caster = casterId == 0 ? null : world.ActorManager.GetActor(casterId);
            dummy.DispatchEffectFinish(target, caster);
        }

        public void DispatchCombatHit(Actor target, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
        {
            if (target == null)
                return;

            // Unlike the other dispatchers, this one walks the live keys in dictionary order
            // instead of a sorted copy.
            foreach (var effectId in target.ActiveActorEffects.Keys)
            {
                if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                    continue;
                var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
                // The VM is initialised on each call, and a null VirtualMachine skips the effect.
                dummy.InitVirtualMachine();
                dummy.VirtualMachine?.DispatchHit(target, attacker, sourceFormId, isMeleeHit, wasBlocked);
            }
        }

        public void DispatchActorDeath(Actor victim)
        {
            if (victim == null)
                return;

            // The keys are copied in ascending order, so scripts run in a fixed sequence and
            // changes to the dictionary do not disturb the loop.
            foreach (var effectId in victim.ActiveActorEffects.Keys.OrderBy(id => id).ToArray())
            {
                if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                    continue;
                var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
                dummy.InitVirtualMachine();
                dummy.VirtualMachine?.DispatchActorDeath(victim);
            }
        }

        public void DispatchConsumableUsed(Actor target, uint consumableFormId)
        {
            // A zero consumable form ID dispatches nothing.
            if (target == null || consumableFormId == 0)
                return;

            foreach (var effectId in target.ActiveActorEffects.Keys.OrderBy(id => id).ToArray())
            {
                if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                    continue;
                var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
                dummy.InitVirtualMachine();
                dummy.VirtualMachine?.DispatchConsumableUsed(target, consumableFormId);
            }
        }

        // Dispatches to the attacker's own effects.
        public void DispatchCriticalHit(Actor attacker, Actor target, uint sourceFormId, bool isMeleeHit)
        {
            if (attacker == null || target == null)
                return;

            // Runs the scripts on the attacker's effects, not on the target's.
            foreach (var effectId in attacker.ActiveActorEffects.Keys.OrderBy(id => id).ToArray())
            {
                if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                    continue;
                var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
                dummy.InitVirtualMachine();
                dummy.VirtualMachine?.DispatchCriticalHit(attacker, target, sourceFormId, isMeleeHit);
            }
        }

        public void DispatchActorKill(Actor killer, Actor victim)
        {
            if (killer == null || victim == null)
                return;

            // Only effects on the killer receive the kill event.
            foreach (var effectId in killer.ActiveActorEffects.Keys.OrderBy(id => id).ToArray())
            {
                if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                    continue;
                var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
                dummy.InitVirtualMachine();
                dummy.VirtualMachine?.DispatchActorKill(killer, victim);
            }
        }

        public void DispatchLegendaryMagicEffectEvent(Actor owner, uint senderEffectId, Actor target, Actor caster,
            int eventType, uint eventArg1, uint eventArg2, uint eventArg3)
        {
            // A sender effect ID of 0 is ignored. The loop does not skip the sender's own effect,
            // so it also receives the event if it has a VMAD.
            if (owner == null || senderEffectId == 0)
                return;

            foreach (var effectId in owner.ActiveActorEffects.Keys.OrderBy(id => id).ToArray())
            {
                if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                    continue;
                var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
                dummy.InitVirtualMachine();
                dummy.VirtualMachine?.DispatchLegendaryMagicEffectEvent(owner, senderEffectId, target, caster, eventType,
                    eventArg1, eventArg2, eventArg3);
            }
        }

        /// <summary>
        /// Passes the damage through each scripted effect in ascending ID order, and each effect
        /// receives the value left by the previous one. A null result keeps the current value. For
        /// example, 100 becomes 80 after effect A, and effect B returning -5 stops the loop with 0.
        /// Damage that is non-positive on entry is returned unchanged.
        /// </summary>
        public float ModifyIncomingCombatDamage(Actor target, Actor attacker, uint sourceFormId, bool isMeleeHit,
            float damage)
        {
            if (target == null || damage <= 0)
                return damage;

            foreach (var effectId in target.ActiveActorEffects.Keys.OrderBy(id => id).ToArray())
            {
                if (world.DataService.Get<MGEF>(effectId)?.Virtualmachineadapter == null)
                    continue;
                var dummy = new TesObject(effectId, effectId, PoolTypes.SPELL, new List<ComponentType>(), false);
                dummy.InitVirtualMachine();
                damage = dummy.VirtualMachine?.DispatchIncomingDamage(target, attacker, sourceFormId, isMeleeHit,
                    damage) ?? damage;
                // Stops as soon as damage is absorbed, so later effects never see a zero or
                // negative hit.
                if (damage <= 0)
                    return 0f;
            }
            return damage;
        }

        /// <summary>
        /// Zeroes the snapshot's duration, magnitude and conditions so peers see the effect end.
        /// Unlike the timer path, it leaves Elapsed as it was. Then it removes the entry.
        /// </summary>
        public void ExpireActiveEffect(Actor actor, uint effectid)
        {
            if (!actor.ActiveActorEffects.TryGetValue(effectid, out var effect))
                return;
            
            if (currentEffects.TryGetValue(effect.EntityId, out var expireEffect))
            {
                expireEffect.EffectObject.UpdateComponent<ActiveEffectSnapshotComponent>(item =>
                {
                    item.Duration = 0f;
                    item.Magnitude = 0f;
                    item.ConditionsTrue = false;
                });
            }
            
            RemoveActiveEffect(actor, effectid);
        }

        // After a grace period the entity is deleted and its ID goes back to the pool.
        private void TeardownEntity(uint entityId)
        {
            // The timer only calls FinalizeTeardown, so the removal check there covers IDs the
            // sweep already freed.
            world.TimerService.CreateTimer(TeardownGraceSeconds, id =>
            {
                FinalizeTeardown(entityId);
            }, false, false);
        }

        /// <summary>
        /// TryRemove lets only the first caller delete the entity and free its ID, so an ID returns
        /// to the pool once even when the sweep and a timer both reach it.
        /// </summary>
        private void FinalizeTeardown(uint entityId)
        {
            if (!currentEffects.TryRemove(entityId, out _))
                return; // already torn down (e.g. sweep raced the one-shot)
            world.DeleteEntityFromPeerBase(entityId);
            poolService.MarkAvailable(PoolTypes.SPELL, entityId);
        }

        /// <summary>
        /// Instant effects are not tracked: only a message goes out. A non-zero target replaces the
        /// actor's own ID as the recipient.
        /// </summary>
        public void AddInstantEffect(Actor actor, uint caster, uint spell, uint sourceId,
            CastingSource castingSource = CastingSource.OTHER, float magnitude = 0f, uint effindex = 0, Action callback = null,
            uint target = 0)
        {
            var effectTargetId = target != 0 ? target : actor.EntityId;
            var msg = new AddInstantEffectMessage
            {
                EntityID = effectTargetId,
                SourceSpellID = spell,
                EffectItemIndex = effindex,
                MagicSystemCastingSource = castingSource,
                CasterID = caster,
                Source = sourceId,
                fMagnitude = magnitude,
            };
            // A session-bound non-AI target gets the message on its own session, and a
            // session-bound AI target gets nothing. Any other case is broadcast to everyone.
            if (world.ActorManager.TryGetActor(effectTargetId, out var targetActor) && targetActor.IsSessionBound)
            {
                if (!targetActor.IsAI) world.QueueService.Queue(targetActor.Session, msg);
            }
            else world.QueueAll(msg);

            // Exceptions from the callback are caught and discarded, so the log line below is
            // still written.
            if (callback != null)
            {
                try
                {
                    callback.Invoke();
                }
                catch
                {
                }
            }

            Logging.Write(LogLevel.DEBUG,
                "Actor {0}, Spell {1} cast from caster {3} source {2} - Msg - {4}",
                TypeHelpers.ToHex(effectTargetId), TypeHelpers.ToHex(spell), TypeHelpers.ToHex(sourceId), TypeHelpers.ToHex(caster), msg);
        }

        /// <summary>
        /// Only empties the map: entities are not deleted and their IDs are not returned to the
        /// pool. Pending timers then find nothing to act on.
        /// </summary>
        public void Dispose()
        {
            currentEffects.Clear();
        }
        
        /// <summary>
        /// A peer with no active actor gets nothing. The query is lazy, so it reads currentEffects
        /// when it is enumerated.
        /// </summary>
        public IEnumerable<SnapshotEntry> GetEffectComponents(AccountSession peer)
        {
            var peerId = peer?.ActiveActor?.EntityId ?? 0u;
            if (peerId == 0)
                return Array.Empty<SnapshotEntry>();
            return currentEffects
                .Where(item => IsVisibleTo(item.Value, peerId))
                .SelectMany(item => item.Value.EffectObject.GetComponents(peer));
        }

        /// <summary>
        /// Visible when the peer owns the effect, or when the owner is not a known actor, is not
        /// session-bound, or is AI. Effects on another player's session-bound non-AI actor are
        /// hidden.
        /// </summary>
        private bool IsVisibleTo(ActiveEffects effect, uint peerId)
        {
            var owner = effect.EffectObject.OwnedBy;
            if (owner == peerId)
                return true;
            return !world.ActorManager.TryGetActor(owner, out var actor) || !actor.IsSessionBound || actor.IsAI;
        }
    }
}
