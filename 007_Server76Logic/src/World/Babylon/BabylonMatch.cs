/*
 * Partial BabylonMatch code for one match: it gives bots perk cards and a tuber grenade launcher,
 * runs the launch-kit nuke and spawns timed creature waves from the selected map's data. A nuke
 * launch spends one Briefcase and four Launch Codes under launchLock. It then starts a 24-second
 * blast timer that kills survivors inside the radius and destroys destructibles, and a 15-second
 * timer that resets the scheduler component. Bots choose their aim point with DensestTarget,
 * scored against the current safe circle. launchPending, guarded by launchLock, allows one launch
 * in flight; each timer captures the current State and does nothing once the round object has
 * changed. WaveSpawner caches encounter data per State and SelectedMap and reloads it when either
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Structs;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Server76.Logic.World.Babylon;

public partial class BabylonMatch
{
    // the launch kit: one Briefcase and four Launch Codes
    internal const uint Briefcase = 4001401;
    /// <summary>
    /// HasLaunchKit needs four of these, summed across every inventory stack.
    /// </summary>
    internal const uint LaunchCode = 5365787;
    internal const uint PowerArmorDetector = 4146679;
    private const uint BriefcaseDetector = 4664302;
    private const uint MagazineDetector = 5352394;
    private const uint BobbleheadDetector = 5352395;
    /// <summary>
    /// TryBotNuke reads this without the lock as a cheap early exit; TryLaunchBriefcase rechecks it
    /// under launchLock, and the blast timer's finally block clears it.
    /// </summary>
    private volatile bool launchPending;  // one launch in flight per match (set true only under launchLock)
    /// <summary>
    /// Tuber bots pass these to RollBotCards as required cards, so each one takes its SPECIAL slot
    /// instead of a random roll.
    /// </summary>
    internal static readonly uint[] TuberCards = [
        4141362, 4127631, 4141370, 4141371, 4141376,
        4141377, 4141380, 4141382, 4141385];
    internal const uint M79Launcher = 0x08F0EF;
    private const uint Grenade40mm = 0x1CF27D;   // stocked on bot tubers
    private static readonly List<uint> M79Mods = [0x1CE1D6, 0x113FA2, 0x0E241F];
    /// <summary>
    /// These three fields form a cache: creatureEncounters stays valid while State and SelectedMap
    /// match the saved pair.
    /// </summary>
    private BabylonCreatureEncounters creatureEncounters;
    private BabylonState creatureEncounterState;
    private uint creatureEncounterMap;
    private void AssignBotCards(Actor actor)
    {
        // A null AI or Babylon entry counts as not a tuber.
        var tuber = actor.AI?.Babylon?.Skill.IsTuber == true;
        // The launcher is granted only when none is held, so repeated calls do not stack copies;
        // the grenades come with it in the same step.
        if (tuber && actor.Inventory.GetItemCount(BabylonMatch.M79Launcher) == 0)
        {
            worldState.Inventories.AddItem(actor.EntityId, BabylonMatch.M79Launcher, count: 1, isEquipped: false,
                extraData: [worldState.Spawners.GetExtraData(BabylonMatch.M79Mods, 4),
                            new ExtraDataAmmo { ExtraDataType = ExtraData.Ammo, AmmoCount = 1 }]);
            worldState.Inventories.AddItem(actor.EntityId, BabylonMatch.Grenade40mm, count: 6);
        }
        // Bots that already hold any perk card keep their set, but the launcher check above has
        // still run.
        if (actor.BabylonPerkCardsInventory.Count > 0) return;
        foreach (var card in RollBotCards(worldState.DataService,
                                          tuber ? BabylonMatch.TuberCards : []))
        {
            var cards = actor.BabylonPerkCardsInventory;
            // Each card gets a fresh handle from the current inventory and goes in at rank 1,
            // already equipped.
            cards.Add(PerkCardHandler.NextPerkCardHandle(cards), new PerkCard
            {
                PerkCardFormID = card.FormID,
                PerkCardIndex = worldState.DataService.GetPCRDIndex(card.FormID),
                Rank = PerkCardRank.Rank1,
                State = PerkCardState.Equipped
            });
        }
        // Effects are applied once, after the whole set is in place.
        worldState.perkCardHandler.ApplyPerkCardEffects(actor.Session);
    }
    private Actor forcedWinner;
    internal static IEnumerable<PCRD> RollBotCards(ESMDataService data, params uint[] required)
    {
        // A missing form list gives an empty deck, but the two detector cards are still appended
        // below.
        var deck = data.Get<FLST>(4122027)?.Formids ?? [];
        // required cards (tuber) claim their special slot before the seven are rolled
        var must = required.Select(id => data.Get<PCRD>(id)).Where(card => card?.Data != null)
                                 .GroupBy(card => card.Data.Special).ToDictionary(group => group.Key, group => group.First());
        // The result holds one card per SPECIAL value 0 to 6 present in the deck pool, so at most
        // seven. A required card is returned only if the pool has a group for its SPECIAL; for
        // example, if no deck card has SPECIAL 2, a required SPECIAL-2 card never appears.
        return deck
            .Append(MagazineDetector).Append(BobbleheadDetector).Distinct()
            .Select(id => data.Get<PCRD>(id))
            .Where(card => card?.Data?.Special is >= 0 and < 7)
            .GroupBy(card => card!.Data.Special)
            .Select(group => must.TryGetValue(group.Key, out var claimed) ? claimed :
                                        TypeHelpers.Random(group.ToList()));
    }
    public BabylonState State { get; private set; }
    /// <summary>
    /// The pickup goes through the normal activation path, as if the actor had activated the
    /// reference.
    /// </summary>
    internal void TakeMatchPickup(Actor actor, TesObject pickup)
    {
        worldState.StateActivators.ActivateRef(actor.Session, new RequestActivateRefMsg { targetObjectEID = pickup.EntityId });
    }
    /// <summary>
    /// Codes are summed across entries because they can sit in several stacks.
    /// </summary>
    private static bool HasLaunchKit(Actor actor) => actor.Inventory.GetItemCount(BabylonMatch.Briefcase) >= 1
                                                   && actor.Inventory.GetAllItems().Where(i => i.ItemFormID == BabylonMatch.LaunchCode).Sum(i => i.Count) >= 4;
    // consumes the kit as predicted removals; false when any of it is missing
    internal static bool TrySpendLaunchKit(Actor launcher)
    {
        // The full kit is checked before anything is removed, so no partial spend happens from
        // here.
        if (!HasLaunchKit(launcher)) return false;
        (uint form, uint remaining)[] cost = [(BabylonMatch.Briefcase, 1), (BabylonMatch.LaunchCode, 4)];
        foreach (var (form, _) in cost)
            foreach (var item in launcher.Inventory.GetAllItems().Where(i => i.ItemFormID == form).ToArray())
            {
                // Each stack gives up the lesser of what is still owed and what it holds. For
                // example, with codes in stacks of 3 and 2, the first stack gives 3 (1 still
                // owed), the second gives 1, and the loop breaks at 0.
                var remaining = Math.Min(cost[Array.FindIndex(cost, c => c.form == form)].remaining, item.Count);
                launcher.worldState.Inventories.ConsumePredicted(launcher.EntityId, item, remaining);
                cost[Array.FindIndex(cost, c => c.form == form)].remaining -= remaining;
                if (cost[Array.FindIndex(cost, c => c.form == form)].remaining == 0) break;
            }
        return true;
    }
    internal void TryBotNuke(Actor actor)
    {
        // This unlocked check only saves work; TryLaunchBriefcase repeats it under the lock.
        if (launchPending) return;
        if (!HasLaunchKit(actor)) return;
        // Enemies are survivors on another side, flattened to 2D positions.
        var enemies = ArenaSurvivors().Where(a => SideOf(a) != SideOf(actor)).Select(a => a.Position.ToVector2()).ToArray();
        // No point hitting at least one enemy means no launch.
        if (DensestTarget(State.GetCircle(), enemies, actor.Position.ToVector2(), NukeBlastRadius) is not
                { } point) return;
        TryLaunchBriefcase(actor, point, MapPointFor(point));
    }
    // a blast circle of `radius` inside the safe zone that catches the most enemies, preferring
    // one that spares the launcher, then the tightest spread
    internal static Vector2? DensestTarget(StormCircle safe, Vector2[] enemies, Vector2 launcher, float radius)
    {
        // The best candidate so far, used by Consider for ranking.
        Vector2? best = null;
        var bestHits = 0;
        var bestSpread = float.PositiveInfinity;
        var bestSparedLauncher = false;
        void Consider(Vector2 point)
        {
            // Candidates outside the safe circle are pulled onto its edge, so every scored centre
            // lies in or on the circle.
            var toSafe = point - safe.Center;
            if (toSafe.Length() > safe.Radius)
                point = safe.Center + Vector2.Normalize(toSafe) * safe.Radius;   // clamped to the edge
            var hits = 0;
            var spread = 0f;
            foreach (var enemy in enemies)
            {
                var distance = Vector2.DistanceSquared(enemy, point);
                // Spread is the sum of squared distances of the enemies hit; smaller means a
                // tighter cluster.
                if (distance <= radius * radius) { hits++; spread += distance; }
            }
            var sparedLauncher = Vector2.DistanceSquared(point, launcher) > radius * radius;
            // Zero-hit candidates are never kept, so the method returns null when no enemy can be
            // reached.
            if (hits <= 0) return;
            // Ranking: more hits wins; on equal hits, sparing the launcher beats not sparing; with
            // equal sparing, lower spread wins. Full ties keep the earlier candidate.
            if (hits < bestHits || (hits == bestHits && !((sparedLauncher && !bestSparedLauncher) || (sparedLauncher == bestSparedLauncher && spread < bestSpread)))) return;
            (best, bestHits, bestSpread, bestSparedLauncher) = (point, hits, spread, sparedLauncher);
        }
        // Scores the midpoint of the chord where two circles cross, plus both crossing points,
        // where a blast edge can touch two constraints at once.
        void Intersections(Vector2 first, float r, Vector2 second, float other)
        {
            var delta = second - first;
            var gap = delta.Length();
            // Identical centres, circles too far apart, or one circle inside the other have no
            // crossing.
            if (gap == 0 || gap > r + other || gap < MathF.Abs(r - other)) return;
            // This is the distance from first to the chord along the centre line. For example,
            // with r = other = 5 and gap 6, along = 36/12 = 3 and the half-chord is sqrt(25-9) =
            // 4.
            var along = (r * r - other * other + gap * gap) / (2 * gap);
            var unit = delta / gap;
            var anchor = first + unit * along;
            var offset = new Vector2(-unit.Y, unit.X) * MathF.Sqrt(MathF.Max(0, r * r - along * along));
            Consider(anchor);
            Consider(anchor + offset);
            Consider(anchor - offset);
        }
        // Candidates are the safe centre, each enemy, and crossings of each enemy's blast circle
        // with the safe circle and with every other enemy's circle. That gives O(n²) candidates,
        // each scored in O(n).
        Consider(safe.Center);
        for (var firstIndex = 0; firstIndex < enemies.Length; firstIndex++)
        {
            Consider(enemies[firstIndex]);
            Intersections(enemies[firstIndex], radius, safe.Center, safe.Radius);
            for (var secondIndex = 0; secondIndex < firstIndex; secondIndex++)
                Intersections(enemies[firstIndex], radius, enemies[secondIndex], radius);
        }
        return best;
    }
    private IEnumerable<Actor> ArenaSurvivors()
    {
        // Bots qualify through their Babylon AI even when the alive flag is unset.
        return worldState.ActorManager.GetPeerActors().Where(a =>
            a.IsInBabylon
            && (a.IsInBabylonAlive || a.AI?.Babylon != null)
            && a.LocationId == WorldStateService.Appalachia
            && !a.IsDead && !a.IsInBabylonDead && !a.Disabled);
    }
    private bool TryLaunchBriefcase(Actor launcher, Vector2 center, Vector2 mapPoint)
    {
        // The ground point is computed before taking the lock and is reused for destruction and
        // the quest call.
        var ground = worldState.WorldSim.SetHeight(center.ToVector3(), WorldStateService.Appalachia, false);
        uint slot;
        lock (launchLock)
        {
            // The kit is spent inside the lock after every other check passes, so two launchers
            // cannot both pass the pending check.
            if (launchPending || !State.roundstarted || State.ShutdownTime != uint.MaxValue || launcher == null
             || launcher.IsDead || launcher.Disabled || launcher.IsInBabylonDead
             || launcher.LocationId != WorldStateService.Appalachia || !BabylonMatch.TrySpendLaunchKit(launcher)) return false;
            launchPending = true;
            slot = AllocateNukeSlot();
        }
        launcher.BabylonStats.NukeLaunches++;
        // The round and blast radius are captured now, so later changes to either do not affect
        // this blast.
        var round = State;
        var blastRadius = NukeBlastRadius;
        worldState.TimerService.CreateTimer(24.0, _ =>
        {
            try
            {
                // If the round was replaced or shutdown has begun, nothing happens, but finally
                // still clears launchPending.
                if (!ReferenceEquals(State, round) || State.ShutdownTime != uint.MaxValue) return;
                ActivateNukeZone(center, slot);
                // ToArray snapshots the victims before SetDead changes who counts as a survivor.
                foreach (var victim in ArenaSurvivors().Where(d => Vector2.DistanceSquared(d.Position.ToVector2(), center) <= blastRadius * blastRadius).ToArray())
                {
                    var enemy = SideOf(victim) != SideOf(launcher);
                    // Enemies credit the launcher with the kill; same-side victims, including the
                    // launcher, get no killer and no last attacker.
                    victim.KilledBy = enemy ? launcher.EntityId : uint.MaxValue;
                    victim.LastAttacker = enemy ? launcher : null;
                    victim.SetDead("Nuclear Winter blast", false, immediateDead: true);
                }
                worldState.ObjectManager.DestroyDestructiblesInCircle(ground, WorldStateService.Appalachia, blastRadius, launcher.EntityId);
            }
            finally
            {
                lock (launchLock) launchPending = false;
            }
        }, repeat: false);
        // This fires 15 s in, matching the TimeToLaunch set below, and resets the scheduler flag
        // and time.
        worldState.TimerService.CreateTimer(15.0, _ =>
        {
            if (!ReferenceEquals(State, round)) return;
            worldState.BabylonManager.objectContainer.UpdateComponent<QuickPlayNukeSchedulerComponent>(c =>
            {
                c.LaunchingNuke = false;
                c.TimeToLaunch = uint.MaxValue;
            });
        }, repeat: false);
        worldState.BabylonManager.objectContainer.UpdateComponent<QuickPlayNukeSchedulerComponent>(c =>
        {
            c.LaunchingNuke = true;
            // TimeToLaunch is round-elapsed milliseconds: with 120000 ms elapsed it becomes
            // 135000.
            c.TimeToLaunch = (uint)round.elapsedtime.TotalMilliseconds + 15_000;
        });
        worldState.QueueAll(MessageTransformer.New<QuickplayNukeLaunchedAnnounceMsg>(m =>
        {
            m.EntityID = launcher.EntityId;
            m.SoundDescriptor = SoundDescriptors.SATN_CanisterPoolRandomLoop;
        }));
        worldState.QuestManager.DeathFromAbove(launcher.Session, ground, true, mapPoint, SiloForNukeSlot(slot));
        PlayBabylonNukeDialog();
        return true;
    }
    private void WaveSpawner(TimeSpan timer)
    {
        // Encounter data is reloaded when either the round object or the selected map changes.
        if (!ReferenceEquals(State, creatureEncounterState) || State.SelectedMap != creatureEncounterMap)
        {
            creatureEncounterState = State;
            creatureEncounterMap = State.SelectedMap;
            creatureEncounters = BabylonCreatureEncounters.Read(
                worldState.DataService.Get<REFR>(State.SelectedMap)?.Virtualmachineadapter);
            // Clearing the spawned-wave record lets TakeDue count waves afresh for the new data.
            State.SpawnedCreatureWaves.Clear();
            Logging.Write(LogLevel.Notify,
                "NW map {0:X8}: loaded {1} creature waves and {2} encounters from ESM",
                State.SelectedMap, creatureEncounters.Waves.Count, creatureEncounters.Encounters.Count);
        }
        foreach (var waveNumber in creatureEncounters.TakeDue(timer.TotalSeconds, State.SpawnedCreatureWaves))
        {
            // Snapshot the circle once per wave
            var safe = State.GetCircle();
            // An encounter is eligible if it has no marker, or its marker record exists and is
            // either allowed in the storm or inside the current circle.
            var remaining = creatureEncounters.ForWave(waveNumber)
                .Where(e => e.Marker == 0 || worldState.DataService.Get<REFR>(e.Marker) is { } m &&
                    (e.MarkerInStorm || BabylonCreatureEncounters.Inside(m.Position.ToVector3(), safe))).ToList();
            var groups = 0;
            var creatures = 0;
            // Encounters are drawn at random without replacement until the wave's group count is
            // met or none remain; a group counts only if it spawned a creature.
            while (groups < creatureEncounters.Waves[waveNumber].Count && remaining.Count > 0)
            {
                var pick = MersenneRandom.Random(0, remaining.Count);
                var encounter = remaining[pick];
                remaining.RemoveAt(pick);
                if (!TryEncounterOrigin(encounter, safe, out var origin)) continue;
                var spawned = 0;
                for (var n = 0; n < encounter.Count; n++)
                {
                    if (!TryCreaturePosition(origin, encounter.Radius, encounter.SafeOnly, safe, out var p)) continue;
                    if (SpawnWaveCreature(encounter, p) != null) spawned++;
                }
                if (spawned > 0) { groups++; creatures += spawned; }
            }
            Logging.Write(LogLevel.Notify, "NW creature wave {0}: {1}/{2} encounter groups, {3} creatures",
                waveNumber, groups, creatureEncounters.Waves[waveNumber].Count, creatures);
        }
    }
    private bool TryEncounterOrigin(BabylonCreatureEncounters.Encounter encounter, StormCircle safe, out Vector3 origin)
    {
        if (encounter.Marker != 0)
        {
            var marker = worldState.DataService.Get<REFR>(encounter.Marker);
            origin = marker?.Position?.ToVector3() ?? Vector3.Zero;
            return marker != null;
        }
        var angle = MersenneRandom.Random(0f, MathF.PI * 2);
        // The square root of a uniform value spreads points evenly over the disc area, and 0.9
        // keeps the origin within 90% of the radius. For example, a draw of 0.25 gives 0.45 times
        // the radius.
        var distance = MathF.Sqrt(MersenneRandom.Random(0f, 1f)) * safe.Radius * 0.9f;
        origin = new Vector3(safe.Center.X + MathF.Cos(angle) * distance,
                             safe.Center.Y + MathF.Sin(angle) * distance, 0);
        origin = worldState.WorldSim.SetHeight(origin, WorldStateService.Appalachia, false);
        // A non-finite height means no ground was found, so the origin is rejected.
        return float.IsFinite(origin.Z);
    }
    private bool TryCreaturePosition(Vector3 origin, float radius, bool safeOnly, StormCircle safe, out Vector3 position)
    {
        position = default;
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var angle = MersenneRandom.Random(0f, MathF.PI * 2);
            // A radius of zero or less falls back to 512.
            var distance = MathF.Sqrt(MersenneRandom.Random(0f, 1f)) * (radius > 0 ? radius : 512f);
            var broad = origin + new Vector3(MathF.Cos(angle) * distance, MathF.Sin(angle) * distance, 0);
            if (safeOnly && !BabylonCreatureEncounters.Inside(broad, safe)) continue;
            broad = worldState.WorldSim.SetHeight(broad, WorldStateService.Appalachia, false);
            if (!float.IsFinite(broad.Z)) continue;
            // When the cell is not ready there is no navmesh to snap to, so the height-placed
            // point is used as is.
            if (!worldState.WorldSim.IsCellReady(WorldStateService.Appalachia, broad))
            {
                position = broad;
                return true;
            }
            var snapped = worldState.WorldSim.NearestNavmeshPoint(broad, WorldStateService.Appalachia, 1024f);
            // A zero vector from the navmesh lookup is treated as no result.
            if (snapped == Vector3.Zero || !float.IsFinite(snapped.Z)) continue;
            // Snapping can move the point outside the circle, so it is checked again.
            if (safeOnly && !BabylonCreatureEncounters.Inside(snapped, safe)) continue;
            position = snapped;
            return true;
        }
        return false;
    }
    private Actor SpawnWaveCreature(BabylonCreatureEncounters.Encounter encounter, Vector3 position)
    {
        var npc = worldState.DataService.Get<NPC_>(encounter.Type);
        // The encounter type must match an NPCs member by hex name; for example, type 0x1234 needs
        // NPC_00001234, or no creature is built.
        if (npc == null
            || !Enum.TryParse<NPCs>($"NPC_{encounter.Type:X8}", out var npcEnum))
            return null;
        var cell = CellSpaceHelper.ToCell(position);
        var definition = new NPCDefinition
        {
            npcID = encounter.Type,
            npc = npcEnum,
            templateNPC = npcEnum,
            position = position,
            spawnlocationCell = WorldStateService.Appalachia,
            race = Enum.TryParse($"RACE_{npc.Race:X8}", out RaceList r) ? r : 0,
            health = 150,
            realCellID = worldState.DataService.GetExteriorCellId(WorldStateService.Appalachia, cell.X, cell.Y)
        };
        var actor = worldState.NPCDataHelper.BuildNPC(definition, true, false);
        if (actor == null) return null;
        // Math.Max stops the upper bound from falling below MinLevel when MaxLevel is smaller.
        actor.CombatLevel = MersenneRandom.Random(encounter.MinLevel, Math.Max(encounter.MinLevel, encounter.MaxLevel) + 1);
        actor.UpdateComponent<ActorCoreSnapshotComponent>(c =>
        {
            c.NormalizedMinLevel = encounter.MinLevel;
            c.NormalizedMaxLevel = encounter.MaxLevel;
        });
        // A tier is applied as a keyword string: tier 0x2A becomes "0x0000002A".
        if (encounter.Tier != 0) actor.SetKeyword($"0x{encounter.Tier:X8}");
        // Loot is rolled after CombatLevel is set, because the list is processed at that level.
        var leveled = worldState.DataService.Get<LVLI>(encounter.Loot);
        if (leveled != null)
            worldState.Inventories.ProcessLeveledItemList(leveled, actor.EntityId, actor.CombatLevel, false, conditionActor: actor);
        worldState.Spawners.PrepareBabylonCreature(actor);
        return actor;
    }
    private const uint VictoryReason = 5;
    private Server76.Logic.Services.ServiceClasses.WorldStateService worldState;
    /// <summary>
    /// These arrays are parallel: each fallback value sits at the same index as its global.
    /// </summary>
    private static readonly uint[] StormDamageGlobals = [4585081, 4598870, 4612167];
    private static readonly float[] StormDamageFallbacks = [795.1f, 492.3f, 245.5f];
    private const uint SpectateEliminationHoldMs = 5000;
    private const double ExtraCrispyHuntInterval = 1;
    internal const uint LobbyKioskBaseForm = 0x4163BD;
    private uint[] botLobbyApparelEntitlements;
    private Dictionary<uint, uint[]> botLobbyApparelForms;
    private LobbyKioskSite[] lobbyKiosks;
    private uint lobbyKioskScanTime;
    private static readonly float[] KioskRingRadii;
    private const float KioskSlotSpacing = 90f;
    internal const uint NukeFalloutSpell = 4159417;
    private const uint NukeBlastRadiusGlobal = 2953568;
    private const float DefaultNukeBlastRadius = 10000f;
    private const double NukeZoneLifetime = 1800;
    private static readonly uint[] SiloForSlot;
    private const double StormHazardInterval = 0.2;
    internal const string TestNukeLauncherName = "ZAX";
    internal const float NukeMapRadius = 55250f;
    private const NPCs TestNukeLauncherNpc = NPCs.NPC_ZAX;
    private const uint TestNukeLauncherAvatar = 4176675;
    private Actor testNukeLauncher;
    private bool replacementRequested;
    private const int ShutdownCountdownSeconds = 15;
    private const int ExitFallbackGraceSeconds = 5;
    private const int RetireDelaySeconds = 3;
}
