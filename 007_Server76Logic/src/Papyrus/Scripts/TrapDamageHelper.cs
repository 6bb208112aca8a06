/*
 * Runs server-side trap behaviour: it decides when a trap fires, which peer actors it reaches, how
 * much damage it deals and which explosion and hazard effects play. Per-trap state (trigger count,
 * last activation time) is keyed by entity id. Damage, explosion and hazard lookups are cached per
 * base form id. All of this lives in shared concurrent dictionaries. Each public entry point first
 * gates on Armed and OnCooldown, then finds actors with PeersInReach, resolves damage from the
 * VMAD script properties, applies damage and hit feedback, and plays effects. Combust only
 * detonates near an ignition recorded through RegisterIgnition in the last 500 ms, and Rearm
 * clears a trap's counters so it can fire again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

internal static class TrapDamageHelper
{
    /// <summary>
    /// Times each trap entity has fired. IsSprung and every maxTriggers check read it, and Rearm
    /// removes the entry.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, int> triggerCount = new();
    /// <summary>
    /// world.Timestamp of each trap's last activation, compared directly against the cooldownMs
    /// arguments in OnCooldown.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, double> lastActivation = new();
    /// <summary>
    /// Damage per base form id. Zero results are stored too, so a base with no resolvable damage is
    /// searched and logged only once.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, float> damageByBase = new();
    /// <summary>
    /// Explosion form id per base form id, where 0 means the base has none.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, uint> explosionByBase = new();
    /// <summary>
    /// Hazard form ids per base form id, holding an empty array when none were found.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, uint[]> hazardsByBase = new();

    private const double IgnitionWindowMs = 500;
    /// <summary>
    /// Ignition points in arrival order. PruneIgnition drops entries from the head once they are
    /// older than IgnitionWindowMs.
    /// </summary>
    private static readonly ConcurrentQueue<(Vector3 pos, uint locationId, double ts)> ignitionSources = new();

    /// <summary>
    /// Values written as the single synced state through SetVisualState when a trap is re-armed or
    /// sprung.
    /// </summary>
    private const uint StateArmed = 4;
    private const uint StateSprung = 2;

    public const float DefaultBlastFuseSeconds = 1.5f;

    /// <summary>
    /// True once the trap has fired at least once since it was last re-armed.
    /// </summary>
    public static bool IsSprung(uint trapId)
    {
        return triggerCount.TryGetValue(trapId, out var count) && count > 0;
    }

    public static bool HasPeerOnFootprint(WorldStateService world, TesObject trap)
    {
        // Range 0 makes PeersInReach test the trap's trigger box rather than a distance.
        return PeersInReach(world, trap, 0).Any();
    }

    public static void SetVisualState(WorldStateService world, TesObject trap, uint state)
    {
        // The snapshot component is enabled first so the update below always has a component to
        // write into.
        if (trap.GetComponent<ScriptObjectSnapshotComponent>() == null)
            trap.EnableComponent<ScriptObjectSnapshotComponent>();

        var states = new List<uint> { state };
        // Replaces the whole synced state list with one entry and keeps the count field in step
        // with it.
        trap.UpdateComponent<ScriptObjectSnapshotComponent>(component =>
        {
            component.CurrentSyncedStates = states;
            component.CurrentSyncedStatesCount = 1;
        });
    }

    public static void Rearm(WorldStateService world, TesObject trap)
    {
        // Removing both the count and the cooldown stamp lets the next Tick fire at once and
        // restarts the maxTriggers budget.
        triggerCount.TryRemove(trap.EntityId, out _);
        lastActivation.TryRemove(trap.EntityId, out _);
        SetVisualState(world, trap, StateArmed);
        Logging.Write(LogLevel.Information, "Trap {0} re-armed", trap.EntityId.ToHex());
    }

    /// <summary>
    /// Per-update check for a proximity trap. The gates run in order: armed, off cooldown, under
    /// maxTriggers, and at least one peer in reach. Range 0 uses the trigger box and a positive
    /// range uses a sphere around the trap. The cooldown stamp and the count are written before
    /// damage lands, so a fused trap is not re-armed while its timer is pending.
    /// </summary>
    public static void Tick(WorldStateService world, VMAD? vmad, TesObject trap, double cooldownMs = 2000,
        int maxTriggers = int.MaxValue, bool consumeOnSpent = false, float rads = 0,
        float range = 0, bool springVisual = false, float fuseSeconds = 0)
    {
        if (!Armed(trap) || OnCooldown(world, trap, cooldownMs))
            return;

        if (triggerCount.TryGetValue(trap.EntityId, out var current) && current >= maxTriggers)
            return;

        if (!PeersInReach(world, trap, range).Any())
            return;

        var damage = ResolveDamage(world, vmad?.Scripts, trap.ReferenceFormID);
        lastActivation[trap.EntityId] = world.Timestamp;
        // AddOrUpdate returns the updated value, so the first firing yields 1 and the spent check
        // below compares against it.
        var newCount = triggerCount.AddOrUpdate(trap.EntityId, 1, (_, c) => c + 1);

        // Fuse path: damage is held back and victims are picked again at detonation, so actors who
        // step out of the blast escape and late arrivals are hit.
        if (fuseSeconds > 0)
        {
            // Blast radius comes from the explosion's outer radius. If that is missing, it falls
            // back to range, or to 256 when range is 0.
            var blast = ResolveBlastRadius(world, vmad?.Scripts, trap.ReferenceFormID, range > 0 ? range : 256);
            Logging.Write(LogLevel.Information,
                "Trap {0} armed ({1}/{2}) dmg {3} blast {4} fuse {5}s",
                trap.EntityId.ToHex(), newCount, maxTriggers, damage, blast, fuseSeconds);

            // The callback captures damage, blast and newCount from arming time. It does nothing
            // if the trap was deleted while the fuse burned.
            world.TimerService.CreateTimer(fuseSeconds, (id) =>
            {
                if (trap.Deleted)
                    return;

                foreach (var peer in PeersInReach(world, trap, blast))
                {
                    peer.ApplyDamage(damage, applyRads: rads);
                    peer.ApplyPlayerLimbDamageFromHit(damage);
                    world.Combat.SendHitFeedback(peer, damage, trap.EntityId);
                }

                PlayTrapFx(world, vmad?.Scripts, trap);
                if (springVisual)
                    SetVisualState(world, trap, StateSprung);
                if (newCount >= maxTriggers && consumeOnSpent)
                    trap.Delete();
            });

            return;
        }

        foreach (var actor in PeersInReach(world, trap, range))
        {
            actor.ApplyDamage(damage, applyRads: rads);
            // Contact traps (range 0) wound a random leg, while ranged traps pass null.
            actor.ApplyPlayerLimbDamageFromHit(damage, range > 0 ? null : Actor.RandomLeg());
            world.Combat.SendHitFeedback(actor, damage, trap.EntityId);
        }

        Logging.Write(LogLevel.Information, "Trap {0} fired ({1}/{2}) dmg {3} rads {4}",
            trap.EntityId.ToHex(), newCount, maxTriggers, damage, rads);
        PlayTrapFx(world, vmad?.Scripts, trap);

        if (springVisual)
            SetVisualState(world, trap, StateSprung);

        if (newCount >= maxTriggers && consumeOnSpent)
            trap.Delete();
    }

    /// <summary>
    /// Fires a trap on demand. It skips the cooldown and proximity gates but still honours
    /// maxTriggers. It always counts the firing, stamps the time and plays effects, even when
    /// nobody is hit.
    /// </summary>
    public static void TriggerNow(WorldStateService world, VMAD? vmad, TesObject trap,
        int maxTriggers = int.MaxValue, bool consumeOnSpent = false, bool springVisual = false)
    {
        if (trap.Deleted || trap.Disabled)
            return;

        if (triggerCount.TryGetValue(trap.EntityId, out var current) && current >= maxTriggers)
            return;

        var damage = ResolveDamage(world, vmad?.Scripts, trap.ReferenceFormID);

        // PeersInReach with range 0 relies on the trigger box, so damage is only applied when the
        // trap has bounds.
        if (trap.Bounds != default)
        {
            foreach (var actor in PeersInReach(world, trap, 0))
            {
                actor.ApplyDamage(damage);
                actor.ApplyPlayerLimbDamageFromHit(damage, Actor.RandomLeg());
                world.Combat.SendHitFeedback(actor, damage, trap.EntityId);
            }
        }
        lastActivation[trap.EntityId] = world.Timestamp;
        var newCount = triggerCount.AddOrUpdate(trap.EntityId, 1, (_, c) => c + 1);

        Logging.Write(LogLevel.Information, "Trap {0} manually snapped ({1}/{2}) dmg {3}",
            trap.EntityId.ToHex(), newCount, maxTriggers, damage);
        PlayTrapFx(world, vmad?.Scripts, trap);

        if (springVisual)
            SetVisualState(world, trap, StateSprung);

        if (newCount >= maxTriggers && consumeOnSpent)
            trap.Delete();
    }

    public static void RegisterIgnition(WorldStateService world, Vector3 pos, uint locationId)
    {
        // Each entry is stamped with world.Timestamp, so the queue stays oldest-first as long as
        // timestamps do not go backwards.
        ignitionSources.Enqueue((pos, locationId, world.Timestamp));
        PruneIgnition(world.Timestamp);
    }

    private static void PruneIgnition(double now)
    {
        // Stops at the first entry still inside the window, since everything behind it is newer.
        while (ignitionSources.TryPeek(out var head) && now - head.ts > IgnitionWindowMs)
            ignitionSources.TryDequeue(out _);
    }

    /// <summary>
    /// Matches an ignition in the same location, inside the window and within radius of pos. The
    /// window is checked again in the loop because other threads can enqueue during the scan.
    /// </summary>
    private static bool IgnitionWithin(WorldStateService world, Vector3 pos, uint locationId, float radius)
    {
        var now = world.Timestamp;
        PruneIgnition(now);

        foreach (var src in ignitionSources)
        {
            if (src.locationId == locationId && now - src.ts <= IgnitionWindowMs
                && Vector3.Distance(src.pos, pos) <= radius)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Mine-style trap that needs a recent ignition within igniteRadius instead of a peer to go
    /// off. It is always deleted once its count reaches maxTriggers, which defaults to 1, with no
    /// consumeOnSpent switch.
    /// </summary>
    public static void Combust(WorldStateService world, VMAD? vmad, TesObject trap,
        double cooldownMs = 500, float igniteRadius = 256, int maxTriggers = 1)
    {
        if (!Armed(trap) || OnCooldown(world, trap, cooldownMs))
            return;

        if (triggerCount.TryGetValue(trap.EntityId, out var current) && current >= maxTriggers)
            return;

        // Uses the same coordinate choice as PeersInReach: world Position in Appalachia and
        // cell-space position elsewhere.
        var pos = trap.LocationId == WorldStateService.Appalachia ? trap.Position : trap.CurrentCellSpace;
        if (!IgnitionWithin(world, pos, trap.LocationId, igniteRadius))
            return;

        var damage = ResolveDamage(world, vmad?.Scripts, trap.ReferenceFormID);
        // Mines detonate with their EXPL's own radius, not the flame's.
        var blast = ResolveBlastRadius(world, vmad?.Scripts, trap.ReferenceFormID, igniteRadius);

        foreach (var actor in PeersInReach(world, trap, blast))
        {
            actor.ApplyDamage(damage);
            actor.ApplyPlayerLimbDamageFromHit(damage);
            world.Combat.SendHitFeedback(actor, damage, trap.EntityId);
        }

        lastActivation[trap.EntityId] = world.Timestamp;
        var newCount = triggerCount.AddOrUpdate(trap.EntityId, 1, (_, c) => c + 1);
        Logging.Write(LogLevel.Information, "Trap {0} combusted ({1}/{2}) dmg {3} blast {4}",
            trap.EntityId.ToHex(), newCount, maxTriggers, damage, blast);
        PlayTrapFx(world, vmad?.Scripts, trap);
        // The detonation is itself recorded as an ignition, so mines within their own igniteRadius
        // chain on their next Combust call within 500 ms.
        RegisterIgnition(world, pos, trap.LocationId);

        if (newCount >= maxTriggers)
            trap.Delete();
    }

    /// <summary>Crumbles the object once a peer reaches it.</summary>
    public static void BreakOnContact(WorldStateService world, TesObject trap)
    {
        // Armed also requires bounds, so an object without a trigger box never collapses here.
        if (!Armed(trap) || !PeersInReach(world, trap, 0).Any())
            return;

        Logging.Write(LogLevel.Information, "Breakable trap {0} collapsed", trap.EntityId.ToHex());
        trap.Delete();
    }

    /// <summary>
    /// Trigger volume that hits every actor standing in it once for each linked reference, using
    /// that reference's own damage and effects. Only the trigger's cooldown is stamped. Counts of
    /// linked traps are left untouched.
    /// </summary>
    public static void FireLinked(WorldStateService world, TesObject trigger, double cooldownMs = 3000)
    {
        if (!Armed(trigger) || OnCooldown(world, trigger, cooldownMs))
            return;

        // Materialised once so each linked reference hits the same set of actors.
        var peers = PeersInReach(world, trigger, 0).ToList();
        if (peers.Count == 0)
            return;

        // The REFR is looked up by the trigger's EntityId, and a trigger without linked references
        // does nothing and is not stamped.
        var refr = world.DataService.Get<REFR>(trigger.EntityId);
        if (refr?.Linkedreferences == null || refr.Linkedreferences.Count == 0)
            return;

        // The stamp is set before the linked lookup, so a trigger whose linked references are all
        // missing or deleted still waits out its cooldown.
        lastActivation[trigger.EntityId] = world.Timestamp;

        foreach (var linkedFormId in refr.Linkedreferences.Values)
        {
            // Linked form ids are resolved within the trigger's location. Missing or deleted
            // objects are skipped.
            var linked = world.ObjectManager.GetByOriginalFormId(linkedFormId, trigger.LocationId);
            if (linked == null || linked.Deleted)
                continue;

            var damage = ResolveDamage(world, linked.VirtualMachine?.Scripts, linked.ReferenceFormID);
            foreach (var peer in peers)
            {
                peer.ApplyDamage(damage);
                peer.ApplyPlayerLimbDamageFromHit(damage);
                world.Combat.SendHitFeedback(peer, damage, linked.EntityId);
            }

            PlayTrapFx(world, linked.VirtualMachine?.Scripts, linked);
            Logging.Write(LogLevel.Information,
                "Trigger {0} fired linked trap {1} for {2}", trigger.EntityId.ToHex(), linked.EntityId.ToHex(), damage);
        }
    }

    /// <summary>
    /// Plays an explosion-type sound at the trap's point to every peer within range. It keeps no
    /// trigger count, so it repeats after each cooldown for as long as peers stay nearby.
    /// </summary>
    public static void AlertNoise(WorldStateService world, TesObject trap,
        double cooldownMs = 3000, float range = 150)
    {
        if (!Armed(trap) || OnCooldown(world, trap, cooldownMs))
            return;

        var listeners = PeersInReach(world, trap, range).ToList();
        if (listeners.Count == 0)
            return;

        lastActivation[trap.EntityId] = world.Timestamp;
        var point = trap.LocationId == WorldStateService.Appalachia ? trap.Position : trap.CurrentCellSpace;

        foreach (var actor in listeners)
            world.AudioRelayManager.TriggerSound(actor, point, SoundTypes.Explosion);

        Logging.Write(LogLevel.Information,
            "Chime {0} alerted AI to peer noise at {1}", trap.EntityId.ToHex(), point);
    }

    /// <summary>
    /// A default Bounds value is treated as having no trigger volume, so such objects never count
    /// as armed.
    /// </summary>
    private static bool Armed(TesObject trap) =>
        trap.Bounds != default && !trap.Deleted && !trap.Disabled;

    /// <summary>
    /// A trap with no stamp has never fired and so is not on cooldown.
    /// </summary>
    private static bool OnCooldown(WorldStateService world, TesObject trap, double cooldownMs) =>
        lastActivation.TryGetValue(trap.EntityId, out var last) && world.Timestamp - last < cooldownMs;

    /// <summary>
    /// Lazy iterator, so each Any, ToList or foreach rescans all peers. Positive range means
    /// distance from the trap's position, and range 0 or less means the trigger box.
    /// </summary>
    private static IEnumerable<Actor> PeersInReach(WorldStateService world, TesObject trap, float range)
    {
        if (range > 0)
        {
            var center = trap.LocationId == WorldStateService.Appalachia ? trap.Position : trap.CurrentCellSpace;

            foreach (var session in world.ActorManager.GetPeers())
            {
                // Null sessions, sessions without an active Actor and disabled actors are skipped.
                if (session?.ActiveActor is not Actor actor || actor.Disabled)
                    continue;

                // Outside Appalachia, live positions are first wrapped into the trap's cell frame
                // around center.
                var actorPos = trap.LocationId != WorldStateService.Appalachia
                    ? WrapToCellFrame(actor.Position, center) : actor.Position;
                if (Vector3.Distance(actorPos, center) <= range)
                    yield return actor;
            }

            yield break;
        }

        // Interior trigger coordinates sit in the cell frame (XPRM), while live
        // positions are world-absolute; wrap by whole cells and require the
        // authored Z so floors below or stories above are not swept up.
        var interior = trap.LocationId != WorldStateService.Appalachia;
        var box = trap.GetTriggerBox();

        foreach (var session in world.ActorManager.GetPeers())
        {
            if (session?.ActiveActor is not Actor actor || actor.Disabled)
                continue;

            // Wraps around trap.Position here, not CurrentCellSpace, to match the frame the
            // trigger box is authored in.
            var pos = interior ? WrapToCellFrame(actor.Position, trap.Position) : actor.Position;
            if (box.Contains(pos))
                yield return actor;
        }
    }

    /// <summary>
    /// Shifts X and Y by whole multiples of 4096 so each lands within 2048 of center, leaving Z
    /// untouched. For example, center X 100 and pos X 8300 give delta 8200, which rounds to 2
    /// cells; subtracting 8192 leaves 8, so the result is 108.
    /// </summary>
    private static Vector3 WrapToCellFrame(Vector3 pos, Vector3 center)
    {
        float Wrap(float delta) => delta - MathF.Round(delta / 4096f) * 4096f;
        return new Vector3(center.X + Wrap(pos.X - center.X), center.Y + Wrap(pos.Y - center.Y), pos.Z);
    }

    /// <summary>
    /// Keyed by base form id only, so the scripts seen by the first caller for a base decide the
    /// value every later caller for that base receives.
    /// </summary>
    private static float ResolveDamage(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts, uint baseFormId)
    {
        if (damageByBase.TryGetValue(baseFormId, out var cached))
            return cached;

        var resolved = FindDamage(world, scripts);

        // An unresolved base is dumped once at debug level, and its cached 0 stops later calls
        // from searching again.
        if (resolved <= 0)
            DumpDamageProperties(world, scripts, baseFormId);

        damageByBase[baseFormId] = resolved;
        return resolved;
    }

    /// <summary>
    /// The first match in script and property order wins. A Float or Int32 property whose name
    /// contains "damage" counts when positive. An Object property counts if it points at an EXPL
    /// (its damage), a SPEL (first positive magnitude), a HAZD (its effect spell's magnitude) or a
    /// GLOB (its value). Non-positive candidates are passed over.
    /// </summary>
    private static float FindDamage(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts)
    {
        if (scripts == null)
            return 0;

        foreach (var script in scripts)
        {
            foreach (var property in script.Properties)
            {
                if (property.Propertytype == VMADType.Float
                    && NameMentionsDamage(property.Propertyname)
                    && property.Data?.FloatData is > 0f and var floatDamage)
                {
                    return floatDamage;
                }

                if (property.Propertytype == VMADType.Int32
                    && NameMentionsDamage(property.Propertyname)
                    && property.Data?.Int32Data is > 0 and var intDamage)
                {
                    return intDamage;
                }

                if (property.Propertytype == VMADType.Object
                    && property.Data?.ObjectData is { FormID: > 0 } objectData)
                {
                    // When the signature lookup finds nothing, no branch matches and the property
                    // is ignored.
                    var signature = world.DataService.GetSignatureByFormID(objectData.FormID)?.Signature;

                    if (signature == WorldSpaceSignature.EXPL)
                    {
                        var explosion = world.DataService.Get<EXPL>(objectData.FormID);
                        if (explosion?.Data is { Damage: > 0 })
                            return explosion.Data.Damage;
                    }
                    else if (signature == WorldSpaceSignature.SPEL)
                    {
                        var spellDamage = SpellMagnitude(world, objectData.FormID);
                        if (spellDamage > 0)
                            return spellDamage;
                    }
                    else if (signature == WorldSpaceSignature.HAZD)
                    {
                        var hazard = world.DataService.Get<HAZD>(objectData.FormID);
                        // A hazard effect of 0 means no spell, giving 0 damage.
                        var spellDamage = hazard?.Data?.Effect is { } effect and not 0
                            ? SpellMagnitude(world, effect) : 0;
                        if (spellDamage > 0)
                            return spellDamage;
                    }
                    else if (signature == WorldSpaceSignature.GLOB)
                    {
                        var globalDamage = world.DataService.Get<GLOB>(objectData.FormID)?.Fltv ?? 0;
                        if (globalDamage > 0)
                            return globalDamage;
                    }
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Plays the base's explosion at the trap's position, if it has one, and then triggers every
    /// hazard listed on the base.
    /// </summary>
    private static void PlayTrapFx(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts, TesObject trap)
    {
        var explosionFormId = ResolveExplosion(world, scripts, trap.ReferenceFormID);
        if (explosionFormId != 0)
            world.CreateExplosion(trap.EntityId, trap.LocationId, explosionFormId, trap.Position);

        foreach (var hazardFormId in ResolveHazards(world, scripts, trap.ReferenceFormID))
            world.CellManager.TriggerHazard(hazardFormId, trap.Position, trap.LocationId, 0);
    }

    private static uint ResolveExplosion(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts, uint baseFormId)
    {
        if (explosionByBase.TryGetValue(baseFormId, out var cached))
            return cached;

        // A 0 result is cached too, so bases without an explosion are not searched again.
        var resolved = FindExplosion(world, scripts);

        explosionByBase[baseFormId] = resolved;
        return resolved;
    }

    private static uint FindExplosion(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts)
    {
        if (scripts == null)
            return 0;

        foreach (var script in scripts)
        {
            foreach (var property in script.Properties)
            {
                // Only the first Object property pointing at an EXPL record is used.
                if (property.Propertytype == VMADType.Object
                    && property.Data?.ObjectData is { FormID: > 0 } objectData
                    && world.DataService.GetSignatureByFormID(objectData.FormID)?.Signature == WorldSpaceSignature.EXPL)
                {
                    return objectData.FormID;
                }
            }
        }

        return 0;
    }

    private static float ResolveBlastRadius(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts,
        uint baseFormId, float fallback)
    {
        var explosionFormId = ResolveExplosion(world, scripts, baseFormId);
        // For example, a missing EXPL record, a missing Data block or an outer radius of 0 all
        // leave radius at 0, so the fallback is returned.
        float radius = explosionFormId != 0
            ? world.DataService.Get<EXPL>(explosionFormId)?.Data?.Outerradius ?? 0
            : 0;

        return radius > 0 ? radius : fallback;
    }

    /// <summary>
    /// Collects every HAZD-typed Object property in order, keeping duplicates. The cached array is
    /// handed to all later callers for the same base.
    /// </summary>
    private static uint[] ResolveHazards(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts, uint baseFormId)
    {
        if (hazardsByBase.TryGetValue(baseFormId, out var cached))
            return cached;

        var found = new List<uint>();

        if (scripts != null)
        {
            foreach (var script in scripts)
            {
                foreach (var property in script.Properties)
                {
                    if (property.Propertytype == VMADType.Object
                        && property.Data?.ObjectData is { FormID: > 0 } objectData
                        && world.DataService.GetSignatureByFormID(objectData.FormID)?.Signature == WorldSpaceSignature.HAZD)
                    {
                        found.Add(objectData.FormID);
                    }
                }
            }
        }

        // The assignment expression stores the array in the cache and returns it in one step.
        return hazardsByBase[baseFormId] = found.ToArray();
    }

    private static float SpellMagnitude(WorldStateService world, uint spellId)
    {
        var spell = world.DataService.Get<SPEL>(spellId);
        var effects = spell?.Effects?.Effects;

        // Takes the first effect with a positive magnitude. A missing spell, no effects or no
        // positive magnitude all give 0.
        return effects?.Select(e => e.Effectdata?.Magnitude ?? 0).FirstOrDefault(m => m > 0) ?? 0;
    }

    private static bool NameMentionsDamage(string? name) =>
        name != null && name.IndexOf("damage", StringComparison.OrdinalIgnoreCase) >= 0;

    // Logs the script properties of a trap base whose damage could not be resolved.
    private static void DumpDamageProperties(WorldStateService world, IEnumerable<VMAD.ScriptStruct>? scripts, uint baseFormId)
    {
        // The header is written even when scripts is null, so a base with no scripts still leaves
        // a trace.
        Logging.Write(LogLevel.Debug, "Trap base {0}: no damage resolved from ESM. Properties follow:", baseFormId.ToString());

        if (scripts == null)
            return;

        foreach (var script in scripts)
        {
            foreach (var property in script.Properties)
            {
                // Object properties show their form id and record signature. All other properties
                // print their float, int and bool fields together, because this line does not
                // branch on type.
                var value = property.Propertytype == VMADType.Object && property.Data?.ObjectData != null
                    ? $"form {property.Data.ObjectData.FormID:X8} sig {world.DataService.GetSignatureByFormID(property.Data.ObjectData.FormID)?.Signature}"
                    : $"f={property.Data?.FloatData} i={property.Data?.Int32Data} b={property.Data?.BooleanData}";

                Logging.Write(LogLevel.Debug, "  prop '{0}' type {1} -> {2}", property.Propertyname, property.Propertytype, value);
            }
        }
    }
}
