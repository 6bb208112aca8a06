/*
 * Bot combat and per-frame control for an arena match. Weapons are sorted into attack styles, and
 * each style gets a standoff band, which steers sniper perch selection and aiming. Ammunition,
 * magazine rounds, grenades and weapon condition are spent here, and every path that runs out of a
 * resource zeroes thinkTimer so the next Tick makes a fresh decision. Tick decides the order each
 * frame: perks, aid animation, loot pause, lobby behaviour, reload and jumping come before the
 * timed Decide step, and RunState then carries out whichever state was chosen.
 */
using Server76.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.AI.Logic;

public partial class AIBabylon
{
    private float strafeSide = 1f;
    private int committedCircle = -1;
    private readonly Dictionary<Vector3, uint> investigatedSounds = new();
    /// <summary>
    /// Each bot draws its own starting value from the range, so these lobby timers differ between
    /// instances from the first frame.
    /// </summary>
    private float lobbySocialTimer = MersenneRandom.Random(4f, 15f);
    private readonly Queue<Vector3> routeSamples = new();
    private readonly HashSet<uint> emptiedContainers = new();
    private readonly Dictionary<uint, uint> unreachableContainers = new();
    private readonly Dictionary<uint, int> lootFailures = new();
    /// <summary>
    /// Static, so every bot instance reads and writes the same list of compromised cover positions.
    /// </summary>
    private static readonly List<(Vector3 position, uint until)> compromisedCover = new();
    private int lobbyKioskSlot = -1;
    private float lobbyKioskScan = MersenneRandom.Random(.5f, 8f);
    private float lobbyJumpCooldown = MersenneRandom.Random(5f, 25f);
    private readonly Dictionary<string, uint> nextOpponentObservation = new();
    private float reviveHoldLeft = -1f;
    private readonly Dictionary<uint, int> magazineShots = new();
    private readonly Dictionary<uint, uint> tauntRolls = new();

    /// <summary>Decides a starting weapon style; equipped ESM keywords/names refine it further.</summary>
    internal AttackStyle ClassifyWeapon(Server76.Logic.Common.WeaponAmmoMapModel weapon, InventoryItemNetworkData item = null, bool? hasFrogLegs = null)
    {
        // Missing or non-ranged weapons always fall back to melee, before any form data is looked
        // up.
        if (weapon == null || !weapon.IsRangedWeapon())
            return AttackStyle.Melee;
        var data = node.Actor.worldState.DataService;
        var form = data.Get<WEAP>(weapon.FormID);
        var text = $"{form?.EditorId} {weapon.Name}";
        // The operator ?? binds looser than ||, so an explicit hasFrogLegs value overrides both
        // the skill and card checks. The name test matches any M79, or a GrenadeLauncher without
        // Auto, so "AutoGrenadeLauncher" alone does not qualify.
        if ((hasFrogLegs ?? Skill.IsTuber || HasCard(FrogLegsCard)) &&
            (text.Contains("M79", StringComparison.OrdinalIgnoreCase) ||
             text.Contains("GrenadeLauncher", StringComparison.OrdinalIgnoreCase) &&
             !text.Contains("Auto", StringComparison.OrdinalIgnoreCase)))
            return AttackStyle.Tuber;
        // Only a scope mod makes a weapon zoomed.
        var zoomed = false;
        // A null item or extra-data list yields no mods, and disabled mods are skipped.
        foreach (var mod in item?.ExtraDataList?.OfType<ExtraDataObjectInstance>().SelectMany(o => o.ModList)
                     .Where(m => !m.ModData_Disabled) ?? Enumerable.Empty<ExtraDataObjectInstance.ItemMods>())
        {
            var omod = data.Get<OMOD>(data.GetOModFormByWireIndex(mod.index));
            // With |=, a single enabled scope mod is enough, whatever the other mods are.
            zoomed |= omod?.EditorId?.Contains("Scope", StringComparison.OrdinalIgnoreCase) == true;
        }

        if (zoomed)
            return AttackStyle.Sniper;
        // Keywords that cannot be resolved become empty strings, so they never match the
        // comparisons below.
        var keywords = form?.Keywordslist?.Keywords.Select(id => data.Get<KYWD>(id)?.EditorId ?? "") ?? Enumerable.Empty<string>();
        // Order matters: a weapon named or tagged as a shotgun is classified Shotgun before the
        // laser and heavy-gun checks run.
        if (text.Contains("Shotgun", StringComparison.OrdinalIgnoreCase) ||
            keywords.Any(k => k.Equals("WeaponTypeShotgun", StringComparison.OrdinalIgnoreCase)))
            return AttackStyle.Shotgun;
        if (text.Contains("Laser", StringComparison.OrdinalIgnoreCase) ||
            keywords.Any(k => k.Equals("WeaponTypeHeavyGun", StringComparison.OrdinalIgnoreCase) ||
                              k.Equals("WeaponTypeLaser", StringComparison.OrdinalIgnoreCase)))
            return AttackStyle.LongRange;
        return AttackStyle.Rifle;
    }

