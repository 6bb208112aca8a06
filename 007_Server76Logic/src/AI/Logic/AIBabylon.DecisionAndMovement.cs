using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System.Numerics;

namespace Server76.Logic.AI.Logic;

// Drives one Babylon bot contender: lobby presentation, decisions and movement.
public partial class AIBabylon
{
    // Lobby presentation between rounds: face the nearest partner and emote or spar with it.
    // Returns whether this tick was absorbed by the lobby presentation.
    bool TickLobbySocial(float dt)
    {
        // While the pause after turning runs, the tick is absorbed so no other decision overrides
        // the exchange.
        lobbyPause -= dt;
        if (lobbyPause > 0f) return true;
        lobbySocialTimer -= dt;
        var actor = node.Actor;
        // Returning false hands the tick to normal decisions while the social timer runs or the
        // bot is busy.
        if (lobbySocialTimer > 0f || node.HasLobbyActivity || node.Walker.IsTravelling || actor.AI.AttackTimerId != 0)
            return false;
        // The timer restarts before the partner search, so a failed search still waits 18 to 40 s
        // before the next try.
        lobbySocialTimer = MersenneRandom.Random(18f, 40f);
        // Socialise with the nearest fellow player that is free for it.
        var buddy = node.Detector.VisibleActors.Where(IsLobbyPartner)
            .MinBy(a => Vector3.DistanceSquared(actor.Position, a.Position));
        if (buddy == null) return false;
        var separation = Vector3.Distance(actor.Position, buddy.Position);
        if (separation > 650f) return false;
        FaceLobbyPartner(buddy);
        buddy.AI?.Babylon?.FaceLobbyPartner(actor);
        // Sparring happens only between opposite sides within LootReach, on a 20% roll. Otherwise
        // both emote.
        if (match.SideOf(actor) != match.SideOf(buddy) && separation <= LootReach && MersenneRandom.Random(0f, 1f) < 0.2f)
        {
            actor.DoCombatAnimation(buddy, isMelee: true, attackDuration: .8f);
            // Only a bot partner is animated. A session-bound player keeps control of its own
            // actor.
            if (buddy.AI?.Babylon != null)
                buddy.DoCombatAnimation(actor, isMelee: true, attackDuration: .8f);
        }
        else
        {
            PlayLobbyEmote(TypeHelpers.Random(LobbyEmotes));
            buddy.AI?.Babylon?.PlayLobbyEmote(TypeHelpers.Random(LobbyEmotes));
        }
        // The tick counts as absorbed even when PlayLobbyEmote declined to start.
        return true;
    }

    // Another bot that is idle, or a session-bound player, in the same location.
    internal bool IsLobbyPartner(Actor other) =>
        other != null && other != node.Actor && !other.IsDead && !other.Disabled
            && !other.IsBusyInFurniture
            && other.LocationId == node.Actor.LocationId
            && (other.AI?.Babylon == null
                || !other.AI.HasLobbyActivity && !other.AI.Walker.IsTravelling
                   && other.AI.AttackTimerId == 0 && !other.AI.Babylon.emoting && other.AI.Babylon.lobbyPause <= 0f
                   && other.AI.Babylon.lobbyKiosk == null)
            && (other.AI?.Babylon != null || other.IsSessionBound);

    private void PlayLobbyEmote(uint emoteId)
    {
        // Decisions can only begin from idle. The emote itself starts after a short settle delay.
        if (emoting || node.HasLobbyActivity || node.AttackTimerId != 0 || node.Walker.IsJumping) return;
        node.Walker.StopWalking();
        node.Actor.SetWeaponDrawn(false);
        // emoting is set at once, so a second request during the 0.4 s settle delay is refused.
        pendingLobbyEmote = emoteId;
        // The 6 s countdown only starts after the emote plays, so the whole exchange lasts about
        // 6.4 s.
        emoteSettleTime = .4f; emoting = true; emoteTimeLeft = 6f;
    }

    private bool TickLobbyEmote(float dt)
    {
        if (!emoting) return false;
        if (pendingLobbyEmote != 0)
        {
            emoteSettleTime -= dt; if (emoteSettleTime > 0f) return true;
            // Cleared right after playing so the emote fires once.
            node.Actor.worldState.PlayEmote(node.Actor, pendingLobbyEmote); pendingLobbyEmote = 0;
            return true;
        }
        PulseNetworkClock();
        emoteTimeLeft -= dt; if (emoteTimeLeft > 0f) return true;
        EndLobbyEmote();
        networkClockTail = 0.5f;
        return true;
    }

