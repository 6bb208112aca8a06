using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Managers;
using Server76.Logic.WorldSpaceSim.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using static Server76.Common.Extensions;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        internal Boolean IsInPowerArmor()
        {
            ExtraPowerArmor_SnapshotComponent powerArmor = GetComponent<ExtraPowerArmor_SnapshotComponent>();
            return powerArmor?.Data?.ArmorState == ArmorState.Deployed;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match decides. Moving one changes who
        /// wins; for example, an escort target is spared even by a very aggressive body.
        /// </summary>
        public Boolean IsAggressiveTo(Actor actor)
        {
            if (AI == null || actor == null || actor == this)
            {
                return false;
            }

            // Bots escorting a protected target must not hunt it.
            if (AI.IsProtectedEscortTarget(actor))
            {
                return false;
            }

            // With aggression off, nothing below runs, not even a relation override or a grudge.
            if (!AI.Aggression)
            {
                return false;
            }

            // Summoned creatures of the same master are on the same side.
            if (OwnerEntityId != 0 && IsOnOwnerSide(actor))
            {
                return false;
            }

            // An explicit relation override decides on its own.
            Boolean relationOverride;
            if (AI.TryGetRelationOverride(actor.EntityId, out relationOverride))
            {
                return relationOverride;
            }

            // A summoned creature fights anyone outside its master's side.
            if (OwnerEntityId != 0)
            {
                // This is reached only when no override exists, so an owned creature attacks every
                // actor off its master's side regardless of faction.
                return true;
            }

            // The dead never pick a fight.
            if (IsPassiveGhostTo(actor))
            {
                return false;
            }

            // ── Nuclear Winter brawl ────────────────────────────────────────────────
            // Creatures in the instance target every live fighter and race bot.
            if (IsBabylonCreatureOpponent(actor))
            {
                return true;
            }

            // A very aggressive body attacks before factions are read, so a friendly or allied
            // faction does not hold it back.
            if (AI.AggressionLevel == AIDT_Aggression.VeryAggressive)
            {
                return true;
            }

            // A hostile faction outranks the aggression level.
            GroupCombatReaction reaction = GetFactionReaction(actor);
            if (reaction == GroupCombatReaction.Hostile)
            {
                return true;
            }

            // Friendly and Ally mean what they say.
            if (reaction == GroupCombatReaction.Friendly || reaction == GroupCombatReaction.Ally)
            {
                return false;
            }

            // A body shoots back at whoever hit it, without having to share a faction.
            if (AI.IsAngryAt(actor.EntityId))
            {
                return true;
            }

            // This is reached only with a neutral reaction and no grudge. In that case only the
            // Aggro level attacks.
            return AI.AggressionLevel == AIDT_Aggression.Aggressive;
        }

        /// <summary>
        /// Whether <paramref name="actor"/> is a living creature in a bot's own Nuclear
        /// Winter instance worth brawling: a live Babylon fighter or race bot.
        /// </summary>
        internal Boolean IsBabylonCreatureOpponent(Actor actor)
        {
            // A body with its own Babylon controller never matches. The target must share the
            // location and be either alive in Babylon or a Babylon bot.
            return IsNuclearWinter && IsAI
                && AI?.Babylon == null
                && actor != null && actor != this
                && !actor.Disabled && !actor.IsDead
                && !actor.IsInBabylonDead && !actor.FlaggedForRemoval
                && actor.LocationId == LocationId
                && (actor.IsInBabylonAlive || actor.AI?.Babylon != null);
        }

        /// <summary>
        /// True if this actor's faction relations mark any of the other actor's
        /// faction groups as hostile.
        /// </summary>
        public Boolean IsFactionHostileTo(Actor actor)
        {
            return GetFactionReaction(actor) == GroupCombatReaction.Hostile;
        }

        /// <summary>
        /// The reaction this actor's faction records have to ANY member of the other's
        /// faction groups. Hostility outranks everything, then Ally, then Friendly.
        /// </summary>
        public GroupCombatReaction GetFactionReaction(Actor actor)
        {
            // A missing faction list on either side gives Neutral.
            if (Factions == null || actor?.Factions == null)
            {
                return GroupCombatReaction.Neutral;
            }

            Boolean sawAlly = false;
            Boolean sawFriendly = false;
            foreach (var faction in Factions)
            {
                var factionData = worldState?.DataService?.GetFactionData(faction.FormID);
                if (factionData?.Relations == null)
                {
                    continue;
                }

                foreach (var relation in factionData.Relations)
                {
                    // Relations toward groups the other actor does not belong to are ignored.
                    if (!actor.Factions.Any(actorFaction => actorFaction.FormID == relation.FormID))
                    {
                        continue;
                    }

                    switch (relation.GroupCombatReaction)
                    {
                        // The first hostile match ends the search. Ally and Friendly are only
                        // recorded, since a later faction could still be hostile. Neutral and any
                        // other reaction fall through untouched.
                        case GroupCombatReaction.Hostile:
                            return GroupCombatReaction.Hostile;
                        case GroupCombatReaction.Ally:
                            sawAlly = true;
                            break;
                        case GroupCombatReaction.Friendly:
                            sawFriendly = true;
                            break;
                    }
                }
            }

            if (sawAlly)
            {
                return GroupCombatReaction.Ally;
            }

            return sawFriendly ? GroupCombatReaction.Friendly : GroupCombatReaction.Neutral;
        }

        public void TrySetMusicType(MusicTypes musicType)
        {
            worldState.MusicManager.ApplyMusicOnPlayer(this, musicType);
        }

        public void TryRemoveMusicType(MusicTypes musicType)
        {
            worldState.MusicManager.RemoveMusicFromPlayer(this, musicType);
        }

        public Vector3 MuzzlePosition(Vector3 aimAt)
        {
            Single height = StandingHeight();
            Vector3 muzzle = Position + new Vector3(0f, 0f, height * MuzzleShoulderFraction);

            // Step off the body in the aim direction so the shot cannot start inside the
            // capsule and collide with its own marker the same frame.
            Single radius = AI?.Agent?.Profile.Radius ?? 0f;
            Vector3 toward = new Vector3(aimAt.X - Position.X, aimAt.Y - Position.Y, 0f);
            // The length check keeps Normalize away from a zero vector, which would yield NaN. A
            // target within one unit horizontally, or a body with no radius, fires from the
            // shoulder point.
            if (radius > 0f && toward.LengthSquared() > 1f)
            {
                muzzle += Vector3.Normalize(toward) * (radius + MuzzleForwardClearance);
            }

            return muzzle;
        }

        public Single StandingHeight()
        {
            Single height = AI?.StandHeight ?? 0f;
            if (height <= 0f)
            {
                height = AI?.Agent?.Profile.Height ?? 0f;
            }

            // Stand height is tried first, then the agent profile, then the biped default. Scale
            // is floored at 0.1, so a zero or negative scale still gives a positive height.
            if (height <= 0f)
            {
                // The default standing height of a body, scaled by its scale.
                height = AgentProfile.Biped.Height * MathF.Max(0.1f, Scale);
            }

            return height;
        }

        public Single TorsoOffset()
        {
            // Aiming and line-of-sight checks use this as the torso point.
            return StandingHeight() * 0.5f;
        }

        /// <summary>
        /// Half the width a projectile needs to make contact with the body.
        /// </summary>
        public Single BodyHitHalfWidth()
        {
            Single radius = AI?.Agent?.Profile.Radius ?? 0f;
            // Example: radius 30 and height 128 give min(30, max(8, 20.48)) = 20.48. The 8-unit
            // floor never lifts the result above the radius.
            if (radius <= 0f)
            {
                radius = AgentProfile.Biped.Radius * MathF.Max(0.1f, Scale);
            }

            // Keep the hit proportional to the body it is meant to land on.
            return MathF.Min(radius, MathF.Max(8f, StandingHeight() * 0.16f));
        }

        private UInt32 NextAttackDelayMs(WeaponAmmoMapModel weaponInfo)
        {
            UInt32 delayMs = (weaponInfo != null && weaponInfo.AttackDelay > 0) ? weaponInfo.AttackDelay : 1000u;

            // Attack-chain recovery sets how soon the NEXT swing may begin, so a
            // recovery-heavy chain cannot cycle faster than its own recovery.
            var chain = AI.CurrentAttack;
            if (chain != null && chain.RecoveryTime > 0f)
            {
                // Example: an AttackDelay of 0 falls back to 1000 ms, and a 1.5 s recovery raises
                // it to 1500 ms. If GetMult returns 2, the result is 750 ms.
                delayMs = Math.Max(delayMs, (uint)(chain.RecoveryTime * 1000f));
            }

            return (UInt32)(delayMs / AI.GetMult(AI.OffensiveMult, 1.0f));
        }

        public Boolean DoStructureAttack(TesObject structure)
        {
            // A pending attack timer blocks a new swing, so two timed attacks never overlap.
            if (IsDead || Disabled || AI == null || structure == null || structure.Deleted || AI.AttackTimerId != 0u)
            {
                return false;
            }

            UInt32 attackDelay = AI.CurrentAttackDelay;
            // CurrentAttackDelay holds an absolute timestamp, and 0 means no cooldown. Otherwise
            // nothing fires until the clock has passed it.
            if (attackDelay > 0 && worldState.Timestamp <= attackDelay)
            {
                return false;
            }

            var weaponInfo = Inventory.GetEquippedWeapon().Item2 ?? Inventory.GetMeleeWeapon().Item2;
            if (weaponInfo == null)
            {
                return false;
            }

            // The cooldown is set before damage is worked out, so a swing that deals nothing still
            // uses its turn.
            AI.SetCurrentAttackDelay(worldState.Timestamp + NextAttackDelayMs(weaponInfo));

            Int32 weaponDamageLevel = WeaponDamageLevel;

            var damageTuple = worldState.WeaponInfo.GetLevelScaledDamage(weaponInfo, weaponDamageLevel);
            var damage = damageTuple.Item1;
            Boolean melee = !weaponInfo.IsRangedWeapon();
            // The shot aims 64 units above the structure's origin rather than at its base.
            Vector3 structurePosition = structure.Position + new Vector3(0f, 0f, 64f);

            if (!melee && weaponInfo.ProjectileInfo != null)
            {
                Boolean isExplosive = weaponInfo.ProjectileInfo.ExplosionId > 0 && weaponInfo.ProjectileInfo.ExplosionRadius > 0f;
                Vector3 muzzle = MuzzlePosition(structurePosition);
                Vector3 aimDelta = structurePosition - muzzle;
                // Yaw is measured from the +Y axis toward +X. Pitch is passed negated as the first
                // component of the angle pair.
                Single yaw = MathF.Atan2(aimDelta.X, aimDelta.Y);
                Single pitch = MathF.Atan2(aimDelta.Z, MathF.Sqrt(aimDelta.X * aimDelta.X + aimDelta.Y * aimDelta.Y));
                // Explosive rounds carry the damage themselves. Other rounds fly empty and the
                // flight timer below applies the hit, so a structure takes damage only once per
                // shot.
                worldState.Projectiles.CreateProjectiles(this, weaponInfo.AmmoId,
                    weaponInfo.ProjectileInfo, weaponInfo,
                    new List<Vector2> { new Vector2(-pitch, yaw) }, muzzle,
                    isExplosive ? damage : 0f, weaponDamageLevel);
                worldState.AudioRelayManager.TriggerSound(this, Position, SoundTypes.WeaponDischarge);
                BroadcastFireSound(weaponInfo);

                if (!isExplosive && damage > 0f)
                {
                    // The hit is timed to the flight: a round only tears into the mesh when
                    // it reaches it.
                    Single speed = weaponInfo.ProjectileInfo.Speed;
                    // Example: 1000 units at speed 5000 takes 0.2 s. A zero speed or a point-blank
                    // shot still waits 0.016 s.
                    Single flight = speed > 0f ? MathF.Max(0.016f, aimDelta.Length() / speed) : 0.016f;
                    // Falloff uses the distance between the two origins, not the distance to the
                    // raised aim point.
                    Single hit = damage * WeaponInfoManager.RangedDamageMultiplier(weaponInfo, Vector3.Distance(Position, structure.Position));
                    worldState.TimerService.CreateTimer(flight, _ => {

                        if (!IsDead && !structure.Deleted)
                        {
                            worldState.ObjectManager.DamageDestructible(EntityId, structure, hit);
                        }
                    }, false);
                }
            }
            else
            {
                worldState.AudioRelayManager.TriggerSound(this, Position, SoundTypes.Melee);

                if (weaponInfo.IsRangedWeapon())
                {
                    BroadcastFireSound(weaponInfo);
                }

                var attackEntry = melee ? AI.CurrentAttack : null;
                Single finalDamage = damage * (attackEntry?.DamageMult ?? 1.0f);

                // The swing is judged against the structure's extent: horizontal reach and
                // height both get extra slack beyond the structure's origin.
                Single reach = MathF.Max(128f, MathF.Max(weaponInfo.AttackRange, AI.NaturalReach))
                    * MathF.Max(1f, Scale) + StructureReachSlack;
                if (finalDamage > 0)
                {
                    worldState.TimerService.CreateTimer(weaponInfo.AttackDuration, _ => {

                        // Everything is re-read when the timer fires, because the attacker may
                        // have died or moved and the structure may be gone or in another location.
                        if (IsDead || Disabled || structure.Deleted || structure.LocationId != LocationId)
                        {
                            return;
                        }

                        Vector3 offset = structure.Position - Position;
                        // Melee tests a cylinder, checking horizontal and vertical reach
                        // separately. A ranged weapon without projectile data tests a sphere of at
                        // least its own range.
                        Boolean inReach = melee
                            ? (MathF.Sqrt(offset.X * offset.X + offset.Y * offset.Y) <= reach
                               && MathF.Abs(offset.Z) <= MeleeVerticalReach * MathF.Max(1f, Scale) + StructureReachSlack)
                            : offset.Length() <= MathF.Max(reach, weaponInfo.AttackRange);

                        if (inReach)
                        {
                            worldState.ObjectManager.DamageDestructible(EntityId, structure, finalDamage);
                        }
                    }, false);
                }
            }

            DoCombatAnimation(structure.EntityId, structure.Position, null, melee, weaponInfo.AttackDuration);

            return true;
        }

        internal Boolean CanCompleteDelayedAttack(Actor target)
        {
            return !IsDead && !Disabled && target != null && !target.IsDead && !target.Disabled && LocationId == target.LocationId;
        }

        public void DoAttack(WeaponAmmoMapModel weaponInfo, Actor targetActor = null, Boolean alwaysHit = false, Boolean doNoDamage = false)
        {
            // A pending attack timer, or a dead or disabled attacker, ends the call before any
            // ammo, sound or animation.
            if (IsDead || Disabled || AI.AttackTimerId != 0)
            {
                return;
            }

            if (targetActor == null)
            {
                targetActor = AI?.Combat?.Target;
            }

            if (!CanCompleteDelayedAttack(targetActor))
            {
                return;
            }

            // Thrown weapons take the grenade path and return before any ammo is drawn or any
            // damage timer is set. A Babylon bot's thrown weapon does nothing here.
            if (weaponInfo?.IsThrown() ?? false)
            {
                if (AI.Babylon == null && AI.Combat != null)
                {
                    AI.Combat.TryThrowGrenade(targetActor.Position, Vector3.Distance(Position, targetActor.Position));
                }

                return;
            }

            // Every shot draws on a bot's ammo; without rounds the attack does not happen.
            if (AI?.Babylon != null && !AI.Babylon.TryConsumeAttackAmmo(weaponInfo))
            {
                return;
            }

            if (weaponInfo == null)
            {
                return;
            }

            Int32 weaponDamageLevel = WeaponDamageLevel;

            // Trigger attack perks.
            AI?.Babylon?.Perks.Trigger(EntryPoints.On_Attack_Action, this, weaponInfo.FormID);

            var damageTuple = worldState.WeaponInfo.GetLevelScaledDamage(weaponInfo, weaponDamageLevel);
            float damage = 0f;
            Vector3? aimDirection = null;
            if (weaponInfo.IsRangedWeapon() && weaponInfo.ProjectileInfo != null && targetActor != null)
            {
                Vector3 aimPoint = targetActor.Position + new Vector3(0f, 0f, targetActor.TorsoOffset());
                Vector3 muzzle = MuzzlePosition(aimPoint);

                // A Babylon bot picks its own aim point unless the shot must hit.
                if (AI?.Babylon != null && !alwaysHit)
                {
                    // The muzzle was placed toward the torso point before the bot chose its own
                    // aim point.
                    aimPoint = AI.Babylon.ShotAimPoint(weaponInfo, targetActor, muzzle);
                }

                // Spread grows with distance and shrinks with ranged accuracy.
                Single dist = Vector3.Distance(muzzle, aimPoint);
                Single rangedAccuracy = AI != null ? AI.GetMult(AI.CSRA_RangedAccuracyMult, 1.0f) : 1.0f;
                // Example: at 1000 units the distance term adds 50 to the base. Accuracy below
                // 0.25 counts as 0.25, so poor accuracy at most quadruples the spread before the
                // cap.
                Single aimJitter = MathF.Min(AimJitterMax, (AimJitterBase + dist * AimJitterPerUnit) / MathF.Max(0.25f, rangedAccuracy));

                // Difficulty scales AI weapon spread: a harder race shoots straighter,
                // easier ones shoot wider.
                aimJitter /= MathF.Max(0.1f, worldState.Difficulty.AiAimAccuracyMult);

                // Perk modifiers:
                // On_Modify_Dispersion_Spread (134)
                // On_Attack_ADS_Mode (102): ADS perks
                if (AI?.Babylon != null)
                {
                    // The cap above is not reapplied after difficulty and perk scaling. Dispersion
                    // perks are floored at 0, so they can remove spread but never invert it, and
                    // the ADS divisor is floored at 0.1.
                    aimJitter *= MathF.Max(0.0f, AI.Babylon.Perks.Modify(EntryPoints.On_Modify_Dispersion_Spread, 1.0f, new BabylonBotPerks.Context(weaponInfo.FormID, targetActor, 0)));
                    aimJitter *= AI.Babylon.SpreadScale();

                    if (AI.Babylon.IsAiming)
                    {
                        aimJitter /= MathF.Max(0.1f, AI.Babylon.Perks.Modify(EntryPoints.On_Attack_ADS_Mode, 1.0f, new BabylonBotPerks.Context(weaponInfo.FormID, targetActor, 0)));
                    }
                }

                if (!alwaysHit)
                {
                    // Vertical spread is half the horizontal spread.
                    aimPoint += new Vector3(
                        MersenneRandom.Random(-aimJitter, aimJitter),
                        MersenneRandom.Random(-aimJitter, aimJitter),
                        MersenneRandom.Random(-aimJitter, aimJitter) * 0.5f);
                }

                // Aim from the muzzle, not the body origin.
                Vector3 old = aimPoint - muzzle;
                aimDirection = old;
                Single yaw = MathF.Atan2(old.X, old.Y);
                Single pitch = MathF.Atan2(old.Z, MathF.Sqrt(old.X * old.X + old.Y * old.Y));
                worldState.Projectiles.CreateProjectiles(this, weaponInfo.AmmoId,
                    weaponInfo.ProjectileInfo, weaponInfo,
                    new List<Vector2> { new Vector2(-pitch, yaw) }, muzzle,
                    alwaysHit | doNoDamage ? 0f : damageTuple.Item1, weaponDamageLevel);
                worldState.AudioRelayManager.TriggerSound(this, Position, SoundTypes.WeaponDischarge);
            }
            else
            {
                // Melee.
                damage = damageTuple.Item1;
                worldState.AudioRelayManager.TriggerSound(this, Position, SoundTypes.Melee);
            }

            if (weaponInfo.IsRangedWeapon())
            {
                BroadcastFireSound(weaponInfo);
            }

            if (alwaysHit)
            {
                damage = damageTuple.Item1;
            }

            if (doNoDamage)
            {
                damage = 0f;
            }

            // IsMelee + our rules..
            Boolean melee = !weaponInfo.IsRangedWeapon();

            // Only the melee attack record owns a damage entry. A gun being fired
            // while the body carries a claw entry keeps its own damage and range.
            var attackEntry = melee ? AI?.CurrentAttack : null;

            // The hit lands after the attack duration, shortened by melee speed perks.
            Single delay = weaponInfo.AttackDuration / (melee ? (AI?.Babylon?.Perks.MeleeSpeedMultiplier(weaponInfo.FormID) ?? 1f) : 1f);

            if (attackEntry != null)
            {
                damage *= attackEntry.DamageMult;
            }

            // The delay above is shortened for melee; for example, an AttackDuration of 0.6 with a
            // melee speed multiplier of 1.5 lands after 0.4 s. The hit is rechecked when the timer
            // fires, and alwaysHit skips the reach and line-of-sight test.
            if (damage > 0)
            {
                worldState.TimerService.CreateTimer(delay, _ =>
                {
                    if (!CanCompleteDelayedAttack(targetActor))
                    {
                        return;
                    }

                    Boolean inReach = alwaysHit || InAttackReach(targetActor, weaponInfo.AttackRange, melee);

                    if (!targetActor.IsDead && inReach)
                    {
                        Single finalDamage = !melee && !alwaysHit
                            ? damage * WeaponInfoManager.RangedDamageMultiplier(weaponInfo, Vector3.Distance(Position, targetActor.Position))
                            : damage;

                        targetActor.ApplyDamage(finalDamage, this, 0, 1, melee, weaponInfo);

                        // Apply the weapon's enchantment to the target.
                        if (weaponInfo.Objecteffect != 0)
                        {
                            worldState.PerkHandler.ApplyMagicEffectsFromENCH(targetActor, weaponInfo.Objecteffect, this);
                        }

                        if (attackEntry != null)
                        {
                            // The attack record's spell and stagger land with the hit.
                            if (attackEntry.SpellFormId != 0)
                            {
                                worldState.PerkHandler.ApplyMagicEffectsFromSPEL(targetActor, attackEntry.SpellFormId, this);
                            }

                            // Stagger interrupts the struck body's own animation; a player is
                            // not told to stop.
                            if (attackEntry.Stagger > 0f && targetActor.IsAI)
                            {
                                targetActor.PlayAnimState(AnimState.Stagger);
                            }
                        }
                    }
                    else if (!targetActor.IsDead)
                    {
                        var gap = targetActor.Position - Position;
                        Logging.Write(LogLevel.Information,
                            "AI {0} melee MISS on {1}: dmg={2:0} reach={3} range={4:0} dist={5:0} horiz={6:0} dz={7:0} melee={8} scale={9:0.00}",
                            EntityId.ToHex(), targetActor.EntityId.ToHex(), damage,
                            inReach, weaponInfo.AttackRange, gap.Length(),
                            MathF.Sqrt(gap.X * gap.X + gap.Y * gap.Y), gap.Z, melee, Scale);
                    }
                }, false);
            }

            // The target may have died during this call. The body then returns to idle instead of
            // starting an attack animation, while the damage timer above still checks for itself.
            if (targetActor.IsDead)
            {
                ResetCombatAnimation();
                return;
            }

            DoCombatAnimation(targetActor, !weaponInfo.IsRangedWeapon(), delay, aimDirection);
            AI?.Babylon?.WearAttackWeapon(weaponInfo);
        }

        /// <summary>
        /// A client sound id no burst is currently playing under. The 16-bit space is far
        /// larger than any number of live bots, so the fixed probe only comes up dry if
        /// an entity somehow leaks its ids.
        /// </summary>
        private static UInt16 RentFireSoundId()
        {
            for (Int32 attempt = 0; attempt < UInt16.MaxValue; attempt++)
            {
                // Ids run from 1 to 65535. The counter modulo 65535 gives 0..65534 and the +1
                // shifts it, so 0 is never handed out and can mean "no id". The cast to UInt32
                // keeps a wrapped negative counter in range.
                UInt32 next = (UInt32)Interlocked.Increment(ref nextFireSoundId) % UInt16.MaxValue + 1u;
                UInt16 candidate = (UInt16)next;
                if (activeFireSoundIds.TryAdd(candidate, 0))
                {
                    return candidate;
                }
            }

            // Every probe found its id taken. Callers read 0 as "none" and skip the looping clip.
            return 0;
        }

        /// <summary>
        /// Sounds a reload to the nearby players in the same location.
        /// </summary>
        internal void BroadcastReloadSound(WeaponAmmoMapModel weapon)
        {
            // Reloads are heard only within the near range, and have no distant layer.
            if (weapon.ReloadSoundIdx == 0)
            {
                return;
            }

            foreach (AccountSession peer in worldState.ActorManager.GetPeers())
            {
                Actor peerActor = peer?.ActiveActor;
                if (peerActor == null || peerActor.LocationId != LocationId
                    || Vector3.Distance(peerActor.Position, Position) > FireSoundNearRange)
                {
                    continue;
                }

                worldState.QueueService.Queue(peer, new PlaySoundMsg
                {
                    FormID = (FormIDRemapper.FormIndexLists.SoundDescriptors)weapon.ReloadSoundIdx,
                    SourceEntityID = EntityId
                });
            }
        }

        /// <summary>
        /// Puts the firing clip's sound in the air for everyone in the same location
        /// within range. Near listeners get the weapon's own clip, distant ones the
        /// distant layer. Looping clips are sent with the weapon's shot rate and
        /// stopped again after a short burst.
        /// </summary>
        private void BroadcastFireSound(WeaponAmmoMapModel weaponInfo)
        {
            if (weaponInfo.FireSoundIdx == 0)
            {
                return;
            }

            // The distant layer falls back to the near clip when the weapon has none.
            UInt16 distantIdx = weaponInfo.FireSoundDistantIdx != 0 ? weaponInfo.FireSoundDistantIdx : weaponInfo.FireSoundIdx;
            Boolean distantLoops = weaponInfo.FireSoundDistantIdx != 0 ? weaponInfo.FireSoundDistantLoops : weaponInfo.FireSoundLoops;

            // Every listener of a looping clip is collected so one timer can stop the
            // clip for all of them.
            List<AccountSession> loopListeners = null;
            UInt16 soundId = 0;

            foreach (AccountSession peer in worldState.ActorManager.GetPeers())
            {
                Actor peerActor = peer?.ActiveActor;
                if (peerActor == null || peerActor.LocationId != LocationId)
                {
                    continue;
                }

                Single distance = Vector3.Distance(peerActor.Position, Position);
                // Listeners beyond the far range hear nothing, and those between the near and far
                // ranges get the distant layer.
                if (distance > FireSoundFarRange)
                {
                    continue;
                }

                Boolean near = distance <= FireSoundNearRange;
                Boolean loop = near ? weaponInfo.FireSoundLoops : distantLoops;

                if (loop)
                {
                    // One burst shares one client sound id, so the stop below cuts the
                    // loop for every listener together.
                    if (soundId == 0)
                    {
                        // The id is rented only when the first looping listener appears, so a
                        // burst with no such listener takes none.
                        soundId = RentFireSoundId();
                    }

                    if (soundId != 0)
                    {
                        (loopListeners ??= new List<AccountSession>()).Add(peer);
                        // Shots per second, for example: an AttackDelay of 100 ms gives 10, 0
                        // counts as 1 ms and gives 1000, and anything over 1000 ms rounds to 0 and
                        // is clamped to 1.
                        worldState.QueueService.Queue(peer, new PlayDistantLoopingSoundMsg
                        {
                            FormID = (FormIDRemapper.FormIndexLists.SoundDescriptors)(near ? weaponInfo.FireSoundIdx : distantIdx),
                            SoundPosition = Position.ToVector2(),
                            uiShotsPerSecond = (UInt16)Math.Clamp(1000u / Math.Max(1u, weaponInfo.AttackDelay), 1u, UInt16.MaxValue),
                            uiSoundId = soundId
                        });
                    }

                    continue;
                }

                if (near)
                {
                    worldState.QueueService.Queue(peer, new PlaySoundMsg
                    {
                        FormID = (FormIDRemapper.FormIndexLists.SoundDescriptors)weaponInfo.FireSoundIdx,
                        SourceEntityID = EntityId
                    });
                    continue;
                }

                PlayDistantSoundMsg distantSound = new PlayDistantSoundMsg
                {
                    FormID = (FormIDRemapper.FormIndexLists.SoundDescriptors)distantIdx,
                    SoundPosition = new Vector2(Position.X, Position.Y)
                };
                BaseGameNetworkMessage distantMessage = distantSound;
                distantMessage.MessageFlag = 74;
                worldState.QueueService.Queue(peer, distantSound);
            }

            // Example: an AttackDelay of 100 ms gives 0.1 s, and 0 also counts as 100 ms. A delay
            // of 400 ms is cut to 0.25 s, and 20 ms is raised to 0.05 s.
            if (soundId != 0)
            {
                // A burst is a few rounds: cut the loop after a beat rather than leaving
                // it ringing. Clamped between 50 and 250 milliseconds.
                double burst = Math.Clamp((weaponInfo.AttackDelay > 0 ? weaponInfo.AttackDelay : 100u) / 1000.0, 0.05, 0.25);
                worldState.TimerService.CreateTimer(burst, _ =>
                {
                    // The id goes back to the pool even if queueing a stop throws, so a failed
                    // stop cannot hold an id.
                    try
                    {
                        // loopListeners is never null here, because an id is rented only for a
                        // listener that is added straight afterwards.
                        foreach (AccountSession listener in loopListeners)
                        {
                            worldState.QueueService.Queue(listener,
                                new StopDistantLoopingMsg { uiSoundId = soundId });
                        }
                    }
                    finally
                    {
                        // The id becomes reusable once the stop has been queued.
                        activeFireSoundIds.TryRemove(soundId, out var _);
                    }
                }, false);
            }
        }

        private Boolean InAttackReach(Actor target, Single reach, Boolean melee)
        {
            Vector3 offset = target.Position - Position;
            Single horizontal = MathF.Sqrt(offset.X * offset.X + offset.Y * offset.Y);
            Boolean inReach = melee
                ? (horizontal <= reach && MathF.Abs(offset.Z) <= MeleeVerticalReach * MathF.Max(1f, Scale))
                : offset.Length() <= reach;

            // A solid between the two torsos blocks the hit.
            if (inReach)
            {
                // The line-of-sight test runs only after the distance test passes, and goes from
                // torso height to torso height.
                inReach = !worldState.WorldSim.PathBlockedBySolid(Position + Vector3.UnitZ * TorsoOffset(),
                    LocationId, target.Position + Vector3.UnitZ * target.TorsoOffset());
            }

            return inReach;
        }

        private void ResetCombatAnimation()
        {
            // A lobby NPC that is emoting keeps its emote.
            if (AI?.Babylon?.IsLobbyEmoting ?? false)
            {
                return;
            }

            Logging.Write(LogLevel.Information, "{0} - Reset Melee Animation Update - TS {1}", EntityId.ToHex(), worldState.Timestamp);

            UpdateComponent<RemoteServerActorBehaviorComponent>(a => {

                // Return to idle: the attack action and its looking action end.
                a.BehaviorComponent.LookingAction_InCombatAttack = false;
                a.BehaviorComponent.NetAction_ActionId = 0u;
                a.BehaviorComponent.NetAction_AnimEventId = 1023u;

            }, false, false);
        }

        internal void DoCombatAnimation(Actor target, Boolean isMelee, Single attackDuration, Vector3? aimDirection = null)
        {
            if (target.IsDead || (AI?.Babylon?.IsLobbyEmoting ?? false))
            {
                return;
            }

            DoCombatAnimation(target.EntityId, target.Position, target, isMelee, attackDuration, aimDirection);
        }
    }
}