    /// <summary>Distance to keep from the weapon's own blast; zero for weapons that do not explode.</summary>
    internal static float ExplosiveMinimum(Server76.Logic.Common.WeaponAmmoMapModel weapon) =>
        weapon?.ProjectileInfo?.ExplosionRadius > 0
            ? weapon.ProjectileInfo.ExplosionRadius * 1.4f + 160f
            : 0f;

    /// <summary>Applies the style's standoff band, capped at the weapon's approach distance.</summary>
    internal static float PreferredDistance(Server76.Logic.Common.WeaponAmmoMapModel weapon, AttackStyle style)
    {
        // Melee uses the weapon's own approach distance. The ranged styles use fixed bands, and
        // Rifle and any other style get 800.
        var preferred = style switch
        {
            AttackStyle.Melee => ApproachDistance(weapon),
            AttackStyle.Shotgun => 300f,
            AttackStyle.Sniper => 1700f,
            AttackStyle.LongRange => 1400f,
            AttackStyle.Tuber => 1100f,
            _ => 800f,
        };
        // The blast floor is raised first, then capped by approach distance, so approach always
        // wins. Example: Shotgun with explosion radius 300 gives 300*1.4+160=580, plus 128 is 708,
        // which beats 300; with approach 2000 the result is 708.
        return Math.Min(ApproachDistance(weapon),
            Math.Max(preferred, ExplosiveMinimum(weapon) + 128f));
    }

    /// <summary>Near edge of the style's ideal band, never inside the weapon's own blast.</summary>
    internal static float MinimumDistance(Server76.Logic.Common.WeaponAmmoMapModel weapon, AttackStyle style)
    {
        var splash = ExplosiveMinimum(weapon);
        // Sniper keeps 65% of its preferred distance, LongRange and Tuber keep 50%, and other
        // styles add no band of their own. For example, a sniper at 1700 gets 1105.
        var stylized = style == AttackStyle.Sniper ? PreferredDistance(weapon, style) * .65f
            : style is AttackStyle.LongRange or AttackStyle.Tuber ? PreferredDistance(weapon, style) * .5f : 0f;
        return MathF.Max(splash, stylized);
    }