    private void EndLobbyEmote()
    {
        if (!emoting) return;
        node.Actor.StopBabylonEmote();
        // Clearing the pending emote also cancels one that is still in its settle delay.
        emoting = false; emoteTimeLeft = 0f; pendingLobbyEmote = 0;
    }

    // Turn to face a lobby partner so both participants of the exchange meet face to face.
    private void FaceLobbyPartner(Actor partner)
    {
        // An emoting bot keeps its pose, and no pause is set.
        if (emoting) return;
        node.Walker.StopWalking();
        var actor = node.Actor;
        var heading = actor.Position.LookAt(partner.Position);
        heading.Y = 0f;
        actor.SetRotation(heading);
        // Hold still briefly after turning so the next decision does not overwrite the exchange.
        lobbyPause = ReviveHoldSeconds;
    }

    // ---------------------------------------------------------------- decision

    AIState Decide()
    {
        var pos = node.Actor.Position;
        var circle = TravelCircle();

        // Only present opponents are threats or prey.
        var opponents = node.Detector.VisibleActors.Where(IsOpponent).ToArray();
        target = ChooseTarget(opponents, pos);
        if (match.State.roundstarted)
            match.TryBotNuke(node.Actor);
        var armed = TryGetWeapon(out combatWeapon);
        // armed stays false with the unarmed fallback. Such a bot fights only within that weapon's
        // reach and does not close distance.
        if (!armed && target != null && node.Actor.UnarmedWeapon != 0)
            combatWeapon = node.Actor.worldState.WeaponInfo.GetWeapon(node.Actor.UnarmedWeapon);
        var weapon = combatWeapon;
        attackStyle = ClassifyWeapon(weapon, combatItem, null);
        gear = AssessGear();
        if (target != null)
            ObserveOpponentStyle(target);
        opponentLesson = LessonFor(target);
        memory?.FlushOpponents(false);
        // Survival first: standing outside the safe circle is an emergency no matter what the
        // personality would rather do about it.
        if (!IsSafelyInside(circle, pos)) return AIState.MoveToCircle;
        var actor = node.Actor;
        var powerArmorManager = actor.worldState.PowerArmor;
        // Nearest reachable container; supply crates when the bot still needs gear.
        var lootCandidate = SelectLootTarget(node.Detector.NearbyContainers, pos, actor.LocationId, circle,
            c => !UnderFire || System.Numerics.Vector3.Distance(pos, c.Position) <= LootReach, lootTarget);
        // Supply crates are searched only when no nearby container qualified and supplies are
        // still needed.
        if (lootCandidate == null && gear.NeedsSupplies)
            lootCandidate = SelectLootTarget(match.State.SupplyCrates.Values, pos, actor.LocationId, circle,
                c => !UnderFire || System.Numerics.Vector3.Distance(pos, c.Position) <= LootReach, lootTarget);
        // Under fire without a visible attacker: fall back to house cover when it is wanted.
        if (UnderFire && target == null && WantsHouseCover(pos)) return AIState.Garrison;
        if (UnderFire) return UnderFireResponse(pos, armed, lootCandidate);
        if (WantsToTaunt(opponents, circle)) return AIState.Taunt;
        if (target != null && WantsCounterCover(pos)) return AIState.TakeCover;
        // Reached only when inside the circle and not under fire, taunting or taking cover. The
        // next trip to the circle starts again from the first route attempt.
        circleRouteAttempt = 0;

        // A downed teammate comes first unless the target is already within weapon reach.
        if (target == null || weapon == null || Vector3.Distance(pos, target.Position) > WeaponReach(weapon))
        {
            // Only downed teammates inside the travel circle are considered.
            var revive = SelectDownedTeammate(c => IsSafelyInside(circle, c.Position));
            if (revive != null) return revive.Value;
        }

        if (target != null)
        {
            var distance = Vector3.Distance(pos, target.Position);
            if (weapon != null && distance <= WeaponReach(weapon)) return AIState.Fight;
            if (gear.NeedsSupplies && lootCandidate != null) return BeginLoot(lootCandidate, false);
            // Armed but out of reach: the fight state closes the distance.
            if (armed) return AIState.Fight;
            // Retreat applies only without any weapon, or when short on supplies with the target
            // within ThreatDistance.
            if (ShouldRetreat(weapon, distance) || (gear.NeedsSupplies && distance < ThreatDistance)) return AIState.Retreat;
        }

        // A bot already in power armor looks for no frame. With the power armor detector card equipped, frames at
        // any range are offered; otherwise up to 2048.
        var frame = !actor.IsInPowerArmor() && powerArmorManager != null
            ? SelectLootTarget(powerArmorManager.AvailableMatchFrames(actor, HasCard(BabylonMatch.PowerArmorDetector) ? float.PositiveInfinity : 2048f), pos, actor.LocationId, circle,
                c => !UnderFire || System.Numerics.Vector3.Distance(pos, c.Position) <= LootReach, lootTarget)
            : null;
        var pickup = SelectLootTarget(match.BotPickups(actor), pos, actor.LocationId, circle,
            c => !UnderFire || System.Numerics.Vector3.Distance(pos, c.Position) <= LootReach, lootTarget);
        // A pickup wins when the bot has a ranged weapon, has no container candidate, or the
        // pickup lies within 150 units.
        if (pickup != null && (gear.HasRangedWeapon || lootCandidate == null
            || System.Numerics.Vector3.DistanceSquared(pos, pickup.Position) <= 150f * 150f))
            return BeginLoot(pickup, false, true);
        if (gear.NeedsSupplies)
        {
            // The frame beats a container only when the bot is armed for range but lacks armor.
            if (frame != null && gear.HasRangedWeapon && !gear.HasArmor) return BeginLoot(frame, true);
            if (lootCandidate != null) return BeginLoot(lootCandidate, false);
        }
        // A power armor frame is worth more than a perk interaction.
        if (frame != null) return BeginLoot(frame, true);
        var perk = SelectPerkInteraction(c => !UnderFire || System.Numerics.Vector3.Distance(pos, c.Position) <= LootReach);
        if (perk != null) return perk.Value;

        // Keep investigating a heard sound while there is time for it; a bot that still needs
        // supplies ignores sounds.
        if (!gear.NeedsSupplies && state == AIState.InvestigateSound && investigateTimeLeft > 0f
            && IsSafelyInside(circle, investigatePos) && CanVisit(investigatePos, investigateTimeLeft))
            return AIState.InvestigateSound;
        var heard = gear.NeedsSupplies ? null : BestSound();
        if (heard is { } s && IsSafelyInside(circle, s.position))
        {
            investigatePos = s.position;
            investigateTimeLeft = 6f; // worth one close look, not a whole-map detour
            return AIState.InvestigateSound;
        }

        var machine = DecideCamp(pos);
        if (machine != null) return machine.Value;

        // Hunt the nearest opponent whose position the detector knows.
        if (!gear.NeedsSupplies
            && actor.worldState.ActorManager.GetPeerActors().Where(o => IsOpponent(o) && node.Detector.KnownPositions.ContainsKey(o))
            .MinBy(o => Vector3.DistanceSquared(node.Detector.KnownPositions[o], pos)) is { } h)
        {
            huntDestination = node.Detector.KnownPositions[h];
            return AIState.Hunt;
        }
        if (lootCandidate != null) return BeginLoot(lootCandidate, false);

        // Cleared so a stale preferred target no longer wins ties in SelectLootTarget.
        lootTarget = null;
        if (state == AIState.Survey && surveyTimeLeft > 0f) return AIState.Survey;
        if (!node.Walker.IsTravelling && surveyCooldown <= 0f)
        {
            // A survey lasts 1.5 s and can only start again after a 12 s cooldown.
            surveyTimeLeft = 1.5f; surveyCooldown = 12f; surveyStartYaw = actor.Rotation.Z;
            return AIState.Survey;
        }
        return AIState.Roam;
    }

