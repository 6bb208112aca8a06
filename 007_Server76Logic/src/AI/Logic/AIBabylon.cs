/*
 * Runs the healing, aiming and close-combat movement steps of one AI contestant, all sharing
 * per-bot fields. When the round has started, health is low and nothing blocks it,
 * TryUseHealingAid takes the item SelectHealingAid picks, applies its effects and starts a short
 * lock that TickAidAnimation counts down. TrackAim turns a rate-limited crosshair toward the
 * target each tick. It keeps the reaction delay, settle time and smoothed target velocity, and
 * publishes the look point through PublishLook. ShotAimPoint reads that state to lead the target,
 * compensate drop via BallisticAimPoint and add a shrinking error from SettleError. ReleaseAim
 * records the dropped target so TrackAim can resume it partly settled within AimMemoryMs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.WorldSpaceSim;
using Server76.Logic.WorldSpaceSim.Nav;
using EffectStruct = Server76.Logic.ESM.SubSignatures.EFID.EffectStruct;

namespace Server76.Logic.AI.Logic;

/// <summary>
/// One AI-driven Battle Royale contestant.
/// </summary>
public partial class AIBabylon
{
    // Set while the bot is using a healing aid.
    private float aidAnimationLeft;
    /// <summary>
    /// Decreases on every TickAidAnimation call. It is set to 1 s on each attempt and to at least 8
    /// s after an aid is used.
    /// </summary>
    private float aidCooldown;

    // The stimpak's consume idle, only played for stimpaks and out of power armor.
    internal const uint StimpakSelfIdle = 728313u;

    /// <summary>
    /// Keyword form id that IsStimpak looks for in an ALCH keyword list.
    /// </summary>
    private const uint ObjectTypeStimpak = 1002219u;

    // What the bot is aiming at (0 = nothing), and how settled it is on it.
    private uint aimTargetId;
    /// <summary>
    /// World timestamp in ms of the last TrackAim call. 0 means none yet, so the first call gets dt
    /// 0.
    /// </summary>
    private uint aimStamp;
    /// <summary>
    /// Seconds spent tracking the current target; SettleError decays its aim error with this value.
    /// </summary>
    private float aimOnTarget;
    /// <summary>
    /// Seconds left before TrackAim may report ready to fire.
    /// </summary>
    private float reactionLeft;
    /// <summary>
    /// Unit direction of the aim error in the shot's right/up frame.
    /// </summary>
    private Vector2 aimErrorDir;
    /// <summary>
    /// Current unit aim direction. A near-zero value means unset, and TrackAim reseeds it from the
    /// actor's yaw.
    /// </summary>
    private Vector3 crosshairDir;
    private Vector3 lastTargetPosition;
    /// <summary>
    /// Smoothed target velocity in units per second; it is only meaningful while
    /// targetVelocityValid is set.
    /// </summary>
    private Vector3 targetVelocity;
    private bool targetVelocityValid;
    private uint lookPublishStamp;
    private Vector3 publishedLook;
    private bool lookHeld;
    /// <summary>
    /// Timestamp at which the current strafe leg ends and a new side may be rolled.
    /// </summary>
    private uint strafeUntil;
    /// <summary>
    /// Target dropped by ReleaseAim and the time it was dropped; TrackAim uses both to resume
    /// within AimMemoryMs.
    /// </summary>
    private uint lostAimTargetId;
    private uint aimLostAt;
    private uint shotBlockedUntil;
    private const uint AimMemoryMs = 2500u;
    private const uint TerminalRescanMs = 10000u;
    /// <summary>
    /// Eye height as a fraction of standing height, used for aim and look origins.
    /// </summary>
    private const float EyeFraction = 0.9f;
    /// <summary>
    /// Published look offsets longer than this are shortened to it, keeping their direction.
    /// </summary>
    private const float LookReach = 960f;

    internal const uint FoundationWood = 4107972u;
    internal const uint ShackWall = 5813u;
    internal const uint ShackDoorway = 611153u;
    internal const uint WoodDoor = 1122326u;
    internal const uint FlatRoof = 1120427u;
    internal const uint TurretKitProduct = 2859120u;
    internal const uint DecoyKitProduct = 5550429u;
    internal const float HouseCell = 256f;
    internal const float HouseWallHeight = 256f;
    private const float MaxSiteRelief = 96f;
    private const float MaxDoorStep = 56f;
    private const float PorchDistance = 160f;
    private const float PieceIntervalSeconds = 0.55f;
    private const int MaxCampPlacements = 3;
    private const float BuilderChance = 0.45f;
    private BotHouse house;
    private int campPlacements;
    private float pieceTimer;
    private float nextSiteSearch;
    private bool? builderRoll;
    private float houseUnusableUntil;
    private Vector3? garrisonSpot;
    private float garrisonGlance;

    /// <summary>
    /// Read by TryStrafe and WantsCombatHop to choose movement during a fight.
    /// </summary>
    private AttackStyle attackStyle;
    private InventoryItemNetworkData combatItem;
    private float tacticalCooldown;
    private float combatJumpCooldown;
    private uint nextGrenadeTime;
    private Vector3? sniperPosition;
    private uint sniperTarget;
    internal const uint FrogLegsCard = 4664314u;

    private readonly AINode node;
    private readonly BabylonMatch match;
    private Server76.Logic.World.Babylon.BabylonBotPerks botPerks = null;
    private float perkRefreshTime;
    private AIState state;
    private Actor target;
    private Vector3 investigatePos;
    private Vector3 huntDestination;
    private float thinkTimer;
    private float attackCd;
    private float investigateTimeLeft;
    private GearReadiness gear;
    private float surveyCooldown;
    private float surveyTimeLeft;
    private float surveyStartYaw;
    private uint drawnWeapon;
    private float lobbyPause;
    private static readonly List<uint> LobbyEmotes;
    private float movementLogTimer;
    private int circleRouteAttempt;
    private int recoveryAttempt;
    private Vector3 progressAnchor;
    private float progressTime;
    private float routeTime;
    private float bestRouteDistance;
    private Vector3 progressGoal;
    private float routeSampleTime;
    private bool trackingProgress;
    private Vector3 movementDestination;
    private Vector3 navigationAhead;
    private Vector3 roamDestination;
    private TesObject lootTarget;
    private float lootTimeLeft;
    private float lootInteractionHold;
    private Vector3 lootLookAt;
    private bool seekingFrame;
    private bool seekingPickup;
    private bool emoting;
    private uint pendingLobbyEmote;
    private float emoteSettleTime;
    private float emoteTimeLeft;
    private const float LobbyEmoteDuration = 6f;
    private WeaponAmmoMapModel combatWeapon;
    private Vector3 lootStallAnchor;
    private float lootStallTime;
    private const float LootReach = 150f;
    private const float ThreatDistance = 1536f;
    private const float DefaultThinkInterval = 0.35f;
    private const float InvestigateExpire = 6f;
    private const float CircleMargin = 512f;

    private Actor incomingAttacker;
    private Vector3 incomingPosition;
    private uint incomingUntil;
    private uint nextDefenseSearch;
    private uint coverArrivedAt;
    private CoverSpot? defensiveCover;
    private Vector3 defensiveGoal;
    private bool hasDefensiveGoal;
    private Vector3? defensivePeek;
    private uint counterCoverUntil;
    private uint counterCoverRetryAt;
    private uint evasiveLeg;
    private const uint CounterCoverMs = 5000u;
    private const uint CounterCoverRetryMs = 20000u;
    private const uint CompromisedCoverMs = 30000u;
    private bool deathRemembered;
    private BabylonBotMemory memory = null!;

    private const float KioskFloorBand = 160f;
    private const float KioskUseRange = 190f;
    private const float KioskRunDistance = 900f;
    private const int KioskRouteAttempts = 3;

    private BabylonMatch.LobbyKioskSite lobbyKiosk;
    private Vector3 lobbyKioskStand;
    private float lobbyKioskTime;
    private float lobbyKioskHold;
    private int lobbyKioskAttempts;
    private bool lobbyKioskBrowsing;
    private bool lobbyOutfitChosen;

    private Actor lobbyPunchTarget;
    private float lobbyPunchTime;
    private Vector3 lobbyResumeGoal;

    private uint networkClockPulseTime;
    private float networkClockTail;
    /// <summary>
    /// Minimum interval in ms between look republishes in PublishLook.
    /// </summary>
    private const uint NetworkClockPulseMs = 100u;

    private BabylonBotMemory.OpponentLesson? opponentLesson;

    private TesObject perkInteraction;
    private float interactionTimeLeft;

    /// <summary>
    /// Keyed weakly by ObjectManager, so an entry goes away when its manager is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ObjectManager, TerminalCache> terminals = new();
    private const float ReviveSeekRange = 6144f;
    private const float ReviveGuardRange = 512f;
    /// <summary>
    /// Also used as the lock length for the stimpak self idle in TryUseHealingAid.
    /// </summary>
    private const float ReviveHoldSeconds = 2.5f;
    private uint reloadUntil;
    private uint reloadingItem;
    internal const uint ThumbsDownEmote = 1114410u;
    internal const uint ThrowUpEmote = 1203010u;

    private const float TauntSeekRange = 1280f;
    private const float TauntReach = 80f;
    private const uint TauntOpportunityMs = 15000u;
    private const uint TauntRollMemoryMs = 45000u;
    private const float TauntEmoteSeconds = 4f;

    private AIBabylon.TauntPlan taunt;
    private TauntPhase tauntPhase;
    private float tauntPhaseTime;
    private int tauntCrouchesLeft;
    private bool tauntCrouched;
    private bool tauntEmoting;

    internal bool IsUsingAid => aidAnimationLeft > 0f;

    /// <summary>
    /// Cooldown always drops first. The method returns true only when an aid animation was still
    /// running at the start of this tick.
    /// </summary>
    private bool TickAidAnimation(float dt)
    {
        aidCooldown = Math.Max(0f, aidCooldown - dt);
        if (!IsUsingAid)
            return false;

        aidAnimationLeft = Math.Max(0f, aidAnimationLeft - dt);
        return true;
    }

    /// <summary>
    /// Needs the round started, a living actor not bleeding out, positive BaseHealth and
    /// GetHealthPercentage at most 65.
    /// </summary>
    private bool NeedsHealingAid()
    {
        Actor actor = node.Actor;
        ActorCoreSnapshotComponent core = actor.GetComponent<ActorCoreSnapshotComponent>();
        if (!match.State.roundstarted || actor.IsDead || actor.IsBleedingOut || core is null || core.BaseHealth <= 0f
            || actor.GetHealthPercentage() > 65)
            return false;

        // Under the radiation ceiling, each 1000 rads removes all of BaseHealth, with a floor of
        // 1. For example, BaseHealth 200 at 250 rads gives a ceiling of 150.
        float ceiling = actor.UsesRadiationHealthCeiling
            ? MathF.Max(1f, core.BaseHealth * (1f - actor.currentRads / 1000f))
            : core.BaseHealth;
        // At least 10% of BaseHealth must be missing below the ceiling. With BaseHealth 200 and
        // ceiling 150, HP must be 130 or less.
        return ceiling - actor.GetCurrentHP() >= core.BaseHealth * 0.1f;
    }

    /// <summary>
    /// Picks the aid item to use: stimpaks first, then by form and serial id. Only items with a beneficial health effect count;
    /// <paramref name="healingDuration"/> receives the longest of those effects' durations.
    /// </summary>
    internal InventoryItemNetworkData SelectHealingAid(out float healingDuration)
    {
        // Stays 0 when nothing qualifies and null is returned.
        healingDuration = 0f;
        WorldStateService world = node.Actor.worldState;
        // Descending order on a bool puts stimpaks before other items, then by form id and serial
        // id, so the pick is deterministic. Stacks with count 0 are skipped.
        IEnumerable<InventoryItemNetworkData> candidates = node.Actor.Inventory.GetAllItems()
            .Where(item => item.Count != 0u)
            .OrderByDescending(item => IsStimpak(world.DataService.Get<ALCH>(item.ItemFormID)))
            .ThenBy(item => item.ItemFormID)
            .ThenBy(item => item.SerializeID);

        foreach (InventoryItemNetworkData item in candidates)
        {
            // A form that is not an ALCH gives a null record, and the empty effect list then
            // rejects the item.
            ALCH aid = world.DataService.Get<ALCH>(item.ItemFormID);
            bool heals = false;
            float duration = 0f;
            List<EffectStruct> effects = aid?.Effects?.Effects ?? new List<EffectStruct>();

            foreach (EffectStruct effect in effects)
            {
                MGEF magicEffect = world.DataService.Get<MGEF>(effect.Baseeffect);
                // An effect must be a health effect, not detrimental, and pass its conditions for
                // this actor.
                if (!PerkHandler.IsHealthEffect(magicEffect) || magicEffect.Flags.HasFlag(MGEFFlags.Detrimental)
                    || !world.PerkHandler.EffectItemConditionsPass(node.Actor, effect, true, null))
                    continue;

                // A zero Magnitude field means the inline effect data holds the value. Otherwise
                // the field is read as a GLOB form id, and its raw number is used if no GLOB is
                // found.
                float magnitude = effect.Magnitude == 0u
                    ? effect.Effectdata.Magnitude
                    : world.DataService.Get<GLOB>(effect.Magnitude)?.Fltv ?? effect.Magnitude;
                // An effect that does not heal a positive amount contributes neither healing nor
                // duration.
                if (magnitude <= 0f)
                    continue;

                heals = true;
                // Duration follows the same zero, GLOB or raw rule as magnitude, and the longest
                // qualifying duration is kept.
                float effectDuration = effect.Duration == 0u
                    ? effect.Effectdata.Duration
                    : world.DataService.Get<GLOB>(effect.Duration)?.Fltv ?? effect.Duration;
                duration = Math.Max(duration, effectDuration);
            }

            if (heals)
            {
                // The first item in sort order with any qualifying effect wins.
                healingDuration = duration;
                return item;
            }
        }

        return null;
    }

    internal static bool IsStimpak(ALCH aid)
    {
        if (aid is null)
            return false;

        // A missing keyword list counts as not a stimpak.
        return aid.Keywordslist?.Keywords?.Contains(ObjectTypeStimpak) ?? false;
    }

    private bool TryUseHealingAid()
    {
        // A nonzero AttackTimerId means an attack is in progress, so no aid is used then.
        if (aidCooldown > 0f || node.AttackTimerId != 0u || !NeedsHealingAid())
            return false;

        // Set before selection, so a bot with no usable aid retries after one second.
        aidCooldown = 1f;
        InventoryItemNetworkData aid = SelectHealingAid(out float healingDuration);
        if (aid is null)
            return false;

        Actor actor = node.Actor;
        WorldStateService world = actor.worldState;
        ALCH record = world.DataService.Get<ALCH>(aid.ItemFormID);

        // Movement stops and trackingProgress is cleared before the item is consumed.
        node.Walker.StopWalking();
        trackingProgress = false;
        // The item is removed from the inventory before its effects are applied.
        actor.Inventory.DeleteItem(aid.SerializeID, false);
        world.PerkHandler.ApplyMagicEffectsFromALCH(actor, aid.ItemFormID, aid.SerializeID);
        world.EffectsManager?.DispatchConsumableUsed(actor, aid.ItemFormID);

        // Only a stimpak used outside power armor plays the self idle; that locks for 2.5 s, any
        // other use for 0.5 s.
        bool playsIdle = IsStimpak(record) && !actor.IsInPowerArmor();
        if (playsIdle)
            actor.PlayIdleAnim(StimpakSelfIdle);

        aidAnimationLeft = playsIdle ? ReviveHoldSeconds : 0.5f;
        // For example, a 10 s healing effect gives a 10 s cooldown, and a 3 s effect gives 8 s.
        aidCooldown = Math.Max(8f, healingDuration);
        thinkTimer = 0f;

        Server76.Logic.Common.Logging.Write(LogLevel.Info, "NW bot {0} used healing aid {1}",
            new object[] { Server76.Common.TypeHelpers.ToHex(actor.EntityId), Server76.Common.TypeHelpers.ToHex(aid.ItemFormID) });
        return true;
    }

    internal bool HoldsLook => lookHeld;

    /// <summary>
    /// Projectiles with an explosion radius aim 6 units above the target's position; all others aim
    /// at its torso offset.
    /// </summary>
    internal static Vector3 AimAnchor(WeaponAmmoMapModel weapon, Actor target)
    {
        float height = weapon?.ProjectileInfo?.ExplosionRadius > 0f ? 6f : target.TorsoOffset();
        return target.Position + Vector3.UnitZ * height;
    }

    /// <summary>
    /// Returns the point unchanged with zero flight time unless the projectile is simulated with
    /// positive speed. Otherwise it makes three passes that estimate flight time to the current aim
    /// and move the aim along velocity by flightTime times leadFraction. Gravity then adds a
    /// vertical correction.
    /// </summary>
    internal static Vector3 BallisticAimPoint(Vector3 muzzle, Vector3 point, Vector3 velocity, float leadFraction, float speed,
        float gravity, bool simulated, float dropJudgement, out float flightTime)
    {
        flightTime = 0f;
        if (!simulated || speed <= 0f)
            return point;

        const float tick = 0.1f;
        Vector3 aim = point;
        for (int pass = 0; pass < 3; pass++)
        {
            Vector3 offset = aim - muzzle;
            float horizontal = new Vector2(offset.X, offset.Y).Length();
            float travel;
            if (gravity > 0f)
            {
                // Pitch comes from TryGrenadePitch, with 45 degrees when no solution exists.
                // Horizontal speed is speed times cos(pitch), floored at 1.
                float pitch = TryGrenadePitch(offset, speed, gravity, out float solved) ? solved : MathF.PI / 4f;
                travel = horizontal / MathF.Max(1f, speed * MathF.Cos(pitch));
            }
            else
            {
                // Without gravity, flight time is straight-line distance over speed.
                travel = offset.Length() / speed;
            }

            // Rounds up to whole 0.1 s steps. For example, 0.23 s becomes 0.3 s, while 0.2 s stays
            // 0.2 s because of the 0.001 slack.
            flightTime = MathF.Max(travel, MathF.Ceiling(travel / tick - 0.001f) * tick);
            aim = point + velocity * (flightTime * leadFraction);
        }

        if (gravity > 0f)
        {
            Vector3 offset = aim - muzzle;
            float horizontal = new Vector2(offset.X, offset.Y).Length();
            float pitch = TryGrenadePitch(offset, speed, gravity, out float solved) ? solved : MathF.PI / 4f;
            // Raises the aim so the line toward it matches the solved pitch. For example,
            // horizontal 1000 at 30 degrees with offset.Z 0 adds about 577, scaled by
            // dropJudgement.
            aim.Z += (horizontal * MathF.Tan(pitch) - offset.Z) * dropJudgement;
        }

        return aim;
    }

    internal Vector3 ShotAimPoint(WeaponAmmoMapModel weapon, Actor target, Vector3 muzzle)
    {
        Vector3 anchor = AimAnchor(weapon, target);
        ProjectileExplSoundMapModel projectile = weapon?.ProjectileInfo;
        if (projectile == null)
            return anchor;

        bool simulated = projectile.Type == ProjType.Missile || projectile.Type == ProjType.Lobber;
        // Gravity applies only to missiles and lobbers with positive projectile gravity, scaled by
        // a fixed factor.
        float gravity = simulated && projectile.Gravity > 0f ? projectile.Gravity * 686.6f : 0f;
        // Lobbers fly at a fraction of their speed given by the game setting, 0.67 by default.
        float speed = projectile.Type == ProjType.Lobber
            ? projectile.Speed * node.Actor.worldState.DataService.GetGameSettingFloat("fGrenadeHighArcSpeedPercentage", 0.67f)
            : projectile.Speed;

        Vector3 velocity = Vector3.Zero;
        // Lead uses the estimate only when this target is the one TrackAim is following. The
        // vertical component is zeroed, so lead is horizontal.
        if (target.EntityId == aimTargetId && targetVelocityValid)
        {
            velocity = targetVelocity;
            velocity.Z = 0f;
        }

        float noise = Skill.JudgementNoise;
        // Lead and drop are jittered by up to ±JudgementNoise. For example, noise 0.2 with
        // LeadSkill 0.8 gives a lead fraction between 0.64 and 0.96.
        float lead = Skill.LeadSkill * (1f + MersenneRandom.Random(-noise, noise));
        float drop = 1f + MersenneRandom.Random(-noise, noise);
        Vector3 aim = BallisticAimPoint(muzzle, anchor, velocity, lead, speed, gravity, simulated, drop, out _);

        // The error direction random-walks by up to 0.4 per axis. The tiny X bias keeps the sum
        // from being the zero vector, which would normalize to NaN.
        aimErrorDir = Vector2.Normalize(aimErrorDir
            + new Vector2(MersenneRandom.Random(-0.4f, 0.4f), MersenneRandom.Random(-0.4f, 0.4f))
            + new Vector2(0.0001f, 0f));
        return aim + SettleError(aim - muzzle);
    }

    internal float SpreadScale()
    {
        // Spread grows by MovingSpreadMult while jumping or moving faster than 1.
        return Skill.SpreadMult * (node.Walker.IsJumping || node.Walker.CurrentSpeed > 1f ? Skill.MovingSpreadMult : 1f);
    }

    /// <summary>
    /// Error starts at AcquireError and decays by e^-3 (about 5%) once aimOnTarget reaches
    /// SettleSeconds. It is split across a horizontal right axis and an up axis, with the vertical
    /// part halved.
    /// </summary>
    private Vector3 SettleError(Vector3 lineOfFire)
    {
        if (lineOfFire.LengthSquared() < 1f)
            return Vector3.Zero;

        float error = Skill.AcquireError * MathF.Exp(-3f * aimOnTarget / MathF.Max(0.05f, Skill.SettleSeconds));
        Vector3 forward = Vector3.Normalize(lineOfFire);
        Vector3 right = Vector3.Cross(forward, Vector3.UnitZ);
        // A near-vertical line of fire has no horizontal right, so UnitX is used instead.
        right = right.LengthSquared() < 0.0001f ? Vector3.UnitX : Vector3.Normalize(right);
        Vector3 up = Vector3.Cross(right, forward);
        return (right * aimErrorDir.X + up * (aimErrorDir.Y * 0.5f)) * error;
    }

    /// <summary>
    /// Returns true once the reaction time is used up and the crosshair is within max(0.05 rad,
    /// atan(40 / distance)) of the anchor. At distance 400 the tolerance is about 0.1 rad; beyond
    /// 800 the 0.05 floor applies.
    /// </summary>
    private bool TrackAim(WeaponAmmoMapModel weapon, Actor target)
    {
        Actor self = node.Actor;
        uint now = self.worldState.Timestamp;
        // dt is 0 on the first call or if the clock went backwards, and is capped at 0.5 s.
        float dt = aimStamp == 0u || now < aimStamp ? 0f : MathF.Min(0.5f, (now - aimStamp) / 1000f);
        aimStamp = now;

        if (target.EntityId != aimTargetId)
        {
            // A target dropped less than 2500 ms ago resumes partly settled, losing 2 s of settle
            // per second away. For example, 3 s settled and 1 s lost leaves 1 s. The reaction time
            // is at least 30% of ReactionSeconds.
            bool remembered = target.EntityId == lostAimTargetId && now >= aimLostAt && now - aimLostAt < AimMemoryMs;
            aimTargetId = target.EntityId;
            if (remembered)
            {
                aimOnTarget = MathF.Max(0f, aimOnTarget - (now - aimLostAt) / 1000f * 2f);
                reactionLeft = MathF.Max(reactionLeft, Skill.ReactionSeconds * 0.3f);
            }
            else
            {
                aimOnTarget = 0f;
                // A new target gets a reaction time of 0.8 to 1.25 times ReactionSeconds and a
                // random error direction.
                reactionLeft = Skill.ReactionSeconds * MersenneRandom.Random(0.8f, 1.25f);
                float angle = MersenneRandom.Random(0f, MathF.Tau);
                aimErrorDir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            }

            // The velocity estimate resets because lastTargetPosition belonged to a different
            // actor.
            targetVelocityValid = false;
            targetVelocity = Vector3.Zero;
        }
        else
        {
            aimOnTarget += dt;
            reactionLeft -= dt;
            if (dt > 0f)
            {
                Vector3 observed = (target.Position - lastTargetPosition) / dt;
                // Samples of 2000 units per second or more (4e6 squared) are discarded.
                if (observed.LengthSquared() < 4e6f)
                {
                    // Exponential smoothing with a 0.15 s time constant; a 0.1 s step blends about
                    // 49% of the new sample.
                    targetVelocity = targetVelocityValid
                        ? Vector3.Lerp(targetVelocity, observed, 1f - MathF.Exp(-dt / 0.15f))
                        : observed;
                    targetVelocityValid = true;
                }
            }
        }

        lastTargetPosition = target.Position;

        Vector3 eye = self.Position + Vector3.UnitZ * (self.StandingHeight() * EyeFraction);
        Vector3 toTarget = AimAnchor(weapon, target) - eye;
        float distance = toTarget.Length();
        // With the anchor at the eye, only the reaction delay gates firing.
        if (distance < 1f)
            return reactionLeft <= 0f;

        toTarget /= distance;
        if (crosshairDir.LengthSquared() < 0.5f)
            crosshairDir = new Vector3(MathF.Sin(self.Rotation.Z), MathF.Cos(self.Rotation.Z), 0f);

        float error = MathF.Acos(Math.Clamp(Vector3.Dot(crosshairDir, toTarget), -1f, 1f));
        // The crosshair turns at most TurnRate times dt radians and snaps onto the target once
        // within that reach.
        float turn = Skill.TurnRate * dt;
        crosshairDir = error <= turn || error < 0.0001f
            ? toTarget
            : Vector3.Normalize(SlerpDirection(crosshairDir, toTarget, turn / error));
        // The error is recomputed after the turn, so readiness reflects this tick's motion.
        error = MathF.Acos(Math.Clamp(Vector3.Dot(crosshairDir, toTarget), -1f, 1f));

        self.SetRotation(new Vector3(0f, 0f, MathF.Atan2(crosshairDir.X, crosshairDir.Y)), true);
        // The look point lies along the crosshair at the target's distance, not at the target
        // itself.
        PublishLook(eye + crosshairDir * distance);
        return reactionLeft <= 0f && error <= MathF.Max(0.05f, MathF.Atan2(40f, distance));
    }

    /// <summary>
    /// Rotates from toward to by fraction t of the angle between them. For opposite vectors the
    /// plane is taken from a horizontal perpendicular, or UnitX if from is vertical.
    /// </summary>
    private static Vector3 SlerpDirection(Vector3 from, Vector3 to, float t)
    {
        float cos = Math.Clamp(Vector3.Dot(from, to), -1f, 1f);
        float angle = MathF.Acos(cos) * t;
        Vector3 orthogonal = to - from * cos;
        if (orthogonal.LengthSquared() < 1e-8f)
        {
            Vector3 side = Vector3.Cross(from, Vector3.UnitZ);
            orthogonal = side.LengthSquared() > 1e-6f ? side : Vector3.UnitX;
        }

        return from * MathF.Cos(angle) + Vector3.Normalize(orthogonal) * MathF.Sin(angle);
    }

    private void PublishLook(Vector3? point)
    {
        Actor self = node.Actor;
        if (!point.HasValue)
        {
            // Clearing a look that is not held does nothing.
            if (!lookHeld)
                return;

            lookHeld = false;
            // Zeroing the crosshair makes the next TrackAim reseed it from yaw.
            crosshairDir = Vector3.Zero;
            self.UpdateComponent<RemoteServerActorBehaviorComponent>(component =>
            {
                component.BehaviorComponent.LookAtTarget = false;
            }, false, false, null);
            return;
        }

        Vector3 eyeOffset = Vector3.UnitZ * (self.StandingHeight() * EyeFraction);
        Vector3 reach = point.Value - (self.Position + eyeOffset);
        float length = reach.Length();
        if (length > LookReach)
            reach *= LookReach / length;

        // The published position is relative to the actor, built from the eye offset plus the
        // clipped reach.
        Vector3 relative = eyeOffset + reach;
        uint now = self.worldState.Timestamp;
        // Finding LookAtTarget false on the component forces a republish even inside the throttle.
        bool lookDropped = self.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent.LookAtTarget == false;
        // While held, an update is skipped within 100 ms of the last one or when it moved under 8
        // units (64 squared).
        if (lookHeld && !lookDropped
            && (now - lookPublishStamp < NetworkClockPulseMs || Vector3.DistanceSquared(relative, publishedLook) < 64f))
            return;

        lookHeld = true;
        lookPublishStamp = now;
        publishedLook = relative;
        self.UpdateComponent<RemoteServerActorBehaviorComponent>(component =>
        {
            component.BehaviorComponent.LookAtTarget = true;
            component.BehaviorComponent.RelativeLookAtPos = relative;
        }, false, false, null);
    }

    /// <summary>
    /// Remembering the target here lets TrackAim resume it if it returns within AimMemoryMs.
    /// </summary>
    private void ReleaseAim()
    {
        if (aimTargetId != 0u)
        {
            lostAimTargetId = aimTargetId;
            aimLostAt = node.Actor.worldState.Timestamp;
        }

        aimTargetId = 0u;
        PublishLook(null);
    }

    /// <summary>
    /// Returns true when there is no world or projectile, the shot arcs, the anchor is under 1 unit
    /// away, or the cell is not ready. Otherwise a ray from the muzzle must reach within slack of
    /// the anchor.
    /// </summary>
    private bool ShotLineClear(WeaponAmmoMapModel weapon, Actor target)
    {
        WorldSim world = node.Actor.worldState.WorldSim;
        ProjectileExplSoundMapModel projectile = weapon?.ProjectileInfo;
        if (world == null || projectile == null)
            return true;

        // Arcing shots are not judged by a straight line.
        if (projectile.Gravity > 0f && (projectile.Type == ProjType.Missile || projectile.Type == ProjType.Lobber))
            return true;

        Vector3 anchor = AimAnchor(weapon, target);
        Vector3 muzzle = node.Actor.MuzzlePosition(anchor);
        Vector3 line = anchor - muzzle;
        float distance = line.Length();
        if (distance < 1f || !world.IsCellReady(node.Actor.LocationId, muzzle))
            return true;

        float hitDistance = world.RayDistance(muzzle, node.Actor.LocationId, line / distance, distance);
        // For example, a half width of 20 and no explosion gives slack 28, so a 500-unit shot
        // needs a hit distance of at least 472.
        float slack = MathF.Max(target.BodyHitHalfWidth(), projectile.ExplosionRadius * 0.5f) + 8f;
        return hitDistance >= distance - slack;
    }

    /// <summary>
    /// Runs when forced, or when the style is neither Sniper nor Melee and Skill.Strafes or
    /// UnderFire is set. Each step is 260 units perpendicular to the opponent.
    /// </summary>
    private bool TryStrafe(Vector3 position, Vector3 opponent, bool force = false)
    {
        if (!force && (attackStyle is AttackStyle.Sniper or AttackStyle.Melee || !(Skill.Strafes || UnderFire)))
            return false;

        Vector3 toOpponent = new Vector3(opponent.X - position.X, opponent.Y - position.Y, 0f);
        if (toOpponent.LengthSquared() < 1f)
            return false;

        Vector3 side = Vector3.Normalize(new Vector3(-toOpponent.Y, toOpponent.X, 0f));
        uint now = node.Actor.worldState.Timestamp;
        if (now >= strafeUntil)
        {
            // A new leg of 700 to 1600 ms starts when the last one ends, and the side flips unless
            // the roll returns 0.
            if (MersenneRandom.Random(0, 4) != 0)
                strafeSide = -strafeSide;

            strafeUntil = now + (uint)MersenneRandom.Random(700, 1600);
            node.Walker.StopWalking();
        }

        StormCircle circle = TravelCircle();
        // Tries the chosen side, then the other; it returns false if neither step stays safely
        // inside the travel circle.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            Vector3 step = position + side * (strafeSide * 260f);
            if (IsSafelyInside(circle, step))
            {
                MoveOnGround(step, null);
                return true;
            }

            strafeSide = -strafeSide;
        }

        return false;
    }

    /// <summary>
    /// Returns a horizontal offset: a random side component of 90 to 170 plus a closing part of
    /// (distance - desired) / 400, clamped to ±1 and scaled by 110. For example, distance 800 with
    /// desired 400 adds 110 toward the opponent, and distance 200 adds 55 away.
    /// </summary>
    private Vector3 CombatHop(Vector3 position, Vector3 opponent, float desired)
    {
        Vector3 toOpponent = new Vector3(opponent.X - position.X, opponent.Y - position.Y, 0f);
        float distance = toOpponent.Length();
        if (distance < 1f)
            return Vector3.Zero;

        toOpponent /= distance;
        Vector3 side = new Vector3(-toOpponent.Y, toOpponent.X, 0f) * (MersenneRandom.Random(0, 2) == 0 ? -1f : 1f);
        float closing = Math.Clamp((distance - desired) / 400f, -1f, 1f);
        return side * MersenneRandom.Random(90f, 170f) + toOpponent * (closing * 110f);
    }

    /// <summary>
    /// Only during Fight, when the skill or attack style is Tuber.
    /// </summary>
    private bool WantsCombatHop => state == AIState.Fight && (Skill.IsTuber || attackStyle == AttackStyle.Tuber);

    /// <summary>
    /// The C# remainder keeps the input's sign, so one correction brings the result into [-π, π].
    /// For example, 7 becomes about 0.717 and -4 becomes about 2.283.
    /// </summary>
    private static float WrapYaw(float yaw)
    {
        yaw %= MathF.Tau;
        if (yaw > MathF.PI)
            yaw -= MathF.Tau;
        else if (yaw < -MathF.PI)
            yaw += MathF.Tau;

        return yaw;
    }
}
