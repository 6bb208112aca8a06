using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.WorldSpaceSim;
using Server76.Logic.WorldSpaceSim.Entities;
using Server76.Logic.WorldSpaceSim.Events;
using CellGrid = Server76.Common.Common.CellGrid;
using Vector3 = System.Numerics.Vector3;
using Server76.Logic.World;

namespace Server76.Logic.AI
{
    public class AINode
    {
        /// <summary>
        /// Immutable patrol stop: PatrolTick walks to Position, turns the actor's Z rotation to
        /// HeadingZ on arrival, and sets Idle as the idle action when it is non-zero.
        /// </summary>
        public readonly struct PatrolPoint
        {
            public PatrolPoint(Vector3 position, float headingZ, uint idle)
            {
                Position = position;
                HeadingZ = headingZ;
                Idle = idle;
            }

            public Vector3 Position { get; }
            public float HeadingZ { get; }
            public uint Idle { get; }
        }

        public Actor Actor { get; }
        public bool Ready { get; private set; }
        public bool Disabled { get; private set; }

        /// <summary>Companions, vendors and guards side with the players.</summary>
        public bool FriendlyToPlayers { get; set; }

        /// <summary>
        /// Directed quest movement may not be interrupted by a private walk target.
        /// It remains below a direct combat target so the NPC can still defend itself.
        /// </summary>
        public bool PrioritizeDestination { get; set; }

        /// <summary>
        /// False whenever this node is not friendly to players or the target is null; otherwise a
        /// connected player's actor or another player-friendly AI counts as protected.
        /// </summary>
        public bool IsProtectedEscortTarget(Actor target)
        {
            return FriendlyToPlayers && target != null &&
                (target.IsSessionBound || (target.AI?.FriendlyToPlayers ?? false));
        }

        /// <summary>Advances the think timer; once the interval has passed returns true with the time accumulated since the last think.</summary>
        internal bool AdvanceThinkTimer(float deltaTime, float interval, out float elapsed)
        {
            // Every frame's delta is summed into elapsedSinceThink even when no think happens, so
            // the caller gets the real time since the last think rather than one frame's delta.
            // Because thinkTime starts at 0, the very first call fires at once. Example with
            // interval 0.1 and frames of 0.04: after the first think, thinkTime goes 0.06, 0.02,
            // -0.02, and the third frame returns true with elapsed 0.12. The overshoot is dropped,
            // since thinkTime is reset to the full interval.
            elapsedSinceThink += deltaTime;
            thinkTime -= deltaTime;
            elapsed = 0f;
            if (thinkTime > 0f) return false;

            elapsed = elapsedSinceThink;
            elapsedSinceThink = 0f;
            thinkTime = interval;
            return true;
        }

        /// <summary>Non-actor movement owner (for example, a lobby minigame) is active.</summary>
        public bool AuthoredMovementOwnsPosition => SceneOwnsMovement || questPackageOwnsMovement;

        /// <summary>LOD hint: true when the actor is far from every player.</summary>
        public bool LodFar => lodFar;

        // -----------------------------------------------------------------
        // Runtime navigation capability.
        // -----------------------------------------------------------------

        /// <summary>True when navigation triangles exist around the actor.</summary>
        public bool HasRuntimeNavmesh()
        {
            // A NaN position cannot be queried, so it counts as having no navmesh; otherwise any
            // triangle within 256 units is enough.
            if (TypeHelpers.IsNan(Actor.Position)) return false;
            return navService.GetTriangles(Actor.Position, Actor.LocationId, 256f, false).Any();
        }

        public AIDetection Detector { get; private set; }
        public AIWalk Walker { get; private set; }
        public AICombat Combat { get; private set; }

        public AIBabylon Babylon { get; private set; }
        public SimEntity Agent { get; private set; }

        /// <summary>
        /// Callbacks per behavior event. AddTrigger appends, so several callbacks can share one
        /// event and run in the order they were added; RemoveTrigger drops every callback of that
        /// event at once.
        /// </summary>
        readonly Dictionary<AINodeActions, List<Action<uint, AINode, Actor>>> nodeActions = new Dictionary<AINodeActions, List<Action<uint, AINode, Actor>>>();

        /// <summary>
        /// Navigation and height queries go through this simulation, captured from the world in the
        /// constructor.
        /// </summary>
        readonly WorldSim navService;
        readonly WorldStateService world;
        readonly Random random;

        /// <summary>
        /// Last cell and location seen by Tick; they are refreshed whenever the actor crosses into
        /// another cell or location.
        /// </summary>
        CellGrid activeCell;
        uint activeLocationId;
        /// <summary>
        /// Stays false until race values are applied; Tick returns early while it is false, so a
        /// node without race data never runs behavior.
        /// </summary>
        bool hasRaceValuesSet = false;
        /// <summary>
        /// Idle chatter, idle move and glance countdowns, each decremented by think time in
        /// IdleRoam and IdleChatter and redrawn at random when they run out.
        /// </summary>
        float idleChatterTime;
        float moveTime;
        float lookTime;
        /// <summary>True while the last idle glance went to a nearby friendly player.</summary>
        public bool LookPlayer { get; private set; }
        /// <summary>
        /// Starts at zero so the first AdvanceThinkTimer call thinks immediately; elapsedSinceThink
        /// carries the time summed since the last think.
        /// </summary>
        float thinkTime = 0.0f;
        float elapsedSinceThink;

        // Quest/package system
        bool _hasActivePackage = false;
        /// <summary>
        /// True while the active package is one of the actor's quest alias packages; together with
        /// SceneOwnsMovement it makes AuthoredMovementOwnsPosition true.
        /// </summary>
        bool questPackageOwnsMovement;
        /// <summary>
        /// Pose plan of the active package, read by TickPackagePose for the look target and the
        /// AimWeapon procedure; null when the package has no pose or is a follow package.
        /// </summary>
        ScenePackagePlan packagePose;
        float packagePoseTimer;
        /// <summary>
        /// Furniture slot reserved for a package or scene, tracked apart from the idle seat in
        /// furnitureTargetId; ReleasePackageSeat frees it.
        /// </summary>
        uint packageSeatId;
        int packageSeatMarkerIndex;
        Vector3 packageSeatPosition;
        Vector3 packageSeatRotation;
        /// <summary>
        /// Idle or lobby seat reservation. Non-zero from TryTakeSlot until ReleaseSeat, whether the
        /// actor is still walking there or already seated; the matching position and rotation are
        /// the snap target.
        /// </summary>
        uint furnitureTargetId;
        int furnitureMarkerIndex;
        private Vector3 furnitureSeatPosition;
        private Vector3 furnitureSeatRotation;
        private float furnitureIdleTime;
        /// <summary>
        /// Stay length from UseFurniture, consumed once when the seat is taken; scriptedSeat lets
        /// IdleRoam finish that seat even for actors that may not roam.
        /// </summary>
        private float scriptedFurnitureTime;
        private bool scriptedSeat;
        /// <summary>
        /// Corpse being scavenged; Vector3.Zero means no scavenge is under way, and IdleRoam yields
        /// while it is set.
        /// </summary>
        private Vector3 scavengePos = Vector3.Zero;
        private float scavengeTime;
        private bool scavengeCrouched;
        /// <summary>
        /// Entity of the reserved idle marker or container. idleMarkerIsProp selects the container
        /// mode (face it and crouch) over the marker mode (snap onto it); idleMarkerTime at zero
        /// means the actor has not yet settled there.
        /// </summary>
        private uint idleMarkerId;
        private uint idleMarkerAnim;
        private float idleMarkerReplayInterval = 8f;
        private float idleMarkerTime;
        private float idleMarkerReplay;
        private bool idleMarkerIsProp;
        private bool idleMarkerCrouched;
        /// <summary>
        /// Shelter state: TickShelter re-checks every 12 seconds, and while sheltering is true
        /// IdleRoam draws no new idle moves.
        /// </summary>
        private float shelterCheckTime;
        private bool sheltering;
        /// <summary>
        /// Chat partner actor; both sides hold each other, the partner's side written through a
        /// deferred cross-actor call. nextChatTime starts at 30 so the first chat attempt comes
        /// after 30 seconds of think time.
        /// </summary>
        private Actor chatPartner;
        private float chatTime;
        private float nextChatTime = 30f;
        private bool alertDrawn;
        /// <summary>
        /// World timestamp before which SuspicionTick issues no new walk toward the suspicion
        /// source; it advances by 2000 per walk.
        /// </summary>
        private uint nextSuspicionWalk;
        private float lodCheckTime;
        private bool lodFar;
        /// <summary>
        /// Compared against squared distances in AnyPlayerNear, so the limit is 6000 units in 3D.
        /// </summary>
        private const float LodNearDistance = 6000f;
        /// <summary>
        /// ghostRoaming is true while the actor moves without navigation; ghostCorrectPending asks
        /// Tick to re-place it on walkable ground once roaming ends and the cell is ready.
        /// </summary>
        private bool ghostRoaming, ghostCorrectPending;
        private float ghostCheckTime, ghostMoveTime, ghostPauseTime;
        private Vector3 ghostDir = Vector3.Zero;
        /// <summary>
        /// A ghost-roaming actor farther than this from its initial position picks headings biased
        /// back toward home.
        /// </summary>
        private const float GhostHomewardBias = 100_000f;
        /// <summary>
        /// Shortest think interval. It is also the floor applied to ThinkInterval and to the
        /// difficulty multiplier, and MaintainHomeLeash reuses it as a 0.1 radian heading
        /// tolerance.
        /// </summary>
        private const float CombatThinkInterval = 0.1f;
        /// <summary>
        /// Refreshed every two seconds by the LOD check; outside Appalachia an actor without a
        /// player in its location stops thinking unless AlwaysActive.
        /// </summary>
        private bool locationHasPeer = true;

        /// <summary>
        /// Set for lobby actors; it enables the direct-walk fallbacks used when no navigation path
        /// is found.
        /// </summary>
        public bool InLobby;
        private Vector3 lobbyHome = Vector3.Zero;
        /// <summary>
        /// Furniture, idle markers and containers are searched within 2048 units.
        /// </summary>
        private const float FurnitureSearchRadius = 2048f;
        private const float FurnitureUseReach = 160f;
        /// <summary>
        /// Authored patrol loop; while it has points, MaintainHomeLeash and IsWithinLeash stop
        /// enforcing the home leash.
        /// </summary>
        private readonly List<PatrolPoint> patrolRoute = new List<PatrolPoint>();
        /// <summary>
        /// -1 means the actor has not yet arrived at the current patrol point; a positive value is
        /// the remaining wait there.
        /// </summary>
        private float patrolWait = -1f;
        /// <summary>
        /// Destination last handed to the walker by MoveToTargetTick, used to re-path only when the
        /// target has moved more than 256 units.
        /// </summary>
        private Vector3 moveToLastGoal = Vector3.Zero;

        /// <summary>
        /// Combat target whose deletion is being watched through OnTrackedActorDeleting.
        /// </summary>
        private Actor _trackedTarget;

        // Babylon LOD throttle: agents no human can observe think at a reduced rate.
        private const float BabylonLodInterval = 0.2f;
        /// <summary>
        /// Largest delta handed to a Babylon brain in one tick, whatever time has piled up.
        /// </summary>
        private const float BabylonLodMaxDelta = 0.5f;
        /// <summary>
        /// Babylon agents with no player or observed actor within this radius are throttled to one
        /// tick per BabylonLodInterval.
        /// </summary>
        private const float BabylonLodObservedRadius = 12288f;
        /// <summary>
        /// LOD check countdown, time carried over between throttled ticks, and the last observation
        /// result.
        /// </summary>
        private float babylonLodCheckTime;
        private float babylonLodAccum;
        private bool babylonUnobserved;

        // Flock separation
        private const float SeparationRadius = 48f;
        /// <summary>
        /// Separation moves at this fixed speed; the strength of the overlap only sets the
        /// direction, not the speed.
        /// </summary>
        private const float SeparationSpeed  = 140f;

        // Hover species float above their resting height.
        private const float HoverInsectBaseHeight   = 48f;
        private const float HoverMothmanBaseHeight  = 130f;
        /// <summary>
        /// Amplitude and period of the hover bob added by HoverZOffset.
        /// </summary>
        private const float HoverBobAmplitude       = 8f;
        private const float HoverBobPeriod          = 1.3f;

        // Patrol
        private const float PatrolArriveDist = 96f;
        private const float PatrolMinWait    = 6f;
        private const float PatrolMaxWait    = 14f;
        /// <summary>
        /// Index of the current point in patrolRoute; it wraps to zero after the last point.
        /// </summary>
        private int patrolIndex;

        // --- MoveToTarget ---
        private const float MoveToArriveDist = 128f;

        /// <summary>
        /// Every actor gets a detector, but only AI actors get a walker, combat, default stats and
        /// a simulation agent, so for other actors Walker and Combat stay null.
        /// </summary>
        public AINode(Actor actor, WorldStateService world)
        {
            Actor = actor;
            navService = world.WorldSim;
            this.world = world;
            random = new Random();
            // The detector is built first because AIWalk takes it as a dependency.
            Detector = new AIDetection(this);
            if (actor.IsAI)
            {
                Walker = new AIWalk(this, Detector);
                Combat = new AICombat(this);
                // SetDefaults runs before the agent is registered, so default speeds and
                // intelligence values already exist.
                SetDefaults();
                // RegisterAgent is reached only when WorldSim exists; otherwise Agent stays null
                // and every Subscribe call below is skipped.
                Agent = world.WorldSim?.RegisterAgent(actor, this);
                Agent?.Subscribe(SimEventKind.Noise);
                Agent?.Subscribe(SimEventKind.Death);
                Agent?.Subscribe(SimEventKind.Alert);
                Agent?.Subscribe(SimEventKind.Damage);
                Agent?.Subscribe(SimEventKind.DoorState);
                // The deletion hook frees all reservations held by this node and unregisters the
                // agent.
                actor.OnDeleting += OnSelfDeleting;
            }
        }

        /// <summary>
        /// SetEnabled refuses to clear Disabled for a dead actor, so a dead node can be Ready yet
        /// stay disabled.
        /// </summary>
        public void SetReady()
        {
            Ready = true;
            SetEnabled();
        }

        /// <summary>
        /// Per-frame entry. The gates run in order: disabled or dead actors only drop detection and
        /// target; then readiness, paused component sending, Paused and missing race values each
        /// stop the tick before any behavior.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (Disabled || Actor.Disabled || Actor.IsDead)
            {
                // This clearing repeats every tick while the actor stays disabled or dead.
                Detector?.ClearDetection();
                Combat?.DropTarget();
                return;
            }

            if (!Ready || Actor.PauseComponentSending) return;
            if (Paused) return;
            if (!hasRaceValuesSet) return;

            // Targets in another location are dropped before any behavior reads Combat.
            Combat?.DropTargetInOtherLocation();
            Detector.ForgetDistantActors();

            // Hover species reassert the hovering state each tick; SetFlyState only pushes a
            // component update when the state actually changes.
            if (IsHoverInsect)
                SetFlyState(FlyState.Hovering);

            // Tracks cell and location changes; nothing else in the tick depends on the branch.
            if (Actor.LocationId != activeLocationId || Actor.CurrentCell != activeCell)
            {
                activeCell = Actor.CurrentCell;
                activeLocationId = Actor.LocationId;
            }

            // Babylon match agents tick through their own brain, throttled while nobody observes them.
            if (Babylon != null)
            {
                // Babylon agents bypass ghost roaming, LOD skipping, package and idle logic; the
                // detector and the brain both get the possibly accumulated dt from the LOD
                // throttle.
                if (BabylonLodSkip(deltaTime, out float dt)) return;
                using (AILog.Time("[Babylon]", Actor.EntityId)) { Detector.Tick(dt); Babylon.Tick(dt); }
                return;
            }
            // Ghost-roaming gate: with no player within two cells the actor roams without navigation; resuming re-places it on the ground.
            ghostCheckTime -= deltaTime;
            // Ghost-roam eligibility is re-evaluated every two seconds rather than every frame.
            if (ghostCheckTime <= 0)
            {
                ghostCheckTime = 2.0f;
                // A goal is either a move-to target or a non-zero scene destination while a scene
                // owns movement.
                bool hasGoal = MoveToTarget != 0 || (SceneOwnsMovement && SceneDestination != Vector3.Zero);
                // Ghost roaming needs AlwaysActive or a goal, an actor that does not stream its
                // own cells, the Appalachia location, no combat target and no connected player
                // within two cells. Actors that fail the first condition are instead idled by the
                // LOD checks further on.
                bool roam = (AlwaysActive || hasGoal) && !StreamsOwnCells
                            && Actor.LocationId == WorldStateService.Appalachia
                            && Combat?.HasTarget != true && !AnyPeerWithinCells(2);
                // Entering ghost roaming stops the walker and waits 1 to 4 seconds before the
                // first drift; leaving it flags a one-time ground correction.
                if (roam != ghostRoaming)
                {
                    ghostRoaming = roam;
                    if (roam)
                    {
                        Walker.StopWalking(); ghostMoveTime = 0; ghostPauseTime = MersenneRandom.Random(1f, 4f);
                    }
                    else ghostCorrectPending = true; // resume: re-settle once terrain arrives
                }
            }
            // Ghost roaming runs before the cell-ready check because it samples terrain directly
            // instead of the navmesh.
            if (ghostRoaming) { GhostRoamTick(deltaTime); return; }
            // Wait until the actor's cell is loaded before reading its surroundings.
            if (!Actor.worldState.WorldSim.IsCellReady(Actor.LocationId, Actor.Position))
                return;
            // The ground correction waits for the cell to be ready. An actor more than 128 units
            // off the navmesh is first moved to a random point within 1024 units; if no such point
            // exists, the roamed position is kept.
            if (ghostCorrectPending)
            {
                ghostCorrectPending = false;
                Vector3 pos = Actor.Position;
                // Off the navmesh means the roamed position is in the void or air; relocate to walkable ground first.
                if (!navService.IsOnNavmesh(pos, Actor.LocationId, 128f))
                {
                    Vector3 homeFloor = Detector.GetRandomPosition(pos, Actor.LocationId, 1024);
                    if (homeFloor != Vector3.Zero) pos = homeFloor;
                }
                // A NaN height leaves Z unchanged; otherwise the actor is set on the floor plus
                // its current hover offset.
                float floorZ = navService.FindHeight(pos, Actor.LocationId, allowImprecision: true);
                if (!float.IsNaN(floorZ)) pos.Z = floorZ + HoverZOffset();
                Actor.SetPosition(pos, Actor.Rotation, Actor.LocationId, false, true);
            }
            lodCheckTime -= deltaTime;
            if (lodCheckTime <= 0f)
            {
                // Peer presence and nearness are refreshed every two seconds, not every frame.
                lodCheckTime = 2f;
                locationHasPeer = AnyPeerInLocation();
                lodFar = !AnyPlayerNear();
            }
            // Outside Appalachia, a location with no connected player puts the actor to sleep; the
            // detector forgets all actors so stale targets do not linger.
            if (Actor.LocationId != WorldStateService.Appalachia &&
                !locationHasPeer && !AlwaysActive)
            {
                Detector.ForgetAbsentActors(Array.Empty<Actor>());
                return;
            }
            // Actors with a reason to act (always active, objective, combat or structure target,
            // follow target) keep thinking even when no player is near.
            bool keepActive = AlwaysActive || HasObjective || Combat?.HasTarget == true
                || Combat?.HasStructureTarget == true || FollowTarget != 0;
            // Beyond 6000 units from every player, an actor with no such reason skips the rest of
            // the tick.
            if (lodFar && !keepActive)
            {
                Detector.ForgetAbsentActors(Array.Empty<Actor>());
                return;
            }