    bool HasCard(uint form)
    {
        var cards = node.Actor.BabylonPerkCardsInventory;
        // Only equipped cards count. A missing inventory yields false.
        return cards != null && cards.Values.Any(c => c.PerkCardFormID == form && c.State == PerkCardState.Equipped);
    }

    AIState BeginLoot(TesObject candidate, bool frame, bool pickup = false)
    {
        if (lootTarget != candidate)
        {
            // The budget is reset only for a new target. Example: 600 units at speed 300 gives 20
            // + 2 = 22 s.
            lootTimeLeft = 20f + Vector3.Distance(node.Actor.Position, candidate.Position) / TravelSpeed;
            lootStallTime = 0;
        }
        lootTarget = candidate;
        seekingFrame = frame;
        seekingPickup = pickup;
        return AIState.Loot;
    }

    /// <summary>Whether the bot carries a serviceable ranged weapon with any ammunition, one with a
    /// full ammunition reserve, and armor.</summary>
    internal GearReadiness AssessGear()
    {
        var actor = node.Actor;
        var refill = actor.Inventory;
        var readyWeapons = refill.GetWeapons()
            .Where(candidate => IsServiceable(candidate.Item1) && IsLootWeapon(candidate.Item2, actor.UnarmedWeapon)
                && candidate.Item2.IsRangedWeapon())
            .Select(candidate => candidate.Item2)
            .ToArray();
        var resists = actor.worldState.ArmorInfo?.GetEquippedResists(refill.GetAllItems(), actor.CombatLevel);
        // Power armor counts as cover whatever the resist values are.
        bool covered = actor.IsInPowerArmor() || resists != null
            && resists.GetValueOrDefault(ArmorInfoManager.DamageTypePhysical) + resists.GetValueOrDefault(ArmorInfoManager.DamageTypeEnergy) > 0f;
        return new GearReadiness(
            readyWeapons.Any(w => w.AmmoId == 0 || refill.GetItemCount(w.AmmoId) != 0),
            readyWeapons.Any(w => w.AmmoId == 0 || refill.GetItemCount(w.AmmoId) >= AmmoReserve(w)),
            covered);
    }
    /// <summary>
    /// Two clips, or 12 when clip size is unknown, clamped to 3..30. Example: clip 8 gives 16, clip
    /// 20 gives 30, clip 1 gives 3.
    /// </summary>
    internal static uint AmmoReserve(WeaponAmmoMapModel weapon) => (uint)Math.Clamp(weapon.ClipSize > 0 ? weapon.ClipSize * 2 : 12, 3, 30);

