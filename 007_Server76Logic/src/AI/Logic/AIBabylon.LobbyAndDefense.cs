namespace Server76.Logic.AI.Logic
{
    using System.Linq;
    using System.Numerics;
    using Server76.Common;
    using Server76.Logic.WorldSpaceSim.Nav;
    using Server76.Logic.World.Babylon;
    using Server76.Logic.World.Classes;
    using Server76.Logic;

    /// <summary>
    /// The solo-server Battle Royale bot: a small state machine that drives an NW AIActor
    /// around a Babylon match through AIWalk's normal goal movement, and acts on the server.
    /// </summary>
    public partial class AIBabylon
    {
        /// <summary>
        /// When no data path is configured, memory stays null, so the settings are read again on
        /// every access and every memory feature quietly yields defaults.
        /// </summary>
        private BabylonBotMemory Memory
            => memory ??= Server76.Logic.Common.Settings.Instance?.ServerDataPath is { Length: > 0 } path
                ? BabylonBotMemory.Open(path)
                : null;

        // Seconds of lead this bot has learned to keep before leaving for the storm; zero
        // without a memory.
        private float LearnedStormLead => Memory?.StormLead(node.Actor.Name) ?? 0f;

        // True when this bot's own deaths mark this exact point as dangerous for that cause.
        private bool LearnedDanger(Vector3 position, string cause)
            => Memory?.Dangerous(node.Actor.Name, node.Actor.LocationId, position, cause) ?? false;

        // Records, once per death, where and why this bot died and who killed it.
        internal void RememberDeath()
        {
            // The flag makes repeated death notifications a no-op. Deaths before the round starts
            // are never recorded.
            if (deathRemembered || !match.State.roundstarted)
                return;
            deathRemembered = true;

            var actor = node.Actor;
            // Causes are checked in order: killed by another entity, then outside the circle, then
            // inside an unexpired nuke zone. A self-kill is never recorded as combat.
            string cause = actor.KilledBy is not 0u && actor.KilledBy != actor.EntityId
                ? "combat"
                : !match.State.GetCircle().PointWithinCircle(new System.Numerics.Vector2(actor.Position.X, actor.Position.Y))
                    ? "storm"
                    : match.State.NukeZones.Values.Any(z => match.State.elapsedtime.TotalSeconds < z.ExpiresAt
                        && System.Numerics.Vector2.DistanceSquared(z.Center,
                            new System.Numerics.Vector2(actor.Position.X, actor.Position.Y)) <= z.Radius * z.Radius)
                        ? "hazard"
                        : "unknown";
            Memory?.Remember(actor.Name, actor.LocationId, actor.Position, cause);

            var attacker = actor.worldState.ActorManager.GetActors()
                .FirstOrDefault(a => a.EntityId == actor.KilledBy);
            if (attacker is not null && attacker != actor)
                Memory?.RecordOpponentLoss(actor.Name, OpponentIdentity(attacker));
            // Opponent losses are written out right away rather than batched.
            memory?.FlushOpponents(force: true);
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.DEBUG,
                "NW bot {0}: remembered {1} death at {2}", actor.Name, cause, actor.Position);
        }

        // Whether this bot has put on its remembered outfit this round.
        internal bool HasLobbyOutfit => lobbyOutfitChosen;

        // Called when this bot is punched during the lobby wait: it answers with a punch of
        // its own. Returns false when it does not answer (dead, out of reach, another place).
        internal bool NotifyLobbyPunch(Actor attacker)
        {
            var actor = node.Actor;
            // Fists only resolve at arm's reach, so ignore anything further away.
            if (actor.Disabled || actor.IsDead
                || actor.LocationId == Server76.Logic.Services.ServiceClasses.WorldStateService.Appalachia
                || attacker is null || attacker == actor || attacker.LocationId != actor.LocationId
                || attacker.Disabled || attacker.IsDead
                || System.Numerics.Vector3.DistanceSquared(actor.Position, attacker.Position) > 220f * 220f)
                return false;

            EndLobbyEmote();
            node.InterruptLobbyActivity();
            EndKioskVisit(5f);
            // Clearing the resume goal stops the bot from walking back to its old spot after the
            // punch.
            lobbyResumeGoal = Vector3.Zero;
            lobbyPunchTarget = attacker;
            lobbyPunchTime = 3f;
            return true;
        }

        private bool TickLobbyActivities(float dt)
        {
            var actor = node.Actor;
            if (lobbyPunchTarget is not null)
            {
                lobbyPunchTime -= dt;
                var punched = lobbyPunchTarget;
                // The punch is dropped when its 3 second window ends or the attacker dies, is
                // disabled or leaves.
                if (lobbyPunchTime <= 0f || punched.IsDead || punched.Disabled
                    || punched.LocationId != actor.LocationId)
                    lobbyPunchTarget = null;
                else if (!node.HasLobbyActivity && node.AttackTimerId == 0 && attackCd <= 0f
                    && Vector3.DistanceSquared(actor.Position, punched.Position) <= 220f * 220f)
                {
                    node.Walker.StopWalking();
                    actor.SetRotation(Extensions.LookAt(actor.Position, punched.Position) with { Y = 0f });
                    actor.DoCombatAnimation(punched, true, 0.8f);
                    // One punch per notification, then a 1.5 second attack cooldown and a 1 second
                    // pause.
                    attackCd = 1.5f;
                    lobbyPause = 1f;
                    lobbyPunchTarget = null;
                    return true;
                }
            }

            // While an attack timer is pending, the network clock is pulsed, and it keeps going
            // for a 0.5 second tail after the timer clears.
            if (node.AttackTimerId != 0)
            {
                PulseNetworkClock();
                networkClockTail = 0.5f;
                return true;
            }

            TickNetworkClockTail(dt);

            if (lobbyKiosk is not null)
                return TickKioskVisit(dt);

            // These timers only count down on ticks that reach this point, so they pause during
            // punches, attack timers and kiosk visits.
            lobbyKioskScan -= dt;
            lobbyJumpCooldown -= dt;
            if (!actor.IsBusyInFurniture && TryStartKioskVisit())
                return true;

            // The ordinary wander/loot activities keep priority over these cosmetic jumps.
            if (node.HasLobbyActivity)
                return false;
            // Jumps are spaced by a random 8 to 25 seconds.
            if (lobbyJumpCooldown <= 0f)
            {
                lobbyJumpCooldown = MersenneRandom.Random(8f, 25f);
                // The goal is captured before the jump, which replaces it, so the walk can resume
                // afterwards. Vector3.Zero doubles as "nothing to resume".
                var goal = node.Walker.GoalPosition;
                if (node.Walker.TryCombatJump(default))
                {
                    lobbyResumeGoal = goal;
                    return true;
                }
            }
            if (lobbyResumeGoal != Vector3.Zero)
            {
                var goal = lobbyResumeGoal;
                lobbyResumeGoal = Vector3.Zero;
                node.Walker.SetGoalPosition(goal, true, false, null, false, true);
                return true;
            }
            return false;
        }

        // Puts the outfit this bot remembers back on, skipping pieces without armour data.
        internal void WearRememberedOutfit()
        {
            var actor = node.Actor;
            var remembered = Memory?.RecallOutfit(actor.Name)?.Where(
                form => actor.worldState.DataService.GetArmorData(form) is not null).ToArray();
            // If no remembered piece has armour data, nothing is worn and the bot stays eligible
            // for kiosk visits.
            if (remembered is not { Length: > 0 })
                return;
            match.ApplyBabylonApparelLoadout(actor, remembered);
            lobbyOutfitChosen = true;
        }

        // ---- lobby kiosks --------------------------------------------------

        // At most once a second, and only while no outfit has been chosen, claims a free
        // kiosk slot and heads there.
        private bool TryStartKioskVisit()
        {
            // The scan throttle is reset even when no slot is free, so claims are retried at most
            // once a second.
            if (lobbyOutfitChosen || lobbyKioskScan > 0f)
                return false;
            lobbyKioskScan = 1f;
            if (!TryClaimKioskSlot(-1, out var kiosk, out var slot))
                return false;
            // Current activity is interrupted only after a slot has actually been claimed.
            if (node.HasLobbyActivity)
                node.InterruptLobbyActivity();
            lobbyKiosk = kiosk;
            // The visit is allowed 60 seconds in all, with a random hold of 2 to 3.5 seconds.
            lobbyKioskTime = 60f;
            lobbyKioskHold = MersenneRandom.Random(2f, 3.5f);
            lobbyKioskAttempts = 0;
            lobbyKioskBrowsing = false;
            lobbyResumeGoal = Vector3.Zero;
            TakeKioskSlot(slot);
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.DEBUG,
                "NW bot {0}: heading to the Atomic Shop kiosk, spot {1} ({2:0}u away)",
                node.Actor.Name, slot, Vector3.Distance(node.Actor.Position, lobbyKioskStand));
            return true;
        }

        // The best free slot over all kiosks: inner ring first, then the nearest. Slots held
        // by other bots in the same place, and the avoided slot, are skipped.
        private bool TryClaimKioskSlot(int avoid, out BabylonMatch.LobbyKioskSite site, out int slot)
        {
            var actor = node.Actor;
            site = null;
            slot = -1;
            var best = float.MaxValue;
            foreach (var kiosk in match.LobbyKiosks())
            {
                // Slots are held per kiosk by other living bots in the same place.
                var taken = match.State.aliveAIPlayers
                    .Where(other => other != actor && !other.Disabled && !other.IsDead
                        && other.LocationId == actor.LocationId
                        && other.AI?.Babylon is { } bot && ReferenceEquals(bot.lobbyKiosk, kiosk))
                    .Select(other => other.AI.Babylon.lobbyKioskSlot)
                    .ToHashSet();
                for (var index = 0; index < kiosk.Slots.Length; index++)
                {
                    if (index == avoid || taken.Contains(index))
                        continue;
                    // Each ring step weighs 1000 units of distance, so the ring only wins when
                    // distances differ by less than that. Ring 0 at 1500 units scores 1500, while
                    // ring 1 at 200 units scores 1200 and is chosen.
                    var score = kiosk.SlotRing[index] * 1000f + Vector3.Distance(actor.Position, kiosk.Slots[index]);
                    if (score < best)
                    {
                        best = score;
                        site = kiosk;
                        slot = index;
                    }
                }
            }
            // Fails when there are no kiosks or every slot is taken or avoided.
            return site is not null;
        }

        // Walks (or runs, when far) to the slot; without a path, goes straight there if
        // nothing solid is in the way.
        private void TakeKioskSlot(int slot)
        {
            var actor = node.Actor;
            var site = lobbyKiosk;
            lobbyKioskSlot = slot;
            var stand = lobbyKioskStand = site.Slots[slot];
            var run = Vector3.Distance(actor.Position, stand) > KioskRunDistance;
            // Pathing may finish after the bot has left this kiosk or changed slot. In that case
            // the callback does nothing.
            node.Walker.SetGoalPosition(stand, true, run, pathFound =>
            {
                if (pathFound || !ReferenceEquals(lobbyKiosk, site) || lobbyKioskSlot != slot)
                    return;
                var sim = actor.worldState.WorldSim;
                // The blocking check runs 64 units above both ends. Without a world sim the bot
                // does not walk there directly.
                if (sim is not null && !sim.PathBlockedBySolid(actor.Position + Vector3.UnitZ * 64f,
                        actor.LocationId, stand + Vector3.UnitZ * 64f))
                    node.Walker.WalkDirect(stand);
            }, false, true);
        }

        // ---- route movement --------------------------------------------------

        // The loudest heard sound worth walking to: not too close, inside the safe footprint,
        // reachable, and away from spots already being investigated.
        private (Vector3 position, float loudness)? BestSound()
        {
            var sounds = node.Detector.NearbySounds;
            if (sounds is null || sounds.Count == 0)
                return null;
            var now = node.Actor.worldState.Timestamp;
            // Expired investigations are dropped first so their areas become eligible again.
            foreach (var expired in investigatedSounds.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToArray())
                investigatedSounds.Remove(expired);
            // The sounds are snapshotted before filtering.
            var best = sounds.ToArray()
                .Where(kv => kv.Value > 0f
                    && Vector3.Distance(node.Actor.Position, kv.Key) >= 200f
                    && IsSafelyInside(TravelCircle(), kv.Key)
                    && CanVisit(kv.Key, 6f)
                    && !investigatedSounds.Keys.Any(pos => Vector3.DistanceSquared(pos, kv.Key) < 256f * 256f))
                .OrderByDescending(kv => kv.Value)
                .Select(kv => (position: kv.Key, loudness: kv.Value))
                .FirstOrDefault();
            // The filter only admits loudness above zero, so a default result with zero loudness
            // means nothing qualified.
            return best.loudness == 0f ? null : best;
        }

        // A living, present actor on another side; session players only count while they
        // are a bot or alive in the match.
        internal bool IsOpponent(Actor actor)
            => actor is not null && actor != node.Actor && !actor.Disabled && !actor.IsDead
                && !actor.IsInBabylonDead && actor.LocationId == node.Actor.LocationId
                && (!actor.IsSessionBound || actor.AI?.Babylon is not null || actor.IsInBabylonAlive)
                && match.SideOf(actor) != match.SideOf(node.Actor);

        // Inside the circle with a margin of a quarter radius, at most 512 units.
        internal static bool IsSafelyInside(StormCircle circle, Vector3 position)
            => Vector2.Distance(position.ToVector2(), circle.Center) <= SafeRadius(circle);

        /// <summary>
        /// The margin is a quarter of the radius, capped at 512, and the result never goes below
        /// zero. Radius 1000 gives 750; radius 4000 gives 3488.
        /// </summary>
        private static float SafeRadius(StormCircle circle)
            => System.MathF.Max(0f, circle.Radius - System.MathF.Min(512f, circle.Radius * 0.25f));

        // A point well inside the safe footprint, on the side of the center where the bot stands.
        internal static Vector3 SafeDestination(StormCircle circle, Vector3 position)
        {
            var toward = position.ToVector2() - circle.Center;
            var safeRadius = SafeRadius(circle);
            // The margin is applied a second time, to the safe radius itself. With radius 4000 the
            // safe radius is 3488 and the point lands 2976 from the center. With radius 1000 it is
            // 750, then 562.5. A bot within 0.1 units of the center gets the center.
            var direction = toward.LengthSquared() > 0.01f
                ? circle.Center + Vector2.Normalize(toward)
                    * System.MathF.Max(0f, safeRadius - System.MathF.Min(512f, safeRadius * 0.25f))
                : circle.Center;
            return new Vector3(direction, position.Z);
        }

        // -- dynamic combat cover ------------------------------------------------

        private bool UnderFire => incomingAttacker is not null && IsOpponent(incomingAttacker)
            && node.Actor.worldState.Timestamp < incomingUntil;

        internal void NotifyIncomingFire(Actor attacker, bool wounded = false)
        {
            if (!IsOpponent(attacker)) return;
            var now = node.Actor.worldState.Timestamp;
            // Wounded while crouched behind the cover it reached: that cover is exposed.
            // Remember it for every bot and leave.
            if (wounded && state == AIState.TakeCover && defensiveCover is { } compromised
                && coverArrivedAt != 0 && now - coverArrivedAt >= 300
                && (now - coverArrivedAt) % 2600 < 1400)
            {
                // The list is shared with other bots, which read and prune it under the same lock
                // in CoverIsUsable.
                lock (compromisedCover)
                    compromisedCover.Add((compromised.Position, now + CompromisedCoverMs));
                AbandonDefensiveCover();
                thinkTimer = 0;
            }
            // The plan is kept only while the same attacker is still firing from within 256 units
            // of where it last fired. A new attacker, an expired window or a relocated attacker
            // discards cover, peek and arrival time.
            if (!UnderFire || incomingAttacker != attacker
                || Vector3.DistanceSquared(incomingPosition, attacker.Position) > 256f * 256f)
            {
                nextDefenseSearch = 0;
                defensiveCover = null;
                hasDefensiveGoal = false;
                coverArrivedAt = 0;
                defensivePeek = null;
            }
            incomingAttacker = attacker;
            incomingPosition = attacker.Position;
            // Timestamps are in milliseconds, so being hit keeps the bot under fire for 6 seconds
            // after the last shot.
            incomingUntil = node.Actor.worldState.Timestamp + 6000;
            node.Detector.NoteAttacker(attacker);
            thinkTimer = 0;
        }

        // Picks one opponent out of a threat refresh: whoever is shooting at the bot wins;
        // otherwise the current target is kept unless the nearest is much closer.
        private Actor ChooseTarget(Actor[] opponents, Vector3 position)
        {
            if (opponents.Length == 0)
                return null;
            // The attacker is preferred only while it is still in the refreshed opponent list.
            if (UnderFire && opponents.Contains(incomingAttacker))
                return incomingAttacker;
            var nearest = opponents.MinBy(a => Vector3.DistanceSquared(a.Position, position));
            // This gives hysteresis. With the nearest at 400 units, the current target is kept
            // while it stays within 600 units plus LootReach.
            if (target is not null && target != nearest && opponents.Contains(target)
                && Vector3.Distance(position, target.Position)
                    <= Vector3.Distance(position, nearest.Position) * 1.5f + LootReach)
                return target;
            return nearest;
        }

        // What to do while being shot at, given the weapon carried. Without a ranged gun the
        // bot fights in reach, loots close supplies or retreats; with one it takes cover when
        // out of range or while counter-cover is active, and fights otherwise.
        private AIState UnderFireResponse(Vector3 position, bool armed, TesObject supplies)
        {
            var weapon = combatWeapon;
            var attacker = target;
            var distance = attacker is null
                ? float.PositiveInfinity
                : Vector3.Distance(position, attacker.Position);
            // Without a ranged gun, a bot carrying no weapon never chooses to fight.
            if (!armed || weapon?.IsRangedWeapon() is not true)
            {
                if (attacker is not null && weapon is not null && distance <= WeaponReach(weapon))
                    return AIState.Fight;
                if (supplies is not null && Vector3.DistanceSquared(position, supplies.Position) <= 512f * 512f)
                    return BeginLoot(supplies, false);
                return AIState.Retreat;
            }

            if (attacker is null)
                return AIState.TakeCover;
            // Range is the weapon reach scaled by the perk multiplier for that weapon.
            if (distance > WeaponReach(weapon) * Perks.RangeMultiplier(weapon.FormID))
                return AIState.TakeCover;

            if (node.Actor.worldState.Timestamp < counterCoverUntil)
                return AIState.TakeCover;

            return AIState.Fight;
        }

        // Starts a counter-cover window when this spot is remembered as deadly in combat or
        // the situation calls for it; retries are throttled.
        private bool WantsCounterCover(Vector3 position)
        {
            var now = node.Actor.worldState.Timestamp;
            if (now < counterCoverUntil)
                return true;
            // Retries are throttled even when the spot is remembered as dangerous.
            if (now < counterCoverRetryAt || (!LearnedDanger(position, "combat") && !ShouldCounterWithCover()))
                return false;
            counterCoverUntil = now + CounterCoverMs;
            counterCoverRetryAt = now + CounterCoverRetryMs;
            // Starting the fire window against the current target makes UnderFire hold during
            // counter-cover. A null target is rejected by IsOpponent.
            NotifyIncomingFire(target);
            return true;
        }

        // A spot is usable cover unless a bot was recently hit there, or the threat can see it.
        private bool CoverIsUsable(Vector3 spot, Vector3 threat)
        {
            var now = node.Actor.worldState.Timestamp;
            lock (compromisedCover)
            {
                // Expired marks are pruned before checking, so a compromised spot is reusable once
                // its time runs out.
                compromisedCover.RemoveAll(c => now >= c.until);
                foreach (var known in compromisedCover)
                    if (Vector3.DistanceSquared(known.position, spot) < 128f * 128f)
                        return false;
            }

            var sim = node.Actor.worldState.WorldSim;
            var locationId = node.Actor.LocationId;
            // A spot counts as cover only if neither line-of-sight check from the threat reaches
            // it. With no world sim, any spot not marked compromised is accepted.
            return sim is null || (!sim.LineOfSight(threat, locationId, spot, 128f,
                MaxDoorStep) && !sim.LineOfSight(threat, locationId, spot, 128f, 28f));
        }

        // A shot fired roughly at this bot by a visible opponent counts as incoming fire.
        internal void ObserveWeaponDischarge(Actor shooter)
        {
            if (!IsOpponent(shooter) || !ShotDirectedAt(shooter.Position, shooter.Rotation.Z, node.Actor.Position))
                return;
            // Without a world sim, the shot is ignored.
            if (node.Actor.worldState.WorldSim?.LineOfSight(shooter.Position, shooter.LocationId, node.Actor.Position) ?? false)
            {
                ObserveOpponentStyle(shooter);
                NotifyIncomingFire(shooter);
            }
        }

        // Within 15 degrees of the shooter's yaw, at most 4096 units away, and not far
        // above or below.
        internal static bool ShotDirectedAt(Vector3 origin, float yaw, Vector3 position)
        {
            var offset = new Vector2(position.X - origin.X, position.Y - origin.Y);
            var distance = offset.Length();
            // The vertical allowance grows with range. At 1000 units horizontally, a target up to
            // 628 units above or below still counts.
            if (distance < 1f || distance > 4096f || System.MathF.Abs(position.Z - origin.Z) > distance * 0.5f + 128f)
                return false;
            // 0.9659258 is the cosine of 15 degrees. Yaw is measured from +Y toward +X, since
            // sin(yaw) gives the X part and cos(yaw) the Y part.
            return Vector2.Dot(new Vector2(System.MathF.Sin(yaw), System.MathF.Cos(yaw)), offset / distance) >= 0.9659258f;
        }

        private void SyncDefensiveMovement()
        {
            var actor = node.Actor;
            var sim = actor.worldState.WorldSim;
            var circle = TravelCircle();
            var now = actor.worldState.Timestamp;
            if (sim is null) return;
            // The bot faces the last incoming fire every tick, even when aiming at a different
            // target.
            actor.SetRotation(Extensions.LookAt(actor.Position, incomingPosition) with { Y = 0f });

            // Cover is searched again every 3 seconds, or sooner once the current goal falls
            // outside the safe footprint.
            if (now >= nextDefenseSearch || hasDefensiveGoal && !IsSafelyInside(circle, defensiveGoal))
            {
                var previousCover = defensiveCover;
                nextDefenseSearch = now + 3000;
                var threat = target?.Position ?? incomingPosition;
                // Against an opponent reliably known for the tuber style, skip cover and
                // keep moving instead.
                defensiveCover = LessonFor(incomingAttacker) is { Reliable: true, Style: AttackStyle.Tuber }
                    ? null
                    : sim.FindCover(actor.Position, threat, actor.LocationId, ThreatDistance,
                        spot => CoverIsUsable(spot, threat));
                // Drop cover outside the safe footprint or that cannot be reached.
                if (defensiveCover is { } usableCover
                    && (!IsSafelyInside(circle, usableCover.Position) || !CanVisit(usableCover.Position, 3f)))
                    defensiveCover = null;
                // Same shelter (new numbers, not a genuinely different place): keep
                // the arrival timestamp.
                if (previousCover is null || defensiveCover is null
                    || Vector3.DistanceSquared(previousCover.Value.Position, defensiveCover.Value.Position) > 64f * 64f)
                {
                    coverArrivedAt = 0;
                    defensivePeek = null;
                }
                // EvasiveDestination picks its side from the parity of the id, so adding
                // evasiveLeg flips the side on each new evasion leg.
                if (defensiveCover is null)
                    evasiveLeg++;
                defensiveGoal = defensiveCover?.Position
                    ?? EvasiveDestination(actor.Position, incomingPosition, circle,
                        actor.EntityId + evasiveLeg);
                hasDefensiveGoal = true;
            }
            if (!hasDefensiveGoal) return;

            // 80 units counts as having arrived at the cover.
            var arrived = Vector3.DistanceSquared(actor.Position, defensiveGoal) <= 80f * 80f;
            if (defensiveCover is not null && arrived && coverArrivedAt == 0)
                coverArrivedAt = now;
            var settled = defensiveCover is not null && coverArrivedAt != 0
                // Crouched behind cover for the first 1.4s of every 2.6s after arrival.
                && (now - coverArrivedAt) % 2600 < 1400;
            var destination = defensiveGoal;
            var fightThreat = target?.Position ?? incomingPosition;
            // The bot peeks only in the exposed phase, and only when the cover spot itself cannot
            // see the threat.
            if (defensiveCover is { } usedCover && coverArrivedAt != 0 && !settled
                && !sim.LineOfSight(defensiveGoal, actor.LocationId, fightThreat))
            {
                // Lean 160 units sideways out of the cover to a spot that sees the threat;
                // if neither side works, stay at the cover itself.
                var sideways = new Vector3(-usedCover.PeekDirection.Y, usedCover.PeekDirection.X, 0);
                // The peek is chosen once per cover and then kept until the cover changes or is
                // abandoned.
                if (defensivePeek is null && sideways.LengthSquared() > 0.01f)
                {
                    sideways = Vector3.Normalize(sideways) * 160f;
                    foreach (var lean in new[] { sideways, -sideways })
                    {
                        var peek = defensiveGoal + lean;
                        if (IsSafelyInside(circle, peek) && CanVisit(peek, 1f)
                            && sim.LineOfSight(peek, actor.LocationId, fightThreat)
                            && !sim.Space.MovementBlocked(actor.LocationId, defensiveGoal, peek))
                        {
                            defensivePeek = peek;
                            break;
                        }
                    }
                }
                if (defensivePeek is { } committedPeek)
                    destination = committedPeek;
            }
            if (Vector3.DistanceSquared(actor.Position, destination) > 80f * 80f)
            {
                actor.SetSneaking(false);
                // Failing to path abandons cover only if the bot is still taking cover and has not
                // since been sent elsewhere.
                MoveOnGround(destination, resolved =>
                {
                    if (!resolved && state == AIState.TakeCover && destination == movementDestination)
                        AbandonDefensiveCover();
                });
            }
            else
            {
                node.Walker.StopWalking();
                actor.SetSneaking(settled);
                if (defensiveCover is null) nextDefenseSearch = now; // one waypoint per evasion leg
            }
        }

        private void AbandonDefensiveCover()
        {
            defensiveCover = null;
            defensiveGoal = EvasiveDestination(node.Actor.Position, incomingPosition,
                TravelCircle(), node.Actor.EntityId);
            hasDefensiveGoal = true;
            coverArrivedAt = 0;
            defensivePeek = null;
            // This blocks a new cover search for 3 seconds after leaving.
            nextDefenseSearch = node.Actor.worldState.Timestamp + 3000;
        }

        // No shooting while crouched behind settled cover; otherwise only with line of sight
        // to the target.
        private bool CanReturnFire()
            => !(state == AIState.TakeCover
                && defensiveCover is not null
                && coverArrivedAt != 0
                && (node.Actor.worldState.Timestamp - coverArrivedAt) % 2600 < 1400)
            && (node.Actor.worldState.WorldSim?.LineOfSight(node.Actor.Position, node.Actor.LocationId,
                target.Position) ?? true);

        // A step away from the threat and to one side (the side fixed by the actor id), or a
        // safe point inside the storm when that step would leave the safe footprint.
        internal static Vector3 EvasiveDestination(Vector3 position, Vector3 threat, StormCircle circle, uint actorId)
        {
            var away = new Vector2(position.X - threat.X, position.Y - threat.Y);
            // A threat standing on the bot gives a fixed +X direction, so the normalize below
            // never sees a zero vector.
            if (away.LengthSquared() < 1f)
                away = Vector2.UnitX;
            away = Vector2.Normalize(away);
            var side = new Vector2(-away.Y, away.X) * ((actorId & 1u) == 0u ? 1f : -1f);
            // The step is 256 units away and 320 sideways, about 410 units in all.
            var step = away * 256f + side * 320f;
            var destination = position + new Vector3(step, 0f);
            return IsSafelyInside(circle, destination) ? destination : SafeDestination(circle, position);
        }
    }
}
