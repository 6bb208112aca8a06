/*
 * Implements several per-bot behaviours of the AI class, sharing the instance's fields and
 * reaching the world through node.Actor, node.Walker and the match. These behaviours are the lobby
 * kiosk visit that applies an outfit, a timestamp pulse for standing bots, loot ranking with a
 * carry-weight clamp, and learning opponents' weapon styles to adjust fighting distances. The same
 * class also handles reviving teammates and using storm terminals through one Interact state,
 * per-item magazine counting with timed reloads, and tea-bag taunts planned when an opponent
 * drops. Each feature keeps its own fields, such as lobbyKiosk, perkInteraction, reloadUntil and
 * taunt, which its tick methods read and reset on later frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Services;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Babylon;
using GunState = Server76.Common.Common.GunState;
using MotionSequence = Server76.Common.Common.MotionSequence;
using MovementState = Server76.Common.Common.MovementState;

namespace Server76.Logic.AI.Logic;

#pragma warning disable OPT001
public partial class AIBabylon
{
    // === Lobby kiosk ===========================================================

    private bool TickKioskVisit(float dt)
    {
        Actor actor = node.Actor;
        BabylonMatch.LobbyKioskSite site = lobbyKiosk;
        // The visit has an overall time budget; when it runs out the walker is stopped and the
        // kiosk is released with a 3-second delay before the next scan.
        lobbyKioskTime -= dt;
        if (lobbyKioskTime <= 0f)
        {
            Logging.Write(LogLevel.Info, "NW bot {0}: ran out of time reaching the Atomic Shop kiosk from {1}", new object[] { actor.Name, actor.Position });
            node.Walker.StopWalking();
            EndKioskVisit(3f);
            return true;
        }

        Vector3 toSite = actor.Position - site.Position;
        Vector3 toStand = actor.Position - lobbyKioskStand;
        float standDistance = new Vector2(toStand.X, toStand.Y).Length();
        // Arrival needs a vertical gap of at most 160 and one of three checks: within TauntReach
        // of the stand in the ground plane, within 220 of the stand with the walker stopped, or
        // within 190 of the kiosk itself (36100 is 190 squared). Once browsing has begun, later
        // frames skip the distance test.
        bool arrived = lobbyKioskBrowsing
            || (MathF.Abs(toSite.Z) <= 160f
                && (standDistance <= TauntReach
                    || (!node.Walker.IsTravelling && standDistance <= 220f)
                    || new Vector2(toSite.X, toSite.Y).LengthSquared() <= 36100f));

        if (!arrived)
        {
            if (node.Walker.IsTravelling)
            {
                return true;
            }
            // A stopped walker short of the stand counts as a failed attempt. The first two
            // failures re-claim a slot, and only a slot at the same kiosk is taken; the third
            // failure, or a claim elsewhere, abandons the visit.
            lobbyKioskAttempts++;
            if (lobbyKioskAttempts < 3
                && TryClaimKioskSlot(lobbyKioskSlot, out BabylonMatch.LobbyKioskSite claimedSite, out int claimedSlot)
                && ReferenceEquals(claimedSite, site))
            {
                TakeKioskSlot(claimedSlot);
                return true;
            }
            Logging.Write(LogLevel.Info, "NW bot {0}: no route to the Atomic Shop kiosk from {1}", new object[] { actor.Name, actor.Position });
            EndKioskVisit(3f);
            return true;
        }

        if (!lobbyKioskBrowsing)
        {
            // The walker is stopped only on the first arrived frame.
            lobbyKioskBrowsing = true;
            node.Walker.StopWalking();
        }

        // The look direction has its Y component zeroed before the rotation is set, and pulsing
        // continues every frame while the bot browses.
        Vector3 facing = actor.Position.LookAt(site.Position);
        facing.Y = 0f;
        actor.SetRotation(facing, true);
        PulseNetworkClock();

        // lobbyKioskHold is counted down only after arrival, so travel time does not eat into the
        // browse delay.
        lobbyKioskHold -= dt;
        if (lobbyKioskHold > 0f)
        {
            return true;
        }

        uint[] outfit = match.PickBotLobbyOutfit();
        if (outfit.Length != 0)
        {
            match.ApplyBabylonApparelLoadout(actor, outfit);
            Memory?.RememberOutfit(actor.Name, outfit);
            lobbyOutfitChosen = true;
            Logging.Write(LogLevel.Info, "NW bot {0}: picked outfit {1} at the Atomic Shop kiosk", new object[] { actor.Name, string.Join(",", outfit.Select(form => form.ToString("X8"))) });
        }
        else
        {
            Logging.Write(LogLevel.Error, "NW bot {0}: the Atomic Shop kiosk has no outfits to pick from", new object[] { actor.Name });
        }
        // Success passes 0, which leaves lobbyKioskScan unchanged; an empty outfit list waits 30
        // seconds before the next kiosk scan.
        EndKioskVisit(outfit.Length != 0 ? 0f : 30f);
        // After the visit, TickNetworkClockTail keeps pulsing for half a second, and lobbyPause is
        // set to 1.5.
        networkClockTail = 0.5f;
        lobbyPause = 1.5f;
        return true;
    }

    private void EndKioskVisit(float retryIn)
    {
        // Releases the claimed kiosk, slot, stand point and browsing flag together, so the next
        // TickKioskVisit can only start from a fresh claim.
        lobbyKiosk = null;
        lobbyKioskSlot = -1;
        lobbyKioskStand = Vector3.Zero;
        lobbyKioskBrowsing = false;
        if (retryIn > 0f)
        {
            lobbyKioskScan = retryIn;
        }
    }

    // Keeps a standing bot's behaviour timestamp and position fresh for clients.
    private void PulseNetworkClock()
    {
        Actor actor = node.Actor;
        // Skipped while the walker is travelling or jumping.
        if (node.Walker.IsTravelling || node.Walker.IsJumping)
        {
            return;
        }
        uint now = actor.worldState.Timestamp;
        // Unsigned subtraction keeps the interval correct across timestamp wraparound, e.g. now 5
        // after a pulse at 4294967290 gives 11.
        if (now - networkClockPulseTime < NetworkClockPulseMs)
        {
            return;
        }
        networkClockPulseTime = now;
        actor.UpdateComponent<RemoteServerActorBehaviorComponent>(c => c.BehaviorComponent.TimeStamp = now, false, false, null);
        // The actor's position is re-sent unchanged with Idle motion, but never when any of its
        // components is NaN.
        if (!TypeHelpers.IsNan(actor.Position))
        {
            actor.SetPosition(actor.Position, actor.Rotation, actor.LocationId, false, false, 1f, false, 3351136u, MotionSequence.Idle, true);
        }
    }

    /// <summary>
    /// Counts networkClockTail down and pulses on each frame while it is positive, including the
    /// frame that takes it to zero or below.
    /// </summary>
    private void TickNetworkClockTail(float dt)
    {
        if (networkClockTail <= 0f)
        {
            return;
        }
        networkClockTail -= dt;
        PulseNetworkClock();
    }

    // === Looting ===============================================================

    internal static uint CountWithinCarryLimit(uint count, float stackWeight, float availableWeight)
    {
        // stackWeight is the weight of the whole stack of count items. An empty stack or a
        // negative or non-finite weight yields 0, a weightless stack fits entirely, and no usable
        // room yields 0.
        if (count == 0u || !float.IsFinite(stackWeight) || stackWeight < 0f)
        {
            return 0u;
        }
        if (stackWeight == 0f)
        {
            return count;
        }
        if (!float.IsFinite(availableWeight) || availableWeight <= 0f)
        {
            return 0u;
        }
        // Computed in double and capped at count, e.g. 10 items weighing 5 in total with 2 free
        // gives floor(2 * 10 / 5) = 4.
        return (uint)Math.Min(count, Math.Floor((double)availableWeight * count / stackWeight));
    }

    private int LootPriority(InventoryItemNetworkData item)
    {
        Actor actor = node.Actor;
        // Higher means more wanted. AMMO scores 6 when it feeds a carried weapon, else 2; WEAP
        // scores 5 for a tuber bot when it classifies as Tuber, else 4 without a ranged weapon,
        // else 1. ALCH scores 5, ARMO scores 3 without armor, else 1, and unknown forms score 0.
        switch (actor.worldState.ESM.GetRawNode(item.ItemFormID)?.Tag)
        {
            case "AMMO":
                return actor.Inventory.GetWeapons().Any(w => w.Item2?.AmmoId == item.ItemFormID) ? 6 : 2;
            case "WEAP":
                if (Skill.IsTuber && ClassifyWeapon(actor.worldState.WeaponInfo.GetWeapon(item.ItemFormID), item, null) == AttackStyle.Tuber)
                {
                    return 5;
                }
                return gear.HasRangedWeapon ? 1 : 4;
            case "ALCH":
                return 5;
            case "ARMO":
                return gear.HasArmor ? 1 : 3;
            default:
                return 0;
        }
    }

    // === Opponent lessons ======================================================

    internal static string OpponentIdentity(Actor opponent)
    {
        // Builds the key used by bot memory: bots by name with a "bot:" prefix, players by account
        // id with an "account:" prefix. It returns null when there is no name or the account id is
        // 0 or uint.MaxValue.
        if (opponent == null)
        {
            return null;
        }
        if (opponent.AI?.Babylon != null || opponent.IsAI)
        {
            return string.IsNullOrEmpty(opponent.Name) ? null : "bot:" + opponent.Name;
        }
        uint accountId = opponent.Session?.AccountInfo?.Id ?? 0u;
        if (accountId == 0u || accountId == uint.MaxValue)
        {
            return null;
        }
        return "account:" + accountId;
    }

    private BabylonBotMemory.OpponentLesson? LessonFor(Actor opponent)
    {
        // Returns null when the opponent has no stable identity or Memory is null.
        string identity = OpponentIdentity(opponent);
        if (identity == null)
        {
            return null;
        }
        return Memory?.RecallOpponent(node.Actor.Name, identity);
    }

    internal void ObserveOpponentStyle(Actor opponent)
    {
        // Only opponents that are currently visible and in line of sight from the bot are
        // recorded, and each identity is recorded at most once per 3000 ms of world time.
        if (!IsOpponent(opponent) || !node.Detector.VisibleActors.Contains(opponent))
        {
            return;
        }
        string identity = OpponentIdentity(opponent);
        if (identity == null)
        {
            return;
        }
        if (node.Actor.worldState.WorldSim?.LineOfSight(node.Actor.Position, node.Actor.LocationId, opponent.Position) != true)
        {
            return;
        }

        uint now = node.Actor.worldState.Timestamp;
        if (nextOpponentObservation.TryGetValue(identity, out uint nextObservation) && now < nextObservation)
        {
            return;
        }

        var equipped = opponent.Inventory?.GetEquippedWeapon();
        if (equipped?.Item2 == null)
        {
            return;
        }
        WeaponAmmoMapModel weapon = equipped.Value.Item2;
        // The opponent's style is first classified from its equipped weapon alone.
        AttackStyle style = ClassifyWeapon(weapon, equipped.Value.Item1, false);

        ActorMotionComponent motion = opponent.GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent;
        bool airborne = (opponent.AI?.Walker.IsJumping ?? false)
            || motion?.MovementState is MovementState.Jumping or MovementState.Falling;

        // A weapon whose projectile has an explosion radius is relabelled Tuber when its user is
        // jumping or falling, or is already remembered as Tuber, so a grounded sighting keeps that
        // label.
        if (weapon.ProjectileInfo?.ExplosionRadius > 0f
            && (airborne || LessonFor(opponent)?.Style == AttackStyle.Tuber))
        {
            style = AttackStyle.Tuber;
        }

        nextOpponentObservation[identity] = now + 3000u;
        Memory?.ObserveOpponent(node.Actor.Name, identity, style);
    }

    private bool ShouldCounterWithCover()
    {
        // Applies only with a ranged weapon and a reliable lesson about a Tuber, Sniper or
        // LongRange opponent, or one with Losses of at least 2. Cover is then wanted only within
        // 1536 units of the target (2359296 is 1536 squared).
        if ((combatWeapon?.IsRangedWeapon() ?? false)
            && opponentLesson is { Reliable: true } lesson
            && (lesson.Style == AttackStyle.Tuber || lesson.Style == AttackStyle.Sniper || lesson.Style == AttackStyle.LongRange || lesson.Losses >= 2))
        {
            return Vector3.DistanceSquared(node.Actor.Position, target.Position) <= 2359296f;
        }
        return false;
    }

    internal static float CounterDistance(WeaponAmmoMapModel weapon, AttackStyle ownStyle, BabylonBotMemory.OpponentLesson? lesson)
    {
        // Starts from PreferredDistance and returns it unchanged for a non-ranged weapon or an
        // unreliable or missing lesson. Shotgun and Melee opponents push the distance to at least
        // 800, Sniper and LongRange bring it 25% closer, and Tuber pushes it to at least 1000.
        float distance = PreferredDistance(weapon, ownStyle);
        if (weapon?.IsRangedWeapon() != true || lesson is not { Reliable: true } known)
        {
            return distance;
        }
        switch (known.Style)
        {
            case AttackStyle.Shotgun:
            case AttackStyle.Melee:
                distance = MathF.Max(distance, 800f);
                break;
            case AttackStyle.Sniper:
            case AttackStyle.LongRange:
                distance *= 0.75f;
                break;
            case AttackStyle.Tuber:
                distance = MathF.Max(distance, 1000f);
                break;
        }
        // The result stays at least 128 above ExplosiveMinimum and at most ApproachDistance, and
        // the cap wins on conflict. For example, a preferred 1200 against a sniper gives 900,
        // raised if ExplosiveMinimum + 128 is larger, then capped.
        return MathF.Min(ApproachDistance(weapon), MathF.Max(distance, ExplosiveMinimum(weapon) + 128f));
    }

    internal static float CounterMinimum(WeaponAmmoMapModel weapon, AttackStyle ownStyle, BabylonBotMemory.OpponentLesson? lesson)
    {
        // Against Tuber, Shotgun or Melee the minimum rises to 65% of the counter distance, e.g.
        // counter 1000 gives at least 650. The minimum is never left above the counter distance.
        float minimum = MinimumDistance(weapon, ownStyle);
        if (weapon?.IsRangedWeapon() != true || lesson is not { Reliable: true } known)
        {
            return minimum;
        }
        if (known.Style == AttackStyle.Tuber || known.Style == AttackStyle.Shotgun || known.Style == AttackStyle.Melee)
        {
            minimum = MathF.Max(minimum, CounterDistance(weapon, ownStyle, lesson) * 0.65f);
        }
        return MathF.Min(minimum, CounterDistance(weapon, ownStyle, lesson));
    }

    // === Reviving and terminals ================================================

    private AIState? SelectDownedTeammate(Func<TesObject, bool> eligible)
    {
        Actor actor = node.Actor;
        uint team = actor.TeamId;
        // Only a bot on a real team, meaning not 0 and not uint.MaxValue, that is not itself
        // bleeding out looks for someone to revive.
        if (team == 0u || team == uint.MaxValue || actor.IsBleedingOut)
        {
            return null;
        }

        // A candidate must be a downed, enabled teammate in the same location that nobody else is
        // reviving, within 6144 units (37748736 is 6144 squared). The nearest one that passes
        // eligible wins.
        Actor downed = actor.worldState.ActorManager.GetActors(a =>
                !ReferenceEquals(a, actor)
                && a.TeamId == actor.TeamId
                && a.IsBleedingOut
                && !a.Disabled
                && a.LocationId == actor.LocationId
                && (a.ActiveReviver == null || ReferenceEquals(a.ActiveReviver, actor))
                && Vector3.DistanceSquared(a.Position, actor.Position) < 37748736f)
            .Where(a => eligible(a))
            .MinBy(a => Vector3.DistanceSquared(a.Position, actor.Position));
        if (downed == null)
        {
            return null;
        }

        // Logs only when the target changes, so reselecting the same teammate each think does not
        // repeat the message.
        if (!ReferenceEquals(perkInteraction, downed))
        {
            Logging.Write(LogLevel.Info, "Bot {0:X8} heading to revive {1:X8} ({2:0} units away)", new object[] { actor.EntityId, downed.EntityId, Vector3.Distance(actor.Position, downed.Position) });
        }
        return Interact(downed);
    }

    /// <summary>
    /// A downed teammate comes first, then the nearest storm terminal this bot hasn't used yet.
    /// </summary>
    private AIState? SelectPerkInteraction(Func<TesObject, bool> eligible)
    {
        AIState? revive = SelectDownedTeammate(eligible);
        if (revive != null)
        {
            return revive;
        }

        Actor actor = node.Actor;
        // Terminals whose ids are in emptiedContainers are skipped, and the same 6144-unit radius
        // applies.
        TesObject terminal = StormTerminals().Where(t =>
                !t.Disabled && !t.Deleted
                && t.LocationId == actor.LocationId
                && !emptiedContainers.Contains(t.EntityId)
                && Vector3.DistanceSquared(t.Position, actor.Position) < 37748736f
                && eligible(t))
            .MinBy(t => Vector3.DistanceSquared(t.Position, actor.Position));
        return terminal == null ? null : Interact(terminal);
    }

    /// <summary>
    /// The world's storm terminals, found again at most every TerminalRescanMs and shared by
    /// every bot of the world.
    /// </summary>
    private TesObject[] StormTerminals()
    {
        Server76.Logic.World.Managers.ObjectManager objects = node.Actor.worldState.ObjectManager;
        // Each ObjectManager gets its own TerminalCache from terminals, and the lock keeps bots
        // that call at once from rescanning in parallel.
        TerminalCache cache = terminals.GetValue(objects, _ => new TerminalCache());
        uint now = node.Actor.worldState.Timestamp;
        lock (cache)
        {
            // At of 0 marks a cache that has never been scanned. A rescan initialises every
            // terminal reference's virtual machine to check for the BabylonTerminal script.
            if (cache.At == 0 || now - cache.At > TerminalRescanMs)
            {
                cache.Items = objects.AllObjects.Where(o => o.FormType == Server76.Common.Common.WorldSpaceSignature.REFR_TERM).Where(o =>
                {
                    o.InitVirtualMachine();
                    return o.VirtualMachine?.HasScript("BabylonTerminal") == true;
                }).ToArray();
                cache.At = now;
            }
            return cache.Items;
        }
    }

    private AIState Interact(TesObject item)
    {
        if (!ReferenceEquals(perkInteraction, item))
        {
            // A new target gets 25 seconds plus travel time at TravelSpeed, e.g. 600 units at a
            // TravelSpeed of 300 gives 27 seconds. Reselecting the same target keeps the running
            // budget and revive hold.
            interactionTimeLeft = 25f + Vector3.Distance(node.Actor.Position, item.Position) / TravelSpeed;
            reviveHoldLeft = -1f;
        }
        perkInteraction = item;
        return AIState.Interact;
    }

    private void TickPerkInteraction(float dt)
    {
        TesObject item = perkInteraction;
        interactionTimeLeft -= dt;
        // Gives up when the target is gone, the budget is spent, or a downed teammate is no longer
        // bleeding out; AbandonRevive is called in every such case.
        if (item == null || item.Disabled || item.Deleted || interactionTimeLeft <= 0f
            || (item is Actor downed && !downed.IsBleedingOut))
        {
            node.Actor.AbandonRevive();
            reviveHoldLeft = -1f;
            perkInteraction = null;
            state = AIState.Idle;
            return;
        }

        // Waits until within LootReach; this method does not move the bot itself.
        if (Vector3.Distance(node.Actor.Position, item.Position) > LootReach)
        {
            return;
        }
        node.Walker.StopWalking();

        if (item is Actor teammate)
        {
            // A reviveHoldLeft below zero means no revive has started yet. If BeginRevive is
            // refused the interaction ends; otherwise the hold time is read from the
            // fHoldToReviveHoldTime setting, with ReviveHoldSeconds as the default.
            if (reviveHoldLeft < 0f)
            {
                if (!teammate.BeginRevive(node.Actor))
                {
                    perkInteraction = null;
                    state = AIState.Idle;
                    return;
                }
                reviveHoldLeft = node.Actor.worldState.DataService.GetGameSettingFloat("fHoldToReviveHoldTime", ReviveHoldSeconds);
                return;
            }
            // The hold counts down on later frames, and TryRevive is called once it reaches zero.
            reviveHoldLeft -= dt;
            if (reviveHoldLeft > 0f)
            {
                return;
            }
            reviveHoldLeft = -1f;
            teammate.TryRevive(node.Actor, false);
        }
        else
        {
            item.InitVirtualMachine();
            // The terminal's id is recorded so that SelectPerkInteraction never picks it again for
            // this bot.
            item.VirtualMachine?.TryBotTerminalReward(node.Actor, item);
            emptiedContainers.Add(item.EntityId);
        }

        perkInteraction = null;
        state = AIState.Idle;
        // thinkTimer is reset to zero once the interaction completes.
        thinkTimer = 0f;
    }

    // === Magazines =============================================================

    internal bool TickReload()
    {
        // Returns true while a reload is running; a reloadUntil of 0 means none. When the time
        // passes, the reloaded item's shot count is cleared, the gun state returns to Idle and
        // false is returned.
        if (reloadUntil == 0u)
        {
            return false;
        }
        if (node.Actor.worldState.Timestamp < reloadUntil)
        {
            return true;
        }
        magazineShots[reloadingItem] = 0;
        reloadUntil = 0u;
        node.Actor.UpdateComponent<RemoteServerActorBehaviorComponent>(c => c.BehaviorComponent.GunState = GunState.Idle, false, false, null);
        return false;
    }

    private bool TryUseMagazine(WeaponAmmoMapModel weapon)
    {
        if (TickReload())
        {
            return false;
        }

        // Uses the current combat item if its form matches, otherwise the first inventory weapon
        // of that form.
        InventoryItemNetworkData item = combatItem?.ItemFormID == weapon.FormID
            ? combatItem
            : node.Actor.Inventory.GetWeapons().FirstOrDefault(w => w.Item2?.FormID == weapon.FormID).Item1;
        if (item == null || item.Count == 0u)
        {
            return false;
        }

        // Shots are counted per item serial, and a ClipSize below 1 counts as 1. With ClipSize 6
        // the first six calls return true, and the seventh either refills or starts a reload.
        uint serial = item.SerializeID;
        int shots = magazineShots.GetValueOrDefault(serial);
        if (shots < Math.Max(1, weapon.ClipSize))
        {
            magazineShots[serial] = shots + 1;
            return true;
        }

        // A positive ChanceToRefillMagazine value refills at once and counts this shot as the
        // first of the new magazine.
        if (Perks.Modify(EntryPoints.ChanceToRefillMagazine, 0f, new BabylonBotPerks.Context(weapon.FormID, null, 0u, 0u, null, null), true) > 0f)
        {
            magazineShots[serial] = 1;
            return true;
        }

        reloadingItem = serial;
        // Reload time is NpcReloadDelayMs, or 2200 when that is zero, divided by the perk's
        // ReloadMultiplier, e.g. 2200 with a multiplier of 2 gives 1100 ms.
        uint reloadMs = weapon.NpcReloadDelayMs > 0u ? weapon.NpcReloadDelayMs : 2200u;
        reloadUntil = node.Actor.worldState.Timestamp + (uint)(reloadMs / Perks.ReloadMultiplier(weapon.FormID));
        node.Actor.UpdateComponent<RemoteServerActorBehaviorComponent>(c =>
        {
            c.BehaviorComponent.WeaponDrawn = true;
            c.BehaviorComponent.WeaponIsCulled = false;
            c.BehaviorComponent.GunState = GunState.Reloading;
        }, false, false, null);
        // Tries the event names in order and stops at the first one that plays.
        foreach (string animEvent in new[] { "reloadStart", "ReloadStart", "reload" })
        {
            if (node.Actor.PlayAnimEvent(animEvent))
            {
                break;
            }
        }
        node.Actor.BroadcastReloadSound(weapon);
        return false;
    }

    // === Taunts ================================================================

    public static BotTeaBagMode TeaBagMode { get; set; }

    internal TauntPlan PendingTaunt => taunt;

    internal TauntPhase CurrentTauntPhase => tauntPhase;

    /// <summary>
    /// Off disables taunting, Always makes it certain, and any other mode uses the bot's per-name
    /// habit.
    /// </summary>
    internal float TeaBagChance => TeaBagMode switch
    {
        BotTeaBagMode.Off => 0f,
        BotTeaBagMode.Always => 1f,
        _ => TeaBagHabit(node.Actor.Name, Skill),
    };

    // Per-name habit from an FNV-1a hash, so a bot keeps its manners across matches.
    internal static float TeaBagHabit(string name, BabylonBotSkill skill)
    {
        // FNV-1a 32-bit offset basis and prime; each character is XORed in and then multiplied,
        // wrapping modulo 2^32. A null name hashes as an empty one.
        uint hash = 2166136261u;
        foreach (char ch in name ?? string.Empty)
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        float roll = (hash % 1000u) / 1000f;
        // roll lies in [0, 0.999]. The lowest fifth gets 0.7, rolls below 0.55 get 0.25, and the
        // rest get 0.03. The same name always yields the same chance.
        float chance = roll < 0.2f ? 0.7f : roll < 0.55f ? 0.25f : 0.03f;
        // Bots whose skill is tuber get at least 0.4, and a null skill counts as not tuber.
        if (skill?.IsTuber != true)
        {
            return chance;
        }
        return MathF.Max(chance, 0.4f);
    }

    internal void NoticeOpponentDropped(Actor victim, bool downed)
    {
        Actor actor = node.Actor;
        // Ignores the bot's own drop and drops seen while the bot is dead or bleeding out. The
        // victim must be session-bound or a Babylon bot, in the same location, and on another
        // side.
        if (victim == null || ReferenceEquals(victim, actor) || actor.IsDead || actor.IsBleedingOut)
        {
            return;
        }
        if (!victim.IsSessionBound && victim.AI?.Babylon == null)
        {
            return;
        }
        if (victim.LocationId != actor.LocationId || match.SideOf(victim) == match.SideOf(actor))
        {
            return;
        }

        uint now = actor.worldState.Timestamp;
        // For a victim already planned, only the spot is updated and nothing is rolled again.
        if (ReferenceEquals(taunt?.Victim, victim))
        {
            taunt.Spot = victim.Position;
            return;
        }

        // Roll records older than TauntRollMemoryMs are forgotten, so each victim gets one roll
        // per window however often it is downed or killed. The record is kept even when the roll
        // fails.
        foreach (uint stale in tauntRolls.Where(kv => now - kv.Value >= TauntRollMemoryMs).Select(kv => kv.Key).ToArray())
        {
            tauntRolls.Remove(stale);
        }
        if (tauntRolls.ContainsKey(victim.EntityId))
        {
            return;
        }
        tauntRolls[victim.EntityId] = now;

        float chance = TeaBagChance;
        if (chance <= 0f || MersenneRandom.Random(0f, 1f) >= chance)
        {
            return;
        }
        // No new plan is made while a taunt is already being performed.
        if (state == AIState.Taunt)
        {
            return;
        }

        taunt = new TauntPlan
        {
            Victim = victim,
            Spot = victim.Position,
            Until = now + TauntOpportunityMs,
            Crouches = MersenneRandom.Random(3, 7),
            Emote = MersenneRandom.Random(0, 2) == 0 ? ThumbsDownEmote : ThrowUpEmote,
        };
        // thinkTimer is lowered to at most 0.2 so the plan is weighed soon.
        thinkTimer = MathF.Min(thinkTimer, 0.2f);
        Logging.Write(LogLevel.Info, "NW bot {0}: wants to tea-bag {1} ({2}, {3} crouches, emote {4:X8})", new object[] { TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(victim.EntityId), downed ? "downed" : "killed", taunt.Crouches, taunt.Emote });
    }

    private bool WantsToTaunt(Actor[] opponents, StormCircle circle)
    {
        TauntPlan plan = taunt;
        if (plan == null)
        {
            return false;
        }
        Actor actor = node.Actor;
        Actor victim = plan.Victim;
        bool taunting = state == AIState.Taunt;
        uint now = actor.worldState.Timestamp;
        // A bleeding-out victim can still crawl, so the spot follows it.
        if (victim.IsBleedingOut)
        {
            plan.Spot = victim.Position;
        }
        // The plan is dropped once the victim recovers or changes location. A plan not yet started
        // also expires at Until, while a running taunt ignores Until.
        if (!(victim.IsBleedingOut || victim.IsDead || victim.IsInBabylonDead)
            || victim.LocationId != actor.LocationId
            || (!taunting && now >= plan.Until))
        {
            taunt = null;
            return false;
        }

        // The area counts as clear only if every visible opponent is down, no downed teammate is
        // nearby, the spot is safely inside the storm circle, and the spot is not a learned
        // hazard.
        bool clear = !opponents.Any(o => !o.IsBleedingOut)
            && !HasDownedTeammate()
            && IsSafelyInside(circle, plan.Spot)
            && !LearnedDanger(plan.Spot, "hazard");
        if (!taunting)
        {
            // Before starting, the spot must also be within 1280 units (1638400 is 1280 squared),
            // with time for the trip plus the taunt and LearnedStormLead before the storm.
            clear &= Vector3.DistanceSquared(actor.Position, plan.Spot) <= 1638400f
                && HasTimeForExcursion(match.State, actor.Position, plan.Spot, TravelSpeed, TauntSeconds(plan) + LearnedStormLead);
            if (clear)
            {
                BeginTaunt(plan);
            }
            return clear;
        }
        // During a taunt, losing the clear state cancels the plan.
        if (!clear)
        {
            taunt = null;
        }
        return clear;
    }

    private static float TauntSeconds(TauntPlan plan)
    {
        // For example, 5 crouches give 5 * 0.8 + 4 = 8 seconds.
        return plan.Crouches * 0.8f + 4f;
    }

    private void BeginTaunt(TauntPlan plan)
    {
        tauntPhase = TauntPhase.Approach;
        // The approach phase gets 1.5 times the straight-line travel time plus 3 seconds.
        tauntPhaseTime = Vector3.Distance(node.Actor.Position, plan.Spot) / TravelSpeed * 1.5f + 3f;
        tauntCrouchesLeft = plan.Crouches;
        tauntCrouched = false;
        tauntEmoting = false;
        node.Actor.SetSneaking(false);
        Logging.Write(LogLevel.Info, "NW bot {0}: tea-bagging {1} at {2}", new object[] { TypeHelpers.ToHex(node.Actor.EntityId), TypeHelpers.ToHex(plan.Victim.EntityId), plan.Spot });
    }

    private bool HasDownedTeammate()
    {
        Actor actor = node.Actor;
        uint team = actor.TeamId;
        if (team == 0u || team == uint.MaxValue)
        {
            return false;
        }
        // Uses the same filter as SelectDownedTeammate, but without the reviver check and without
        // regard to whether this bot is itself down.
        return actor.worldState.ActorManager.GetActors(a =>
            !ReferenceEquals(a, actor)
            && a.TeamId == actor.TeamId
            && a.IsBleedingOut
            && !a.Disabled
            && a.LocationId == actor.LocationId
            && Vector3.DistanceSquared(a.Position, actor.Position) < 37748736f).Count > 0;
    }

    private void SyncTauntMovement()
    {
        TauntPlan plan = taunt;
        // The bot walks only in the Approach phase; every other phase, or a missing plan, stops
        // the walker.
        if (plan == null || tauntPhase != TauntPhase.Approach)
        {
            node.Walker.StopWalking();
            return;
        }
        MoveOnGround(plan.Spot, resolved =>
        {
            // The callback ends the taunt only if this same plan is still active, so a late result
            // for an earlier plan does not cancel a newer one.
            if (!resolved && state == AIState.Taunt && ReferenceEquals(taunt, plan))
            {
                FinishTaunt("no path to the body");
            }
        });
    }
}
