/*
 * Lays out waiting slots around lobby kiosks, picks cosmetic outfits for lobby bots from ESM
 * records, and runs the match's nuke-zone and storm hazards, plus a command that launches a test
 * nuke. Kiosk slots are sampled on concentric rings and then filtered by navmesh, surface height
 * and line of sight. Nuke zones are stored per weather slot in State.NukeZones. TickNukeZones
 * expires them and applies fallout once per accumulated second, and it records affected actors in
 * State.NukeFalloutActors so their effects can be ended later. TickStormHazard turns individual
 * effect items of the storm spell on or off for each live peer based on that peer's storm level.
 * Both tickers tear everything down when the round is not running or ShutdownTime is no longer
 * uint.MaxValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;

namespace Server76.Logic.World.Babylon;

public partial class BabylonMatch
{
    /// <summary>
    /// A lobby kiosk and the waiting slots around it; Slots[i] lies on ring SlotRing[i].
    /// </summary>
    internal sealed class LobbyKioskSite
    {
        public uint RefId { get; init; }
        public Vector3 Position { get; init; }
        public Vector3[] Slots { get; init; }
        public int[] SlotRing { get; init; }
    }

    /// <summary>
    /// Samples points on each ring in KioskRingRadii and sorts them into three lists. Every sample
    /// goes into anyGround. With a sim, reachable samples go into candidates, and those that can
    /// also see the kiosk go into kept. Without a sim, only anyGround is filled.
    /// </summary>
    internal BabylonMatch.LobbyKioskSite BuildLobbyKioskSite(uint refId, Vector3 position)
    {
        WorldSpaceSim.WorldSim sim = worldState.WorldSim;
        // Cell used for the island probe and for the navmesh, height and sightline queries.
        const uint islandCell = BabylonConstants.BabylonLocation;
        
        // Navmesh and height filtering only happens when the island cell has triangles within 700
        // units of the kiosk. Off the island, samples keep the kiosk's Z.
        bool onIsland = sim != null && sim.GetTriangles(position, islandCell, 700f, false).Any();

        List<(Vector3 p, int ring)> kept = new();
        List<(Vector3 p, int ring)> candidates = new();
        List<(Vector3 p, int ring)> anyGround = new();

        for (int ring = 0; ring < KioskRingRadii.Length; ring++)
        {
            float radius = KioskRingRadii[ring];
            // The slot count follows the circumference, with a floor of six. For example, a radius
            // of 300 with a spacing of 100 gives (int)(6.283*300/100) = 18 slots.
            int count = Math.Max(6, (int)(MathF.Tau * radius / KioskSlotSpacing));
            for (int i = 0; i < count; i++)
            {
                // Each ring is rotated a further 0.37 radians, so slots on neighbouring rings do
                // not line up radially.
                float angle = (MathF.Tau * i / count) + ring * 0.37f; // stagger alternate rings
             
                Vector3 p = position + new Vector3(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, 0);
                anyGround.Add((p, ring));
                if (sim != null)
                {
                    if (onIsland)
                    {
                        // Slots off the navmesh cannot be reached by pathing bots.
                        if (!sim.IsOnNavmesh(p, islandCell, 40f))
                        {
                            continue;
                        }
                        // Snap the slot onto the surface; skip it when that is far from the kiosk's height.
                        float height = sim.FindHeight(p, islandCell);
                        if (!float.IsFinite(height) || MathF.Abs(height - position.Z) > 64f)
                        {
                            continue;
                        }
                        p.Z = height;
                    }
                    // Off the island, every sample becomes a candidate, because the navmesh and
                    // height checks are skipped.
                    candidates.Add((p, ring));

                    // Keep slots with a clear line of sight to the kiosk; hitting the kiosk itself counts as clear.
                    Vector3 eye = p + Vector3.UnitZ * 100f;
                    Vector3 sightTarget = position + Vector3.UnitZ * 100f;
                    Vector3 sightDelta = sightTarget - eye;
                    float distance = sightDelta.Length();
                    // The ray runs 100 units above the slot toward the point 100 units above the
                    // kiosk. When the two are within 1 unit, the default RayHit is used, and its
                    // Hit is false, so the slot counts as clear.
                    WorldSpaceSim.Geometry.RayHit sight = distance > 1f ? sim.Raycast(eye, islandCell, sightDelta / distance, distance) : default;
                    // A hit within 1 unit of the target also counts as clear, so geometry at the
                    // kiosk does not reject the slot.
                    if (!sight.Hit || sight.Distance >= distance - 1f || sight.OwnerFormId == refId)
                    {
                        kept.Add((p, ring));
                    }
                }
            }
        }

        // Prefer sighted slots, then reachable ones, then every ring sample.
        var chosen = kept.Count >= 6 ? kept : candidates.Count >= 6 ? candidates : anyGround;

        // A tier is used only if it holds at least six slots. Slots and SlotRing come from the
        // same chosen list in the same order, which keeps them index-aligned.
        return new LobbyKioskSite
        {
            RefId = refId,
            Position = position,
            Slots = chosen.Select(s => s.p).ToArray(),
            SlotRing = chosen.Select(s => s.ring).ToArray()
        };
    }

    /// <summary>
    /// A random cosmetic-only outfit for a lobby bot, or none.
    /// </summary>
    internal uint[] PickBotLobbyOutfit()
    {
        // Picks in two stages, first an entitlement and then one outfit it unlocks. Each
        // entitlement is equally likely no matter how many outfits it has. The result holds at
        // most one form.
        uint[] entitlements = BotLobbyApparelEntitlements();
        if (entitlements.Length == 0)
            return Array.Empty<uint>();
        uint[] forms = BotLobbyApparelForms(TypeHelpers.Random(entitlements));
        return forms.Length == 0 ? Array.Empty<uint>() : [TypeHelpers.Random(forms)];
    }

    /// <summary>The outfits unlocked by an entitlement; empty for an unknown one.</summary>
    internal uint[] BotLobbyApparelForms(uint entitlement)
    {
        // Called only for its side effect: it builds the botLobbyApparelForms cache if needed. If
        // the clothing keyword was missing, that cache stays null and the lookup falls back to an
        // empty array.
        BotLobbyApparelEntitlements();
        return botLobbyApparelForms?.GetValueOrDefault(entitlement) ?? Array.Empty<uint>();
    }

    /// <summary>
    /// The entitlements that unlock a clothing outfit, derived once from the ESM: an outfit is an
    /// ARMO with bit 27 of its BOD2 flags and the <c>ObjectTypeClothing</c> keyword, and its
    /// entitlements are the Known conditions on the COBJ recipes that create it.
    /// </summary>
    internal uint[] BotLobbyApparelEntitlements()
    {
        // The result is cached on first call, including an empty result, so the ESM is scanned at
        // most once.
        if (botLobbyApparelEntitlements != null)
            return botLobbyApparelEntitlements;
        ESMDataService data = worldState.DataService;
        ESMService esm = worldState.ESM;
        uint keyword = esm.GetRawFormIdByEditorId("ObjectTypeClothing", "KYWD");
        if (keyword == 0)
            return botLobbyApparelEntitlements = Array.Empty<uint>();
        uint[] armors = esm.GetRawFormIdsByType("ARMO").ToArray();
        HashSet<uint> outfits = new HashSet<uint>();
        foreach (uint id in armors)
        {
            ESM.Raw.EsmNode node = esm.GetRawNode(id);
            if (node == null)
                continue;
            bool general = false, clothing = false;
            foreach (ESM.Raw.EsmField field in node.Fields())
            {
                // Reads bit 27 of the first uint of BOD2. If a record carries several BOD2 fields,
                // the last one decides.
                if (field.Type == 0x32444F42u && field.Data.Length >= 4) // BOD2
                    general = (BitConverter.ToUInt32(field.Data, 0) & (1u << 27)) != 0;
                else if (field.Type == 0x4144574Bu) // KWDA: every keyword the ARMO carries is inline
                    for (int i = 0; i + 4 <= field.Data.Length; i += 4)
                        if (BitConverter.ToUInt32(field.Data, i) == keyword)
                            clothing = true;
            }
            // An ARMO needs both the BOD2 bit and the clothing keyword in its KWDA list to count
            // as an outfit.
            if (general && clothing)
                outfits.Add(id);
        }
        List<COBJ> recipes = new();
        foreach (uint id in esm.GetRawFormIdsByType("COBJ"))
        {
            ESM.Raw.EsmNode node = esm.GetRawNode(id);
            // CNAM is the object the recipe creates.
            if (node != null && node.Fields().Any(field => field.Type == ESM.Raw.EsmSig.CNAM && field.Data.Length >= 4
                                                        && outfits.Contains(BitConverter.ToUInt32(field.Data, 0))))
            {
                // A recipe that creates an outfit is skipped if the data service cannot load it as
                // a COBJ.
                COBJ recipe = data.Get<COBJ>(id);
                if (recipe != null)
                    recipes.Add(recipe);
            }
        }
        // Keyed by the Known condition's parameter rather than by ARMO.
        botLobbyApparelForms = recipes
            .SelectMany(c => c.Conditions.Where(condition => condition.Function == 859 && condition.Paramone != 0).Select(condition => (entitlement: condition.Paramone, outfit: c.Createdobject)))
            .GroupBy(pair => pair.entitlement)
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.outfit).Distinct().ToArray());
        // Every condition with function 859 and a nonzero first parameter adds an (entitlement,
        // created object) pair. Pairs are grouped by entitlement, and duplicate outfits are
        // removed. The forms map is assigned before the key list, and the keys become the cached
        // entitlement list.
        return botLobbyApparelEntitlements = botLobbyApparelForms.Keys.ToArray();
    }

    internal float NukeBlastRadius
    {
        get
        {
            // Falls back to DefaultNukeBlastRadius when the global is missing, not finite, or zero
            // or below.
            float radius = worldState.DataService.Get<GLOB>(NukeBlastRadiusGlobal)?.Fltv ?? 0f;
            return !float.IsFinite(radius) || radius <= 0f ? DefaultNukeBlastRadius : radius;
        }
    }
    
    // Cycles through the weather slots 38, 39 and 40, one per zone.
    internal uint AllocateNukeSlot()
    {
        // The counter is taken modulo 3 and then incremented after use. Counter values 0, 1, 2 and
        // 3 yield slots 38, 39, 40 and 38.
        return 38u + State.NextNukeWeatherSlot++ % 3;
    }

    // The silo that belongs to a slot handed out by AllocateNukeSlot.
    internal static uint SiloForNukeSlot(uint slot)
    {
        // Maps slots 38, 39 and 40 to SiloForSlot indices 0, 1 and 2.
        return SiloForSlot[(slot - 38u) % 3];
    }

    internal void ActivateNukeZone(Vector2 center) => ActivateNukeZone(center, AllocateNukeSlot());

    internal void ActivateNukeZone(Vector2 center, uint slot)
    {
        float radius = NukeBlastRadius;
        // Writing to an occupied slot replaces that zone. The zone expires NukeZoneLifetime
        // seconds after the current match time.
        State.NukeZones[slot] = new BabylonNukeZone(
            center,
            radius,
            State.elapsedtime.TotalSeconds + NukeZoneLifetime);
        // The weather message receives the radius truncated to a whole number.
        worldState.WeatherManager.SetNukeWeather(slot, center, (uint)radius);
    }

    /// <summary>
    /// Steps run in order: expire zones, accumulate time, and then at most once per second apply
    /// fallout and end it for actors who have left every zone.
    /// </summary>
    internal void TickNukeZones(float deltaSeconds)
    {
        if (!State.roundstarted || State.ShutdownTime != uint.MaxValue)
        {
            EndAllNukeFallout();
            return;
        }

        double now = State.elapsedtime.TotalSeconds;
        // Snapshotting with ToArray lets entries be removed while looping.
        foreach (var entry in State.NukeZones.Where(entry => now >= entry.Value.ExpiresAt).ToArray())
        {
            ClearNukeWeather(entry.Key);
            State.NukeZones.Remove(entry.Key);
        }

        State.NukeRadiationSeconds += deltaSeconds;
        if (State.NukeRadiationSeconds < 1)
            return;
        // Keeps the fractional remainder, so 1.3 seconds leaves 0.3. A single 2.5-second delta
        // still triggers only one pass.
        State.NukeRadiationSeconds %= 1;

        Dictionary<uint, Actor> falloutActors = new();
        // The spell is only loaded while zones exist. With no zones, falloutActors stays empty,
        // and every tracked actor has fallout ended below.
        SPEL falloutSpell = State.NukeZones.Count == 0 ? null : worldState.DataService.Get<SPEL>(NukeFalloutSpell);
        if (falloutSpell != null)
        {
            // Peer actors and world actors are merged and deduplicated by EntityId, so nobody is
            // dosed twice in a pass.
            foreach (Actor actor in worldState.ActorManager.GetPeerActors()
                                              .Concat(worldState.ActorManager.GetActors())
                                              .DistinctBy(actor => actor.EntityId))
            {
                if (State.NukeZones.Values.Any(zone => zone.Contains(actor, now)) && FalloutReaches(actor, falloutSpell))
                {
                    falloutActors[actor.EntityId] = actor;
                    // Fallout is reapplied on every one-second pass while the actor stays inside a
                    // live zone.
                    worldState.PerkHandler.ApplyMagicEffectsFromSPEL(actor, NukeFalloutSpell);
                }
            }
        }

        // The snapshot is needed because EndNukeFallout removes entries from NukeFalloutActors.
        foreach ((var actorID, var actor) in State.NukeFalloutActors.ToArray())
        {
            // Actors that are no longer in any zone lose the fallout effects.
            if (!falloutActors.ContainsKey(actorID))
                EndNukeFallout(actor);
        }

        // Current actors are recorded only after the departed ones have been ended, so the
        // tracking map ends up holding exactly this pass's set.
        foreach ((var actorID, var actor) in falloutActors)
        {
            State.NukeFalloutActors[actorID] = actor;
        }
    }

    /// <summary>
    /// True if any effect's base effect either has no conditions or passes them, with the actor as
    /// both subject and target. It is false when the spell has no effect list.
    /// </summary>
    private bool FalloutReaches(Actor actor, SPEL spell)
    {
        return
            spell.Effects?.Effects?.Any(
                effect =>
                {
                    MGEF baseEffect = worldState.DataService.Get<MGEF>(effect.Baseeffect);
                    return baseEffect?.Conditions is { Count: > 0 }
                        ? worldState.StoryManager.CheckConditions(baseEffect.Conditions, new StoryManagerEventData { actor = actor, targetActor = actor })
                        : true;
                }) ?? false;
    }

    private void EndNukeFallout(Actor actor)
    {
        State.NukeFalloutActors.Remove(actor.EntityId);
        // Expires every base effect of the fallout spell. If the spell cannot be loaded, the actor
        // is still dropped from tracking but nothing is expired.
        List<EFID.EffectStruct> effects = worldState.DataService.Get<SPEL>(NukeFalloutSpell)?.Effects?.Effects ?? new List<EFID.EffectStruct>();
        foreach (EFID.EffectStruct effect in effects)
            worldState.EffectsManager.ExpireActiveEffect(actor, effect.Baseeffect);
    }

    private void EndAllNukeFallout()
    {
        foreach (Actor actor in State.NukeFalloutActors.Values.ToArray())
            EndNukeFallout(actor);
    }

    private void ClearNukeWeather(uint slot)
    {
        worldState.WeatherManager.SetWeather(
            slot,
            WeatherTypes.DefaultWeather,
            true,
            float.MaxValue,
            float.MaxValue,
            0,
            0,
            0,
            32257u);
    }

    /// <summary>
    /// Fallout is ended and each weather slot reset before the zones are cleared. Resetting
    /// NextNukeWeatherSlot makes the next zone start at slot 38 again.
    /// </summary>
    private void ClearNukeZones()
    {
        EndAllNukeFallout();
        foreach (uint slot in State.NukeZones.Keys)
            ClearNukeWeather(slot);
        State.NukeZones.Clear();
        State.NextNukeWeatherSlot = 0;
        State.NukeRadiationSeconds = 0;
    }

    internal void TickStormHazard(float deltaSeconds)
    {
        if (!State.roundstarted || State.ShutdownTime != uint.MaxValue)
        {
            ClearStormHazard();
            return;
        }

        // Unlike the nuke timer, the counter is reset to zero, so time left over past
        // StormHazardInterval is dropped.
        State.StormHazardSeconds += deltaSeconds;
        if (State.StormHazardSeconds < StormHazardInterval)
            return;

        State.StormHazardSeconds = 0;
        List<EFID.EffectStruct> items = worldState.DataService.Get<SPEL>(BabylonStormHazard.Spell)?.Effects?.Effects;
        // If the storm spell or its effect list is missing, the pass returns without touching
        // existing tracks.
        if (items == null || items.Count == 0)
            return;

        StormCircle circle = State.GetCircle();
        HashSet<uint> liveActors = new();
        foreach (AccountSession peer in State.alivePeers)
        {
            Actor actor = peer?.ActiveActor;
            // Only session-bound actors that are alive, enabled and not Babylon-dead, in
            // Appalachia and fully loaded into the world, are affected.
            if (actor is not { IsSessionBound: true, IsDead: false, IsInBabylonDead: false, Disabled: false })
                continue;
            if (actor.LocationId != WorldStateService.Appalachia || actor.LoadingScreenWaitState != LoadingScreenWaitStates.InWorld)
                continue;
            liveActors.Add(actor.EntityId);
            // The storm level is computed from the actor's horizontal position against the current
            // circle.
            float level = BabylonStormHazard.StormLevel(circle.Center, circle.Radius, new Vector2(actor.Position.X, actor.Position.Y));
            UpdateStormHazard(actor, items, level);
        }

        foreach ((uint actorID, BabylonStormHazardTrack track) in State.StormHazardActors.ToArray())
        {
            // Actors who were not live this pass lose every item they had.
            if (!liveActors.Contains(actorID))
                EndStormHazard(track.Actor, items);
        }
    }

    /// <summary>
    /// Creates a track on first contact. The track records which item indices are active for the
    /// actor, so each item can be switched independently.
    /// </summary>
    private void UpdateStormHazard(Actor actor, List<EFID.EffectStruct> items, float level)
    {
        if (!State.StormHazardActors.TryGetValue(actor.EntityId, out BabylonStormHazardTrack track))
            State.StormHazardActors[actor.EntityId] = track = new BabylonStormHazardTrack(actor);

        StoryManagerEventData data = new() { actor = actor, targetActor = actor };
        for (int index = 0; index < items.Count; index++)
        {
            EFID.EffectStruct item = items[index];
            // Storm-level conditions are compared locally against level, and all others go to
            // StoryManager one at a time. GatePasses combines the results.
            bool eligible = BabylonStormHazard.GatePasses(item.Conditions, condition =>
                BabylonStormHazard.IsStormLevelCondition(condition)
                    ? BabylonStormHazard.Compare(level, condition)
                    : worldState.StoryManager.CheckConditions([condition], data));
            bool active = track.Items.Contains(index);

            if (eligible)
            {
                // Gameplay items are applied only when they become active. Other items are
                // re-issued through ActiveEffect on every eligible pass.
                if (IsStormGameplayItem(item))
                {
                    if (!active)
                        worldState.PerkHandler.ApplySpellEffectItem(actor, BabylonStormHazard.Spell, item, index);
                }
                else
                {
                    worldState.ActiveEffect(item.Baseeffect, BabylonStormHazard.Spell, actor.EntityId, actor.EntityId, 0u, uint.MaxValue, CastingSource.EffectItemEx, false, item.Conditions.Count > 0, (uint)index, magnitude: item.Effectdata?.Magnitude ?? 0f);
                }
                track.Items.Add(index);
            }
            else if (active)
            {
                EndStormHazardItem(actor, item);
                track.Items.Remove(index);
            }
        }
    }

    private bool IsStormGameplayItem(EFID.EffectStruct item)
    {
        // An item counts as gameplay when it has no conditions, a nonzero magnitude, and a base
        // effect with a nonzero actor value.
        return item.Conditions.Count == 0 && (item.Effectdata?.Magnitude ?? 0f) != 0 && worldState.DataService.Get<MGEF>(item.Baseeffect)?.Actorvalue is { } actorValue && actorValue != 0;
    }

    private void EndStormHazardItem(Actor actor, EFID.EffectStruct item)
    {
        if (IsStormGameplayItem(item))
            worldState.PerkHandler.RemoveSpellEffectItem(actor, item);
        worldState.EffectsManager.ExpireActiveEffect(actor, item.Baseeffect);
    }

    private void EndStormHazard(Actor actor, List<EFID.EffectStruct> items)
    {
        // When items is null, the track is still removed, but no effects are expired.
        if (!State.StormHazardActors.Remove(actor.EntityId, out BabylonStormHazardTrack track) || items == null)
            return;
        foreach (int index in track.Items)
        {
            // The bounds check skips recorded indices past the end of the current item list.
            if (index < items.Count)
                EndStormHazardItem(actor, items[index]);
        }
    }

    private void ClearStormHazard()
    {
        State.StormHazardSeconds = 0;
        if (State.StormHazardActors.Count == 0)
            return;
        List<EFID.EffectStruct> items = worldState.DataService.Get<SPEL>(BabylonStormHazard.Spell)?.Effects?.Effects;
        foreach (BabylonStormHazardTrack track in State.StormHazardActors.Values.ToArray())
            EndStormHazard(track.Actor, items);
        // EndStormHazard already removes each track, so this Clear only empties whatever remains.
        State.StormHazardActors.Clear();
    }

    private readonly object launchLock = new object();

    /// <summary>
    /// Returns a status message instead of throwing. The fake launcher is given the briefcase and
    /// codes, then goes through the same targeting handler a client uses. launchPending is read
    /// afterward to tell whether a launch began.
    /// </summary>
    public string LaunchTestNuke(Actor caller, float distance = -1)
    {
        if (!State.roundstarted || State.ShutdownTime != uint.MaxValue)
            return "No Nuclear Winter round is running.";
        if (launchPending)
            return "A nuke is already on its way; wait for it to land.";
        if (caller == null || caller.LocationId != WorldStateService.Appalachia)
            return "The player must be in the match arena.";

        float radius = NukeBlastRadius;
        // A negative or non-finite distance defaults to just outside the blast. For example, a
        // radius of 2000 targets 3500 units away.
        float result = float.IsFinite(distance) && distance >= 0 ? distance : radius + 1500;
        Vector2 safeCenter = State.GetCircle().Center;
        Vector2 target = TestNukeTarget(
            Extensions.ToVector2(caller.Position), safeCenter, result);

        Server76.Logic.World.Classes.Actor launcher = TestNukeLauncher();
        // The launcher carries a briefcase and launch codes, equipped.
        worldState.Inventories.AddItem(launcher.EntityId, Briefcase, 1, -2, transferReason: ItemTransferReason.EquipRequest, isEquipped: true);
        worldState.Inventories.AddItem(launcher.EntityId, LaunchCode, 4, -2, transferReason: ItemTransferReason.EquipRequest, isEquipped: true);

        // The same targeting-map-done handling a player's client triggers.
        BriefcaseNukeTargetingDone(launcher.Session, new OnBabylonTargetingMapDoneMsg
        {
            DesiredMovePt = MapPointFor(target),
        });
        if (!launchPending)
            return $"{TestNukeLauncherName} could not launch (see the log).";
        return $"{TestNukeLauncherName} launched a nuke at ({target.X:0}, {target.Y:0}), " +
               $"{result:0} from {caller.Name}; blast circle radius {radius:0}. " +
               $"It lands in 24s.";
    }

    // From the caller toward the circle's center.
    internal static Vector2 TestNukeTarget(Vector2 from, Vector2 safeCenter, float distance)
    {
        Vector2 outward = safeCenter - from;
        // When the caller is within 1 unit of the center, the target is taken along +X.
        Vector2 direction = outward.LengthSquared() > 1 ? Vector2.Normalize(outward) : Vector2.UnitX;
        return from + direction * distance;
    }

    // Map coordinates: 0.5,0.5 is the circle's center, Y is flipped, and the map spans the whole diameter.
    internal Vector2 MapPointFor(Vector2 world)
    {
        // Dividing by 110500 makes a point 55250 units north of center map to y = 0.0 and a point
        // 55250 units east map to x = 1.0.
        Vector2 offset = (world - State.WorldCircle.Center) / 110500f;
        return new Vector2(0.5f + offset.X, 0.5f - offset.Y);
    }

    Actor TestNukeLauncher()
    {
        Actor existing = testNukeLauncher;
        // The cached launcher is reused only if it is alive, enabled, and still registered in
        // ActorManager as the same instance.
        if (existing is { IsDead: false, Disabled: false }
            && worldState.ActorManager.TryGetActor(existing.EntityId, out Actor known)
            && known == existing)
            return existing;

        // The launcher spawns on the +X side, 4096 units beyond NukeMapRadius, with Z taken from a
        // height query.
        Vector3 outside = new Vector3(State.WorldCircle.Center.X + NukeMapRadius + 4096, State.WorldCircle.Center.Y, 0);
        outside.Z = worldState.WorldSim.FindHeight(outside, WorldStateService.Appalachia);

        Actor launcher = worldState.NPCDataHelper.BuildNPC(
            worldState.PoolService.GetFreeID(PoolTypes.ENTITY), resourceID: 7, 0,
            TestNukeLauncherName, npc: Common.FormIDRemapper.FormIndexLists.NPCs.Player, race: Common.FormIDRemapper.FormIndexLists.RaceList.HumanRace,
            templateNpc: Common.FormIDRemapper.FormIndexLists.NPCs.Player, location: WorldStateService.Appalachia,
            null, outside, default, null);
        // The launcher gets a synthetic account and a completed player session linked back to it,
        // so handlers that read a session work for it.
        launcher.Session = new AccountSession(new Data.Models.Account { DisplayName = TestNukeLauncherName, Role = "Fake", Id = 0xFFFFFFFF, MasterUidAndBuid = Guid.NewGuid(), SubscriptionId = Guid.NewGuid() });
        launcher.Session.SetPlayerSession(new Data.Models.PlayerSession { Name = TestNukeLauncherName, IsComplete = true, Level = 1 });
        launcher.Session.SetActiveActor(launcher);
        launcher.IsAI = true;
        worldState.LobbyService.SimulateSocialData(launcher, (ulong)MersenneRandom.Random(0, 1_000_000), TestNukeLauncherName, Guid.NewGuid(), TestNukeLauncherAvatar);
        return testNukeLauncher = launcher;
    }
}
