/*
 * Runs a per-location world simulation by combining an entity registry, an event bus, a spatial
 * index, a perception scheduler and an optional SimSpace that answers collision, height,
 * line-of-sight and navmesh queries. Pump advances simulated time, mirrors live player peers into
 * the registry, copies actor state onto their entities and decays sound emitters. It then runs
 * perception in parallel for agents near enough to a player and due by the scheduler, and moves
 * agents with a goal along their cell's navmesh. Noise events reach listeners only through
 * sightlines lifted above both endpoints. When no space exists, the queries return fixed
 * fallbacks, and sightline queries in Appalachia near a player request streaming of the cells they
 * cross.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.WorldSpaceSim.Entities;
using Server76.Logic.WorldSpaceSim.Events;
using Server76.Logic.WorldSpaceSim.Geometry;
using Server76.Logic.WorldSpaceSim.Nav;
using Server76.Logic.WorldSpaceSim.Perception;
using Server76.Logic.WorldSpaceSim.Runtime;
using Server76.Logic.WorldSpaceSim.Space;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.Cells;

namespace Server76.Logic.WorldSpaceSim;

public sealed class WorldSim
{
    /// <summary>
    /// When null, player sync and cell streaming do nothing and no space is built by the public
    /// constructor.
    /// </summary>
    private readonly WorldStateService? _world;

    // Distance-AI culling: agents farther than this from every player skip perception.
    public const float PerceptionCutoffUnits = 12288f;

    // Noise sightlines are traced this far above both endpoints.
    private const float NoiseTraceLift = 48f;

    // Noise events carry no intensity curve yet, so the bus radius is capped.
    private const float MaxNoiseRadius = 8192f;

    // Eye height above an actor's feet; standing torso target = half of it.
    private const float StandEye = 128f;
    /// <summary>
    /// 64 units, so the default sightline runs from 128 above the viewer's feet to 64 above the
    /// target's.
    /// </summary>
    private const float StandTarget = StandEye / 2f;
    /// <summary>
    /// Null when the public constructor gets no world; most queries below then fall back to a
    /// default instead of tracing.
    /// </summary>
    public Space.SimSpace? Space { get; }

    // Highest automatic ledge/platform climb.
    public const float StepUpHeight = 64f;
    /// <summary>
    /// CanWalkStraight tests blockers at this height above the higher of two neighbouring walk
    /// heights, so low steps below it are not blockers.
    /// </summary>
    private const float ObstacleProbeHeight = 40f;

    public AgentRegistry Entities { get; } = new();
    public SimEventBus EventBus { get; }
    public SimSpatialIndex Index { get; } = new();
    public SimScheduler Scheduler { get; } = new();
    /// <summary>
    /// Running sum of every Pump delta; passed to the scheduler and to perception as the current
    /// time.
    /// </summary>
    public long TimeMs { get; private set; }

    /// <summary>
    /// The default of 0 puts every agent inside the perception cutoff; the world constructor
    /// replaces it with NearestPlayerDist.
    /// </summary>
    public Func<SimEntity, float> NearestPlayerDistance { get; set; } = _ => 0f;

    public WorldSim(WorldStateService? world = null)
    {
        _world = world;
        // The bus is built over the same registry that Pump updates.
        EventBus = new SimEventBus(Entities);
        if (world == null) return;
        Space = new SimSpace(world.DataService);
        // Only a world-backed sim measures real player distance; other instances keep the zero
        // default.
        NearestPlayerDistance = NearestPlayerDist;
        // Perception cadence: agents near a player every 100ms, distant ones every 500ms.
        Scheduler.NearPerceptionMs = 100;
        Scheduler.FarPerceptionMs = 500;
    }

    // Standalone-space seam used by the sim's own tests.
    internal WorldSim(SimSpace space)
    {
        EventBus = new SimEventBus(Entities);
        Space = space;
    }

    /// <summary>
    /// Compares squared distances and takes one square root at the end, counting only enabled peers
    /// in the agent's location. A peer at (300,400,0) and an agent at the origin give 250000,
    /// returned as 500. With no such peer it returns float.MaxValue, which is above the cutoff, so
    /// Pump skips the agent.
    /// </summary>
    private float NearestPlayerDist(SimEntity agent)
    {
        if (_world == null || agent == null) return float.MaxValue;
        var best = float.MaxValue;
        foreach (var s in _world.ActorManager.GetPeers())
        {
            var a = s?.ActiveActor;
            if (a == null || a.Disabled || a.LocationId != agent.LocationId) continue;
            var dsq = Vector3.DistanceSquared(a.Position, agent.Position);
            if (dsq < best) best = dsq;
        }
        return best == float.MaxValue ? float.MaxValue : MathF.Sqrt(best);
    }

    /// <summary>
    /// Registers a sound emitter that lives one second, decayed in Pump, and publishes a Noise
    /// event gated by lifted line of sight. The result is whatever EventBus.Publish returns.
    /// </summary>
    public int EmitNoise(uint locationId, Vector3 position, float radius, float loudness, int soundType, uint source = 0, object? payload = null)
    {
        Entities.RegisterSound(locationId, position, new SoundEmitter { Radius = radius, Loudness = loudness, Ttl = 1f, SoundType = soundType, SourceEntityId = source });
        var ev = new SimEvent(SimEventKind.Noise, locationId, position, radius, source, loudness, payload);
        return EventBus.Publish(ev, NoiseGate(locationId));
    }

    /// <summary>
    /// Registers no emitter. It publishes at MaxNoiseRadius with loudness 1 and an (actor, sound
    /// type) tuple as payload. A null origin returns 0 without publishing.
    /// </summary>
    public int EmitNoise(Actor? origin, Vector3 position, SoundTypes type)
    {
        if (origin == null) return 0;
        var ev = new SimEvent(SimEventKind.Noise, origin.LocationId, position, MaxNoiseRadius, origin.EntityId, 1f, (origin, type));
        return EventBus.Publish(ev, NoiseGate(origin.LocationId));
    }

    /// <summary>
    /// Without a space the gate is null, so noise is published ungated, like the death, alert,
    /// damage and door events below.
    /// </summary>
    private Func<Vector3, Vector3, bool>? NoiseGate(uint loc) =>
        Space != null ? (a, b) => Space.LineOfSight(loc, a + new Vector3(0, 0, NoiseTraceLift), b + new Vector3(0, 0, NoiseTraceLift)) : null;
    public int EmitDeath(uint locationId, Vector3 position, float radius, uint source = 0, object? deadActor = null)
        => EventBus.Publish(new SimEvent(SimEventKind.Death, locationId, position, radius, source, payload: deadActor), null);
    public int EmitAlert(uint locationId, Vector3 position, float radius, uint source = 0, object? threat = null)
        => EventBus.Publish(new SimEvent(SimEventKind.Alert, locationId, position, radius, source, payload: threat), null);
    public int EmitDamage(uint locationId, Vector3 position, float radius, float amount, uint source = 0, object? payload = null)
        => EventBus.Publish(new SimEvent(SimEventKind.Damage, locationId, position, radius, source, amount, payload), null);

    public int EmitDoor(uint locationId, Vector3 position, float radius, bool open, uint source = 0)
    {
        // The open flag travels in the event's amount slot as 1 or 0.
        return EventBus.Publish(new SimEvent(SimEventKind.DoorState, locationId, position, radius, source, open ? 1f : 0f), null);
    }

    // Entity↔actor lifecycle.
    public SimEntity RegisterAgent(Actor actor, AINode node, AgentProfile profile) => Entities.RegisterAgent(actor, node, profile);
    /// <summary>
    /// Uses the biped profile when none is given.
    /// </summary>
    public SimEntity RegisterAgent(Actor actor, AINode node) => Entities.RegisterAgent(actor, node, AgentProfile.Biped);
    public void UnregisterAgent(Actor actor) { if (actor != null) Entities.UnregisterActor(actor.EntityId); }

    // Mirror the live peers into the registry: a player joining the world appears here; a logout or a region
    // leave drops it. Player entities are adopted views (Node null).
    private void SyncPlayers()
    {
        if (_world == null) return;
        var present = new HashSet<uint>();
        foreach (var session in _world.ActorManager.GetPeers())
        {
            var a = session.ActiveActor;
            if (a == null) continue;
            present.Add(a.EntityId);
            Entities.RegisterPlayer(a);
        }
        foreach (var e in Entities.All)
            if (e.Kind == SimEntityKind.Actor && e.Node == null && e.Actor != null && !present.Contains(e.Actor.EntityId))
                Entities.Unregister(e);
    }

    /// <summary>
    /// Only registers the emitter. No bus event is published, unlike EmitNoise.
    /// </summary>
    public SimEntity EmitSound(uint locationId, Vector3 position, SoundEmitter emitter) => Entities.RegisterSound(locationId, position, emitter);

    /// <summary>
    /// Advance one sim tick by <paramref name="deltaMs"/>: sync players, decay emitters, run the due agents'
    /// perception and advance the movers. <paramref name="refreshPerception"/> is off for off-ticks.
    /// </summary>
    public void Pump(long deltaMs, bool refreshPerception = true)
    {
        // Time advances before the scheduler is asked, so perception due checks see this tick's
        // time.
        TimeMs += deltaMs;
        // Seconds for nav and TTL; a 50 ms delta gives 0.05.
        var dt = deltaMs / 1000f;
        Scheduler.BeginTick();
        // Pending nav changes are applied before movers read any cell's nav this tick.
        Space?.FlushDirtyNav();
        // Runs before the first pass, so players who just joined get positions copied this tick
        // and leavers are already gone.
        SyncPlayers();

        var all = Entities.All;
        var perceptionSubstrate = new List<SimEntity>();
        // First pass: refresh actor positions and emitter TTL; collect perceiving agents and entities that
        // currently have a goal.
        var movers = new List<SimEntity>();
        var expired = new List<SimEntity>();
        foreach (var e in all)
        {
            if (!e.Alive) continue;
            switch (e.Kind)
            {
                case SimEntityKind.Actor:
                    if (e.Actor != null)
                    {
                        // Actor-backed entities follow their live actor each tick; entities
                        // without an Actor keep whatever position they already hold.
                        e.Position = e.Actor.Position; e.Facing = e.Actor.Rotation; e.LocationId = e.Actor.LocationId;
                        e.Crouching = e.Actor.IsSneaking();
                    }
                    // A non-finite position excludes the entity from both perception and movement
                    // for this tick, though it stays registered.
                    if (!float.IsFinite(e.Position.X) || !float.IsFinite(e.Position.Y) || !float.IsFinite(e.Position.Z)) continue;
                    if (e.Perception != null) perceptionSubstrate.Add(e);
                    if (e.Nav != null && e.Nav.HasGoal) movers.Add(e);
                    break;
                case SimEntityKind.Sound:
                    // With 100 ms ticks a one-second emitter expires after about ten ticks.
                    // Expired emitters stay registered until the end of Pump, so they are still in
                    // the index during this tick's perception.
                    if (e.Emitter != null) { e.Emitter.Ttl -= dt; if (e.Emitter.Ttl <= 0f) expired.Add(e); }
                    break;
            }
        }

        // Second pass: parallel perception over the perceiving agents, each with its own location's LoS.
        if (refreshPerception)
        {
            // The index is rebuilt only on perception ticks, from the registry after player sync.
            Index.Rebuild(Entities.All);
            // Runs concurrently, so NearestPlayerDistance, Scheduler.DueForPerception, the LoS
            // closure and cell streaming requests are entered from several threads at once.
            Parallel.ForEach(perceptionSubstrate, agent =>
            {
                var dist = NearestPlayerDistance(agent);
                if (dist > PerceptionCutoffUnits) return;                      // far from players: inert
                if (!Scheduler.DueForPerception(agent, TimeMs, dist)) return;  // distance-gated perception rate
                var los = LosFor(agent.LocationId);
                PerceptionService.Refresh(agent, Index, los, TimeMs);
            });
        }

        // Movement runs after perception and one agent at a time. An agent whose cell is not
        // loaded is advanced with a null nav.
        foreach (var mover in movers)
        {
            var nav = Space?.CellAt(mover.LocationId, mover.Position)?.Nav;
            NavService.Advance(mover, dt, nav);
        }
        // Expired emitters are removed last, after everything that reads the registry.
        foreach (var e in expired) Entities.Unregister(e);
    }

    // LoS is injected as a closure capturing only the agent's loc.
    private Func<Vector3, Vector3, bool>? LosFor(uint locationId)
    {
        if (Space != null)
            return (a, b) =>
            {
                QueueSightlineCells(locationId, a, b);
                return Space.LineOfSight(locationId, a, b);
            };
        return null;
    }

    public void Load(uint loc, CellGrid grid, Cell cellRef, bool blocking = false) => Space?.LoadCell(loc, grid, cellRef, blocking);
    public void Unload(uint loc, CellGrid grid) => Space?.UnloadCell(loc, grid);
    /// <summary>
    /// False with no space.
    /// </summary>
    public bool IsCellReady(uint loc, Vector3 pos) => Space?.IsReady(loc, pos) ?? false;
    /// <summary>
    /// Without a space the location is returned unchanged.
    /// </summary>
    public uint ResolveLocation(uint loc) => Space?.ResolveLocation(loc) ?? loc;
    public void AddInstancedMapping(uint instanceId, uint parent) => Space?.AddInstancedMapping(instanceId, parent);
    public void RemoveInstancedMapping(uint instanceId) => Space?.RemoveInstancedMapping(instanceId);

    /// <summary>
    /// Without a space the input Z is returned, so callers see no change in height.
    /// </summary>
    public float FindHeight(Vector3 pos, uint loc, bool allowImprecision = false) => Space?.Height(loc, pos) ?? pos.Z;

    public float WalkHeight(Vector3 pos, uint loc, float maxStepUp = StepUpHeight) => Space?.WalkHeight(loc, pos, maxStepUp) ?? pos.Z;
    /// <summary>
    /// Keeps X and Y and replaces Z with the ground height; the location defaults to Appalachia.
    /// </summary>
    public Vector3 SetHeight(Vector3 pos, uint loc = WorldStateService.Appalachia, bool allowImprecision = false) => new(pos.X, pos.Y, FindHeight(pos, loc, allowImprecision));

    // Small stair/curb steps follow the walkable height; bigger vertical deltas, low ceilings and blockers
    // between the obstacle probe heights are rejected.
    public bool CanWalkStraight(Vector3 from, Vector3 to, uint loc, float stepBand, float agentHeight)
    {
        if (Space == null) return false;
        var q0x = new Vector3(to.X - from.X, to.Y - from.Y, 0);
        var dist = q0x.Length();
        // Moves under one unit are accepted without any probe.
        if (dist < 1f) return true;
        var steps = Math.Max(1, (int)MathF.Ceiling(dist / NoiseTraceLift));
        var fh = WalkHeight(from, loc, stepBand);
        if (float.IsNaN(fh)) fh = from.Z;
        var prev = from;
        var lastHit = from;
        var lastHitHeight = float.NaN;
        for (var i = 1; i <= steps; i++)
        {
            var t = (float)i / steps;
            // The height query uses the previous accepted height as Z, so step-up is measured from
            // where the agent stands rather than from the start.
            var p = new Vector3(from.X + q0x.X * t, from.Y + q0x.Y * t, fh);
            var h = WalkHeight(p, loc, stepBand);
            if (float.IsNaN(h)) return false;
            // The limit applies between neighbouring samples, so a gentle slope can climb further
            // in total than stepBand.
            if (MathF.Abs(h - fh) > stepBand) return false;
            // The ceiling probe reaches 32 units past the agent height, enough to tell whether the
            // head fits.
            if (agentHeight > 0f && CeilingDistance(new Vector3(p.X, p.Y, h), loc, agentHeight + 32f) < agentHeight) return false;

            float z = MathF.Max(fh, h) + ObstacleProbeHeight;
            if (float.IsNaN(lastHitHeight)) lastHitHeight = z;
            else if (z != lastHitHeight)
            {
                if (Space.MovementBlocked(loc, new Vector3(lastHit.X, lastHit.Y, lastHitHeight), new Vector3(prev.X, prev.Y, lastHitHeight))) return false;
                lastHit = prev;
                lastHitHeight = z;
            }
            fh = h;
            prev = p;
        }
        // The final open run is tested once the loop ends; it is skipped only if no sample was
        // ever taken.
        return float.IsNaN(lastHitHeight) ||
               !Space.MovementBlocked(loc, new Vector3(lastHit.X, lastHit.Y, lastHitHeight), new Vector3(prev.X, prev.Y, lastHitHeight));
    }

    /// <summary>
    /// Without a space maxProbe is returned, which reads as no ceiling.
    /// </summary>
    public float CeilingDistance(Vector3 pos, uint loc, float maxProbe = 4096f)
        => Space?.CeilingDistance(loc, pos, maxProbe) ?? maxProbe;

    // Standing eye to standing torso.
    public bool LineOfSight(Vector3 from, uint loc, Vector3 to) => LineOfSight(from, loc, to, StandEye, StandTarget);

    /// <summary>
    /// Cells along the line are queued for streaming before tracing. Both endpoints are lifted by
    /// their own heights. Without a space the answer is false.
    /// </summary>
    public bool LineOfSight(Vector3 from, uint loc, Vector3 to, float fromEye, float toHeight)
    {
        if (Space == null) return false;
        QueueSightlineCells(loc, from, to);
        return Space.LineOfSight(loc, from + new Vector3(0, 0, fromEye), to + new Vector3(0, 0, toHeight));
    }

    // LoS diagnostic for probes: what stopped the line.
    public string LineOfSightBlocker(Vector3 from, uint loc, Vector3 to)
        => Space?.LineOfSightBlocker(loc, from + new Vector3(0, 0, StandEye), to + new Vector3(0, 0, StandTarget)) ?? "clear";

    /// <summary>
    /// Without a space the full range is reported as free.
    /// </summary>
    public float RayDistance(Vector3 from, uint loc, Vector3 dir, float maxRange)
        => Space != null ? Space.Raycast(loc, from, dir, maxRange).Distance : maxRange;

    public RayHit Raycast(Vector3 from, uint loc, Vector3 dir, float maxRange)
        => Space != null ? Space.Raycast(loc, from, dir, maxRange) : RayHit.Miss(maxRange);

    // True if a solid (non-terrain) surface sits between two points.
    public bool PathBlockedBySolid(Vector3 from, uint loc, Vector3 to)
    {
        if (Space == null) return false;
        var delta = to - from;
        var dist = delta.Length();
        if (dist < 0.0001f) return false;
        var hit = Space.Raycast(loc, from, delta / dist, dist);
        return hit.Hit && hit.Distance < dist && hit.Kind != SurfaceKind.Terrain;
    }

    // Forward distance to the first surface along an actor's facing; float.MaxValue means nothing was hit
    // within the probe range.
    public float ObstacleAhead(uint loc, Vector3 pos, Vector3 rotation)
    {
        if (Space == null) return float.MaxValue;
        var pitch = rotation.X; var yaw = rotation.Z;
        var dir = new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Cos(yaw) * MathF.Cos(pitch), MathF.Sin(pitch));
        var hit = Space.Raycast(loc, pos, dir, 4096f);
        return hit.Hit ? hit.Distance : float.MaxValue;
    }

    /// <summary>Opens (the default) or closes a door's collision in the sim.</summary>
    public void ToggleDoor(uint loc, CellGrid grid, uint doorEid, Vector3 pos, bool open = true) => Space?.ToggleDoor(loc, pos, open, doorEid);
    public void AddDoor(uint formId, uint baseFormId, Vector3 pos, Vector3 rotation, float scale, uint loc, ObjectboundsStruct bounds) => Space?.AddDoor(loc, pos, formId, baseFormId, rotation, scale, bounds);
    public void RemoveDestructible(uint loc, Vector3 pos, uint formId) => Space?.RemoveDestructible(loc, pos, formId);

    // Player-built object collision: the object's triangles are added to the space at its position.
    public void AddBuiltObject(uint entityId, uint baseFormId, Vector3 pos, Vector3 rotationRad, float scale, uint loc)
    {
        // A zero entity or base form id, or an object with no triangles, adds nothing.
        if (Space == null || entityId == 0 || baseFormId == 0) return;
        // rotationRad: rotation in radians.
        var tris = Geometry.GeometrySource.TrianglesForObject(baseFormId, pos, rotationRad, scale);
        if (tris.Count == 0) return;
        Space.AddBuiltObject(loc, pos, entityId, tris.ToArray());
    }

    public void RemoveBuiltObject(uint entityId, Vector3 pos, uint loc) => Space?.RemoveBuiltObject(loc, pos, entityId);

    /// <summary>
    /// Planning is limited by a time budget of 4 ms by default. Without a space the result has an
    /// empty waypoint list.
    /// </summary>
    public NavPlanner.PlanResult Pathfind(Vector3 start, Vector3 goal, uint loc, AgentProfile agent, double budgetMs = 4) =>
        Space != null
            ? NavPlanner.Plan(Space, loc, start, goal, agent, budgetMs)
            : new NavPlanner.PlanResult { Waypoints = new List<Vector3>() };

    /// <summary>
    /// Searches only the navmesh of the cell containing the agent. Its sightline closure does not
    /// request streaming, unlike LosFor.
    /// </summary>
    public CoverSpot? FindCover(Vector3 agentPos, Vector3 threatPos, uint loc, float radius = 2048f, Func<Vector3, bool>? accept = null)
    {
        var cell = Space?.CellAt(loc, agentPos);
        if (cell?.Nav == null) return null;
        return CoverQuery.FindCover(cell.Nav, agentPos, threatPos, radius,
            (a, b) => Space!.LineOfSight(loc, a, b),
            accept);
    }

    /// <summary>
    /// Checks every loaded cell within 256 units, whatever the tolerance, and stops at the first
    /// containing triangle.
    /// </summary>
    public bool IsOnNavmesh(Vector3 pos, uint loc, float tol = 128f)
    {
        foreach (var c in CellsNear(loc, pos, 256f))
            if (c.Nav != null && c.Nav.FindContainedTriangle(pos, tol) >= 0) return true;
        return false;
    }

    // Nearest nav-mesh triangle centroid within radius that is in line of sight of pos; Vector3.Zero if none.
    public Vector3 NearestNavmeshPoint(Vector3 pos, uint loc, float radius = 768f)
    {
        if (Space == null) return Vector3.Zero;
        var best = Vector3.Zero;
        var bestDsq = float.PositiveInfinity;
        var r2 = radius * radius;
        foreach (var c in CellsNear(loc, pos, radius))
        {
            var nav = c.Nav;
            if (nav == null) continue;
            for (var i = 0; i < nav.Count; i++)
            {
                var centroid = nav.Centroid[i];
                var dsq = Vector3.DistanceSquared(centroid, pos);
                // The cheap distance tests come before the sightline trace, so only closer
                // candidates pay for a trace.
                if (dsq >= bestDsq || dsq > r2 || !Space.LineOfSight(loc, pos, centroid)) continue;
                bestDsq = dsq;
                best = centroid;
            }
        }
        return best;
    }

    // Random point on the navmesh: the center of a random nav triangle near pos.
    public Vector3 RandomPositionAround(Vector3 pos, uint loc, float radius)
    {
        // Picks among navmesh triangles whose center is within radius; a null pick becomes
        // Vector3.Zero.
        var t = TypeHelpers.Random(NavTrianglesNear(loc, pos, radius));
        return t?.Center ?? Vector3.Zero;
    }

    public Vector3 FindNewPosition(Vector3 pos, float radius, uint loc)
        => RandomPositionAround(pos, loc, radius);

    /// <summary>
    /// Only the vertical gap matters, since SetHeight keeps X and Y. Z 100 over ground at 50 gives
    /// 50, which is valid.
    /// </summary>
    public bool IsValidPosition(Vector3 pos, uint loc)
        => Vector3.Distance(pos, SetHeight(pos, loc)) < 64f;

    public void AddFURN(uint formId, Vector3 transform, uint loc, List<TriangleStruct> triangles) { }

    // Navmesh triangles around pos in every loaded cell touching the radius.
    public IEnumerable<Triangle> GetTriangles(Vector3 pos, uint loc, float radius, bool includeTerrain = false)
        => NavTrianglesNear(loc, pos, radius);

    // Collision triangles of the cells near pos inside a column box of the given radius.
    public IEnumerable<Triangle> GetSolidTriangles(Vector3 pos, uint loc, float radius)
    {
        // The box spans the full height range, so only horizontal distance filters triangles.
        var extent = new Vector3(radius, radius, float.MaxValue);
        var box = new BoundingBox(pos - extent, pos + extent);
        foreach (var c in CellsNear(loc, pos, radius))
            foreach (var tri in c.Collision.TrianglesInBox(box))
                yield return tri;
    }

    // Live entities in the location within radius, nearest first.
    public IEnumerable<SimEntity> EntitiesNear(uint loc, Vector3 pos, float radius)
    {
        var r2 = radius * radius;
        // The result is materialized and sorted, so later registry changes do not alter it.
        var list = all(this.Entities.All)
            .Where(e => e.Alive && e.LocationId == loc && Vector3.DistanceSquared(e.Position, pos) <= r2)
            .ToList();
        list.Sort((a, b) => Vector3.DistanceSquared(a.Position, pos).CompareTo(Vector3.DistanceSquared(b.Position, pos)));
        return list;
        static IEnumerable<SimEntity> all(IEnumerable<SimEntity> s) => s;
    }

    public SimEntity? EntityForActor(uint actorEntityId) => Entities.ForActor(actorEntityId);

    // Unload cells that have not been touched within the configured window.
    public void Tick()
    {
        if (Space == null) return;
        var now = DateTime.Now;
        // The loaded cells are copied first because unloading changes the collection during the
        // loop.
        foreach (var c in Space.LoadedCells.ToList())
        {
            // A cell unloads once its last touch is more than Settings.Instance.MaxCellTime
            // minutes old, measured in local time.
            if ((now - c.LastTouched).TotalMinutes > Settings.Instance.MaxCellTime)
            {
                Logging.Write(LogLevel.Info, "Unloading cell {0}, grid {1} (inactive)", c.LocationId.ToHex(), c.Grid);
                Space.UnloadCell(c.LocationId, c.Grid);
            }
        }
    }

    /// <summary>
    /// Sorted by location, then grid, with age in minutes rounded to two decimals; empty without a
    /// space.
    /// </summary>
    public IEnumerable<string> GetLastTouchedList() =>
        Space?.LoadedCells.OrderBy(c => c.LocationId).ThenBy(c => c.Grid)
              .Select(c => $"{c.LocationId.ToHex()}/{c.Grid} - Age: {Math.Round((DateTime.Now - c.LastTouched).TotalMinutes, 2)}m") ?? Enumerable.Empty<string>();

    // Loaded cells within radius of pos.
    private IEnumerable<SimCell> CellsNear(uint loc, Vector3 pos, float radius)
        => Space?.CellsInRadius(loc, pos, radius) ?? Enumerable.Empty<SimCell>();

    // Navmesh triangles whose center lies within radius of pos.
    private IEnumerable<Triangle> NavTrianglesNear(uint loc, Vector3 pos, float radius)
    {
        var r2 = radius * radius;
        foreach (var c in CellsNear(loc, pos, radius))
        {
            var nav = c.Nav;
            if (nav == null) continue;
            for (var i = 0; i < nav.Count; i++)
            {
                var tri = nav.Source[i];
                if (Vector3.DistanceSquared(tri.Center, pos) <= r2)
                    yield return tri;
            }
        }
    }

    public void Dispose() => Space?.Dispose();

    // Request streaming of the cells a sightline crosses.
    private void QueueSightlineCells(uint loc, Vector3 from, Vector3 to)
    {
        // Streaming is requested only for Appalachia and only when the world has a cell manager.
        if (_world?.CellManager == null || loc != WorldStateService.Appalachia) return;
        // Demand queueing is only for sightlines near a player.
        if (!SegmentNearAnyPeer(loc, from, to)) return;
        foreach (var g in SimSpace.GetCellsAlongLine(from, to))
            _world.CellManager.RequestStream(g);
    }

    private bool SegmentNearAnyPeer(uint loc, Vector3 from, Vector3 to)
    {
        // The same 12288-unit reach as the perception cutoff. Only the two endpoints are measured,
        // so a long line passing near a player with both ends far away does not qualify.
        const float cutoffSquared = 12288f * 12288f;
        foreach (var peer in _world!.ActorManager.GetPeers())
        {
            var actor = peer?.ActiveActor;
            if (actor == null || actor.Disabled || actor.LocationId != loc) continue;
            if (Vector3.DistanceSquared(actor.Position, from) <= cutoffSquared || Vector3.DistanceSquared(actor.Position, to) <= cutoffSquared)
                return true;
        }
        return false;
    }
}