            // A sleeping pod occupant wakes and leaves the pod once a living player comes within range.
            if (PodFurnitureId != 0 && Sleeping)
            {
                // The wake check for a sleeping pod occupant runs every half second and uses the
                // 500-unit PodWakeRadius.
                podWakeCheckTime -= deltaTime;
                if (podWakeCheckTime <= 0f)
                {
                    podWakeCheckTime = 0.5f;
                    if (AnyPlayerWithin(PodWakeRadius))
                        LeaveFurniture();
                }
            }

            using (AILog.Time("[Detect]", Actor.EntityId))
                Detector.Tick(deltaTime);
            using (AILog.Time("[Walk]", Actor.EntityId))
                Walker.Tick(deltaTime);
            // Runs after the walker tick, so a walk that has just brought the target into reach is
            // stopped in the same frame.
            Combat?.StopIfTargetInReach();

            // A prioritized destination skips separation, suspicion, idle and leash steps; combat
            // still runs every 0.1 seconds so the actor can defend itself on the way.
            if (PrioritizeDestination)
            {
                if (!SceneOwnsMovement)
                {
                    PackageScheduleTick(deltaTime);
                    TickPackagePose(deltaTime);
                    MoveToTargetTick();
                }
                TickPackageSeat();
                if (FollowTarget != 0) DoFollowerLogic(deltaTime, FollowTarget);
                if (AdvanceThinkTimer(deltaTime, CombatThinkInterval, out float quickDt))
                    Combat.Tick(quickDt);
                return;
            }

            // Only applies while the actor is not fighting; with a combat target, an authored
            // actor falls through to the normal path below.
            if (AuthoredMovementOwnsPosition && Combat?.HasTarget != true)
            {
                // A scene or quest package owns the actor: no separation, idle roaming or
                // combat selection; only package posing, seating and following run.
                if (!SceneOwnsMovement)
                {
                    PackageScheduleTick(deltaTime);
                    TickPackagePose(deltaTime);
                }
                TickPackageSeat();
                if (FollowTarget != 0) DoFollowerLogic(deltaTime, FollowTarget);
                return;
            }

            // Separation runs before following and thinking so it sees the walker state of the
            // previous frame.
            ApplySeparation(deltaTime);

            // True Follow behavior — run every tick so it reacts immediately.
            if (FollowTarget != 0) DoFollowerLogic(deltaTime, FollowTarget);

            // Combat is time-critical once engaged, so close in and swing every CombatThinkInterval
            // instead of waiting out the (slower) idle think interval.
            float combatInterval = (Combat.HasTarget || Combat.HasStructureTarget)
                ? CombatThinkInterval
                : Math.Max(CombatThinkInterval, ThinkInterval);
            // Example: an actor with ThinkInterval 0.75 thinks every 0.75 seconds while idle, and
            // every 0.1 seconds once it has an actor or structure target. The steps below share
            // walker goals, furniture reservations and the objective flag, so their order decides
            // which behavior wins a think.
            if (AdvanceThinkTimer(deltaTime, combatInterval, out float thinkElapsedSeconds))
            {
                using (AILog.Time("[Think]", Actor.EntityId, 3))
                {
                SuspicionTick();
                TickScavenge(thinkElapsedSeconds);
                TickChat(thinkElapsedSeconds);
                TickShelter(thinkElapsedSeconds);
                IdleChatter(thinkElapsedSeconds);
                using (AILog.Time("[Think.MoveTo]", Actor.EntityId))
                    MoveToTargetTick(); // only if MoveToTarget != 0; no-op otherwise
                // Gets the summed think time, so patrol waits count real seconds regardless of the
                // interval.
                PatrolTick(thinkElapsedSeconds); // only if authored route; no-op otherwise
                PackageScheduleTick(thinkElapsedSeconds); // re-pick packages on window mask change
                using (AILog.Time("[Think.Roam]", Actor.EntityId))
                    IdleRoam(thinkElapsedSeconds);
                using (AILog.Time("[Think.Combat]", Actor.EntityId))
                    Combat.Tick(thinkElapsedSeconds);
                NoiseDetection();
                using (AILog.Time("[Think.Leash]", Actor.EntityId))
                    MaintainHomeLeash();
                TickPackageSeat();
                }
            }
        }

        /// <summary>
        /// Returns true when the AI should be skipped this tick (still unobserved and still
        /// accumulating toward the next push). Unobserved agents tick every BabylonLodInterval
        /// with the accumulated time, starting at a random phase; dt is always clamped to 0.5s.
        /// </summary>
        private bool BabylonLodSkip(float deltaTime, out float dt)
        {
            dt = deltaTime;
            // Outside Appalachia the throttle is off and any carried-over time is dropped.
            if (Actor.LocationId != WorldStateService.Appalachia)
            {
                babylonUnobserved = false;
                babylonLodAccum = 0f;
                return false;
            }
            babylonLodCheckTime -= deltaTime;
            if (babylonLodCheckTime <= 0f)
            {
                // Observation is re-checked every half second, not every frame.
                babylonLodCheckTime = 0.5f;
                bool unobserved = !AnyRealObserverWithin(BabylonLodObservedRadius);
                // freshly-unobserved agents each draw a fresh phase so a group never ticks in lockstep
                if (unobserved && !babylonUnobserved)
                    babylonLodAccum = MersenneRandom.Random(0f, BabylonLodInterval);
                babylonUnobserved = unobserved;
            }
            if (!babylonUnobserved)
            {
                // When an agent becomes observed again, the time carried over is added to this
                // frame's dt once, capped at 0.5 seconds.
                if (babylonLodAccum > 0f)
                {
                    dt = MathF.Min(BabylonLodMaxDelta, deltaTime + babylonLodAccum);
                    babylonLodAccum = 0f;
                }
                return false;
            }
            // Example: an unobserved agent with a carried phase of 0.12 and 0.05-second frames
            // skips one frame (0.17), then ticks on the next with dt 0.22 and restarts the count
            // from zero.
            babylonLodAccum += deltaTime;
            if (babylonLodAccum < BabylonLodInterval)
                return true;
            dt = MathF.Min(BabylonLodMaxDelta, babylonLodAccum);
            babylonLodAccum = 0f;
            return false;
        }