    // Only commit when this loot route does not make the current threat's local interception easier.
    internal static bool IsSafeLootApproach(Vector3 position, Vector3 loot, Vector3? threat) =>
        threat is not { } danger || Vector3.Distance(position, loot) <= LootReach || Vector3.Distance(loot, danger) >=
            Math.Max(256, Vector3.Distance(position, danger) - 128);

    // ---------------------------------------------------------------- movement

    float TravelSpeed => MathF.Max(75f, (node.RunSpeed > 0 ? node.RunSpeed : node.MovementSpeed * 2f) * 0.85f);
    /// <summary>
    /// Learned combat danger is ignored while fighting or taking cover. Hazard danger always
    /// blocks, and the storm lead is added to the activity time.
    /// </summary>
    bool CanVisit(Vector3 destination, float activitySeconds) =>
        (!LearnedDanger(destination, "combat") || state is AIState.Fight or AIState.TakeCover)
        && !LearnedDanger(destination, "hazard")
        && HasTimeForExcursion(match.State, node.Actor.Position, destination, TravelSpeed,
            activitySeconds + LearnedStormLead);

    internal static bool HasTimeForExcursion(BabylonState state, Vector3 position, Vector3 destination,
        float runSpeed, float activitySeconds)
    {
        // With no next circle announced, every excursion is allowed.
        if (!state.StormNextPosSet) return true;
        // The clamp keeps the index valid for any CircleID.
        var current = BabylonConstants.stormCircles[Math.Clamp(state.CircleID, 0, BabylonConstants.stormCircles.Count - 1)];
        // A trip that starts and ends inside the current circle is always allowed.
        if (IsSafelyInside(current, position) && IsSafelyInside(current, destination)) return true;
        // A trip outside the current circle must leave enough time for travel, settling and the
        // return before the circle contracts.
        float outside = IsSafelyInside(current, destination) ? 0f
            : Vector2.Distance(destination.ToVector2(), SafeDestination(current, destination).ToVector2());
        // Example: 900 units to go plus 300 back to safety at speed 300 gives 1200 / 300 * 1.5 = 6
        // s, plus 2 s of activity and 15 s of margin, for 23 s.
        float seconds = (Vector3.Distance(position, destination) + outside) / Math.Max(75f, runSpeed) * 1.5f + activitySeconds + 15f;
        // StormContractStart is compared in milliseconds of elapsed match time.
        return state.elapsedtime.TotalMilliseconds + seconds * 1000d < state.StormContractStart;
    }