    /// <summary>
    /// Picks and walks to a raised firing spot for a sniper. The spot is cached in sniperPosition,
    /// searched again every 6 seconds, and checked again on every call.
    /// </summary>
    private bool TryTacticalPosition(Vector3 position, Vector3 opponent, float desired)
    {
        // Only snipers use perches, so any cached site from an earlier style is dropped.
        if (attackStyle != AttackStyle.Sniper)
        {
            sniperPosition = null;
            return false;
        }

        // A new target invalidates the site and zeroes the cooldown, so the search runs on this
        // same call.
        if (sniperTarget != target.EntityId)
        {
            sniperPosition = null;
            tacticalCooldown = 0f;
            sniperTarget = target.EntityId;
        }

        var actor = node.Actor;
        var sim = actor.worldState.WorldSim;
        if (tacticalCooldown <= 0f)
        {
            tacticalCooldown = 6f;
            sniperPosition = null;
            // Scores must beat the bot's current height, so a candidate that scores no better than
            // standing still is never chosen.
            var bestHeight = position.Z;
            for (int attempt = 0; attempt < 12; attempt++)
            {
                var candidate = sim.RandomPositionAround(position, actor.LocationId, 1400f);
                // A candidate must be at least 48 units above the current position, inside the
                // safe circle and visitable. A zero vector from RandomPositionAround is treated as
                // a failed sample.
                if (candidate == Vector3.Zero || candidate.Z < position.Z + 48f ||
                    !IsSafelyInside(TravelCircle(), candidate) || !CanVisit(candidate, 5f))
                    continue;

                var range = Vector3.Distance(candidate, opponent);
                // The candidate must sit within the weapon's range band and have a clear
                // torso-to-torso line to the opponent.
                if (range < MinimumDistance(combatWeapon, attackStyle) || range > WeaponReach(combatWeapon) ||
                    sim.PathBlockedBySolid(candidate + Vector3.UnitZ * actor.TorsoOffset(), actor.LocationId,
                        opponent + Vector3.UnitZ * target.TorsoOffset()))
                    continue;

                // Prefer ground that either commands LOS or is higher; lateral movement is only a tie-breaker.
                var score = candidate.Z - MathF.Abs(range - desired) * .1f - Vector3.Distance(position, candidate) * .05f;
                // Example: a candidate at Z 500, 1800 from the opponent with desired 1700, and 600
                // away costs 10+30, scoring 460. That beats a current Z of 400.
                if (score > bestHeight)
                {
                    bestHeight = score;
                    sniperPosition = candidate;
                }
            }
        }

        if (sniperPosition is not { } site)
            return false;

        // Revalidated every call. The circle may shrink, or the opponent may move out of reach or
        // too close, and any of these drops the site.
        if (!IsSafelyInside(TravelCircle(), site) || !CanVisit(site, 2f) ||
            Vector3.Distance(site, opponent) > WeaponReach(combatWeapon) ||
            Vector3.Distance(position, opponent) < MinimumDistance(combatWeapon, attackStyle))
        {
            sniperPosition = null;
            return false;
        }

        // Within 96 units the bot counts as arrived and stops, rather than re-pathing onto the
        // same point.
        if (Vector3.DistanceSquared(position, site) > 96 * 96)
            MoveOnGround(site);
        else
            node.Walker.StopWalking();
        return true;
    }

    /// <summary>
    /// Spends the ammunition for one attack and clears the think timer when the weapon or its
    /// ammunition is used up.
    /// </summary>
    internal bool TryConsumeAttackAmmo(Server76.Logic.Common.WeaponAmmoMapModel weapon)
    {
        if (weapon == null)
            return false;
        // Unarmed attacks skip the condition check. A broken weapon zeroes thinkTimer, so Tick
        // runs Decide on its next frame.
        if (weapon.FormID != node.Actor.UnarmedWeapon && !IsServiceable(AttackWeaponItem(weapon)))
        {
            thinkTimer = 0f;
            return false;
        }

        // Melee attacks spend nothing and succeed only when TickReload returns false.
        if (!weapon.IsRangedWeapon())
            return !TickReload();

        // Weapons with no ammo form only draw on the magazine count.
        if (weapon.AmmoId == 0)
            return TryUseMagazine(weapon);

        var inventory = node.Actor.Inventory;
        var ammoStack = inventory.GetAllItems().FirstOrDefault(i => i.ItemFormID == weapon.AmmoId && i.Count > 0);
        // With no stack left, the bot is forced to re-decide instead of attacking.
        if (ammoStack == null)
        {
            thinkTimer = 0f;
            return false;
        }

        // The magazine is checked before inventory ammo is consumed, so a failed magazine use
        // leaves the stack untouched.
        if (!TryUseMagazine(weapon))
            return false;
        node.Actor.worldState.Inventories.ConsumePredicted(node.Actor.EntityId, ammoStack);
        // The round just spent was the last one, so the next frame picks another weapon or plan.
        if (inventory.GetItemCount(weapon.AmmoId) == 0)
            thinkTimer = 0f;
        return true;
    }

