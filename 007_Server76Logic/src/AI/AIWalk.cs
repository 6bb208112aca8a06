/*
 * Moves one AI actor through the world each tick along a goal, a queue of waypoints and an
 * optional far goal reached section by section, on the ground, in water, in flight, in a lunge or
 * in a ballistic jump. SetGoalPosition picks the route: a smoothed flight curve for flyers, a
 * single waypoint when a straight walk within 768 units is possible, or a job queued to
 * PathfindQueue whose result OnPathComputed stores under a lock and a later Tick applies, matched
 * by request id. Tick runs jump playback, off-mesh recovery, pickup of a finished search and
 * section chaining before MoveActor, which handles yielding, stuck detection, speed, facing and
 * the position update. Vector3.Zero is the "unset" marker in every goal and waypoint field.
 * StopWalking resets all walking state and bumps the request id so late results are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using static Server76.Logic.ESM.SubSignatures.EFID;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using Logging = Server76.Logic.Common.Logging;
using LogLevel = Server76.Logic.Common.LogLevel;


namespace Server76.Logic.AI {
    using Common = Server76.Common.Common;

    /// <summary>
    /// Zero vectors in GoalPosition, nextPosition, ultimateGoal and lastSectionStart mean unset, so
    /// a real goal at the world origin cannot be walked to; SetGoalPosition refuses it.
    /// </summary>
    public class AIWalk {
        /// <summary>
        /// Set by Roam and WalkDirect and cleared by StopWalking; other goal changes leave it as it
        /// was.
        /// </summary>
        public bool IsRoaming { get; private set; }
        /// <summary>
        /// Stored by SetGoalPosition and carried into the re-paths made by the watchdog and
        /// ContinueToUltimate.
        /// </summary>
        public bool IsCombatApproach { get; private set; }

        private float lungeSpeed;
        private readonly AINode node;
        private readonly AIDetection detection;
        /// <summary>
        /// False in the gap between sections, after GoalPosition is cleared but while ultimateGoal
        /// still waits; IsTravelling stays true there.
        /// </summary>
        public bool HasGoal => GoalPosition != Vector3.Zero;
        public bool IsTravelling => GoalPosition != Vector3.Zero || ultimateGoal != Vector3.Zero || calculatingPath;
        /// <summary>
        /// True from RequestPath until the result is applied or abandoned; Tick does not move the
        /// actor while it is set.
        /// </summary>
        private bool calculatingPath;
        /// <summary>
        /// Run flag of the current step; sectionShouldRun keeps the run flag that chained sections
        /// reuse.
        /// </summary>
        private bool shouldRun;
        private float doorScanTime;
        private float offMeshScanTime;
        private float fallVelocity;
        private float footstepTime;
        public Vector3 GoalPosition { get; private set; } = Vector3.Zero;
        private bool sectionShouldRun;
        /// <summary>
        /// Waypoints after nextPosition. Route changes clear it before enqueueing, and readers such
        /// as GetQueue take snapshot copies.
        /// </summary>
        private readonly ConcurrentQueue<Vector3> currentPath = new ConcurrentQueue<Vector3>();
        private Vector3 nextPosition = Vector3.Zero;
        /// <summary>
        /// Far destination kept when the computed path ended more than SectionArriveDist short of
        /// it; ContinueToUltimate requests the next section from here once GoalPosition is cleared.
        /// </summary>
        private Vector3 ultimateGoal = Vector3.Zero;
        /// <summary>
        /// Where the current section began; ContinueToUltimate ends chaining when a section
        /// finished less than MinSectionProgress from it.
        /// </summary>
        private Vector3 lastSectionStart = Vector3.Zero;
        /// <summary>
        /// Distances in world units: SectionArriveDist ends chaining, MinSectionProgress is the
        /// per-section progress floor and the jump preview length, MaxJitterStep is the arrival
        /// radius and the allowed height step, DirectShortcutMaxDist bounds straight-walk shortcuts
        /// and off-mesh searches.
        /// </summary>
        const float SectionArriveDist = 160.0f;
        const float MinSectionProgress = 96f;
        const float DoorReach = 192f;
        const float MaxJitterStep = 64f;
        const float DirectShortcutMaxDist = 768f;
        /// <summary>
        /// RunSpeed is scaled by this when running; WaypointReach is the pass radius for
        /// intermediate waypoints and the jump probe step; PersonalSpace is the yield radius at
        /// scale 1.
        /// </summary>
        const float RunSpeedScale = 0.85f;
        const float WaypointReach = 24f;
        const float PersonalSpace = 100f;
        /// <summary>
        /// Flight mode of the current route; a new goal at the same spot but with a different
        /// flight setting is re-planned rather than joined.
        /// </summary>
        private bool pathAllowsFlight = true;
        /// <summary>
        /// Yield state: yieldTime counts continuous yielding, and after MaxYieldSeconds
        /// yieldSuppress blocks yielding for YieldSuppressSeconds, so a bot that waited 2 s walks
        /// for at least 3 s regardless of the crowd.
        /// </summary>
        private bool yielding;
        private float yieldTime;
        private float yieldSuppress;
        private const float MaxYieldSeconds = 2f;
        private const float YieldSuppressSeconds = 3f;
        /// <summary>
        /// Stuck watchdog: every WatchdogInterval seconds of ground walking the position is
        /// compared with watchdogPos; one short check re-paths and sets watchdogTripped, a second
        /// consecutive one stops walking.
        /// </summary>
        private float watchdogTime;
        private Vector3 watchdogPos;
        private bool watchdogTripped;
        private const float WatchdogInterval = 3f;
        private const float WatchdogMinMove = 32f;
        /// <summary>
        /// Radians per second at scale 1, one and a half turns a second, divided by scale squared
        /// but never below MinTurnRate.
        /// </summary>
        private const float BaseTurnRate = MathF.PI * 3f;
        private const float MinTurnRate = 2f;
        /// <summary>
        /// pathRequestId is bumped by every BeginPathRequest and only a result with the current id
        /// is kept in pendingPath; pathRequestTime and pathRequestLocation let Tick time out a
        /// search and drop one made for another location.
        /// </summary>
        private int pathRequestId;
        private PathResponse pendingPath;
        private uint pathRequestTime;
        private uint pathRequestLocation;
        /// <summary>
        /// Callbacks waiting on the current search. It is emptied before they are invoked, so a
        /// callback that sets a new goal keeps its own new callback instead of having it wiped.
        /// </summary>
        private Action<bool> onPathResolved;
        private const uint PathRequestTimeoutMs = 3000u;
        /// <summary>
        /// Budget of the search in flight; ApplyComputedPath doubles it after a timed-out search,
        /// up to PathBudgetCeilingMs.
        /// </summary>
        private double currentPathBudgetMs;
        private const double PathBudgetCeilingMs = 40d;
        /// <summary>
        /// Each path job gets a random lane offset drawn from minus to plus this value.
        /// </summary>
        private const float PathLaneOffset = 110f;
        /// <summary>
        /// Jump playback: takeoff, landing, upward speed and duration fix the arc; jumpResumeGoal
        /// and jumpRun restore walking after an obstacle jump, and combatJump skips that resume.
        /// </summary>
        private Vector3 jumpStart;
        private Vector3 jumpLanding;
        private Vector3 jumpResumeGoal;
        private float jumpDuration;
        private float jumpElapsed;
        private float jumpVelocity;
        private float jumpProbeCooldown;
        private bool jumpRun;
        private bool combatJump;
        /// <summary>
        /// Filled on the first read of ObstacleJumpHeight, so the game setting and the perk
        /// magnitude are looked up once per walker.
        /// </summary>
        private float? esmJumpHeight;
        private float? frogLegsMultiplier;
        /// <summary>
        /// Timestamp before which JumpDiagnostic stays silent.
        /// </summary>
        private uint nextJumpDiagnostic;
        /// <summary>
        /// Swim depth is 75% of stand height, never under 48 units, with half a unit of slack in
        /// ShouldSwim.
        /// </summary>
        private const float SwimDepthFraction = 0.75f;
        private const float MinSwimDepth = 48f;
        private const float SwimDepthTolerance = 0.5f;

        /// <summary>
        /// Speed of the last step, zero when stopped; during a jump, horizontal distance over
        /// flight time.
        /// </summary>
        public float CurrentSpeed { get; private set; }
        public bool IsLunging { get; private set; }
        public AIWalk(AINode node, AIDetection detection) {
            this.node = node;
            this.detection = detection;
        }

        /// <summary>
        /// Per-frame driver. Order matters: jump playback owns the actor outright, off-mesh
        /// recovery may rewrite the route, a finished search is applied before section chaining,
        /// and only then come arrival, doors, obstacle jumps and the actual step.
        /// </summary>
        public void Tick(float deltaTime) {
            if (node.FixedPosition) return;
            if (node.Actor.IsBusyInFurniture) return;
            RefreshSwimming();
            jumpProbeCooldown = MathF.Max(0f, jumpProbeCooldown - deltaTime);
            // While a jump plays, nothing else moves the actor this tick.
            if (TickObstacleJump(deltaTime)) return;
            // Recovery rewrites the route in place and returns false, so the same tick goes on to
            // follow the new route.
            if (RecoverIfOffNavmesh(deltaTime)) return;
            // A current result is applied as soon as it is present; only a search with nothing to
            // apply after PathRequestTimeoutMs of world timestamp is abandoned, which fails its
            // callbacks.
            if (calculatingPath && !TryApplyComputedPath() &&
                node.Actor.worldState.Timestamp - pathRequestTime > PathRequestTimeoutMs) {
                AbandonPathRequest();
            }
            // Gap between sections: the segment goal was cleared but ultimateGoal remains, so the
            // next section is requested here.
            if (GoalPosition == Vector3.Zero && ultimateGoal != Vector3.Zero && !calculatingPath) {
                ContinueToUltimate();
            }

            if (GoalPosition == Vector3.Zero) return;
            if (calculatingPath) return;
            // A goal with no waypoint in hand and none queued cannot be walked and is dropped.
            if (GoalPosition != Vector3.Zero &&
                currentPath.Count == 0 && nextPosition == Vector3.Zero) {
                GoalPosition = Vector3.Zero;
                return;
            }
            // Routes set by SetGoalPosition, Lunge, WalkDirect and ApplyComputedPath leave
            // nextPosition at zero, so their first waypoint is pulled here.
            if (nextPosition == Vector3.Zero) {
                currentPath.TryDequeue(out nextPosition);
            }
            // A NaN position is replaced by the goal itself and the goal dropped: the actor is
            // placed where it was heading.
            if (TypeHelpers.IsNan(node.Actor.Position)) {
                node.Actor.Position = GoalPosition;
                node.Actor.SetPosition(node.Actor.Position, node.Actor.Rotation, node.Actor.LocationId, false, true, deltaTime, false, 3351136u, Common.MotionSequence.StartMotion);
                GoalPosition = Vector3.Zero;
                return;
            }

            // CloseToGoal returns false on arrival, after it has already cleared the segment or
            // stopped the walk, and true while there is distance left.
            if (!CloseToGoal()) return;
            TryOpenDoorsAhead(deltaTime);
            // Obstacle jump probe toward the next waypoint; TryObstacleJump returns at once for
            // non-bots and during its cooldown.
            if (HasGoal && TryObstacleJump(nextPosition)) return;
            if (HasGoal) MoveActor(deltaTime);
        }

        private bool RecoverIfOffNavmesh(float deltaTime) {
            if (node.AuthoredMovementOwnsPosition) return false;
            // Only actors roaming without an objective, or holding a combat target, are checked.
            if (!(node.CanRoam && !node.HasObjective || node.Combat?.HasTarget == true)) return false;
            // Lunging, flying and swimming bodies are left alone, as is a bot below a water
            // surface.
            if (IsLunging || node.IsFlying || IsSwimming ||
                (TryBotWater(node.Actor.Position, out float recoveryWaterTop) && node.Actor.Position.Z < recoveryWaterTop)) {
                return false;
            }
            if (node.InLobby) return false;
            offMeshScanTime -= deltaTime;
            if (offMeshScanTime > 0f) return false;
            // The timer resets before the checks, so the next check waits 0.5 s whatever this one
            // finds.
            offMeshScanTime = 0.5f;

            Actor actor = node.Actor;
            if (TypeHelpers.IsNan(actor.Position)) return false;
            WorldSpaceSim.WorldSim world = actor.worldState.WorldSim;
            // Ground bots sit ON the navmesh. A bot left at a position the mesh no
            // longer reaches can never finish a walk segment.
            if (world.IsOnNavmesh(actor.Position, actor.LocationId, tol: 128f)) return false;

            // A zero result means no mesh point within DirectShortcutMaxDist, and nothing is done.
            Vector3 stranded = world.NearestNavmeshPoint(actor.Position, actor.LocationId, DirectShortcutMaxDist);
            if (stranded == Vector3.Zero) return false;
            if (Vector3.Distance(actor.Position, stranded) < 72f) {
                // Close enough to drop onto the mesh directly — no reroute needed.
                actor.SetPosition(stranded, actor.Rotation, actor.LocationId, false, true, deltaTime, false, 3351136u, Common.MotionSequence.WalkMovement);
                return false;
            }

            // Keep the destination, give up on the geometry: drop the route that
            // can never connect, drop any half-built request, and start a fresh
            // one from the point on the mesh nearest the bot.
            Vector3 destination = ultimateGoal != Vector3.Zero ? ultimateGoal : GoalPosition;
            // Callbacks are taken out before BeginPathRequest and invoked with true at the end,
            // since the walk to the destination carries on through ultimateGoal instead of
            // failing.
            Action<bool> callback = onPathResolved;
            onPathResolved = null;
            BeginPathRequest();
            currentPath.Clear();
            nextPosition = stranded;
            GoalPosition = stranded;
            calculatingPath = false;
            // If the destination is the stranded point itself there is nothing to chain to.
            // lastSectionStart is zeroed so ContinueToUltimate skips its progress check for this
            // detour.
            ultimateGoal = destination != stranded ? destination : Vector3.Zero;
            sectionShouldRun = shouldRun;
            lastSectionStart = Vector3.Zero;
            if (callback != null) callback(true);
            return false;
        }

        /// <summary>
        /// Runs at most every 0.25 s and opens the nearest door within DoorReach; the timer resets
        /// even for actors that cannot operate doors.
        /// </summary>
        private void TryOpenDoorsAhead(float deltaTime) {
            doorScanTime -= deltaTime;
            if (doorScanTime > 0f) return;
            doorScanTime = 0.25f;
            if (!node.CanOperateDoors) return;
            Actor actor = node.Actor;
            actor.worldState.ObjectManager.OpenNearestDoor(actor.Position, DoorReach, actor.LocationId, actor.CurrentCell);
        }

        public static bool YieldsTo(
            Vector3 me, float myGoalDist, uint myId,
            Vector3 other, float otherGoalDist, uint otherId,
            float personalSpace) {
            if (Vector3.DistanceSquared(me, other) >= personalSpace * personalSpace) {
                return false;
            }

            if (otherGoalDist < myGoalDist - 1f) {
                return true;
            }

            return MathF.Abs(otherGoalDist - myGoalDist) <= 1f && otherId < myId;
        }

        /// <summary>
        /// Checks nearby AI actors that are themselves walking, skipping the current bot or combat
        /// target. Both distances are measured to this walker's own GoalPosition, so whoever is
        /// nearer that point goes first. Personal space grows with scale and is never under 100
        /// units.
        /// </summary>
        private bool ShouldYieldToCrowd() {
            Actor actor = node.Actor;
            Actor target = node.Babylon?.Target ?? node.Combat?.Target;
            float personalSpace = PersonalSpace * MathF.Max(1f, actor.Scale);
            float myDist = Vector3.Distance(actor.Position, GoalPosition);

            foreach (Actor other in node.Detector.NearbyActors) {
                if (other == target || other.Disabled || TypeHelpers.IsNan(other.Position) || !other.IsAI) {
                    continue;
                }

                AIWalk otherWalker = other.AI?.Walker;
                if (otherWalker == null || !otherWalker.HasGoal) {
                    continue;
                }

                float otherDist = Vector3.Distance(other.Position, GoalPosition);
                if (YieldsTo(actor.Position, myDist, actor.EntityId,
                        other.Position, otherDist, other.EntityId, personalSpace)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One movement step: crowd yield and stuck checks for ground walking, speed, waypoint
        /// advance, a step from the flight stepper or the ground stepper, water and lunge
        /// adjustments, facing, footstep sound, then the position update.
        /// </summary>
        private void MoveActor(float deltaTime) {
            bool flying = node.IsFlying;
            if (!flying && !IsLunging) {
                if (yieldSuppress > 0f) yieldSuppress -= deltaTime;
                // Example: a bot blocked by a neighbour holds position for 2 s, then yieldSuppress
                // lets it walk through the crowd for at least 3 s.
                if (yieldSuppress <= 0f && ShouldYieldToCrowd()) {
                    yieldTime += deltaTime;
                    if (yieldTime >= MaxYieldSeconds) {
                        yieldSuppress = YieldSuppressSeconds;
                        yieldTime = 0f;
                    } else {
                        // The stop is sent once per yield, as a StartMotion at the current spot.
                        if (!yielding) {
                            yielding = true;
                            node.Actor.SetPosition(node.Actor.Position, node.Actor.Rotation, node.Actor.LocationId, seq: Common.MotionSequence.StartMotion);
                        }
                        return;
                    }
                } else {
                    yieldTime = 0f;
                }
                yielding = false;
                if (!IsLunging) {
                    watchdogTime += deltaTime;
                    // Checked once per WatchdogInterval: under WatchdogMinMove travelled since the
                    // last check is a strike, and a check with enough movement clears the strike.
                    if (watchdogTime >= WatchdogInterval) {
                        if (Vector3.DistanceSquared(node.Actor.Position, watchdogPos) < WatchdogMinMove * WatchdogMinMove) {
                            watchdogTime = 0f;
                            watchdogPos = node.Actor.Position;
                            if (watchdogTripped) {
                                AILog.Write("[Walk] {0} STUCK — abandoning goal {1} after 2 strikes at {2}",
                                    node.Actor.EntityId.ToHex(), GoalPosition, node.Actor.Position);
                                StopWalking();
                                return;
                            }
                            watchdogTripped = true;
                            // GoalPosition is cleared first so SetGoalPosition does not join the
                            // old goal as a match within 128 units; the run, approach and flight
                            // settings carry over.
                            Vector3 goal = GoalPosition;
                            bool run = shouldRun;
                            GoalPosition = Vector3.Zero;
                            AILog.Write("[Walk] {0} no progress (<{1}u/{2}s) — re-pathing to {3}",
                                node.Actor.EntityId.ToHex(), WatchdogMinMove, WatchdogInterval, goal);
                            SetGoalPosition(goal, cancelCurrentPath: true, shouldRun: run, combatApproach: IsCombatApproach, allowFlight: pathAllowsFlight);
                            return;
                        }
                        watchdogTripped = false;
                        watchdogTime = 0f;
                        watchdogPos = node.Actor.Position;
                    }
                }
            }
            // Running uses 85% of RunSpeed, or of twice walk speed when RunSpeed is unset; walking
            // uses MovementSpeed; both are floored at 75. Example: RunSpeed 400 gives 340.
            // Over-encumbered bots never run.
            float walkSpeed = node.MovementSpeed;
            float runSpeed = node.RunSpeed;
            if (runSpeed <= 0f) runSpeed = walkSpeed * 2f;
            bool overEncumbered = node.Babylon != null && node.Actor.IsOverEncumbered();
            bool running = shouldRun && !overEncumbered;
            float actorSpeed = Math.Max(75f, running ? runSpeed * RunSpeedScale : walkSpeed);
            // When the display value read here is at or below zero, speed drops to half walking
            // speed, at least 1.
            if (overEncumbered && node.Actor.TryGetDisplayValue(725, out float overencumbered) && overencumbered <= 0f) {
                actorSpeed = Math.Max(1f, walkSpeed * 0.5f);
            }
            if (node.Babylon != null) {
                actorSpeed *= node.Babylon.Perks.MovementMultiplier(node.Actor.Inventory?.GetEquippedWeapon().Item2?.FormID ?? 0u);
            }
            // Flight doubles the speed; a lunge replaces it entirely.
            if (flying) actorSpeed *= 2f;
            if (IsLunging) actorSpeed = lungeSpeed;
            CurrentSpeed = actorSpeed;

            Vector3 nextVector = nextPosition - node.Actor.Position;
            // Swimming measures horizontal distance only, since the swim step sets height from the
            // water rather than from the waypoint.
            float distanceToTarget = IsSwimming
                ? new Vector2(nextVector.X, nextVector.Y).Length()
                : nextVector.Length();
            bool skipWaypoint = IsLunging || flying;
            // Intermediate waypoints count within WaypointReach; the last one, and every point
            // during lunges and flight, needs 1 unit. Several close waypoints can be passed in one
            // step.
            while (distanceToTarget < (skipWaypoint || currentPath.IsEmpty ? 1f : WaypointReach)) {
                Vector3 reachedWaypoint = nextPosition;
                // Route exhausted: the walk ends here; a lunge clears its flag, and a flyer either
                // lands or hovers.
                if (!currentPath.TryDequeue(out nextPosition)) {
                    GoalPosition = Vector3.Zero;
                    CurrentSpeed = 0f;
                    if (IsLunging) {
                        IsLunging = false;
                        return;
                    }
                    if (flying) {
                        // A landing begun by LandAt touches down at the final waypoint; otherwise
                        // the flyer lands where it is, and only with no combat target, no
                        // hover-on-arrival and no more than 128 units of air beneath it.
                        Vector3 landing = IsLanding ? reachedWaypoint : node.Actor.Position;
                        if (IsLanding || (node.Combat?.Target == null && !node.HoverOnArrival && !IsWellAboveGround())) {
                            IsLanding = false;
                            node.SetIsFlying(false);
                            node.Combat?.BeginGroundPhase();
                            node.Actor.SetAnimation(242916u, 1, 15, 0.1f);
                            node.SetFlyState(Common.FlyState.Landed);
                        } else if (!(node.CurrentFlyState == Common.FlyState.Takeoff && node.Combat?.Target != null)) {
                            node.SetFlyState(Common.FlyState.Hovering);
                        }
                        if (node.Agent != null) node.Agent.Position = landing;
                        node.Actor.SetPosition(landing, node.Actor.Rotation, node.Actor.LocationId, seq: Common.MotionSequence.StartMotion);
                    }
                    return;
                }
                nextVector = nextPosition - node.Actor.Position;
                distanceToTarget = IsSwimming ? new Vector2(nextVector.X, nextVector.Y).Length() : nextVector.Length();
            }

            // Worldspace-sim ground stepping: the position the sim proposes becomes the
            // position the server keeps.
            float? swimSurface = null;
            // Non-bot actors in water pass the cell's swim height to the ground stepper as waterZ;
            // bots handle water afterwards through TryBotWater.
            if (node.Babylon == null && node.Actor.IsInWater &&
                node.Actor.worldState.WaterManager.TryGetSwimHeight(node.Actor.CurrentCell, out float cellWaterTop)) {
                swimSurface = cellWaterTop;
            }

            // Fall speed lives on the navigation agent when there is one, otherwise on this
            // walker, and is written back after the step.
            float fall = node.Agent?.Nav != null ? node.Agent.Nav.FallVelocity : fallVelocity;
            // Flight spends speed × deltaTime along the queued points; ground movement asks the
            // stepper for a step, with swimming bots aiming at the waypoint at their own height
            // and the floor taken from WalkHeight plus the node's hover offset.
            Vector3 proposed = flying
                ? StepFlight(node.Actor.Position, ref nextPosition, currentPath, actorSpeed * deltaTime)
                : WorldSpaceSim.Nav.NavService.StepGround(node.Actor.Position,
                    IsSwimming ? new Vector3(nextPosition.X, nextPosition.Y, node.Actor.Position.Z) : nextPosition, actorSpeed, deltaTime,
                    ref fall, groundClamp: !flying && !IsLunging,
                    floorHeight: p => node.Actor.worldState.WorldSim.WalkHeight(p, node.Actor.LocationId, MaxJitterStep) + node.HoverZOffset(),
                    waterZ: swimSurface);

            // A bot step into water is raised to at least swim depth below the surface and then
            // re-classified; swimming zeroes the fall speed. A bot out of water stops swimming.
            if (!flying && !IsLunging && TryBotWater(proposed, out float proposedTop)) {
                proposed = ResolveSwimStep(proposed, proposedTop, node.StandHeight, node.Actor.IsInPowerArmor());
                IsSwimming = ShouldSwim(proposed.Z, proposedTop, node.StandHeight, node.Actor.IsInPowerArmor());
                if (IsSwimming) fall = 0f;
            } else if (node.Babylon != null) {
                IsSwimming = false;
            }

            // A lunge stops if the torso-height line from here to the step hits a solid;
            // StopWalking also drops the body to the floor.
            if (IsLunging && node.Actor.worldState.WorldSim.PathBlockedBySolid(
                    node.Actor.Position + Vector3.UnitZ * node.Actor.TorsoOffset(),
                    node.Actor.LocationId,
                    proposed + Vector3.UnitZ * node.Actor.TorsoOffset())) {
                StopWalking();
                return;
            }
            if (node.Agent?.Nav != null) node.Agent.Nav.FallVelocity = fall;
            else fallVelocity = fall;
            Vector3 rotation = node.Actor.Rotation;
            // The actor faces the aim point if there is one, otherwise the step, but only when the
            // step moves over 1 unit horizontally. Only yaw is rate-limited. Example: scale 2
            // turns at 3π/4 ≈ 2.36 rad/s, 0.236 rad at deltaTime 0.1; scale 3 hits the 2 rad/s
            // floor.
            if (!IsLunging) {
                Vector3? aimTarget = node.Babylon?.FacingPoint ?? node.Combat?.FacingPoint;
                Vector3 horizontalMove = new Vector3(proposed.X - node.Actor.Position.X, proposed.Y - node.Actor.Position.Y, 0f);
                if (aimTarget != null || horizontalMove.LengthSquared() > 1f) {
                    Vector3 faceTarget = aimTarget ?? proposed;
                    Vector3 wanted = node.Actor.Position.LookAt(faceTarget);
                    rotation = wanted;
                    float turnScale = MathF.Max(1f, node.Actor.Scale * node.Actor.Scale);
                    float turnStep = MathF.Max(MinTurnRate, BaseTurnRate / turnScale) * deltaTime;
                    float yawDelta = WrapAngle(wanted.Z - node.Actor.Rotation.Z);
                    if (MathF.Abs(yawDelta) > turnStep) rotation.Z = node.Actor.Rotation.Z + MathF.Sign(yawDelta) * turnStep;
                }
            } else {
                // A lunge faces its step directly, with no turn limit.
                rotation = node.Actor.Position.LookAt(proposed);
            }

            // Footstep sound every 0.5 s of movement, running or walking by the run flag.
            footstepTime -= deltaTime;
            if (footstepTime <= 0f) {
                footstepTime = 0.5f;
                node.Actor.worldState.AudioRelayManager.TriggerSound(node.Actor, node.Actor.Position,
                    running ? World.Managers.SoundTypes.Running : World.Managers.SoundTypes.Walking);
            }

            // A zero movement type falls back to the same fixed value the other SetPosition calls
            // pass.
            uint movementType = DetermineMovementType();
            if (movementType == 0u) {
                movementType = 3351136u;
            }

            if (node.Agent != null) {
                node.Agent.Position = proposed;
                node.Agent.Facing = rotation;
            }
            // Bots publish sprinting and movement state (swimming, falling while fall speed is
            // positive, else grounded) before the position update.
            if (node.Babylon != null) {
                node.Actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.RemoteServerActorMotionComponent>((item) => {
                    item.MotionComponent.IsSprinting = !IsSwimming && running && node.Babylon.Sprinting;
                    item.MotionComponent.MovementState = IsSwimming ? Common.MovementState.Swimming
                        : fall > 0f ? Common.MovementState.JumpFalling : Common.MovementState.Grounded;
                });
            }
            node.Actor.SetPosition(proposed, rotation, node.Actor.LocationId, false, true, deltaTime, false, movementType, running ? Common.MotionSequence.SprintMovement : Common.MotionSequence.WalkMovement);
            if (node.Babylon != null) node.Actor.ObserveServerFallMotion();
        }

        /// <summary>
        /// Spends a distance budget along the waypoint chain, advancing next and dequeuing as
        /// points are passed. Example: next 30 away with budget 50 reaches it and moves 20 toward
        /// the following point. With the queue empty it stops on the last point, which MoveActor
        /// then treats as the end of the route.
        /// </summary>
        internal static Vector3 StepFlight(Vector3 position, ref Vector3 next, ConcurrentQueue<Vector3> remaining, float budget) {
            while (budget > 0f) {
                Vector3 delta = next - position;
                float distance = delta.Length();
                if (distance > budget) return position + (delta / distance) * budget;
                position = next;
                budget -= distance;
                if (!remaining.TryDequeue(out Vector3 queued)) break;
                next = queued;
            }
            return position;
        }

        /// <summary>
        /// True when more than 128 units above a finite floor; a NaN position or missing floor
        /// counts as not high.
        /// </summary>
        private bool IsWellAboveGround() {
            Vector3 position = node.Actor.Position;
            if (TypeHelpers.IsNan(position)) return false;
            float floor = node.Actor.worldState.WorldSim.FindHeight(position, node.Actor.LocationId);
            return !float.IsNaN(floor) && position.Z - floor > 128f;
        }

        /// <summary>
        /// Flight-capable actors choose flying or default movement; others swim in water, judged by
        /// IsSwimming for bots and IsInWater for other actors.
        /// </summary>
        private uint DetermineMovementType() {
            return (node.CanFly || node.IsFlying)
                ? (node.IsFlying ? node.DefaultFlying : node.DefaultMovement)
                : ((node.Babylon != null ? IsSwimming : node.Actor.IsInWater)
                    ? node.DefaultSwim
                    : node.DefaultMovement);
        }

        /// <summary>
        /// Arrival within MaxJitterStep of GoalPosition, horizontal only when swimming; flight and
        /// lunges skip it because MoveActor ends those routes. On arrival with a different far goal
        /// pending, only the segment is cleared so Tick chains the next section; otherwise the walk
        /// stops.
        /// </summary>
        private bool CloseToGoal() {
            if (node.IsFlying || IsLunging) return true;

            float distanceToFinalTarget = GoalPosition != Vector3.Zero
                ? IsSwimming
                    ? Vector2.Distance(node.Actor.Position.ToVector2(), GoalPosition.ToVector2())
                    : Vector3.Distance(node.Actor.Position, GoalPosition)
                : float.MaxValue;
            if (distanceToFinalTarget < MaxJitterStep) {
                if (ultimateGoal != Vector3.Zero && ultimateGoal != GoalPosition) {
                    GoalPosition = Vector3.Zero;
                    nextPosition = Vector3.Zero;
                    currentPath.Clear();
                    CurrentSpeed = 0f;
                } else {
                    StopWalking();
                }
                return false;
            }

            return true;
        }
        /// <summary>
        /// Snapshot copy of the queued waypoints; nextPosition is not in it.
        /// </summary>
        public List<Vector3> GetCurrentWalkPath() {
            lock (currentPath)
                return currentPath.ToList();
        }
        public bool IsLanding { get; private set; }

        /// <summary>
        /// Touchdown straight down to the floor under a flyer; ignored when not flying, already
        /// landing, at a NaN position or over no finite floor.
        /// </summary>
        public void Land() {
            if (!node.IsFlying || IsLanding) return;
            Vector3 position = node.Actor.Position;
            if (TypeHelpers.IsNan(position)) return;
            float ground = node.Actor.worldState.WorldSim.FindHeight(position, node.Actor.LocationId);
            if (!float.IsFinite(ground)) return;
            Vector3 landing = position;
            landing.Z = ground;
            LandAt(landing);
        }

        /// <summary>
        /// Begin touchdown at an exact landing point.
        /// </summary>
        internal void LandAt(Vector3 landing) {
            // StopWalking clears the old route first, then the flight path to the landing point is
            // queued; IsLanding, set last, makes SetGoalPosition refuse new goals until MoveActor
            // touches down.
            if (!node.IsFlying || IsLanding || node.FixedPosition || landing == Vector3.Zero) return;
            StopWalking();
            SetGoalFlyingPosition(landing);
            node.SetFlyState(Common.FlyState.Flying);
            IsLanding = true;
        }
        /// <summary>
        /// Commits a leap along BuildLungeArc at a fixed speed without a search: any search in
        /// flight is invalidated and its callbacks dropped uncalled. MoveActor then uses
        /// lungeSpeed, a 1-unit reach and solid checks, and clears IsLunging at the last point.
        /// </summary>
        public void Lunge(Vector3 landing, float speed) {
            BeginPathRequest();
            onPathResolved = null;
            ultimateGoal = Vector3.Zero;
            IsCombatApproach = false;
            currentPath.Clear();
            nextPosition = Vector3.Zero;
            foreach (Vector3 point in BuildLungeArc(node.Actor.Position, landing)) {
                currentPath.Enqueue(point);
            }
            lungeSpeed = speed;
            IsLunging = true;
            shouldRun = true;
            GoalPosition = landing;
            calculatingPath = false;
        }

        /// <summary>
        /// The leap as an arc from takeoff to landing: a linear ground track with a
        /// parabolic rise. Peak height scales with the climb, floored at a light hop.
        /// </summary>
        public static List<Vector3> BuildLungeArc(Vector3 start, Vector3 landing, int steps = 24) {
            // Example: a flat lunge has peak 220; at t = 0.5 the point sits 4·220·0.25 = 220 above
            // the straight line, and t = 1 lands exactly. Only upward climbs add to the rise.
            float rise = MathF.Max(0f, landing.Z - start.Z);
            float peak = MathF.Max(180f, rise + 220f);
            var points = new List<Vector3>(steps);
            for (int step = 1; step <= steps; step++) {
                float t = step / (float)steps;
                Vector3 point = Vector3.Lerp(start, landing, t);
                point.Z += 4f * peak * t * (1f - t);
                points.Add(point);
            }
            return points;
        }

        /// <summary>
        /// Every segment of the planned arc is checked against the solid-blocker test
        /// before the leap is committed.
        /// </summary>
        internal bool IsLungePathClear(Vector3 landing) {
            // Tests torso-height segments between consecutive arc points from the current
            // position, the same test MoveActor applies during the lunge.
            Vector3 previous = node.Actor.Position;
            Vector3 lift = Vector3.UnitZ * node.Actor.TorsoOffset();
            foreach (Vector3 sample in BuildLungeArc(previous, landing)) {
                if (node.Actor.worldState.WorldSim.PathBlockedBySolid(previous + lift, node.Actor.LocationId, sample + lift)) return false;
                previous = sample;
            }
            return true;
        }

        /// <summary>
        /// Brings an angle into [-π, π] so a turn goes the short way round; 3π/2 becomes -π/2.
        /// </summary>
        private static float WrapAngle(float a) {
            while (a > MathF.PI) a -= MathF.PI * 2f;
            while (a < -MathF.PI) a += MathF.PI * 2f;
            return a;
        }
        /// <summary>
        /// Samples eight points from RandomPositionAround and runs to the one farthest from the
        /// threat, adding 800 to the score when the threat has no line of sight to it. With no
        /// usable sample it flees straight away horizontally; within a unit of the threat
        /// horizontally it stays put.
        /// </summary>
        public void FleeFrom(Vector3 threatPos, float minDistance = 1200f) {
            WorldSpaceSim.WorldSim world = node.Actor.worldState.WorldSim;
            Vector3 from = node.Actor.Position;
            uint locationId = node.Actor.LocationId;

            Vector3 best = Vector3.Zero;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < 8; i++) {
                Vector3 candidate = world.RandomPositionAround(from, locationId, minDistance);
                if (candidate == Vector3.Zero) continue;
                float threatGap = Vector3.Distance(candidate, threatPos);
                if (!world.LineOfSight(threatPos, locationId, candidate)) {
                    threatGap += 800f;
                }
                if (threatGap > bestScore) {
                    bestScore = threatGap;
                    best = candidate;
                }
            }
            if (best == Vector3.Zero) {
                Vector3 away = from - threatPos;
                away.Z = 0f;
                if (away.LengthSquared() < 1f) return;
                best = from + Vector3.Normalize(away) * minDistance;
            }
            SetGoalPosition(best, cancelCurrentPath: true, shouldRun: true);

        }
        /// <summary>
        /// Full reset: cancels a jump back to its takeoff, clears bot sprinting, drops a lunging
        /// body onto a lower floor, clears every route and section field, invalidates the search
        /// and drops its callbacks uncalled, then sends a StartMotion at the current spot.
        /// </summary>
        public void StopWalking() {
            IsLanding = false;
            CancelObstacleJump();
            if (node.Babylon != null && node.Actor.GetComponent<Server76.Logic.Data.Snapshots.Components.RemoteServerActorMotionComponent>()?.MotionComponent.IsSprinting == true) {
                node.Actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.RemoteServerActorMotionComponent>((item) => item.MotionComponent.IsSprinting = false);
            }
            if (IsLunging && node.Actor.worldState.WorldSim != null) {
                float floor = node.Actor.worldState.WorldSim.FindHeight(node.Actor.Position, node.Actor.LocationId);
                // Only a floor below the body is used, so a lunge stopped in the air comes down
                // and is never lifted.
                if (float.IsFinite(floor) && floor < node.Actor.Position.Z) {
                    node.Actor.Position = node.Actor.Position with { Z = floor };
                    if (node.Agent != null) node.Agent.Position = node.Actor.Position;
                }
            }
            IsCombatApproach = false;
            shouldRun = false;
            IsLunging = false;
            CurrentSpeed = 0f;
            yielding = false;
            yieldTime = 0f;
            watchdogTime = 0f;
            watchdogTripped = false;
            GoalPosition = Vector3.Zero;
            nextPosition = Vector3.Zero;
            currentPath.Clear();
            IsRoaming = false;
            ultimateGoal = Vector3.Zero;
            lastSectionStart = Vector3.Zero;
            calculatingPath = false;
            BeginPathRequest();
            onPathResolved = null;
            if (!node.Actor.Disabled && !TypeHelpers.IsNan(node.Actor.Position)) {
                node.Actor.SetPosition(node.Actor.Position, node.Actor.Rotation, node.Actor.LocationId, seq: Common.MotionSequence.StartMotion);
            }
        }

        /// <summary>
        /// Requests the next section toward ultimateGoal with the last section's run flag. Chaining
        /// ends within SectionArriveDist of it, or when the bot ended less than MinSectionProgress
        /// from where the last section began, e.g. 50 units.
        /// </summary>
        private void ContinueToUltimate() {
            Vector3 position = node.Actor.Position;
            if (TypeHelpers.IsNan(position)) {
                ultimateGoal = Vector3.Zero;
                return;
            }

            if (Vector3.Distance(position, ultimateGoal) <= SectionArriveDist) {
                ultimateGoal = Vector3.Zero;
                return;
            }

            if (lastSectionStart != Vector3.Zero &&
                Vector3.Distance(position, lastSectionStart) < MinSectionProgress) {
                ultimateGoal = Vector3.Zero;
                return;
            }

            SetGoalPosition(ultimateGoal, cancelCurrentPath: true, shouldRun: sectionShouldRun, combatApproach: IsCombatApproach, allowFlight: pathAllowsFlight);
        }

        /// <summary>
        /// Timestamp of the last departure log, for its 10,000-unit rate limit.
        /// </summary>
        private long lastPostedDepartureTrace;

        /// <summary>
        /// Logs when a stationed actor (not roaming, not fixed, no combat target) is sent 256 units
        /// or more from its initial position, naming up to five callers above SetGoalPosition, at
        /// most once per 10,000 timestamp units.
        /// </summary>
        private void TraceDepartureOfPostedActor(Vector3 goalPosition) {
            if (node.CanRoam || node.FixedPosition || node.Combat?.HasTarget == true) return;
            Vector3 post = node.Actor.InitialPosition;
            if (post == Vector3.Zero || Vector3.Distance(goalPosition, post) < 256f) return;
            long now = node.Actor.worldState.Timestamp;

            if (now - lastPostedDepartureTrace < 10_000) return;
            lastPostedDepartureTrace = now;
            var frames = new System.Diagnostics.StackTrace(skipFrames: 2, fNeedFileInfo: false).GetFrames();
            Logging.Write(LogLevel.Info,
                "AIWalk: posted actor {0} ({1}) walking {2:0} units from its post; called from {3}",
                node.Actor.EntityId.ToHex(), node.Actor.Name,
                Vector3.Distance(goalPosition, post),
                string.Join(" <- ", frames?.Take(5).Select(f => f.GetMethod()?.DeclaringType?.Name + "." + f.GetMethod()?.Name)
                                              ?? Array.Empty<string>()));
        }

        /// <summary>
        /// Entry point for walking. onResolved hears false when refused, true when joined to a
        /// matching goal, when flying or when a straight walk suffices, and otherwise the outcome
        /// of the background search.
        /// </summary>
        public void SetGoalPosition(Vector3 goalPosition, bool cancelCurrentPath = true, bool shouldRun = false, Action<bool> onResolved = null, bool combatApproach = false, bool allowFlight = true) {
            if (node.FixedPosition || IsLanding) {
                if (onResolved != null) onResolved(false);
                return;
            }
            // A combat ground phase forces ground routing for this call.
            if (node.Combat?.HoldingFlightGroundPhase == true) allowFlight = false;
            if (node.CanFly && allowFlight && node.Actor.IsBusyInFurniture) {
                if (onResolved != null) onResolved(false);
                return;
            }

            // Without cancel an existing goal is kept: a request within 128 units of it joins its
            // result, anything farther is refused.
            if (GoalPosition != Vector3.Zero && !cancelCurrentPath) {
                if (Vector3.Distance(GoalPosition, goalPosition) < 128) {
                    ObservePathResolution(onResolved);
                    return;
                }
                if (onResolved != null) onResolved(false);
                return;
            }

            // Zero and non-finite goals are refused; zero is the no-goal marker.
            if (goalPosition == Vector3.Zero || !float.IsFinite(goalPosition.X) || !float.IsFinite(goalPosition.Y) || !float.IsFinite(goalPosition.Z)) {
                if (onResolved != null) onResolved(false);
                return;
            }

            IsCombatApproach = combatApproach;

            TraceDepartureOfPostedActor(goalPosition);
            node.Walker.shouldRun = shouldRun;

            // A goal within 128 units in the same flight mode joins the current route, so calling
            // again each tick with a nearby goal keeps the route in progress.
            if (HasGoal && pathAllowsFlight == allowFlight &&
                Vector3.Distance(GoalPosition, goalPosition) < 128) {
                ObservePathResolution(onResolved);
                return;
            }
            pathAllowsFlight = allowFlight;
            // From here the old request is superseded, and callbacks that waited on it are dropped
            // uncalled.
            BeginPathRequest();
            onPathResolved = null;

            // Flyers skip the search: a smoothed flight path is queued and the callback succeeds
            // at once. Takeoff plays only when the actor was not already flying.
            if (node.CanFly && allowFlight) {
                bool wasFlying = node.IsFlying;
                SetGoalFlyingPosition(goalPosition);
                node.SetIsFlying(true);
                if (!wasFlying) {
                    // Taking off moves the combat state into its flight phase.
                    node.Combat?.BeginFlightPhase();
                    node.Actor.SetAnimation(242915u, 1, 15, 0.1f);
                    node.SetFlyState(Common.FlyState.Takeoff);
                } else if (node.CurrentFlyState != Common.FlyState.Takeoff) node.SetFlyState(Common.FlyState.Flying);
                ultimateGoal = Vector3.Zero;
                if (onResolved != null) onResolved(true);
                return;
            }

            // Only a cancelling call clears the route and the far goal here.
            if (cancelCurrentPath) {
                currentPath.Clear();
                nextPosition = Vector3.Zero;
                ultimateGoal = Vector3.Zero;
            }

            Actor angleTarget = node.Babylon?.Target ?? node.Combat?.Target;
            // With another actor (not the current target) within 64 units of the goal, the goal is
            // shifted at random by up to 128 units in X and Y; Z is kept.
            if (node.Detector.NearbyActors.Any((item) =>
                    item != angleTarget && Vector3.DistanceSquared(goalPosition, item.Position) <= 64f * 64f)) {
                goalPosition += new Vector3(
                    MersenneRandom.Random(-128, 128),
                    MersenneRandom.Random(-128, 128), 0f);
            }

            float agentHeight = node.Agent?.Profile.Height ?? 0f;
            // Within 768 units and with a straight walk clear for the agent's height, the goal
            // becomes the single waypoint, no search is made and the callback succeeds at once.
            if (Vector3.Distance(node.Actor.Position, goalPosition) <= DirectShortcutMaxDist &&
                node.Actor.worldState.WorldSim.CanWalkStraight(node.Actor.Position, goalPosition,
                    node.Actor.LocationId, MaxJitterStep, agentHeight)) {

                GoalPosition = goalPosition;
                nextPosition = Vector3.Zero;
                currentPath.Enqueue(goalPosition);
                calculatingPath = false;
                ultimateGoal = Vector3.Zero;
                if (onResolved != null) onResolved(true);
                return;
            }

            // Hand the path search to a background worker; the result is applied on a
            // later tick instead of stalling the world thread.
            double budgetMs = WorldSpaceSim.Nav.NavPlanner.BudgetForDistance(
                Vector3.Distance(node.Actor.Position, goalPosition));
            // Budget from NavPlanner.BudgetForDistance on the straight-line distance;
            // ApplyComputedPath may double it later.
            RequestPath(goalPosition, shouldRun, onResolved, budgetMs);
        }

        /// <summary>
        /// Attaches a callback to the search in flight, or reports success at once when the current
        /// goal is already routed.
        /// </summary>
        private void ObservePathResolution(Action<bool> callback) {
            if (calculatingPath) {
                onPathResolved += callback;
                return;
            }
            if (callback != null) callback(true);
        }

        /// <summary>
        /// Search result stored under pathResultGate by OnPathComputed and applied on a later Tick
        /// by TryApplyComputedPath.
        /// </summary>
        private sealed class PathResponse {
            public int Id;
            public List<Vector3> Waypoints;
            public bool Reached;
            public bool TimedOut;
            public Vector3 Goal;
            public bool Run;
        }

        /// <summary>
        /// Guards pathRequestId and pendingPath, the only fields OnPathComputed writes.
        /// </summary>
        private readonly object pathResultGate = new object();
        /// <summary>
        /// A new destination supersedes the previous background search. The response is
        /// discarded by id rather than by trying to cancel the worker thread mid-search.
        /// </summary>
        internal int BeginPathRequest() {
            lock (pathResultGate) {
                pendingPath = null;
                return ++pathRequestId;
            }
        }

        /// <summary>
        /// Lets holders of a request id check whether a newer request has superseded it.
        /// </summary>
        internal bool IsPathRequestCurrent(int id) {
            lock (pathResultGate) return id == pathRequestId;
        }

        /// <summary>
        /// Sets GoalPosition before any path exists, so HasGoal is true while Tick waits on
        /// calculatingPath; a NaN start fails the request. The job carries the new id, which is
        /// what later results are matched against.
        /// </summary>
        private void RequestPath(Vector3 goal, bool run, Action<bool> onResolved, double budgetMs) {
            Vector3 start = node.Actor.Position;
            if (TypeHelpers.IsNan(start)) {
                GoalPosition = Vector3.Zero;
                calculatingPath = false;
                ultimateGoal = Vector3.Zero;
                onResolved?.Invoke(false);
                return;
            }
            GoalPosition = goal;
            calculatingPath = true;
            onPathResolved = onResolved;
            currentPathBudgetMs = budgetMs;
            // Runs after onPathResolved is set; BeginPathRequest leaves callbacks alone, so the
            // new ones survive it.
            int id = BeginPathRequest();
            pathRequestTime = node.Actor.worldState.Timestamp;
            pathRequestLocation = node.Actor.LocationId;
            PathfindQueue.Enqueue(new PathJob {
                Owner = this,
                Id = id,
                World = node.Actor.worldState.WorldSim,
                Start = start,
                Goal = goal,
                Loc = node.Actor.LocationId,
                Profile = node.Agent?.Profile ?? WorldSpaceSim.Entities.AgentProfile.Biped,
                Run = run,
                LaneOffset = MersenneRandom.Random(-PathLaneOffset, PathLaneOffset),
                BudgetMs = budgetMs
            });
        }

        /// <summary>
        /// Keeps a result only when its id is still current. It only fills pendingPath under the
        /// lock; the route itself changes on the next Tick.
        /// </summary>
        internal void OnPathComputed(int id, List<Vector3> waypoints, bool reached, bool timedOut,
                                     Vector3 goal, bool run) {
            lock (pathResultGate) {
                if (id != pathRequestId) return;
                pendingPath = new PathResponse {
                    Id = id, Waypoints = waypoints, Reached = reached, TimedOut = timedOut,
                    Goal = goal, Run = run
                };
            }
        }

        /// <summary>
        /// Takes the pending result under the lock and applies it outside it. A result for a
        /// location the actor has since left is abandoned. Returns true whenever a current result
        /// was consumed.
        /// </summary>
        private bool TryApplyComputedPath() {
            PathResponse response;
            lock (pathResultGate) {
                response = pendingPath;
                if (response == null || response.Id != pathRequestId) return false;
                pendingPath = null;
            }
            if (node.Actor.LocationId != pathRequestLocation) {
                AbandonPathRequest();
                return true;
            }
            calculatingPath = false;
            ApplyComputedPath(response.Waypoints, response.Reached, response.TimedOut, response.Goal, response.Run);
            return true;
        }

        private void ApplyComputedPath(List<Vector3> path, bool reached, bool timedOut, Vector3 goal, bool run) {
            // Captured before the escalation check; a retry passes the callbacks on to RequestPath
            // instead of invoking them.
            Action<bool> callback = onPathResolved;

            // A search that ran out of budget is retried with a doubled budget instead of
            // declaring the goal unreachable; the ceiling bounds the cost of a goal that
            // really cannot be reached.
            if (!reached && timedOut && currentPathBudgetMs < PathBudgetCeilingMs) {
                // Example: a 10 ms search that times out retries at 20, then 40; a 30 ms one goes
                // straight to 40, and a timeout at 40 is handled below like any other result.
                double escalatedBudgetMs = Math.Min(currentPathBudgetMs * 2d, PathBudgetCeilingMs);
                AILog.Write("[Walk] {0} path search timed out (budget {1:0.#}ms) — escalating to {2:0.#}ms for goal {3}",
                    node.Actor.EntityId.ToHex(), currentPathBudgetMs, escalatedBudgetMs, goal);
                RequestPath(goal, run, onPathResolved, escalatedBudgetMs);
                return;
            }

            onPathResolved = null;
            // Failure is no waypoints, or a partial path with no point at least MinSectionProgress
            // (96) from the bot. A bot may still jump toward the goal, which counts as success;
            // otherwise the route is cleared and callbacks get false.
            if (path == null || path.Count == 0 ||
                (!reached && !path.Any((p) => Vector3.DistanceSquared(p, node.Actor.Position) >= MinSectionProgress * MinSectionProgress))) {
                if (TryObstacleJump(goal)) {
                    callback?.Invoke(true);
                    return;
                }
                GoalPosition = Vector3.Zero;
                ultimateGoal = Vector3.Zero;
                nextPosition = Vector3.Zero;
                currentPath.Clear();
                callback?.Invoke(false);
                return;
            }

            GoalPosition = goal;
            nextPosition = Vector3.Zero;
            currentPath.Clear();
            foreach (Vector3 point in path) currentPath.Enqueue(point);
            // A path ending more than SectionArriveDist short keeps the target in ultimateGoal;
            // when the queue runs out MoveActor clears GoalPosition, and Tick calls
            // ContinueToUltimate for the rest from there.
            if (Vector3.Distance(path[^1], goal) > SectionArriveDist) {
                ultimateGoal = goal;
                lastSectionStart = node.Actor.Position;
                sectionShouldRun = run;
            } else {
                ultimateGoal = Vector3.Zero;
            }

            callback?.Invoke(true);
        }

        /// <summary>
        /// Invalidates the id so a late result is dropped, clears the whole route and reports
        /// false.
        /// </summary>
        private void AbandonPathRequest() {
            Action<bool> callback = onPathResolved;
            onPathResolved = null;
            BeginPathRequest();
            calculatingPath = false;
            GoalPosition = Vector3.Zero;
            ultimateGoal = Vector3.Zero;
            nextPosition = Vector3.Zero;
            currentPath.Clear();
            callback?.Invoke(false);
        }

        /// <summary>
        /// Slide each interior waypoint sideways by the lane offset. Endpoints stay
        /// exact — they're the objective and the bot's current position.
        /// </summary>
        internal static void JitterPath(List<Vector3> path, WorldSpaceSim.WorldSim nav, uint loc, float lane) {
            // Each interior point moves perpendicular to the line between its neighbours in the
            // ground plane. Example: neighbours along +X give side (0, 1), so a positive lane
            // moves it toward +Y. A point stays when its neighbours nearly coincide, the new floor
            // is missing or more than MaxJitterStep off, or the space is absent.
            if (path.Count < 3) return;
            if (MathF.Abs(lane) < 1f) return;
            var sightProbe = new Vector3(0f, 0f, 40f);
            for (int i = 1; i < path.Count - 1; i++) {
                Vector3 tangent = path[i + 1] - path[i - 1];
                tangent.Z = 0f;
                float len = tangent.Length();
                if (len < 1f) continue;
                var side = new Vector3(-tangent.Y / len, tangent.X / len, 0f);
                Vector3 candidate = path[i] + side * lane;
                candidate.Z = nav.FindHeight(candidate, loc);
                if (float.IsNaN(candidate.Z) ||
                    MathF.Abs(candidate.Z - path[i].Z) > MaxJitterStep) continue;
                // The sideways waypoint is a fresh point: both lines to its neighbours
                // must stay clear of walls.
                if (nav.Space == null ||
                    nav.Space.MovementBlocked(loc, path[i - 1] + sightProbe, candidate + sightProbe) ||
                    nav.Space.MovementBlocked(loc, candidate + sightProbe, path[i + 1] + sightProbe)) {
                    continue;
                }
                path[i] = candidate;
            }
        }

        /// <summary>
        /// Replaces the route with BuildFlightPath and ends any search state; callers handle fly
        /// state and ultimateGoal.
        /// </summary>
        private void SetGoalFlyingPosition(Vector3 goalPosition) {
            List<Vector3> path = BuildFlightPath(node.Actor.Position, goalPosition);

            GoalPosition = goalPosition;
            currentPath.Clear();
            nextPosition = Vector3.Zero;
            foreach (Vector3 point in path) {
                currentPath.Enqueue(point);
            }
            calculatingPath = false;
        }

        /// <summary>
        /// Thirty-two evenly spaced horizontal steps, with height eased by smoothstep so climbs
        /// start and end gently. Example: at t = 0.25 height has covered 15.6% of the change, at
        /// 0.5 exactly half. The last point is the goal itself, free of rounding.
        /// </summary>
        internal static List<Vector3> BuildFlightPath(Vector3 start, Vector3 goal) {
            const int steps = 32;
            var result = new List<Vector3>(steps);
            for (int i = 1; i <= steps; i++) {
                float t = i / (float)steps;
                Vector3 point = Vector3.Lerp(start, goal, t);
                float eased = t * t * (3f - 2f * t);
                point.Z = Common.Maths.Lerp(start.Z, goal.Z, eased);
                result.Add(i == steps ? goal : point);
            }
            return result;
        }

        /// <summary>
        /// Picks a random point within RoamRange only when idle; with a goal already set it joins
        /// the current resolution. IsRoaming tells whether SetGoalPosition took the point, a
        /// running search included. A zero random point fails the callback.
        /// </summary>
        public void Roam(bool shouldRun, Action<bool> onResolved = null, bool allowFlight = true) {
            if (GoalPosition == Vector3.Zero) {
                Vector3 randomDestination = detection.GetRandomPosition(node.Actor.Position, node.Actor.LocationId, node.RoamRange);

                if (randomDestination != Vector3.Zero) {
                    SetGoalPosition(randomDestination, true, shouldRun, onResolved, allowFlight: allowFlight);
                    IsRoaming = HasGoal;
                    return;
                }
                if (onResolved != null) onResolved(false);
            } else {
                ObservePathResolution(onResolved);
            }
        }

        /// <summary>
        /// Walks straight to dest as the only waypoint with no mesh check, invalidating any search
        /// and dropping its callbacks, and marks the walk as roaming.
        /// </summary>
        public void WalkDirect(Vector3 dest) {
            BeginPathRequest();
            onPathResolved = null;
            ultimateGoal = Vector3.Zero;
            IsCombatApproach = false;
            currentPath.Clear();
            currentPath.Enqueue(dest);
            nextPosition = Vector3.Zero;
            GoalPosition = dest;
            IsRoaming = true;
            calculatingPath = false;
        }
        public List<Vector3> GetQueue() {
            return currentPath.ToList();
        }
        public bool IsJumping { get; private set; }
        /// <summary>
        /// Probes an obstacle jump with the given run flag. On success the resume goal becomes the
        /// goal passed in, replacing the one TryObstacleJump picked, and the run flag stays for
        /// after landing; on failure the old run flag returns.
        /// </summary>
        internal bool TryJumpTowardGoal(Vector3 goal, bool run) {
            bool previousRun = shouldRun;
            shouldRun = run;
            if (TryObstacleJump(goal)) {
                jumpResumeGoal = goal;
                return true;
            }
            shouldRun = previousRun;
            return false;
        }

        /// <summary>
        /// Trace log of a rejected jump, at most once per 5000 timestamp units per walker.
        /// </summary>
        private void JumpDiagnostic(string reason, Vector3 goal) {
            uint now = node.Actor.worldState.Timestamp;
            if (now < nextJumpDiagnostic) return;
            nextJumpDiagnostic = now + 5000u;
            Logging.Write(LogLevel.Trace, "NW bot {0:X8}: jump rejected ({1}), pos {2}, goal {3}, jump height {4:0.#}",
                node.Actor.EntityId, reason, node.Actor.Position, goal, ObstacleJumpHeight);
        }

        /// <summary>
        /// Apex height: the fJumpHeightMin setting (90 if absent) × scale (at least 0.1) × a
        /// multiplier. An equipped perk card sets the multiplier to a spell effect magnitude (3.9
        /// if not found), a display value can raise it, and non-finite or non-positive values fall
        /// back to 1. Example: scale 1 with no perk gives 90.
        /// </summary>
        internal float ObstacleJumpHeight {
            get {
                Actor actor = node.Actor;
                ESMDataService data = actor.worldState.DataService;
                float perkMultiplier = actor.BabylonPerkCardsInventory?.Values.Any(card =>
                    card.State == PerkCardState.Equipped && card.PerkCardFormID == 4664314u) == true
                    ? frogLegsMultiplier ??= data.Get<ESM.Signatures.SPEL>(4259883u)?.Effects.Effects
                        .FirstOrDefault(effect => effect.Baseeffect == 2847629u)?.Effectdata?.Magnitude ?? 3.9f
                    : 1f;
                if (actor.TryGetDisplayValue(5266386u, out float acrobatics) && float.IsFinite(acrobatics)) {
                    perkMultiplier = MathF.Max(perkMultiplier, acrobatics);
                }
                if (!float.IsFinite(perkMultiplier) || perkMultiplier <= 0f) perkMultiplier = 1f;
                return (esmJumpHeight ??= data.GetGameSettingFloat("fJumpHeightMin", 90f))
                    * MathF.Max(0.1f, actor.Scale) * perkMultiplier;
            }
        }

        /// <summary>
        /// Flight time of a jump with apex height height landing rise above takeoff; landings above
        /// the apex or deeper than it below are refused. Example with height 90: takeoff speed
        /// √(2·676.98755·90) ≈ 349.1; rise 0 takes ≈ 1.03 s, rise 90 ≈ 0.52 s, rise -90 ≈ 1.24 s.
        /// </summary>
        internal static bool TryJumpDuration(float rise, float height, out float duration) {
            duration = 0f;
            if (!float.IsFinite(rise) || !float.IsFinite(height) || height <= 0f || rise > height || rise < -height) return false;
            // Rise to the apex at the takeoff speed, then fall from the apex down to the landing height.
            const float gravity = 676.98755f;
            float upward = MathF.Sqrt(2f * gravity * height);
            duration = (upward + MathF.Sqrt(2f * gravity * (height - rise))) / gravity;
            return true;
        }

        /// <summary>
        /// Position along a jump: a linear ground track with a ballistic height from the
        /// takeoff speed, arriving exactly at the landing once the duration has elapsed.
        /// </summary>
        internal static Vector3 JumpPosition(Vector3 start, Vector3 landing, float velocity, float duration, float elapsed) {
            // Half the gravity in TryJumpDuration; with that duration the curve meets the landing
            // height exactly at the end, so returning landing there causes no jump in position.
            const float halfGravity = 338.49377f;
            float seconds = Math.Clamp(elapsed, 0f, duration);
            if (seconds >= duration) return landing;
            Vector3 position = Vector3.Lerp(start, landing, seconds / duration);
            position.Z = start.Z + velocity * seconds - halfGravity * seconds * seconds;
            return position;
        }

        /// <summary>
        /// A combat jump for bots standing within 8 units of the floor. A drift of at least
        /// WaypointReach is tried at full, 60% and 30% length, then in place; a shorter drift jumps
        /// in place. Moving landings need a ready cell, a reachable floor, navmesh and headroom;
        /// every candidate needs a clear arc. No walk resumes after landing.
        /// </summary>
        internal bool TryCombatJump(Vector3 drift = default) {
            Actor actor = node.Actor;
            WorldSpaceSim.WorldSim world = actor.worldState.WorldSim;
            if (node.Babylon == null || IsJumping || IsLunging || node.IsFlying ||
                actor.IsInWater || actor.IsDead || !world.IsCellReady(actor.LocationId, actor.Position)) return false;

            Vector3 takeoff = actor.Position;
            float floor = world.WalkHeight(takeoff, actor.LocationId, 0f);
            if (!float.IsFinite(floor) || MathF.Abs(takeoff.Z - floor) > 8f) {
                JumpDiagnostic($"not grounded: floor {floor:0.#}", takeoff);
                return false;
            }
            float height = ObstacleJumpHeight;
            // Takeoff speed √(2·676.98755·height), the same speed TryJumpDuration uses; about 349
            // for a 90-unit jump.
            float velocity = MathF.Sqrt(1353.9751f * height);
            WorldSpaceSim.Entities.AgentProfile agent = node.Agent?.Profile ?? WorldSpaceSim.Entities.AgentProfile.Biped;

            // Prefer a landing the drift carries the body to, stepping back toward the
            // takeoff; without a usable drift, jump in place.
            Vector3 horizontalDrift = new(drift.X, drift.Y, 0f);
            float[] alternates = horizontalDrift.LengthSquared() >= WaypointReach * WaypointReach
                ? [1f, 0.6f, 0.3f, 0f]
                : [0f];
            foreach (float span in alternates) {
                Vector3 landing = takeoff + horizontalDrift * span;
                if (span > 0f) {
                    if (!world.IsCellReady(actor.LocationId, landing)) continue;
                    landing.Z = world.WalkHeight(landing, actor.LocationId, height);
                    if (!float.IsFinite(landing.Z) || !TryJumpDuration(landing.Z - takeoff.Z, height, out _) ||
                        !world.IsOnNavmesh(landing, actor.LocationId, tol: 128f) ||
                        world.CeilingDistance(landing, actor.LocationId, agent.Height + 8f) < agent.Height) continue;
                } else if (!TryJumpDuration(0f, height, out _)) return false;
                if (!JumpArcClear(takeoff, landing, velocity,
                        TryJumpDuration(landing.Z - takeoff.Z, height, out float duration) ? duration : 0f,
                        agent.Height, agent.Radius)) continue;

                StopWalking();
                jumpStart = takeoff;
                jumpLanding = landing;
                jumpResumeGoal = Vector3.Zero;
                jumpDuration = duration;
                jumpVelocity = velocity;
                jumpElapsed = 0f;
                Vector3 flat0 = takeoff;
                flat0.Z = 0f;
                Vector3 flat1 = landing;
                flat1.Z = 0f;
                // Horizontal distance over duration, so an in-place jump reports 0.
                CurrentSpeed = Vector3.Distance(flat0, flat1) / duration;
                combatJump = true;
                IsJumping = true;
                PublishJumpState(true, Common.MovementState.InAir);
                Logging.Write(LogLevel.Trace, "NW bot {0:X8}: combat jump {1} -> {2}, height {3:0.#}",
                    actor.EntityId, takeoff, landing, height);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Jumps a bot over whatever blocks walking toward goal, probing at most once per 0.35 s.
        /// It bails when the goal is under 48 units away, the bot is off the floor, or the first
        /// stretch of up to 96 units is walkable. Landings are tried from farthest reach back
        /// toward the bot.
        /// </summary>
        private bool TryObstacleJump(Vector3 goal) {
            if (node.Babylon == null || IsJumping || IsLunging || node.IsFlying ||
                node.Actor.IsInWater || node.Actor.IsDead || goal == Vector3.Zero || jumpProbeCooldown > 0f) return false;
            jumpProbeCooldown = 0.35f;
            Actor actor = node.Actor;
            WorldSpaceSim.WorldSim world = actor.worldState.WorldSim;
            Vector3 takeoff = actor.Position;
            Vector3 toGoal = new(goal.X - takeoff.X, goal.Y - takeoff.Y, 0f);
            float distance = toGoal.Length();
            if (distance < MinSwimDepth || !world.IsCellReady(actor.LocationId, takeoff)) return false;
            float height = ObstacleJumpHeight;
            float floor = world.WalkHeight(takeoff, actor.LocationId, 0f);
            if (!float.IsFinite(floor) || MathF.Abs(takeoff.Z - floor) > 8f) {
                JumpDiagnostic($"not grounded: floor {floor:0.#}", goal);
                return false;
            }
            Vector3 forward = toGoal / distance;
            WorldSpaceSim.Entities.AgentProfile agent = node.Agent?.Profile ?? WorldSpaceSim.Entities.AgentProfile.Biped;
            float capsuleHeight = agent.Height;
            float speed = MathF.Max(75f, shouldRun ? node.RunSpeed * RunSpeedScale : node.MovementSpeed);
            // Farthest a flat jump carries at ground speed: speed × flat flight time. Example:
            // speed 340, height 90 gives 340 × 1.031 ≈ 351 units.
            float maximumHorizontalRange = speed * 2f * MathF.Sqrt(2f * height / 676.98755f);
            float commitmentDistance = MathF.Min(distance, maximumHorizontalRange);
            Vector3 preview = takeoff + forward * MathF.Min(MinSectionProgress, commitmentDistance);
            // A walkable first stretch means there is nothing to jump.
            if (world.CanWalkStraight(takeoff, preview, actor.LocationId, MaxJitterStep, capsuleHeight)) return false;

            float minimumProbe = MathF.Min(MinSectionProgress, commitmentDistance) + agent.Radius;
            // Example: commitment 350, radius 20: probes at 350, 326 and onward down to 134, the
            // last one not below 116.
            for (float probe = commitmentDistance; probe >= minimumProbe; probe -= WaypointReach) {
                Vector3 landing = takeoff + forward * probe;
                if (!world.IsCellReady(actor.LocationId, landing)) continue;
                landing.Z = world.WalkHeight(landing, actor.LocationId, height);
                if (!TryJumpDuration(landing.Z - takeoff.Z, height, out float curveDuration)) continue;
                // The landing must be reachable at the bot's ground speed within the jump's duration.
                if (probe > speed * curveDuration ||
                    !world.IsOnNavmesh(landing, actor.LocationId, tol: 128f) ||
                    world.CeilingDistance(landing, actor.LocationId, capsuleHeight + 8f) < capsuleHeight) continue;
                float velocity = MathF.Sqrt(1353.9751f * height);
                if (!JumpArcClear(takeoff, landing, velocity, curveDuration, capsuleHeight, agent.Radius)) continue;

                jumpStart = takeoff;
                combatJump = false;
                jumpLanding = landing;
                // Resume goes to the far goal if any, else the segment goal, else the probed goal;
                // GoalPosition is set to it now so HasGoal holds through the jump, while the route
                // is cleared and any search invalidated.
                jumpResumeGoal = ultimateGoal != Vector3.Zero ? ultimateGoal
                    : (GoalPosition != Vector3.Zero ? GoalPosition : goal);
                jumpRun = shouldRun;
                jumpDuration = curveDuration;
                jumpVelocity = velocity;
                jumpElapsed = 0f;
                CurrentSpeed = probe / curveDuration;
                BeginPathRequest();
                calculatingPath = false;
                currentPath.Clear();
                nextPosition = Vector3.Zero;
                GoalPosition = jumpResumeGoal;
                ultimateGoal = Vector3.Zero;
                IsJumping = true;
                PublishJumpState(true, Common.MovementState.InAir);
                Logging.Write(LogLevel.Trace, "NW bot {0:X8}: obstacle jump {1} -> {2}, height {3:0.#}, duration {4:0.##}s",
                    actor.EntityId, takeoff, landing, height, curveDuration);
                return true;
            }
            JumpDiagnostic("obstacle found, no clear arc and supported landing", goal);
            return false;
        }

        /// <summary>
        /// Tests the arc in 32 equal time slices with JumpSegmentClear.
        /// </summary>
        private bool JumpArcClear(Vector3 start, Vector3 landing, float velocity, float duration, float height, float radius) {
            Vector3 previous = start;
            const int samples = 32;
            for (int step = 1; step <= samples; step++) {
                Vector3 next = JumpPosition(start, landing, velocity, duration, duration * step / samples);
                if (!JumpSegmentClear(previous, next, height, radius)) return false;
                previous = next;
            }
            return true;
        }

        /// <summary>
        /// A slice is clear when its end is in a ready cell, at most 2 units below a finite floor,
        /// and all 15 solid tests pass: centre and four points at the radius along X and Y, each at
        /// 2 units, half height and full height.
        /// </summary>
        private bool JumpSegmentClear(Vector3 from, Vector3 to, float height, float radius) {
            WorldSpaceSim.WorldSim world = node.Actor.worldState.WorldSim;
            if (!world.IsCellReady(node.Actor.LocationId, to)) return false;
            float floor = world.WalkHeight(to, node.Actor.LocationId, 0f);
            if (!float.IsFinite(floor) || floor > to.Z + 2f) return false;
            foreach (Vector3 side in new[] { Vector3.Zero, Vector3.UnitX * radius, -Vector3.UnitX * radius, Vector3.UnitY * radius, -Vector3.UnitY * radius }) {
                foreach (float z in new[] { 2f, height * 0.5f, height }) {
                    Vector3 side3 = side + Vector3.UnitZ * z;
                    if (world.PathBlockedBySolid(from + side3, node.Actor.LocationId, to + side3)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Plays a jump: advances time clamped to the duration, re-checks the slice from the actual
        /// position and places the body. A blocked slice stops the walk, returning the bot to its
        /// takeoff. Returns true on every jump tick, including the landing.
        /// </summary>
        private bool TickObstacleJump(float deltaTime) {
            if (!IsJumping) return false;
            if (node.Actor.IsDead) {
                CancelObstacleJump();
                return true;
            }
            jumpElapsed = MathF.Min(jumpDuration, jumpElapsed + MathF.Max(0f, deltaTime));
            Vector3 proposed = JumpPosition(jumpStart, jumpLanding, jumpVelocity, jumpDuration, jumpElapsed);
            WorldSpaceSim.Entities.AgentProfile agent = node.Agent?.Profile ?? WorldSpaceSim.Entities.AgentProfile.Biped;
            if (!JumpSegmentClear(node.Actor.Position, proposed, agent.Height, agent.Radius)) {
                StopWalking();
                return true;
            }
            Actor actor = node.Actor;
            if (node.Agent != null) node.Agent.Position = proposed;
            actor.SetPosition(proposed, actor.Rotation, actor.LocationId, false, true, deltaTime, false, node.DefaultMovement, Common.MotionSequence.WalkMovement);
            bool inAir = jumpElapsed < jumpDuration;
            // InAir until vertical speed v − g·t reaches zero at the apex, then JumpFalling; a
            // takeoff speed of 349 reaches the apex after about 0.52 s.
            PublishJumpState(inAir, inAir
                ? (jumpVelocity - 676.98755f * jumpElapsed > 0f ? Common.MovementState.InAir : Common.MovementState.JumpFalling)
                : Common.MovementState.Grounded);
            actor.ObserveServerFallMotion();
            // Landing restarts the watchdog at the landing spot, sets a 0.5 s probe cooldown and
            // clears fall speed; an obstacle jump re-requests its resume goal on foot with its run
            // flag, while a combat jump stands still. GoalPosition is cleared first so that
            // request is not joined to the old goal.
            if (!inAir) {
                IsJumping = false;
                CurrentSpeed = 0f;
                watchdogTime = 0f;
                watchdogPos = proposed;
                watchdogTripped = false;
                jumpProbeCooldown = 0.5f;
                fallVelocity = 0f;
                if (node.Agent?.Nav != null) node.Agent.Nav.FallVelocity = 0f;
                Vector3 resume = jumpResumeGoal;
                GoalPosition = Vector3.Zero;
                if (!combatJump) SetGoalPosition(resume, true, jumpRun, onResolved: null, allowFlight: false);
                combatJump = false;
            }
            return true;
        }

        /// <summary>
        /// The jump timestamp changes only when the jumping flag flips, so repeated in-air updates
        /// keep the takeoff time.
        /// </summary>
        private void PublishJumpState(bool jumping, Common.MovementState movement) {
            node.Actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.RemoteServerActorBehaviorComponent>(item => {
                if (item.BehaviorComponent.JumpAction_IsJumping != jumping) {
                    item.BehaviorComponent.JumpAction_ActionTimeStamp = node.Actor.worldState.Timestamp;
                }
                item.BehaviorComponent.JumpAction_IsJumping = jumping;
            });
            node.Actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.RemoteServerActorMotionComponent>(item => {
                item.MotionComponent.MovementState = movement;
            });
        }

        /// <summary>
        /// Puts the actor back at the takeoff point, not where the arc had got to.
        /// </summary>
        private void CancelObstacleJump() {
            if (!IsJumping) return;
            IsJumping = false;
            node.Actor.SetPosition(jumpStart, node.Actor.Rotation, node.Actor.LocationId, seq: Common.MotionSequence.StartMotion);
            if (node.Agent != null) node.Agent.Position = jumpStart;
            PublishJumpState(false, Common.MovementState.Grounded);
        }

        /// <summary>
        /// Kept up to date for bots by RefreshSwimming and MoveActor.
        /// </summary>
        internal bool IsSwimming { get; private set; }

        /// <summary>
        /// Bot water surface at position: the cell swim height in the Appalachia location and any
        /// placed water surface, the higher winning when both exist. Non-bots always get false.
        /// </summary>
        private bool TryBotWater(Vector3 position, out float surface) {
            surface = 0f;
            if (node.Babylon == null) return false;
            WorldStateService state = node.Actor.worldState;
            uint locationId = node.Actor.LocationId;
            bool found = locationId == WorldStateService.Appalachia &&
                         state.WaterManager?.TryGetSwimHeight(CellSpaceHelper.ToCell(position), out surface) == true;
            if (state.ObjectManager?.TryGetPlacedWaterSurface(locationId, position, out float placedSurface) == true &&
                (!found || placedSurface > surface)) {
                surface = placedSurface;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Recomputed from the current position each Tick; motion state is published only on a
        /// change, which also clears sprinting.
        /// </summary>
        private void RefreshSwimming() {
            if (node.Babylon == null) return;
            bool wasSwimming = IsSwimming;
            IsSwimming = TryBotWater(node.Actor.Position, out float surface) &&
                         ShouldSwim(node.Actor.Position.Z, surface, node.StandHeight, node.Actor.IsInPowerArmor());
            if (wasSwimming != IsSwimming) {
                node.Actor.UpdateComponent<Server76.Logic.Data.Snapshots.Components.RemoteServerActorMotionComponent>(
                    item => {
                        item.MotionComponent.MovementState = IsSwimming
                            ? Common.MovementState.Swimming
                            : Common.MovementState.Grounded;
                        item.MotionComponent.IsSprinting = false;
                    });
            }
        }

        /// <summary>
        /// Example: stand height 120 needs 90 units of water; a 50-unit actor needs the 48-unit
        /// minimum.
        /// </summary>
        internal static float SwimDepth(float height) {
            return MathF.Max(MinSwimDepth, height * SwimDepthFraction);
        }

        /// <summary>
        /// Power armor and a non-finite surface never swim. Example: height 120, surface 100: feet
        /// at 10.5 or lower swim, 89.5 units of depth.
        /// </summary>
        internal static bool ShouldSwim(float feet, float surface, float height, bool powerArmor) {
            return !powerArmor && float.IsFinite(surface) && surface - feet >= SwimDepth(height) - SwimDepthTolerance;
        }

        /// <summary>
        /// A bot stepping into water is kept at least at swimming depth below the surface,
        /// so crossing water reads as swimming. Power armor keeps the ground step.
        /// </summary>
        internal static Vector3 ResolveSwimStep(Vector3 groundStep, float surface, float height, bool powerArmor) {
            // Raises the step to surface minus swim depth, which ShouldSwim accepts thanks to its
            // half-unit slack. Example: surface 100, height 120 lifts a step at -50 to 10.
            if (!powerArmor) {
                groundStep.Z = MathF.Max(groundStep.Z, surface - SwimDepth(height));
            }
            return groundStep;
        }
    }
}
