/*
 * Runs perception for one AI node. Each Tick first turns the node's simulation events into sounds,
 * corpse reports, combat alerts and door reactions. Then, on a throttled scan, it collects nearby
 * actors, decides line of sight and field of view for each, and feeds each one into either direct
 * sight or a 0–100 detection meter that is mirrored onto the target through SetSneakDetection.
 * Scan results are published as new NearbyActors and VisibleActors lists, a Suspicion value and an
 * optional LOS debug probe, and detected, lost and greet transitions go to the node through
 * CallAction. The engagement, LOS-grace and detection-level tables all key on actor ids, so
 * ForgetDetection clears an id from all three at once. Sounds decay on every tick, while the other
 * timers decay by the elapsed time of each scan.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.WorldSpaceSim.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Server76.Logic.AI
{
    public partial class AIDetection
    {
        // LOS-debug probe: recomputed on every detection scan, but only while a client viewer is active.
        public volatile LosDebugProbe LastLosProbe;
        /// <summary>
        /// Static, so a single client debug packet switches probe computation on for every
        /// AIDetection instance at once.
        /// </summary>
        private static long losProbeViewerSeenTicks;   // Stopwatch ticks of the last client LOS-debug packet; 0 = never
        /// <summary>
        /// Probes stop being built once five seconds pass without another NoteLosProbeViewer call.
        /// </summary>
        private const double LosProbeViewerTimeoutSeconds = 5d;

        /// <summary>Refreshes the LOS-debug viewer gate.</summary>
        public static void NoteLosProbeViewer() => Interlocked.Exchange(ref losProbeViewerSeenTicks, Stopwatch.GetTimestamp());
        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic against a concurrent Exchange, including
        /// on 32-bit platforms.
        /// </summary>
        private static bool LosProbeViewerActive
        {
            get
            {
                long seen = Interlocked.Read(ref losProbeViewerSeenTicks);
                return seen != 0 && Stopwatch.GetElapsedTime(seen).TotalSeconds < LosProbeViewerTimeoutSeconds;
            }
        }
        // A LOS test between one viewer and one target (server coordinate space, Z up).
        public sealed record LosDebugProbe(Vector3 From, Vector3 To, bool Clear, uint TargetId, string Blocker);

        /// <summary>
        /// Seconds an actor stays a known target after the last refresh. The value is counted down
        /// by each scan's elapsed time.
        /// </summary>
        private const float EngagedMemorySeconds = 6f;
        /// <summary>
        /// After sight breaks, the current target still counts as recently seen for this many
        /// seconds.
        /// </summary>
        private const float LosGraceSeconds = 0.75f;
        /// <summary>
        /// Scan periods in seconds for a committed node, a near node and a far-LOD node
        /// respectively.
        /// </summary>
        private const float ScanIntervalCombat = 0.066f;
        private const float ScanIntervalNear = 0.15f;
        private const float ScanIntervalIdle = 0.25f;
        /// <summary>
        /// A stored sound's lifetime is its level times this value. For example, level 0.5 is kept
        /// for 2 seconds.
        /// </summary>
        private const float SoundMemorySeconds = 4f;

        /// <summary>
        /// The highest remaining detection level among players this node is aggressive to who were
        /// not detected in the last scan, or 0 when there are none.
        /// </summary>
        public float Suspicion { get; private set; }
        /// <summary>
        /// Position of the player who set Suspicion, taken at scan time. It is Vector3.Zero when
        /// Suspicion is 0.
        /// </summary>
        public Vector3 SuspicionSource { get; private set; }
        /// <summary>
        /// Replaced by a new list on each scan rather than changed in place, so a reference taken
        /// earlier keeps its old contents.
        /// </summary>
        public List<Actor> VisibleActors { get; private set; } = new();
        /// <summary>Where each actor seen in the last scan stands now.</summary>
        public IReadOnlyDictionary<Actor, Vector3> KnownPositions => VisibleActors.ToDictionary(actor => actor, actor => actor.Position);
        /// <summary>
        /// Every enabled actor other than this node in the same location and within the perception
        /// radius, dead ones included. It is rebuilt on each scan.
        /// </summary>
        public List<Actor> NearbyActors { get; private set; } = new();
        /// <summary>
        /// Keyed by exact sound position, with the value being seconds left to remember it. A new
        /// sound at the same position overwrites the old entry.
        /// </summary>
        public ConcurrentDictionary<Vector3, float> NearbySounds { get; private set; } = new();
        private readonly AINode node;
        /// <summary>
        /// Seconds gathered since the last scan. A scan runs and resets it to zero once it reaches
        /// ScanInterval().
        /// </summary>
        private float detectionTime;
        /// <summary>
        /// Detection meter per actor id, kept between 0 and 100. An entry is removed when it falls
        /// to 0.
        /// </summary>
        private readonly ConcurrentDictionary<uint, float> detectionLevels = new();
        /// <summary>
        /// Seconds of engagement left per actor id. While positive, the actor is a known target, so
        /// it can be seen outside the field of view.
        /// </summary>
        private readonly Dictionary<uint, float> engagedMemory = new();
        /// <summary>
        /// Seconds of LOS grace left per actor id. It is refreshed to LosGraceSeconds whenever the
        /// actor is in sight.
        /// </summary>
        private readonly Dictionary<uint, float> losGrace = new();
        /// <summary>
        /// Ids already passed to OnCorpseSeen, so each corpse is reported once until the set is
        /// cleared after passing 64 entries.
        /// </summary>
        private readonly HashSet<uint> seenCorpses = new();
        /// <summary>
        /// Players greeted during their current stretch of visibility. An id is pruned as soon as
        /// the player drops out of VisibleActors, so a later sighting can greet again.
        /// </summary>
        private readonly HashSet<uint> greetedPlayers = new();
        /// <summary>
        /// Scratch lists keep a copy of keys so dictionaries can be changed while walking them,
        /// without a fresh allocation on each scan.
        /// </summary>
        private readonly List<uint> engagedKeyScratch = new();
        private readonly List<uint> losGraceScratch = new();
        private readonly List<Vector3> soundExpireScratch = new();
        private readonly List<uint> detectionExpireScratch = new();
        private readonly HashSet<uint> nearbyActorIds = new();

        // Non-sneaking hostile actors in sight within this range are detected at once.
        private const float CloseAggroRange = 256f;

        public AIDetection(AINode aINode)
        {
            node = aINode;
        }

        /// <summary>
        /// Examples: a node with a combat or Babylon target scans every 0.066 s, a far-LOD idle
        /// node every 0.25 s, and any other node every 0.15 s.
        /// </summary>
        private float ScanInterval()
        {
            // Committed nodes (combat target or Babylon target) scan fastest.
            if (node.Combat?.HasTarget == true || node.Babylon?.Target != null) return 0.066f;
            return node.LodFar ? 0.25f : 0.15f;
        }

        /// <summary>
        /// Passes straight through to the world simulation's random position picker for the given
        /// location.
        /// </summary>
        public Vector3 GetRandomPosition(Vector3 position, uint locationId, float radius)
        {
            return node.Actor.worldState.WorldSim.RandomPositionAround(position, locationId, radius);
        }

        /// <summary>
        /// Expects the frame delta in seconds. The scan body runs only when enough time has built
        /// up, but sound decay at the end runs on every call.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // Translate the node's own simulation entity events into detection stimuli first.
            DrainSimEvents();

            // Engagement refreshes queued by NoteAttacker.
            while (pendingAttackers.TryDequeue(out uint engagedId))
            {
                // A queued attacker becomes a known target for the full engagement window.
                engagedMemory[engagedId] = EngagedMemorySeconds;
                // Raising the accumulator to the scan period makes the check below succeed on this
                // same tick, so the attacker is assessed at once.
                detectionTime = MathF.Max(detectionTime, ScanInterval());
            }

            detectionTime += deltaTime;
            var scanInterval = ScanInterval();
            if (detectionTime >= scanInterval)
            {
                // The full gap since the last scan, used to scale detection gain and timer decay.
                // A late scan of 0.3 s therefore applies 0.3 s of change.
                var scanTime = detectionTime;
                detectionTime = 0f;

                // Perception radius has a floor of 128, Babylon nodes get a floor of 2048, and
                // sleep scales it to 30%. For example, Perception 500 while asleep gives 150.
                var perception = MathF.Max(128f, node.Perception);
                if (node.Babylon != null)
                {
                    perception = MathF.Max(2048f, perception);
                }
                if (node.Sleeping) perception *= 0.3f;
                var perceptionSq = perception * perception;
                var aiPosition = node.Actor.Position;
                // Eye height added above this node's position for sight rays. It is lower while
                // the node itself sneaks.
                var losOrigin = node.Actor.IsSneaking() ? 64f : 128f;

                // Writes this scan's radius and field of view into the agent's perception trace.
                var perceptTrace = node.Agent?.Perception;
                if (perceptTrace != null)
                {
                    perceptTrace.SightRadius = perception;
                    perceptTrace.FovDegrees = node.FieldOfVision;
                }
                // A trace whose Version is above zero counts as filled. Nearby and visible sets
                // are then read from it instead of the actor index.
                var governed = perceptTrace != null
                               && perceptTrace.Version > 0;
                HashSet<uint> governedSeenIds = null;
                var nearbyActors = new List<Actor>(NearbyActors.Count);
                if (governed)
                {
                    // Applies the same filters as the index branch: not self, enabled, same
                    // location, and within the squared radius.
                    foreach (var nb in perceptTrace.Nearby)
                    {
                        var actor = nb.Actor;
                        if (actor == null || ReferenceEquals(actor, node.Actor) || actor.Disabled) continue;
                        if (actor.LocationId != node.Actor.LocationId) continue;
                        if (Vector3.DistanceSquared(actor.Position, aiPosition) > perceptionSq) continue;
                        nearbyActors.Add(actor);
                    }
                    // Ids the trace reports as visible. These stand in for the line-of-sight test
                    // on actors inside the field of view.
                    governedSeenIds = new HashSet<uint>();
                    foreach (var sv in perceptTrace.Visible)
                        if (sv.Actor != null) governedSeenIds.Add(sv.Actor.EntityId);
                }
                else
                {
                    // The index query is checked again against the exact squared radius before an
                    // actor is kept.
                    foreach (var actor in node.Actor.worldState.ActorIndex.Query(
                                 node.Actor.LocationId, aiPosition, perception))
                    {
                        if (ReferenceEquals(actor, node.Actor) || actor.Disabled
                            || actor.LocationId != node.Actor.LocationId) continue;
                        if (Vector3.DistanceSquared(actor.Position, aiPosition) > perceptionSq) continue;
                        nearbyActors.Add(actor);
                    }
                }
                NearbyActors = nearbyActors;
                // Detection state is dropped for anyone absent from the new nearby list before the
                // meters are updated.
                ForgetAbsentActors(nearbyActors);

                // Visible ids from the previous scan let the loop tell new sightings and losses
                // apart from ongoing ones.
                var previousVisible = VisibleActors;
                previousVisibleIds.Clear();
                foreach (var actor in previousVisible)
                {
                    previousVisibleIds.Add(actor.EntityId);
                }
                currentVisibleIds.Clear();
                var visibleActors = new List<Actor>(previousVisible.Count);
                var playerThreat = 0f;
                var playerThreatPosition = Vector3.Zero;
                // The debug probe target is chosen by score: 2 for the current target, 1 for a
                // player, and AI actors are skipped. Ties go to the nearest actor.
                Actor losProbeTarget = null;
                var losProbeRange = 0f;
                var losProbeScore = 0;
                var losProbeDistanceSq = float.MaxValue;
                // What this node is committed to: Babylon target, else combat target.
                var currentTarget = node.Babylon?.Target ?? node.Combat?.Target;
                foreach (var actor in NearbyActors)
                {
                    var previouslyVisible = previousVisibleIds.Contains(actor.EntityId);

                    // Dead actors are never detected. If one was visible last scan, it is reported
                    // lost here.
                    if (actor.IsDead)
                    {
                        // AI corpses are reported once each, and only with a direct line of sight
                        // from this node's position.
                        if (actor.IsAI && !seenCorpses.Contains(actor.EntityId))
                        {
                            // Only corpses of non-hostile NPCs are reported.
                            if (!node.Actor.IsFactionHostileTo(actor)
                                && node.Actor.worldState.WorldSim.LineOfSight(
                                    aiPosition, node.Actor.LocationId, actor.Position)
                                && seenCorpses.Add(actor.EntityId))
                                node.OnCorpseSeen(actor);
                        }

                        if (previouslyVisible)
                            node.CallAction(AINodeActions.LostTarget, actor);
                        continue;
                    }

                    var hasEngagement = engagedMemory.TryGetValue(actor.EntityId, out var engagedRemaining) && engagedRemaining > 0f;
                    // A known target is the committed target or anyone with positive engagement
                    // time.
                    var isKnownTarget = ReferenceEquals(currentTarget, actor) || hasEngagement;
                    var targetHeight = actor.IsSneaking() ? 32f : 64f;
                    var hasFieldOfViewContact = IsInFieldOfView(actor);

                    // Governed actors read the perception trace for anyone in view; known targets outside
                    // the field of view still get a direct LOS query.
                    bool hasLineOfSight;
                    if (governed)
                    {
                        // In governed mode, an actor in view uses the trace's visibility. An actor
                        // out of view gets a direct ray only when it is a known target, and is
                        // otherwise not seen.
                        hasLineOfSight = hasFieldOfViewContact
                            ? governedSeenIds.Contains(actor.EntityId)
                            : isKnownTarget
                                && node.Actor.worldState.WorldSim.LineOfSight(
                                    aiPosition, node.Actor.LocationId, actor.Position, losOrigin, targetHeight);
                    }
                    else
                    {
                        // Without a trace, every nearby actor gets a direct ray from eye height to
                        // the target's height.
                        hasLineOfSight = node.Actor.worldState.WorldSim.LineOfSight(
                            aiPosition, node.Actor.LocationId, actor.Position, losOrigin, targetHeight);
                    }
                    // Example: a player at distance 300 and a committed AI target at distance 900
                    // are both in range. The target scores 2 and wins the probe despite being
                    // farther.
                    var losProbeScoreForActor = ReferenceEquals(currentTarget, actor) ? 2 : actor.IsAI ? 0 : 1;
                    if (losProbeScoreForActor > 0)
                    {
                        var losProbeDistanceForActor = Vector3.DistanceSquared(aiPosition, actor.Position);
                        if (losProbeScoreForActor > losProbeScore
                            || (losProbeScoreForActor == losProbeScore && losProbeDistanceForActor < losProbeDistanceSq))
                        {
                            losProbeScore = losProbeScoreForActor;
                            losProbeTarget = actor;
                            losProbeRange = targetHeight;
                            losProbeDistanceSq = losProbeDistanceForActor;
                        }
                    }

                    // Known targets count as in sight without being in the field of view; everyone
                    // else needs both the ray and the view cone.
                    var inSight = hasLineOfSight && (isKnownTarget || hasFieldOfViewContact);
                    if (inSight)
                    {
                        losGrace[actor.EntityId] = LosGraceSeconds;
                    }
                    var losGraceRemaining = losGrace.TryGetValue(actor.EntityId, out var graceRemaining) && graceRemaining > 0f;
                    // Since && binds tighter than ||, grace extends sight only for the current
                    // target, not for other engaged actors.
                    var hasRecentLineOfSight = inSight || ReferenceEquals(currentTarget, actor) && losGraceRemaining;
                    // Actors kept in sight keep their engagement memory fresh while they are opponents.
                    if (inSight && previouslyVisible)
                    {
                        // Babylon decides who is an opponent when it is present; otherwise plain
                        // aggression decides. Only sight held across two scans refreshes
                        // engagement.
                        if (node.Babylon?.IsOpponent(actor) ?? node.Actor.IsAggressiveTo(actor))
                            engagedMemory[actor.EntityId] = EngagedMemorySeconds;
                    }

                    // Babylon nodes see non-sneaking actors directly; everything else goes through the
                    // detection ladder.
                    var detected = node.Babylon != null && !actor.IsSneaking()
                        ? inSight
                        : UpdateDetection(actor, hasRecentLineOfSight, scanTime);
                    // Detected fires on every scan while the actor stays detected, not only when
                    // it is first seen.
                    if (detected)
                    {
                        visibleActors.Add(actor);
                        currentVisibleIds.Add(actor.EntityId);
                        node.CallAction(AINodeActions.Detected, actor);
                        // Greets players who are not treated as enemies, once per stretch of
                        // visibility, and only when the dialogue manager allows an approach
                        // greeting.
                        if (!actor.IsAI && !node.Actor.IsAggressiveTo(actor)
                            && !greetedPlayers.Contains(actor.EntityId)
                            && node.Actor.worldState.DialogueManager.CanAttemptApproachGreeting(node.Actor, actor))
                        {
                            node.CallAction(AINodeActions.Greet, actor);
                            greetedPlayers.Add(actor.EntityId);
                        }
                        // The sighting log is written only when a player first becomes visible.
                        if (!previouslyVisible && !actor.IsAI)
                            AILog.Write("[Percept] {0} SEES player {1} (dist={2:0} fov={3})",
                                TypeHelpers.ToHex(node.Actor.EntityId), TypeHelpers.ToHex(actor.EntityId),
                                Vector3.Distance(aiPosition, actor.Position), hasFieldOfViewContact);
                    }
                    else
                    {
                        // A previously visible actor that is no longer detected gets LostTarget
                        // here.
                        if (previouslyVisible)
                        {
                            node.CallAction(AINodeActions.LostTarget, actor);
                            if (!actor.IsAI && AILog.On)
                            {
                                // Blocker text computed only when logging.
                                var blocker = hasLineOfSight ? "-"
                                    : node.Actor.worldState.WorldSim.LineOfSightBlocker(
                                        aiPosition, node.Actor.LocationId, actor.Position);
                                AILog.Write("[Percept] {0} LOST player {1} (dist={2:0} fov={3} los={4} blocker={5})",
                                    TypeHelpers.ToHex(node.Actor.EntityId), TypeHelpers.ToHex(actor.EntityId),
                                    Vector3.Distance(aiPosition, actor.Position), hasFieldOfViewContact, hasLineOfSight, blocker);
                            }
                        }
                        // Example: two undetected hostile players with meters 40 and 70 give
                        // Suspicion 70, sourced at the second player's position.
                        if (!actor.IsAI && node.Actor.IsAggressiveTo(actor)
                            && detectionLevels.TryGetValue(actor.EntityId, out var remainingSuspicion)
                            && remainingSuspicion > playerThreat)
                        {
                            playerThreat = remainingSuspicion;
                            playerThreatPosition = actor.Position;
                        }
                    }
                }

                // Actors seen last scan that left perception range are lost as well.
                foreach (var actor in previousVisible)
                {
                    // Actors still nearby but undetected already got LostTarget in the loop. The
                    // nearby check keeps them from being reported twice.
                    if (!currentVisibleIds.Contains(actor.EntityId) && !nearbyActors.Contains(actor))
                        node.CallAction(AINodeActions.LostTarget, actor);
                }
                // Publishing happens after the loop, so VisibleActors and Suspicion always
                // describe one complete scan.
                VisibleActors = visibleActors;
                // Greeting state resets for any player who is not visible in this scan.
                greetedPlayers.RemoveWhere(playerId => !currentVisibleIds.Contains(playerId));
                Suspicion = playerThreat;
                SuspicionSource = playerThreatPosition;
                // The probe always casts a direct world ray, even in governed mode, so its Clear
                // flag reflects world geometry rather than the trace.
                if (LosProbeViewerActive && (losProbeTarget != null))
                {
                    // Both ends are raised on Z by the same eye and target heights the sight test
                    // used.
                    var losProbeFrom = aiPosition + new Vector3(0f, 0f, losOrigin);
                    var losProbeTo = losProbeTarget.Position + new Vector3(0f, 0f, losProbeRange);
                    var losProbeClear = node.Actor.worldState.WorldSim.LineOfSight(
                        aiPosition, node.Actor.LocationId, losProbeTarget.Position, losOrigin, losProbeRange);
                    // Blocker text only when blocked.
                    LastLosProbe = new LosDebugProbe(
                        losProbeFrom, losProbeTo, losProbeClear, losProbeTarget.EntityId,
                        losProbeClear ? null
                        : node.Actor.worldState.WorldSim.LineOfSightBlocker(
                            aiPosition, node.Actor.LocationId, losProbeTarget.Position));
                }
                else
                {
                    // Cleared when no viewer is active or no actor qualifies, so a stale probe is
                    // never left behind.
                    LastLosProbe = null;
                }

                // Example: 6 s of engagement on a node scanning every 0.066 s runs out after about
                // 91 scans without a refresh.
                if (engagedMemory.Count > 0)
                {
                    engagedKeyScratch.Clear();
                    engagedKeyScratch.AddRange(engagedMemory.Keys);
                    foreach (var actorId in engagedKeyScratch)
                    {
                        // The compound assignment stores the reduced time and yields it, so a
                        // single lookup both updates and tests the entry.
                        var remaining = engagedMemory[actorId] -= scanTime;
                        if (remaining <= 0f)
                        {
                            engagedMemory.Remove(actorId);
                        }
                    }
                }

                // LOS grace counts down the same way. Entries at zero or below are removed, which
                // ends the grace for that actor.
                if (losGrace.Count > 0)
                {
                    losGraceScratch.Clear();
                    losGraceScratch.AddRange(losGrace.Keys);
                    foreach (var actorId in losGraceScratch)
                    {
                        var remaining = losGrace[actorId] -= scanTime;
                        if (remaining <= 0f)
                        {
                            losGrace.Remove(actorId);
                        }
                    }
                }

                // Clearing the whole set once it passes 64 ids bounds its size. Any corpse still
                // nearby may then be reported again.
                if (seenCorpses.Count > 64)
                    seenCorpses.Clear();

                // Runs on the same scan cadence with the same elapsed time.
                TickContainerScan(scanTime);
            }

            // Sounds are aged on every tick by the frame delta, not by scan time. Expired keys are
            // collected first and removed afterwards.
            if (!NearbySounds.IsEmpty)
            {
                soundExpireScratch.Clear();
                foreach (var kvp in NearbySounds)
                {
                    // Example: a sound stored with 2 s of life is gone after 2 s of frame deltas.
                    var expired = kvp.Value - deltaTime;
                    if (expired <= 0f)
                    {
                        soundExpireScratch.Add(kvp.Key);
                    }
                    else
                    {
                        NearbySounds[kvp.Key] = expired;
                    }
                }
                foreach (var key in soundExpireScratch)
                {
                    NearbySounds.TryRemove(key, out _);
                }
            }
        }

        /// <summary>
        /// Both the Ally and DislikeAlly reactions count as allied for alerts and anger.
        /// </summary>
        internal static bool IsAlliedAlert(GroupCombatReaction reaction)
            => reaction == GroupCombatReaction.Ally || reaction == GroupCombatReaction.DislikeAlly;

        /// <summary>
        /// Distance cull: forgets detection of actors that are gone, dead, elsewhere or out of perception range.
        /// </summary>
        internal void ForgetDistantActors()
        {
            // Uses the same 128 floor and sleep scaling as the scan radius, with the Babylon floor
            // left out.
            var perception = MathF.Max(128f, node.Perception) * (node.Sleeping ? 0.3f : 1f);
            // Enumerating a ConcurrentDictionary while ForgetDetection removes keys does not
            // throw, so no key copy is needed here.
            foreach (var actorId in detectionLevels.Keys)
            {
                var actor = node.Actor.worldState.ActorManager.GetActor(actorId);
                if (actor == null || actor.Disabled || actor.IsDead
                    || actor.LocationId != node.Actor.LocationId
                    || Vector3.DistanceSquared(actor.Position, node.Actor.Position) > perception * perception)
                    ForgetDetection(actorId);
            }
        }

        /// <summary>
        /// Ids detected in the current scan, used to find losses and to prune greeting state.
        /// </summary>
        private HashSet<uint> currentVisibleIds = new();
        private readonly HashSet<uint> previousVisibleIds = new();

        /// <summary>
        /// Presence-based forget: drops detection of every actor not present in the given nearby set.
        /// </summary>
        internal void ForgetAbsentActors(IReadOnlyCollection<Actor> nearby)
        {
            // Without any detection levels there is nothing to forget, so the id set is not built.
            if (detectionLevels.IsEmpty)
                return;

            nearbyActorIds.Clear();
            foreach (var actor in nearby)
            {
                // Only enabled, living actors in this node's location count as present. Detection
                // of dead ones is dropped too.
                if (!actor.Disabled && !actor.IsDead && actor.LocationId == node.Actor.LocationId)
                    nearbyActorIds.Add(actor.EntityId);
            }

            // Ids are gathered first and forgotten afterwards, so the meter table is not changed
            // while it is being walked.
            detectionExpireScratch.Clear();
            foreach (var actorId in detectionLevels.Keys)
            {
                if (!nearbyActorIds.Contains(actorId))
                    detectionExpireScratch.Add(actorId);
            }
            foreach (var actorId in detectionExpireScratch)
                ForgetDetection(actorId);
        }

        /// <summary>
        /// Drop everything this node believes it can currently see, has engaged or suspects.
        /// </summary>
        internal void ClearDetection()
        {
            // Forgetting each id also resets that actor's sneak meter as shown to this node.
            if (!detectionLevels.IsEmpty)
            {
                foreach (var actorId in detectionLevels.Keys)
                    ForgetDetection(actorId);
            }
            // The lists are replaced rather than cleared, so a list reference handed out earlier
            // keeps its contents.
            if (VisibleActors.Count > 0)
                VisibleActors = new List<Actor>();
            if (NearbyActors.Count > 0)
                NearbyActors = new List<Actor>();
            engagedMemory.Clear();
            losGrace.Clear();
            Suspicion = 0f;
            SuspicionSource = Vector3.Zero;
        }

        /// <summary>
        /// Removes the id from all three tables and, if the actor still exists, sets its meter
        /// toward this node back to 0 and Not_Detected.
        /// </summary>
        private void ForgetDetection(uint actorId)
        {
            detectionLevels.TryRemove(actorId, out _);
            engagedMemory.Remove(actorId);
            losGrace.Remove(actorId);
            node.Actor.worldState.ActorManager.GetActor(actorId)?
                .SetSneakDetection(node.Actor.EntityId, 0, Sneak_Mode.Not_Detected);
        }

        /// <summary>
        /// Works on the X/Y plane only, with rotation.Z as yaw and (sin, cos) as forward, so yaw 0
        /// faces +Y. With a 120° field, anything up to 60° off forward passes.
        /// </summary>
        private bool IsInFieldOfView(Actor actor)
        {
            var fieldOfVision = node.FieldOfVision;
            if (fieldOfVision >= 360f)
            {
                return true;
            }

            var toActor = actor.Position - node.Actor.Position;
            var flatToActor = new Vector2(toActor.X, toActor.Y);
            // An actor standing at this node's position counts as in view, because it has no
            // direction to normalise.
            if (flatToActor.LengthSquared() < 0.0001f)
            {
                return true;
            }

            flatToActor = Vector2.Normalize(flatToActor);
            var rotation = node.Actor.Rotation;
            var forward = Vector2.Normalize(new Vector2(MathF.Sin(rotation.Z), MathF.Cos(rotation.Z)));
            // Clamping the dot product keeps rounding just past ±1 from making Acos return NaN.
            var angle = MathF.Acos(Math.Clamp(Vector2.Dot(forward, flatToActor), -1f, 1f)) * (180f / MathF.PI);
            return angle <= fieldOfVision * 0.5f;
        }

        /// <summary>
        /// Actors that are not session-bound skip the meter and are detected whenever they are
        /// seen. Session-bound actors fill a meter and count as detected only at 100.
        /// </summary>
        private bool UpdateDetection(Actor actor, bool hasVisualContact, float deltaTime)
        {
            if (!actor.IsSessionBound)
            {
                return hasVisualContact;
            }

            // The difficulty multiplier scales gains only, not decay, and is floored at 0.1.
            var reactionSpeed = MathF.Max(0.1f, node.Actor.worldState.Difficulty.AiDetectionSpeedMult);

            // Within 256 units, an actor who is seen, not sneaking and treated as an enemy is
            // detected at once at full meter.
            var playerLevel = CloseAggroRange;
            if (hasVisualContact
                && !actor.IsSneaking()
                && node.Actor.IsAggressiveTo(actor)
                && Vector3.DistanceSquared(node.Actor.Position, actor.Position) <= playerLevel * playerLevel)
            {
                detectionLevels[actor.EntityId] = 100f;
                actor.SetSneakDetection(node.Actor.EntityId, 100, Sneak_Mode.Hostile);
                return true;
            }

            if (!detectionLevels.TryGetValue(actor.EntityId, out var detectionLevel))
            {
                detectionLevel = 0f;
            }

            if (!hasVisualContact)
            {
                // Without contact, the meter falls 18 per second for a sneaker and 45 otherwise.
                // For example, a 0.25 s scan drops a non-sneaker by 11.25.
                detectionLevel -= actor.IsSneaking() ? 18f * deltaTime : 45f * deltaTime;
            }
            else if (!actor.IsSneaking())
            {
                // Example: with Perception 512 at distance 256, the gain is 35 + 145 × 0.5 = 107.5
                // per second. A 0.15 s scan then adds about 16.1 at multiplier 1.
                detectionLevel += StandingVisualGain(Vector3.Distance(node.Actor.Position, actor.Position), node.Perception) * deltaTime * reactionSpeed;
            }
            else
            {
                detectionLevel += GetSneakVisualGain(actor) * deltaTime * reactionSpeed;
            }

            // A meter reaching 0 is removed, yet its zero value and mode are still pushed to the
            // actor below.
            detectionLevel = Math.Clamp(detectionLevel, 0f, 100f);
            if (detectionLevel <= 0f)
            {
                detectionLevels.TryRemove(actor.EntityId, out _);
            }
            else
            {
                detectionLevels[actor.EntityId] = detectionLevel;
            }
            // The actor receives the rounded meter as a byte together with the matching sneak
            // mode.
            actor.SetSneakDetection(node.Actor.EntityId, (byte)Math.Clamp(MathF.Round(detectionLevel), 0f, 100f), ToSneakMode(detectionLevel));
            return detectionLevel >= 100f;
        }

        /// <summary>
        /// Example: a moving sneaker with Sneak 6 in daylight, right next to this node with no
        /// light and multiplier 1, gives 80 × 1.25 × (1 − 0.4) = 60 per second.
        /// </summary>
        private float GetSneakVisualGain(Actor actor)
        {
            var distanceToActor = Vector3.Distance(node.Actor.Position, actor.Position);
            var perception = MathF.Max(128f, node.Perception);
            var closeness = 1f - Math.Clamp(distanceToActor / perception, 0f, 1f);
            // Sneak skill cuts the gain by up to 75%, a cap reached once Sneak is 11.25 or more.
            var sneakSkill = Math.Clamp(actor.GetSPECIAL(SPECIAL.Sneak) / 15f, 0f, 0.75f);
            var movementLoudness = actor.IsSprinting() ? 2.2f : actor.IsMoving() ? 1.25f : 0.65f;
            var lightLoudness = actor.IsPipboyLightOn() ? 1.6f : 1f;
            var difficultySensitivity = Math.Max(0.1f, node.SneakDetectionMult);
            // Night hours (21:00-05:00) reduce visual gain.
            var gameHour = node.Actor.worldState.GameHourOfDay;
            // The night window wraps past midnight, so it is tested with OR rather than as a
            // single range.
            var hourLoudness = gameHour >= 21.0f || gameHour < 5.0f ? 0.55f : 1f;
            return (8f + 72f * closeness) * movementLoudness * lightLoudness * difficultySensitivity * hourLoudness * (1f - sneakSkill);
        }

        /// <summary>
        /// Pure function of distance and this node's own effective Perception: 35 base, plus up to 145
        /// scaled by closeness.
        /// </summary>
        internal static float StandingVisualGain(float distance, float perception)
            => 35f + 145f * (1f - Math.Clamp(distance / MathF.Max(128f, perception), 0f, 1f));

        /// <summary>
        /// Meter thresholds: 100 is Hostile, 75 up to 100 Suspicious, 25 up to 75 Eluded, and below
        /// 25 Not_Detected.
        /// </summary>
        private static Sneak_Mode ToSneakMode(float detection)
        {
            if (detection >= 100f)
            {
                return Sneak_Mode.Hostile;
            }

            if (detection >= 75f)
            {
                return Sneak_Mode.Suspicious;
            }

            if (detection >= 25f)
            {
                return Sneak_Mode.Eluded;
            }

            return Sneak_Mode.Not_Detected;
        }

        /// <summary>
        /// Consume the node's own simulation entity events (noise, death, alert, damage, door state) and
        /// turn them into detection stimuli. No-op when the node has no agent.
        /// </summary>
        private void DrainSimEvents()
        {
            var agent = node.Agent;
            if (agent == null)
            {
                return;
            }

            // Events are drained, so each one is handled once. An empty batch returns before any
            // work.
            var events = agent.DrainEvents();
            if (events.Length == 0)
            {
                return;
            }
            var actor = node.Actor;
            foreach (var evt in events)
            {
                switch (evt.Kind)
                {
                    case SimEventKind.Noise:
                        // A payload of the wrong type is skipped silently.
                        if (evt.Payload is not ValueTuple<Actor, SoundTypes> noise)
                        {
                            continue;
                        }
                        var noisy = noise.Item1;
                        var noiseKind = noise.Item2;
                        if (noisy == null || ReferenceEquals(noisy, actor) || actor.LocationId != noisy.LocationId)
                        {
                            continue;
                        }
                        // A noise at exactly this node's position is ignored.
                        if (evt.Position == actor.Position)
                        {
                            continue;
                        }
                        // Only noises from opponents are kept, judged by Babylon when present and
                        // by aggression otherwise.
                        var noiseIsThreat = node.Babylon?.IsOpponent(noisy) ?? actor.IsAggressiveTo(noisy);
                        if (!noiseIsThreat)
                        {
                            continue;
                        }
                        // AddSound may still drop the noise, depending on hearing radius, sound
                        // type and level.
                        AddSound(evt.Position, Vector3.Distance(actor.Position, evt.Position), noiseKind);
                        // Babylon is told about gunfire even when AddSound drops the sound.
                        if (noiseKind == SoundTypes.WeaponDischarge && node.Babylon is { } babylon)
                            babylon.ObserveWeaponDischarge(noisy);
                        continue;

                    case SimEventKind.Death:
                        // A hostile's corpse does not count as a sighting.
                        if (evt.Payload is not Actor dead || ReferenceEquals(dead, actor)
                            || actor.IsFactionHostileTo(dead) || !seenCorpses.Add(dead.EntityId))
                        {
                            continue;
                        }
                        node.OnCorpseSeen(dead);
                        continue;

                    // An allied emitter's alert: adopt the fight against the triggerer.
                    case SimEventKind.Alert:
                        // The emitter must exist, share this node's location and count as allied
                        // before its alert is taken up.
                        var emitter = actor.worldState.ActorManager.GetActor(evt.SourceEntityId);
                        if (emitter == null || emitter.LocationId != actor.LocationId)
                            continue;
                        if (!IsAlliedAlert(actor.GetFactionReaction(emitter)))
                            continue;
                        // The triggerer must be another actor in the same location, this node must
                        // have aggression on, and it must be aggressive toward the triggerer.
                        if (evt.Payload is not Actor alertTriggerer || ReferenceEquals(alertTriggerer, actor)
                            || alertTriggerer.LocationId != actor.LocationId || !node.Aggression
                            || !actor.IsAggressiveTo(alertTriggerer))
                            continue;
                        node.Combat?.ReceiveAlert(alertTriggerer, alertTriggerer.Position);
                        continue;

                    // An ally was damaged: players who attacked him earn anger, and hostile attackers
                    // are adopted as combat alerts.
                    case SimEventKind.Damage:
                        if (evt.Payload is not ValueTuple<Actor, Actor> damage)
                            continue;
                        // The payload is an (attacker, victim) pair. Damage to this node itself or
                        // by this node is ignored.
                        var (attacker, victim) = damage;
                        if (ReferenceEquals(victim, actor)
                            || attacker == null || ReferenceEquals(attacker, actor))
                            continue;
                        // Only damage to an allied victim matters. Sneaking attackers and nodes
                        // without aggression ignore it.
                        var reaction = actor.GetFactionReaction(victim);
                        if ((reaction != GroupCombatReaction.Ally
                             && reaction != GroupCombatReaction.DislikeAlly)
                            || !node.Aggression || attacker.IsSneaking())
                            continue;

                        // A player attacker earns anger even if this node is not yet aggressive to
                        // that player.
                        if (!attacker.IsAI)
                        {
                            if (IsAlliedAlert(actor.GetFactionReaction(victim)))
                                node.RegisterAnger(attacker.EntityId);
                        }
                        // A combat alert follows only when this node is aggressive toward the
                        // attacker, positioned where the damage happened.
                        if (!actor.IsAggressiveTo(attacker))
                            continue;
                        node.Combat?.ReceiveAlert(attacker, evt.Position);
                        continue;

                    case SimEventKind.DoorState:
                        // Door changes are passed on with their position only.
                        node.OnDoorDisturbance(evt.Position);
                        continue;
                }
            }
        }

        public void AddSound(Vector3 soundPosition, float soundDistance, SoundTypes types)
        {
            // Babylon nodes accept only walking, running, weapon-discharge and explosion sounds.
            if (node.Babylon != null && types != SoundTypes.Walking && types != SoundTypes.Running
                && types != SoundTypes.WeaponDischarge && types != SoundTypes.Explosion)
                return;
            var hearingRadius = node.ListeningRadius;
            if (node.Sleeping) hearingRadius *= 0.5f; // half hearing while asleep
            // Close explosions are a flee stimulus.
            if (types == SoundTypes.Explosion && soundDistance < 400f)
                node.Combat?.PanicDodge(soundPosition);
            var coefficient = types switch
            {
                SoundTypes.Explosion => 3f,
                SoundTypes.WeaponDischarge => 2.25f,
                SoundTypes.Running => 1.6f,
                SoundTypes.Sneaking => 0.12f,
                SoundTypes.Melee => 1.4f,
                _ => 1f,
            };
            // Example: with a hearing radius of 1000 and a gunshot at 400, the level is (1 − 0.4)
            // × 2.25 = 1.35, which is kept for 5.4 s.
            if (soundDistance <= hearingRadius)
            {
                var soundLevel = (1f - Math.Clamp(soundDistance / hearingRadius, 0f, 1f)) * coefficient;
                // Levels of 0.25 or less are dropped, so a sneaking sound, which peaks at 0.12, is
                // never stored.
                if (soundLevel > 0.25f)
                {
                    // A louder or quieter sound at the same position replaces the remaining time
                    // rather than adding to it.
                    NearbySounds[soundPosition] = soundLevel * SoundMemorySeconds;
                }
            }
        }
    }
}