    // Once the next circle is announced, stay committed to the active circle for its phase;
    // until then, use the survival circle.
    StormCircle TravelCircle()
    {
        var state = match.State;
        var committed = SurvivalCircle(state, node.Actor.Position, TravelSpeed, LearnedStormLead);
        var actual = BabylonConstants.stormCircles[Math.Clamp(state.CircleID, 0, BabylonConstants.stormCircles.Count - 1)];
        // Once the travel circle equals the active one, the bot stays committed to it until
        // CircleID changes.
        if (state.StormNextPosSet && ReferenceEquals(committed, actual)) committedCircle = state.CircleID;
        return state.StormNextPosSet && committedCircle == state.CircleID ? actual : committed;
    }

    /// <summary>Prefer only an intent-known circle whose active interval still gives this actor
    /// enough time to contract, settle, spend the activity and leave fully inside the actual circle.</summary>
    internal static StormCircle SurvivalCircle(BabylonState state, Vector3? position = null,
        float runSpeed = 300f, float extraLeadSeconds = 0f)
    {
        // Returned unless the lead time reaches the contraction start, in which case the active
        // circle is used.
        var current = state.GetCircle();
        var fallback = BabylonConstants.stormCircles[Math.Clamp(state.CircleID, 0, BabylonConstants.stormCircles.Count - 1)];
        // Lead time is at least 30 seconds, even when the actor is already inside.
        float outside = 30f;
        if (position is { } start)
        {
            float leave = IsSafelyInside(fallback, start) ? 0f
                : Vector2.Distance(start.ToVector2(), SafeDestination(fallback, start).ToVector2());
            // Example: 450 units outside at speed 300 gives 450 / 300 * 1.5 + 15 = 17.25 s, so the
            // 30 s floor still applies.
            outside = Math.Max(outside, leave / MathF.Max(75f, runSpeed) * 1.5f + 15f);
        }
        // Begin travelling before the circle starts contracting.
        if (state.StormNextPosSet && state.elapsedtime.TotalMilliseconds + (outside + extraLeadSeconds) * 1000d >= state.StormContractStart) return fallback;
        return current;
    }

    // One closest-container rule for every scavenging consumer.
    internal static TesObject SelectLootTarget(IEnumerable<TesObject> containers, Vector3 position,
        uint location, StormCircle circle, Func<TesObject, bool> eligible, TesObject preferred = null) =>
        containers.Where(c => c != null && !c.Disabled && !c.Deleted && !c.IsLocked
            && c.LocationId == location && IsSafelyInside(circle, c.Position) && eligible(c))
            .OrderBy(c => ReferenceEquals(c, preferred) ? 0 : 1)
            .ThenBy(c => Vector3.DistanceSquared(position, c.Position)).FirstOrDefault();

    /// <summary>Whether a weapon counts as loot: neither the unarmed default nor a thrown weapon.</summary>
    internal static bool IsLootWeapon(WeaponAmmoMapModel weapon, uint unarmedForm) =>
        weapon != null && weapon.FormID != unarmedForm && !weapon.IsThrown();

    /// <summary>
    /// Ranged reach is capped at 2048, with 1024 when the projectile has no range. Melee reach is
    /// at least MaxSiteRelief.
    /// </summary>
    internal static float WeaponReach(WeaponAmmoMapModel weapon) => weapon == null ? 0f
        : weapon.IsRangedWeapon() ? MathF.Min(2048, (weapon.ProjectileInfo?.Range ?? 0) > 0 ? weapon.ProjectileInfo.Range : 1024) : MathF.Max(MaxSiteRelief, weapon.AttackRange);

    internal static bool ShouldRetreat(WeaponAmmoMapModel weapon, float distance) => distance < ThreatDistance && weapon == null;
    /// <summary>
    /// Never more than 80% of reach, and never closer to reach than TauntReach; it is 0 when reach
    /// is at most TauntReach.
    /// </summary>
    internal static float ApproachDistance(WeaponAmmoMapModel weapon) =>
        MathF.Min(WeaponReach(weapon) * 0.8f, MathF.Max(0f, WeaponReach(weapon) - TauntReach));

