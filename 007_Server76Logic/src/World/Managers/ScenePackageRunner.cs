using System;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Executes one package as an NPC's behavior during a scene.
/// Travel procedures walk the actor to the destination through the cell's navmesh;
/// FOLLOW packages hand off to the AI's built-in follower; anything unmapped reports
/// failure so scene startup can fall back to its heuristic. `cancel` aborts whatever
/// the package is doing.
/// </summary>
internal sealed class ScenePackageRunner
{
    private readonly WorldStateService World;

    public ScenePackageRunner(WorldStateService world)
    {
        World = world;
    }

    /// <summary>
    /// Yaw-only rotation that faces <paramref name="target"/> from
    /// <paramref name="position"/>; keeps the current heading when the target is
    /// (nearly) straight above or below, or not a finite point.
    /// </summary>
    internal static Vector3 StandingFacing(Vector3 position, Vector3 target, Vector3 current)
    {
        Vector3 toward = target - position;
        // Squared horizontal length under 0.0001 means the target is within 0.01 units sideways. A
        // NaN or infinite target fails IsFinite, so the current yaw is kept.
        if (
            !float.IsFinite(toward.X) ||
            !float.IsFinite(toward.Y) ||
            toward.X * toward.X + toward.Y * toward.Y < 0.0001f
        ) return new Vector3(0.0f, 0.0f, current.Z);
        // Yaw is measured from +Y toward +X. A target at (1, 0) relative gives π/2, and one at (0,
        // 1) gives 0.
        return new Vector3(0.0f, 0.0f, MathF.Atan2(toward.X, toward.Y));
    }

    private bool TryStartFollow(
        Actor? actor,
        PACK package,
        PACK? template,
        Func<uint, uint> resolveAlias,
        Func<bool> stillActive,
        Action<bool> completed,
        out Action? cancel)
    {
        cancel = null;
        // Escort plans are not driven as a follow; returning false lets TryStart try the plan path
        // instead.
        if (
            !PackageFollowPlan.TryCreate(package, template, out var follow) ||
            follow.Kind == PackageFollowPlan.FollowKind.Escort
        ) return false;
        Actor? leader = follow.ResolveLeader(World, actor!, resolveAlias);
        // No leader, or the actor itself as leader, also falls through to the plan path.
        if (leader == null || leader == actor) return false;
        // The token lets Stop undo the follow only while this package still owns movement, so a
        // later scene's movement is never cleared.
        int movement = actor!.AI.BeginSceneMovement();
        actor.AI.Follow(leader, follow.MinDistance, follow.MaxDistance);
        bool stopped = false;
        void Stop()
        {
            // Stop can be reached from both cancel and Watch; the flag makes the second call a
            // no-op.
            if (stopped) return;
            stopped = true;
            if (!actor.AI.OwnsSceneMovement(movement)) return;
            actor.AI.UnFollow();
            actor.AI.EndSceneMovement(movement);
        }
        void Watch()
        {
            if (stopped) return;
            if (
                !stillActive() ||
                !actor.AI.OwnsSceneMovement(movement) ||
                actor.IsDead
            )
            {
                Stop();
                return;
            }
            // Watch re-arms itself every second, and the chain ends once stopped is set.
            World.TimerService.CreateTimer(1.0d, (_) => Watch(), false, true, false, 0);
        }
        cancel = Stop;
        World.TimerService.CreateTimer(1.0d, _ => Watch(), false, true, false, 0);
        // A follow reports success as soon as it starts. It keeps running until cancel or Watch
        // stops it.
        completed(true);
        return true;
    }

