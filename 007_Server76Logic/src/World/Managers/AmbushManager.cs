/*
 * Keeps NPCs with activate-parent triggers dormant in groups keyed by trigger form id and
 * location, and wakes them when a connected player enters the trigger box or a member is attacked.
 * TryRegisterAmbusher turns each activate-parent reference into a box, adds the actor to that
 * group and disables its AI. Each Tick runs under one lock: it prunes dead or deleted members,
 * springs groups whose box contains a player at the same location, and advances the sprung time.
 * Each member becomes ready and aggressive once its delay has passed. Actors leaving the
 * ActorManager are dropped through its ActorRemoved event.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Dormant ambush AI: enemies tied to activate-parent trigger references stay
/// inert until a player at the same location steps into the trigger box,
/// after which each activates after its delay and turns hostile.
/// </summary>
public class AmbushManager
{
    private readonly WorldStateService worldState;

    /// <summary>Minimum trigger box height.</summary>
    private const float ZFloor = 48f;

    /// <summary>
    /// One dormant NPC in a group; Delay is compared against the group's SprungElapsed, and
    /// Activated keeps it from being woken twice.
    /// </summary>
    private sealed class AmbushMember
    {
        public Actor Actor = null!;
        public float Delay;
        public bool Activated;
    }

    /// <summary>
    /// Sprung is only ever set to true, and SprungElapsed counts deltaTime from the tick in which
    /// the group sprang.
    /// </summary>
    private sealed class AmbushGroup
    {
        public uint TriggerFormId;
        public uint LocationId;
        public Box Box = null!;
        public bool Sprung;
        public float SprungElapsed;
        public readonly List<AmbushMember> Members = new();
    }

    /// <summary>
    /// Groups, their member lists and peerScratch are touched only while holding sync, since the
    /// ActorRemoved subscription and every public method reach them.
    /// </summary>
    private readonly Dictionary<(uint, uint), AmbushGroup> groups = new();
    private readonly object sync = new();
    private readonly List<(Vector3 Pos, uint Location)> peerScratch = new();

    public AmbushManager(WorldStateService worldState)
    {
        this.worldState = worldState;
        // Subscribing here means an actor removed from the ActorManager leaves every group through
        // RemoveMembers.
        worldState.ActorManager.ActorRemoved += RemoveMember;
    }

    private void RemoveMember(Actor actor)
    {
        if (actor != null)
            RemoveMembers(new[] { actor });
    }

    /// <summary>
    /// Disables the NPC's AI and registers it with the ambush group of each
    /// activate-parent trigger that resolves to a box.
    /// </summary>
    public bool TryRegisterAmbusher(Actor actor, REFR? achr)
    {
        // Actors without AI, already dead, or with no activate-parent references are not touched
        // and stay active.
        if (actor?.AI == null || actor.IsDead || achr?.Activateparentrefs == null || achr.Activateparentrefs.Count == 0)
            return false;

        var registered = false;
        foreach (var activateParent in achr.Activateparentrefs)
        {
            var triggerFormId = activateParent.Reference;
            if (triggerFormId == 0)
                continue;

            var box = ResolveTriggerBox(triggerFormId);
            if (box is null)
                continue;

            var location = actor.LocationId;
            lock (sync)
            {
                var key = (triggerFormId, location);
                if (!groups.TryGetValue(key, out var group))
                    groups[key] = group = new AmbushGroup
                    {
                        TriggerFormId = triggerFormId,
                        LocationId = location,
                        Box = box
                    };

                // An actor with several activate parents joins one group per resolved trigger; a
                // negative delay is clamped to zero so it wakes as soon as the group springs.
                group.Members.Add(new AmbushMember { Actor = actor, Delay = MathF.Max(0, activateParent.Delay) });
            }

            // Inert the instant the actor is registered: no pathing, no
            // reactions, no engagement.
            actor.AI.SetDisabled();
            registered = true;
        }

        // If no trigger resolved to a box, the AI is left as it was and false is returned.
        if (registered)
            Logging.Write(LogLevel.Debug, "[Ambush] {0} '{1}' registered dormant (loc {2})",
                actor.EntityId.ToHex(), actor.Name, actor.LocationId.ToHex());

        return registered;
    }

    /// <summary>Resolves the trigger's REFR extents into a world-space box centered on the reference.</summary>
    private Box? ResolveTriggerBox(uint triggerFormId)
    {
        var triggerRef = worldState.DataService.Get<REFR>(triggerFormId);
        if (triggerRef?.Bounds == null || triggerRef.Bounds.Length < 3 || triggerRef.Position == null || triggerRef.Position.Length < 3)
            return null;

        // Bounds are scaled by the reference scale, treating zero or negative scale as 1: bounds
        // (200, 100, 20) at scale 2 give a size of (400, 200, 40).
        var size = TypeHelpers.ToVector3(triggerRef.Bounds) * (triggerRef.Scale <= 0 ? 1f : triggerRef.Scale);
        if (size.X == 0 && size.Y == 0)
            return null;

        var center = TypeHelpers.ToVector3(triggerRef.Position);
        var rotationDegrees = TypeHelpers.ToVector3(triggerRef.Rotation ?? new float[3]);
        var angles = rotationDegrees * (MathF.PI / 180f);
        // With that example the height becomes max(40, 48) = 48; rotation is converted from
        // degrees to radians, and a missing rotation counts as zero.
        var height = MathF.Max(size.Z, ZFloor);
        return new Box(center, size.X, size.Y, height, angles.X, angles.Y, angles.Z);
    }

    /// <summary>
    /// Taking damage springs the dormant group the attacked actor belongs to.
    /// The attacked actor activates at once; the other members follow after
    /// their delays in Tick.
    /// </summary>
    public void WakeOnAttacked(Actor actor)
    {
        if (actor == null || actor.IsDead)
            return;

        // Only the first unsprung group containing the actor is sprung and the method returns
        // after that match; groups that already sprang are skipped.
        lock (sync)
        {
            if (groups.Count == 0)
                return;

            foreach (var pair in groups)
            {
                var group = pair.Value;
                if (group.Sprung)
                    continue;

                var isMember = false;
                foreach (var member in group.Members)
                {
                    if (ReferenceEquals(member.Actor, actor))
                    {
                        isMember = true;
                        break;
                    }
                }

                if (!isMember)
                    continue;

                group.Sprung = true;
                group.SprungElapsed = 0f;
                Logging.Write(LogLevel.Info, "[Ambush] sprung by damage: trigger {0} loc {1}, {2} member(s)",
                    group.TriggerFormId.ToHex(), group.LocationId.ToHex(), group.Members.Count);

                // Only the attacked actor wakes here; the other members wait for Tick, where
                // SprungElapsed starts from zero.
                foreach (var member in group.Members)
                {
                    if (!member.Activated && ReferenceEquals(member.Actor, actor))
                    {
                        member.Activated = true;
                        member.Actor.AI?.SetReady();
                        member.Actor.AI?.SetAggression(true);
                    }
                }

                return;
            }
        }
    }

    /// <summary>Drops the given actors from every group and removes groups left empty.</summary>
    public void RemoveMembers(IEnumerable<Actor> actors)
    {
        if (actors == null)
            return;

        var ids = new HashSet<uint>();
        foreach (var actor in actors)
        {
            if (actor != null)
                ids.Add(actor.EntityId);
        }

        if (ids.Count == 0)
            return;

        lock (sync)
        {
            if (groups.Count == 0)
                return;

            List<(uint, uint)>? empty = null;
            foreach (var pair in groups)
            {
                var group = pair.Value;
                // Members are matched by EntityId rather than by reference, and entries with a
                // null actor are cleared at the same time.
                group.Members.RemoveAll(m => m.Actor == null || ids.Contains(m.Actor.EntityId));
                if (group.Members.Count == 0)
                    (empty ??= new()).Add(pair.Key);
            }

            // Empty groups are removed after the loop because a Dictionary cannot be modified
            // while it is being enumerated.
            if (empty != null)
                foreach (var key in empty)
                    groups.Remove(key);
        }
    }

    public void Tick(float deltaTime)
    {
        lock (sync)
        {
            if (groups.Count == 0)
                return;

            // Snapshot the connected player positions once per tick.
            peerScratch.Clear();
            // Disconnected sessions and AI-controlled active actors are left out, so only
            // connected players can spring a trigger.
            foreach (var session in worldState.ActorManager.GetPeers())
            {
                var actor = session?.ActiveActor;
                if (actor == null || session!.IsDisconnected || actor.IsAI)
                    continue;

                peerScratch.Add((actor.Position, actor.LocationId));
            }

            List<(uint, uint)>? empty = null;
            foreach (var pair in groups)
            {
                var group = pair.Value;
                // Dead or deleted members are pruned every tick, and a group left empty is removed
                // below even if it had sprung.
                group.Members.RemoveAll(m => m.Actor == null || m.Actor.Deleted || m.Actor.IsDead);
                if (group.Members.Count == 0)
                {
                    (empty ??= new()).Add(pair.Key);
                    continue;
                }

                // The first qualifying player springs the group, and the loop breaks so the log
                // line is written once.
                if (!group.Sprung && peerScratch.Count > 0)
                {
                    foreach (var (pos, location) in peerScratch)
                    {
                        if (location != group.LocationId)
                            continue;

                        // Outside the main worldspace the position is wrapped
                        // into the trigger's cell frame before the box test.
                        var probe = group.LocationId == WorldStateService.Appalachia
                            ? pos
                            : WrapToCellFrame(pos, group.Box.Position);

                        if (!group.Box.Contains(probe))
                            continue;

                        group.Sprung = true;
                        group.SprungElapsed = 0;
                        Logging.Write(LogLevel.Info, "[Ambush] sprung: trigger {0} loc {1}, {2} member(s)",
                            group.TriggerFormId.ToHex(), group.LocationId.ToHex(), group.Members.Count);
                        break;
                    }
                }

                if (!group.Sprung)
                    continue;

                // Time is added in the same tick that springs the group, so with deltaTime 0.5 a
                // member with delay 0 wakes at once and one with delay 1.5 wakes on the third
                // tick, counting the springing one.
                group.SprungElapsed += deltaTime;
                foreach (var member in group.Members)
                {
                    if (member.Activated || member.Delay > group.SprungElapsed)
                        continue;

                    member.Activated = true;
                    var ai = member.Actor.AI;
                    if (ai != null)
                    {
                        ai.SetReady();
                        ai.SetAggression(true);
                    }
                }
            }

            if (empty != null)
                foreach (var key in empty)
                    groups.Remove(key);
        }
    }

    /// <summary>Wraps a world position into the frame of a reference center on a 4096 unit grid.</summary>
    private static Vector3 WrapToCellFrame(Vector3 pos, Vector3 center)
    {
        // Subtracting the nearest multiple of 4096 brings the offset into about -2048..2048: with
        // center X 100 and position X 8300 the delta 8200 loses 2 × 4096, giving X 108; Z is kept
        // as is.
        float WrapDelta(float delta) => delta - MathF.Round(delta / 4096f) * 4096f;
        return new Vector3(center.X + WrapDelta(pos.X - center.X), center.Y + WrapDelta(pos.Y - center.Y), pos.Z);
    }
}