    /// <summary>Consumes a thrown weapon that is still in the bot's inventory.</summary>
    internal bool TryConsumeGrenade(InventoryItemNetworkData item)
    {
        // Containment in the current inventory guards against spending a stale item reference.
        if (item == null || item.Count == 0 || !node.Actor.Inventory.GetAllItems().Contains(item))
            return false;

        node.Actor.worldState.Inventories.ConsumeThrownWeapon(node.Actor.EntityId, item);
        return true;
    }

    private bool TryThrowCombatGrenade(Vector3 at, float distance)
    {
        var actor = node.Actor;
        var world = actor.worldState;
        // Throws are gated by the cooldown, by being airborne, by an attack already in progress,
        // and by a 400–1600 distance window.
        if (world.Timestamp < nextGrenadeTime || node.Walker.IsJumping || node.AttackTimerId != 0 ||
            distance < 400f || distance > 1600f)
            return false;
        foreach (var (item, weapon) in actor.Inventory.GetWeapons())
        {
            if (item.Count == 0 || weapon?.WeaponType != Server76.Common.Common.WeaponTypes.Grenade || weapon.ProjectileInfo == null)
                continue;

            var projectile = weapon.ProjectileInfo;
            // Example: explosion radius 300 gives a safety of 420, while radius 100 is raised to
            // the 256 floor.
            var safety = MathF.Max(256f, projectile.ExplosionRadius * 1.4f);
            // The throw is skipped when the bot itself or a living same-side ally in the same
            // location would be inside the blast.
            if (distance < safety || world.ActorManager.GetPeerActors().Any(ally => ally != actor && !ally.IsDead &&
                    ally.LocationId == actor.LocationId && match.SideOf(ally) == match.SideOf(actor) &&
                    Vector3.Distance(ally.Position, at) < safety))
                continue;

            // High-arc projectiles fly at a fraction of their speed, taken from a game setting
            // with .67 as the fallback.
            var speed = projectile.Speed * (projectile.Type == Server76.Common.Common.ProjType.BallisticHighArc ?
                world.DataService.GetGameSettingFloat("fGrenadeHighArcSpeedPercentage", .67f) : 1f);
            var gravity = (projectile.Gravity > 0 ? projectile.Gravity : 1f) * .986f * 686.6f;
            var origin = actor.Position + Vector3.UnitZ * actor.TorsoOffset();
            // Aims 8 units above the target point. A weapon whose speed cannot reach the target is
            // skipped in favour of the next one.
            if (!TryGrenadePitch(at + Vector3.UnitZ * 8f - origin, speed, gravity, out var pitch))
                continue;

            var yaw = actor.Position.LookAt(at).Z;
            // Time of flight, found as horizontal distance divided by horizontal speed.
            var horizontal = new Vector2(at.X - origin.X, at.Y - origin.Y).Length() / (speed * MathF.Cos(pitch));
            var previous = origin;
            var blocked = false;
            // The arc is split into 16 straight segments, and each is tested against solid
            // geometry.
            for (var sample = 1; sample <= 16; sample++)
            {
                var t = horizontal * sample / 16f;
                // The yaw's sine drives X and its cosine drives Y, matching the heading LookAt
                // produced above.
                var next = origin + new Vector3(MathF.Sin(yaw), MathF.Cos(yaw), 0f) *
                    (speed * MathF.Cos(pitch) * t) +
                    Vector3.UnitZ * (speed * MathF.Sin(pitch) * t - gravity * t * t * .5f);
                if (world.WorldSim.PathBlockedBySolid(previous, actor.LocationId, next))
                {
                    blocked = true;
                    break;
                }
                previous = next;
            }

            // The grenade is only consumed once the arc is clear. If consuming fails, the loop
            // moves on to the next grenade type.
            if (blocked || !TryConsumeGrenade(item))
                continue;
            nextGrenadeTime = world.Timestamp + 12000;
            attackCd = 1f;
            // Only the first animation event the actor accepts is played.
            foreach (var animation in new[] { "throwStart", "grenadeThrowStart", "attackStart" })
                if (actor.PlayAnimEvent(animation))
                    break;
            // Pitch is negated in the launch angles because TryGrenadePitch returns a positive
            // value for an upward throw.
            world.Projectiles.SpawnProjectile(actor, weapon, projectile, new() { new(-pitch, yaw) }, origin);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Low-arc launch pitch that lands a projectile of the given speed at the offset under gravity.
    /// </summary>
    internal static bool TryGrenadePitch(Vector3 offset, float speed, float gravity, out float pitch)
    {
        pitch = 0f;
        var horizontal = new Vector2(offset.X, offset.Y).Length();
        // Targets closer than 1 unit horizontally cannot be solved, and neither can non-positive
        // speed or gravity.
        if (horizontal < 1f || speed <= 0f || gravity <= 0f)
            return false;
        var v2 = speed * speed;
        // Standard projectile equation. Example: horizontal 1000, Z 0, speed 1000, gravity 1000
        // gives a discriminant of 1e12−1e12=0, the maximum-range case.
        var discriminant = v2 * v2 - gravity * (gravity * horizontal * horizontal + 2f * offset.Z * v2);
        if (discriminant < 0f)
            return false;
        // Taking the minus root gives the lower of the two angles. In the example above,
        // atan(1e6/1e6) is 45°.
        pitch = MathF.Atan((v2 - MathF.Sqrt(discriminant)) / (gravity * horizontal));
        return float.IsFinite(pitch);
    }

    /// <summary>An item is usable while it is held and its condition is above zero.</summary>
    internal static bool IsServiceable(InventoryItemNetworkData item) =>
        item is { Count: > 0 } && (item.ExtraDataList?.OfType<ExtraDataHealth>().FirstOrDefault()?.health ?? 1f) > 0f;

    /// <summary>
    /// Prefers the held combat item whenever its form matches, even if it is worn out. Otherwise it
    /// takes the first serviceable inventory copy; with none, the default tuple yields a null item.
    /// </summary>
    private InventoryItemNetworkData AttackWeaponItem(Server76.Logic.Common.WeaponAmmoMapModel weapon) =>
        combatItem?.ItemFormID == weapon.FormID
            ? combatItem
            : node.Actor.Inventory.GetWeapons().FirstOrDefault(w =>
                w.weaponInfo?.FormID == weapon.FormID && IsServiceable(w.item)).item;

    /// <summary>Applies normal swing/shot wear in addition to the ammunition consumed by the attack.</summary>
    internal void WearAttackWeapon(Server76.Logic.Common.WeaponAmmoMapModel weapon)
    {
        // Unarmed attacks have no item to wear down.
        if (weapon == null || weapon.FormID == node.Actor.UnarmedWeapon)
            return;
        var item = AttackWeaponItem(weapon);
        if (!IsServiceable(item))
            return;
        node.Actor.worldState.ItemCondition.ReduceWeaponCondition(node.Actor, item.SerializeID);
        // The weapon broke on this swing, so thinkTimer is zeroed to force re-equipping on the
        // next frame.
        if (!IsServiceable(item))
            thinkTimer = 0f;
    }

    /// <summary>
    /// Created lazily on first access and then reused.
    /// </summary>
    internal BabylonBotPerks Perks => botPerks ??= new BabylonBotPerks(node.Actor);

    /// <summary>The opponent currently engaged.</summary>
    internal Actor Target => target;

    /// <summary>True while moving toward the safe circle or retreating.</summary>
    internal bool Sprinting => state is AIState.MoveToCircle or AIState.Retreat && node.Walker.CurrentSpeed > 0;

    /// <summary>Aiming a ranged weapon at a target, either sniping or from a distance.</summary>
    internal bool IsAiming => target != null && combatWeapon?.IsRangedWeapon() == true &&
                              !Sprinting && (attackStyle == AttackStyle.Sniper ||
                                             Vector3.DistanceSquared(target.Position, node.Actor.Position) >= 400 * 400);

    /// <summary>Point the bot should face in its current state, if any.</summary>
    internal Vector3? FacingPoint => state switch
    {
        AIState.TakeCover => incomingPosition,
        AIState.MoveToCircle or AIState.Fight => target?.Position,
        _ => null,
    };

    internal bool IsLobbyEmoting => emoting;

    /// <summary>How this bot reacts to combat events it knows about.</summary>
    internal BabylonBotSkill Skill { get; set; } = BabylonBotSkill.Default;

    public AIBabylon(AINode node, BabylonMatch match)
    {
        this.node = node;
        this.match = match;
    }

    /// <summary>Joins a match at its arena spawn when it was resurrected in the lobby.</summary>
    public void TeleportLobbyToWorld(Vector3 targetPosition)
    {
        // Lobby activity is ended first so no emote, kiosk visit or punch target carries over into
        // the arena.
        EndLobbyEmote();
        if (!lobbyOutfitChosen)
            Server76.Logic.Common.Logging.Write(
                Common.LogLevel.Debug,
                $"NW bot {node.Actor.Name}: left the lobby without visiting the Atomic Shop kiosk " +
                $"({(lobbyKiosk != null ? "still en route " : "")}from {node.Actor.Position})");
        EndKioskVisit(0f);
        lobbyPunchTarget = null;
        lobbyResumeGoal = Vector3.Zero;
        node.Walker.StopWalking();
        // Roam range 0 together with roaming enabled hands movement back to normal world
        // navigation.
        node.SetRoamRange(0);
        node.SetCanRoam(true);
        node.Actor.ExitFurniture();
        // The initial location and position are set too, so any later reset refers to the arena
        // spawn rather than the lobby.
        node.Actor.InitialLocationId = WorldStateService.Appalachia;
        node.Actor.InitialPosition = targetPosition;
        node.Actor.SetPosition(
            targetPosition, Vector3.Zero, WorldStateService.Appalachia, false, false,
            seq: Server76.Common.Common.MotionSequence.Exterior);
        node.Actor.ResetWaitState();
        node.Actor.PauseComponents(false);
        node.Actor.BabylonSentToArena = true;
    }

    public void Tick(float deltaTime)
    {
        // Perks tick only while the actor is enabled, but the refresh timer below keeps counting
        // down regardless.
        if (!node.Actor.Disabled)
            Perks.Tick(deltaTime);
        perkRefreshTime -= deltaTime;
        // Perk gates are refreshed at most once a second, and only for bots that hold arena perk
        // cards.
        if (perkRefreshTime <= 0 && node.Actor.BabylonPerkCardsInventory?.Count > 0)
        {
            perkRefreshTime = 1f;
            node.Actor.worldState.PerkHandler.RefreshPerkAbilityGates(node.Actor);
        }

        // An aid animation in progress finishes before the bot moves or fights again.
        if (TickAidAnimation(deltaTime))
            return;

        // While a loot interaction holds, the bot only turns toward the loot, and all movement,
        // combat and think timers pause.
        if (lootInteractionHold > 0)
        {
            lootInteractionHold = MathF.Max(0f, lootInteractionHold - deltaTime);
            var look = node.Actor.Position.LookAt(lootLookAt);
            // The Y component of the look rotation is cleared before it is applied.
            look.Y = 0f;
            node.Actor.SetRotation(look);
            node.Actor.UpdateComponent<RemoteServerActorBehaviorComponent>(component =>
            {
                // The flag turns false on the frame the hold reaches zero, which releases the
                // look-at for clients.
                component.BehaviorComponent.LookAtTarget = lootInteractionHold > 0;
                component.BehaviorComponent.RelativeLookAtPos = lootLookAt - node.Actor.Position;
            });
            return;
        }
        if (node.Actor.LocationId != WorldStateService.Appalachia && TickLobbyEmote(deltaTime))
            return;

        // A location other than the arena with no runtime navmesh is treated as the lobby.
        node.InLobby = node.Actor.LocationId != WorldStateService.Appalachia && !node.HasRuntimeNavmesh();
        if (node.Actor.LocationId == WorldStateService.Appalachia)
        {
            node.Actor.worldState.CellManager.RequestStream(node.Actor.CurrentCell);
            if (TickTauntEmote(deltaTime))
                return;
            TickNetworkClockTail(deltaTime);
        }
        // The agent profile is synced whenever its jump height drifts from the walker's obstacle
        // jump height.
        if (node.Agent != null && node.Agent.Profile.JumpUp != node.Walker.ObstacleJumpHeight)
            node.SyncAgentProfile();
        // The walker advances before the reload check, so movement continues while reloading.
        node.Walker.Tick(deltaTime);
        if (TickReload())
            return;
        // Only the attack cooldown runs in the air. Think, survey and tactical timers wait until
        // landing.
        if (node.Walker.IsJumping)
        {
            attackCd -= deltaTime;
            // A combat hop keeps fighting while airborne.
            if (WantsCombatHop)
                TickFight();
            return;
        }

        if (node.Actor.LocationId != WorldStateService.Appalachia)
        {
            attackCd -= deltaTime;
            // Lobby idling is the fallback when neither lobby activities nor social behaviour took
            // the frame.
            if (!TickLobbyActivities(deltaTime) && !TickLobbySocial(deltaTime))
                node.TickLobbyIdle(deltaTime);
            return;
        }

        if (TryUseHealingAid())
            return;

        thinkTimer -= deltaTime;
        attackCd -= deltaTime;
        surveyCooldown -= deltaTime;
        tacticalCooldown -= deltaTime;
        combatJumpCooldown -= deltaTime;
        if (thinkTimer <= 0f)
        {
            var interval = node.ThinkInterval;
            // A non-positive node interval falls back to DefaultThinkInterval.
            thinkTimer = interval > 0 ? interval : DefaultThinkInterval;
            var newState = Decide();
            // A state change cancels the current walk so the new state starts from rest.
            if (newState != state)
                node.Walker.StopWalking();
            // Leaving Interact abandons any revive in progress, and leaving Taunt ends the taunt.
            if (state == AIState.Interact && newState != AIState.Interact)
                node.Actor.AbandonRevive();
            if (state == AIState.Taunt && newState != AIState.Taunt)
                EndTaunt();
            state = newState;
            // Snipers sneak while fighting.
            if (state is not AIState.TakeCover and not AIState.Taunt and not AIState.Garrison)
                node.Actor.SetSneaking(state == AIState.Fight && attackStyle == AttackStyle.Sniper);
            // Re-drawn on every decision, because the combat weapon may have changed.
            if (combatWeapon is { FormID: var weaponId } && weaponId != node.Actor.UnarmedWeapon)
                DrawWeapon(combatWeapon);
            SyncMovementFor(state);
            // Keep the cells along a new route streamed in.
            if (node.Walker.IsTravelling)
                RefreshNavigationStreaming(movementDestination);
        }

        RunState(deltaTime);
        // Aim is held only while a target exists in a combat or movement state, or during a taunt.
        if (state != AIState.Taunt &&
            (target == null || state is not (AIState.MoveToCircle or AIState.Fight or AIState.TakeCover)))
            ReleaseAim();
        CheckNavigationProgress(deltaTime);
        movementLogTimer -= deltaTime;
        // Logs a status line every 10 seconds. The shrink countdown is clamped at zero once the
        // storm contract has started.
        if (movementLogTimer <= 0f)
        {
            movementLogTimer = 10f;
            Server76.Logic.Common.Logging.Write(
                Common.LogLevel.Debug,
                $"NW bot {node.Actor.EntityId.ToHex()}: state {state}, pos {node.Actor.Position}, " +
                $"goal {node.Walker.GoalPosition}, furniture {node.Actor.IsBusyInFurniture}, " +
                $"target {target?.EntityId.ToHex() ?? "none"}, gear {gear}, shrink in " +
                $"{Math.Max(0, (match.State.StormContractStart - match.State.elapsedtime.TotalMilliseconds) / 1000):0}s, skill {Skill}");
        }
    }
}
