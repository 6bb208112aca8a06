/*
 * Fills an actor's perception record with the living actors within sight range, the subset inside
 * its field of view and line of sight, and the sound emitters it can hear, each with an intensity.
 * It queries the spatial index twice, once with the sight radius and once with the hearing radius,
 * then replaces the three lists, stamps the time and increments Version. The field-of-view test
 * compares horizontal angles only.
 */
using System.Numerics;
using Server76.Logic.WorldSpaceSim.Entities;
using Server76.Logic.WorldSpaceSim.Runtime;

namespace Server76.Logic.WorldSpaceSim.Perception;

/// <summary>Builds every agent's PerceptionState — the single place "what does X know about the
/// world" is computed, so combat/AI/UI/social all read consistent answers.</summary>
public static class PerceptionService
{
    /// <param name="lineOfSight">Host-provided visibility test, or null to
    /// skip LOS and rely on distance + FOV only.</param>
    public static void Refresh(SimEntity agent, SimSpatialIndex index,
        Func<Vector3, Vector3, bool> lineOfSight, long timeMs)
    {
        var me = agent?.Perception;
        if (me == null || agent!.Kind != SimEntityKind.Actor) return;

        // Radii are clamped to at least 1 so a zero or negative setting still gives a usable query
        // and squared cap.
        float sightCap = MathF.Max(1f, me.SightRadius);
        float sightCapSq = sightCap * sightCap;
        float hearCap = MathF.Max(1f, me.HearingRadius);
        float hearCapSq = hearCap * hearCap;

        var eye = agent.Position + new Vector3(0, 0, agent.EyeHeight);
        var nearby = new List<SimEntity>();
        var visible = new List<SimEntity>();
        var sounds = new List<(Vector3, float)>();

        foreach (var other in index.Query(agent.LocationId, agent.Position, sightCap))
        {
            if (ReferenceEquals(other, agent) || !other.Alive || other.Kind != SimEntityKind.Actor) continue;
            // The index returns whole buckets, so exact distance is filtered here; Nearby ignores
            // field of view.
            if (Vector3.DistanceSquared(other.Position, agent.Position) > sightCapSq) continue;
            nearby.Add(other);

            if (!InFieldOfView(agent, other, me.FovDegrees)) continue;

            var targetEye = other.Position + new Vector3(0, 0, other.TargetHeight);
            if (lineOfSight == null || lineOfSight(eye, targetEye))
                visible.Add(other);
        }

        // Hearing: sounds play independent of FOV but still need LOS (walls block sound).
        foreach (var other in index.Query(agent.LocationId, agent.Position, hearCap))
        {
            if (other.Kind != SimEntityKind.Sound || other.Emitter is not { } em || !other.Alive) continue;
            // Sounds emitted by this agent's own actor are skipped.
            if (em.SourceEntityId != 0 && agent.Actor != null && em.SourceEntityId == agent.Actor.EntityId) continue;
            float dsq = Vector3.DistanceSquared(other.Position, agent.Position);
            // The emitter radius is capped by hearing range, and a non-positive one falls back to
            // it. With hearCap 1000, Radius 400, distance 200 and Loudness 2, intensity is (1 -
            // 0.5) * 2 = 1.
            float radius = MathF.Min(hearCap, em.Radius <= 0 ? hearCap : em.Radius);
            if (dsq > MathF.Min(hearCapSq, radius * radius)) continue;
            if (lineOfSight != null && !lineOfSight(eye, other.Position + new Vector3(0, 0, 8f))) continue;
            float dist = MathF.Sqrt(dsq);
            float intensity = MathF.Max(0f, 1f - dist / radius) * MathF.Max(0.01f, em.Loudness);
            if (intensity > 0f) sounds.Add((other.Position, intensity));
        }

        me.Nearby = nearby;
        me.Visible = visible;
        me.Sounds = sounds;
        me.ComputedAtMs = timeMs;
        me.Version++;
    }

    private static bool InFieldOfView(SimEntity agent, SimEntity target, float fovDegrees)
    {
        if (fovDegrees >= 360f) return true;
        Vector3 toTarget = target.Position - agent.Position;
        Vector2 toT2 = new(toTarget.X, toTarget.Y);
        // A target at nearly the same XY position counts as in view.
        if (toT2.LengthSquared() < 1e-4f) return true;   // on top of them
        toT2 = Vector2.Normalize(toT2);
        // Facing.Z is the yaw, with sin giving X and cos giving Y, so yaw 0 faces +Y; a 90 degree
        // FOV accepts targets up to 45 degrees off.
        float yaw = agent.Facing.Z;
        Vector2 facing = Vector2.Normalize(new Vector2(MathF.Sin(yaw), MathF.Cos(yaw)));
        float angle = MathF.Acos(Math.Clamp(Vector2.Dot(facing, toT2), -1f, 1f));
        return angle * (180f / MathF.PI) <= fovDegrees * 0.5f;
    }
}