        /// <summary>True when a real player, or the actor a player's scope observes, is within radius.</summary>
        private bool AnyRealObserverWithin(float radius)
        {
            // AI actors and disabled players are skipped. ScopeObserver may return an actor other
            // than the player's own; if that observer is this actor, it counts as observed at any
            // distance.
            float rsq = radius * radius;
            var sender = world.SenderService;
            foreach (var session in world.ActorManager.GetPeers())
            {
                var other = session?.ActiveActor;
                if (other == null || other.IsAI || other.Disabled) continue;
                Actor observer = sender?.ScopeObserver(session) ?? other;
                if (observer == Actor) return true;
                if (observer.LocationId == Actor.LocationId &&
                    Vector3.DistanceSquared(observer.Position, Actor.Position) <= rsq) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts disabled-free players in the same location within 6000 units, whether they are
        /// alive or dead.
        /// </summary>
        private bool AnyPlayerNear()
        {
            float limit = LodNearDistance * LodNearDistance;
            foreach (var session in world.ActorManager.GetPeers())
            {
                var other = session?.ActiveActor;
                if (other == null || other.Disabled) continue;
                if (other.LocationId != Actor.LocationId) continue;
                if (Vector3.DistanceSquared(other.Position, Actor.Position) <= limit) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike AnyPlayerNear, dead players are ignored here, so a dead player never wakes a
        /// sleeping pod occupant.
        /// </summary>
        private bool AnyPlayerWithin(float radius)
        {
            float limit = radius * radius;
            foreach (var session in world.ActorManager.GetPeers())
            {
                var other = session?.ActiveActor;
                if (other == null || other.Disabled || other.IsDead) continue;
                if (other.LocationId != Actor.LocationId) continue;
                if (Vector3.DistanceSquared(other.Position, Actor.Position) <= limit) return true;
            }
            return false;
        }

        /// <summary>True when any connected player is within the given number of cells of the actor.</summary>
        private bool AnyPeerWithinCells(int cells)
        {
            // Compares cell grid coordinates on each axis, so cells = 2 covers a five-by-five
            // block of cells around the actor.
            foreach (var session in world.ActorManager.GetPeers())
            {
                var other = session?.ActiveActor;
                if (other == null || other.Disabled || other.LocationId != Actor.LocationId) continue;
                if (Math.Abs(other.CurrentCell.X - Actor.CurrentCell.X) <= cells
                    && Math.Abs(other.CurrentCell.Y - Actor.CurrentCell.Y) <= cells) return true;
            }
            return false;
        }

        /// <summary>Snaps Z to the terrain height sampled at X/Y.</summary>
        private static void GroundOnTerrain(ref System.Numerics.Vector3 pos)
        {
            // When the terrain has no sample for that cell, Z is left as it was.
            var cell = CellSpaceHelper.ToCell(pos);
            if (TerrainProvider.Instance.TrySampleHeight(cell.X, cell.Y, pos.X, pos.Y, out float h))
                pos.Z = h;
        }

        /// <summary>
        /// Moves the actor straight, without navigation, by direct position updates. Priority is
        /// scene destination, then move-to target, then leader, then random wandering. Every branch
        /// moves at max(75, MovementSpeed) units per second, so even a zero-speed actor advances;
        /// with MovementSpeed 100 and a 0.05-second frame it moves 5 units.
        /// </summary>
        private void GhostRoamTick(float deltaTime)
        {
            // Scene-owned movement: slide toward the scene destination instead of wandering.
            if (SceneOwnsMovement && SceneDestination != System.Numerics.Vector3.Zero && Combat?.HasTarget != true)
            {
                var to = SceneDestination - Actor.Position;
                // Only the horizontal distance counts; within 48 units the actor stays put.
                if (new System.Numerics.Vector2(to.X, to.Y).Length() > 48f)
                {
                    var pos = Actor.Position + System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(to.X, to.Y, 0f)) * (MathF.Max(75f, MovementSpeed) * deltaTime);
                    GroundOnTerrain(ref pos);
                    Actor.SetPosition(pos, Extensions.LookAt(Actor.Position, pos), Actor.LocationId, skipUpdateComponent: false, moving: true, deltaTime, false, 3351136u, MotionSequence.Walk);
                }
                return;
            }
            // A move-to target slides toward its destination and clears on arrival.
            if (MoveToTarget != 0 && Combat?.HasTarget != true)
            {
                var dest = ResolveEntityPosition(MoveToTarget);
                if (dest == Vector3.Zero) { ClearMoveToTarget(); return; }
                if (Vector3.Distance(Actor.Position, dest) <= 128f)
                {
                    AILog.Write($"[MoveTo] {TypeHelpers.ToHex(Actor.EntityId)} arrived at target {TypeHelpers.ToHex(MoveToTarget)} ({dest}) while ghost-roaming");
                    ClearMoveToTarget();
                    return;
                }
                Vector3 toDest = dest - Actor.Position;
                Vector3 toDestFlat = new Vector3(toDest.X, toDest.Y, 0);
                var destPos = Actor.Position;
                // The step is clamped to the remaining horizontal distance so it never overshoots,
                // and a near-zero vector is not normalized.
                if (toDestFlat.LengthSquared() > 0.0001f)
                    destPos += Vector3.Normalize(toDestFlat) * Math.Min(toDestFlat.Length(), Math.Max(75f, MovementSpeed) * deltaTime);
                GroundOnTerrain(ref destPos);
                Actor.SetPosition(destPos, Extensions.LookAt(Actor.Position, destPos), Actor.LocationId, skipUpdateComponent: false, moving: true, deltaTime, false, 3351136u, MotionSequence.Walk);
                return;
            }
            // Followers slide toward their leader while it is in the same location.
            if (FollowTarget != 0)
            {
                // The leader must exist, be enabled and share the location; no teleport happens
                // here, unlike DoFollowerLogic.
                if (Actor.worldState.ActorManager.TryGetActor(FollowTarget, out var leader)
                    && leader != null && !leader.Disabled && leader.LocationId == Actor.LocationId)
                {
                    var followGoal = leader.Position - Actor.Position;
                    // Within 256 units of the leader the follower stands still.
                    if (followGoal.Length() > 256f)
                    {
                        var pos = Actor.Position + Vector3.Normalize(followGoal) * (MathF.Max(75f, MovementSpeed) * deltaTime);
                        GroundOnTerrain(ref pos);
                        Actor.SetPosition(pos, Extensions.LookAt(Actor.Position, pos), Actor.LocationId, skipUpdateComponent: false, moving: true, deltaTime, false, 3351136u, MotionSequence.Walk);
                    }
                }
                return;
            }
            // Fixed or non-roaming actors without a goal stay where they are while ghost-roaming.
            if (FixedPosition || !CanRoam) return;

            // Wandering alternates pauses and straight legs. When a leg ends, a new heading, a 4
            // to 12 second leg and a 2 to 10 second pause are drawn, so the pause always comes
            // before the next leg.
            if (ghostPauseTime > 0f) { ghostPauseTime -= deltaTime; return; }
            if (ghostMoveTime <= 0f)
            {
                // Agents far from home bias their heading back toward it.
                float heading;
                Vector3 home = Actor.InitialPosition;
                // Beyond 100000 units from home the heading is the direction home plus or minus 90
                // degrees, so every leg closes some of the distance.
                if (home != Vector3.Zero && Vector3.Distance(Actor.Position, home) > GhostHomewardBias)
                    heading = MathF.Atan2(home.Y - Actor.Position.Y, home.X - Actor.Position.X)
                              + MersenneRandom.Random(-MathF.PI / 2, MathF.PI / 2);
                else
                    heading = MersenneRandom.Random(0f, MathF.PI * 2);
                ghostDir = new Vector3(MathF.Cos(heading), MathF.Sin(heading), 0f);
                ghostMoveTime = MersenneRandom.Random(4f, 12f);
                ghostPauseTime = MersenneRandom.Random(2f, 10f);
                return;
            }
            ghostMoveTime -= deltaTime;
            var nextPosition = Actor.Position + ghostDir * (MathF.Max(75f, MovementSpeed) * deltaTime);
            GroundOnTerrain(ref nextPosition);
            Actor.SetPosition(nextPosition, Extensions.LookAt(Actor.Position, nextPosition), Actor.LocationId, skipUpdateComponent: false, moving: true, deltaTime, false, 3351136u, MotionSequence.Walk);
        }

        /// <summary>True when any connected player is in the actor's location.</summary>
        private bool AnyPeerInLocation()
        {
            // Any enabled player in the actor's location counts, dead or alive and at any
            // distance.
            foreach (var session in world.ActorManager.GetPeers())
            {
                var other = session?.ActiveActor;
                if (other == null || other.Disabled) continue;
                if (other.LocationId != Actor.LocationId) continue;
                return true;
            }
            return false;
        }

        /// <summary>Gently steers the actor away from nearby actors so flocks fan out rather than piling up.</summary>
        private void ApplySeparation(float deltaTime)
        {
            // Separation is skipped for actors whose movement is owned elsewhere, that are
            // walking, fixed, flying, lunging or seated, or whose position is NaN.
            if (AuthoredMovementOwnsPosition) return;
            // Non-roaming actors and actors with an objective do not separate, except while they
            // have a combat target.
            if ((!CanRoam || HasObjective) && Combat?.HasTarget != true) return;
            if (Walker.HasGoal) return;
            if (FixedPosition) return;
            if (IsFlying) return;
            if (Walker.IsLunging) return;
            if (Actor.IsBusyInFurniture) return;
            if (TypeHelpers.IsNan(Actor.Position)) return;

            Vector3 sep = Vector3.Zero;
            var target = Combat?.Target;
            foreach (var a in Detector.NearbyActors)
            {
                if (a.Disabled || TypeHelpers.IsNan(a.Position)) continue;
                // Players are never pushed.
                if (a.IsSessionBound) continue;
                if (a.IsBusyInFurniture) continue;
                // Never push the hostile/ally we're engaging, or their swing would miss mid-attack.
                if (ReferenceEquals(a, target)) continue;

                // Only the horizontal offset counts, so actors stacked vertically still push
                // apart.
                Vector3 away = new Vector3(Actor.Position.X - a.Position.X, Actor.Position.Y - a.Position.Y, 0f);
                float dist = away.Length();
                if (dist >= SeparationRadius) continue;
                // Actors closer than 1 unit get a random push direction, since the offset cannot
                // be normalized.
                if (dist < 1f) away = new Vector3(MersenneRandom.Random(-1f, 1f), MersenneRandom.Random(-1f, 1f), 0f);
                else away /= dist;
                // The weight falls linearly with distance: an actor 12 units away adds 0.75 of a
                // unit vector, one at 48 units adds nothing.
                sep += away * (1f - dist / SeparationRadius);
            }

            if (sep == Vector3.Zero) return;

            // Example: with a 0.05-second frame the actor moves 7 units along the summed
            // direction.
            Vector3 nextPos = Actor.Position + Vector3.Normalize(sep) * SeparationSpeed * deltaTime;
            float terrainZ = world.WorldSim.FindHeight(nextPos, Actor.LocationId);
            if (!float.IsNaN(terrainZ))
                nextPos.Z = terrainZ + HoverZOffset();

            var nav = world.WorldSim;
            // A push that would take an actor from the navmesh to a point more than 128 units off
            // it is refused; an actor already off the navmesh may still be pushed.
            if (nav.IsOnNavmesh(Actor.Position, Actor.LocationId, 128f) && !nav.IsOnNavmesh(nextPos, Actor.LocationId, 128f))
                return;

            Actor.SetPosition(nextPos, Extensions.LookAt(Actor.Position, nextPos), Actor.LocationId, skipUpdateComponent: false, moving: true, deltaTime, false, 3351136u, MotionSequence.Walk);
        }

        /// <summary>Snaps a non-walking, non-fighting actor to the ground plus its hover offset.</summary>
        private void CorrectHeight()
        {
            // Only a non-flying actor with no walk goal and no combat target is snapped to the
            // ground.
            if (IsFlying) return;  // Flying actors own their own Z.
            if (!Walker.HasGoal && !Combat.HasTarget)
            {
                float terrainZ = world.WorldSim.FindHeight(
                    Actor.Position, Actor.LocationId, allowImprecision: false);

                Actor.SetPosition(
                    new Vector3(Actor.Position.X, Actor.Position.Y, terrainZ + HoverZOffset()),
                    Actor.Rotation, Actor.LocationId, skipUpdateComponent: false, moving: true);
            }
        }

        /// <summary>Vertical hover offset above the terrain height.</summary>
        public float HoverZOffset()
        {
            // Grounded actors get no offset. Timestamp is scaled by 0.001 to seconds; with a hover
            // height of 48 the offset swings between 40 and 56 units once every 1.3 seconds.
            if (HoverHeight <= 0f) return 0f;
            float t = Actor.worldState.Timestamp * 0.001f;
            return HoverHeight + MathF.Sin((t / HoverBobPeriod) * MathF.Tau) * HoverBobAmplitude;
        }

        /// <summary>Occasionally plays the race's idle behavior.</summary>
        private void IdleChatter(float deltaTime)
        {
            // A non-positive ChatterIdleMax turns idle chatter off completely.
            if (ChatterIdleMax <= 0) return;

            if (idleChatterTime <= 0f)
            {
                // When the countdown runs out a new one is drawn; only a positive draw triggers
                // the Idle callbacks and the height correction.
                idleChatterTime = MersenneRandom.Random(ChatterIdleMin, ChatterIdleMax);

                if (idleChatterTime > 0)
                {
                    if (HasAction(AINodeActions.Idle))
                        CallAction(AINodeActions.Idle);

                    CorrectHeight();
                }
            }
            else
                idleChatterTime -= deltaTime;
        }

        public bool HasPatrolRoute => patrolRoute.Count > 0;

        /// <summary>
        /// Replaces the actor's authored patrol loop. Points are walked in order; on arrival the actor
        /// idles and rotates to the point's heading for 6-14 seconds, then advances (wrapping at the
        /// end). A point's idle, when non-zero, is set as the idle action for the wait.
        /// A single-point route simply holds the actor at the spot.
        /// </summary>
        public void SetPatrolRoute(IEnumerable<PatrolPoint> points)
        {
            // Replacing the route restarts at the first point and drops any wait in progress; a
            // null sequence leaves an empty route, which turns patrolling off.
            patrolRoute.Clear();
            if (points != null) patrolRoute.AddRange(points);
            patrolIndex = 0;
            patrolWait = -1f;
        }

        private void PatrolTick(float dt)
        {
            // Patrolling yields to fixed position, move-to and follow targets, sleep, combat,
            // furniture, active packages, package seats and scene ownership.
            if (patrolRoute.Count == 0 || FixedPosition || MoveToTarget != 0 || FollowTarget != 0
                || Sleeping || Combat?.HasTarget == true || Combat?.HasStructureTarget == true
                || Actor.IsBusyInFurniture || _hasActivePackage || packageSeatId != 0 || SceneOwnsMovement)
                return;

            var point = patrolRoute[patrolIndex];

            // Outside the 96-unit arrival distance the wait is reset, and a goal is only set when
            // the walker is idle, so a walk in progress is not re-pathed every think.
            if (Vector3.Distance(Actor.Position, point.Position) > PatrolArriveDist)
            {
                patrolWait = -1f;
                if (!Walker.HasGoal)
                    Walker.SetGoalPosition(point.Position, cancelCurrentPath: true, shouldRun: false, null);
                return;
            }

            // On first arrival the actor stops, takes the point's idle and heading, and draws a
            // wait of 6 to 14 seconds.
            if (patrolWait < 0f)
            {
                Walker.StopWalking();
                if (point.Idle != 0)
                    SetIdleAction(point.Idle);
                Actor.SetRotation(new Vector3(Actor.Rotation.X, Actor.Rotation.Y, point.HeadingZ), false);
                patrolWait = MersenneRandom.Random(PatrolMinWait, PatrolMaxWait);
                return;
            }

            // A single-point route never advances, so the actor holds at that point after
            // arriving.
            if (patrolRoute.Count == 1)
                return;

            patrolWait -= dt;
            if (patrolWait > 0f)
                return;

            // Example: with three points, index 2 advances to 0, and the wait resets to -1 so the
            // next arrival draws a fresh wait.
            patrolIndex = (patrolIndex + 1) % patrolRoute.Count;
            patrolWait = -1f;
        }

        private void MoveToTargetTick()
        {
            if (MoveToTarget == 0)
                return;

            // Combat owns the actor while it is fighting (unless it has overridden)
            if (Combat?.HasTarget == true && !PrioritizeDestination)
                return;

            // A target that resolves to Vector3.Zero counts as gone and drops the trip.
            var dest = ResolveEntityPosition(MoveToTarget);
            if (dest == Vector3.Zero)
            {
                AILog.Write($"[MoveTo] {TypeHelpers.ToHex(Actor.EntityId)} target {TypeHelpers.ToHex(MoveToTarget)} gone/unknown — trip dropped");
                ClearMoveToTarget();
                return;
            }

            if (Vector3.Distance(Actor.Position, dest) <= MoveToArriveDist)
            {
                AILog.Write($"[MoveTo] {TypeHelpers.ToHex(Actor.EntityId)} arrived at target {TypeHelpers.ToHex(MoveToTarget)} ({dest})");
                ClearMoveToTarget();
                return;
            }

            // Re-path only when the walk lapses or the destination moved materially.
            if (!Walker.HasGoal || Vector3.Distance(dest, moveToLastGoal) > 256f)
            {
                moveToLastGoal = dest;
                Walker.SetGoalPosition(dest, cancelCurrentPath: true, shouldRun: true, null);
            }
        }

        private void ClearMoveToTarget()
        {
            // Clearing also drops HasObjective and stops the walker, so idle roaming, patrol and
            // the leash resume on the next think.
            SetMoveToTarget(0);
            moveToLastGoal = Vector3.Zero;
            SetHasObjective(false);
            Walker.StopWalking();
            // A flyer either hovers at the goal or lands, depending on HoverOnArrival.
            if (IsFlying)
            {
                if (HoverOnArrival) SetFlyState(FlyState.Hovering);
                else Walker.Land();
            }
        }

        /// <summary>Resolves an entity id (actor, player or world object) to its position.</summary>
        private Vector3 ResolveEntityPosition(uint id)
        {
            // Lookup order is enabled actor, then a player's active actor, then world object;
            // callers read Vector3.Zero as not found.
            if (world.ActorManager.TryGetActor(id, out var a) && a != null && !a.Disabled)
                return a.Position;
            if (world.ActorManager.TryGetPeer(id, out var p) && p?.ActiveActor != null)
                return p.ActiveActor.Position;
            return world.ObjectManager.TryGet(id)?.Position ?? Vector3.Zero;
        }

        /// <summary>Idle behavior of a roaming actor: seats, idle markers, containers, glances and short roams.</summary>
        private void IdleRoam(float deltaTime)
        {
            // A scripted seat is handled before the roam and objective gates, so it completes even
            // for non-roaming or busy actors. It is taken only once the walk there has ended.
            if (scriptedSeat && (TickSeatedCountdown(deltaTime) || !Walker.HasGoal && TryTakeSeatOnArrival())) return;
            // The scripted-seat check groups as scriptedSeat && (countdown || (!Walker.HasGoal &&
            // take seat)), because && binds tighter than ||, so a scripted seat is only taken once
            // the walk has ended. The gates below then hold the roam back for fixed, non-roaming,
            // busy or walking actors.
            if (FixedPosition || !CanRoam || HasObjective) return;
            if (scavengePos != Vector3.Zero || chatPartner != null) return;
            if (TickSeatedCountdown(deltaTime)) return;
            if (Walker.HasGoal || Combat.HasTarget || Combat.HasStructureTarget) return;
            // TryTakeSeatOnArrival returns true whenever a seat is claimed, so an actor holding a
            // seat does nothing else here until it sits or the claim is released.
            if (TryTakeSeatOnArrival()) return;

            // The marker branch runs only after the walk has ended. The first pass checks arrival
            // within 160 units and otherwise releases the marker; then a container is faced with a
            // crouch for 8 to 18 seconds, while a marker snaps the actor onto it for 15 to 40
            // seconds.
            if (idleMarkerId != 0)
            {
                var marker = world.ObjectManager.TryGet(idleMarkerId);
                if (marker == null) { ReleaseIdleMarker(); return; }

                if (idleMarkerTime <= 0f)
                {
                    if (Vector3.Distance(Actor.Position, marker.Position) > 160f)
                    {
                        ReleaseIdleMarker(); 
                        return;
                    }
                    idleMarkerReplay = 0f;
                    if (idleMarkerIsProp)
                    {
                        idleMarkerTime = MersenneRandom.Random(8f, 18f);
                        Actor.SetRotation(Extensions.LookAt(Actor.Position, marker.Position), byTick: true);
                        idleMarkerCrouched = true;
                        Actor.SetSneaking(true);
                    }
                    else
                    {
                        idleMarkerTime = MersenneRandom.Random(15f, 40f);
                        Actor.SetPosition(marker.Position, marker.Rotation, Actor.LocationId, skipUpdateComponent: false, moving: false);
                    }
                }

                idleMarkerReplay -= deltaTime;
                // Replay the idle animation at the marker's timer setting, at least every 4 seconds.
                if (idleMarkerReplay <= 0f)
                {
                    // Example: a marker record with a timer setting of 2 still replays only every
                    // 4 seconds; without a setting the interval is 8 seconds.
                    idleMarkerReplay = Math.Max(4.0f, idleMarkerReplayInterval);
                    Actor.PlayIdleAnim(idleMarkerAnim);
                }

                idleMarkerTime -= deltaTime;
                // When the stay runs out, the marker is released and the crouch is ended by
                // ReleaseIdleMarker.
                if (idleMarkerTime <= 0f) ReleaseIdleMarker();
                return;
            }
            
            lookTime -= deltaTime;
            if (lookTime <= 0f)
            {
                // Glances come every 1 to 3 seconds and are skipped while a rotation change is
                // still pending.
                lookTime = MersenneRandom.Random(1f, 3f);
                if (!Actor.DirtyRotation)
                {
                    //Idle watch: 60% of idle glances go to a close friendly player instead of a random turn.
                    Actor friend = null;
                    if (MersenneRandom.Random(0f, 1f) < 0.6f)
                        friend = Detector.VisibleActors.FirstOrDefault(a =>
                            a.IsSessionBound && !Actor.IsAggressiveTo(a)
                            && Vector3.DistanceSquared(Actor.Position, a.Position) < 490000f); // 700u
                    LookPlayer = friend != null;
                    if (friend != null)
                        Actor.SetRotation(Extensions.LookAt(Actor.Position, friend.Position), true);
                    else
                        Actor.SetRotation(Actor.Rotation + new Vector3(0, 0, MersenneRandom.Random(0f, 1f) * 2.4f - 1.2f), true);
                }
            }

            if (moveTime <= 0f && !sheltering)
            {
                // New idle moves are drawn only when the countdown is out and the actor is not
                // sheltering. One roll picks among nested bands: by day 0.15 furniture, 0.27 idle
                // marker, 0.39 container, 0.59 roam; at night 0.50, 0.62, 0.74 and 0.94. A failed
                // attempt falls through to the wider bands, so a roll of 0.1 can still end in a
                // roam; above the last band the actor stays put.
                moveTime = MersenneRandom.Random(ChatterIdleMin, ChatterIdleMax);
                float roll = MersenneRandom.Random(0f, 1f);
                float furnChance = IsNight() ? 0.50f : 0.15f;
                if (roll <= furnChance && TryUseNearbyFurniture()) return;
                if (roll <= furnChance + 0.12f && TryUseNearbyIdleMarker()) return;
                if (roll <= furnChance + 0.24f && TryUseNearbyContainer()) return;

                if (roll <= furnChance + 0.44f)
                    Walker.Roam(false, null, (IsFlying || (Actor.Race != (Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList)12)));
            }
            // The countdown keeps decreasing even after a draw, so the redrawn value includes this
            // think's time.
            moveTime -= deltaTime;
        }

        /// <summary>Counts down the seated stay. Returns true while the actor is seated; gets it up once the stay is over.</summary>
        private bool TickSeatedCountdown(float deltaTime)
        {
            // Only counts when a seat is claimed and the actor is actually in furniture; an actor
            // still walking there returns false.
            if (furnitureTargetId == 0 || !Actor.IsBusyInFurniture) return false;
            furnitureIdleTime -= deltaTime;
            if (furnitureIdleTime <= 0f) LeaveFurniture();
            return true;
        }

        /// <summary>Once pathed to its reserved seat, takes it and starts the stay. Always true while a seat is claimed — the actor is busy getting there.</summary>
        private bool TryTakeSeatOnArrival()
        {
            if (furnitureTargetId == 0) return false;
            // If the seat is gone or the actor is more than 160 units from it, TakeReservedSeat
            // releases the claim; this method still returns true for that think, and roaming
            // resumes on the next.
            if (TakeReservedSeat())
            {
                // A scripted duration overrides the random stay and is used once.
                if (scriptedFurnitureTime > 0f)
                {
                    furnitureIdleTime = scriptedFurnitureTime;
                    scriptedFurnitureTime = 0f;
                }
                else
                {
                    bool night = IsNight();
                    // At night the stay is 45 to 120 seconds and the actor sleeps; by day it is 8
                    // to 20 seconds awake.
                    furnitureIdleTime = night ? MersenneRandom.Random(45f, 120f) : MersenneRandom.Random(8f, 20f);
                    // At night a seated actor sleeps.
                    if (night) SetSleeping(true);
                }
            }
            return true;
        }

        /// <summary>Game-time night: actors go looking for an actual bed between roams.</summary>
        private bool IsNight()
        {
            // Night spans two ranges because it crosses midnight: 22:00 to 24:00 and 0:00 to 6:00.
            float h = world.GameHourOfDay;
            return h >= 22f || h < 6f;
        }

        /// <summary>True while the actor holds or walks to a seat.</summary>
        internal bool HasLobbyActivity
            => furnitureTargetId != 0 || Actor.IsBusyInFurniture;

        internal void InterruptLobbyActivity()
        {
            // Leaving furniture also releases the seat claim and any idle marker.
            if (HasLobbyActivity) LeaveFurniture();
            Walker.StopWalking();
        }

        private const float LobbyRoamRange = 6500f;
        private float lobbyProgressTime;
        private Vector3 lobbyProgressPosition;

        /// <summary>
        /// Idle drive for lobby actors, which do not roam on their own: now and then an idle one
        /// takes a nearby seat or walks off toward a spot clear of other people.
        /// </summary>
        public void TickLobbyIdle(float deltaTime)
        {
            // Uses only the seat, walk and direct-walk helpers of the normal idle path, with its
            // own timers and a 6500-unit roam range.
            if (RoamRange <= 0f) SetRoamRange(LobbyRoamRange); // Walker.Walk destinations fall back to RoamRange because the lobby npcs are not CanRoam actors.

            // A seated lobby actor only counts down its stay and gets up when it ends.
            if (furnitureTargetId != 0 && Actor.IsBusyInFurniture)
            {
                furnitureIdleTime -= deltaTime;
                if (furnitureIdleTime <= 0f) LeaveFurniture();
                return;
            }

            // A travelling actor that has barely moved for 8 seconds is stuck; drop the walk and its seat.
            if (Walker.IsTravelling)
            {
                // Progress is sampled every 8 seconds of travel; if the actor moved less than 100
                // units in that window, the walk and any seat claim are dropped. The sample
                // position is renewed each window, so a slow walker is judged against its last
                // sample, not its start.
                lobbyProgressTime += deltaTime;
                if (lobbyProgressTime >= 8f)
                {
                    lobbyProgressTime = 0f;
                    if (Vector3.DistanceSquared(Actor.Position, lobbyProgressPosition) < 100f * 100f)
                    {
                        Walker.StopWalking();
                        ReleaseSeat();
                    }
                    lobbyProgressPosition = Actor.Position;
                }
                return;
            }
            // Not travelling restarts the stuck window from the current position.
            lobbyProgressTime = 0f;
            lobbyProgressPosition = Actor.Position;

            if (furnitureTargetId != 0)
            {
                // A claimed seat is taken as soon as the walk has ended; a failed take releases
                // the claim, so the next call picks a new activity.
                if (TakeReservedSeat()) furnitureIdleTime = MersenneRandom.Random(8f, 20f);
                return;
            }

            moveTime -= deltaTime;
            if (moveTime <= 0f)
            {
                // Idle activity is drawn every 1 to 3 seconds; 12 percent of draws try a nearby
                // seat first.
                moveTime = MersenneRandom.Random(1f, 3f);
                if (MersenneRandom.Random(0f, 1f) <= 0.12f && TryUseNearbyFurniture()) return;

                // Draws eight random positions within 6500 units, drops failed draws and any spot
                // closer than 600 units, and takes the one with the highest LobbyRoamScore; with
                // no candidate left, dest is Vector3.Zero and the fallback walk is tried.
                Vector3 dest = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 8),
                        _ => Detector.GetRandomPosition(Actor.Position, Actor.LocationId, LobbyRoamRange)),
                        p => p != Vector3.Zero && Vector3.DistanceSquared(p, Actor.Position) >= 600f * 600f),
                    p => LobbyRoamScore(p)));
                if (dest != Vector3.Zero)
                    Walker.SetGoalPosition(dest, cancelCurrentPath: true, shouldRun: false, OnRoamResolved);
                else
                    OnRoamResolved(false);
            }

            // Runs when the walk request resolves; a found path or an actor outside the lobby
            // needs nothing more.
            void OnRoamResolved(bool pathFound)
            {
                if (pathFound || !InLobby) return;

                // No path found: walk a short, level distance directly if nothing solid blocks the line.
                float heading = MersenneRandom.Random(0f, MathF.Tau);
                float distance = MersenneRandom.Random(200f, 900f);
                Vector3 dest = Actor.Position + new Vector3(MathF.Cos(heading) * distance, MathF.Sin(heading) * distance, 0f);
                float z = world.WorldSim.FindHeight(dest, Actor.LocationId, allowImprecision: false);
                // The direct walk is abandoned when the height at the target is unknown or differs
                // by more than 64 units, so the actor never walks off its floor.
                if (!float.IsFinite(z) || MathF.Abs(z - Actor.Position.Z) > 64f) return; // Different floor level.
                dest.Z = z;
                if (world.WorldSim.PathBlockedBySolid(Actor.Position + Vector3.UnitZ * 64f, Actor.LocationId, dest + Vector3.UnitZ * 64f)) return;
                Walker.WalkDirect(dest);
            }
        }

        /// <summary>Scores a roam spot: farther is better, crowded spots are penalised.</summary>
        private float LobbyRoamScore(Vector3 position)
        {
            // Only actors the detector currently sees are counted. Example: a spot 2000 units away
            // with one actor nearby scores 500, so a clear spot 1200 units away scores higher.
            int nearby = Detector.VisibleActors.Count(a => a != Actor && a.LocationId == Actor.LocationId
                && Vector3.DistanceSquared(a.Position, position) < 500f * 500f);
            return Vector3.Distance(Actor.Position, position) - nearby * 1500f;
        }

        /// <summary>Reserves a free seat: the assigned one first, then a random nearby one (beds first at night).</summary>
        private bool TryUseNearbyFurniture()
        {
            // The assigned furniture is tried first; only if none of its slots can be reserved are
            // nearby slots tried, in random order.
            if (AssignedFurnitureId != 0 && TrySitInFurniture(AssignedFurnitureId))
                return true;
            var candidates = world.ObjectManager.FurnitureSlotsNear(Actor.Position, Actor.LocationId, FurnitureSearchRadius, Actor.EntityId)
                .OrderBy(_ => MersenneRandom.Random(0f, 1f));
            if (IsNight()) candidates = candidates.ThenByDescending(s => s.SleepFurniture);
            foreach (var slot in candidates)
            {
                if (TryTakeSlot(slot)) return true;
            }
            return false;
        }

        private bool TrySitInFurniture(uint furnitureId)
        {
            // Slots of that furniture are tried nearest first until one reservation succeeds.
            foreach (var slot in world.ObjectManager.FreeFurnitureSlots(furnitureId, Actor.EntityId)
                .OrderBy(s => Vector3.DistanceSquared(s.Position, Actor.Position)))
                if (TryTakeSlot(slot)) return true;
            return false;
        }

        private bool TryTakeSlot(FurnitureSlot slot)
        {
            // Reservation comes first, so a failed reservation leaves all seat fields untouched.
            if (!world.ObjectManager.TryReserveFurnitureSlot(slot.EntityId, slot.MarkerIndex, Actor.EntityId))
                return false;
            furnitureTargetId = slot.EntityId;
            furnitureMarkerIndex = slot.MarkerIndex;
            furnitureSeatPosition = slot.Position;
            furnitureSeatRotation = slot.Rotation;
            // The walk is requested right away; the callback only adds the lobby direct-walk
            // fallback when no path is found.
            Walker.SetGoalPosition(slot.Position, cancelCurrentPath: true, shouldRun: false, path =>
            {
                // In the lobby, walk straight to the seat when no path was found.
                if (!path && InLobby) Walker.WalkDirect(slot.Position);
            });
            return true;
        }

        /// <summary>
        /// Forces a specific authored furniture marker for a scripted duration.
        /// The marker is still reserved and released through ObjectManager.
        /// </summary>
        public bool UseFurniture(uint furnitureId, float seconds)
        {
            // Any current seat is left first, so the new reservation is not blocked by this
            // actor's own claim.
            if (Actor.IsBusyInFurniture || furnitureTargetId != 0) LeaveFurniture();
            if (!TrySitInFurniture(furnitureId)) return false;
            // The stay is at least one second; scriptedSeat is set only after a successful
            // reservation.
            scriptedFurnitureTime = MathF.Max(1f, seconds);
            scriptedSeat = true;
            return true;
        }

        /// <summary>
        /// Claims (or clears, with 0) the actor's permanent seat anchor, tried first when it looks for a seat.
        /// </summary>
        public bool AssignFurniture(uint furnitureId)
        {
            // The previous assignment is always cleared in ObjectManager first; passing 0 then
            // only resets the anchor.
            if (AssignedFurnitureId != 0) world.ObjectManager.ClearFurnitureAssignment(AssignedFurnitureId);
            if (furnitureId == 0)
            {
                SetAssignedFurniture(0);
                return true;
            }
            if (!world.ObjectManager.AssignFurniture(furnitureId, Actor.EntityId)) return false;
            SetAssignedFurniture(furnitureId);
            return true;
        }

        /// <summary>Takes the reserved seat once the actor has walked to it. False when the seat vanished (or arrival isn't reached).</summary>
        private bool TakeReservedSeat()
        {
            var seat = world.ObjectManager.TryGet(furnitureTargetId);
            // The seat counts as reached within 160 units of its stored position; otherwise, or
            // when the furniture object is gone, the claim is released.
            if (seat == null || Vector3.Distance(Actor.Position, furnitureSeatPosition) > 160f)
            {
                ReleaseSeat();               
                return false;
            }
            SnapIntoFurniture(furnitureTargetId, furnitureMarkerIndex, furnitureSeatPosition, furnitureSeatRotation);
            return true;
        }

        /// <summary>Snaps the actor to a furniture marker and parks it seated.</summary>
        private void SnapIntoFurniture(uint furnitureId, int markerIndex, Vector3 seatPos, Vector3 seatRot)
        {
            // Position and rotation are set before the furniture enter, so the enter starts from
            // the marker pose.
            Actor.SetPosition(seatPos, seatRot, Actor.LocationId, skipUpdateComponent: false, moving: false);
            SetInFurniture(true);
            Actor.EnterFurniture(furnitureId, markerIndex);
        }

        private void ReleaseSeat()
        {
            // Nothing happens without a claim; releasing also ends any scripted stay so a later
            // seat does not inherit its countdown.
            if (furnitureTargetId == 0) return;
            world.ObjectManager.ReleaseFurnitureSlot(furnitureTargetId, furnitureMarkerIndex);
            furnitureTargetId = 0;
            furnitureMarkerIndex = 0;
            // Clear the scripted stay too so a released reservation never keeps a stale countdown.
            scriptedFurnitureTime = 0f;
            scriptedSeat = false;
        }

        /// <summary>
        /// Pod exit animation length; the exit timer below uses the same 2.5 seconds before moving
        /// the actor.
        /// </summary>
        private const float PodEjectSeconds = 2.5f;
        public const float FlyerFurnitureExitSeconds = 4f;
        /// <summary>
        /// A sleeping pod occupant wakes when a living player comes within 500 units, checked every
        /// half second in Tick.
        /// </summary>
        private const float PodWakeRadius = 500f;
        private float podWakeCheckTime;

        /// <summary>Gets the actor up off whatever it's sitting on and sends it wandering again.</summary>
        private void LeaveFurniture()
        {
            // Sleep and the seated flag end before the furniture exit is played.
            if (Sleeping) SetSleeping(false);
            if (InFurniture) SetInFurniture(false);
            if (PodFurnitureId != 0)
            {
                // Release the pod before the exit animation, then move the actor to the pod's exit point once it has played.
                uint podId = PodFurnitureId;
                Vector3 exit = PodExitPosition;
                SetPodFurniture(0, default);
                world.ObjectManager.ReleaseFurniture(podId);
                Actor.ExitFurniture(PodEjectSeconds);
                // The actor is captured for the delayed move, which is skipped if the actor has
                // been deleted or died in the meantime.
                var actor = Actor;
                world.TimerService.CreateTimer(2.5, _ =>
                {
                    if (actor == null || actor.Deleted || actor.IsDead) return;
                    actor.SetPosition(exit, actor.Rotation, actor.LocationId, skipUpdateComponent: false, moving: false);
                });
            }
            else
                Actor.ExitFurniture(CanFly ? FlyerFurnitureExitSeconds : 1f);
            // The seat claim and idle marker are released on both paths, pod or not.
            ReleaseSeat();
            ReleaseIdleMarker();
        }

        /// <summary>Walks to a nearby idle marker and performs one of its animations there.</summary>
        private bool TryUseNearbyIdleMarker()
        {
            var markers = world.ObjectManager.IdleMarkersNear(Actor.Position, Actor.LocationId, FurnitureSearchRadius)
                .OrderBy(_ => MersenneRandom.Random(0f, 1f));
            foreach (var marker in markers)
            {
                var record = world.DataService.Get<IDLM>(marker.ReferenceFormID);
                // Zero entries are filtered out; markers without any usable animation are skipped
                // before a reservation is attempted.
                var anims = record?.Animations?.Where(a => a != 0).ToList();
                if (anims == null || anims.Count == 0) continue;
                if (!world.ObjectManager.TryReserveFurniture(marker.EntityId, Actor.EntityId)) continue;

                idleMarkerId = marker.EntityId;
                idleMarkerIsProp = false;
                idleMarkerAnim = TypeHelpers.Random(anims);
                // A non-positive timer setting falls back to an 8-second replay interval.
                idleMarkerReplayInterval = record.Idletimersetting > 0 ? record.Idletimersetting : 8f;
                // idleMarkerTime at zero tells IdleRoam that the actor has not settled at the
                // marker yet.
                idleMarkerTime = 0f;
                Walker.SetGoalPosition(marker.Position, cancelCurrentPath: true, shouldRun: false, null);
                return true;
            }
            return false;
        }

        /// <summary>An intelligent actor walks over to a nearby container to rummage through it.</summary>
        private bool TryUseNearbyContainer()
        {
            // Actors with intelligence below 4 never rummage.
            if (Intelligence < 4) return false;
            var containers = world.ObjectManager.ContainersNear(Actor.Position, Actor.LocationId, FurnitureSearchRadius)
                .OrderBy(_ => MersenneRandom.Random(0f, 1f));
            foreach (var container in containers)
            {
                if (!world.ObjectManager.TryReserveFurniture(container.EntityId, Actor.EntityId)) continue;
                idleMarkerId = container.EntityId;
                idleMarkerIsProp = true;
                // The rummage idle is drawn at random from RummageIdles and replayed every 6
                // seconds.
                idleMarkerAnim = TypeHelpers.Random(RummageIdles);
                idleMarkerReplayInterval = 6f;
                idleMarkerTime = 0f;
                Walker.SetGoalPosition(container.Position, cancelCurrentPath: true, shouldRun: false, null);
                return true;
            }
            return false;
        }

        private void ReleaseIdleMarker()
        {
            // Frees the marker or container reservation and stands a crouched actor back up; safe
            // to call when nothing is held.
            if (idleMarkerId != 0)
            {
                world.ObjectManager.ReleaseFurniture(idleMarkerId);
                idleMarkerId = 0;
            }
            if (idleMarkerCrouched)
            {
                Actor.SetSneaking(false);
                idleMarkerCrouched = false;
            }
            idleMarkerIsProp = false;
            idleMarkerTime = 0f;
        }

        private const float ShelterSearchRadius = 1800f;
        private const float ShelterRoofProbe = 1024f;

        /// <summary>Roaming actors seek shelter under a roof during foul weather.</summary>
        private void TickShelter(float thinkDt)
        {
            // Runs once every 12 seconds of think time, whatever the result.
            shelterCheckTime -= thinkDt;
            if (shelterCheckTime > 0f) return;
            shelterCheckTime = 12f;

            if (Actor.LocationId != WorldStateService.Appalachia)
            {
                sheltering = false;
                return;
            }

            // Fighting, fixed, non-roaming, objective-bound and flying-capable actors keep their
            // sheltering state unchanged.
            if (Combat.HasTarget || Combat.HasStructureTarget || FixedPosition || !CanRoam
                || HasObjective || CanFly) return;

            // A missing weather manager counts as clear weather.
            bool foul = world.WeatherManager?.IsFoulWeatherAt(Actor.Position) == true;
            if (!foul)
            {
                sheltering = false;
                return;
            }                

            // A ceiling closer than 960 units, probed up to 1024 units, means the actor is already
            // under a roof.
            if (world.WorldSim.CeilingDistance(Actor.Position, Actor.LocationId, ShelterRoofProbe) < 960f)
            {
                sheltering = true;
                return;
            }

            // Up to eight random spots within 1800 units are tried, each probed from 16 units
            // above the ground; the first roofed one wins and the actor leaves any seat and runs
            // there. If none is roofed, the state stays as it was until the next check.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var dest = world.WorldSim.RandomPositionAround(Actor.Position, Actor.LocationId, ShelterSearchRadius);
                if (dest == Vector3.Zero) continue;
                if (world.WorldSim.CeilingDistance(dest + new Vector3(0, 0, 16), Actor.LocationId, ShelterRoofProbe) < 960f)
                {
                    sheltering = true;
                    if (Actor.IsBusyInFurniture || furnitureTargetId != 0) LeaveFurniture();
                    Walker.SetGoalPosition(dest, cancelCurrentPath: true, shouldRun: true, null);
                    break;
                }
            }
        }

        private void OnSelfDeleting(TesObject obj)
        {
            // Deletion releases everything this node holds: targets, the agent, the pod, both seat
            // kinds, furniture assignments, home furniture and the idle marker.
            Detector?.ClearDetection();
            Combat?.DropTarget();
            world.WorldSim?.UnregisterAgent(Actor);
            ReleasePodFurniture();
            ReleaseSeat();
            ReleasePackageSeat();
            world.ObjectManager.ClearFurnitureAssignmentsOf(Actor.EntityId);
            if (HomeFurnitureId != 0)
            {
                world.ObjectManager.ReleaseFurnitureSlot(HomeFurnitureId, HomeFurnitureMarkerIndex);
                SetHomeFurniture(0);
            }
            ReleaseIdleMarker();
        }

        private void ReleasePodFurniture()
        {
            // Without a pod nothing happens; otherwise the reservation is freed and the exit point
            // is cleared.
            if (PodFurnitureId == 0) return;
            world.ObjectManager.ReleaseFurniture(PodFurnitureId);
            SetPodFurniture(0, default);
        }

        /// <summary>Aggressive actors react to nearby heard sounds and walk toward the loudest to investigate.</summary>
        private void NoiseDetection()
        {
            // Roaming walks may be replaced by an investigation; any other walk, combat target,
            // fixed position or authored movement blocks it.
            if (AuthoredMovementOwnsPosition) return;
            if (FixedPosition || Combat.HasTarget) return;
            if (Walker.HasGoal && !Walker.IsRoaming) return;

            if (Aggression)
            {
                var radius = ListeningRadius;
                var lastSeek = LastSeekTime;
                // A seek less than 2500 timestamp units ago blocks a new one; a LastSeekTime of
                // zero means none has happened.
                if (lastSeek > 0 && world.Timestamp - lastSeek < 2500) return;

                var heardNearby = Detector.NearbySounds.Where(item => Vector3.Distance(Actor.Position, item.Key) <= radius).ToList();
                // One roll per think against NoiseReactionChance; a hit picks the loudest sound
                // within ListeningRadius.
                if (heardNearby.Count > 0 && MersenneRandom.Random(0f, 1f) < NoiseReactionChance)
                {
                    var noise = heardNearby.OrderByDescending(item => item.Value).First();
                    if (noise.Key != Vector3.Zero)
                    {
                        if (Actor.IsBusyInFurniture || furnitureTargetId != 0) LeaveFurniture();
                        // The actor runs to the sound when its intelligence is at least 4.
                        Walker.SetGoalPosition(noise.Key, true, Intelligence >= 4f);
                    }

                    // The seek time is stamped even when the loudest sound sits at Vector3.Zero
                    // and no walk is issued.
                    SetLastSeekTime(world.Timestamp);
                }
            }
        }

        // Body-part attrition.
        private Dictionary<LimbType, float> limbHealth;
        /// <summary>
        /// limbHealth is created from LimbTable on the first hit; crippled limbs stay in this set
        /// for the node's lifetime.
        /// </summary>
        private readonly HashSet<LimbType> crippledLimbs = new HashSet<LimbType>();

        /// <summary>True when the actor has lost the use of this limb.</summary>
        public bool IsLimbCrippled(LimbType limb) => crippledLimbs.Contains(limb);

        /// <summary>Number of crippled arms (0-2).</summary>
        public int CrippledArms => (crippledLimbs.Contains(LimbType.LeftArm) ? 1 : 0)
                                 + (crippledLimbs.Contains(LimbType.RightArm) ? 1 : 0);

        /// <summary>
        /// Applies one hit's percent-of-max-health damage to a randomly rolled limb (or the given limb).
        /// A limb at zero health is crippled.
        /// </summary>
        public void ApplyLimbDamage(float percentOfMaxHealth, LimbType? forcedLimb = null)
        {
            // Ignored for non-positive damage, dead actors and nodes without a walker.
            if (percentOfMaxHealth <= 0f || Actor.IsDead || Walker == null) return;
            limbHealth ??= LimbTable.ToDictionary(e => e.Item1, e => e.Item3);

            var limb = LimbType.Torso;
            if (forcedLimb != null) limb = forcedLimb.Value;
            else
            {
                // The roll walks cumulative chances: torso up to 0.4, head 0.5, left arm 0.625,
                // right arm 0.75, left leg 0.875, right leg 1.0. A roll of 0.55 lands on the left
                // arm.
                var roll = MersenneRandom.Random(0f, 1f);
                float cumulative = 0f;
                foreach (var entry in LimbTable)
                {
                    cumulative += entry.Item2;
                    if (roll <= cumulative) { limb = entry.Item1; break; }
                }
            }

            // A hit on an already crippled limb is absorbed with no further effect.
            if (crippledLimbs.Contains(limb)) return;
            // Example: the head starts at 22, so hits of 12 and 12 percent leave 10 and then -2,
            // crippling it on the second hit.
            limbHealth[limb] -= percentOfMaxHealth;
            if (limbHealth[limb] <= 0f) CrippleLimb(limb);
        }

        private void CrippleLimb(LimbType limb)
        {
            crippledLimbs.Add(limb);
            // The virtual machine is initialized before the crippled event is dispatched to it.
            Actor.InitVirtualMachine();
            Actor.VirtualMachine?.DispatchLimbCrippled(Actor, limb);
            // Callbacks get the combat target, or the actor itself when there is none.
            CallAction(AINodeActions.CrippledLimb, Combat?.Target);
            // Stumble when the limb is crippled.
            Actor.PlayAnimState(AnimState.Stagger);
            switch (limb)
            {
                case LimbType.LeftLeg:
                case LimbType.RightLeg:
                    // Crippled legs slow the actor down.
                    SetMovementSpeed(MovementSpeed * 0.6f);
                    SetRunSpeed(RunSpeed * 0.6f);
                    break;
                case LimbType.Head:
                    // A crippled head cuts perception by 40 percent, field of view by 15 percent
                    // and listening radius by 30 percent.
                    SetPerception(Perception * 0.6f);
                    SetFieldOfVision(FieldOfVision * 0.85f);
                    SetListeningRadius(ListeningRadius * 0.7f);
                    break;
                case LimbType.LeftArm:
                case LimbType.RightArm:
                    // Losing a wing cripples flight.
                    if (CanFly)
                    {
                        SetCanFly(false);
                        Walker.Land();
                    }
                    break;
            }
            Logging.Write(LogLevel.Information, "Actor {0} limb crippled: {1}", TypeHelpers.ToHex(Actor.EntityId), limb);
        }

        /// <summary>
        /// At suspicion 25 the actor glances at the source; at 70 it draws its weapon and walks
        /// over.
        /// </summary>
        private const float SuspicionGlance = 25f;
        private const float SuspicionInvestigate = 70f;

        /// <summary>Reacts to suspicion: glance at the disturbance and, once suspicious enough, draw and investigate it.</summary>
        private void SuspicionTick()
        {
            if (AuthoredMovementOwnsPosition) return;
            if (Combat.HasTarget)
            {
                alertDrawn = false;
                return;
            }
            if (FixedPosition || !Aggression) return;

            var suspicion = Detector.Suspicion;
            var source = Detector.SuspicionSource;
            if (suspicion < SuspicionGlance || source == Vector3.Zero)
            {
                // The weapon is sheathed only once suspicion has nearly gone, at 1 or below, so
                // values between 1 and 25 keep the drawn state.
                if (alertDrawn && suspicion <= 1f)
                {
                    alertDrawn = false;
                    Actor.PlayAnimState(AnimState.WeaponSheathe);
                }
                return;
            }
            // A sleeping actor does not turn, but high suspicion still gets it out of furniture
            // and walking.
            if (!Sleeping)
                Actor.SetRotation(Extensions.LookAt(Actor.Position, source), true);

            if (suspicion < SuspicionInvestigate) return;

            if (Actor.IsBusyInFurniture || furnitureTargetId != 0) LeaveFurniture();
            if (!alertDrawn)
            {
                alertDrawn = true;
                Actor.PlayAnimState(AnimState.WeaponDraw);
            }
            // Walks toward the source are re-issued at most once per 2000 timestamp units.
            if (world.Timestamp >= nextSuspicionWalk)
            {
                nextSuspicionWalk = world.Timestamp + 2000u;
                Walker.SetGoalPosition(source, cancelCurrentPath: true, shouldRun: false);
            }
        }

        private const float PostCorpseInvestigateRange = 700f;

        /// <summary>An ally was just killed near this actor: react in combat, otherwise come to look at the body.</summary>
        public void OnCorpseSeen(Actor corpse)
        {
            // Nodes without combat or a walker ignore corpses; a fighting actor only reports the
            // loss to its combat logic.
            if (Combat == null || Walker == null) return;
            if (Combat.HasTarget)
            {
                Combat.OnAllyDeathSeen();
                return;
            }
            // Handlers always hear of the death; the walk to the body is for mobile actors only.
            CallAction(AINodeActions.DetectFriendDie, corpse);
            if (FixedPosition) return;
            // Non-roaming actors only walk over to nearby bodies.
            if (!CanRoam && Vector3.Distance(Actor.Position, corpse.Position) > PostCorpseInvestigateRange) return;
            if (Actor.IsBusyInFurniture || furnitureTargetId != 0) LeaveFurniture();
            // Actors with intelligence of 4 or more run to the body.
            Walker.SetGoalPosition(corpse.Position, cancelCurrentPath: true, shouldRun: Intelligence >= 4f);
        }

        /// <summary>Sends the actor over to crouch near a corpse for a while.</summary>
        public void StartScavenge(Vector3 corpsePos)
        {
            // A zero position, fixed or non-roaming actors and flying-capable actors never
            // scavenge.
            if (corpsePos == Vector3.Zero || FixedPosition || !CanRoam || CanFly) return;
            scavengePos = corpsePos;
            // Low-intelligence actors linger longer at the body.
            scavengeTime = Intelligence < 4 ? MersenneRandom.Random(8f, 15f) : MersenneRandom.Random(3f, 6f);
            scavengeCrouched = false;
            Walker.SetGoalPosition(corpsePos, cancelCurrentPath: true, shouldRun: false, null);
        }

        private void TickScavenge(float thinkDt)
        {
            // Combat ends the scavenge; while the walk is running nothing happens, and an actor
            // that stopped more than 256 units from the body gives up.
            if (scavengePos == Vector3.Zero) return;
            if (Combat.HasTarget || Combat.HasStructureTarget)
            {
                EndScavenge();
                return;
            }
            if (Walker.HasGoal) return; // still walking over

            if (Vector3.Distance(Actor.Position, scavengePos) > 256f)
            {
                EndScavenge();              
                return;
            }
            // The crouch starts once, on the first think at the body, and the stay counts down
            // from there.
            if (!scavengeCrouched)
            {
                scavengeCrouched = true;
                Actor.SetSneaking(true);
            }
            scavengeTime -= thinkDt;
            if (scavengeTime <= 0f) EndScavenge();
        }

        private void EndScavenge()
        {
            // Stands a crouched actor back up and clears the corpse position so IdleRoam resumes.
            if (scavengeCrouched) Actor.SetSneaking(false);
            scavengeCrouched = false;
            scavengePos = Vector3.Zero;
        }

        private const float ChatRange = 512f;

        /// <summary>An idle actor occasionally turns to talk with a nearby idle one — both face each other for the exchange.</summary>
        private void TickChat(float thinkDt)
        {
            if (chatPartner != null)
            {
                // An ongoing chat ends when time runs out, the partner dies or is disabled, this
                // actor fights or walks, or the two are more than 768 units apart; otherwise the
                // actor keeps facing the partner.
                chatTime -= thinkDt;
                if (chatTime <= 0f || chatPartner.IsDead || chatPartner.Disabled || Combat.HasTarget ||
                    Walker.HasGoal || Vector3.Distance(Actor.Position, chatPartner.Position) > 768f)
                {
                    chatPartner = null;
                    return;
                }
                if (!Actor.DirtyRotation)
                    Actor.SetRotation(Extensions.LookAt(Actor.Position, chatPartner.Position), true);
                return;
            }

            nextChatTime -= thinkDt;
            if (nextChatTime > 0f) return;
            // A new chat attempt comes every 45 to 150 seconds of think time, and the timer is
            // redrawn even when no partner is found.
            nextChatTime = MersenneRandom.Random(45f, 150f);

            if (Combat.HasTarget || Combat.HasStructureTarget || Walker.HasGoal || Actor.IsBusyInFurniture
                || furnitureTargetId != 0 || scavengePos != Vector3.Zero || Sleeping || HasObjective || FixedPosition)
                return;

            foreach (var other in Detector.VisibleActors)
            {
                // A partner must be a living, enabled, non-hostile AI within 512 units that is
                // ready, idle, not seated and not already chatting.
                if (!other.IsAI || other.IsDead || other.Disabled) continue;
                if (Actor.IsFactionHostileTo(other)) continue;
                if (Vector3.Distance(Actor.Position, other.Position) > 512f) continue;
                var partner = other.AI;
                if (partner == null || !partner.Ready || partner.Combat.HasTarget || partner.Walker.HasGoal || other.IsBusyInFurniture || partner.chatPartner != null)
                    continue;

                // The partner's side is applied through a deferred cross-actor call.
                var duration = MersenneRandom.Random(6f, 12f);
                chatPartner = other;
                chatTime = duration;
                CallAction(AINodeActions.Greet, other);
                world.DeferCrossActor(() =>
                {
                    partner.chatPartner = Actor;
                    partner.chatTime = duration;
                    partner.nextChatTime = MersenneRandom.Random(45f, 150f);
                    partner.CallAction(AINodeActions.Greet, Actor);
                });
                return;
            }
        }  

        /// <summary>
        /// Drift limits for posts: beyond 96 units the actor walks back, between 16 and 96 it is
        /// snapped back.
        /// </summary>
        private const float PostReturnDistance = 96f;
        private const float PostSnapDeadZone = 16f;
        private uint nextPostReturnWalk;
        private bool postCaptured;
        private Vector3 postPosition;
        private float postRotation;

        /// <summary>Keeps roaming actors within their leash around home and returns non-roaming actors to their post.</summary>
        private void MaintainHomeLeash()
        {
            // The leash is off for fixed, objective-bound, following, seated, always-active and
            // patrolling actors, and for actors without an initial position.
            if (FixedPosition || HasObjective || FollowTarget != 0 || furnitureTargetId != 0 || AlwaysActive || patrolRoute.Count > 0)
                return;

            var home = Actor.InitialPosition;
            if (home == Vector3.Zero) return;

            if (!CanRoam)
            {
                // Post: captured on the first pass; a far drift walks back, a small one snaps back and re-faces the post heading.
                if (Combat.HasTarget || Combat.HasStructureTarget || Walker.HasGoal) return;
                // The post is captured on the first eligible think from wherever the actor stands
                // then, not from its initial position; SetCanRoam resets the capture when the
                // roaming flag changes.
                if (!postCaptured)
                {
                    if (TypeHelpers.IsNan(Actor.Position)) return;
                    postCaptured = true;
                    postPosition = Actor.Position;
                    postRotation = Actor.Rotation.Z;
                    return;
                }
                if (Actor.IsBusyInFurniture) return;
                float distSq = Vector3.DistanceSquared(Actor.Position, postPosition);
                // The return walk is re-issued at most once per 2000 timestamp units and runs when
                // the drift exceeds 1024 units.
                if (distSq > 96f * 96f)
                {
                    if (world.Timestamp < nextPostReturnWalk) return;
                    nextPostReturnWalk = world.Timestamp + 2000u;
                    SetSeeking(0);
                    Walker.SetGoalPosition(postPosition, cancelCurrentPath: true, shouldRun: distSq > 1024f * 1024f);
                    return;
                }
                // A drift of 16 units or less needs no positional correction.
                if (distSq > 16f * 16f)
                    Actor.SetPosition(postPosition, new Vector3(0, 0, postRotation), Actor.LocationId,
                        skipUpdateComponent: false, moving: true);
                // IEEERemainder wraps the heading difference into -π to π. Example: rotation 6.2
                // against a post heading of 0.05 differs by 6.15, which wraps to about -0.133,
                // beyond the 0.1 tolerance, so the actor turns back.
                if (MathF.Abs(MathF.IEEERemainder(Actor.Rotation.Z - postRotation, MathF.Tau)) > CombatThinkInterval)
                    Actor.SetRotation(new Vector3(0, 0, postRotation), byTick: true);
                // A post with home furniture sits back down in it.
                if (HomeFurnitureId != 0)
                {
                    SetInFurniture(true);
                    Actor.EnterFurniture(HomeFurnitureId, HomeFurnitureMarkerIndex);
                }
                return;
            }

            // The leash is the larger of HomeReturnRadius and RoamRange plus 512. Example:
            // RoamRange 1024 and keenness 0.5 give HomeReturnRadius 2560 and a leash of 2560; past
            // it the actor drops its targets and runs home.
            float leash = MathF.Max(HomeReturnRadius, RoamRange + 512f);
            if (Vector3.Distance(Actor.Position, home) <= leash) return;
            if (Combat.HasTarget) Combat.RemoveTarget();
            Combat.ClearStructureTarget();
            SetSeeking(0);
            Walker.SetGoalPosition(home, cancelCurrentPath: true, shouldRun: true);
        }

        /// <summary>True while a position sits safely inside the actor's leash, 128 units clear of its edge.</summary>
        internal bool IsWithinLeash(Vector3 pos)
        {
            // The same exemptions as MaintainHomeLeash treat every position as inside.
            if (HasObjective || FollowTarget != 0 || furnitureTargetId != 0 || AlwaysActive || patrolRoute.Count > 0)
                return true;
            Vector3 home = Actor.InitialPosition;
            if (home == Vector3.Zero) return true;
            // Non-roaming actors use at least 1536 units; the 128-unit margin keeps accepted
            // positions off the leash edge.
            float leash = CanRoam ? MathF.Max(HomeReturnRadius, RoamRange + 512f) : MathF.Max(HomeReturnRadius, 1536f);
            return Vector3.Distance(pos, home) <= leash - 128f;
        }

        // --- True Follower Behavior ---
        private float followMinDistance = 0f;
        /// <summary>
        /// Current follow band; the minimum distance is where the follower holds station, the
        /// maximum is where it starts walking again.
        /// </summary>
        private float followMaxDistance = DefaultFollowDistance;
        private uint nextCallForHelpTime;
        private uint nextDoorInvestigateTime;
        private const float FollowRepathDistance = 512f;
        private const float FollowTeleportDistance = 6000f;
        private const float DefaultFollowDistance = 256f;

        /// <summary>Keeps the follower within its follow distances of the leader; teleports it when far away or in another location.</summary>
        private void DoFollowerLogic(float deltaTime, uint targetId)
        {
            if (Actor.worldState == null || Actor.worldState.ActorManager == null)
                return;
            if (!Actor.worldState.ActorManager.TryGetActor(targetId, out var leader) || leader == null)
                return;
            // While fighting, following pauses unless the destination is prioritized.
            if ((Combat?.HasTarget ?? false) && !PrioritizeDestination)
                return; // In combat, follow logic is paused

            var dist = Vector3.Distance(Actor.Position, leader.Position);

            if (Actor.LocationId != leader.LocationId || dist > FollowTeleportDistance)
            {
                // A leader in another location or more than 6000 units away pulls the follower to
                // a spot 96 units beside it; the initial position moves too, so leash and return
                // walks use the new spot.
                var dest = leader.Position + new Vector3(96, 0, 0);
                Walker.StopWalking();
                Actor.SetPosition(dest, Actor.Rotation, leader.LocationId, skipUpdateComponent: false, moving: false);
                Actor.InitialPosition = dest;
                Actor.InitialLocationId = leader.LocationId;
                return;
            }

            if (dist <= followMaxDistance)
            {
                // Inside the band the follower only stops a walk that has brought it within the
                // minimum distance.
                if (followMinDistance > 0 && dist <= followMinDistance && Walker.HasGoal)
                    Walker.StopWalking();
                return;
            }

            Vector3 goalPos = FollowGoal(leader);
            // A new path is requested only when the walker is idle or the follow goal has moved
            // more than 512 units; the follower runs when more than 1024 units away.
            if (!Walker.HasGoal || Vector3.Distance(Walker.GoalPosition, goalPos) > FollowRepathDistance)
                Walker.SetGoalPosition(goalPos, cancelCurrentPath: true, shouldRun: dist > 1024f);
        }

        /// <summary>With a minimum distance the follower holds station at that radius instead of walking on top of its target.</summary>
        private Vector3 FollowGoal(Actor leader)
        {
            // Example: with a minimum of 200 and the follower 500 units east of the leader, the
            // goal is 200 units east of the leader. A follower standing on the leader falls back
            // to the leader's position.
            if (followMinDistance <= 0f)
                return leader.Position;

            Vector3 away = Actor.Position - leader.Position;
            away.Z = 0;
            if (away.LengthSquared() <= 1f)
                return leader.Position;
            return leader.Position + Vector3.Normalize(away) * followMinDistance;
        }

        /// <summary>Tracks the combat target's deletion and plays the enter/exit combat reactions.</summary>
        internal void OnCombatTargetChanged(Actor oldTarget, Actor newTarget)
        {
            // The deletion handler moves from the old target to the new one. Entering from no
            // target plays the combat enter reaction, switching targets plays nothing, and losing
            // the last target plays the exit reaction.
            if (oldTarget != null)
                oldTarget.OnDeleting -= OnTrackedActorDeleting;
            _trackedTarget = newTarget;
            if (newTarget != null)
            {
                newTarget.OnDeleting += OnTrackedActorDeleting;
                if (Actor.IsBusyInFurniture || furnitureTargetId != 0) LeaveFurniture();
                if (oldTarget == null)
                {
                    CallAction(AINodeActions.CombatEnter, newTarget);
                    Actor.PlayAnimState(AnimState.WeaponDraw);
                }
            }
            else if (oldTarget != null)
            {
                CallAction(AINodeActions.CombatExit, oldTarget);
                Actor.PlayAnimState(AnimState.WeaponSheathe);
            }
        }

        private void OnTrackedActorDeleting(TesObject obj)
        {
            // After the target is deleted, seeking ends, a follow of that actor is cancelled and
            // an enabled actor walks back to its initial position.
            _trackedTarget = null;
            Combat?.DropTarget();
            SetSeeking(0);

            if (obj is Actor victim && FollowTarget == victim.EntityId)
                SetFollowTarget(0);

            if (!Actor.Disabled)
                Walker?.SetGoalPosition(Actor.InitialPosition, cancelCurrentPath: true, shouldRun: false);
        }

        /// <summary>
        /// A sneaking threat is only reported when the detector can currently see it.
        /// </summary>
        internal bool CanIdentifyForHelp(Actor threat) =>
            threat != null && threat != Actor && !threat.IsDead && !threat.Disabled &&
            threat.LocationId == Actor.LocationId &&
            (!threat.IsSneaking() || Detector.VisibleActors.Contains(threat));

        public void CallForHelp(Actor threat)
        {
            if (!CanIdentifyForHelp(threat)) return;
            // Calls for help are limited to one per 3000 timestamp units; the alert reaches
            // ListeningRadius around the actor.
            uint now = Actor.worldState.Timestamp;
            if (now < nextCallForHelpTime) return;
            nextCallForHelpTime = now + 3000u;
            world.WorldSim?.EmitAlert(Actor.LocationId, Actor.Position,
                ListeningRadius, Actor.EntityId, threat);
        }

        /// <summary>A door was disturbed nearby: aggressive, intelligent actors walk over to look.</summary>
        public void OnDoorDisturbance(Vector3 doorPos)
        {
            // Only aggressive, roaming actors with intelligence of at least 4 react, and only to
            // doors within 640 units.
            if (Combat == null || Walker == null) return;
            if (FixedPosition || !CanRoam || Sleeping) return;
            if (Combat.HasTarget || Actor.IsBusyInFurniture || furnitureTargetId != 0) return;
            if (!Aggression || Intelligence < 4) return;
            if (Vector3.DistanceSquared(doorPos, Actor.Position) > 640f * 640f) return;

            // Door investigations are limited to one per 8000 timestamp units.
            uint now = Actor.worldState.Timestamp;
            if (now < nextDoorInvestigateTime) return;
            nextDoorInvestigateTime = now + 8000u;
            Walker.SetGoalPosition(doorPos, cancelCurrentPath: true, shouldRun: false);
        }

        /// <summary>
        /// Runs the callbacks registered for an AI behavior event; the target defaults to the actor itself.
        /// </summary>
        public void CallAction(AINodeActions action, Actor target = null)
        {
            // Callbacks run in registration order with the actor's entity id and this node; a null
            // target is replaced by the actor itself.
            if (nodeActions.TryGetValue(action, out var actions))
            {
                foreach (var callback in actions) // ( this, target )
                    callback(Actor.EntityId, this, target ?? Actor);
            }
        }

        /// <summary>True when callbacks are registered for this event.</summary>
        public bool HasAction(AINodeActions action) => nodeActions.ContainsKey(action);

        /// <summary>
        /// Evaluates a package's condition stack through the story manager, with the actor as event actor.
        /// </summary>
        private static bool PackageConditionsPass(Actor actor, PACK pack)
        {
            // A package with no conditions always passes.
            if (pack.Conditions.Count == 0) return true;
            var context = new StoryManagerEventData
            {
                actor = actor,
                aliasRefResolver = actor.PackageAliasResolver,
                questStageDoneResolver = actor.PackageStageDoneResolver,
            };
            // Stage checks resolve against the actor's owning quest only.
            if (actor.OwningQuestFormId != 0)
            {
                context.owningQuestFormId = actor.OwningQuestFormId;
                // Stage lookups for any quest other than the owning one resolve to null.
                context.questStageResolver = form => form == actor.OwningQuestFormId ? actor.OwningQuestStage : null;
            }
            return actor.worldState.StoryManager.CheckConditions(
                pack.Conditions, context, 0, 0, passUnsupported: false, locationCellTolerance: 0);
        }

        /// <summary>First package in the list whose schedule and conditions pass and whose destination resolves.</summary>
        private uint WinningPackage(IReadOnlyList<uint> packages, out Vector3 destination)
        {
            // The package list order is the priority: the first package that is in window, passes
            // its conditions, is allowed for this actor and has a resolvable destination wins; 0
            // means none.
            destination = Vector3.Zero;
            if (packages == null) return 0;

            foreach (uint formId in packages)
            {
                var candidate = world.DataService.Get<PACK>(formId);
                if (candidate == null || !IsPackageScheduleActive(candidate)) continue;
                if (!PackageConditionsPass(Actor, candidate)) continue;

                // Actors that may not roam only take their quest alias packages.
                if (!CanRoam && Actor.QuestAliasPackages?.Contains(candidate.FormID) != true) continue;

                if (TryResolvePackageDestination(candidate, out destination, out _))
                    return candidate.FormID;
            }

            return 0;
        }

        // ===== Quest/Package System (schedule lifecycle on top of the live movement code above) =====
        /// <summary>Quest/schedule package currently owning the actor (0 = none).</summary>
        public uint ActivePackageId => _hasActivePackage ? activePackageId : 0;

        /// <summary>
        /// Id of the active package; ActivePackageId reports it only while a package is active.
        /// </summary>
        private uint activePackageId;
        /// <summary>
        /// PackageKeepDistance and PackageScheduleCheckInterval mirror the 160-unit keep distance
        /// and the 20-second schedule check used below; packageFollowing marks a package that
        /// started a follow.
        /// </summary>
        private const float PackageKeepDistance = 160f;
        private const float PackageScheduleCheckInterval = 20f;
        private float packageScheduleTimer;
        private bool packageFollowing;

        public bool PackageHandler(Actor actor, uint package)
        {
            // The return value reports whether the condition stack passed, not whether the package
            // ran. A package without conditions returns false even when it executes, and an
            // out-of-window package returns false before its conditions are checked.
            bool result = false;

            Logging.Write(LogLevel.Information, "Looking for Package {0} for Actor {1}", TypeHelpers.ToHex(package), TypeHelpers.ToHex(actor.EntityId));

            var pack = actor.worldState.DataService.Get<PACK>(package)!;
            if (pack != null)
            {
                Logging.Write(LogLevel.Information, "Found Package {0} - {1} for Actor {2}", TypeHelpers.ToHex(package), pack.EditorId, TypeHelpers.ToHex(actor.EntityId));
                if (!IsPackageScheduleActive(pack)) return false;

                bool run = pack.Conditions.Count == 0;

                if (pack.Conditions.Count > 0)
                {
                    result = PackageConditionsPass(actor, pack);
                    run = result;
                    if (result)
                        SetCombatProperties(actor.worldState.DataService.GetCombatStyleData(pack.CNAM_CombatStyle));
                }

                // Only one package is active at a time; once one executes, later packages are
                // evaluated but never executed.
                if (run && !_hasActivePackage)
                {
                    bool success = ExecutePackage(pack);
                    if (success)
                        _hasActivePackage = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Evaluates a package's schedule slot (time window) against game time.
        /// Packages without a slot apply at any hour; a duration that crosses
        /// midnight wraps around (e.g. 22:00 + 8h = 22:00-06:00).
        /// </summary>
        private bool IsPackageScheduleActive(PACK pack)
        {
            if (pack.PSDT_Hour < 0) return true;

            // A negative minute counts as zero. Example: hour 22 with a duration of 480 minutes
            // gives a length of 8; at 3:00, (3 - 22 + 24) % 24 = 5 is inside, while at 7:00 the
            // result 9 is outside.
            float start = pack.PSDT_Hour + Math.Max(0, (int)pack.PSDT_Minute) / 60f;
            float now = world.GameHourOfDay;

            if (pack.PSDT_DurationMinutes <= 0)
                return now >= start; // no window: active from PSDT onward

            float length = Math.Min(24f, pack.PSDT_DurationMinutes / 60f);
            return (now - start + 24f) % 24f < length;
        }

        // 64 bits: one per spawn-package slot.
        private ulong packageScheduleMask = ulong.MaxValue;

        /// <summary>
        /// Crossing a package schedule boundary changes which package wins:
        /// re-pick whenever the set of in-window packages changes, but never disturb an actor
        /// that is fighting or dead.
        /// </summary>
        private void PackageScheduleTick(float dt)
        {
            // Runs every 20 seconds of elapsed time and only looks at the first 64 spawn packages,
            // one bit each; packages without a schedule slot are ignored. packageScheduleMask
            // holds ulong.MaxValue until the first evaluation anchors it.
            var packages = Actor.SpawnPackages;
            if (packages == null || packages.Count == 0) return;

            packageScheduleTimer -= dt;
            if (packageScheduleTimer > 0f) return;
            packageScheduleTimer = PackageScheduleCheckInterval;

            ulong mask = 0;
            bool anyWindowed = false;
            for (int i = 0; i < packages.Count && i < 64; i++)
            {
                var pack = world.DataService.Get<PACK>(packages[i]);
                if (pack == null || pack.PSDT_Hour < 0) continue;   // Packages without a schedule slot.
                anyWindowed = true;
                if (IsPackageScheduleActive(pack)) mask |= 1UL << i;
            }
            // An actor whose packages have no schedule slots never re-picks here.
            if (!anyWindowed) return;
            if (packageScheduleMask == ulong.MaxValue)
            {
                packageScheduleMask = mask; // first evaluation anchors the mask
                return;
            }
            // The new mask is stored before the guards below, so a change seen while fighting,
            // dead or scene-owned is absorbed without a re-pick.
            if (mask == packageScheduleMask) return;
            packageScheduleMask = mask;

            if (SceneOwnsMovement || Combat?.HasTarget == true || Combat?.HasStructureTarget == true
                || Actor.IsDead || Disabled) return;

            Logging.Write(LogLevel.Information, "PackageSchedule: actor {0} crossed a schedule boundary at {1:0.0}h; re-picking packages",
                TypeHelpers.ToHex(Actor.EntityId), world.GameHourOfDay);
            ReevaluatePackages(packages);
        }

        /// <summary>
        /// Re-picks the actor's package; keeps the active one when it still wins and the actor is on its way or there.
        /// </summary>
        public bool ReevaluatePackages(IReadOnlyList<uint> packages)
        {
            // A scene owner keeps everything as it is and reports success; dead, disabled or
            // fighting actors report failure without changes.
            if (SceneOwnsMovement) return true;
            if (Actor.IsDead || Disabled) return false;
            if (Combat?.HasTarget == true) return false;

            // The active package is kept when it still wins and the actor is seated, holds a
            // package seat, is walking, or stands within 160 units of the package destination.
            if (_hasActivePackage && activePackageId != 0
                && WinningPackage(packages, out Vector3 keptDestination) == activePackageId
                && (Actor.IsBusyInFurniture || packageSeatId != 0 || Walker.HasGoal
                    || Vector3.Distance(Actor.Position, keptDestination) <= 160f))
            {
                Logging.Write(LogLevel.Information, "ReevaluatePackages: actor {0} keeps package {1:X8}",
                    TypeHelpers.ToHex(Actor.EntityId), activePackageId);
                return true;
            }

            // Teardown leaves furniture, frees the package seat, ends a package follow, clears
            // ownership and the objective, and sheathes a weapon drawn for AimWeapon before
            // re-picking.
            if (Actor.IsBusyInFurniture) LeaveFurniture();
            ReleasePackageSeat();
            if (packageFollowing) { packageFollowing = false; UnFollow(); }
            _hasActivePackage = false;
            activePackageId = 0;
            questPackageOwnsMovement = false;
            if (packagePose?.Procedure == "AimWeapon") Actor.PlayAnimState(AnimState.WeaponSheathe);
            packagePose = null;
            SetHasObjective(false);

            // Every package is handed to PackageHandler in order; the first one that executes
            // becomes active.
            foreach (uint packageId in packages ?? Array.Empty<uint>())
                PackageHandler(Actor, packageId);
            // With no package active the walker is stopped, so a walk from the dropped package
            // does not continue.
            if (!_hasActivePackage) Walker?.StopWalking();
            Logging.Write(LogLevel.Information, "ReevaluatePackages: actor {0} re-picked packages, active={1}",
                TypeHelpers.ToHex(Actor.EntityId), _hasActivePackage);
            return _hasActivePackage;
        }

        public bool ExecutePackage(PACK pack)
        {
            // Returns false for a null package, a Babylon agent, a fixed actor, or a non-roaming
            // actor given a package that is not one of its quest alias packages.
            if (pack == null) return false;
            // A Babylon match agent acts only through its own brain.
            if (Babylon != null) return false;
            if (FixedPosition) return false;

            if (!CanRoam && Actor.QuestAliasPackages?.Contains(pack.FormID) != true)
                return false;

            // Follow packages are tried first; escort plans are left to the destination path.
            if (TryExecuteFollowPackage(pack)) return true;

            if (!TryResolvePackageDestination(pack, out var pos, out uint furnitureId))
            {
                Logging.Write(LogLevel.Information, "Package {0} for actor {1}: no resolvable destination (template {2}), not executed.",
                    pack.EditorId, TypeHelpers.ToHex(Actor.EntityId), TypeHelpers.ToHex(pack.PKCU_PackageTemplate));
                return false;
            }

            // Any current furniture is left before the package seat is reserved.
            if (Actor.IsBusyInFurniture) LeaveFurniture();

            if (furnitureId != 0)
            {
                // When the destination is furniture, the nearest free slot is reserved and the
                // actor walks to that slot instead of the resolved point.
                if (!TryReservePackageSeat(furnitureId)) return false; // seat taken
                pos = packageSeatPosition;
            }

            activePackageId = pack.FormID;
            questPackageOwnsMovement = Actor.QuestAliasPackages?.Contains(pack.FormID) == true;
            // The template is looked up as a raw record first, then through the data service.
            var packageTemplate = world.ESM?.GetRawTyped<PACK>(pack.PKCU_PackageTemplate, "PACK")
                ?? world.DataService.Get<PACK>(pack.PKCU_PackageTemplate);
            ScenePackagePlan.TryCreate(pack, packageTemplate, out packagePose);
            packagePoseTimer = 0f;
            // The objective flag keeps idle roaming, separation and the leash from interfering
            // with the walk.
            SetHasObjective(true);
            WalkTo(pos);
            Logging.Write(LogLevel.Information, "Package {0}: actor {1} traveling to {2}{3}.",
                pack.EditorId, TypeHelpers.ToHex(Actor.EntityId), pos, packageSeatId != 0 ? " to sit" : "");
            return true;
        }

        private bool TryExecuteFollowPackage(PACK pack)
        {
            var template = world.ESM?.GetRawTyped<PACK>(pack.PKCU_PackageTemplate, "PACK")
                ?? world.DataService.Get<PACK>(pack.PKCU_PackageTemplate);
            // Only non-escort follow plans with a resolvable leader other than the actor itself
            // start a follow.
            if (!PackageFollowPlan.TryCreate(pack, template, out var plan)
                || plan.Kind == PackageFollowPlan.FollowKind.Escort) return false;
            var leader = plan.ResolveLeader(world, Actor, Actor.PackageAliasResolver);
            if (leader == null || leader == Actor) return false;

            activePackageId = pack.FormID;
            questPackageOwnsMovement = Actor.QuestAliasPackages?.Contains(pack.FormID) == true;
            packagePose = null;
            // packageFollowing lets ReevaluatePackages undo the follow when this package is
            // dropped.
            packageFollowing = true;
            SetHasObjective(true);
            Follow(leader, plan.MinDistance, plan.MaxDistance);
            Logging.Write(LogLevel.Information,
                "Package {0}: actor {1} follows {2} ({3}, {4:0}-{5:0} units).",
                pack.EditorId, TypeHelpers.ToHex(Actor.EntityId), TypeHelpers.ToHex(leader.EntityId),
                plan.Kind, plan.MinDistance, plan.MaxDistance);
            return true;
        }

        /// <summary>Keeps a posed package actor looking at its look target (and aiming, for AimWeapon packages).</summary>
        private void TickPackagePose(float deltaTime)
        {
            // Posing waits until the walk has ended and then runs four times a second.
            if (packagePose == null || Walker.HasGoal) return;
            packagePoseTimer -= deltaTime;
            if (packagePoseTimer > 0f) return;
            packagePoseTimer = 0.25f;

            if (packagePose.LookTarget == null
                || !PackageDestination.TryResolve(world, Actor, null, packagePose.LookTarget,
                    Actor.PackageAliasResolver, out Vector3 gazeTarget,
                    out _, out _)) return;
            // A seated actor keeps its seat rotation; only standing actors turn to face the target.
            if (!Actor.IsBusyInFurniture)
                Actor.SetRotation(ScenePackageRunner.StandingFacing(
                    Actor.Position, gazeTarget, Actor.Rotation), true);
            // The look-at offset is sent relative to the actor's position, and AimWeapon packages
            // also keep the weapon drawn.
            Actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
            {
                item.BehaviorComponent.LookAtTarget = true;
                item.BehaviorComponent.RelativeLookAtPos = gazeTarget - Actor.Position;
                if (packagePose.Procedure == "AimWeapon")
                    item.BehaviorComponent.WeaponDrawn = true;
            });
        }

        /// <summary>Resolves where a package sends the actor, and the furniture to use there, if any.</summary>
        private bool TryResolvePackageDestination(PACK pack, out Vector3 pos, out uint furnitureId)
        {
            // Destination order: a scene pose plan's location and furniture target, then the first
            // data input with a location, then the first SingleRef input with a target. With none
            // of these the package has no destination.
            pos = Vector3.Zero; furnitureId = 0;
            var packageTemplate = world.ESM?.GetRawTyped<PACK>(pack.PKCU_PackageTemplate, "PACK")
                ?? world.DataService.Get<PACK>(pack.PKCU_PackageTemplate);
            if (ScenePackagePlan.TryCreate(pack, packageTemplate, out var plan))
                return PackageDestination.TryResolve(world, Actor, plan.Location,
                    plan.FurnitureTarget, Actor.PackageAliasResolver,
                    out pos, out _, out furnitureId);
            var input = pack.DataInputValues.FirstOrDefault(i => i.Location != null)
                        ?? pack.DataInputValues.FirstOrDefault(i => i.Type == "SingleRef" && i.Target != null);
            return input != null && PackageDestination.TryResolve(world, Actor, input.Location,
                input.Target, Actor.PackageAliasResolver, out pos, out _, out furnitureId);
        }

        /// <summary>True while a scene or quest script directly owns this actor's movement.</summary>
        public bool SceneOwnsMovement { get; private set; }

        /// <summary>Where the active scene wants this actor; ghost-roaming actors slide toward it.</summary>
        public Vector3 SceneDestination { get; private set; }

        /// <summary>Sets the scene destination.</summary>
        public void SetSceneDestination(Vector3 destination) => SceneDestination = destination;

        /// <summary>True while the actor roams without navigation because no player is near.</summary>
        public bool IsGhostRoaming => ghostRoaming;

        /// <summary>
        /// Incremented by each BeginSceneMovement; delayed callbacks holding an older number no
        /// longer own the actor. scenePreviousRoaming keeps the roaming flag from before the first
        /// claim.
        /// </summary>
        private int sceneMovementGeneration;
        private bool scenePreviousRoaming;

        /// <summary>Claims the actor's movement for a scene and returns the new ownership generation.</summary>
        public int BeginSceneMovement()
        {
            // Keep the roaming state from before the first scene claim.
            if (!SceneOwnsMovement) scenePreviousRoaming = CanRoam;
            SceneOwnsMovement = true;
            // Clearing CanRoam also resets the post capture used by MaintainHomeLeash.
            SetCanRoam(false);
            if (Actor.IsBusyInFurniture || furnitureTargetId != 0) LeaveFurniture();
            ReleasePackageSeat();
            Walker.StopWalking();
            SetHasObjective(true);
            // A second claim while a scene already owns the actor returns a newer generation, so
            // the first claimant's EndSceneMovement is ignored.
            return ++sceneMovementGeneration;
        }

        /// <summary>True while <paramref name="generation"/> remains the current owner. Delayed callbacks consult this before mutating the actor.</summary>
        public bool OwnsSceneMovement(int generation)
            => SceneOwnsMovement && generation == sceneMovementGeneration;

        /// <summary>
        /// Ends whichever generation is current, without the caller needing its number.
        /// </summary>
        public void ReleaseSceneMovement() => EndSceneMovement(sceneMovementGeneration);

        /// <summary>Ends scene ownership for the current generation only.</summary>
        public void EndSceneMovement(int generation)
        {
            if (!OwnsSceneMovement(generation)) return;
            // Drop the scene destination, restore roaming and re-pick packages.
            SceneOwnsMovement = false;
            SceneDestination = Vector3.Zero;
            SetCanRoam(scenePreviousRoaming);
            // The walker is stopped only when not fighting, so a fight in progress keeps its
            // movement.
            if (Combat?.HasTarget != true) Walker.StopWalking();
            ReleasePackageSeat();
            // For a living actor the objective flag is left for ReevaluatePackages, which clears
            // it when it re-picks.
            if (Actor.IsDead || Disabled) SetHasObjective(false);
            ReevaluatePackages(Actor.SpawnPackages);
        }

        /// <summary>Reserves a seat of the given furniture for a scene and returns its position; commands no movement.</summary>
        public bool PrepareSceneFurniture(uint furniture, out Vector3 position)
        {
            position = default;
            // Only the reservation is made; the caller moves the actor and then calls
            // SeatSceneActor.
            if (!TryReservePackageSeat(furniture)) return false;
            position = packageSeatPosition;
            return true;
        }

        /// <summary>Snaps an actor already adjacent to reserved furniture; never commands movement.</summary>
        public void SeatSceneActor() => TickPackageSeat();

        /// <summary>Reserves the nearest free marker of a furniture point for a package seat.</summary>
        private bool TryReservePackageSeat(uint furnitureId)
        {
            // Free slots are tried nearest first; the first reservation that succeeds fills the
            // package seat fields.
            foreach (var slot in world.ObjectManager.FreeFurnitureSlots(furnitureId, 0)
                .OrderBy(s => Vector3.DistanceSquared(s.Position, Actor.Position)))
            {
                if (!world.ObjectManager.TryReserveFurnitureSlot(slot.EntityId, slot.MarkerIndex, Actor.EntityId))
                    continue;
                packageSeatId = slot.EntityId;
                packageSeatMarkerIndex = slot.MarkerIndex;
                packageSeatPosition = slot.Position;
                packageSeatRotation = slot.Rotation;
                return true;
            }
            return false;
        }

        private void ReleasePackageSeat()
        {
            // Frees the package slot reservation; does nothing when no package seat is held.
            if (packageSeatId == 0) return;
            world.ObjectManager.ReleaseFurnitureSlot(packageSeatId, packageSeatMarkerIndex);
            packageSeatId = 0;
            packageSeatMarkerIndex = 0;
        }

        /// <summary>Snaps an actor that has walked to its reserved package furniture and settles it seated for the package stay.</summary>
        private void TickPackageSeat()
        {
            // Runs only for an actor with a package seat that is neither seated nor walking; a
            // vanished furniture object frees the claim, and within 160 units the actor is snapped
            // in.
            if (packageSeatId == 0 || Actor.IsBusyInFurniture || Walker.HasGoal) return;

            if (world.ObjectManager.TryGet(packageSeatId) == null)
            {
                ReleasePackageSeat();
                return;
            }

            if (Vector3.Distance(Actor.Position, packageSeatPosition) <= 160f)
                SnapIntoFurniture(packageSeatId, packageSeatMarkerIndex, packageSeatPosition, packageSeatRotation);
        }

        // =====================================================================
        // Registration & toggles
        // =====================================================================
        /// <param name="action">Event that triggers the callback.</param>
        /// <param name="value">Callback(entityId, node, target); the target is the actor itself when none is given.</param>
        public void AddTrigger(AINodeActions action, Action<uint, AINode, Actor> value)
        {
            // TryAdd creates the list on the first registration; later ones append, so the same
            // callback added twice runs twice.
            if (!nodeActions.TryAdd(action, new List<Action<uint, AINode, Actor>> { value }))
                nodeActions[action].Add(value);
        }

        public void RemoveTrigger(AINodeActions action)
        {
            // Removes every callback for the event; no single callback can be removed.
            nodeActions.Remove(action);
        }

        public float GetMult(float value, float fallback = 1.0f)
        {
            // Non-positive values fall back, so a zero multiplier in data becomes the fallback,
            // 1.0 by default.
            return value > 0.0f ? value : fallback;
        }

        /// <param name="combatStyle">Combat style whose values are copied onto the node.</param>
        public void SetCombatProperties(Common.CombatStyle combatStyle)
        {
            // A null style changes nothing. Otherwise the minimum attack distance is always set to
            // 50 and RoamRange to 1500, which also widens the home leash, before the style's own
            // values are copied.
            if (combatStyle == null)
                return;

            SetMinimumAttackDistance(50.0f);

            SetRoamRange(1500.0f);

            SetDefensiveMult(combatStyle.General.DefensiveMult);
            SetDodgeThreatChance(combatStyle.General.DodgeThreatChance);
            SetEquipmentScoreMult_Magic(combatStyle.General.EquipmentScoreMult_Magic);
            SetEquipmentScoreMult_Melee(combatStyle.General.EquipmentScoreMult_Melee);
            SetEquipmentScoreMult_Ranged(combatStyle.General.EquipmentScoreMult_Ranged);
            SetEquipmentScoreMult_Shout(combatStyle.General.EquipmentScoreMult_Shout);
            SetEquipmentScoreMult_Staff(combatStyle.General.EquipmentScoreMult_Staff);
            SetEquipmentScoreMult_Unarmed(combatStyle.General.EquipmentScoreMult_Unarmed);
            SetEvadeThreatChance(combatStyle.General.EvadeThreatChance);
            SetGroupOffensiveMult(combatStyle.General.GroupOffensiveMult);
            SetOffensiveMult(combatStyle.General.OffensiveMult);
            SetAttackStageredMult(combatStyle.Melee.AttackStageredMult);
            SetPowerAttackStaggeredMult(combatStyle.Melee.PowerAttackStaggeredMult);
            SetPowerAttackBlockingMult(combatStyle.Melee.PowerAttackBlockingMult);
            SetBashMult(combatStyle.Melee.BashMult);
            SetBashRecoiledMult(combatStyle.Melee.BashRecoiledMult);
            SetBashAttackMult(combatStyle.Melee.BashAttackMult);
            SetBashPowerAttackMult(combatStyle.Melee.BashPowerAttackMult);
            SetSpecialAttackMult(combatStyle.Melee.SpecialAttackMult);
            SetBlockWhenStaggeredMult(combatStyle.Melee.BlockWhenStaggeredMult);
            SetAttackWhenStaggeredMult(combatStyle.Melee.AttackWhenStaggeredMult);
            SetCSRA_RangedAccuracyMult(combatStyle.CSRA_RangedAccuracyMult);
            SetDueling_CircleMult(combatStyle.CloseRange.Dueling_CircleMult);
            SetDueling_FallbackMult(combatStyle.CloseRange.Dueling_FallbackMult);
            SetFlanking_FlankDistance(combatStyle.CloseRange.Flanking_FlankDistance);
            SetFlanking_StalkTime(combatStyle.CloseRange.Flanking_StalkTime);
            SetCharging_ChargeDistance(combatStyle.CloseRange.Charging_ChargeDistance);
            SetCharging_ThrowProbability(combatStyle.CloseRange.Charging_ThrowProbability);
            SetCharging_SprintFastProbability(combatStyle.CloseRange.Charging_SprintFastProbability);
            SetCharging_SideswipeProbability(combatStyle.CloseRange.Charging_SideswipeProbability);
            SetCharging_DisengageProbability(combatStyle.CloseRange.Charging_DisengageProbability);
            SetCharging_ThrowMaxTargets(combatStyle.CloseRange.Charging_ThrowMaxTargets);
            SetFlanking_FlankVariance(combatStyle.CloseRange.Flanking_FlankVariance);

            SetStrafeMult(combatStyle.LongRange.StrafeMult);
            SetAdjustRangeMult(combatStyle.LongRange.AdjustRangeMult);
            SetCrouchMult(combatStyle.LongRange.CrouchMult);
            SetWaitMult(combatStyle.LongRange.WaitMult);
            SetRangeMult(combatStyle.LongRange.RangeMult);

            SetCSCV_CoverSearchDistanceMult(combatStyle.CSCV_CoverSearchDistanceMult);
            SetHoverChance(combatStyle.Flight.HoverChance);
            SetDiveBombChance(combatStyle.Flight.DiveBombChance);
            SetGroundAttackChance(combatStyle.Flight.GroundAttackChance);
            SetHoverTime(combatStyle.Flight.HoverTime);
            SetGroundAttackTime(combatStyle.Flight.GroundAttackTime);
            SetPerchAttackChance(combatStyle.Flight.PerchAttackChance);
            SetPerchAttackTime(combatStyle.Flight.PerchAttackTime);
            SetFlyingAttackChance(combatStyle.Flight.FlyingAttackChance);
            SetFlyingStrafeAttackAltitudeMin(combatStyle.Flight.FlyingStrafeAttackAltitudeMin);
            SetFlyingStrafeAttackAltitudeMax(combatStyle.Flight.FlyingStrafeAttackAltitudeMax);
        }

        public void Died()
        {
            // Disabled makes every later Tick clear detection and drop the target, and SetEnabled
            // refuses to undo it while the actor is dead.
            ReleasePodFurniture();
            Disabled = true;
            Actor.SetDead("Dead", disable: false, immediateDead: false);
        }

        public void ApplyRacialDefaultValues()
        {
            // Fallback used without race data: fixed movement ids, 10 to 60 second chatter, walk
            // 100 and run 300, flanking allowed.
            SetDefaultMovement(3351136u);
            SetDefaultSwim(3351136u);
            SetDefaultFlying(3351136u);
            SetDefaultSneak(3351136u);

            SetChatterIdleMin(10);
            SetChatterIdleMax(60);

            SetMovementSpeed(100);
            SetRunSpeed(300);

            SetDragSpeed(0);
            SetMaxFlightRadius(0);
            SetStrafeSpeed(25);

            SetCanFlank(true);

            ConfigureIntelligenceProfile();
            // Marks race values as set so Tick starts running, then rebuilds the navigation
            // profile from the new speeds.
            hasRaceValuesSet = true;
            SyncAgentProfile();
        }

        private const float MinStandHeight = 48f;
        private const float SmartIntelligence = 4f;
        private const float JumpHeight = 128f;

        /// <summary>Builds the navigation agent profile from the actor's body size, speeds and abilities.</summary>
        internal void SyncAgentProfile(Server76.Logic.ESM.Signatures.NPC_ npc = null)
        {
            // Without a registered agent there is no profile to update.
            if (Agent == null) return;

            float scale = MathF.Max(0.1f, Actor.Scale);
            // The default footprint is the biped radius, scaled when the biped height is positive.
            float stick = Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped.Height > 0 ? Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped.Radius * scale : Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped.Radius;
            if (npc?.Objectbounds != null)
            {
                // Example: bounds with width 60 and position -60 span 120, depth 40 and position
                // -40 span 80, so at scale 1 the radius is 60; a result under 4 keeps the default.
                float w = MathF.Abs(npc.Objectbounds.Width - npc.Objectbounds.PositionX);
                float d = MathF.Abs(npc.Objectbounds.Depth - npc.Objectbounds.PositionY);
                float radius = 0.5f * MathF.Max(w, d) * scale;
                if (radius >= 4f) stick = radius;   // degenerate authored bounds keep the default footprint
            }
            // An explicit stand height wins; otherwise the scaled biped height is used.
            float height = StandHeight > 0f ? StandHeight : Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped.Height * scale;
            // Babylon agents use the walker's obstacle jump height; otherwise only humanoid minds can step up obstacles.
            float step = Babylon != null ? Walker.ObstacleJumpHeight
                       : (IsHumanoidMinded ? 128f * scale : 0f);
            // Non-positive walk or run speeds fall back to the biped defaults, so the profile
            // never gets a zero speed.
            Agent.Profile = new Server76.Logic.WorldSpaceSim.Entities.AgentProfile(height, stick,
                MovementSpeed > 0 ? MovementSpeed : Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped.WalkSpeed,
                RunSpeed > 0 ? RunSpeed : Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped.RunSpeed,
                step,
                CanFly, true, CanOperateDoors, false);
        }

        /// <summary>Rig name → hover height (units above ground), matched against the race's model paths.</summary>
        private static readonly (string rig, float height)[] HoverRigs =
        {
            ("Mosquito", 48f), ("Firefly", 48f), ("Mothman", 130f),
        };

        /// <summary>Per-race hover height from the race's skeleton or model paths; 0 = grounded.</summary>
        private static float HoverHeightForRig(Server76.Logic.ESM.Signatures.RACE race)
        {
            // Matches a rig name as a case-insensitive substring of any path; the rig list is
            // checked in order and the first hit decides.
            bool Has(IEnumerable<string> paths, string rig) =>
                paths != null && paths.Any(p => p != null && p.IndexOf(rig, StringComparison.OrdinalIgnoreCase) >= 0);
            foreach (var (rig, height) in HoverRigs)
            {
                if (Has(race?.ANAMS, rig) || Has(race?.Models, rig))
                    return height;
            }
            return 0f;
        }

        public void ApplyRacialValues(RACE race, bool equipRandomWeapon = true, NPC_ npc = null)
        {
            // A missing NPC record stores 0 as the base NPC form id.
            SetBaseNpcFormId(npc?.FormID ?? 0);

            // Standing height from the NPC's object bounds.
            float measuredHeight = npc?.Objectbounds != null
                ? npc.Objectbounds.Height - npc.Objectbounds.PositionZ
                : 0f;
            // Heights under 48 units fall back to the biped height before the actor's scale is
            // applied.
            if (measuredHeight < 48f) measuredHeight = Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped.Height; // degenerate or absent bounds keep the biped default
            SetStandHeight(measuredHeight * Math.Max(0.1f, Actor.Scale));

            Server76.Common.Common.RACE_DataFlags flags = (Server76.Common.Common.RACE_DataFlags)(race.Data?.Flags ?? 0);

            // See_Bumping fixes the actor in place, and further down it also makes a race without
            // attack data aggressive.
            if (flags.HasFlag(Server76.Common.Common.RACE_DataFlags.See_Bumping))
                SetFixedPosition(true);

            SetRaceCantOpenDoors(flags.HasFlag(Server76.Common.Common.RACE_DataFlags.Nonposabledead));

            SetDefaultMovement(race.Defaultmovementdefaults);
            SetDefaultSwim(race.Swimmingmovementdefaults);
            SetDefaultFlying(race.Flyingmovementdefaults);
            SetDefaultSneak(race.Sneakmovementdefaults);

            // Any non-zero flying movement default makes the actor flight-capable, but it starts
            // on the ground.
            SetCanFly(race.Flyingmovementdefaults != 0);
            SetIsFlying(false);

            // Flying races start in the flying animation.
            if (race.Flyingmovementdefaults > 0)
                Actor.SetAnimation(242916u, startSeq: 1, maxSeq: 1, delay: 0f);

            // Flight-capable races never hover; other races hover only when a rig name matches,
            // scaled by the actor's scale.
            float hoverHeight = CanFly ? 0f : HoverHeightForRig(race);
            if (hoverHeight > 0f)
            {
                // Hovering species sit above ground and play the hover wing animation.
                SetHoverHeight(hoverHeight * Math.Max(0.1f, Actor.Scale));
                Actor.SetAnimation(242915u, startSeq: 1, maxSeq: 15, delay: 0.1f);
                SetFlyState(FlyState.Hovering);
            }
            else
                SetHoverHeight(0f);

            SetChatterIdleMin(race.Idlechattertimemin);
            SetChatterIdleMax(race.Idlechattertimemax);

            var idleMoveType = Actor.worldState.DataService.Get<MOVT>(race.Defaultmovementdefaults);

            // Walk/run speeds from the default movement type, falling back to the race's acceleration rate.
            float moveSpeed = idleMoveType?.Movementdata?.Forward?.Walk ?? 0;
            // Walk speed comes from the default movement type, then from acceleration rate times
            // 100, then 100. Run speed is at least three times walk: a walk of 150 with no
            // authored run gives 450.
            float runSpeed = idleMoveType?.Movementdata?.Forward?.Run ?? 0;
            if (race.Data != null)
            {
                if (moveSpeed <= 0) moveSpeed = race.Data.Accelerationrate * 100;
                SetDragSpeed(race.Data.Decelerationrate);
                SetMaxFlightRadius(race.Data.Flightradius);
                SetStrafeSpeed(race.Data.Angularaccelerationrate);
            }
            if (moveSpeed <= 0) moveSpeed = 100;
            runSpeed = MathF.Max(runSpeed, moveSpeed * 3);
            SetMovementSpeed(moveSpeed);
            SetRunSpeed(runSpeed);

            // Races with attack data are aggressive; weapon recovery defaults to 35 and natural
            // reach is the longest attack range among the race's weapon slots.
            if (race.Attacks != null)
            {
                SetAggression(true);

                SetWeaponRecoveryTime(race.Attacks.Attackdata?.Recoverytime ?? 35);

                Combat.AddAttackEvents(race.Attacks.Attackevent);
                float maxWeaponRange = 0;
                if (race.Attacks.Weaponslot != null)
                {
                    foreach (uint weaponSlot in race.Attacks.Weaponslot)
                    {
                        var equippedWeapon = world.WeaponInfo.GetWeapon(weaponSlot);
                        if (equippedWeapon != null && equippedWeapon.AttackRange > maxWeaponRange)
                            maxWeaponRange = equippedWeapon.AttackRange;
                    }
                }
                SetNaturalReach(maxWeaponRange);

                // Race attack events drive the attack callbacks; populate them only when there are any.
                if (Combat.AttackEvents.Count > 0)
                {
                    world.RaceAnimations.PopulateActions(race, this);
                    world.RaceAnimations.PopulateIdle(race, this);
                }

                // The current behavior graph selects the attack set, which may then replace it
                // with its own graph.
                var attackSet = world.RaceAttacks.GetSet(race, BehaviorGraph);
                if (!string.IsNullOrEmpty(attackSet?.BehaviorGraph))
                    SetBehaviorGraph(attackSet.BehaviorGraph);
                Combat.SetAttackSet(attackSet);

                // The weapon is drawn at random from the three WeaponClasses entries.
                if (equipRandomWeapon)
                    Actor.AddAndEquipWeapon(
                        TypeHelpers.Random(WeaponClasses.ToArray()), race);
            }
            else if (flags.HasFlag(Server76.Common.Common.RACE_DataFlags.See_Bumping))
            {
                SetAggression(true);
            }

            // Deathclaws can lunge.
            if (race.EditorId?.Contains("Deathclaw", StringComparison.OrdinalIgnoreCase) == true)
                SetCanLunge(true);

            // Run after race data so the intelligence profile builds on the race's listening
            // radius, perception and roam range.
            ConfigureIntelligenceProfile();
            hasRaceValuesSet = true;
            SyncAgentProfile(npc);
        }

        public IEnumerable<Actor> GetVisibleActors()
        {
            return Detector.VisibleActors;
        }

        public IEnumerable<Actor> GetNearbyActors()
        {
            return Detector.NearbyActors;
        }

        private void SetDefaults()
        {
            // Base stats before race data; ConfigureIntelligenceProfile then raises them by
            // inferred intelligence.
            SetCanFlee(true);
            SetListeningRadius(768.0f);
            SetPerception(3072.0f);
            SetFieldOfVision(165.0f);
            SetMovementSpeed(100.0f);
            SetRoamRange(1024.0f);
            SetHasObjective(false);
            SetFollowTarget(0);
            SetGoalChangeSpeed(1500);
            ConfigureIntelligenceProfile();
        }

        private void ConfigureIntelligenceProfile()
        {
            float intelligence = InferIntelligence();
            // Keenness maps intelligence 0 to 10 onto 0 to 1. The difficulty multiplier is floored
            // at 0.1, so a multiplier of 0.05 still divides as 0.1 and stretches the slowest
            // interval to 7.5 seconds.
            float keenness = Math.Clamp(intelligence / 10f, 0f, 1f);
            // Difficulty scales how quickly actors think and react.
            float offenseThink = MathF.Max(CombatThinkInterval,
                world?.Difficulty?.AiTargetingMult ?? 1f);

            SetIntelligence(intelligence);
            // Example with intelligence 5 and multiplier 1: keenness 0.5 gives ThinkInterval 0.475
            // s, NoiseReactionChance 0.44, listening radius at least 1280, perception at least
            // 3072, home return radius at least RoamRange + 1536, and SneakDetectionMult 0.825.
            SetThinkInterval((0.75f - 0.55f * keenness) / offenseThink);
            SetNoiseReactionChance(Math.Clamp((0.08f + 0.72f * keenness) * offenseThink, 0f, 1f));
            // Max keeps any larger existing value, so a repeated call raises these radii but never
            // lowers them.
            SetListeningRadius(MathF.Max(ListeningRadius, 768f + 1024f * keenness));
            SetPerception(MathF.Max(Perception, 2048f + 2048f * keenness));
            SetHomeReturnRadius(MathF.Max(1536f, RoamRange + 1024f + 1024f * keenness));
            SetSneakDetectionMult(0.45f + 0.75f * keenness);
        }

        private float InferIntelligence()
        {
            string name = Actor.Name ?? string.Empty;
            // Name matches override the SPECIAL value: the listed small creatures get 1, the
            // listed humanoid groups at least 5, and others without a positive value get 3.
            if (name.Contains("Bloodtick", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Bloatfly", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Radroach", StringComparison.OrdinalIgnoreCase))
                return 1f;
            if (name.Contains("Scorched", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Raider", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Super Mutant", StringComparison.OrdinalIgnoreCase))
                return Math.Max(5f, Actor.GetSPECIAL(Server76.Common.Common.SPECIAL.Intelligence));

            float special = Actor.GetSPECIAL(Server76.Common.Common.SPECIAL.Intelligence);
            return special > 0 ? special : 3f;
        }

        // Capability queries; keen-minded capabilities are gated on intelligence.
        public bool IsHumanoidMinded => Intelligence >= 4f;
        public bool CanOperateDoors => !RaceCantOpenDoors;
        public bool CanUseCover => !CoverDisabled && CSCV_CoverSearchDistanceMult > 0f;

        /// <summary>Path from the actor to a goal through the navigation mesh, used by flank maneuvers.</summary>
        public List<Vector3> GetPath(Vector3 goalPosition)
        {
            try
            {
                // Uses the agent's profile when one is registered, otherwise the biped profile,
                // with a 4 ms search budget.
                var profile = Agent?.Profile ?? Server76.Logic.WorldSpaceSim.Entities.AgentProfile.Biped;
                return navService.Pathfind(Actor.Position, goalPosition, Actor.LocationId,
                    profile, budgetMs: 4.0).Waypoints;
            }
            catch (Exception ex)
            {
                // Any pathfinding exception is logged and turned into an empty list.
                Logging.Write(LogLevel.Error, "Error during pathfinding - {0}", ex);
                return new List<Vector3>();
            }
        }

        /// <summary>Follows an actor at the default follow distance.</summary>
        public void Follow(Actor actor)
        {
            if (actor == null)
                return;

            Follow(actor, 0f, DefaultFollowDistance);
        }

        public void Follow(Actor actor, float minDistance, float maxDistance)
        {
            if (actor == null)
                return;

            // A negative minimum becomes 0 and the maximum is raised to at least the minimum;
            // following clears a fixed position and starts walking at once.
            followMinDistance = Math.Max(0.0f, minDistance);
            followMaxDistance = Math.Max(followMinDistance, maxDistance);
            SetFixedPosition(false);
            SetFollowTarget(actor.EntityId);
            Walker.SetGoalPosition(FollowGoal(actor), cancelCurrentPath: true, shouldRun: false);
        }

        public void UnFollow()
        {
            // Also clears a fixed position, so an actor fixed before following is not fixed
            // afterwards.
            SetFixedPosition(false);
            SetFollowTarget(0);
            Walker.StopWalking();
        }

        public List<(Vector3 Position, float Strength)> GetSounds()
        {
            // Snapshot of the heard sounds as position and strength pairs.
            return Detector.NearbySounds
                .Select(item => (item.Key, item.Value))
                .ToList();
        }

        /// <summary>Sets the combat target directly.</summary>
        public void SetCombatTarget(Actor entity)
        {
            Combat.Target = entity;
        }

        public Vector3 GetSoundNear(Vector3 lastKnownPosition)
        {
            // First sound heard within follow range of the given position.
            return Detector.NearbySounds
                .Where(item => Vector3.Distance(item.Key, lastKnownPosition) < DefaultFollowDistance)
                .FirstOrDefault().Key;
        }

        public void SetDisabled()
        {
            // Unlike Died, the actor is not marked dead, so SetEnabled can undo this.
            Disabled = true;
            Detector?.ClearDetection();
            Combat?.DropTarget();
        }

        public void SetEnabled()
        {
            if (Actor.IsDead)
                return;

            Disabled = false;
        }

        public void WalkTo(Vector3 vector3)
        {
            Walker.SetGoalPosition(vector3, cancelCurrentPath: true, shouldRun: false);
        }

        public void EnableBabylonMode(BabylonMatch match)
        {
            // The profile is rebuilt because Babylon agents take their step height from the
            // walker's obstacle jump height.
            Babylon = new AIBabylon(this, match);
            SyncAgentProfile();
        }

        public FlyState CurrentFlyState { get; private set; }
        public void SetFlyState(FlyState state)
        {
            // Unchanged states send nothing; a change updates the behavior component clients
            // receive.
            if (CurrentFlyState == state) return;
            CurrentFlyState = state;
            Actor.UpdateComponent<RemoteServerActorBehaviorComponent>((item) => item.BehaviorComponent.FlyState = state);
        }

        public bool Aggression { get; private set; }
        public void SetAggression(bool value) { Aggression = value; }

        public Server76.Common.Common.AIDT_Aggression AggressionLevel { get; private set; } = Server76.Common.Common.AIDT_Aggression.Aggressive;
        public void SetAggressionLevel(Server76.Common.Common.AIDT_Aggression value) { AggressionLevel = value; }
        // Retaliation memory: entity id → timestamp of the last offence.
        private const uint AngerMemoryMs = 600000u;
        /// <summary>
        /// Last offence time per entity. IsAngryAt compares it with the current timestamp: an
        /// offence at 1000000 still counts at 1500000, since 500000 is under the 600000 memory.
        /// Entries leave the map only through ClearAnger.
        /// </summary>
        private readonly ConcurrentDictionary<uint, uint> angryAt =
            new ConcurrentDictionary<uint, uint>();

        /// <summary>Remembers that the entity attacked this actor.</summary>
        public void RegisterAnger(uint entityId) => angryAt[entityId] = Actor.worldState.Timestamp;

        /// <summary>True while entityId has not been forgiven (ten minutes after the last offence).</summary>
        public bool IsAngryAt(uint entityId) =>
            angryAt.TryGetValue(entityId, out uint at) && Actor.worldState.Timestamp - at < AngerMemoryMs;

        public void ClearAnger(uint entityId) => angryAt.TryRemove(entityId, out _);

        // ===== Directed relation overrides =====
        /// <summary>
        /// One-way hostile/friendly relations toward other entities, keyed by entity id; they take
        /// precedence over faction relations.
        /// </summary>
        private readonly ConcurrentDictionary<uint, bool> relationOverrides =
            new ConcurrentDictionary<uint, bool>();
        /// <summary>Sets one durable one-way hostile or friendly relation.</summary>
        public void SetRelationOverride(uint entityId, bool hostile) => relationOverrides[entityId] = hostile;
        /// <summary>Removes a one-way directed relation.</summary>
        public void ClearRelationOverride(uint entityId) => relationOverrides.TryRemove(entityId, out _);
        /// <summary>Returns a one-way directed relation, if set.</summary>
        public bool TryGetRelationOverride(uint entityId, out bool hostile) => relationOverrides.TryGetValue(entityId, out hostile);

        /// <summary>Whether the actor wanders while idle; a non-roaming actor holds its post.</summary>
        public bool CanRoam { get; private set; }
        public void SetCanRoam(bool value)
        {
            // Changing the roaming flag discards the captured post so MaintainHomeLeash captures a
            // new one.
            if (CanRoam != value) postCaptured = false;
            CanRoam = value;
        }
        /// <summary>Keeps the actor thinking even when no player is nearby.</summary>
        public bool AlwaysActive { get; private set; }
        public void SetAlwaysActive(bool value) { AlwaysActive = value; }
        public bool CanBurrow { get; private set; }
        public void SetCanBurrow(bool value) { CanBurrow = value; }
        public bool CanLunge { get; private set; }
        public void SetCanLunge(bool value) { CanLunge = value; }
        /// <summary>Whether the actor may retreat in combat.</summary>
        public bool CanFlee { get; private set; }
        public void SetCanFlee(bool value) { CanFlee = value; }

        /// <summary>Set once cover use has been disabled.</summary>
        public bool CoverDisabled { get; private set; }
        /// <summary>
        /// Passing true has no effect; once disabled, cover stays disabled.
        /// </summary>
        public void SetCanUseCover(bool value) { if (!value) CoverDisabled = true; }
        public bool FixedPosition { get; private set; }
        public void SetFixedPosition(bool value) { FixedPosition = value; }
        /// <summary>The actor's race cannot operate doors.</summary>
        public bool RaceCantOpenDoors { get; private set; }
        public void SetRaceCantOpenDoors(bool value) { RaceCantOpenDoors = value; }

        /// <summary>
        /// Home furniture marker of a post: the actor sits back down in it at its post.
        /// </summary>
        public uint HomeFurnitureId { get; private set; }
        public int HomeFurnitureMarkerIndex { get; private set; }
        public void SetHomeFurniture(uint value, int markerIndex = 0) { HomeFurnitureId = value; HomeFurnitureMarkerIndex = markerIndex; }

        /// <summary>Whether the actor is walking.</summary>
        public bool IsWalking { get; private set; }
        public void SetIsWalking(bool value) { IsWalking = value; }

        /// <summary>Whether the actor is seated in furniture.</summary>
        public bool InFurniture { get; private set; }
        public void SetInFurniture(bool value) { InFurniture = value; }

        /// <summary>Permanent seat anchor claimed via AssignFurniture (0 = none).</summary>
        public uint AssignedFurnitureId { get; private set; }
        public void SetAssignedFurniture(uint value) { AssignedFurnitureId = value; }

        /// <summary>Skips the AI tick entirely while set.</summary>
        public bool Paused { get; private set; }
        public void SetPaused(bool value) { Paused = value; }
        public bool PermanentFollow { get; private set; }
        public void SetPermanentFollow(bool value) { PermanentFollow = value; }
        
        /// <summary>Whether the actor may flank in combat.</summary>
        public bool CanFlank { get; private set; }
        public void SetCanFlank(bool value) { CanFlank = value; }

        public bool CanFly { get; private set; }
        public void SetCanFly(bool value) { CanFly = value; }

        public bool IsFlying { get; private set; }
        public void SetIsFlying(bool value) { IsFlying = value; }

        public bool HasObjective { get; private set; }
        public void SetHasObjective(bool value) { HasObjective = value; }
        /// <summary>Whether the actor may pick structures as combat targets.</summary>
        public bool CanRaidStructures { get; private set; } = true;
        public void SetCanRaidStructures(bool value) { CanRaidStructures = value; }
        /// <summary>The actor streams its own cells and is never ghost-roamed.</summary>
        public bool StreamsOwnCells { get; private set; }
        public void SetStreamsOwnCells(bool value) { StreamsOwnCells = value; }
        /// <summary>The actor is asleep in its furniture.</summary>
        public bool Sleeping { get; private set; }
        public void SetSleeping(bool value) { Sleeping = value; }

        /// <summary>
        /// Pod furniture the actor occupies (0 = none); leaving it moves the actor to the exit position.
        /// </summary>
        public uint PodFurnitureId { get; private set; }
        public Vector3 PodExitPosition { get; private set; }
        public void SetPodFurniture(uint podEntityId, Vector3 exitPosition)
        { PodFurnitureId = podEntityId; PodExitPosition = exitPosition; }

        public uint FollowTarget { get; private set; }
        public void SetFollowTarget(uint value) { FollowTarget = value; }

        /// <summary>Entity the actor walks to (0 = none); setting one gives the actor an objective.</summary>
        public uint MoveToTarget { get; private set; }
        public void SetMoveToTarget(uint value)
        {
            MoveToTarget = value;
            // Setting a target raises HasObjective, but setting 0 leaves it; ClearMoveToTarget
            // clears both.
            if (value != 0) HasObjective = true;
        }

        /// <summary>MoveToTarget arrival state: true = hover at the goal, false = land on it.</summary>
        public bool HoverOnArrival { get; private set; }
        public void SetHoverOnArrival(bool value) { HoverOnArrival = value; }

        public uint BurrowAction { get; private set; }
        public void SetBurrowAction(uint value) { BurrowAction = value; }

        public uint EmergeAction { get; private set; }
        public void SetEmergeAction(uint value) { EmergeAction = value; }

        /// <summary>Currently active idle action being broadcast to clients (0 = none).</summary>
        public uint IdleAction { get; private set; }
        public void SetIdleAction(uint value) { IdleAction = value; }

        public uint AttackTimerId { get; private set; }
        public void SetAttackTimerId(uint value) { AttackTimerId = value; }

        /// <summary>Animation action of the attack currently under way.</summary>
        public uint AttackAction { get; private set; }
        public void SetAttackAction(uint value) { AttackAction = value; }

        /// <summary>Resolved attack entry for the current target, when data exists.</summary>
        public Server76.Logic.AI.Logic.RaceAttackEntry CurrentAttack { get; private set; }
        public void SetCurrentAttack(Server76.Logic.AI.Logic.RaceAttackEntry value) { CurrentAttack = value; }
        /// <summary>Form id of the NPC record the actor was spawned from.</summary>
        public uint BaseNpcFormId { get; private set; }
        public void SetBaseNpcFormId(uint value) { BaseNpcFormId = value; }

        /// <summary>Movement type defaults taken from the race.</summary>
        public uint DefaultMovement { get; private set; }
        public void SetDefaultMovement(uint value) { DefaultMovement = value; }

        public uint DefaultSwim { get; private set; }
        public void SetDefaultSwim(uint value) { DefaultSwim = value; }

        public uint DefaultFlying { get; private set; }
        public void SetDefaultFlying(uint value) { DefaultFlying = value; }

        public uint DefaultSneak { get; private set; }
        public void SetDefaultSneak(uint value) { DefaultSneak = value; }
        /// <summary>Timestamp of the last noise investigation.</summary>
        public uint LastSeekTime { get; private set; }
        public void SetLastSeekTime(uint value) { LastSeekTime = value; }

        public uint CurrentAttackDelay { get; private set; }
        public void SetCurrentAttackDelay(uint value) { CurrentAttackDelay = value; }

        public uint Charging_ThrowMaxTargets { get; private set; }
        public void SetCharging_ThrowMaxTargets(uint value) { Charging_ThrowMaxTargets = value; }

        public byte AttackSequence { get; private set; }
        public void SetAttackSequence(byte value) { AttackSequence = value; }

        public int GoalChangeSpeed { get; private set; }
        public void SetGoalChangeSpeed(int value) { GoalChangeSpeed = value; }

        public string AttackEvent { get; private set; }
        public void SetAttackEvent(string value) { AttackEvent = value; }

        /// <summary>Behavior graph of the race's attack set.</summary>
        public string BehaviorGraph { get; private set; }
        public void SetBehaviorGraph(string value) { BehaviorGraph = value; }

        public List<Actor> CloseActors { get; private set; }
        public void SetCloseActors(List<Actor> value) { CloseActors = value; }

        /// <summary>Walking speed in units per second.</summary>
        public float MovementSpeed { get; private set; }

        public void SetMovementSpeed(float value) { MovementSpeed = value; }

        public float RunSpeed { get; private set; }

        public void SetRunSpeed(float value) { RunSpeed = value; }

        public float NaturalReach { get; private set; }
        public void SetNaturalReach(float value) { NaturalReach = value; }

        /// <summary>Standing height above the ground, scaled by the actor's scale.</summary>
        public float StandHeight { get; private set; }
        public void SetStandHeight(float value) { StandHeight = value; }

        /// <summary>Hover height above the terrain for floating species; 0 for grounded ones.</summary>
        public float HoverHeight { get; private set; }
        public void SetHoverHeight(float value) { HoverHeight = value; }
        public bool IsHoverInsect => HoverHeight > 0f;

        public float MinimumAttackDistance { get; private set; }
        public void SetMinimumAttackDistance(float value) { MinimumAttackDistance = value; }

        public float Perception { get; private set; }
        public void SetPerception(float value) { Perception = value; }

        public float FieldOfVision { get; private set; }
        public void SetFieldOfVision(float value) { FieldOfVision = value; }

        // Combat style multipliers
        public float OffensiveMult { get; private set; }
        public void SetOffensiveMult(float value) { OffensiveMult = value; }

        public float DefensiveMult { get; private set; }
        public void SetDefensiveMult(float value) { DefensiveMult = value; }

        public float GroupOffensiveMult { get; private set; }
        public void SetGroupOffensiveMult(float value) { GroupOffensiveMult = value; }

        public float EquipmentScoreMult_Melee { get; private set; }
        public void SetEquipmentScoreMult_Melee(float value) { EquipmentScoreMult_Melee = value; }

        public float EquipmentScoreMult_Magic { get; private set; }
        public void SetEquipmentScoreMult_Magic(float value) { EquipmentScoreMult_Magic = value; }

        public float EquipmentScoreMult_Ranged { get; private set; }
        public void SetEquipmentScoreMult_Ranged(float value) { EquipmentScoreMult_Ranged = value; }

        public float EquipmentScoreMult_Shout { get; private set; }
        public void SetEquipmentScoreMult_Shout(float value) { EquipmentScoreMult_Shout = value; }

        public float EquipmentScoreMult_Unarmed { get; private set; }
        public void SetEquipmentScoreMult_Unarmed(float value) { EquipmentScoreMult_Unarmed = value; }

        public float EquipmentScoreMult_Staff { get; private set; }
        public void SetEquipmentScoreMult_Staff(float value) { EquipmentScoreMult_Staff = value; }

        public float AvoidThreatChance { get; private set; }
        public void SetAvoidThreatChance(float value) { AvoidThreatChance = value; }

        public float DodgeThreatChance { get; private set; }
        public void SetDodgeThreatChance(float value) { DodgeThreatChance = value; }

        public float EvadeThreatChance { get; private set; }
        public void SetEvadeThreatChance(float value) { EvadeThreatChance = value; }

        public float AttackStageredMult { get; private set; }
        public void SetAttackStageredMult(float value) { AttackStageredMult = value; }

        public float PowerAttackStaggeredMult { get; private set; }
        public void SetPowerAttackStaggeredMult(float value) { PowerAttackStaggeredMult = value; }

        public float PowerAttackBlockingMult { get; private set; }
        public void SetPowerAttackBlockingMult(float value) { PowerAttackBlockingMult = value; }

        public float BashMult { get; private set; }
        public void SetBashMult(float value) { BashMult = value; }

        public float BashRecoiledMult { get; private set; }
        public void SetBashRecoiledMult(float value) { BashRecoiledMult = value; }

        public float BashAttackMult { get; private set; }
        public void SetBashAttackMult(float value) { BashAttackMult = value; }

        public float BashPowerAttackMult { get; private set; }
        public void SetBashPowerAttackMult(float value) { BashPowerAttackMult = value; }

        public float SpecialAttackMult { get; private set; }
        public void SetSpecialAttackMult(float value) { SpecialAttackMult = value; }

        public float BlockWhenStaggeredMult { get; private set; }
        public void SetBlockWhenStaggeredMult(float value) { BlockWhenStaggeredMult = value; }

        public float AttackWhenStaggeredMult { get; private set; }
        public void SetAttackWhenStaggeredMult(float value) { AttackWhenStaggeredMult = value; }

        public float CSRA_RangedAccuracyMult { get; private set; }
        public void SetCSRA_RangedAccuracyMult(float value) { CSRA_RangedAccuracyMult = value; }

        public float Dueling_CircleMult { get; private set; }
        public void SetDueling_CircleMult(float value) { Dueling_CircleMult = value; }

        public float Dueling_FallbackMult { get; private set; }
        public void SetDueling_FallbackMult(float value) { Dueling_FallbackMult = value; }

        public float Flanking_FlankDistance { get; private set; }
        public void SetFlanking_FlankDistance(float value) { Flanking_FlankDistance = value; }

        public float Flanking_StalkTime { get; private set; }
        public void SetFlanking_StalkTime(float value) { Flanking_StalkTime = value; }

        public float Charging_ChargeDistance { get; private set; }
        public void SetCharging_ChargeDistance(float value) { Charging_ChargeDistance = value; }

        public float Charging_ThrowProbability { get; private set; }
        public void SetCharging_ThrowProbability(float value) { Charging_ThrowProbability = value; }

        public float Charging_SprintFastProbability { get; private set; }
        public void SetCharging_SprintFastProbability(float value) { Charging_SprintFastProbability = value; }

        public float Charging_SideswipeProbability { get; private set; }
        public void SetCharging_SideswipeProbability(float value) { Charging_SideswipeProbability = value; }

        public float Charging_DisengageProbability { get; private set; }
        public void SetCharging_DisengageProbability(float value) { Charging_DisengageProbability = value; }

        public float Flanking_FlankVariance { get; private set; }
        public void SetFlanking_FlankVariance(float value) { Flanking_FlankVariance = value; }

        public float StrafeMult { get; private set; }
        public void SetStrafeMult(float value) { StrafeMult = value; }

        public float AdjustRangeMult { get; private set; }
        public void SetAdjustRangeMult(float value) { AdjustRangeMult = value; }

        public float CrouchMult { get; private set; }
        public void SetCrouchMult(float value) { CrouchMult = value; }

        public float WaitMult { get; private set; }
        public void SetWaitMult(float value) { WaitMult = value; }

        public float RangeMult { get; private set; }
        public void SetRangeMult(float value) { RangeMult = value; }

        // Cover
        public float CSCV_CoverSearchDistanceMult { get; private set; }
        public void SetCSCV_CoverSearchDistanceMult(float value) { CSCV_CoverSearchDistanceMult = value; }

        // Flight
        public float HoverChance { get; private set; }
        public void SetHoverChance(float value) { HoverChance = value; }

        public float DiveBombChance { get; private set; }
        public void SetDiveBombChance(float value) { DiveBombChance = value; }

        public float GroundAttackChance { get; private set; }
        public void SetGroundAttackChance(float value) { GroundAttackChance = value; }

        public float HoverTime { get; private set; }
        public void SetHoverTime(float value) { HoverTime = value; }

        public float GroundAttackTime { get; private set; }
        public void SetGroundAttackTime(float value) { GroundAttackTime = value; }

        public float PerchAttackChance { get; private set; }
        public void SetPerchAttackChance(float value) { PerchAttackChance = value; }

        public float PerchAttackTime { get; private set; }
        public void SetPerchAttackTime(float value) { PerchAttackTime = value; }

        public float FlyingAttackChance { get; private set; }
        public void SetFlyingAttackChance(float value) { FlyingAttackChance = value; }

        public float FlyingStrafeAttackAltitudeMin { get; private set; }
        public void SetFlyingStrafeAttackAltitudeMin(float value) { FlyingStrafeAttackAltitudeMin = value; }

        public float FlyingStrafeAttackAltitudeMax { get; private set; }
        public void SetFlyingStrafeAttackAltitudeMax(float value) { FlyingStrafeAttackAltitudeMax = value; }

        /// <summary>Idle chatter interval bounds in seconds.</summary>
        public float ChatterIdleMin { get; private set; }
        public void SetChatterIdleMin(float value) { ChatterIdleMin = value; }

        public float ChatterIdleMax { get; private set; }
        public void SetChatterIdleMax(float value) { ChatterIdleMax = value; }

        /// <summary>Movement values taken from the race data.</summary>
        public float DragSpeed { get; private set; }
        public void SetDragSpeed(float value) { DragSpeed = value; }

        public float MaxFlightRadius { get; private set; }
        public void SetMaxFlightRadius(float value) { MaxFlightRadius = value; }

        public float StrafeSpeed { get; private set; }
        public void SetStrafeSpeed(float value) { StrafeSpeed = value; }

        public float RoamRange { get; private set; }

        public void SetRoamRange(float value) { RoamRange = value; }

        public float ListeningRadius { get; private set; }
        public void SetListeningRadius(float value) { ListeningRadius = value; }

        public float Seeking { get; private set; }
        public void SetSeeking(float value) { Seeking = value; }

        public float WeaponRecoveryTime { get; private set; }
        public void SetWeaponRecoveryTime(float value) { WeaponRecoveryTime = value; }

        /// <summary>
        /// Candidate weapon classes for the random weapon ApplyRacialValues equips.
        /// </summary>
        public static WeaponClass[] WeaponClasses = new[] {
            WeaponClass.BigGun,
            WeaponClass.LongGun,
            WeaponClass.TwoHandMelee
        };

        /// <summary>
        /// Idle animation ids drawn at random for container rummaging.
        /// </summary>
        private static readonly uint[] RummageIdles = new uint[] { 1630175u, 400641u, 1464179u };

        /// <summary>Limb, hit chance, limb health.</summary>
        public static readonly (LimbType, float, float)[] LimbTable =
        {
            (LimbType.Torso, 0.4f, 60f),
            (LimbType.Head, 0.1f, 22f),
            (LimbType.LeftArm, 0.125f, 30f),
            (LimbType.RightArm, 0.125f, 30f),
            (LimbType.LeftLeg, 0.125f, 32f),
            (LimbType.RightLeg, 0.125f, 32f),
        };

        public float Intelligence { get; private set; }
        public void SetIntelligence(float value) { Intelligence = value; }

        /// <summary>
        /// Seconds between full AI think passes, derived from intelligence.
        /// </summary>
        public float ThinkInterval { get; private set; }
        public void SetThinkInterval(float value) { ThinkInterval = value; }

        public float NoiseReactionChance { get; private set; }
        public void SetNoiseReactionChance(float value) { NoiseReactionChance = value; }

        public float HomeReturnRadius { get; private set; }
        public void SetHomeReturnRadius(float value) { HomeReturnRadius = value; }

        public float SneakDetectionMult { get; private set; }
        public void SetSneakDetectionMult(float value) { SneakDetectionMult = value; }
        /// <summary>Body height above the local terrain for floating hover species; 0 = grounded.</summary>
        public float FloatUnits { get; private set; }
        public void SetFloatUnits(float value) { FloatUnits = value; }
    }
}