    /// <summary>
    /// Drives the mover toward the state's objective. Re-specifying the same destination every
    /// tick resets the walker's dwell timers, so the objective only changes when it actually
    /// does (a new casualty, a tie-break pick).
    /// </summary>
    private void SyncMovementFor(AIState s)
    {
        switch (s)
        {
            case AIState.Interact:
                if (perkInteraction != null)
                    MoveOnGround(perkInteraction.Position);
                break;
            case AIState.Taunt:
                SyncTauntMovement();
                break;
            case AIState.TakeCover:
                SyncDefensiveMovement();
                break;
            case AIState.Build:
                SyncBuildMovement();
                break;
            case AIState.Garrison:
                SyncGarrisonMovement();
                break;
            case AIState.MoveToCircle:
                var circle = TravelCircle();
                MoveOnGround(CircleDestination(circle, node.Actor.Position, circleRouteAttempt));
                break;
            case AIState.Retreat:
                if (target != null || UnderFire)
                    MoveOnGround(RetreatDestination(node.Actor.Position, target?.Position ?? incomingPosition, TravelCircle()));
                break;
            case AIState.Fight when target != null && combatWeapon is { } w:
                var self = node.Actor.Position;
                var here = target.Position;
                var d = Vector3.Distance(self, here);
                // Hold the house against an intruder instead of leaving it to chase them.
                if (HoldsHouseAgainst(target, w))
                {
                    node.Walker.StopWalking();
                    break;
                }
                // When a shot is blocked and a strafe succeeds, none of the positioning below
                // runs.
                var preferred = CounterDistance(w, attackStyle, opponentLesson);
                // While a shot is blocked, strafe first; otherwise take a tactical position or keep
                // the counter distance to the target.
                if (node.Actor.worldState.Timestamp >= shotBlockedUntil || !TryStrafe(self, here, true))
                {
                    if (TryTacticalPosition(self, here, preferred)) break;
                    if (d < CounterMinimum(w, attackStyle, opponentLesson))
                    {
                        // Height is dropped so backing off stays horizontal. A near-zero offset is
                        // skipped so Normalize never sees zero.
                        var backward = self - here; backward.Z = 0;
                        if (backward.LengthSquared() > 1f)
                        {
                            // The point at preferred distance behind the bot; if it lies outside
                            // the circle, the current movement is left as it is.
                            var counter = here + Vector3.Normalize(backward) * preferred;
                            if (IsSafelyInside(TravelCircle(), counter))
                            {
                                MoveOnGround(counter);
                                break;
                            }
                        }
                    }
                    else if (d > preferred)
                    {
                        var advance = Vector3.Normalize(here - self);
                        var destination = here - advance * preferred;
                        // When the approach point is unsafe, the bot heads to a safe point in the
                        // circle instead.
                        if (!IsSafelyInside(TravelCircle(), destination))
                            destination = SafeDestination(TravelCircle(), self);
                        MoveOnGround(destination);
                        break;
                    }
                    else if (!TryStrafe(self, here, false))
                    {
                        // Inside the distance band with no strafe available, the bot stands still.
                        node.Walker.StopWalking();
                        break;
                    }
                }
                break;
            case AIState.Loot:
                if (lootTarget is TesObject chest)
                {
                    MoveOnGround(chest.Position, resolved =>
                    {
                        if (resolved) return;
                        // A target that cannot be reached is skipped.
                        SkipLootTarget(chest, true);
                    });
                }
                break;
            case AIState.InvestigateSound:
                MoveOnGround(IsSafelyInside(TravelCircle(), investigatePos)
                    ? investigatePos : SafeDestination(TravelCircle(), node.Actor.Position));
                break;
            case AIState.Hunt:
                MoveOnGround(huntDestination);
                break;
            case AIState.Roam:
                // An ongoing wander is left untouched.
                if (node.Walker.IsTravelling) break;
                // One wander point, chosen once and kept until it is reached or no longer safe.
                if (roamDestination == Vector3.Zero || !IsSafelyInside(TravelCircle(), roamDestination)
                    || Vector3.DistanceSquared(node.Actor.Position, roamDestination) < 160f * 160f)
                {
                    roamDestination = node.Actor.worldState.WorldSim
                        .RandomPositionAround(node.Actor.Position, node.Actor.LocationId, 1400f);
                    // A zero result is treated as no point found.
                    if (roamDestination == Vector3.Zero || !IsSafelyInside(TravelCircle(), roamDestination))
                        roamDestination = SafeDestination(TravelCircle(), node.Actor.Position);
                }
                // If even a 2 s visit cannot be afforded, the bot roams to a safe point in the
                // active circle.
                if (!CanVisit(roamDestination, 2f))
                {
                    var safe = BabylonConstants.stormCircles[Math.Clamp(match.State.CircleID, 0, BabylonConstants.stormCircles.Count - 1)];
                    roamDestination = SafeDestination(safe, node.Actor.Position);
                }
                MoveOnGround(roamDestination);
                break;
            default:
                // States without an objective stop moving.
                node.Walker.StopWalking();
                break;
        }
    }

