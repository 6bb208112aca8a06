using System.Numerics;
using Server76.Logic.WorldSpaceSim.Entities;
using Server76.Logic.WorldSpaceSim.Geometry;

namespace Server76.Logic.WorldSpaceSim.Nav
{
    public static class NavService
    {
        private const float ArriveDistance = 48f;
        private const float WaypointReach = 24f;

        /// <summary>
        /// Floor on locomotion speed so a moving creature never crawls below a visible pace,
        /// whatever its profile's walk or run speed.
        /// </summary>
        private const float MinSpeed = 75f;

        /// <summary>Free-fall acceleration in world units per second squared.</summary>
        public const float GravityAccel = 676.98755f;

        /// <summary>Smallest drop below the current height that is treated as a fall rather than a
        /// step down onto the floor.</summary>
        public const float AirborneDrop = 64f;

        /// <summary>
        /// One ground-locked travel step: the flat move toward <paramref name="target"/>, pinned to the floor.
        /// A step that would outrun <c>speed * dt</c> lands on the target instead, so a slow creature can't
        /// sweep past it. With <paramref name="waterZ"/> set, the step is seated on the water plane. Otherwise
        /// <paramref name="floorHeight"/> is probed under the step; where it finds nothing, the target's
        /// height is used. A drop larger than <see cref="AirborneDrop"/> becomes a fall under
        /// <see cref="GravityAccel"/>; anything else seats the step on the floor.
        /// </summary>
        public static Vector3 StepGround(Vector3 current, Vector3 target, float speed, float dt,
            ref float fallVelocity, bool groundClamp, Func<Vector3, float> floorHeight, float? waterZ)
        {
            var delta = target - current;
            float dist = delta.Length();
            float move = speed * dt;
            // A step that would reach or pass the target lands on it. A near-zero distance also
            // lands on it, which avoids dividing by zero.
            var next = dist < 0.0001f || move >= dist ? target : current + (delta / dist) * move;
            if (!groundClamp)
                return next;

            // Swimming: seat the step on the water plane without probing the floor beneath.
            if (waterZ.HasValue)
            {
                fallVelocity = 0f;
                next.Z = waterZ.Value;
                return next;
            }

            if (floorHeight != null)
            {
                float from = current.Z;
                // The floor is probed at the current height, not at the target's.
                float floor = floorHeight(new Vector3(next.X, next.Y, from));
                // No floor under this spot: follow the target's height.
                if (float.IsNaN(floor))
                    floor = target.Z;
                // Example: from Z 200 over a floor at 100 with dt 0.05, velocity rises by about
                // 33.85 and Z drops about 1.69, to about 198.31. A drop of exactly 64 is still a
                // step.
                if (from - floor > AirborneDrop)
                {
                    // Off a ledge: fall instead of stepping, never below the floor.
                    fallVelocity += GravityAccel * dt;
                    // Landing clamps to the floor and resets the fall velocity.
                    next.Z = MathF.Max(floor, from - fallVelocity * dt);
                    if (next.Z <= floor)
                        fallVelocity = 0f;
                }
                else
                {
                    // Up and on flat ground alike, a step seats exactly on what is under it.
                    fallVelocity = 0f;
                    next.Z = floor;
                }
            }
            return next;
        }

        /// <summary>Plan a path to <paramref name="goal"/> and store it on the entity's <see cref="NavAgentState"/>.
        /// <paramref name="budgetMs"/> defaults to <see cref="NavPlanner.DefaultBudgetMs"/>; scale it with
        /// <see cref="NavPlanner.BudgetForDistance"/> for long trips that would
        /// otherwise exhaust the budget before reaching the goal.</summary>
        public static bool SetGoal(SimEntity agent, Server76.Logic.WorldSpaceSim.Space.SimSpace space, uint loc, Vector3 goal,
            bool run, double budgetMs = NavPlanner.DefaultBudgetMs)
        {
            if (agent?.Nav == null)
                return false;

            var plan = NavPlanner.Plan(space, loc, agent.Position, goal, agent.Profile, budgetMs);
            if (plan.Waypoints == null || plan.Waypoints.Count == 0)
            {
                agent.Nav.ClearGoal();
                return false;
            }

            agent.Nav.Waypoints.Clear();
            for (int i = 0; i < plan.Waypoints.Count; i++)
            {
                // The smoother's first point is normally the start position; it is dropped if
                // within 24 units of the agent.
                if (i == 0 && Vector3.DistanceSquared(plan.Waypoints[0], agent.Position) < WaypointReach * WaypointReach)
                    continue;
                agent.Nav.Waypoints.Add(plan.Waypoints[i]);
            }
            agent.Nav.WaypointIndex = 0;

            agent.Nav.Goal = goal;
            agent.Nav.Run = run;
            // False when the only waypoint was the dropped start point.
            return agent.Nav.Waypoints.Count > 0;
        }

        /// <param name="mesh">Optional floor mesh; when it has a height under the new position, the
        /// entity is seated on it.</param>
        /// <returns>True while the entity still has somewhere to go.</returns>
        public static bool Advance(SimEntity agent, float dt, NavGraph mesh = null)
        {
            var nav = agent?.Nav;
            if (nav == null || !nav.HasGoal)
                return false;

            if (nav.WaypointIndex >= nav.Waypoints.Count)
            {
                nav.ClearGoal();
                return false;
            }

            // Example: a walk speed of 40 is raised to 75, which moves 7.5 units at dt 0.1.
            float speed = Math.Max(MinSpeed,
                nav.Run ? agent.Profile.RunSpeed : agent.Profile.WalkSpeed);
            float budget = speed * dt;
            var pos = agent.Position;

            // Leftover budget carries past each reached waypoint, so one tick can pass several
            // waypoints.
            while (budget > 0f && nav.WaypointIndex < nav.Waypoints.Count)
            {
                var wp = nav.Waypoints[nav.WaypointIndex];
                var delta = wp - pos;
                float dist = delta.Length();
                if (dist <= 0.001f)
                {
                    nav.WaypointIndex++;
                    continue;
                }

                if (dist <= budget)
                {
                    pos = wp;
                    budget -= dist;
                    nav.WaypointIndex++;
                }
                else
                {
                    pos = pos + (delta / dist) * budget;
                    budget = 0f;
                    // Facing changes only when the tick ends partway along a segment.
                    agent.Facing = FaceToward(agent.Facing, pos, wp);
                }
            }

            // The height is sampled at the entity's previous Z. With no sample, the interpolated Z
            // stands.
            if (mesh != null && mesh.SampleHeight(new Vector3(pos.X, pos.Y, agent.Position.Z), out float floor))
                pos.Z = floor;

            agent.Position = pos;

            // Coming within 48 units of the goal ends travel even if waypoints remain.
            if (nav.WaypointIndex >= nav.Waypoints.Count ||
                Vector3.DistanceSquared(pos, nav.Goal) <= ArriveDistance * ArriveDistance)
            {
                nav.ClearGoal();
                return false;
            }

            return true;
        }

        private static Vector3 FaceToward(Vector3 currentFacing, Vector3 from, Vector3 to)
        {
            var d = to - from;
            if (MathF.Abs(d.X) < 0.0001f && MathF.Abs(d.Y) < 0.0001f)
                return currentFacing;
            // Yaw 0 points along +Y. It is stored in Z, and X and Y are kept.
            float yaw = MathF.Atan2(d.X, d.Y);
            return new Vector3(currentFacing.X, currentFacing.Y, yaw);
        }
    }
}