    /// <summary>
    /// Starts the package. Returns false when the procedure/destination can't be
    /// driven, so scene startup can fall back to its heuristic.
    /// </summary>
    public bool TryStart(
        Actor? actor,
        PACK package,
        Func<uint, uint> resolveAlias,
        Func<bool> stillActive,
        Action<bool> completed,
        out Action? cancel)
    {
        cancel = null;
        // The template comes from the ESM first, then the data service. A missing package asks for
        // id 0.
        var template = World.ESM?.GetRawTyped<PACK>(
            package?.PKCU_PackageTemplate ?? 0u, "PACK") ?? World.DataService.Get<PACK>(
            package?.PKCU_PackageTemplate ?? 0u);
        if (actor?.AI != null)
        {
            if (TryStartFollow(actor, package, template, resolveAlias, stillActive, completed, out var followCancel))
            {
                cancel = followCancel;
                return true;
            }
        }
        if (actor?.AI == null || !ScenePackagePlan.TryCreate(package, template, out var plan))
            return false;
        // Resolve where it goes first; the destination may be the object the
        // actor settles into rather than a spot walked to.
        if (!PackageDestination.TryResolve(
                World, actor, plan.Location, plan.FurnitureTarget, resolveAlias,
                out var destination, out var orientation, out var furniture))
            return false;
        // A seat was named but none could be resolved: bail instead of walking
        // somewhere and reporting a sit that never happens.
        if (plan.UsesFurniture && furniture == 0) return false;
        // UseWeapon fires at its target — without one there's nothing to drive.
        Actor? target = plan.Procedure == "UseWeapon"
            ? World.ActorManager.GetActor(resolveAlias(plan.TargetAlias)) : null;
        if (plan.Procedure == "UseWeapon" && target == null) return false;
        // Remember the pose the package's looking overrides, so Finish can put it back.
        var behaviorBefore = actor.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent;
        bool previousLook = behaviorBefore?.LookAtTarget ?? false;
        Vector3 previousLookPosition = behaviorBefore?.RelativeLookAtPos ?? Vector3.Zero;
        bool previousWeapon = behaviorBefore?.WeaponDrawn ?? false;
        int movement = actor.AI.BeginSceneMovement();
        // PrepareSceneFurniture replaces destination with the seat's spot. On failure the movement
        // token is released so it is not left held.
        if (furniture != 0 && !actor.AI.PrepareSceneFurniture(furniture, out destination))
        {
            actor.AI.EndSceneMovement(movement);
            return false;
        }
        bool finished = false;
        bool recovering = false;
        bool readyReported = false;
        bool pathReady = false;
        bool attacking = false;
        bool fighting = false;
        bool ghosted = false;
        // The arrival radius is at least 64: a location radius of 20 gives 64, and 300 gives 300.
        // Furniture always uses 160.
        float radius = furniture == 0
            ? MathF.Max(64.0f, plan.Location?.Radius ?? 0)
            : 160.0f;
        bool trip = plan.Procedure is "Travel" or "TravelAndHeadtrack";
        var nav = World.WorldSim;
        // A travel destination off the navmesh is walked to via its nearest floor point.
        Vector3 walkGoal = destination;
        // Only walkGoal moves to the floor point. Arrival is still measured against destination,
        // with a 64-unit allowance around walkGoal at the arrival check.
        if (trip && furniture == 0 && !nav.IsOnNavmesh(destination, actor.LocationId, tol: 128))
        {
            var nearest = nav.NearestNavmeshPoint(destination, actor.LocationId, radius: 768);
            // Vector3.Zero means no floor point was found within 768, so the walk keeps the
            // original spot.
            if (nearest != Vector3.Zero) walkGoal = nearest;
        }
        // Retry cadence: 0.5s, 1s, 1.5s … 5s, and stay at 5s.
        int retries = 0;
        if (trip && furniture == 0) actor.AI.SetSceneDestination(destination);

        void RetryPath(string why)
        {
            // The recovering flag keeps overlapping failures from stacking retries until the delay
            // timer clears it.
            if (finished || recovering) return;
            // A package that isn't a trip has no walk to retry.
            if (!trip)
            {
                EndedEarly(why);
                return;
            }
            recovering = true;
            pathReady = false;
            ++retries;
            // Logs only the first retry and every tenth one, to keep a stuck walk from flooding
            // the log.
            if (retries == 1 || retries % 10 == 0)
                Logging.Write(
                    LogLevel.General,
                    "ScenePackage 0x{0:X8} on {1:X8}: {2} at {3} ({4:0} from {5}) — retry {6}",
                    package.FormID, actor.EntityId, why, actor.Position,
                    Vector3.Distance(actor.Position, destination), destination, retries);
            // A pin would hold the body where it is, so a retry clears it and steers
            // the body to the nearest floor point before driving again.
            if (actor.AI.FixedPosition) actor.AI.SetFixedPosition(false);
            if (
                !TypeHelpers.IsNan(actor.Position) &&
                !nav.IsOnNavmesh(actor.Position, actor.LocationId, tol: 128))
            {
                var onFloor = nav.NearestNavmeshPoint(actor.Position, actor.LocationId, radius: 768);
                if (onFloor != Vector3.Zero)
                    actor.SetPosition(
                        onFloor, actor.Rotation, actor.LocationId, false,
                        moving: true, dontFlagUpdate: false);
            }
            // retries is never reset. Retry 1 waits 0.5s, retry 4 waits 2s, and retry 10 onward
            // waits 5s.
            World.TimerService.CreateTimer(MathF.Min(5.0f, 0.5f * retries), (_) =>
            {
                recovering = false;
                // If the actor is still outside the radius after the wait, it walks again;
                // otherwise Advance may proceed.
                if (finished || !stillActive() || !actor.AI.OwnsSceneMovement(movement)) return;
                if (Vector3.Distance(actor.Position, destination) > radius)
                {
                    StartWalk();
                    return;
                }
                pathReady = true;
            }, false, true, false, 0);
        }
        void EndedEarly(string why)
        {
            if (!finished)
                Logging.Write(
                    LogLevel.General,
                    "ScenePackage 0x{0:X8} on {1:X8} ended early: {2} (at {3}, {4:0} from {5})",
                    package.FormID, actor.EntityId, why, actor.Position,
                    Vector3.Distance(actor.Position, destination), destination);
            Finish(success: false);
        }
        void Finish(bool success)
        {
            // Finish may be reached from cancel, Advance and EndedEarly; only the first call acts.
            if (finished) return;
            finished = true;
            // Undo the look this package set — but only when it still owns the
            // movement and the actor isn't fighting.
            if (actor.AI.OwnsSceneMovement(movement) && plan.LookTarget != null && !actor.AI.Combat.HasTarget)
            {
                actor.UpdateComponent<RemoteServerActorBehaviorComponent>(component =>
                {
                    component.BehaviorComponent.LookAtTarget = previousLook;
                    component.BehaviorComponent.RelativeLookAtPos = previousLookPosition;
                    // Only AimWeapon ever draws the weapon in Orient, so only it restores the
                    // weapon state.
                    if (plan.Procedure == "AimWeapon")
                        component.BehaviorComponent.WeaponDrawn = previousWeapon;
                });
            }
            actor.AI.EndSceneMovement(movement);
            // After arrival has already reported success, nothing more is reported. Nothing is
            // reported either once the scene is no longer active.
            if (!readyReported && stillActive()) completed(success);
        }

        void Orient()
        {
            // Turn toward the package's look target and head-track it.
            if (
                plan.LookTarget == null ||
                !PackageDestination.TryResolve(
                    World, actor, null, plan.LookTarget, resolveAlias,
                    out var lookAt, out _, out _)
            ) return;
            // A seated actor is not turned, but head-tracking is still set.
            if (!actor.IsBusyInFurniture)
                actor.SetRotation(
                    StandingFacing(actor.Position, lookAt, actor.Rotation),
                    byTick: true);
            actor.UpdateComponent<RemoteServerActorBehaviorComponent>(component =>
            {
                component.BehaviorComponent.LookAtTarget = true;
                // The look position is relative to the actor. It goes stale as the actor moves,
                // which is why Orient reruns after arrival.
                component.BehaviorComponent.RelativeLookAtPos = lookAt - actor.Position;
                if (plan.Procedure == "AimWeapon")
                    component.BehaviorComponent.WeaponDrawn = true;
            });
        }
        void StartWalk()
        {
            actor.AI.Walker.SetGoalPosition(
                walkGoal,
                true,
                package.PKDT_PreferredSpeed == PackagePreferredSpeed.Run,
                ready =>
                {
                    if (ready)
                    {
                        pathReady = true;
                        return;
                    }
                    // A ghost follows its own route; let it play out.
                    if (actor.AI.IsGhostRoaming)
                    {
                        pathReady = true;
                        return;
                    }
                    RetryPath(actor.AI.FixedPosition
                        ? "actor was pinned (FixedPosition)"
                        : "no path");
                },
                false,
                true);
        }
        void Advance()
        {
            if (finished) return;
            // An inactive scene finishes quietly, without the early-end log.
            if (!stillActive())
            {
                Finish(success: false);
                return;
            }
            if (!actor.AI.OwnsSceneMovement(movement))
            {
                EndedEarly("another scene took the actor's movement");
                return;
            }
            if (actor.IsDead || actor.Disabled)
            {
                EndedEarly(actor.IsDead ? "actor died" : "actor disabled");
                return;
            }
            // The package's own attack is not treated as outside combat. PrioritizeDestination
            // makes the actor ignore combat entirely.
            if (!attacking && actor.AI.Combat.HasTarget && !actor.AI.PrioritizeDestination)
            {
                // Combat ends a package that has arrived or isn't a trip; a trip
                // waits the fight out and resumes afterwards.
                if (readyReported || !trip)
                {
                    Finish(success: false);
                    return;
                }
                fighting = true;
                World.TimerService.CreateTimer(0.5d, (_) => Advance(), false, true, false, 0);
                return;
            }
            // The fight is over; walk on if it pulled the actor off the destination.
            if (fighting)
            {
                fighting = false;
                if (Vector3.Distance(actor.Position, destination) > radius)
                {
                    pathReady = false;
                    StartWalk();
                    World.TimerService.CreateTimer(0.1f, (_) => Advance(), false, false, false, 0);
                    return;
                }
            }
            if (readyReported)
            {
                // Arrived: keep looking at the target while the package runs.
                Orient();
                // Once arrived, the package keeps polling until cancel, scene end or loss of
                // movement ownership finishes it.
                World.TimerService.CreateTimer(0.25d, (_) => Advance(), false, false, false, 0);
                return;
            }
            if (actor.AI.IsGhostRoaming)
            {
                ghosted = true;
                pathReady = true; // A ghost's walk is game-driven, not engine-path.
            }
            else if (ghosted)
            {
                // The ghost walk ended, possibly short of the spot; finish the walk.
                ghosted = false;
                if (!readyReported && Vector3.Distance(actor.Position, destination) > radius)
                {
                    pathReady = false;
                    StartWalk();
                    World.TimerService.CreateTimer(0.1f, (_) => Advance(), false, false, false, 0);
                    return;
                }
            }
            if (!pathReady)
            {
                World.TimerService.CreateTimer(0.1f, (_) => Advance(), false, false, false, 0);
                return;
            }
            if (attacking)
            {
                // The attack is done when its timer is cleared.
                if (actor.AI.AttackTimerId == 0)
                {
                    Finish(success: true);
                    return;
                }
            }
            else if (
                Vector3.Distance(actor.Position, destination) <= radius ||
                Vector3.Distance(actor.Position, walkGoal) <= 64.0f
            )
            {
                actor.AI.Walker.StopWalking();
                if (orientation != null) actor.SetRotation(orientation.Value, byTick: true);
                // Arriving reports success for non-weapon packages, but the package stays active
                // and keeps head-tracking.
                if (plan.Procedure != "UseWeapon")
                {
                    if (furniture != 0)
                        actor.AI.SeatSceneActor();
                    Orient();
                    readyReported = true;
                    completed(true);
                    // completed may have cancelled the package; in that case the loop is not
                    // re-armed.
                    if (!finished)
                        World.TimerService.CreateTimer(0.1f, (_) => Advance(), false, false, false, 0);
                    return;
                }
                // target is non-null here because UseWeapon without a target returned early.
                if (target!.IsDead || target.Disabled)
                {
                    Finish(success: false);
                    return;
                }
                if (actor.AI.AttackTimerId == 0)
                {
                    var inventoryData = actor.Inventory.GetEquippedWeapon();
                    // Item2 holds the weapon; a melee weapon is used when nothing is equipped.
                    if (inventoryData.Item2 == null) inventoryData = actor.Inventory.GetMeleeWeapon();
                    if (inventoryData.Item2 == null)
                    {
                        Finish(success: false);
                        return;
                    }
                    actor.DoAttack(
                        inventoryData.Item2,
                        target,
                        plan.AlwaysHit,
                        plan.DoNoDamage);
                    // An attack that did not start a timer counts as a failure.
                    attacking = actor.AI.AttackTimerId != 0;
                    if (!attacking)
                    {
                        Finish(success: false);
                        return;
                    }
                }
            }
            // The walker stopped without getting there — ask again.
            if (
                !attacking &&
                !ghosted &&
                !recovering &&
                !actor.AI.Walker.IsTravelling &&
                Vector3.Distance(actor.Position, destination) > radius &&
                Vector3.Distance(actor.Position, walkGoal) > radius
            )
                RetryPath("the walker stopped short");
            World.TimerService.CreateTimer(0.1f, (_) => Advance(), false, false, false, 0);
        }
        // cancel is set before the first Advance. Finish is idempotent, so a synchronous finish
        // inside Advance is harmless.
        cancel = () => Finish(success: false);
        if (Vector3.Distance(actor.Position, destination) <= radius)
        {
            pathReady = true;
        }
        else
        {
            StartWalk();
        }
        // Advance runs synchronously, so completed may be called before TryStart returns true.
        Advance();
        return true;
    }
}
