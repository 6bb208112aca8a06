using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Logic.WorldSpaceSim.Events;
using Server76.Logic.AI;
using Server76.Logic.World.Classes;

namespace Server76.Logic.WorldSpaceSim.Entities;

/// <summary>
/// A simulated being, sound or projectile. Which optional parts are set depends on the factory that
/// built it: agents get nav and perception, players only an actor and the biped profile, sounds an
/// emitter, projectiles a collision body.
/// </summary>
public sealed class SimEntity
{
    /// <summary>Target body height at standing stance.</summary>
    private const float StandingTarget = 64f;

    public int Id { get; }
    public SimEntityKind Kind { get; }

    /// <summary>WRLD form id of the WorldSpace currently containing this entity.</summary>
    public uint LocationId { get; internal set; }

    /// <summary>Position in entry coordinates (+Y forward, +Z up).</summary>
    public Vector3 Position { get; internal set; }

    /// <summary>Facing direction (unit-ish vector). +Y forward, in entry coords.</summary>
    public Vector3 Facing { get; internal set; }

    /// <summary>True while crouching, which lowers the eye and target height.</summary>
    public bool Crouching { get; internal set; }

    /// <summary>Standing eye height taken from the agent profile, 128 when the profile gives none.</summary>
    private float StandingEye => Profile.Height > 0 ? Profile.Height : 128f;

    /// <summary>
    /// Crouching halves the standing eye. A profile height of 160 gives 160 standing and 80
    /// crouched. The 128 fallback gives 64 crouched.
    /// </summary>
    public float EyeHeight
    {
        get
        {
            return Crouching ? StandingEye * 0.5f : StandingEye;
        }
    }

    /// <summary>Target body height. Crouching lowers it by half alongside the eye.</summary>
    public float TargetHeight => Crouching ? StandingTarget * 0.5f : StandingTarget;

    /// <summary>Live game-logic actor for AI/behavior processing.</summary>
    public Actor? Actor { get; }

    /// <summary>Compiled AI node data.</summary>
    public AINode? Node { get; }
    public AgentProfile Profile { get; internal set; }
    public NavAgentState? Nav { get; }
    public PerceptionState? Perception { get; }
    public CollisionBody? Body { get; }
    public SoundEmitter? Emitter { get; }

    /// <summary>
    /// Created only on the first Subscribe. An entity that never subscribes holds no queue and
    /// Deliver drops everything sent to it.
    /// </summary>
    private ConcurrentQueue<SimEvent>? _inbox;
    private int _subscribedMask;

    /// <summary>
    /// Each kind is one bit of the mask, so kind values must stay below 32 because the shift count
    /// wraps at 32. Subscribing to the same kind twice changes nothing.
    /// </summary>
    public void Subscribe(SimEventKind kind)
    {
        _inbox ??= new ConcurrentQueue<SimEvent>();
        _subscribedMask |= 1 << (int)kind;
    }

    public bool IsSubscribed(SimEventKind kind) => (_subscribedMask & (1 << (int)kind)) != 0;

    internal void Deliver(SimEvent e)
    {
        // Events of kinds not subscribed to are dropped rather than queued.
        if (_inbox is not null && IsSubscribed(e.Kind)) _inbox.Enqueue(e);
    }

    /// <summary>
    /// Returns a shared empty array when nothing is waiting. Otherwise takes every queued event in
    /// arrival order, including any enqueued while the loop runs.
    /// </summary>
    public SimEvent[] DrainEvents()
    {
        if (_inbox is null || _inbox.IsEmpty) return System.Array.Empty<SimEvent>();
        var list = new System.Collections.Generic.List<SimEvent>();
        while (_inbox.TryDequeue(out SimEvent e)) list.Add(e);
        return list.ToArray();
    }

    public bool Alive { get; internal set; } = true;

    private SimEntity(int id, SimEntityKind kind, Actor? actor, AINode? node,
        NavAgentState? nav, PerceptionState? perception, CollisionBody? body, SoundEmitter? emitter)
    {
        Id = id;
        Kind = kind;
        Actor = actor;
        Node = node;
        Nav = nav;
        Perception = perception;
        Body = body;
        Emitter = emitter;
    }

    /// <summary>AI-controlled agent with nav and perception state.</summary>
    internal static SimEntity CreateAgent(int id, Actor actor, AINode? node, AgentProfile profile)
        => new(id, SimEntityKind.Actor, actor, node, new NavAgentState(), new PerceptionState(), null, null)
        {
            Profile = profile,
            LocationId = actor?.LocationId ?? 0,
            Position = actor?.Position ?? Vector3.Zero,
            Facing = actor?.Rotation ?? Vector3.Zero
        };

    /// <summary>Player-controlled entity; no nav/perception/AI.</summary>
    internal static SimEntity CreatePlayer(int id, Actor actor)
        => new(id, SimEntityKind.Actor, actor, null, null, null, null, null)
        {
            Profile = AgentProfile.Biped,
            LocationId = actor?.LocationId ?? 0,
            Position = actor?.Position ?? Vector3.Zero,
            Facing = actor?.Rotation ?? Vector3.Zero
        };

    /// <summary>
    /// Sounds carry no actor or profile, and their facing stays the zero vector.
    /// </summary>
    internal static SimEntity CreateSound(int id, uint locationId, Vector3 position, SoundEmitter emitter)
        => new(id, SimEntityKind.Sound, null, null, null, null, null, emitter)
        {
            LocationId = locationId,
            Position = position
        };

    /// <summary>
    /// Projectiles carry no actor or profile, and their facing stays the zero vector.
    /// </summary>
    internal static SimEntity CreateProjectile(int id, uint locationId, Vector3 position, CollisionBody body)
        => new(id, SimEntityKind.Projectile, null, null, null, null, body, null)
        {
            LocationId = locationId,
            Position = position
        };

    public override string ToString()
        => $"SimEntity#{Id} {Kind} loc={TypeHelpers.ToHex(LocationId)} pos={Position}";
}

/// <summary>Radial disturbance a Sound entity radiates for its time to live.</summary>
public sealed class SoundEmitter
{
    public float Radius { get; internal set; }
    public float Loudness { get; internal set; }
    public float Ttl { get; internal set; }
    public int SoundType { get; internal set; }
    public uint SourceEntityId { get; internal set; }
}