    // Clamps the horizontal step toward the destination to at most the given length, keeping the
    // start height.
    internal static Vector3 NavigationStep(Vector3 start, Vector3 destination, float maximum = 1024)
    {
        // X and Y are horizontal and Z keeps the start height. Example: (0,0,50) toward
        // (3000,4000,0) with maximum 1024 gives (614.4, 819.2, 50).
        var flat = new Vector2(destination.X - start.X, destination.Y - start.Y);
        if (flat.LengthSquared() > maximum * maximum) flat = Vector2.Normalize(flat) * maximum;
        return new Vector3(start.X + flat.X, start.Y + flat.Y, start.Z);
    }

    private void MoveOnGround(Vector3 destination, Action<bool> onResolved = null)
    {
        // Door routing comes first so the cells are requested for the waypoint actually used.
        destination = RouteThroughDoor(destination);
        // Request the navigation cells ahead before every navigation request.
        RefreshNavigationStreaming(destination);
        // A jump is tried only once the actor's own cell is ready. If it succeeds, the destination
        // counts as reached for this request and no path is asked for.
        if (node.Actor.worldState.WorldSim.IsCellReady(node.Actor.LocationId, node.Actor.Position) &&
            node.Walker.TryJumpTowardGoal(destination, state != AIState.Fight || attackStyle != AttackStyle.Sniper))
        {
            movementDestination = destination;
            onResolved?.Invoke(true);
            return;
        }
        // Retarget only when the new destination is far enough from the current one; committed
        // states use a tighter tolerance.
        if (node.Walker.IsTravelling)
        {
            // Within 64 units (committed states) or 512 units (others) of the current goal the
            // route is kept, which avoids resetting the walker's dwell timers.
            float retargetTolerance = state is AIState.Loot or AIState.TakeCover or AIState.Taunt or AIState.Garrison ? 64f : 512f;
            if (Vector3.DistanceSquared(destination, movementDestination) < retargetTolerance * retargetTolerance) return;
            node.Walker.StopWalking();
        }
        movementDestination = destination;
        var actor = node.Actor;
        var nav = actor.worldState.WorldSim;
        // Captured now so the callback checks the look-ahead of this request, not one set by a
        // later call.
        var ahead = navigationAhead;
        // movementDestination is already updated, but no path is requested until the actor's cell
        // is ready.
        if (!nav.IsCellReady(actor.LocationId, actor.Position)) return;
        var resolved = nav.SetHeight(destination, actor.LocationId);
        var requestedState = state;
        node.Walker.SetGoalPosition(resolved, true, state != AIState.Fight || attackStyle != AttackStyle.Sniper, r =>
        {
            // Failure is reported only when the bot is still in the state that made the request
            // and the look-ahead cell is streamed in, so a stale request or a cell that has not
            // loaded yet never skips a target.
            if (r || state != requestedState || !nav.IsCellReady(actor.LocationId, ahead)) return;
            NavigationFailed("no path");
            onResolved?.Invoke(false);
        });
    }

    void RefreshNavigationStreaming(Vector3 destination)
    {
        // A zero destination means none, so nothing is streamed.
        if (destination == Vector3.Zero) return;
        // The look-ahead extends at most 4096 units horizontally.
        navigationAhead = NavigationStep(node.Actor.Position, destination, 4096);
        RequestNavigationCells(node.Actor.Position, navigationAhead);
    }
}
