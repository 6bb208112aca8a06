/*
 * Runs one NPC's combat: keeping and switching a target, choosing a weapon, closing to engage
 * range, issuing attacks, and handling morale, flight, burrowing, lunges, grenades and raids on
 * workshop structures. Tick checks a fixed order of branches and most of them return early, so one
 * behaviour owns the body per call. Timers are stored as absolute worldState.Timestamp values and
 * compared against the current timestamp, with 0 mostly meaning unset. The Target setter clears
 * cover, progress sampling, burrow and lunge state whenever the target really changes, so target
 * changes go through it rather than through _target.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.WorldSpaceSim.Geometry;
using Server76.Logic.WorldSpaceSim.Nav;
using Server76.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;
using WeaponTypes = Server76.Common.Common.WeaponTypes;
using FlyState = Server76.Common.Common.FlyState;
using GroupCombatReaction = Server76.Common.Common.GroupCombatReaction;
using Extensions = Server76.Common.Extensions;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.AI.Logic
{
    public class AICombat
    {
        /// <summary>
        /// The four behaviours an airborne NPC rotates between; TickFlight picks one by a weighted
        /// roll and keeps it until nextFlightDecisionTime passes.
        /// </summary>
        public enum FlightMode
        {
            Hover,
            FlyingAttack,
            Dive,
            Ground
        }

        /// <summary>
        /// Candidate animation event names tried in array order; the first one PlayAnimEvent
        /// accepts is played and the rest are skipped, so skeletons that use different spellings
        /// still animate.
        /// </summary>
        private static readonly string[] ReloadAnimEvents = { "reloadStart", "ReloadStart", "reload" };
        private static readonly string[] GrenadeAnimEvents = { "throwStart", "grenadeThrowStart", "attackStart" };
        private static readonly string[] LungeAnimEvents =
        {
            "JumpAttackStart",
            "jumpAttackStart",
            "leapAttackStart",
            "AttackJumpStart",
            "powerAttackStart"
        };

        /// <summary>
        /// Static, so it is shared by every AICombat instance: an unsupported condition function is
        /// logged once per process, and ResolveAttackConditionValue locks it because instances may
        /// resolve conditions concurrently.
        /// </summary>
        private static readonly HashSet<int> reportedConditionFunctions = new();

        // Attack condition function indices resolved by ResolveAttackConditionValue.
        private const int ConditionDistance = 1;
        private const int ConditionIsBaseNpc = 72;
        private const int ConditionHasKeyword = 560;
        private const int ConditionCurrentSpeed = 623;
        private const int ConditionLastAttack = 893;

        /// <summary>
        /// Backing field for Target; writing it directly bypasses the rejection and reset logic in
        /// the setter.
        /// </summary>
        private Actor _target;
        public Actor Target
        {
            get => _target;
            // A rejected actor returns before assignment, so the previous target stays in place
            // rather than being cleared.
            set
            {
                // Passive ghosts and protected escort targets are never taken as targets.
                if (value != null && (node.Actor.IsPassiveGhostTo(value) || node.IsProtectedEscortTarget(value)))
                    return;

                Actor oldTarget = _target;
                _target = value;
                // Reference comparison: assigning the same actor again leaves cover, progress
                // samples and targetAcquiredTime untouched, which is what lets Tick and escort
                // code reassign every frame.
                if (!ReferenceEquals(oldTarget, value))
                {
                    activeCover = null;
                    nextCoverEvalTime = 0;
                    // A breach target exists only because the old chase stalled, so it is dropped
                    // with the old target; otherwise just the stuck-progress samples restart for
                    // the new chase.
                    if (breachingStructure)
                        ClearStructureTarget();
                    else
                        ResetProgress();
                    // Burrow and lunge only make sense against a target, so losing the target
                    // surfaces a hidden burrower and stops a lunge in flight.
                    if (value == null)
                    {
                        CancelBurrow();
                        CancelLunge();
                    }

                    // Stamp when this encounter actually began — used to time the
                    // stalk delay. Only on acquiring a *new* target, so
                    // the timer survives per-frame re-assignment of the same Actor.
                    if (value != null)
                    {
                        targetAcquiredTime = node.Actor.worldState.Timestamp;
                        LastKnownPosition = value.Position;
                        node.SetLastSeekTime(node.Actor.worldState.Timestamp);
                    }

                    // Runs for both acquiring and dropping (value null), after all local state has
                    // been updated.
                    node.OnCombatTargetChanged(oldTarget, value);
                }
            }
        }

        /// <summary>
        /// Goes through the setter so the change cleanup runs; a null value is never refused by the
        /// passive-ghost or escort checks.
        /// </summary>
        internal void DropTarget()
        {
            Target = null;
        }

        /// <summary>
        /// Vector3.Zero means unknown: Tick, SearchForTarget and DropTargetInOtherLocation treat it
        /// as no position to chase.
        /// </summary>
        public Vector3 LastKnownPosition { get; private set; }
        public bool HasTarget => _target != null;

        /// <summary>True when morale is broken — fleeing or surrendered.</summary>
        public bool IsDisengaging => node.Actor.worldState.Timestamp < fleeUntil ||
                                     node.Actor.worldState.Timestamp < surrenderUntil;

        /// <summary>Where this NPC looks: the target while it is visible, otherwise its last
        /// known position. Null without a living target or while disengaging.</summary>
        public Vector3? FacingPoint
        {
            get
            {
                // Morale-broken NPCs face no point so the flee or surrender behaviour controls
                // rotation.
                if (IsDisengaging)
                    return null;
                // Visibility is taken from the detector's current VisibleActors set, so a target
                // that just left sight is faced at its last recorded position.
                return _target is { IsDead: false } target
                    ? (node.Detector.VisibleActors.Contains(target) ? target.Position : LastKnownPosition)
                    : null;
            }
        }

        /// <summary>
        /// Keys are animation event names, values the attack action ids returned with them by
        /// GetAttackAction; AddAttackEvents fills values with 0.
        /// </summary>
        public readonly Dictionary<string, uint> AttackEvents = new();
        public readonly Dictionary<string, uint> IdleEvents = new();
        /// <summary>
        /// Threat per attacker EntityId: RegisterThreat adds damage, TickStatusEffects decays it
        /// every 5 s, and AcquireTarget and RetargetByThreat rank targets by it.
        /// </summary>
        private readonly Dictionary<uint, float> threatTable = new();
        /// <summary>
        /// Kept in [0, 1] by TickStatusEffects; health loss drains it, time restores it, and at or
        /// below FleeCourageThreshold the NPC may flee or surrender.
        /// </summary>
        private float courage = 1.0f;
        private byte lastHealthPct = 100;

        /// <summary>
        /// Item1 is the inventory entry, Item2 the weapon data; Item2 null means the NPC fights
        /// with natural reach.
        /// </summary>
        private (InventoryItemNetworkData, WeaponAmmoMapModel) weapon;
        /// <summary>
        /// 0 means not yet resolved; Tick fills it on first use and weapon switches re-derive it.
        /// </summary>
        private float weaponRange;
        private uint nextWeaponSwitchTime;
        private CoverSpot? activeCover;
        private uint nextCoverEvalTime;

        /// <summary>
        /// Shots left in the current magazine; only ranged attacks decrement it, and reaching 0
        /// starts a reload.
        /// </summary>
        private int ammo = 8;
        /// <summary>
        /// Falls back to 8 when the weapon has no positive clip size, so a weapon without clip data
        /// still reloads periodically.
        /// </summary>
        private int CurrentClipSize =>
            weapon.Item2 is { ClipSize: > 0 } w ? w.ClipSize : 8;
        private uint CurrentReloadDelayMs =>
            weapon.Item2 is { NpcReloadDelayMs: > 0 } w ? w.NpcReloadDelayMs : ReloadDurationMs;

        /// <summary>
        /// Refills and ends any pending reload at once; used on weapon switches so a freshly
        /// equipped gun never starts empty.
        /// </summary>
        private void ReloadMagazine()
        {
            ammo = CurrentClipSize;
            reloadUntil = 0;
        }

        /// <summary>Resolve a weapon's NPC engagement distance. Ranged weapons with projectile
        /// data use the projectile range, capped at <see cref="MaxRangedEngage"/>.</summary>
        private static float WeaponReach(WeaponAmmoMapModel w)
        {
            if (w == null) return 0f;
            // Worked values: projectile range 0 gives 1024, range 3000 is capped to 2048, range
            // 800 stays 800; melee weapons, and ranged ones without projectile data, use
            // AttackRange unchanged.
            if (w.IsRangedWeapon() && w.ProjectileInfo != null)
            {
                float projRange = w.ProjectileInfo.Range;
                return MathF.Min(projRange > 0f ? projRange : RangedEngageFallback,
                    MaxRangedEngage);
            }
            return w.AttackRange;
        }

        /// <summary>True for a projectile that explodes.</summary>
        private static bool IsExplosiveWeapon(WeaponAmmoMapModel w) =>
            w != null && w.ProjectileInfo != null &&
            w.ProjectileInfo.ExplosionId != 0 && w.ProjectileInfo.ExplosionRadius > 0f;

        /// <summary>Minimum fire distance so an explosive weapon detonates clear of its owner.
        /// 0 for weapons that are safe at point-blank range.</summary>
        private static float WeaponMinRange(WeaponAmmoMapModel w)
        {
            if (!IsExplosiveWeapon(w))
                return 0f;

            // Example: splash radius 200 gives 200 × 1.4 + 160 = 440 units minimum fire distance.
            return w.ProjectileInfo.ExplosionRadius * ExplosiveStandoffMult + ExplosiveStandoffMargin;
        }

        /// <summary>The Grafton monster mixes melee and ranged attacks.</summary>
        private bool IsGraftonMonster =>
            node.Actor.Race == FormIndexLists.RaceList.HpGraftonMonsterRace;

        /// <summary>How long a flyer holds on the ground
        /// (<see cref="AINode.GroundAttackTime"/> scales a 12s base, floored at 12s).</summary>
        private float GroundPhaseSeconds => MathF.Max(MinimumGroundSeconds, node.GroundAttackTime * MinimumGroundSeconds);

        /// <summary>True while a grounded flyer is still inside its ground phase.</summary>
        internal bool HoldingFlightGroundPhase => !node.IsFlying && node.Actor.worldState.Timestamp < groundedUntil;

        /// <summary>Resets a flyer's flight-side state to its takeoff phase.</summary>
        internal void BeginFlightPhase()
        {
            // Takeoff lasts 1200 ms and the NPC then stays airborne at least 20 s; zeroing
            // nextFlightDecisionTime forces a fresh mode pick on the next flight tick.
            takeoffCompleteTime = node.Actor.worldState.Timestamp + TakeoffDurationMs;
            airborneUntil = takeoffCompleteTime + MinimumFlightMs;
            nextFlightDecisionTime = 0;
        }

        /// <summary>Keeps a landed flyer on the ground for a full ground phase.</summary>
        internal void BeginGroundPhase()
        {
            // Zeroing the flight timers makes the next liftoff start clean; TickFlight sets
            // airborneUntil again when it finds it 0.
            groundedUntil = node.Actor.worldState.Timestamp + (uint)(GroundPhaseSeconds * 1000);
            takeoffCompleteTime = 0;
            airborneUntil = 0;
        }

        /// <summary>
        /// Supplied through SetAttackSet; null or empty means GetAttackAction falls back to the
        /// name-based AttackEvents lookup.
        /// </summary>
        private RaceAttackSet attackSet;
        /// <summary>
        /// Read by the last-attack condition so authored attacks can chain on the previous one.
        /// </summary>
        private string lastAttackEvent;
        /// <summary>
        /// Structure raid tuning: free raids search 1600 units around the NPC every 1.5 s plus
        /// jitter, ranged fire at structures caps at 1500, and a structure that cannot be reached
        /// is skipped for 20 s.
        /// </summary>
        private const float StructureAcquireRadius = 1600f;
        private const float BreachSearchRadius = 400f;
        private const uint StructureScanIntervalMs = 1500;
        private const float MaxStructureFireRange = 1500f;
        /// <summary>
        /// Progress sampling: the distance to a goal is sampled once per second and must shrink by
        /// at least 48 units within 3 s or the chase counts as stuck.
        /// </summary>
        private const uint ProgressSampleMs = 1000;
        private const uint StuckAfterMs = 3000;
        private const float ProgressMinGain = 48f;
        private const uint UnreachableStructureMs = 20_000;

        /// <summary>
        /// Ready-at timestamps per authored attack event; case-insensitive, so event names
        /// differing only in case share one cooldown.
        /// </summary>
        private readonly Dictionary<string, ulong> attackCooldowns =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Best distance reached toward the current goal and when it was reached; progressBestTime
        /// 0 means no sample has been taken yet.
        /// </summary>
        private float progressBestDist = float.MaxValue;
        private uint progressBestTime;
        private uint nextProgressSample;

        /// <summary>
        /// Structure EntityId mapped to the timestamp until which it is skipped as unreachable.
        /// </summary>
        private readonly Dictionary<uint, uint> unreachableStructures = new();
        private TesObject structureTarget;
        /// <summary>
        /// True when the structure was picked because a chase stalled (TryBreachToward); false for
        /// a free raid started by TickStructureRaid with no target.
        /// </summary>
        private bool breachingStructure;
        /// <summary>
        /// Mirrors the last value sent to SetSneaking so SetCrouch sends only changes.
        /// </summary>
        private bool crouching;
        private uint nextStructureScan;

        private readonly AINode node;
        /// <summary>
        /// Timestamps in milliseconds: nextManeuverTime gates how often a maneuver is rolled,
        /// maneuverUntil blocks attacks while a committed move runs.
        /// </summary>
        private uint nextManeuverTime;
        private uint maneuverUntil;
        private uint nextThreatReactTime;

        /// <summary>
        /// Flight timers: takeoffCompleteTime holds the takeoff wait, groundedUntil the ground
        /// phase, airborneUntil the earliest time a ground attack mode may be picked.
        /// </summary>
        private uint nextFlightDecisionTime;
        private uint takeoffCompleteTime;
        private uint groundedUntil;
        private uint airborneUntil;
        private uint graftonRangedReadyAt;
        private uint targetAcquiredTime;
        private FlightMode flightMode = FlightMode.Hover;
        private uint nextBurrowTime;
        private uint burrowEmergeTime;
        private uint nextLungeTime;
        private bool lungeActive;
        /// <summary>
        /// Seconds until the next diagnostic log line in Tick, so the line is written about once
        /// per second.
        /// </summary>
        private float meleeDiagTime;
        private uint nextThreatDecay;
        private uint nextTargetEval;
        private uint fleeUntil;
        /// <summary>
        /// Also scales the crippled-arm skip chance in IssueAttack and is the courage lost per ally
        /// death seen.
        /// </summary>
        private const float FleeCourageThreshold = 0.25f;
        private const uint FleeDurationMs = 8000;
        private uint reloadUntil;
        private const int DefaultClipSize = 8;
        private const uint ReloadDurationMs = 2200;
        private uint nextGrenadeTime;
        private const uint GrenadeCooldownMs = 18000;
        private const float GrenadeMinRange = 400f;
        private const float GrenadeMaxRange = 1600f;
        private bool wounded;
        private bool enraged;
        private uint surrenderUntil;
        private uint postureUntil;
        /// <summary>
        /// Percentages from GetHealthPercentage: below 12 the NPC is wounded once, below 30 a large
        /// actor enrages once.
        /// </summary>
        private const byte WoundedHealthPct = 12;
        private const byte EnrageHealthPct = 30;
        private const float EnrageMinScale = 1.25f;
        /// <summary>
        /// How long after the target was last seen a low-intelligence NPC keeps tracking its true
        /// position.
        /// </summary>
        private const uint ScentTrackMs = 10_000;
        // Lower bound for the engage range, so an NPC never closes to zero distance.
        private const float MeleeEngageFloor = 96f;

        // Upper bound for a ranged weapon's projectile range.
        private const float MaxRangedEngage = 2048f;

        // Engage range used when a ranged weapon has no authored projectile range.
        private const float RangedEngageFallback = 1024f;

        /// <summary>An explosive weapon must detonate outside its own splash radius, with a
        /// margin for the target backing off and the NPC's reaction step.</summary>
        private const float ExplosiveStandoffMult = 1.4f;
        private const float ExplosiveStandoffMargin = 160f;

        /// <summary>
        /// Burrowing is tried only at 600+ units, succeeds on half the rolls, keeps the NPC hidden
        /// 1.5 s and then waits 12 s.
        /// </summary>
        private const float BurrowMinRange = 600f;
        private const uint BurrowCooldownMs = 12_000;
        private const uint BurrowUnderMs = 1500;
        private const float BurrowChance = 0.5f;

        /// <summary>
        /// A lunge needs 300 to 1400 units of distance, at most 400 units of climb, and then waits
        /// 7 s; it runs at 1.1 × run speed.
        /// </summary>
        private const float LungeMinRange = 300f;
        private const float LungeMaxRange = 1400f;
        private const float LungeMaxRise = 400f;
        private const uint LungeCooldownMs = 7000;
        private const float LungeSpeedMult = 1.1f;

        /// <summary>
        /// 600 units of headroom are needed to take off but only 96 to stay up, so a flyer near a
        /// low ceiling does not flip between landing and launching.
        /// </summary>
        private const float FlightCeilingClearance = 600f;
        private const float AirborneCeilingClearance = 96f;
        private const uint TakeoffDurationMs = 1200;
        private const uint MinimumFlightMs = 20_000;

        private const float MinimumGroundSeconds = 12f;
        private const uint GraftonRangedCooldownMs = 8000;

        /// <summary>
        /// Seconds between maneuver rolls before WaitMult scaling; each committed move then blocks
        /// attacks for 600 ms.
        /// </summary>
        private const float ManeuverBaseWait = 1.5f;
        private const uint ManeuverCommitMs = 600;
        private const float FlankConeRadians = 0.7f;
        private const float HoverArrival = 256f;
        private const uint SearchTimeoutMs = 30_000;
        private const uint WeaponSwitchCooldownMs = 3000;
        /// <summary>
        /// Melee is kept until the target is beyond 1.6 × its reach; a ranged weapon is kept unless
        /// the target is inside 0.9 × the best melee reach.
        /// </summary>
        private const float MeleeKeepFactor = 1.6f;
        private const float MeleeTakeFactor = 0.9f;
        /// <summary>
        /// Weapon score bonuses: ranged +10000, melee in reach +12000, melee out of reach −5000;
        /// ScoreWeapon also charges −15000 for an explosive inside its minimum range.
        /// </summary>
        private const float RangedPreferenceBonus = 10000f;
        private const float OutOfReachPenalty = 5000f;
        private const float MeleeInReachBonus = 12000f;
        /// <summary>
        /// Health percentage under which a melee NPC seeks cover, before DefensiveMult scaling.
        /// </summary>
        private const byte LowHealthCoverPercent = 50;
        private const uint CoverReevalCooldownMs = 4000;
        private const float CoverSearchRadius = 2048f;
        private const float CoverArrivalDistance = 96f;

        public AICombat(AINode node)
        {
            this.node = node;
        }

        /// <summary>
        /// The order of checks below sets priority: status effects, target acquisition, dead
        /// targets, flee, surrender, burrow, lunge, then visible-target combat or search.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // Disabled or dead NPCs do nothing here, including no courage or threat decay.
            if (node.Actor.Disabled || node.Actor.IsDead)
                return;

            // Landing footwork owns the body until it settles.
            if (node.Walker.IsLanding)
                return;

            // Destination-first NPCs run the simpler escort combat and never acquire, search or
            // raid.
            if (node.PrioritizeDestination)
            {
                TickEscortCombat();
                return;
            }

            // A target never outlives a move to another location.
            if (DropTargetInOtherLocation())
                return;

            // Resolved lazily before the aggression check so StopIfTargetInReach has a reach even
            // for passive NPCs; without weapon data natural reach is used, e.g. NaturalReach 0 and
            // scale 2 give 128 × 2 = 256.
            if (weaponRange == 0)
            {
                weapon = node.Actor.Inventory.GetEquippedWeapon();
                weaponRange = weapon.Item2 != null
                    ? WeaponReach(weapon.Item2)
                    : (node.NaturalReach > 0f ? node.NaturalReach : 128f) * MathF.Max(1f, node.Actor.Scale);
            }

            // Non-aggressive NPCs skip morale, reload completion and threat decay as well as
            // targeting.
            if (!node.Aggression)
                return;

            var now = node.Actor.worldState.Timestamp;
            // Runs before the target branches so a flee or surrender triggered this tick takes
            // effect below.
            TickStatusEffects(now, deltaTime);

            // Acquisition uses the whole call: even when a target is found, fighting starts on the
            // next Tick.
            if (Target == null)
            {
                AcquireTarget();
                if (Target == null)
                {
                    TickStructureRaid(now);
                    return;
                }

                // A real target outranks structure raiding.
                ClearStructureTarget();
                return;
            }

            // A free raid is abandoned once there is a real target; a breach raid survives because
            // it serves the chase.
            if (structureTarget != null && !breachingStructure)
                ClearStructureTarget();

            // Only a dead target leaves a position to scavenge; a disabled one yields
            // Vector3.Zero, and scavenging follows on 60% of deaths.
            if (Target.IsDead || Target.Disabled)
            {
                var deathPos = Target.IsDead ? Target.Position : System.Numerics.Vector3.Zero;
                GiveUp(Target);
                if (deathPos != System.Numerics.Vector3.Zero &&
                    MersenneRandom.Random(0.0f, 1.0f) < 0.6f)
                {
                    node.StartScavenge(deathPos);
                }
                return;
            }

            // FleeFrom is reissued only once the previous flee goal is used up, so the flee path
            // is not restarted every frame.
            if (now < fleeUntil)
            {
                if (!node.Walker.HasGoal)
                    node.Walker.FleeFrom(Target.Position, 1200f);
                return;
            }

            // A surrendered NPC only keeps facing the target until the surrender ends or damage
            // breaks it in RegisterThreat.
            if (now < surrenderUntil)
            {
                node.Actor.SetRotation(Extensions.LookAt(node.Actor.Position, Target.Position));
                return;
            }

            // Burrow and lunge own the body until they finish; nothing else runs meanwhile.
            if (burrowEmergeTime != 0)
            {
                TickBurrow();
                return;
            }

            if (lungeActive)
            {
                TickLunge();
                return;
            }

            // Faces the position stored on an earlier call; it is refreshed just below when the
            // target is visible.
            node.Actor.SetRotation(Extensions.LookAt(node.Actor.Position, LastKnownPosition));
            if (node.Detector.VisibleActors.Contains(Target))
            {
                LastKnownPosition = Target.Position;
                node.SetLastSeekTime(node.Actor.worldState.Timestamp);
                // Seeing the target clears the search countdown that SearchForTarget shows.
                node.SetSeeking(0);

                // The taunt posture from AcquireTarget blocks everything else, including
                // retargeting, until it ends.
                if (now < postureUntil)
                    return;

                // Threat-based retargeting runs at most every 3 s.
                if (now >= nextTargetEval)
                {
                    nextTargetEval = now + 3000;
                    RetargetByThreat();
                }

                var distance = System.Numerics.Vector3.Distance(node.Actor.Position, Target.Position);

                // Flyers use TickFlight, which does its own weapon choice through TryEquipRanged
                // and TryEquipMelee.
                if (node.CanFly)
                {
                    TickFlight(distance);
                    return;
                }

                SelectWeapon(distance);
                var ranged = weapon.Item2 != null && weapon.Item2.IsRangedWeapon();
                var minRange = ranged ? WeaponMinRange(weapon.Item2) : 0f;

                // During a ranged reload the NPC only crouches; melee weapons never wait on
                // reloadUntil.
                if (ranged && now < reloadUntil)
                {
                    SetCrouch(true);
                    return;
                }

                // Example: ranged weaponRange 1024 with RangeMult 1.5 gives 1536; a melee reach of
                // 64 is raised to the 96 floor.
                var engageRange =
                    ranged ? MathF.Max(weaponRange * node.GetMult(node.RangeMult, 1f), MeleeEngageFloor) :
                    MathF.Max(weaponRange, MeleeEngageFloor);

                var inRange = InEngageRange(engageRange, ranged);

                // Diagnostic line about once per second; horiz and dz expose why a melee NPC is or
                // is not in range.
                meleeDiagTime -= deltaTime;
                if (meleeDiagTime <= 0f)
                {
                    meleeDiagTime = 1.0f;
                    var delta = Target.Position - node.Actor.Position;
                    var horiz = MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                    AILog.Write(
                        "[AICombat] {0} dist={1:0} horiz={2:0} dz={3:0} weaponRange={4:0} engageRange={5:0} scale={6:0.00} inRange={7} ranged={8} hasGoal={9} run={10:0}",
                        TypeHelpers.ToHex(node.Actor.EntityId),
                        distance, horiz, delta.Z, weaponRange, engageRange,
                        node.Actor.Scale, inRange, ranged, node.Walker.HasGoal, node.RunSpeed);
                }

                // In range: drop a breach raid, keep explosives at standoff, pick cover or a
                // maneuver, then attack unless a maneuver is still committed.
                if (inRange)
                {
                    if (breachingStructure)
                        ClearStructureTarget();

                    // Example: a splash-radius-200 weapon with the target at 300 units is inside
                    // 440, so the NPC backs off instead of firing.
                    if (ranged && minRange > 0f && distance < minRange)
                    {
                        // Never fire an explosive projectile inside its own splash radius.
                        BackOffFromTarget(minRange);
                        return;
                    }

                    // MoveToCover returns true only while walking toward cover; at the cover or
                    // with none found it falls through to the attack, and no ranged or melee
                    // maneuver is rolled on this branch.
                    if (ShouldUseCover())
                    {
                        if (MoveToCover(Target))
                            return;
                    }
                    else if (ranged)
                        RangedManeuver(distance, engageRange);
                    else
                    {
                        SetCrouch(false);
                        MeleeManeuver();
                    }

                    // A sidestep or retreat issued this tick or recently keeps the NPC moving for
                    // 600 ms before it may attack.
                    if (node.Actor.worldState.Timestamp < maneuverUntil)
                        return;

                    IssueAttack();
                    return;
                }

                // Out of range, crouching and cover are dropped so the NPC moves upright.
                SetCrouch(false);
                activeCover = null;

                // Gap closers are tried in order lunge, burrow, grenade, structure breach, then a
                // plain approach; the first that commits ends the tick.
                if (TryLunge(distance))
                    return;

                if (TryBurrow(distance))
                    return;

                if (TryThrowGrenade(Target.Position, distance))
                    return;

                if (TryBreachToward(now, Target.Position, ranged))
                    return;

                ApproachTarget(distance, ranged);
                return;
            }

            // Target not visible: a ground NPC with a known last position may still breach toward
            // it before searching.
            var failRanged = weapon.Item2 != null && weapon.Item2.IsRangedWeapon();
            if (!node.IsFlying &&
                LastKnownPosition != System.Numerics.Vector3.Zero &&
                TryBreachToward(now, LastKnownPosition, failRanged))
            {
                return;
            }

            SearchForTarget();
        }

        /// <summary>Escort combat. Re-picks the nearest aggressive visible actor each frame,
        /// drops the target once it is unavailable or lost, and attacks it whenever the
        /// current weapon's engage range is met.</summary>
        private void TickEscortCombat()
        {
            // This path skips TickStatusEffects, so reload completion is checked here.
            if (reloadUntil != 0 && node.Actor.worldState.Timestamp >= reloadUntil)
                ReloadMagazine();

            if (!node.Aggression)
            {
                DropTarget();
                return;
            }

            // The invalidated target is cleared first, though the re-pick below overwrites Target
            // anyway.
            if (!IsAvailableTarget(Target) || !node.Actor.IsAggressiveTo(Target) ||
                !node.Detector.VisibleActors.Contains(Target))
            {
                Target = null;
            }

            // Re-picks the nearest valid aggressor every call; the setter ignores re-picking the
            // same actor, so only a real switch triggers the change handling.
            Target = node.Detector.VisibleActors
                .Where((Actor actor) => IsAvailableTarget(actor) && node.Actor.IsAggressiveTo(actor))
                .OrderBy((Actor actor) => System.Numerics.Vector3.DistanceSquared(node.Actor.Position, actor.Position))
                .FirstOrDefault();

            if (Target == null)
                return;

            var distance = System.Numerics.Vector3.Distance(node.Actor.Position, Target.Position);
            SelectWeapon(distance);
            var ranged = weapon.Item2 != null && weapon.Item2.IsRangedWeapon();
            // Reach is recomputed from the selected weapon instead of trusting the cached
            // weaponRange.
            var weaponReach = weapon.Item2 != null
                ? WeaponReach(weapon.Item2)
                : (node.NaturalReach > 0f ? node.NaturalReach : 128f) * MathF.Max(1f, node.Actor.Scale);

            var engageRange = MathF.Max(
                ranged ? weaponReach * node.GetMult(node.RangeMult, 1f) : weaponReach,
                MeleeEngageFloor);

            // Explosive weapons hold fire inside their minimum range; preserveMovement keeps the
            // escort walking while attacking.
            if (InEngageRange(engageRange, ranged) &&
                (!ranged || distance >= WeaponMinRange(weapon.Item2)))
            {
                IssueAttack(true);
            }
        }

        private void IssueAttack(bool preserveMovement = false)
        {
            var ranged = weapon.Item2?.IsRangedWeapon() ?? false;
            var now = node.Actor.worldState.Timestamp;

            if (ranged)
            {
                // Gates checked in order: ranged reload, the IsGraftonMonster ranged cooldown, the
                // node's attack delay, then a pending attack timer; any one cancels this attack.
                if (now < reloadUntil ||
                    (IsGraftonMonster && now < graftonRangedReadyAt))
                {
                    return;
                }
            }

            // CurrentAttackDelay is compared as a timestamp: 0 means no delay, otherwise attacks
            // wait until now passes it.
            var attackDelay = node.CurrentAttackDelay;
            if (attackDelay != 0 && now <= attackDelay)
                return;

            // A nonzero AttackTimerId means an earlier attack is still running.
            if (node.AttackTimerId != 0)
                return;

            if (!preserveMovement && node.Walker.HasGoal)
                node.Walker.StopWalking();

            node.Actor.SetRotation(Extensions.LookAt(node.Actor.Position, Target.Position));

            // Chance to skip the attack is 0.25 × CrippledArms: 1 crippled arm gives 25%, 2 give
            // 50%, 4 or more always skip.
            var cripple = node.CrippledArms;
            if (cripple > 0 && MersenneRandom.Random(0.0f, 1.0f) < FleeCourageThreshold * cripple)
            {
                return;
            }

            // GetAttackAction may record an authored attack's cooldown and set the node's current
            // attack as a side effect.
            var (attackAct, attackAction) = GetAttackAction();
            node.SetAttackEvent(attackAct ?? "");
            node.SetAttackAction(attackAction);
            node.CallAction(AINodeActions.Attack, Target);

            // The ranged cooldown starts only if the attack call changed CurrentAttackDelay, which
            // is taken as the attack having gone through.
            if (ranged && IsGraftonMonster && node.CurrentAttackDelay != attackDelay)
                graftonRangedReadyAt = now + GraftonRangedCooldownMs;

            if (ranged)
            {
                // Each ranged attack spends one round; at 0 a reload of the weapon's NPC reload
                // delay (2200 ms default) starts, ended by TickStatusEffects or TickEscortCombat.
                if (--ammo <= 0)
                {
                    reloadUntil = node.Actor.worldState.Timestamp + CurrentReloadDelayMs;
                    foreach (var ev in ReloadAnimEvents)
                    {
                        if (node.Actor.PlayAnimEvent(ev))
                            break;
                    }
                }
            }
        }

        private void RangedManeuver(float distance, float engageRange)
        {
            // Re-rolled on every call, before the maneuver gate; with CrouchMult 1 the NPC
            // crouches about half the time, and SetCrouch sends only changes.
            SetCrouch(MersenneRandom.Random(0f, 1f) < node.CrouchMult * 0.5f);

            var now = node.Actor.worldState.Timestamp;
            if (now < nextManeuverTime)
                return;

            // Example: WaitMult 2 gives 1.5 × 2 × 1000 = 3000 ms before the next maneuver roll.
            nextManeuverTime = now + (uint)(ManeuverBaseWait * node.GetMult(node.WaitMult, 1f) * 1000);

            var adjust = node.GetMult(node.AdjustRangeMult, 1f);
            // Too close: with chance AdjustRangeMult the NPC retreats 0.6 × engageRange, e.g.
            // engageRange 1000 and distance 400 move it 600 units straight away from the target.
            if (distance < engageRange * 0.5f && MersenneRandom.Random(0.0f, 1.0f) < adjust)
            {
                var away = RetreatDirection(node.Actor.Position - Target.Position);
                node.Walker.SetGoalPosition(node.Actor.Position + away * (engageRange * 0.6f), true, false);
                maneuverUntil = now + ManeuverCommitMs;
                return;
            }

            var strafe = node.StrafeMult;
            if (strafe > 0f && MersenneRandom.Random(0.0f, 1.0f) < strafe)
            {
                // Strafe distance is 256 × clamp(StrafeMult, 0.5, 2): StrafeMult 0.3 strafes on
                // 30% of rolls by 128 units.
                node.Walker.SetGoalPosition(
                    node.Actor.Position + Sidestep() * (HoverArrival * Math.Clamp(strafe, 0.5f, 2.0f)));
                maneuverUntil = now + ManeuverCommitMs;
            }
        }

        /// <summary>Back off from a target that sits inside the weapon's minimum fire
        /// distance.</summary>
        private void BackOffFromTarget(float safeRange)
        {
            SetCrouch(false);
            var away = node.Actor.Position - Target.Position;
            away.Z = 0;
            // A target on top of the NPC gives no away direction, so a random perpendicular is
            // used instead.
            away = away.LengthSquared() > 1f ? System.Numerics.Vector3.Normalize(away) : Sidestep();
            // Measured from the target, not the NPC: with safeRange 440 the goal is 506 units from
            // the target.
            var goal = Target.Position + away * (safeRange * 1.15f);
            // A NaN height means no ground was found, and the ungrounded goal is kept.
            var groundedGoal = node.Actor.worldState.WorldSim.SetHeight(goal, node.Actor.LocationId);
            if (!float.IsNaN(groundedGoal.Z))
                goal = groundedGoal;
            node.Walker.SetGoalPosition(goal);
            maneuverUntil = node.Actor.worldState.Timestamp + ManeuverCommitMs;
        }

        private void MeleeManeuver()
        {
            var now = node.Actor.worldState.Timestamp;
            if (now < nextManeuverTime)
                return;

            nextManeuverTime = now + (uint)(ManeuverBaseWait * node.GetMult(node.WaitMult, 1f) * 1000);

            var fallback = node.Dueling_FallbackMult;
            var circle = node.Dueling_CircleMult;
            var roll = MersenneRandom.Random(0.0f, 1.0f);
            // One roll split into bands: below fallback retreats 192 units, below fallback +
            // circle sidesteps 192, otherwise stays; e.g. fallback 0.2, circle 0.3 and roll 0.35
            // sidestep.
            if (roll < fallback)
            {
                var away = RetreatDirection(node.Actor.Position - Target.Position);
                node.Walker.SetGoalPosition(node.Actor.Position + away * 192f, true, false);
                maneuverUntil = now + ManeuverCommitMs;
            }
            else if (roll < fallback + circle)
            {
                node.Walker.SetGoalPosition(
                    node.Actor.Position + Sidestep() * 192f,
                    true,
                    false);
                maneuverUntil = now + ManeuverCommitMs;
            }
        }

        private void ApproachTarget(float distance, bool ranged)
        {
            // Ranged NPCs walk straight at the target; StopIfTargetInReach ends the walk once in
            // engage range.
            if (ranged)
            {
                node.Walker.SetGoalPosition(Target.Position, true, true, null, true);
                return;
            }

            // Stalk archetype: within Flanking_StalkTime seconds of acquiring the
            // target the NPC does not charge straight in.
            var now = node.Actor.worldState.Timestamp;
            var stalk = node.Flanking_StalkTime;
            // Example: Flanking_StalkTime 5 means stalking for 5000 ms after targetAcquiredTime;
            // stalking passes false as the walker's third argument below.
            var stalking = stalk > 0f && (now - targetAcquiredTime) < stalk * 1000f;

            // Charging archetype: target already inside its charge range — head
            // straight at it rather than for the flank point.
            var charge = node.Charging_ChargeDistance;
            // Charging overrides flanking only after the stalk window has passed.
            var charging = !stalking && charge > 0f && distance <= charge;

            // Without a flank distance the NPC heads straight for the target.
            var approach = Target.Position;
            var flank = node.Flanking_FlankDistance;
            if (!charging && flank > 0f)
            {
                // Bearing from target to NPC, in the horizontal plane.
                var awayFromTarget = node.Actor.Position - Target.Position;
                awayFromTarget.Z = 0f;
                // Atan2(X, Y) measures the bearing from the +Y axis, matched by the Sin and Cos
                // pair used to rebuild the direction.
                var baseAngle = awayFromTarget.LengthSquared() > 1f
                    ? MathF.Atan2(awayFromTarget.X, awayFromTarget.Y)
                    : MersenneRandom.Random(0f, MathF.PI * 2f);
                // EntityId % 5 gives 0..4, mapped to −1, −0.5, 0, 0.5, 1, so NPCs fan out up to
                // ±0.7 rad around the bearing; e.g. id 7 gives 2 and spread 0.
                var spread = ((int)(node.Actor.EntityId % 5) - 2) / 2f; // -1..1
                var angle = baseAngle + spread * FlankConeRadians;
                var direction = new System.Numerics.Vector3(MathF.Sin(angle), MathF.Cos(angle), 0f);
                var variance = node.Flanking_FlankVariance;
                // Stand-off from the target is flank minus a random variance, never under 96:
                // flank 500 with variance 100 lands 400 to 500 units out.
                approach = Target.Position + direction *
                           MathF.Max(MeleeEngageFloor, flank - MersenneRandom.Random(0f, variance));
            }

            // Snaps the approach point to ground; a NaN height leaves it as computed.
            var grounded = node.Actor.worldState.WorldSim.SetHeight(approach, node.Actor.LocationId);
            if (!float.IsNaN(grounded.Z))
                approach = grounded;

            node.Walker.SetGoalPosition(approach, true, !stalking, null, true);
        }

        /// <summary>Stops a combat approach once the visible target is within engage range.</summary>
        public void StopIfTargetInReach()
        {
            // Each guard below skips the stop in a case where another branch owns movement or the
            // target is not a valid visible one.
            if (node.PrioritizeDestination) return;
            if (_target == null || _target.IsDead || _target.Disabled)
                return;

            if (!node.Walker.HasGoal || !node.Walker.IsCombatApproach || IsDisengaging)
                return;

            if (!node.Detector.VisibleActors.Contains(_target))
                return;

            if (node.CanFly || lungeActive || node.Walker.IsLunging)
                return;

            if (node.Actor.worldState.Timestamp < maneuverUntil)
                return;

            // Uses the cached weaponRange, falling back to the 96 floor before it has been
            // resolved.
            var weaponReach = weaponRange > 0 ? weaponRange : MeleeEngageFloor;

            var ranged = weapon.Item2 != null && weapon.Item2.IsRangedWeapon();
            var engageRange = MathF.Max(
                ranged ? weaponReach * node.GetMult(node.RangeMult, 1f) : weaponReach,
                MeleeEngageFloor);

            if (InEngageRange(engageRange, ranged))
                node.Walker.StopWalking();
        }

        /// <summary>Engage-range test: straight-line distance for ranged weapons; separate
        /// horizontal distance and scaled height checks for melee.</summary>
        private bool InEngageRange(float engageRange, bool ranged)
        {
            var delta = Target.Position - node.Actor.Position;
            if (ranged)
                return delta.Length() <= engageRange;

            // Melee ignores height for the horizontal test, so a target on a ledge right above is
            // still in reach horizontally.
            var horizDist = MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            var vz = MathF.Abs(delta.Z);
            // Vertical allowance grows with scale: scale 1.5 allows 224 × 1.5 = 336 units of
            // height difference.
            return horizDist <= engageRange &&
                vz <= 224f * MathF.Max(1f, node.Actor.Scale);
        }

        private bool TryBurrow(float distance)
        {
            if (!node.CanBurrow)
                return false;

            var now = node.Actor.worldState.Timestamp;
            if (now < nextBurrowTime || distance < BurrowMinRange)
                return false;

            // A failed roll costs only 2 s, not the full 12 s cooldown.
            if (MersenneRandom.Random(0.0f, 1.0f) > BurrowChance)
            {
                nextBurrowTime = now + 2000;
                return false;
            }

            if (node.Walker.HasGoal)
                node.Walker.StopWalking();

            // The NPC is flagged hidden for 1500 ms; TickBurrow then moves it next to the target.
            node.Actor.PlayIdleAnim(node.BurrowAction);
            SetBurrowHidden(true);
            burrowEmergeTime = now + BurrowUnderMs;
            nextBurrowTime = now + BurrowCooldownMs;
            return true;
        }

        private bool TryLunge(float distance)
        {
            if (!node.CanLunge)
                return false;

            var now = node.Actor.worldState.Timestamp;
            if (now < nextLungeTime || distance < LungeMinRange || distance > LungeMaxRange)
                return false;

            var from = node.Actor.Position;
            var toTarget = Target.Position;
            var sim = node.Actor.worldState.WorldSim;
            var cell = node.Actor.LocationId;
            if (!sim.LineOfSight(from, cell, toTarget))
                return false;

            var flat = new System.Numerics.Vector3(toTarget.X - from.X, toTarget.Y - from.Y, 0);
            if (flat.Length() < 1f)
                return false;

            var dir = System.Numerics.Vector3.Normalize(flat);
            // Stops 0.6 × max(weaponRange, 96) short of the target: weaponRange 200 lands 120
            // units short.
            var stopShort = MathF.Max(weaponRange, MeleeEngageFloor);
            var destination = toTarget - dir * (stopShort * 0.6f);

            destination = sim.SetHeight(destination, cell);
            if (float.IsNaN(destination.Z) || !sim.IsValidPosition(destination, cell))
                return false;

            // Only upward rise is limited; lunging down onto lower ground is allowed.
            if (destination.Z - from.Z > LungeMaxRise)
                return false;

            if (!node.Walker.IsLungePathClear(destination))
                return false;

            node.Actor.SetRotation(Server76.Common.Extensions.LookAt(from, toTarget));

            foreach (var ev in LungeAnimEvents)
            {
                if (node.Actor.PlayAnimEvent(ev))
                    break;
            }

            // Without a run speed, twice the walk speed is used before the 1.1 lunge multiplier.
            var speed = node.RunSpeed;
            if (speed <= 0f)
                speed = node.MovementSpeed * 2f;

            node.Walker.Lunge(destination, speed * LungeSpeedMult);
            // Makes Tick hand control to TickLunge until the walker reports the lunge finished.
            lungeActive = true;
            nextLungeTime = now + LungeCooldownMs;
            return true;
        }

        /// <summary>Keeps facing the target during a lunge, then plays the swing sound and
        /// attacks once it ends.</summary>
        private void TickLunge()
        {
            if (node.Walker.IsLunging)
            {
                node.Actor.SetRotation(Extensions.LookAt(node.Actor.Position, Target.Position));
                return;
            }

            lungeActive = false;
            LastKnownPosition = Target.Position;
            node.Actor.SetRotation(Extensions.LookAt(node.Actor.Position, Target.Position));
            // The swing sound goes to everyone within 4096 units of the landing point, then the
            // attack goes through the normal IssueAttack gates.
            node.Actor.worldState.QueueAllInRange(
                node.Actor.Position,
                4096f,
                MessageTransformer.New<PlaySoundAtLocationMsg>(item =>
                {
                    item.FormID = FormIndexLists.SoundDescriptors.FSTSwingMedium;
                    item.Position = node.Actor.Position;
                }));

            IssueAttack();
        }

        private void CancelLunge()
        {
            if (!lungeActive)
                return;

            lungeActive = false;
            node.Walker.StopWalking();
        }

        private void TickBurrow()
        {
            if (node.Actor.worldState.Timestamp < burrowEmergeTime)
                return;

            // Emerges at a random point in a 192-unit square centred on the target, grounded when
            // ground is found.
            var offset = new System.Numerics.Vector3(
                MersenneRandom.Random(-96f, 96f),
                MersenneRandom.Random(-96f, 96f),
                0);

            var emergeAt = Target.Position + offset;
            var groundedEmerge = node.Actor.worldState.WorldSim.SetHeight(emergeAt, node.Actor.LocationId);
            if (!float.IsNaN(groundedEmerge.Z))
                emergeAt = groundedEmerge;
            // A teleport rather than a walk, facing the target as it surfaces.
            node.Actor.SetPosition(
                emergeAt,
                Extensions.LookAt(emergeAt, Target.Position),
                node.Actor.LocationId,
                false,
                true);
            node.Actor.PlayIdleAnim(node.EmergeAction);

            SetBurrowHidden(false);
            burrowEmergeTime = 0;
            LastKnownPosition = Target.Position;
        }

        private void CancelBurrow()
        {
            if (burrowEmergeTime == 0)
                return;

            SetBurrowHidden(false);
            burrowEmergeTime = 0;
        }

        private void SetBurrowHidden(bool hidden)
        {
            node.Actor.UpdateComponent<ActorCoreSnapshotComponent>(item => item.BurrowHidden = hidden);
        }

        private static System.Numerics.Vector3 RetreatDirection(System.Numerics.Vector3 away)
        {
            away.Z = 0;
            // A zero horizontal vector falls back to UnitX so callers always get a unit direction.
            return away.LengthSquared() > 0.0001f ? System.Numerics.Vector3.Normalize(away) : System.Numerics.Vector3.UnitX;
        }

        private System.Numerics.Vector3 Sidestep()
        {
            var toward = Target.Position - node.Actor.Position;
            var perpendicular = EvadeDirection(toward);
            // Coin flip between the two perpendiculars so strafes and sidesteps go left or right.
            return MersenneRandom.Random(0.0f, 1.0f) < 0.5f ? perpendicular : -perpendicular;
        }

        private void TickFlight(float distance)
        {
            if (node.Actor.IsBusyInFurniture)
                return;

            var now = node.Actor.worldState.Timestamp;
            var airborne = node.IsFlying;

            if (node.Walker.IsLanding)
                return;

            // Too little headroom: fight on the ground instead.
            var ceiling = node.Actor.worldState.WorldSim.CeilingDistance(node.Actor.Position, node.Actor.LocationId,
                FlightCeilingClearance + 128f);
            // Airborne flyers need only 96 units of headroom, grounded ones 600 to launch.
            if (ceiling < (airborne ? AirborneCeilingClearance : FlightCeilingClearance))
            {
                TickGroundedFlyer(airborne);
                return;
            }

            // Inside a ground phase a landed flyer fights in melee until groundedUntil passes.
            if (!airborne && now < groundedUntil)
            {
                GroundMelee();
                return;
            }

            // Liftoff: switch to a ranged weapon and set a goal straight above at hover altitude.
            if (!airborne)
            {
                TryEquipRanged();
                var liftoff = node.Actor.Position;
                liftoff.Z += HoverAltitude(liftoff);
                node.Walker.SetGoalPosition(liftoff);
                return;
            }

            // Covers a flyer that became airborne without BeginFlightPhase, so the minimum flight
            // window still applies.
            if (airborneUntil == 0)
                airborneUntil = now + MinimumFlightMs;

            // During takeoff the flyer waits for both the timer and its climb goal before
            // ascending.
            if (takeoffCompleteTime != 0)
            {
                if (now < takeoffCompleteTime || node.Walker.HasGoal)
                    return;

                takeoffCompleteTime = 0;
                node.SetFlyState(FlyState.Ascending);
            }

            if (now >= nextFlightDecisionTime)
            {
                // Ground mode may be drawn only after airborneUntil, i.e. after the minimum flight
                // time.
                flightMode = PickFlightMode(now >= airborneUntil);
                // Hold times: hover max(5, HoverTime × 8) s (HoverTime 1 gives 8 s), ground 30 s,
                // other modes 5 s.
                var holdFor = flightMode switch
                {
                    FlightMode.Hover => MathF.Max(5f, node.HoverTime * 8f),
                    FlightMode.Ground => 30f,
                    _ => ManeuverBaseWait + 3.5f,
                };
                nextFlightDecisionTime = now + (uint)(MathF.Max(ManeuverBaseWait, holdFor) * 1000);
            }

            switch (flightMode)
            {
                case FlightMode.Hover:
                    TickHoverAttack(distance);
                    break;
                case FlightMode.FlyingAttack:
                    TickFlyingStrafe(distance);
                    break;
                case FlightMode.Dive:
                    TickDiveAttack(distance);
                    break;
                case FlightMode.Ground:
                    TickGroundAttack();
                    break;
            }
        }

        private void TickGroundedFlyer(bool airborne)
        {
            if (airborne)
            {
                node.Walker.Land();
                return;
            }

            GroundMelee();
        }

        private void GroundMelee()
        {
            TryEquipMelee();
            var reach = MathF.Max(weaponRange, MeleeEngageFloor);

            if (InEngageRange(reach, ranged: false))
            {
                if (node.Walker.HasGoal)
                    node.Walker.StopWalking();

                IssueAttack();
                return;
            }

            // Walks straight at the target; the extra arguments differ from the ground approach in
            // ApproachTarget.
            node.Walker.SetGoalPosition(Target.Position, true, true, null, true, false);
        }

        private void TickHoverAttack(float distance)
        {
            TryEquipRanged();
            var spot = HoverSpotAboveTarget();
            if (System.Numerics.Vector3.Distance(node.Actor.Position, spot) > HoverArrival)
            {
                node.SetFlyState(FlyState.Ascending);
                node.Walker.SetGoalPosition(spot);
                return;
            }

            if (node.Walker.HasGoal)
                node.Walker.StopWalking();

            node.SetFlyState(FlyState.Hovering);
            // Attacks only within raw weaponRange, without RangeMult or the 96 floor.
            if (distance <= weaponRange)
                IssueAttack();
        }

        private void TickFlyingStrafe(float distance)
        {
            TryEquipRanged();
            node.SetFlyState(FlyState.Ascending);
            var now = node.Actor.worldState.Timestamp;
            if (!node.Walker.HasGoal || now >= maneuverUntil)
            {
                // Example: weaponRange 1024 gives 614 units of standoff, weaponRange 200 gives the
                // 384 minimum, capped at 1024.
                var standoff = MathF.Min(
                    MathF.Max(weaponRange * 0.6f, 384f),
                    RangedEngageFallback);
                var strafePoint = Target.Position + Sidestep() * standoff;
                strafePoint.Z += HoverAltitude(strafePoint);
                node.Walker.SetGoalPosition(strafePoint);
                maneuverUntil = now + ManeuverCommitMs;
            }

            // preserveMovement keeps the strafe goal alive while firing.
            if (distance <= weaponRange)
                IssueAttack(preserveMovement: true);
        }

        private void TickDiveAttack(float distance)
        {
            TryEquipRanged();
            node.SetFlyState(FlyState.Ascending);
            if (distance > weaponRange)
            {
                node.Walker.SetGoalPosition(Target.Position);
                return;
            }

            IssueAttack();
        }

        private void TickGroundAttack()
        {
            if (node.IsFlying)
            {
                // Lands on the NPC's side of the target, at most 128 units out: from 1000 units
                // away it lands 128 from the target, from 50 away at its own horizontal position.
                var landTarget = Target.Position;
                var awayFromTarget = node.Actor.Position - landTarget;
                awayFromTarget.Z = 0f;
                var awayDist = awayFromTarget.Length();
                if (awayDist > 0f)
                    landTarget += awayFromTarget * (MathF.Min(awayDist, 128f) / awayDist);

                // Without a finite ground height the flyer stays up and retries on the next tick.
                var landHeight = node.Actor.worldState.WorldSim.FindHeight(landTarget, node.Actor.LocationId);
                if (float.IsFinite(landHeight))
                {
                    landTarget.Z = landHeight;
                    node.Walker.LandAt(landTarget);
                }

                return;
            }

            GroundMelee();
        }

        private System.Numerics.Vector3 HoverSpotAboveTarget()
        {
            var spot = Target.Position;
            spot.Z = Target.Position.Z + HoverAltitude(Target.Position);
            return spot;
        }

        /// <summary>How high above a position an air fighter hovers, capped by the ceiling
        /// above it.</summary>
        private float HoverAltitude(System.Numerics.Vector3 position)
        {
            // Example: weaponRange 2048 gives 1433, capped to 900 preferred; a ceiling 500 units
            // up gives max(96, 372), so the flyer hovers 372 units high.
            var engage = MathF.Max(MeleeEngageFloor, weaponRange * FlankConeRadians);
            var preferred = MathF.Min(900f, engage);
            var ceiling = node.Actor.worldState.WorldSim.CeilingDistance(position, node.Actor.LocationId,
                preferred + HoverArrival);
            // The preferred height is never under 96, so the result is at least 96 even under a
            // low ceiling.
            return MathF.Min(preferred, MathF.Max(AirborneCeilingClearance, ceiling - 128f));
        }

        private void TryEquipRanged() => TryEquipByType(wantRanged: true);

        private void TryEquipMelee() => TryEquipByType(wantRanged: false);

        private void TryEquipByType(bool wantRanged)
        {
            // Nothing to do when the current weapon already has the wanted type.
            if (weapon.Item2 != null && weapon.Item2.IsRangedWeapon() == wantRanged)
                return;
            // The switch cooldown applies only while some weapon is held.
            if (weapon.Item2 != null && node.Actor.worldState.Timestamp < nextWeaponSwitchTime)
                return;

            foreach (var candidate in node.Actor.Inventory.GetWeapons())
            {
                // Unarmed entries are skipped only when a ranged weapon is wanted; for melee the
                // first non-ranged entry in inventory order wins, unarmed included.
                if (candidate.Item2 == null || (wantRanged && candidate.Item2.WeaponType == WeaponTypes.Unarmed))
                    continue;
                if (candidate.Item2.IsRangedWeapon() != wantRanged)
                    continue;

                EquipCombatWeapon(candidate);
                return;
            }
        }

        /// <summary>Puts a combat weapon into hand — equip, reload its magazine, re-derive
        /// weaponRange from its reach, and clear the cached attack action.</summary>
        private void EquipCombatWeapon((InventoryItemNetworkData, WeaponAmmoMapModel) candidate)
        {
            // The switch cooldown starts only when an actual switch happens.
            if (!candidate.Item1.IsEquipped)
            {
                node.Actor.SwitchWeapon(candidate.Item1);
                nextWeaponSwitchTime = node.Actor.worldState.Timestamp + WeaponSwitchCooldownMs;
            }

            weapon = candidate;
            ReloadMagazine();
            var reach = WeaponReach(candidate.Item2);
            // A weapon with no reach falls back to 128 units.
            weaponRange = reach > 0f ? reach : 128f;
            node.SetAttackAction(0);
            node.SetAttackEvent("");
        }

        private FlightMode PickFlightMode(bool allowGround = true)
        {
            var hover = node.HoverChance;
            var flying = node.FlyingAttackChance;
            var dive = node.DiveBombChance;
            var ground = allowGround ? node.GroundAttackChance : 0f;
            var total = hover + flying + dive + ground;
            // With all weights 0 the roll is 0 and the static overload returns Hover.
            var roll = total <= 0f ? 0f : MersenneRandom.Random(0f, total);
            return PickFlightMode(hover, flying, dive, ground, roll);
        }

        /// <summary>Weighted flight mode pick: a roll in [0, sum of weights) falls into the
        /// matching interval in the order hover, flying attack, dive, ground. With no weights
        /// at all the result is Hover.</summary>
        public static FlightMode PickFlightMode(float hover, float flying, float dive, float ground, float roll)
        {
            // Example: weights 1, 1, 1, 1 and roll 2.5 pass the hover and flying bounds and fall
            // under 3, giving Dive.
            if (hover + flying + dive + ground <= 0f)
                return FlightMode.Hover;
            if (roll < hover)
                return FlightMode.Hover;
            if (roll < hover + flying)
                return FlightMode.FlyingAttack;
            if (roll < hover + flying + dive)
                return FlightMode.Dive;
            return FlightMode.Ground;
        }

        public void TryEvadeThreat(Actor attacker)
        {
            if (attacker == null || attacker == node.Actor || node.Actor.Disabled || node.FixedPosition ||
                attacker.LocationId != node.Actor.LocationId)
                return;

            var now = node.Actor.worldState.Timestamp;
            if (now < nextThreatReactTime)
                return;

            // Within 200 units DodgeThreatChance applies, farther away the larger of
            // EvadeThreatChance and AvoidThreatChance.
            var chance = System.Numerics.Vector3.Distance(node.Actor.Position, attacker.Position) <= 200f
                ? node.DodgeThreatChance
                : Math.Max(node.EvadeThreatChance, node.AvoidThreatChance);
            if (chance <= 0f || MersenneRandom.Random(0.0f, 1.0f) >= chance)
                return;

            // The 2 s lockout is shared with PanicDodge through nextThreatReactTime.
            nextThreatReactTime = now + 2000;
            var threatDirection = EvadeDirection(node.Actor.Position - attacker.Position);
            if (MersenneRandom.Random(0.0f, 1.0f) < 0.5f)
                threatDirection = -threatDirection;

            // Moves 256 units sideways to the attacker, left or right by coin flip.
            node.Walker.SetGoalPosition(node.Actor.Position + threatDirection * HoverArrival);
        }

        /// <summary>
        /// Horizontal unit vector perpendicular to the given direction; UnitX when it is
        /// degenerate.
        /// </summary>
        internal static System.Numerics.Vector3 EvadeDirection(System.Numerics.Vector3 fromAttacker)
        {
            // Rotates 90° in the horizontal plane: (1, 0, z) becomes (0, 1, 0).
            var perpendicular = new System.Numerics.Vector3(-fromAttacker.Y, fromAttacker.X, 0f);
            var lengthSq = perpendicular.LengthSquared();
            // Zero, tiny or non-finite input falls back to UnitX.
            if (!float.IsFinite(lengthSq) || lengthSq <= 1e-6f)
                return System.Numerics.Vector3.UnitX;

            return perpendicular / MathF.Sqrt(lengthSq);
        }

        private bool ShouldUseCover()
        {
            var ranged = weapon.Item2 != null && weapon.Item2.IsRangedWeapon();
            return ShouldUseCover(node.CanUseCover, node.FixedPosition, ranged,
                node.Actor.GetHealthPercentage(), node.GetMult(node.DefensiveMult, 1f));
        }

        public static bool ShouldUseCover(bool canUseCover, bool fixedPosition, bool ranged,
            byte healthPercent, float defensiveMult = 1f)
        {
            if (!canUseCover || fixedPosition)
                return false;

            // Ranged fighters always use cover when allowed; melee fighters only below a health
            // threshold.
            if (ranged)
                return true;

            // Example: DefensiveMult 1.5 gives 75, so a melee NPC under 75% health seeks cover;
            // the clamp keeps the threshold within 0–100.
            var threshold = Math.Clamp(LowHealthCoverPercent * defensiveMult, 0f, 100f);
            return healthPercent < threshold;
        }

        private bool MoveToCover(Actor target)
        {
            var now = node.Actor.worldState.Timestamp;
            // FindCover runs at most every 4 s; between searches the previous result is reused,
            // including a null one.
            if (now >= nextCoverEvalTime)
            {
                nextCoverEvalTime = now + CoverReevalCooldownMs;
                var searchDistance = CoverSearchRadius * node.GetMult(node.CSCV_CoverSearchDistanceMult, 1f);
                activeCover = node.Actor.worldState.WorldSim.FindCover(
                    node.Actor.Position, target.Position, node.Actor.LocationId, searchDistance);
            }

            // No cover found: stand upright and let Tick fall through to the attack.
            if (activeCover == null)
            {
                SetCrouch(false);
                return false;
            }

            var cover = activeCover.Value;
            // Farther than 96 units from the spot, walk to it; returning true skips the attack
            // this tick.
            if (Vector3.Distance(node.Actor.Position, cover.Position) > CoverArrivalDistance)
            {
                SetCrouch(false);
                node.Walker.SetGoalPosition(
                    cover.Position,
                    true,
                    true,
                    resolved =>
                    {
                        // A failed path clears the cover only if target and cover are still the
                        // ones the walk was issued for, so a stale callback cannot erase newer
                        // cover.
                        if (!resolved && ReferenceEquals(Target, target) &&
                            activeCover is { } abandoned && abandoned.Position == cover.Position)
                            activeCover = null;
                    });
                return true;
            }

            var level = cover.Coverage;
            // Crouch behind quarter or half cover, stand otherwise; returning false lets the NPC
            // attack from the spot.
            SetCrouch(level is CoverLevel.Quarter or CoverLevel.Half);
            return false;
        }

        private void SetCrouch(bool crouch)
        {
            if (crouching == crouch)
                return;

            crouching = crouch;
            node.Actor.SetSneaking(crouch);
        }

        private void SelectWeapon(float distance)
        {
            // The IsGraftonMonster melee rule is checked before anything else and ends selection
            // when it applies.
            if (IsGraftonMonster && SelectGraftonMelee())
                return;

            // An equipped weapon that still suits the distance is kept without scoring.
            if (weapon.Item2 != null && weapon.Item1 != null && weapon.Item1.IsEquipped &&
                CurrentWeaponStillSuitable(distance))
                return;

            var now = node.Actor.worldState.Timestamp;
            // While the switch cooldown runs the current weapon stays, even if unsuitable.
            if (weapon.Item2 != null && now < nextWeaponSwitchTime)
                return;

            var best = PickBestWeapon(distance);
            if (best.Item1 == null)
                return;

            // The best weapon is already equipped: adopt it without a reload, so its ammo count
            // carries over.
            if (best.Item1.IsEquipped)
            {
                if (weapon.Item1 != best.Item1)
                {
                    weapon = best;
                    var reach = WeaponReach(best.Item2);
                    weaponRange = reach > 0f ? reach : 128f;
                    node.SetAttackAction(0);
                    node.SetAttackEvent("");
                }
                return;
            }

            // A real switch reloads the magazine and starts the 3 s switch cooldown.
            node.Actor.SwitchWeapon(best.Item1);
            var bestReach = WeaponReach(best.Item2);
            weaponRange = bestReach > 0f ? bestReach : 128f;
            weapon = best;
            ReloadMagazine();
            node.SetAttackAction(0);
            node.SetAttackEvent("");
            nextWeaponSwitchTime = now + WeaponSwitchCooldownMs;
        }

        /// <summary>The Grafton monster keeps its melee weapon for targets in reach and right
        /// after a ranged shot.</summary>
        private bool SelectGraftonMelee()
        {
            var actor = node.Actor;
            var inventory = actor.Inventory;
            var (meleeItem, meleeWeapon) = inventory.GetMeleeWeapon();

            // Without an inventory melee weapon, the actor's UnarmedWeapon form is looked up as
            // its melee option.
            if (meleeWeapon == null && actor.UnarmedWeapon != 0)
                meleeWeapon = actor.worldState.WeaponInfo.GetWeapon(actor.UnarmedWeapon);

            if (meleeWeapon == null || meleeWeapon.IsRangedWeapon())
                return false;

            var reach = MathF.Max(WeaponReach(meleeWeapon), MeleeEngageFloor);
            var recentlyShot = actor.worldState.Timestamp < graftonRangedReadyAt;
            var inMeleeReach = InEngageRange(reach, ranged: false);
            // Melee is taken when the target is within melee reach or while the ranged cooldown
            // from the last shot runs.
            if (!recentlyShot && !inMeleeReach)
                return false;

            // A melee weapon that exists only as the unarmed form is added to the inventory if
            // needed and registered as the melee slot.
            if (meleeItem == null)
            {
                var serializeId = inventory.GetItem(meleeWeapon.FormID)?.SerializeID ??
                                  inventory.AddItem(meleeWeapon.FormID);
                inventory.SetMeleeId(serializeId);
                (meleeItem, meleeWeapon) = inventory.GetMeleeWeapon();
            }

            if (meleeItem == null)
                return false;

            // No swap during a running attack, but true is still returned so SelectWeapon does not
            // pick a ranged weapon meanwhile.
            if (node.AttackTimerId == 0 &&
                (!ReferenceEquals(weapon.Item1, meleeItem) || !meleeItem.IsEquipped))
                EquipCombatWeapon((meleeItem, meleeWeapon));

            return true;
        }

        private bool CurrentWeaponStillSuitable(float distance)
        {
            var w = weapon.Item2;
            if (w == null)
                return false;

            if (!w.IsRangedWeapon())
            {
                // Example: AttackRange 150 keeps melee until the target is beyond 240 units.
                var reach = w.AttackRange > 0f ? w.AttackRange : weaponRange;
                return distance <= reach * MeleeKeepFactor;
            }

            var minRange = WeaponMinRange(w);
            // An explosive with the target inside its minimum range is dropped only when a melee
            // option exists.
            if (minRange > 0f && distance < minRange && HasMeleeOption())
                return false;

            var meleeReach = BestMeleeReach();
            // Example: best melee reach 200 keeps the gun at 180 units or more; with no melee
            // weapon the gun is always kept.
            return meleeReach <= 0f || distance >= meleeReach * MeleeTakeFactor;
        }

        private float BestMeleeReach()
        {
            var best = 0f;
            foreach (var (_, weapInfo) in node.Actor.Inventory.GetWeapons())
            {
                // Unarmed, grenades and mines do not count as a melee option.
                if (weapInfo == null || weapInfo.IsRangedWeapon())
                    continue;
                if (weapInfo.WeaponType is WeaponTypes.Unarmed or WeaponTypes.Grenade or WeaponTypes.Mine)
                    continue;
                if (weapInfo.AttackRange > best)
                    best = weapInfo.AttackRange;
            }

            return best;
        }

        private bool HasMeleeOption() => BestMeleeReach() > 0f;

        private (InventoryItemNetworkData, WeaponAmmoMapModel) PickBestWeapon(float distance)
        {
            return SelectBestWeapon(
                node.Actor.Inventory.GetWeapons(),
                distance,
                node.GetMult(node.EquipmentScoreMult_Ranged, 1f),
                node.GetMult(node.EquipmentScoreMult_Melee, 1f));
        }

        /// <summary>Score-based weapon pick; falls back to the unarmed entry when no other
        /// weapon qualifies.</summary>
        public static (InventoryItemNetworkData, WeaponAmmoMapModel) SelectBestWeapon(
            IEnumerable<(InventoryItemNetworkData, WeaponAmmoMapModel)> weapons, float distance,
            float rangedMult = 1f, float meleeMult = 1f)
        {
            (InventoryItemNetworkData, WeaponAmmoMapModel) best = new(null, null);
            (InventoryItemNetworkData, WeaponAmmoMapModel) bestUnarmed = new(null, null);
            var bestScore = float.NegativeInfinity;

            foreach (var (item, info) in weapons)
            {
                if (info == null)
                    continue;

                // Unarmed is a fallback only; when several are listed the last one seen wins.
                if (info.WeaponType == WeaponTypes.Unarmed)
                {
                    bestUnarmed = (item, info);
                    continue;
                }

                if (info.WeaponType is WeaponTypes.Grenade or WeaponTypes.Mine)
                    continue;

                var equipMult = info.IsRangedWeapon() ? rangedMult : meleeMult;
                var score = ScoreWeapon(info, distance, equipMult);
                // Strictly greater, so on equal scores the earlier weapon in the list wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = (item, info);
                }
            }

            // Returns the unarmed entry only when nothing else scored, and (null, null) when
            // neither exists.
            return best.Item2 == null ? bestUnarmed : best;
        }

        public static float ScoreWeapon(WeaponAmmoMapModel weaponInfo, float distance, float equipMult = 1f)
        {
            // Example: a melee weapon with 30 damage in reach scores 12030 and beats a 20-damage
            // gun at 10020; out of reach the melee drops to −4970 and the gun wins.
            var score = weaponInfo.BaseDmg + weaponInfo.SecondaryDmg;
            if (weaponInfo.IsRangedWeapon())
            {
                var minRange = WeaponMinRange(weaponInfo);
                if (minRange > 0f && distance < minRange)
                    score -= 15_000f;
                else
                    score += RangedPreferenceBonus;
            }
            else
            {
                if (distance > weaponInfo.AttackRange)
                    score -= OutOfReachPenalty;
                else
                    score += MeleeInReachBonus;
            }

            // The equip multiplier is applied after bonuses, so it also scales penalties: a
            // negative score becomes more negative with a larger multiplier.
            return score * equipMult;
        }

        private bool IsAvailableTarget(Actor actor) =>
            actor != null &&
            actor != node.Actor &&
            !actor.Disabled &&
            !actor.IsDead &&
            actor.LocationId == node.Actor.LocationId;

        /// <summary>Picks the visible aggressor with the most threat (nearest on ties), or
        /// walks toward a nearby sound when nobody is visible.</summary>
        private void AcquireTarget()
        {
            // Candidates are visible, alive, enabled actors in the same location that this NPC is
            // aggressive to.
            var candidates = node.Detector.VisibleActors
                .Where(item => IsAvailableTarget(item) && node.Actor.IsAggressiveTo(item))
                .ToList();

            if (candidates.Count > 0)
            {
                if (node.Walker.HasGoal)
                    node.Walker.StopWalking();

                // Highest threat first; actors without threat count 0 and are ordered by distance.
                var best = candidates
                    .OrderByDescending(item => threatTable.GetValueOrDefault(item.EntityId))
                    .ThenBy(item => Vector3.DistanceSquared(node.Actor.Position, item.Position))
                    .First();

                Target = best;
                LastKnownPosition = best.Position;
                // Engaging restores courage to at least 0.9.
                courage = MathF.Max(courage, 0.9f);
                node.SetSeeking(0f);
                node.SetLastSeekTime(node.Actor.worldState.Timestamp);

                var distance = Vector3.Distance(node.Actor.Position, best.Position);
                // Low-intelligence NPCs farther than 300 units pose and taunt for 1.5–3 s, which
                // blocks Tick's combat via postureUntil; others walk straight at the target.
                if (node.Intelligence < 4f && distance > LungeMinRange)
                {
                    postureUntil = node.Actor.worldState.Timestamp + (uint)MersenneRandom.Random(1500, 3000);
                    node.Actor.SetRotation(Extensions.LookAt(node.Actor.Position, best.Position));
                    node.CallAction(AINodeActions.Taunt, best);
                }
                else
                {
                    node.Walker.SetGoalPosition(best.Position);
                }

                node.CallForHelp(best);
                return;
            }

            // With nobody visible and no raid, a heard sound can redirect the walk.
            if (structureTarget == null)
            {
                var sound = node.GetSoundNear(LastKnownPosition);
                // The sound is taken only when it lies closer to the current walker goal than the
                // NPC does, and is not that goal already.
                if (sound != Vector3.Zero &&
                    Vector3.Distance(sound, node.Walker.GoalPosition) <
                    Vector3.Distance(node.Actor.Position, node.Walker.GoalPosition) &&
                    sound != node.Walker.GoalPosition)
                {
                    node.Walker.SetGoalPosition(sound, true, false);
                }
            }
        }

        /// <summary>Hunts for a target that is out of sight; gives up after
        /// <see cref="SearchTimeoutMs"/>.</summary>
        private void SearchForTarget()
        {
            SetCrouch(false);
            activeCover = null;

            // Time since the target was last seen or acquired, from the node's seek timestamp.
            var elapsed = node.Actor.worldState.Timestamp - node.LastSeekTime;
            if (elapsed > SearchTimeoutMs)
            {
                GiveUp(Target);
                return;
            }

            // Countdown in seconds: 12000 ms elapsed shows 18.
            node.SetSeeking((SearchTimeoutMs - elapsed) / 1000f);
            if (node.FixedPosition)
                return;

            // For 10 s low-intelligence NPCs keep the target's true position, as if tracking it.
            if (Target != null && elapsed < ScentTrackMs && node.Intelligence < 4f)
                LastKnownPosition = Target.Position;

            // Grenades may be thrown at the last known position only during the first 6 s of the
            // search.
            if (elapsed < 6000 && LastKnownPosition != Vector3.Zero)
                TryThrowGrenade(LastKnownPosition, Vector3.Distance(node.Actor.Position, LastKnownPosition));

            // A heard sound replaces the last known position.
            var sound = node.GetSoundNear(LastKnownPosition);
            if (sound != Vector3.Zero)
                LastKnownPosition = sound;

            if (LastKnownPosition == Vector3.Zero)
                return;

            var goal = LastKnownPosition;
            if (node.IsFlying)
                goal.Z += HoverAltitude(goal);

            // Arrival tolerance is 256 units for flyers and 64 for walkers; the last walker flag
            // is false for a landed NPC that can fly.
            if (Vector3.Distance(node.Actor.Position, goal) > (node.IsFlying ? HoverArrival : 64f))
                node.Walker.SetGoalPosition(goal, true, true, null, false, !node.CanFly || node.IsFlying);
        }

        private void GiveUp(Actor lostTarget)
        {
            AILog.Write("[Combat] {0} GIVE UP on {1} — returning to home {2}",
                TypeHelpers.ToHex(node.Actor.EntityId),
                (lostTarget != null ? TypeHelpers.ToHex(lostTarget.EntityId) : null) ?? "null",
                node.Actor.InitialPosition);

            node.SetSeeking(0f);
            SetCrouch(false);
            activeCover = null;
            CancelBurrow();
            CancelLunge();
            // Morale, reload and threat state reset so the next encounter starts fresh.
            threatTable.Clear();
            courage = 1f;
            fleeUntil = 0;
            surrenderUntil = 0;
            postureUntil = 0;
            reloadUntil = 0;
            ammo = CurrentClipSize;
            ClearStructureTarget();

            // The lost-target action runs before Target is cleared, so it still receives the
            // actor.
            if (lostTarget != null)
                node.CallAction(AINodeActions.LostTarget, lostTarget);

            Target = null;
            // Heads back to the actor's initial position.
            node.Walker.SetGoalPosition(node.Actor.InitialPosition, true, false, null, false,
                !node.CanFly || node.IsFlying);
        }

        private (string, uint) GetAttackAction()
        {
            // Filters out event names containing "melee", for ranged picks.
            static bool NotMelee(string name) => !name.Contains("melee", StringComparison.OrdinalIgnoreCase);

            var weapInfo = node.Actor.Inventory.GetEquippedWeapon().Item2;
            if (weapInfo != null && weapInfo.IsRangedWeapon())
            {
                node.SetCurrentAttack(null);
                // Ranged attacks use events containing "gun", then "fire", then a fixed fallback
                // action with an empty event name.
                return PickAttackEvent("gun", NotMelee) ?? PickAttackEvent("fire", NotMelee) ?? ("", 19034u);
            }

            // Authored race attacks take precedence over name-based events for melee.
            var authored = SelectAuthoredAttack(weapInfo);
            if (authored.HasValue)
                return authored.Value;

            node.SetCurrentAttack(null);
            var roll = MersenneRandom.Random(0f, 1f);
            var bash = node.BashMult;
            var power = MathF.Max(node.PowerAttackStaggeredMult, node.SpecialAttackMult);
            // Example: BashMult 0.5 and power mult 1 give a power attack when roll < 0.1 + 0.2 =
            // 0.3.
            var powerAttack = power > 0f && roll < bash * 0.2f + power * 0.2f;

            // When meleeattackStart exists, this family of events is used and the bash and generic
            // lookups below are skipped.
            var meleeStart = FindAttackEvent("meleeattackStart");
            if (meleeStart.HasValue)
            {
                // Hand to hand means neither the equipped weapon nor the inventory melee weapon is
                // a held, non-unarmed one.
                var handToHand = !IsHeldMeleeWeapon(weapInfo) &&
                                 !IsHeldMeleeWeapon(node.Actor.Inventory.GetMeleeWeapon().Item2);
                if (powerAttack)
                {
                    var powerEvent = FindAttackEvent(handToHand ? "meleeH2HAttackStandingPower" : "meleeattackPowerStart");
                    if (powerEvent.HasValue)
                        return powerEvent.Value;
                }

                if (handToHand)
                {
                    var standing = PickAttackEvent("meleeH2HAttackStanding",
                        name => !name.Contains("Power", StringComparison.OrdinalIgnoreCase));
                    if (standing.HasValue)
                        return standing.Value;
                }

                return meleeStart.Value;
            }

            // Reuses the same roll: roll < bash × 0.2 lies inside the power band, so a bash is
            // tried before a power attack.
            if (bash > 0f && roll < bash * 0.2f)
            {
                var bashEvent = PickAttackEvent("bash");
                if (bashEvent.HasValue)
                    return bashEvent.Value;
            }

            if (powerAttack)
            {
                var powerEvent = PickAttackEvent("power");
                if (powerEvent.HasValue)
                    return powerEvent.Value;
            }

            // Final fallback: meleeStart, then any "melee" event, then a fixed action with an
            // empty event name.
            return PickAttackEvent("meleeStart") ?? PickAttackEvent("melee") ?? ("", 77829u);
        }

        private (string, uint)? PickAttackEvent(string contains, Func<string, bool> filter = null)
        {
            // Case-insensitive substring match on event names, optionally narrowed by the filter.
            var matches = AttackEvents
                .Where(item => item.Key.Contains(contains, StringComparison.OrdinalIgnoreCase) &&
                               (filter == null || filter(item.Key)))
                .ToList();
            if (matches.Count == 0)
                return null;

            // One of the matches is picked at random through TypeHelpers.Random.
            var pick = TypeHelpers.Random(matches);
            return (pick.Key, pick.Value);
        }

        private (string, uint)? FindAttackEvent(string name)
        {
            // Exact case-insensitive name match; the first hit in dictionary enumeration is
            // returned.
            foreach (var item in AttackEvents)
            {
                if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase))
                    return (item.Key, item.Value);
            }

            return null;
        }

        public void SetAttackSet(RaceAttackSet set)
        {
            attackSet = set;
        }

        private static bool IsHeldMeleeWeapon(WeaponAmmoMapModel w) =>
            w != null && w.WeaponType != WeaponTypes.Unarmed;

        /// <summary>Weighted pick among the race's authored attacks that fit the current
        /// loadout, angle, cooldowns and conditions.</summary>
        private (string, uint)? SelectAuthoredAttack(WeaponAmmoMapModel weapInfo)
        {
            if (attackSet == null || attackSet.Entries.Count == 0)
                return null;

            ulong now = node.Actor.worldState.Timestamp;
            var armed = IsHeldMeleeWeapon(weapInfo) || IsHeldMeleeWeapon(node.Actor.Inventory.GetMeleeWeapon().Item2);
            var sneaking = node.Actor.IsSneaking();
            // An unarmed NPC whose set has any enabled H2H entry is limited to H2H entries.
            var handToHandOnly = !armed && attackSet.Entries.Any(e =>
                e.Chance > 0f && (e.EventName?.Contains("H2H", StringComparison.OrdinalIgnoreCase) ?? false));
            // Example: power mult 1 weights power attacks by 0.2; 0 raises to 0.05, 5 caps at 0.6.
            var powerWeight = Math.Clamp(
                MathF.Max(node.PowerAttackStaggeredMult, node.SpecialAttackMult) * 0.2f, 0.05f, 0.6f);

            List<(RaceAttackEntry, float)> candidates = null;
            var total = 0f;
            foreach (var entry in attackSet.Entries)
            {
                if (entry.Chance <= 0f)
                    continue;
                // Entries with neither an animation event nor an action have nothing to play.
                if (entry.AnimEventId < 0 && entry.Aact == 0)
                    continue;
                if (!RaceAttackSet.EventFitsLoadout(entry.EventName, armed, sneaking))
                    continue;
                if (handToHandOnly && !entry.EventName.Contains("H2H", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Entries whose attack angle exceeds their strike angle by more than 5 are
                // skipped.
                if (MathF.Abs(entry.AttackAngle) > entry.StrikeAngle + 5f)
                    continue;
                // An entry still in its recovery cooldown is skipped until readyAt.
                if (attackCooldowns.TryGetValue(entry.EventName, out var readyAt) && now < readyAt)
                    continue;
                // Conditions whose function cannot be resolved return null from
                // ResolveAttackConditionValue, leaving the result to EvaluateConditions.
                if (!RaceAttackSet.EvaluateConditions(entry.Conditions, ResolveAttackConditionValue))
                    continue;

                var weight = entry.Chance * (entry.IsPowerAttack ? powerWeight : 1f);
                if (weight <= 0f)
                    continue;

                candidates ??= new List<(RaceAttackEntry, float)>();
                candidates.Add((entry, weight));
                total += weight;
            }

            if (candidates == null)
                return null;

            // Weighted pick: weights 1, 0.2, 2 (total 3.2) and roll 1.1 leave 0.1 after the first
            // and −0.1 after the second, so the second entry is chosen.
            var roll = MersenneRandom.Random(0f, total);
            // Defaults to the last candidate in case rounding leaves the roll above 0 after every
            // subtraction.
            var chosen = candidates[^1].Item1;
            foreach (var (candidate, weight) in candidates)
            {
                roll -= weight;
                if (roll <= 0f)
                {
                    chosen = candidate;
                    break;
                }
            }

            lastAttackEvent = chosen.EventName;
            // Example: RecoveryTime 2.5 blocks the event for 2500 ms.
            if (chosen.RecoveryTime > 0f)
                attackCooldowns[chosen.EventName] = now + (ulong)(chosen.RecoveryTime * 1000f);

            node.SetCurrentAttack(chosen);
            return (chosen.EventName, chosen.Aact);
        }

        private float? ResolveAttackConditionValue(RaceAttackCondition cond)
        {
            switch (cond.Function)
            {
                case ConditionCurrentSpeed:
                    return node.Walker.CurrentSpeed;
                case ConditionDistance:
                    if (Target == null)
                        return null;
                    return Vector3.Distance(node.Actor.Position, Target.Position);
                case ConditionLastAttack:
                    return string.Equals(lastAttackEvent, cond.ParamOneString, StringComparison.OrdinalIgnoreCase) ? 1f : 0f;
                case ConditionHasKeyword:
                    // The keyword id is formatted as "0x" plus eight uppercase hex digits, e.g.
                    // 255 becomes "0x000000FF".
                    return node.Actor.HasKeyword("0x" + cond.ParamOne.ToString("X8")) ? 1f : 0f;
                case ConditionIsBaseNpc:
                    return node.BaseNpcFormId == cond.ParamOne ? 1f : 0f;
                default:
                    // Unknown functions yield null; the shared set makes the log line appear once
                    // per function.
                    lock (reportedConditionFunctions)
                    {
                        if (reportedConditionFunctions.Add(cond.Function))
                            Common.Logging.Write(Common.LogLevel.Info,
                                "attack condition function {0} unsupported — gated attacks stay unused",
                                cond.Function);
                    }
                    return null;
            }
        }

        public void AddAttackEvents(List<string> attackevent)
        {
            if (attackevent != null)
            {
                foreach (var item in attackevent)
                {
                    // Dictionary.Add throws on a duplicate name, and every added event gets action
                    // 0.
                    AttackEvents.Add(item, 0);
                }
            }
        }

        /// <summary>Drops a target that has moved to another location.</summary>
        internal bool DropTargetInOtherLocation()
        {
            if (Target == null || Target.LocationId == node.Actor.LocationId)
                return false;

            RemoveTarget();
            // Only a travelling walk is stopped; other goals are left alone.
            if (node.Walker.IsTravelling)
                node.Walker.StopWalking();

            node.SetSeeking(0);
            // Clearing the last position keeps SearchForTarget from heading for a point in the old
            // location; returning true ends Tick for this call.
            LastKnownPosition = Vector3.Zero;
            return true;
        }

        public void RemoveTarget()
        {
            Target = null;
        }

        /// <summary>Forgets an actor's threat and drops it if it is the current target.</summary>
        public void ForgetThreat(Actor other)
        {
            if (other == null)
                return;

            // Threat is removed even when the actor is not the current target.
            threatTable.Remove(other.EntityId);
            if (ReferenceEquals(Target, other))
                RemoveTarget();
        }

        /// <summary>Records damage dealt by an attacker.</summary>
        public void RegisterThreat(Actor attacker, float dmg = 0)
        {
            if (attacker == null || attacker == node.Actor)
                return;

            // Each hit adds at least 1: damage 0.3 adds 1, damage 25 adds 25.
            threatTable[attacker.EntityId] = threatTable.GetValueOrDefault(attacker.EntityId) +
                float.Max(1f, dmg);
            if (node.Sleeping)
                node.SetSleeping(false);

            // Taking damage ends a surrender: courage 0.5 and the weapon is drawn again.
            if (surrenderUntil != 0)
            {
                surrenderUntil = 0;
                courage = 0.5f;
                node.Actor.SetSneaking(false);
                node.Actor.PlayAnimState(AnimState.WeaponDraw);
            }
        }

        /// <summary>Switches to a visible aggressor whose accumulated threat clearly exceeds
        /// the current target's.</summary>
        private void RetargetByThreat()
        {
            if (threatTable.Count == 0 || Target == null)
                return;

            var current = threatTable.GetValueOrDefault(Target.EntityId);
            Actor best = null;
            // A new target needs threat above max(1.5 × current, 10): current 20 needs more than
            // 30, current 0 more than 10.
            var bestThreat = MathF.Max(current * ManeuverBaseWait, 10f);
            foreach (var actor in node.Detector.VisibleActors)
            {
                if (!ReferenceEquals(actor, Target) && IsAvailableTarget(actor) &&
                    node.Actor.IsAggressiveTo(actor))
                {
                    var threat = threatTable.GetValueOrDefault(actor.EntityId);
                    if (threat > bestThreat)
                    {
                        bestThreat = threat;
                        best = actor;
                    }
                }
            }

            if (best != null)
            {
                Target = best;
                LastKnownPosition = best.Position;
            }
        }

        private void TickStatusEffects(uint now, float elapsed)
        {
            var healthPct = node.Actor.GetHealthPercentage();
            // Example: health dropping from 80% to 60% costs 0.4 courage; recovery is 0.02 per
            // second, so 0.25 back to 1 takes 37.5 s.
            if (healthPct < lastHealthPct)
                courage -= (lastHealthPct - healthPct) / 100f * 2f;
            else
                courage += 0.02f * MathF.Max(0f, elapsed);
            courage = Math.Clamp(courage, 0f, 1f);
            lastHealthPct = healthPct;

            // Set once; nothing in this class clears wounded, so walk and run speed are halved at
            // most once.
            if (!wounded && healthPct > 0 && healthPct < WoundedHealthPct)
            {
                wounded = true;
                node.CallAction(AINodeActions.Bleedout, Target);
                node.SetMovementSpeed(node.MovementSpeed * 0.5f);
                node.SetRunSpeed(node.RunSpeed * 0.5f);
            }

            // Large actors (scale at least 1.25) enrage once below 30%: full courage, 1.3 × run
            // speed, a call for help; enraged NPCs never flee here.
            if (!enraged && node.Actor.Scale >= EnrageMinScale && healthPct > 0 && healthPct < EnrageHealthPct)
            {
                enraged = true;
                courage = 1f;
                node.CallAction(AINodeActions.Taunt, Target);
                node.SetRunSpeed(node.RunSpeed * 1.3f);
                if (Target != null)
                    node.CallForHelp(Target);
            }

            // Reload finishes by the clock, refilling the magazine.
            if (reloadUntil != 0 && now >= reloadUntil)
            {
                reloadUntil = 0;
                ammo = CurrentClipSize;
            }

            // Every 5 s each threat is multiplied by 0.7 and dropped below 1: 10 becomes 7, 4.9,
            // 3.43, 2.4, 1.68, 1.18 and is removed on the seventh decay, about 35 s.
            if (now >= nextThreatDecay && threatTable.Count > 0)
            {
                nextThreatDecay = now + 5000;
                foreach (var key in threatTable.Keys.ToList())
                {
                    var next = threatTable[key] * FlankConeRadians;
                    if (next < 1f)
                        threatTable.Remove(key);
                    else
                        threatTable[key] = next;
                }
            }

            // Morale breaks only with a target, no enrage, no flee or surrender in progress, low
            // courage, and an NPC allowed to flee and not fixed in place.
            if (Target != null && !enraged && now >= fleeUntil && surrenderUntil == 0 &&
                courage <= FleeCourageThreshold && node.CanFlee && !node.FixedPosition)
            {
                // Humanoid-minded NPCs under 15% health surrender on 35% of breaks, for 20 s.
                if (node.IsHumanoidMinded && healthPct < 15 && MersenneRandom.Random(0f, 1f) < 0.35f)
                {
                    surrenderUntil = now + 20000;
                    node.Walker.StopWalking();
                    node.Actor.PlayAnimState(AnimState.WeaponSheathe);
                    node.Actor.SetSneaking(true);
                    node.CallAction(AINodeActions.Flee, Target);
                    AILog.Write("[Morale] {0} SURRENDER (courage={1:0.00} hp={2}%) for 20s",
                        TypeHelpers.ToHex(node.Actor.EntityId), courage, healthPct);
                    return;
                }

                // Otherwise the NPC flees for 8 s, 1200 units from the target, calling for help.
                fleeUntil = now + FleeDurationMs;
                SetCrouch(false);
                activeCover = null;
                node.CallAction(AINodeActions.Retreat, Target);
                node.Walker.FleeFrom(Target.Position, 1200f);
                node.CallForHelp(Target);
                AILog.Write("[Morale] {0} FLEE (courage={1:0.00} hp={2}%) for {3}ms",
                    TypeHelpers.ToHex(node.Actor.EntityId), courage, healthPct, FleeDurationMs);
            }

            // Surrender expires by time: courage 0.5 and the weapon is drawn again.
            if (surrenderUntil != 0 && now >= surrenderUntil)
            {
                surrenderUntil = 0;
                courage = 0.5f;
                node.Actor.SetSneaking(false);
                node.Actor.PlayAnimState(AnimState.WeaponDraw);
            }
        }

        /// <summary>An ally dying in sight lowers courage by one flee-threshold's worth.</summary>
        public void OnAllyDeathSeen()
        {
            // Courage may go below 0 here; TickStatusEffects clamps it on its next run.
            courage -= FleeCourageThreshold;
            node.CallAction(AINodeActions.AllyKilled, Target);
        }

        /// <summary>Dashes away from a nearby explosion.</summary>
        public void PanicDodge(Vector3 blastPos)
        {
            if (node.Actor.Disabled || node.Actor.IsDead || node.FixedPosition)
                return;

            var now = node.Actor.worldState.Timestamp;
            if (now < nextThreatReactTime)
                return;

            nextThreatReactTime = now + 2000;
            var away = node.Actor.Position - blastPos;
            away.Z = 0;
            // A blast at the NPC's own position picks a random direction; RetreatDirection falls
            // back to UnitX if that is also near zero.
            if (away.LengthSquared() < 1f)
                away = new Vector3(MersenneRandom.Random(-1f, 1f), MersenneRandom.Random(-1f, 1f), 0);

            node.CallAction(AINodeActions.AvoidThreat, Target);
            // Dashes 300 units away horizontally.
            node.Walker.SetGoalPosition(node.Actor.Position + RetreatDirection(away) * LungeMinRange);
        }

        /// <summary>Throws a carried grenade at a point along an arc whose launch angle comes
        /// from the projectile range law. Returns false when no grenade can be thrown.</summary>
        internal bool TryThrowGrenade(Vector3 at, float distance)
        {
            if (node.Actor.IsDead || node.Actor.Disabled || node.AttackTimerId != 0)
                return false;
            // Grenades need intelligence 5 or more, a target 400–1600 units away, and no attack in
            // progress.
            if (node.Intelligence < 5f)
                return false;
            if (distance < GrenadeMinRange || distance > GrenadeMaxRange)
                return false;

            var now = node.Actor.worldState.Timestamp;
            if (now < nextGrenadeTime)
                return false;

            (InventoryItemNetworkData, WeaponAmmoMapModel) grenade = default;
            // The first grenade in inventory order with a positive count and projectile data is
            // used.
            foreach (var candidate in node.Actor.Inventory.GetWeapons())
            {
                if (candidate.Item1.Count > 0 && candidate.Item2?.WeaponType == WeaponTypes.Grenade &&
                    candidate.Item2.ProjectileInfo != null)
                {
                    grenade = candidate;
                    break;
                }
            }

            if (grenade.Item2 == null)
            {
                // Without a grenade the NPC does not look again for 60 s.
                nextGrenadeTime = now + 60000;
                return false;
            }

            var casting = grenade.Item2.ProjectileInfo;
            var sim = node.Actor.worldState;
            // Launch speed is the projectile speed scaled by a game setting, 0.67 when the setting
            // is absent.
            var speed = casting.Speed * sim.DataService.GetGameSettingFloat(
                "fGrenadeHighArcSpeedPercentage", 0.67f);
            if (speed <= 0f)
                return false;

            // Gravity term from the projectile's gravity (1 when unset) times fixed constants.
            var gravity = (casting.Gravity > 0f ? casting.Gravity : 1f) * 0.986f * 686.6f;
            var arcProfile = distance * gravity / (speed * speed);
            if (arcProfile > 1f)
                return false;

            // From range = v² sin(2θ) / g: sin(2θ) = distance × g / v², and Asin gives the flatter
            // of the two arcs. Example: speed 1000 and g ≈ 677 at 800 units give 0.54, Asin 0.572
            // and a pitch of 0.286 rad; a profile above 1 cannot reach and returns false.
            var launchAngle = 0.5f * MathF.Asin(arcProfile);
            // The cooldown starts only once the arc is known to reach, so a failed arc check
            // retries next call.
            nextGrenadeTime = now + GrenadeCooldownMs;

            // The grenade is consumed before the projectile spawns.
            sim.Inventories.ConsumeThrownWeapon(node.Actor.EntityId, grenade.Item1);

            var yaw = Extensions.LookAt(node.Actor.Position, at).Z;
            node.Actor.SetRotation(new Vector3(launchAngle, 0, yaw));

            foreach (var ev in GrenadeAnimEvents)
            {
                if (node.Actor.PlayAnimEvent(ev))
                    break;
            }

            sim.Projectiles.SpawnProjectile(node.Actor, grenade.Item2, casting,
                [new Vector2(-launchAngle, yaw)]);

            Common.Logging.Write(Common.LogLevel.Info,
                "[AICombat] {0} lobbed grenade {1} at {2} (dist {3:0}, pitch {4:0.00})",
                TypeHelpers.ToHex(node.Actor.EntityId), TypeHelpers.ToHex(grenade.Item2.FormID),
                at, distance, launchAngle);
            return true;
        }

        public void ReceiveAlert(Actor threat, Vector3 threatPos)
        {
            // Alerts are ignored by NPCs that already have a target; the alert position, not the
            // threat's current one, becomes the last known position.
            if (HasTarget || !IsAvailableTarget(threat) || node.Disabled || node.Actor.IsDead || node.Actor.Disabled)
                return;

            Target = threat;
            LastKnownPosition = threatPos;
            node.SetLastSeekTime(node.Actor.worldState.Timestamp);
            node.SetSeeking(0f);
        }

        public void ReactToAttack(Actor attacker)
        {
            if (!IsAvailableTarget(attacker) || node.Disabled || node.Actor.IsDead || node.Actor.Disabled)
                return;

            // AI attackers that are allies or friends provoke nothing, unless
            // IsBabylonCreatureOpponent holds for them.
            if (attacker.IsAI && !node.Actor.IsBabylonCreatureOpponent(attacker))
            {
                var reaction = node.Actor.GetFactionReaction(attacker);
                if (reaction is GroupCombatReaction.Ally or GroupCombatReaction.Friend)
                    return;
            }

            // Passive ghosts and protected escort targets never provoke a fight.
            if (node.Actor.IsPassiveGhostTo(attacker) || node.IsProtectedEscortTarget(attacker))
                return;

            // Anger is registered even when this NPC does not take the attacker as a target.
            node.RegisterAnger(attacker.EntityId);

            // An NPC already fighting or not aggressive keeps its current state after registering
            // anger.
            if (HasTarget || !node.Aggression)
                return;

            // A sneaking attacker is not taken as a target, though anger was already registered.
            if (attacker.IsSneaking())
                return;

            Target = attacker;
            // Humanoid-minded NPCs know where the attacker is; others get a random point from the
            // detector around their own position, with max(128, Perception) as its distance
            // argument.
            LastKnownPosition = node.IsHumanoidMinded
                ? attacker.Position
                : node.Detector.GetRandomPosition(node.Actor.Position, node.Actor.LocationId,
                    MathF.Max(128f, node.Perception));
            node.SetLastSeekTime(node.Actor.worldState.Timestamp);
            node.SetSeeking(0);
        }

        public TesObject StructureTarget => structureTarget;
        public bool HasStructureTarget => structureTarget != null;

        internal void ClearStructureTarget()
        {
            if (structureTarget != null)
                AILog.Write("[Raid] {0} done with structure {1}",
                    TypeHelpers.ToHex(node.Actor.EntityId), TypeHelpers.ToHex(structureTarget.EntityId));
            structureTarget = null;
            breachingStructure = false;
            ResetProgress();
        }

        private void ResetProgress()
        {
            // MaxValue and time 0 make the next MakingNoProgress call take a fresh first sample.
            progressBestDist = float.MaxValue;
            progressBestTime = 0;
            nextProgressSample = 0;
        }

        /// <summary>True once the distance to the goal has not shrunk by
        /// <see cref="ProgressMinGain"/> for <see cref="StuckAfterMs"/>.</summary>
        private bool MakingNoProgress(uint now, Vector3 goal)
        {
            // Between one-second samples the last verdict is repeated from the stored best time.
            if (now < nextProgressSample)
                return progressBestTime != 0 && now - progressBestTime >= StuckAfterMs;

            nextProgressSample = now + ProgressSampleMs;
            var distance = Vector3.Distance(node.Actor.Position, goal);
            // Example: best 1000 at t = 0; at 1000 ms 980 is not 48 closer, so no update; still
            // above 952 at 3000 ms means stuck.
            if (progressBestTime == 0 || distance < progressBestDist - ProgressMinGain)
            {
                progressBestDist = distance;
                progressBestTime = now;
                return false;
            }

            return now - progressBestTime >= StuckAfterMs;
        }

        /// <summary>
        /// Null when the world has no workshop manager; every raid path checks for that.
        /// </summary>
        private WorkshopNetworkManager Workshops => node.Actor.worldState.WorkshopNetManager;

        /// <summary>Whether this NPC may raid structures right now.</summary>
        private bool CanRaid =>
            node.CanRaidStructures && !node.HasObjective && node.FollowTarget == 0 &&
            node.MoveToTarget == 0 && !node.Actor.IsSessionBound;

        private bool StructureStillValid(TesObject obj)
        {
            // Valid while it exists, a workshop manager exists, and the manager still calls it
            // raidable in this NPC's location.
            return obj != null && Workshops != null && Workshops.IsRaidableStructure(obj, node.Actor.LocationId);
        }

        private bool IsUnreachable(TesObject obj, uint now)
        {
            // Entries count only until their timestamp; expired ones are ignored even before
            // pruning.
            return unreachableStructures.TryGetValue(obj.EntityId, out var until) && now < until;
        }

        /// <summary>Remembers a structure as unreachable for a while and prunes expired
        /// entries once the memory grows.</summary>
        private void MarkUnreachable(TesObject obj, uint now)
        {
            unreachableStructures[obj.EntityId] = now + UnreachableStructureMs;
            // Pruning runs only past 32 entries and removes only expired ones, so the map can stay
            // above 32.
            if (unreachableStructures.Count <= 32)
                return;

            var expired = new List<uint>();
            foreach (var entry in unreachableStructures)
                if (now >= entry.Value)
                    expired.Add(entry.Key);

            foreach (var entityId in expired)
                unreachableStructures.Remove(entityId);
        }

        private void TickStructureRaid(uint now)
        {
            if (!CanRaid || Workshops == null)
            {
                if (structureTarget != null)
                    ClearStructureTarget();
                return;
            }

            // Called only without a target, so any structure engaged here is a free raid.
            breachingStructure = false;
            if (structureTarget != null && !StructureStillValid(structureTarget))
            {
                ClearStructureTarget();
                nextStructureScan = 0;
            }

            if (structureTarget == null)
            {
                if (now < nextStructureScan)
                    return;

                // Up to 500 ms of random jitter spreads scans from many NPCs.
                nextStructureScan = now + StructureScanIntervalMs +
                                    (uint)MersenneRandom.Random(0, 500);
                var found = Workshops.FindRaidableStructure(node.Actor, node.Actor.Position, StructureAcquireRadius);
                // Structures recently marked unreachable or outside the leash are skipped until
                // the next scan.
                if (found == null || IsUnreachable(found, now) || !node.IsWithinLeash(found.Position))
                    return;

                structureTarget = found;
                ResetProgress();
                AILog.Write("[Raid] {0} raiding structure {1} ({2}) at {3}",
                    TypeHelpers.ToHex(node.Actor.EntityId), TypeHelpers.ToHex(found.EntityId),
                    found.EditorID, found.Position);
            }

            EngageStructure(now);
        }

        /// <summary>When a melee chase stops making progress, attacks a raidable structure
        /// near the way to the chase point instead.</summary>
        private bool TryBreachToward(uint now, Vector3 chasePoint, bool ranged)
        {
            // Only melee, mobile NPCs that may raid break through structures.
            if (ranged || node.FixedPosition || Workshops == null || !CanRaid)
                return false;

            // An ongoing breach continues while the structure stays raidable.
            if (breachingStructure && structureTarget != null)
            {
                if (StructureStillValid(structureTarget))
                {
                    EngageStructure(now);
                    return true;
                }

                ClearStructureTarget();
                return false;
            }

            if (!MakingNoProgress(now, chasePoint))
                return false;

            // Example: weaponRange 128 searches 128 + 160 + 400 = 688 units around the NPC,
            // passing the chase point to the manager as well.
            var searchRadius = MathF.Max(weaponRange, MeleeEngageFloor) + 160f + BreachSearchRadius;
            var offTarget = Workshops.FindRaidableStructure(node.Actor, node.Actor.Position,
                searchRadius, chasePoint);
            // No structure to breach: the progress window restarts, so the next search comes only
            // after another 3 s stuck.
            if (offTarget == null || IsUnreachable(offTarget, now))
            {
                ResetProgress();
                return false;
            }

            structureTarget = offTarget;
            breachingStructure = true;
            ResetProgress();
            AILog.Write("[Raid] {0} blocked on the way to {1} — breaching structure {2} ({3})",
                TypeHelpers.ToHex(node.Actor.EntityId), chasePoint,
                TypeHelpers.ToHex(offTarget.EntityId), offTarget.EditorID);
            EngageStructure(now);
            return true;
        }

        private bool HasClearShotAt(ref TesObject obj)
        {
            var dataService = node.Actor.worldState;
            // Aims from torso height at a point 64 units above the structure's origin.
            var origin = node.Actor.Position + Vector3.UnitZ * node.Actor.TorsoOffset();
            var direction = obj.Position + Vector3.UnitZ * 64f - origin;
            var distance = direction.Length();
            if (distance < 1f)
                return true;

            var hit = dataService.WorldSim.Raycast(origin, node.Actor.LocationId, direction / distance, distance);
            // No hit, or a hit on the structure itself, counts as a clear shot.
            if (!hit.Hit || hit.OwnerFormId == obj.EntityId)
                return true;

            // A raidable structure in the way, owned by someone this NPC is hostile to,
            // becomes the new target.
            var hitStructure = hit.OwnerFormId != 0 ? dataService.ObjectManager.TryGet(hit.OwnerFormId) : null;
            if (hitStructure != null && StructureStillValid(hitStructure))
            {
                var hitController = Workshops.GetStructureOwner(hitStructure);
                if (hitController != null && node.Actor.IsAggressiveTo(hitController))
                {
                    // Updates both the stored target and the caller's local through ref, so
                    // EngageStructure fires at the blocking structure.
                    structureTarget = obj = hitStructure;
                    return true;
                }
            }

            return false;
        }

        private void EngageStructure(uint now)
        {
            var obj = structureTarget;
            if (obj == null)
                return;

            SetCrouch(false);
            activeCover = null;

            var (_, weap) = node.Actor.Inventory.GetEquippedWeapon();
            // Ranged only with projectile data; otherwise the structure is attacked in melee.
            var ranged = weap != null && weap.IsRangedWeapon() && weap.ProjectileInfo != null;

            var delta = obj.Position - node.Actor.Position;
            var horiz = MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            bool inRange;
            if (ranged)
            {
                // Structure fire range is the weapon's engage range, floored at 96 and capped at
                // 1500.
                var fireRange = MathF.Min(MaxStructureFireRange,
                    MathF.Max(WeaponReach(weap) * node.GetMult(node.RangeMult, 1f), MeleeEngageFloor));
                var minRange = WeaponMinRange(weap);
                inRange = delta.Length() <= fireRange && delta.Length() >= minRange &&
                          HasClearShotAt(ref obj);
            }
            else
            {
                // Melee against structures is more lenient than against actors: 80 more units
                // horizontally and 160 more vertically.
                var engageRange = MathF.Max(weaponRange, MeleeEngageFloor) + 80f;
                inRange = horiz <= engageRange &&
                          MathF.Abs(delta.Z) <= 224f * MathF.Max(1f, node.Actor.Scale) + 160f;
            }

            if (!inRange)
            {
                // A fixed NPC marks an out-of-range structure unreachable at once; breach targets
                // skip the stuck check and keep walking.
                if (node.FixedPosition || !breachingStructure && MakingNoProgress(now, obj.Position))
                {
                    MarkUnreachable(obj, now);
                    ClearStructureTarget();
                    return;
                }

                // Re-paths only when there is no goal or the goal is more than 64 units from the
                // structure.
                if (!node.Walker.HasGoal ||
                    Vector3.Distance(node.Walker.GoalPosition, obj.Position) > 64f)
                {
                    node.Walker.SetGoalPosition(obj.Position, true, true, null, true);
                }

                return;
            }

            // Reaching range resets the stuck sampling for the next approach.
            ResetProgress();

            if (ranged && now < reloadUntil)
                return;

            var attackDelay = node.CurrentAttackDelay;
            // && binds tighter than ||: a running attack timer blocks on its own, the attack delay
            // only when nonzero.
            if (attackDelay != 0 && now <= attackDelay || node.AttackTimerId != 0)
                return;

            if (node.Walker.HasGoal)
                node.Walker.StopWalking();

            node.Actor.SetRotation(Extensions.LookAt(node.Actor.Position, obj.Position));

            var (attackAct, attackAction) = GetAttackAction();
            node.SetAttackEvent(attackAct ?? "");
            node.SetAttackAction(attackAction);
            // If the structure attack is refused, no ammo is spent.
            if (!node.Actor.DoStructureAttack(obj))
                return;

            if (ranged)
            {
                if (--ammo <= 0)
                {
                    reloadUntil = now + CurrentReloadDelayMs;
                    foreach (var ev in ReloadAnimEvents)
                    {
                        if (node.Actor.PlayAnimEvent(ev))
                            break;
                    }
                }
            }
        }
    }
}
