/*
 * Resolves weapon fire, thrown explosives and blasts on the server. A client shot enters through
 * CreateProjectileFromClient, which spends the ammunition and then either hands off to
 * CreateProjectiles and SpawnProjectile or resolves VATS and hitscan hits directly. Scripts enter
 * through LaunchProjectileAt, DetonateExplosion and SpawnQuestProximityMine. SpawnProjectile picks
 * a flight model by projectile type: precomputed lob arcs for grenades and mines, a ticking timer
 * simulation for missiles, an instant ray for beams and a delayed ray for other shots. Impacts
 * funnel into DoExplosionDamage or ApplyHit, and armed mines sit in a locked shared list so
 * TryDisarmMineNear can cancel them while their poll timers run.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.WorldSpaceSim.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
    public class ProjectileManager
    {
        /// <summary>
        /// World services used for every lookup, spawn, timer and client message; the manager holds
        /// no other link to the rest of the server.
        /// </summary>
        private readonly WorldStateService _world;

        // Scales PROJ gravity to the flight acceleration in game units
        internal const float GrenadeGravityScale = 686.6f;

        // Step length of the missile flight sim
        internal const float MissileTickSeconds = 0.1f;

        // Fallback for fGrenadeHighArcSpeedPercentage, applied to the launch speed of lobbers
        private const float DefaultLobberThrowSpeedScale = 0.67f;
        /// <summary>
        /// Fuse in seconds for a lobbed grenade whose PROJ has no timer trigger.
        /// </summary>
        private const float DefaultGrenadeFuse = 2f;

        // Flight time simulated to find the resting point of a thrown mine
        private const float MineSettleSeconds = 3f;

        // Proximity check interval of an armed mine
        private const float MinePollInterval = 0.25f;
        /// <summary>
        /// Seconds an armed mine lasts before it detonates by itself when the PROJ gives no
        /// lifetime; at the 0.25 s poll interval that is 480 polls.
        /// </summary>
        private const float DefaultMineLifetime = 120f;
        /// <summary>
        /// Delay before proximity can trip a mine when the PROJ has no timer trigger; for mines the
        /// timer trigger is read as this arming delay, not as a fuse.
        /// </summary>
        private const float DefaultMineArmSeconds = 1.5f;

        // Equip index sent with projectiles fired from a weapon
        private const ushort ProjectileEquipIndex = 0;

        // Equip index sent with thrown weapons and projectiles that no weapon fired
        private const ushort NoWeaponEquipIndex = 65535;

        // Minimum collision radius of an explosive missile
        private const float MissileMinCollisionRadius = 48f;

        // Deeper nested detonations spawn a plain explosion without further chaining
        private const int MaxExplosionChainDepth = 8;

        // Detonation depth of the current explosion chain
        private int explosionChainDepth;

        // Distance between a client's reported blast centre and the target that falloff ignores
        private const float ClientBlastPositionSlack = 48f;

        /// <summary>
        /// Book-keeping for one armed mine: who may disarm it, where it rests, which item it gives
        /// back and how to stop it.
        /// </summary>
        private sealed class ArmedMine
        {
            /// <summary>
            /// Entity id of the placing actor, or 0 for an ownerless quest mine; TryDisarmMineNear
            /// matches mines only by this id.
            /// </summary>
            public uint OwnerEntityId;
            public Vector3 Position;
            /// <summary>
            /// Weapon form handed back on disarm; 0 means nothing is returned.
            /// </summary>
            public uint ReturnFormId;
            /// <summary>
            /// Sets the poll loop's ended flag and deletes the mine object; the poll timer removes
            /// itself on its next tick.
            /// </summary>
            public Action Disarm;
        }

        /// <summary>
        /// Shared between the disarm path and every mine's poll timer, so each access takes a lock
        /// on the list itself.
        /// </summary>
        private readonly List<ArmedMine> _armedMines = new();

        public ProjectileManager(WorldStateService world)
        {
            _world = world;
        }

        /// <summary>
        /// Finds the caller's own mine nearest to position within radius, takes it out of the armed
        /// list and cancels it. The lock covers only the search and the removal; Disarm and the
        /// item grant run after it is released. Returns false when no owned mine lies within
        /// radius.
        /// </summary>
        public bool TryDisarmMineNear(Actor player, Vector3 position, float radius)
        {
            ArmedMine found = null;
            lock (_armedMines)
            {
                // The bound starts at radius, so only mines inside it can win, and each closer
                // match shrinks it. Example: radius 100 with mines at 80 and 40 picks the one at
                // 40; because of <= a later mine at an equal distance replaces an earlier one.
                var nearest = radius;
                foreach (var mine in _armedMines)
                {
                    if (mine.OwnerEntityId != player.EntityId)
                        continue;
                    var d = Vector3.Distance(mine.Position, position);
                    if (d <= nearest)
                    {
                        nearest = d;
                        found = mine;
                    }
                }

                if (found == null)
                    return false;
                _armedMines.Remove(found);
            }

            found.Disarm();
            // Quest mines and mines armed without weapon info store 0 here, so disarming them
            // gives nothing back.
            if (found.ReturnFormId != 0)
                _world.Inventories.AddItem(player, found.ReturnFormId, 1, -2, false,
                    Data.Snapshots.Structs.ItemTransferReason.AlchemyTransfer, false, false, null, false, true,
                    true, false, false, false);
            Logging.Write(LogLevel.Information, "Disarmed mine for {0}, returned item {1}",
                player.EntityId.ToHex(), found.ReturnFormId.ToHex());
            return true;
        }

        /// <summary>
        /// Scripted proximity mine: a proximity PROJ placed with no owner, so it trips on any
        /// actor that comes within range. <paramref name="level"/> drives the explosion damage curve.
        /// </summary>
        public bool SpawnQuestProximityMine(uint projectileFormId, Vector3 position, uint locationId,
            int level = 0)
        {
            // Only PROJ records with a positive proximity trigger qualify; a missing record, a
            // FormID of 0 or a timer-only projectile is refused with false.
            var projInfo = _world.WeaponInfo.GetExplosionInfo(projectileFormId);
            if (projInfo == null || projInfo.FormID == 0 || projInfo.ExplosionProximityTrigger <= 0)
            {
                Logging.Write(LogLevel.Trace,
                    "Quest proximity mine rejected: {0} is not a proximity PROJ",
                    projectileFormId.ToHex());
                return false;
            }

            // The mine object takes an id from the projectile pool and spawns at the given
            // position; a null result leaves nothing armed.
            var mine = _world.ObjectManager.CreateAndSpawnObject(
                _world.PoolService.GetFreeID(PoolTypes.PROJECTILE),
                projectileFormId, projectileFormId, 1f, default, position, locationId,
                1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f,
                false, false, default, false, false, false, default, WorldSpaceSignature.PROJ, null, null,
                default, false, false, 0f, true, 0f, false, 0, false, false, false, false, false, 1f,
                false, 0, false, null, uint.MaxValue, null, true, 0, uint.MaxValue);
            if (mine == null)
                return false;
            mine.IsQuestItem = true;
            // No owner, no weapon info and zero weapon damage: damage comes only from the
            // explosion's base damage and its level curve, any living actor in range trips it, and
            // because the owner is null DetonateProjectile scores the blast in the mine's own
            // location.
            ArmProximityMine(mine, null, null, projInfo, position, 0, level, triggerAnyActor: true);
            return true;
        }

        // Resolves a shot reported by the client: consumes the ammunition or thrown item, then
        // spawns the projectiles or resolves VATS and hitscan hits.
        public void CreateProjectileFromClient(AccountSession session, CreateProjectileMessageClient msg)
        {
            // The message names the weapon by its server inventory handle; an unknown handle is
            // logged and ignored before anything is spent.
            var item = _world.Inventories.GetInventory(session.ActiveActor.EntityId).GetItem(msg.uiWeaponServerID);
            if (item == null)
            {
                Logging.Write(LogLevel.Warning,
                    "CreateProjectileFromClient: {0} fired unknown item handle {1}",
                    session.ActiveActor.EntityId.ToHex(), msg.uiWeaponServerID.ToHex());
                return;
            }

            // Items with no weapon record are logged and dropped, again before any ammunition is
            // consumed.
            var weaponInfo = _world.WeaponInfo.GetWeapon(item.ItemFormID);
            if (weaponInfo == null)
            {
                Logging.Write(LogLevel.Warning,
                    "CreateProjectileFromClient: {0} fired item {1} with no weapon info",
                    session.ActiveActor.EntityId.ToHex(), item.ItemFormID.ToHex());
                return;
            }
            // A thrown weapon consumes the item itself; every other weapon spends from the magazine
            if (weaponInfo.IsThrown())
            {
                // The storyteller hook is optional and hears about the throw before the item
                // leaves the inventory.
                _world.StoryTellers?.NotifyThrownItem(session.ActiveActor, item.ItemFormID);
                _world.Inventories.ConsumeThrownWeapon(session.ActiveActor.EntityId, item);
            }
            else
            {
                _world.Inventories.DecrementMagazine(session.ActiveActor.EntityId, item);
            }

            // Level feeds explosion and curve damage; an item without its own damage level falls
            // back to the player's level, and to 0 when there is no player session.
            var level = _world.WeaponInfo.DamageLevel(item);
            if (level <= 0)
                level = session.PlayerSession?.Level ?? 0;
            // The client reports one angle per projectile of the shot; the weapon decides how many there are
            var weaponProjectileCount = _world.WeaponInfo.GetProjectileCount(weaponInfo, item);
            // At least one angle is allowed even when the weapon reports zero projectiles, and
            // client angles beyond the weapon's count are dropped. Example: a three-pellet weapon
            // with five reported angles keeps the first three.
            var maxAngles = Math.Max(1, weaponProjectileCount);
            var clientAngles = msg.ProjectileAngles;
            if (clientAngles != null && clientAngles.Count > maxAngles)
                clientAngles = clientAngles.GetRange(0, maxAngles);
            // Physical projectiles are simulated by SpawnProjectile; the chambered round is
            // cleared only on this path, after the projectiles are spawned.
            if (weaponInfo.IsProjectile)
            {
                var onHitEnch = _world.WeaponInfo.GetEffectiveOnHitEnchantments(weaponInfo, item);
                // The weapon's total damage, including item modifiers, overrides the base damage,
                // and the weapon's projectile count decides how it is split.
                CreateProjectiles(session.ActiveActor, weaponInfo.AmmoId, weaponInfo.ProjectileInfo, weaponInfo,
                    clientAngles,
                    origin: msg.Origin,
                    damageOverride: _world.WeaponInfo.GetTotalDamage(weaponInfo, item),
                    level: level,
                    onHitEnchantments: onHitEnch,
                    projectileCount: weaponProjectileCount);
                _world.Inventories.ClearChamberedRound(session.ActiveActor.EntityId, item.ItemFormID);
                return;
            }

            // VATS and hitscan split the total damage by the larger of the weapon's projectile
            // count and the number of client angles, so a weapon reporting zero projectiles with
            // one angle still divides by 1.
            var perProjectileDamage = WeaponInfoManager.PerProjectileDamage(
                _world.WeaponInfo.GetTotalDamage(weaponInfo, item),
                Math.Max(weaponProjectileCount,
                    clientAngles?.Count ?? 1));
            var meleeOnHit = _world.WeaponInfo.GetEffectiveOnHitEnchantments(weaponInfo, item);

            // Both 0 and uint.MaxValue mean no VATS target; any other id takes the VATS path even
            // when the actor lookup fails.
            if (msg.uiVatsTargetId != 0u && msg.uiVatsTargetId != uint.MaxValue)
            {
                var target = _world.ActorManager.GetActor(msg.uiVatsTargetId);
                // One VATS hit per rolled projectile
                var count = clientAngles != null && clientAngles.Count > 0
                    ? clientAngles.Count : 1;
                // On-hit explosions of a VATS shot appear 72 units above the target's feet, or at
                // the shooter when the target no longer resolves.
                var vatsFrom = target != null
                    ? target.Position + new Vector3(0, 0, 72f)
                    : session.ActiveActor.Position;
                var loc = session.ActiveActor.LocationId;
                for (var i = 0; i < count; i++)
                {
                    // Each pass applies the full per-projectile damage and the on-hit enchantments
                    // again, so a three-angle VATS shot lands three hits.
                    _world.Combat.ApplyVatsHit(session, msg.uiVatsTargetId, perProjectileDamage, 0, msg.bVATSCritical,
                        msg.iTargetLimb, source: "VATS", weaponInfo: weaponInfo);
                    ApplyOnHitEffects(session.ActiveActor, msg.uiVatsTargetId, vatsFrom, loc, meleeOnHit, perProjectileDamage, level);
                }
            }
            else
            {
                // Hitscan: one ray per projectile angle from the client's origin
                var shotAngles = clientAngles;
                // A missing or empty angle list still fires one ray along the default angle.
                if (shotAngles == null || shotAngles.Count == 0)
                    shotAngles = new List<Vector2> { default };
                foreach (var angle in shotAngles)
                {
                    // An id of 0 means no actor was hit; damage is then skipped, but on-hit
                    // effects still run at the impact point, so enchantment explosions go off
                    // against terrain while direct enchantment effects find no target.
                    var (hitActorId, impactPoint) = _world.Combat.ResolveHitscanHit(
                        session.ActiveActor, msg.Origin, angle, weaponInfo);
                    if (hitActorId != 0)
                        _world.Combat.ApplyVatsHit(session, hitActorId, perProjectileDamage, 0,
                            critical: false, targetLimb: -1, source: "Hitscan", weaponInfo: weaponInfo);
                    ApplyOnHitEffects(session.ActiveActor, hitActorId, impactPoint, session.ActiveActor.LocationId,
                        meleeOnHit, perProjectileDamage, level);
                }
            }
        }

        // Yields the explosion of every magic effect of the enchantment that has one
        private IEnumerable<uint> ResolveEnchantmentExplosions(uint enchId)
        {
            // Lazy iterator: nothing is looked up until ApplyOnHitEffects enumerates it, and a
            // missing ENCH or effect list yields nothing.
            var ench = _world.DataService.Get<ENCH>(enchId);
            var effects = ench?.Effects?.Effects;
            if (effects == null)
                yield break;
            foreach (var effect in effects)
            {
                var mgef = _world.DataService.Get<MGEF>(effect.Baseeffect);
                // Effects whose MGEF is missing or carries no explosion are skipped.
                if (mgef != null && mgef.Explosion != 0)
                    yield return mgef.Explosion;
            }
        }

        /// <summary>
        /// For each enchantment, either detonates every explosion its effects carry at hitPos or,
        /// when it has none, applies its magic effects straight to the target. An enchantment that
        /// explodes is never also applied directly. A target id of 0 or an unresolvable actor
        /// leaves non-exploding enchantments without effect, and a null or empty list does nothing.
        /// </summary>
        public void ApplyOnHitEffects(Actor attacker, uint targetId, Vector3 hitPos, uint locationId,
            List<uint> enchantments, float weaponDamage, int level)
        {
            if (enchantments == null || enchantments.Count == 0) return;
            var targetActor = targetId != 0 ? _world.ActorManager.GetActor(targetId) : null;
            foreach (var ench in enchantments)
            {
                var triggered = false;
                foreach (var explId in ResolveEnchantmentExplosions(ench))
                {
                    SpawnOnHitExplosion(attacker, hitPos, locationId, explId, weaponDamage, level);
                    triggered = true;
                }
                if (!triggered && targetActor != null)
                    _world.PerkHandler.ApplyMagicEffectsFromENCH(targetActor, ench, attacker);
            }
        }

        /// <summary>
        /// Detonates an EXPL directly, used by scripted blasts.
        /// </summary>
        // The explosion carries no weapon damage; the level only feeds its damage curve
        public void DetonateExplosion(uint explId, Vector3 position, uint locationId, Actor owner,
            int level = 0)
        {
            // Without an explosion model the blast is only shown through CreateExplosion and deals
            // no damage here.
            var proj = _world.WeaponInfo.BuildExplosionModel(explId);
            if (proj == null)
            {
                _world.CreateExplosion(owner?.EntityId ?? 0, locationId, explId, position);
                return;
            }

            // Once eight detonations are nested inside the try block below, a further one falls
            // back to a plain CreateExplosion with no hazard, damage pass or sound.
            if (explosionChainDepth >= MaxExplosionChainDepth)
            {
                Logging.Write(LogLevel.Information,
                    "Explosion chain depth {0} reached at {1}; detonating {2} without further chaining",
                    explosionChainDepth, position, explId.ToHex());
                _world.CreateExplosion(owner?.EntityId ?? 0, locationId, explId, position);
                return;
            }

            // Incremented before any spawn or damage work and undone in finally, so an exception
            // thrown mid-blast still restores the depth for later calls.
            explosionChainDepth++;
            try
            {
                _world.ObjectManager.CreateAndSpawnObject(_world.PoolService.GetFreeID(PoolTypes.ENTITY),
                    explId, explId, 1f, Vector3.Zero, position, locationId,
                    1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f,
                    false, false, default, false, false, false, default, WorldSpaceSignature.EXPL, null, null,
                    default, true, false, 0f, false, 0f, false, 0, false, false, false, false, false, 1f,
                    false, 0, false, null, uint.MaxValue, null, false, 0, uint.MaxValue);
                SpawnExplosionHazard(explId, position, locationId, owner);
                // With weapon damage 0 the blast deals max(base damage, curve at level) only; the
                // location override makes DoExplosionDamage use locationId and register an
                // ignition even when there is no owner.
                DoExplosionDamage(position, proj, 0, owner, level: level, locationOverride: locationId);
                _world.AudioRelayManager.TriggerSound(owner, position, SoundTypes.Explosion);
            }
            finally
            {
                explosionChainDepth--;
            }
        }

        /// <summary>
        /// Spawns, places hazards for, damages and sounds one enchantment explosion at the hit
        /// point. It has no chain guard and no location override, so damage lands in the attacker's
        /// location, or in location 0 without an ignition when the attacker is null, and
        /// weaponDamage adds through the explosion's weapon multiplier. A missing explosion model
        /// makes it a no-op.
        /// </summary>
        private void SpawnOnHitExplosion(Actor attacker, Vector3 pos, uint locationId, uint explId,
            float weaponDamage, int level)
        {
            var proj = _world.WeaponInfo.BuildExplosionModel(explId);
            if (proj == null) return;

            _world.ObjectManager.CreateAndSpawnObject(
                _world.PoolService.GetFreeID(PoolTypes.ENTITY), explId, explId, 1f, Vector3.Zero, pos, locationId,
                1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f,
                false, false, default, false, false, false, default, WorldSpaceSignature.EXPL, null, null,
                default, true, false, 0f, false, 0f, false, 0, false, false, false, false, false, 1f,
                false, 0, false, null, uint.MaxValue, null, false, 0, uint.MaxValue);
            SpawnExplosionHazard(explId, pos, locationId, attacker);
            DoExplosionDamage(pos, proj, weaponDamage, attacker, level: level);
            _world.AudioRelayManager.TriggerSound(attacker, pos, SoundTypes.Explosion);
        }

        /// <summary>
        /// Fires a PROJ from origin toward targetPos with no weapon and an optional launcher
        /// entity, predicts where it bursts and schedules the burst on a timer. Returns false only
        /// for an unknown PROJ; the spawn result is not checked.
        /// </summary>
        public bool LaunchProjectileAt(uint projFormId, Vector3 origin, Vector3 targetPos, uint locationId,
            uint launcherEntityId = 0)
        {
            var proj = _world.WeaponInfo.GetExplosionInfo(projFormId);
            if (proj == null || proj.FormID == 0)
            {
                Logging.Write(LogLevel.Warning, "LaunchProjectileAt: {0} is not a known PROJ, nothing fired",
                    projFormId.ToHex());
                return false;
            }

            var dir = targetPos - origin;
            // A zero-length aim cannot be normalized, so coincident origin and target fire
            // straight up.
            dir = dir.LengthSquared() > 1e-6f ? Vector3.Normalize(dir) : new Vector3(0, 0, 1);

            // Bearing from the normalized direction so the shot renders on the client
            var yaw = MathF.Atan2(dir.X, dir.Y);
            // yaw = atan2(x, y) inverts SpawnProjectile's forward vector, where yaw 0 points along
            // +Y and yaw π/2 along +X; pitch is the elevation above the horizontal plane.
            var pitch = MathF.Atan2(dir.Z, MathF.Sqrt(dir.X * dir.X + dir.Y * dir.Y));

            // A PROJ without speed flies at 1000 units per second, so speed is positive from here
            // on.
            var speed = proj.Speed > 0 ? proj.Speed : 1000f;
            var vel = dir * speed;

            var projectile = _world.ObjectManager.CreateAndSpawnObject(
                _world.PoolService.GetFreeID(PoolTypes.PROJECTILE),
                projFormId, projFormId, 2f, new Vector3(pitch, 0, yaw), origin, locationId,
                1, 0, 0, false, false, launcherEntityId, false, 0, 0, false, 0, 0, false, false, 500f,
                false, false, default, false, false, false, default, WorldSpaceSignature.PROJ, null, null,
                default, true, false, 0f, false, 0f, false, 0, false, false, false, false, false, 1f,
                false, 0, true, null, uint.MaxValue, null, true, launcherEntityId, NoWeaponEquipIndex);
            // Every client within 12288 units of the origin is told about the shot.
            _world.QueueAllInRange(origin, 12288f, MessageTransformer.New<CreateProjectileMessageServer>(item =>
            {
                // The message carries pitch negated, matching SpawnProjectile, which negates
                // angle.X back into pitch.
                item.Angle = new Vector2(-pitch, yaw);
                item.Origin = origin;
                item.uiShooterId = launcherEntityId;
                item.uiAmmoId = 0;
                item.uiProjectileId = projFormId;
                item.uiEquipIndex = NoWeaponEquipIndex;
                item.bPenetratesGeometry = false;
                item.bIgnoreNearCollisions = true;
            }));

            // Burst time is the timer trigger when set, else range divided by speed; only with no
            // range is it the lifetime, never under 2 s. Example: range 6000 at speed 2000 bursts
            // after 3 s.
            var explodeAt = proj.ExplosionTimerTrigger > 0
                ? proj.ExplosionTimerTrigger
                : (speed > 0 && proj.Range > 0 ? proj.Range / speed : MathF.Max(proj.Lifetime, 2f));
            // Unlike lobbed grenades, a gravity of zero stays zero here, so such a projectile
            // flies straight.
            var gravityAccel = proj.Gravity * GrenadeGravityScale;
            // The flight stops where solid geometry blocks it; there is no ground probe
            var burst = SimulateFlight(origin, vel, gravityAccel, explodeAt,
                (from, to) => !_world.WorldSim.PathBlockedBySolid(from, locationId, to));

            Logging.Write(LogLevel.Debug,
                "Launcher projectile {0} from {1} at {2}: aim(pitch,yaw) ({3},{4}) speed {5} fuse {6}s burst {7} explId {8}",
                projFormId.ToHex(), origin, targetPos, pitch, yaw, speed, explodeAt, burst,
                proj.ExplosionId.ToHex());

            // The burst point is fixed at launch. The timer moves the object there, spawns the
            // explosion and deletes the projectile, then deals damage only for an explosion with
            // base damage or a damage curve; no owner is passed, so the damage relies on
            // locationOverride.
            _world.TimerService.CreateTimer(explodeAt, _ =>
            {
                projectile.Position = burst;
                CheckExplosionStateOfProjectile(projectile, null, proj);
                if (proj.ExplosionId > 0)
                    if (proj.ExplosionDamage > 0 || proj.ExplosionDamageCurve != 0)
                        DoExplosionDamage(burst, proj, 0, null, 0, locationOverride: locationId);
            });
            return true;
        }

        /// <summary>
        /// Integrates a ballistic path in steps of at most 0.05 s, lowering vertical velocity
        /// before moving so each step already includes its gravity. Example: 0.12 s runs steps of
        /// 0.05, 0.05 and 0.02. When pathClear rejects a step the last clear point is returned;
        /// with no predicate the whole arc is flown, and a non-positive time returns the start.
        /// </summary>
        public static Vector3 SimulateFlight(Vector3 pos, Vector3 velocity, float gravityAccel, float flightTime,
            Func<Vector3, Vector3, bool> pathClear = null)
        {
            var remaining = flightTime;
            while (remaining > 0)
            {
                var step = MathF.Min(0.05f, remaining);
                remaining -= step;
                velocity.Z -= gravityAccel * step;
                var next = pos + velocity * step;
                if (pathClear != null && !pathClear(pos, next))
                    return pos;
                pos = next;
            }
            return pos;
        }

        /// <summary>
        /// Sends the shot's sound, works out how many projectiles the shot carries and spawns one
        /// per angle through SpawnProjectile, each with the per-projectile damage for that count. A
        /// null actor does nothing.
        /// </summary>
        public void CreateProjectiles(Actor actor, uint ammoId, ProjectileExplSoundMapModel weaponProjectileInfo,
            WeaponAmmoMapModel weaponInfo, List<Vector2> projectileAngles, Vector3 origin = default,
            float? damageOverride = null, int level = 0, List<uint> onHitEnchantments = null,
            int projectileCount = 0)
        {
            if (actor == null)
                return;

            var soundId = (SoundDescriptors)weaponProjectileInfo.SoundId;
            // Ids above 13100 are logged and play nothing; id 0 means the projectile has no sound.
            if (weaponProjectileInfo.SoundId > 13100)
            {
                Logging.Write(LogLevel.Warning, "Sound Id {0} out of range, Projectile Sound {1}",
                    weaponProjectileInfo.SoundId, weaponProjectileInfo.SoundId.ToString());
            }
            else if (weaponProjectileInfo.SoundId != 0)
            {
                // The sound is sent to every client within 12288 units, placed at the shooter.
                _world.QueueAllInRange(actor.Position, 12288f, MessageTransformer.New<PlaySoundAtLocationMsg>(item =>
                {
                    item.FormID = soundId;
                    item.Position = actor.Position;
                }));
            }

            var angles = projectileAngles == null || projectileAngles.Count == 0
                ? new List<Vector2> { default }
                : projectileAngles;
            // The count is the larger of the angle count and either the caller's projectileCount
            // or the weapon's ProjectilesPerShot (at least 1). Example: ProjectilesPerShot 8 with
            // one angle gives 8; the count sets the damage split, while the spawn loop follows the
            // angle list.
            var count = Math.Max(projectileCount > 0 ? projectileCount : Math.Max(1, weaponInfo.ProjectilesPerShot),
                angles.Count);
            // An AI shooter sends one bearing; every projectile of the shot flies along it
            if (actor.IsAI && angles.Count == 1 && count > 1)
                angles = Enumerable.Repeat(angles[0], count).ToList();

            var perProjectileDamage = WeaponInfoManager.PerProjectileDamage(damageOverride ?? weaponInfo.BaseDmg, count);
            foreach (var angle in angles)
                SpawnProjectile(actor, weaponInfo, weaponProjectileInfo, new List<Vector2> { angle }, origin,
                    perProjectileDamage, level, onHitEnchantments);

            Logging.Write(LogLevel.Warning, "Spawned {2} Projectile(s) FormId {0} - Weap Form Id {1}",
                weaponProjectileInfo.FormID, weaponInfo.FormID, angles.Count);
        }

        /// <summary>
        /// Spawns one projectile entity, announces it to nearby clients, then resolves the flight
        /// by projectile type: lobbers become grenades or mines, missiles tick on a timer, beams
        /// hit at once and every other type hits after a travel delay. Damage, level and on-hit
        /// enchantments are captured by the timers that finish each flight.
        /// </summary>
        public void SpawnProjectile(Actor actor, WeaponAmmoMapModel weaponInfo,
            ProjectileExplSoundMapModel weaponProjectileInfo, List<Vector2> projectileAngles,
            Vector3 origin = default, float? damageOverride = null, int level = 0,
            List<uint> onHitEnchantments = null)
        {
            var totalDamage = damageOverride ?? weaponInfo.BaseDmg;
            // Thrown weapons report the no-weapon equip index; every other weapon, and a null
            // weapon, reports index 0.
            var equipIndex = weaponInfo != null && weaponInfo.IsThrown() ? NoWeaponEquipIndex : ProjectileEquipIndex;

            float pitch, yaw;
            // Client angles arrive with pitch negated, so X is flipped back here; without angles
            // the actor's own rotation supplies pitch from X and yaw from Z.
            if (projectileAngles != null && projectileAngles.Count > 0)
            {
                pitch = -projectileAngles[0].X;
                yaw = projectileAngles[0].Y;
            }
            else
            {
                pitch = actor.Rotation.X;
                yaw = actor.Rotation.Z;
            }

            // Unit aim vector: yaw 0 and pitch 0 give (0, 1, 0), yaw π/2 gives (1, 0, 0), and
            // pitch π/2 points straight up.
            var forward = Vector3.Normalize(new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch),
                MathF.Cos(yaw) * MathF.Cos(pitch), MathF.Sin(pitch)));
            var isLobber = weaponProjectileInfo.Type == ProjType.Lobber;
            // The game setting is read for every projectile but only lobbers use it; at the 0.67
            // default a grenade with speed 1500 leaves at 1005.
            var lobberSpeedScale = _world.DataService.GetGameSettingFloat("fGrenadeHighArcSpeedPercentage",
                DefaultLobberThrowSpeedScale);
            var launchSpeed = isLobber ? weaponProjectileInfo.Speed * lobberSpeedScale : weaponProjectileInfo.Speed;
            var velocity = forward * launchSpeed;
            // A client-supplied origin wins; otherwise the shot starts 128 units ahead of the
            // actor and 128 units up.
            var target = origin != Vector3.Zero
                ? origin
                : actor.Position + forward * 128f + new Vector3(0, 0, 128f);

            Logging.Write(LogLevel.Debug,
                "Projectile create: type {0} origin {1} aim(pitch,yaw) ({2},{3}) forward {4} launchSpeed {5} (rawSpeed {6}) | PROJ gravity {7} range {8} lifetime {9} collRadius {10} proxTrig {11} timerTrig {12} explId {13}",
                weaponProjectileInfo.Type, target, pitch, yaw, forward, launchSpeed, weaponProjectileInfo.Speed,
                weaponProjectileInfo.Gravity, weaponProjectileInfo.Range, weaponProjectileInfo.Lifetime,
                weaponProjectileInfo.CollisionRadius, weaponProjectileInfo.ExplosionProximityTrigger,
                weaponProjectileInfo.ExplosionTimerTrigger, weaponProjectileInfo.ExplosionId);

            var projectileId = _world.PoolService.GetFreeID(PoolTypes.PROJECTILE);
            // The PROJ form id when known, else the weapon form id; the same id goes to the
            // spawned object and the client message.
            var projFormId = weaponProjectileInfo.FormID != 0 ? weaponProjectileInfo.FormID : weaponInfo.FormID;
            var projectile = _world.ObjectManager.CreateAndSpawnObject(projectileId, projFormId, projFormId, 2f,
                actor.Rotation, target, actor.LocationId,
                1, 0, 0, false, false, actor.EntityId, false, 0, 0, false, 0, 0, false, false, 500f,
                false, false, default, false, false, false, default, WorldSpaceSignature.PROJ, null, null,
                default, true, false, 0f, false, 0f, false, 0, false, false, false, false, false, 1f,
                false, 0, true, null, uint.MaxValue, null, true, actor.EntityId, equipIndex);
            _world.QueueAllInRange(actor.Position, 12288f, MessageTransformer.New<CreateProjectileMessageServer>(item =>
            {
                // FirstOrDefault sends the single angle this projectile was given, or a zero angle
                // when the list is empty.
                item.Angle = projectileAngles.FirstOrDefault();
                item.bPenetratesGeometry = false;
                item.Origin = target;
                item.uiShooterId = actor.EntityId;
                item.uiProjectileId = projFormId;
                item.uiAmmoId = weaponInfo?.AmmoId ?? 0;
                item.uiEquipIndex = equipIndex;
                item.bIgnoreNearCollisions = true;
            }));
            Logging.Write(LogLevel.Debug, "Projectile Spawn at {0}, vel: {1}, forw: {2}, projId {3}",
                target, velocity, forward, projectile.EntityId.ToHex());

            if (weaponProjectileInfo.Type == ProjType.Lobber)
            {
                // Lobbers with no gravity use 1, so a grenade always falls; the scale turns it
                // into units per second squared.
                var gravityAccel = (weaponProjectileInfo.Gravity > 0 ? weaponProjectileInfo.Gravity : 1f)
                    * GrenadeGravityScale;
                // A proximity trigger turns the lobber into a mine: it is simulated for 3 s to
                // find where it settles, then armed there with no fuse.
                if (weaponProjectileInfo.ExplosionProximityTrigger > 0)
                {
                    var restPos = SimulateLobTrajectory(target, velocity, gravityAccel, MineSettleSeconds,
                        actor.LocationId);
                    Logging.Write(LogLevel.Debug, "Mine {0} predicted rest at {1} (dist from actor {2})",
                        projectile.EntityId.ToHex(), restPos, Vector3.Distance(restPos, actor.Position));
                    ArmProximityMine(projectile, actor, weaponInfo, weaponProjectileInfo, restPos, totalDamage, level);
                    return;
                }

                // The landing point is computed once at throw time from a fuse-long flight; the
                // detonation timer does not simulate again, so later movement of actors or
                // geometry does not change where it goes off.
                var fuse = weaponProjectileInfo.ExplosionTimerTrigger > 0
                    ? weaponProjectileInfo.ExplosionTimerTrigger
                    : DefaultGrenadeFuse;
                var landing = SimulateLobTrajectory(target, velocity, gravityAccel, fuse, actor.LocationId);
                Logging.Write(LogLevel.Debug,
                    "Grenade {0} fuse {1}s gravity {2} predicted explosion at {3} (dist from actor {4})",
                    projectile.EntityId.ToHex(), fuse, gravityAccel, landing, Vector3.Distance(landing, actor.Position));
                _world.TimerService.CreateTimer(fuse, _ =>
                {
                    Logging.Write(LogLevel.Information, "Lobber explosion at {0}, dist from actor {1}",
                        landing, Vector3.Distance(landing, actor.Position));
                    DetonateProjectile(projectile, actor, weaponInfo, weaponProjectileInfo, landing, totalDamage, level);
                });
                return;
            }

            if (weaponProjectileInfo.Type == ProjType.Missile)
            {
                // Explosive missiles get at least 48 units of collision radius and inert ones at
                // least 24; a larger PROJ radius wins.
                var collisionRadius = MathF.Max(weaponProjectileInfo.CollisionRadius,
                    weaponProjectileInfo.ExplosionId > 0 ? MissileMinCollisionRadius : 24f);
                // Travel limit: the PROJ range, else speed times lifetime (at least 4 s), else
                // 4096. Example: speed 3000 with no range or lifetime gives 12000.
                var maxDist = weaponProjectileInfo.Range > 0
                    ? weaponProjectileInfo.Range
                    : weaponProjectileInfo.Speed > 0
                        ? weaponProjectileInfo.Speed * MathF.Max(weaponProjectileInfo.Lifetime, 4f)
                        : 4096f;
                // Time limit is the travel time over maxDist plus one second; in the example above
                // 12000 / 3000 + 1 = 5 s, or 50 ticks.
                var flightBudget = weaponProjectileInfo.Speed > 0
                    ? maxDist / weaponProjectileInfo.Speed + 1f
                    : MathF.Max(weaponProjectileInfo.Lifetime, 4f);
                // The locals below are captured by the tick closure and persist between ticks:
                // position, velocity, elapsed time, the exploded flag, any struck actor and the
                // geometry hit later used for structure damage.
                var spawnLocationId = actor.LocationId;
                var missileGravity = weaponProjectileInfo.Gravity * GrenadeGravityScale;
                var missileVel = velocity;
                var missilePos = target;
                var elapsed = 0f;
                var exploded = false;
                Actor struckActor = null;
                Vector3 geomFrom = default;
                Vector3 geomDir = default;
                var geomLen = 0f;

                // Each 0.1 s tick advances one straight segment, tests it against floor, geometry
                // and actors, and keeps whichever contact lies nearest along the segment.
                _world.TimerService.CreateTimer(MissileTickSeconds, id =>
                {
                    // A tick that still fires after contact has ended the flight only removes the
                    // timer.
                    if (exploded)
                    {
                        _world.TimerService.Delete(id);
                        return;
                    }

                    elapsed += MissileTickSeconds;
                    var segStart = missilePos;
                    // Gravity is applied before moving, as in SimulateFlight, but with the coarser
                    // 0.1 s step.
                    missileVel.Z -= missileGravity * MissileTickSeconds;
                    var segEnd = missilePos + missileVel * MissileTickSeconds;
                    missilePos = segEnd;

                    var contact = false;
                    var contactPos = segEnd;
                    var contactKind = "none";
                    var segment = segEnd - segStart;
                    var segLen = segment.Length();
                    var segDir = segLen > 0.0001f ? segment / segLen : Vector3.Zero;
                    var nearest = float.PositiveInfinity;

                    var ground = _world.WorldSim.FindHeight(segEnd, spawnLocationId, false);
                    // Floor contact counts only when the ground height lies between the segment's
                    // end and start heights, so a missile climbing or flying above the terrain
                    // does not touch it.
                    if (!float.IsNaN(ground) && segEnd.Z <= ground && ground <= segStart.Z)
                    {
                        // FloorCrossing gives the fraction of the segment where it meets the
                        // ground; times segLen it becomes the distance compared below. Example: a
                        // segment falling from Z 100 to Z 0 over ground 25 crosses at 0.75.
                        var crossing = FloorCrossing(segStart, segEnd, ground);
                        var crossPoint = segStart + segment * crossing;
                        contactPos = new Vector3(crossPoint.X, crossPoint.Y, ground);
                        nearest = segLen * crossing;
                        contact = true;
                        contactKind = "floor";
                    }

                    if (segLen > 0.0001f)
                    {
                        // Geometry replaces the floor contact only when the ray stops earlier
                        // along the segment; its start, direction and length are kept for
                        // DamageStruckStructure.
                        var geomHit = _world.WorldSim.RayDistance(segStart, spawnLocationId, segDir, segLen);
                        if (geomHit < segLen && geomHit < nearest)
                        {
                            contactPos = segStart + segDir * geomHit;
                            nearest = geomHit;
                            contact = true;
                            contactKind = "geometry";
                            geomFrom = segStart;
                            geomDir = segDir;
                            geomLen = geomHit;
                        }
                    }

                    // The shooter and dead, disabled or other-location actors are skipped, and the
                    // body test uses the shooter-aware radius from ShotHitRadius.
                    foreach (var candidate in _world.ActorManager.GetActors().Concat(_world.ActorManager.GetPeerActors()))
                    {
                        if (ReferenceEquals(candidate, actor) || candidate.IsDead || candidate.Disabled
                            || candidate.LocationId != spawnLocationId
                            || !SegmentHitsActor(segStart, segEnd, candidate,
                                ShotHitRadius(actor, candidate, collisionRadius), out var hitPoint))
                            continue;
                        // The contact is projected onto the segment and compared with the best so
                        // far, so an actor beyond the wall or floor point is ignored; on a tie the
                        // actor wins because only a strictly greater distance is skipped.
                        var along = segLen > 0.0001f ? Vector3.Dot(hitPoint - segStart, segDir) : 0f;
                        if (along > nearest)
                            continue;
                        contactPos = hitPoint;
                        nearest = along;
                        contact = true;
                        struckActor = candidate;
                        contactKind = "actor " + candidate.EntityId.ToHex();
                    }

                    // With no contact the flight ends once the time budget or the distance from
                    // the start runs out; the burst drops to the floor below when there is one,
                    // otherwise it happens in mid-air.
                    if (!contact && (elapsed >= flightBudget || Vector3.Distance(target, segEnd) >= maxDist))
                    {
                        var floor = _world.WorldSim.FindHeight(segEnd, spawnLocationId, false);
                        contactPos = !float.IsNaN(floor) && floor <= segEnd.Z
                            ? new Vector3(segEnd.X, segEnd.Y, floor)
                            : segEnd;
                        contact = true;
                        contactKind = elapsed >= flightBudget ? "flight-expiry" : "maxdist-expiry";
                    }

                    // The entity follows the missile every tick and snaps to the contact point on
                    // the last one.
                    projectile.Position = contact ? contactPos : segEnd;
                    if (!contact)
                        return;

                    // Setting exploded before deleting the timer makes a late tick return early.
                    exploded = true;
                    _world.TimerService.Delete(id);
                    Logging.Write(LogLevel.Debug,
                        "Missile contact ({0}) at {1}, elapsed {2}s, dist {3}, maxDist {4}, gravity {5}",
                        contactKind, contactPos, elapsed, Vector3.Distance(target, contactPos), maxDist, missileGravity);
                    // Spawns the explosion object if the PROJ has one and deletes the projectile
                    // entity.
                    CheckExplosionStateOfProjectile(projectile, actor, weaponProjectileInfo);
                    if (weaponProjectileInfo.ExplosionId > 0)
                    {
                        // An explosive missile deals blast damage around the contact point instead
                        // of a direct hit, even when it struck an actor.
                        DoExplosionDamage(projectile.Position, weaponProjectileInfo, totalDamage, actor,
                            weaponInfo.Objecteffect, level, weaponInfo);
                        _world.AudioRelayManager.TriggerSound(actor, projectile.Position, SoundTypes.Explosion);
                    }
                    else
                    {
                        // Inert missiles register an ignition, then damage the struck actor with
                        // range scaling, or a raidable structure on a geometry hit; floor and
                        // expiry contacts deal no direct damage.
                        TrapDamageHelper.RegisterIgnition(_world, projectile.Position, spawnLocationId);
                        if (struckActor != null)
                            ApplyHit(struckActor, totalDamage, actor, weaponInfo.Objecteffect, weaponInfo,
                                Vector3.Distance(target, contactPos));
                        else if (contactKind == "geometry")
                            DamageStruckStructure(actor, geomFrom, geomDir, geomLen, spawnLocationId, totalDamage,
                                weaponInfo);
                    }

                    // On-hit enchantments run for every contact, with target 0 when no actor was
                    // struck.
                    ApplyOnHitEffects(actor, struckActor?.EntityId ?? 0, projectile.Position, spawnLocationId,
                        onHitEnchantments, totalDamage, level);
                }, true);
                return;
            }

            if (weaponProjectileInfo.Type == ProjType.Beam)
            {
                // Beams resolve at once without a timer: the wall distance, or the range when the
                // ray finds nothing usable, is compared with the first actor along the beam.
                var range = weaponProjectileInfo.Range > 0 ? weaponProjectileInfo.Range : 4096f;
                var radius = weaponProjectileInfo.CollisionRadius > 0 ? weaponProjectileInfo.CollisionRadius : 24f;
                var geomDist = _world.WorldSim.RayDistance(target, actor.LocationId, forward, range);
                // An infinite, NaN or sub-unit result counts as no wall, which also ignores
                // geometry touching the muzzle.
                if (float.IsInfinity(geomDist) || float.IsNaN(geomDist) || geomDist < 1f)
                    geomDist = range;

                var hitActor = FirstActorAlongShot(actor, target, forward, range, radius, out var actorDist);
                // An actor at exactly the wall distance still takes the hit.
                if (hitActor != null && actorDist <= geomDist)
                {
                    ApplyHit(hitActor, totalDamage, actor, weaponInfo.Objecteffect, weaponInfo, actorDist);
                    return;
                }

                if (geomDist < range)
                    DamageStruckStructure(actor, target, forward, geomDist, actor.LocationId, totalDamage, weaponInfo);
                return;
            }

            // Remaining types travel a straight ray: the hit is decided now from wall and actor
            // distances and applied after the time the shot needs to cover that distance.
            var maxRange = weaponProjectileInfo.Range > 0 ? weaponProjectileInfo.Range : 4096f;
            var shotRadius = weaponProjectileInfo.CollisionRadius > 0 ? weaponProjectileInfo.CollisionRadius : 24f;
            var wallDist = _world.WorldSim.RayDistance(target, actor.LocationId, forward, maxRange);
            if (float.IsInfinity(wallDist) || float.IsNaN(wallDist) || wallDist < 1f)
                wallDist = maxRange;
            wallDist = MathF.Min(wallDist, maxRange);

            var candidateActor = FirstActorAlongShot(actor, target, forward, maxRange, shotRadius, out var candidateDist);
            // FirstActorAlongShot returns maxRange when nothing is hit, so hitDist falls to the
            // wall when no actor stands before it. Example: wall at 800, actor at 500, speed 5000
            // gives a hit at 500 after 0.1 s.
            var hitDist = MathF.Min(wallDist, candidateDist);
            var explosionPos = target + forward * hitDist;
            var travelTime = weaponProjectileInfo.Speed > 0 ? hitDist / weaponProjectileInfo.Speed : 0.016f;
            // At least 0.016 s, which is also the delay for speedless projectiles.
            travelTime = MathF.Max(travelTime, 0.016f);
            // Chosen now; the timer checks again whether this actor still stands in the line.
            var capturedHitActor = candidateDist <= wallDist ? candidateActor : null;

            _world.TimerService.CreateTimer(travelTime, timerId =>
            {
                projectile.Position = explosionPos;
                Logging.Write(LogLevel.Information, "Projectile contact at {0}, dist {1}", explosionPos, hitDist);
                CheckExplosionStateOfProjectile(projectile, actor, weaponProjectileInfo);
                if (weaponProjectileInfo.ExplosionId > 0)
                {
                    DoExplosionDamage(projectile.Position, weaponProjectileInfo, totalDamage, actor,
                        weaponInfo.Objecteffect, level, weaponInfo);
                    _world.AudioRelayManager.TriggerSound(actor, projectile.Position, SoundTypes.Explosion);
                }
                else
                {
                    TrapDamageHelper.RegisterIgnition(_world, explosionPos, actor.LocationId);
                    // The target may have died, left or moved out of the line during the flight
                    if (capturedHitActor != null
                        && (capturedHitActor.Disabled || capturedHitActor.IsDead
                            || capturedHitActor.LocationId != actor.LocationId
                            || !SegmentHitsActor(target, explosionPos, capturedHitActor,
                                ShotHitRadius(actor, capturedHitActor, shotRadius), out _)))
                        capturedHitActor = null;

                    // Once the actor is rejected, a wall within range still takes structure
                    // damage, so a shot whose target stepped aside can strike the structure behind
                    // it.
                    if (capturedHitActor != null)
                        ApplyHit(capturedHitActor, totalDamage, actor, weaponInfo.Objecteffect, weaponInfo, hitDist);
                    else if (wallDist < maxRange)
                        DamageStruckStructure(actor, target, forward, wallDist, actor.LocationId, totalDamage,
                            weaponInfo);
                }

                ApplyOnHitEffects(actor, capturedHitActor?.EntityId ?? 0, explosionPos, actor.LocationId,
                    onHitEnchantments, totalDamage, level);
            });
        }

        // AI shots that strike a raidable workshop structure damage it
        private void DamageStruckStructure(Actor shooter, Vector3 from, Vector3 dir, float dist, uint locationId,
            float damage, WeaponAmmoMapModel weaponInfo)
        {
            // Only AI shooters with positive damage and distance can damage structures, and only
            // when a workshop manager exists.
            if (shooter == null || !shooter.IsAI || damage <= 0 || dist <= 0 || _world.WorkshopNetManager == null)
                return;

            // Casts 8 units past the measured distance so the ray reaches the surface the earlier
            // probe stopped at; a hit without an owning form is ignored.
            var hit = _world.WorldSim.Raycast(from, locationId, dir, dist + 8f);
            if (!hit.Hit || hit.OwnerFormId == 0)
                return;

            var structure = _world.ObjectManager.TryGet(hit.OwnerFormId);
            if (!_world.WorkshopNetManager.IsRaidableStructure(structure, locationId))
                return;

            var owner = _world.WorkshopNetManager.GetStructureOwner(structure);
            // The structure must have an owner the shooter is aggressive toward.
            if (owner == null || !shooter.IsAggressiveTo(owner))
                return;

            // Damage is scaled by the weapon's range multiplier at the actual hit distance;
            // without weapon info it is unscaled.
            var dealt = weaponInfo != null
                ? damage * WeaponInfoManager.RangedDamageMultiplier(weaponInfo, hit.Distance)
                : damage;
            _world.ObjectManager.DamageDestructible(shooter.EntityId, structure, dealt, false);
        }

        /// <summary>
        /// Returns the fraction of the segment at which its height reaches ground, clamped to [0,
        /// 1]. Example: from Z 100 to Z 0 over ground 25 gives 0.75. A segment that does not
        /// descend returns 1, its end, and the !(drop &gt; …) form sends a NaN drop there too.
        /// </summary>
        internal static float FloorCrossing(Vector3 from, Vector3 to, float ground)
        {
            var drop = from.Z - to.Z;
            if (!(drop > 0.0001f))
                return 1f;
            return Math.Clamp((from.Z - ground) / drop, 0f, 1f);
        }

        internal static float ShotHitRadius(Actor shooter, Actor candidate, float projectileRadius)
        {
            // Shooters with an AI Babylon component widen the hit radius by the target's body
            // half-width; other shooters use the projectile radius alone.
            if (shooter?.AI?.Babylon == null || candidate == null)
                return projectileRadius;
            return projectileRadius + candidate.BodyHitHalfWidth();
        }

        private static bool SegmentHitsActor(Vector3 p0, Vector3 p1, Actor actor, float radius, out Vector3 contact)
        {
            // The actor is a vertical line from its feet up to its standing height, and the shot
            // hits when it passes within radius of that line.
            return SegmentHitsBody(p0, p1, actor.Position, actor.StandingHeight(), radius, out contact);
        }

        internal static bool SegmentHitsBody(Vector3 p0, Vector3 p1, Vector3 feet, float height, float radius,
            out Vector3 contact)
        {
            // The contact returned is the point on the shot segment nearest the body line.
            return SegmentSegmentDistance(p0, p1, feet, feet + new Vector3(0, 0, height), out contact) <= radius;
        }

        /// <summary>
        /// Closest points between two segments, written as p1 + s·d1 and q1 + t·d2 with s and t in
        /// [0, 1]. Segments with squared length up to 1e-6 are treated as points, and nearly
        /// parallel ones take s = 0 before t is solved.
        /// </summary>
        private static float SegmentSegmentDistance(Vector3 p1, Vector3 p2, Vector3 q1, Vector3 q2,
            out Vector3 closestOnP)
        {
            var d1 = p2 - p1;
            var d2 = q2 - q1;
            var r = p1 - q1;
            var lenSq1 = Vector3.Dot(d1, d1);
            var lenSq2 = Vector3.Dot(d2, d2);
            var f = Vector3.Dot(d2, r);

            // Both segments are points, so the plain point distance is returned.
            if (lenSq1 <= 1e-6f && lenSq2 <= 1e-6f)
            {
                closestOnP = p1;
                return Vector3.Distance(p1, q1);
            }

            float s, t;
            if (lenSq1 <= 1e-6f)
            {
                s = 0f;
                t = Math.Clamp(f / lenSq2, 0f, 1f);
            }
            else
            {
                var c = Vector3.Dot(d1, r);
                if (lenSq2 <= 1e-6f)
                {
                    t = 0f;
                    s = Math.Clamp(-c / lenSq1, 0f, 1f);
                }
                else
                {
                    var b = Vector3.Dot(d1, d2);
                    var denom = lenSq1 * lenSq2 - b * b;
                    s = denom > 1e-6f ? Math.Clamp((b * f - c * lenSq2) / denom, 0f, 1f) : 0f;
                    // t is solved for the chosen s; when it falls outside [0, 1] it is clamped and
                    // s recomputed against the clamped end, which yields the true closest pair for
                    // segments rather than infinite lines.
                    t = (b * s + f) / lenSq2;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Math.Clamp(-c / lenSq1, 0f, 1f);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Math.Clamp((b - c) / lenSq1, 0f, 1f);
                    }
                }
            }

            closestOnP = p1 + d1 * s;
            return Vector3.Distance(closestOnP, q1 + d2 * t);
        }

        /// <summary>
        /// Binds SimulateLob to the world's height lookup and solid-geometry test for the given
        /// location.
        /// </summary>
        private Vector3 SimulateLobTrajectory(Vector3 pos, Vector3 velocity, float gravityAccel, float fuseTime,
            uint locationId)
        {
            return SimulateLob(pos, velocity, gravityAccel, fuseTime,
                p => _world.WorldSim.FindHeight(p, locationId, false),
                (from, to) => !_world.WorldSim.PathBlockedBySolid(from, locationId, to));
        }

        /// <summary>
        /// Like SimulateFlight, but a step that passes downward through the ground stops there with
        /// its height set to the ground. If the fuse runs out first, a projectile still above known
        /// ground is dropped onto it. Example: a grenade at Z 300 over ground 200 when the fuse
        /// ends is placed at Z 200.
        /// </summary>
        public static Vector3 SimulateLob(Vector3 pos, Vector3 velocity, float gravityAccel, float fuseTime,
            Func<Vector3, float> groundHeight, Func<Vector3, Vector3, bool> pathClear = null)
        {
            var remaining = fuseTime;
            while (remaining > 0)
            {
                var step = MathF.Min(0.05f, remaining);
                remaining -= step;
                velocity.Z -= gravityAccel * step;
                var next = pos + velocity * step;
                // A blocked path returns the last clear point without any ground snapping.
                if (pathClear != null && !pathClear(pos, next))
                    return pos;
                var ground = groundHeight(next);
                if (!float.IsNaN(ground) && next.Z <= ground && ground <= pos.Z)
                {
                    next.Z = ground;
                    return next;
                }
                pos = next;
            }

            // A NaN height means no ground data, and the airborne position is kept.
            var restGround = groundHeight(pos);
            if (!float.IsNaN(restGround) && restGround <= pos.Z)
                pos.Z = restGround;
            return pos;
        }

        /// <summary>
        /// Places the mine at its rest point, lists it as armed and starts a 0.25 s poll. After
        /// armTime a hostile actor within the proximity trigger, or any actor when triggerAnyActor
        /// is set, sets it off; after lifetime it detonates regardless. Detonation and Disarm both
        /// set ended, which makes the next poll delete its timer.
        /// </summary>
        private void ArmProximityMine(TesObject projectile, Actor owner, WeaponAmmoMapModel weaponInfo,
            ProjectileExplSoundMapModel proj, Vector3 restPos, float totalDamage, int level = 0,
            bool triggerAnyActor = false)
        {
            projectile.Position = restPos;
            var proximity = proj.ExplosionProximityTrigger;
            var lifetime = proj.Lifetime > 0 ? proj.Lifetime : DefaultMineLifetime;
            var armTime = proj.ExplosionTimerTrigger > 0 ? proj.ExplosionTimerTrigger : DefaultMineArmSeconds;
            var elapsed = 0f;
            var ended = false;
            var entry = new ArmedMine
            {
                OwnerEntityId = owner?.EntityId ?? 0,
                Position = restPos,
                ReturnFormId = weaponInfo?.FormID ?? 0,
                Disarm = () =>
                {
                    ended = true;
                    projectile.Delete(null, false);
                },
            };
            lock (_armedMines)
            {
                _armedMines.Add(entry);
            }

            Logging.Write(LogLevel.Information, "Mine armed at {0}, proximity {1}, armTime {2}, lifetime {3}",
                restPos, proximity, armTime, lifetime);
            _world.TimerService.CreateTimer(MinePollInterval, id =>
            {
                if (ended)
                {
                    _world.TimerService.Delete(id);
                    return;
                }

                elapsed += MinePollInterval;
                // && binds tighter than ||, so the lifetime check ignores arming. Example: with
                // armTime 1.5 the first possible proximity trip is on the sixth poll, and the 120
                // s default lifetime detonates on poll 480.
                if (elapsed >= armTime && EnemyWithin(owner, restPos, proximity, projectile.LocationId, triggerAnyActor)
                    || elapsed >= lifetime)
                {
                    // The entry leaves the armed list before the blast, so it can no longer be
                    // found for disarming.
                    ended = true;
                    _world.TimerService.Delete(id);
                    lock (_armedMines)
                    {
                        _armedMines.Remove(entry);
                    }
                    DetonateProjectile(projectile, owner, weaponInfo, proj, restPos, totalDamage, level);
                }
            }, true);
        }

        /// <summary>
        /// True for the first living actor in the location within range, other than the owner, that
        /// qualifies: any such actor when triggerAnyActor is set, otherwise one hostile to the
        /// owner or one the owner is hostile to. An ownerless mine without triggerAnyActor never
        /// trips this way and only expires.
        /// </summary>
        private bool EnemyWithin(Actor owner, Vector3 pos, float range, uint locationId, bool triggerAnyActor)
        {
            foreach (var candidate in _world.ActorManager.GetActors().Concat(_world.ActorManager.GetPeerActors()))
            {
                if (candidate == null || ReferenceEquals(candidate, owner) || candidate.IsDead
                    || candidate.LocationId != locationId || Vector3.Distance(pos, candidate.Position) > range)
                    continue;
                if (triggerAnyActor
                    || owner != null && (owner.IsAggressiveTo(candidate) || candidate.IsAggressiveTo(owner)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Final blast for grenades and mines: notifies the storyteller when owner and weapon are
        /// both known, runs the scripted barrage for one weapon form, moves the projectile to the
        /// blast point, spawns the explosion and deletes the projectile, then deals damage and
        /// plays the sound.
        /// </summary>
        private void DetonateProjectile(TesObject projectile, Actor owner, WeaponAmmoMapModel weaponInfo,
            ProjectileExplSoundMapModel proj, Vector3 pos, float totalDamage, int level = 0)
        {
            if (owner != null && weaponInfo != null)
                _world.StoryTellers?.NotifyProjectileImpact(owner, weaponInfo.FormID, pos, owner.LocationId);

            if (weaponInfo != null && weaponInfo.FormID == 1237706)
                ArtilleryReferenceScript.FireBarrageAt(_world, pos, owner?.LocationId ?? projectile.LocationId,
                    owner?.EntityId ?? 0);

            projectile.Position = pos;
            CheckExplosionStateOfProjectile(projectile, owner, proj);
            // With an owner the damage uses the owner's location; without one the projectile's
            // location is passed, so the blast still lands and registers an ignition.
            DoExplosionDamage(pos, proj, totalDamage, owner, weaponInfo?.Objecteffect ?? 0, level, weaponInfo,
                owner != null ? null : projectile.LocationId);
            _world.AudioRelayManager.TriggerSound(owner, pos, SoundTypes.Explosion);
        }

        private static float BlastRadius(ProjectileExplSoundMapModel proj)
        {
            // 128 units when the explosion gives no radius.
            return proj.ExplosionRadius > 0 ? proj.ExplosionRadius : 128f;
        }

        /// <summary>
        /// Damages every living actor and destructible inside the blast. The outer radius is the
        /// explosion radius scaled by the originator's perks for this weapon, the inner radius is
        /// capped at it, and damage is max(base, curve) plus the weapon share, reduced by linear
        /// falloff between the two radii.
        /// </summary>
        private void DoExplosionDamage(Vector3 position, ProjectileExplSoundMapModel proj, float weaponDamage,
            Actor originator, uint objecteffect = 0, int level = 0, WeaponAmmoMapModel weaponInfo = null,
            uint? locationOverride = null)
        {
            var outerRadius = BlastRadius(proj);
            var perks = originator?.CombatPerks;
            if (perks != null)
                outerRadius *= perks.ExplosionRadiusMultiplier(weaponInfo?.FormID ?? 0);
            var innerRadius = proj.ExplosionInnerRadius > 0 ? MathF.Min(proj.ExplosionInnerRadius, outerRadius) : 0f;
            var curveDamage = ExplosionCurveBonus(proj, level);
            var damage = BlastDamage(proj, weaponDamage, curveDamage);
            // Location comes from the explicit override, else the originator, else 0.
            var locationId = locationOverride ?? originator?.LocationId ?? 0;

            // An ignition needs a real location, so it is skipped when neither an originator nor
            // an override provides one.
            if (originator != null || locationOverride.HasValue)
                TrapDamageHelper.RegisterIgnition(_world, position, locationId);

            Logging.Write(LogLevel.Information,
                "Explosion dmg {0} = max(explBase {1}, curve {4}@lvl {5}) + weap {2}*mult {3} (radius {6}/{7})",
                damage, proj.ExplosionDamage, weaponDamage, proj.BaseWeapDmgMult, curveDamage, level, innerRadius,
                outerRadius);

            foreach (var target in GetAllActorsWithinRange(position, outerRadius, locationId))
            {
                // Actors behind solid geometry are spared; the line runs from 16 units above the
                // blast to the target's torso.
                if (_world.WorldSim.PathBlockedBySolid(position + Vector3.UnitZ * 16f, locationId,
                        target.Position + Vector3.UnitZ * target.TorsoOffset()))
                    continue;
                var falloff = BlastFalloff(Vector3.Distance(target.Position, position), innerRadius, outerRadius);
                // Explosion hits report feedback, get no ranged multiplier because no shot
                // distance is passed, and are typed physical only when there is no weapon.
                ApplyHit(target, damage * falloff, originator, objecteffect, weaponInfo, null, true,
                    weaponInfo == null ? ArmorInfoManager.DamageTypePhysical : 0u, true);
            }

            var originatorId = originator?.EntityId ?? 0;
            // Destructibles take the same falloff but no line-of-sight test.
            foreach (var destructible in _world.ObjectManager.DestructiblesInBlast(position, locationId, outerRadius, false))
            {
                var falloff = BlastFalloff(Vector3.Distance(destructible.Position, position), innerRadius, outerRadius);
                _world.ObjectManager.DamageDestructible(originatorId, destructible, damage * falloff, false);
            }
        }

        /// <summary>
        /// Linear falloff from full damage at inner to none at outer. Example: inner 64, outer 256
        /// and distance 160 give 1 − 96/192 = 0.5. When outer ≤ inner every distance inside the
        /// blast takes full damage.
        /// </summary>
        internal static float BlastFalloff(float distance, float inner, float outer)
        {
            if (distance <= inner || outer <= inner)
                return 1f;
            return Math.Clamp(1f - (distance - inner) / (outer - inner), 0f, 1f);
        }

        /// <summary>
        /// Scores a blast the client reported against one target with the same radius, curve and
        /// damage rules as DoExplosionDamage but no line-of-sight test. The first 48 units of
        /// separation are forgiven: a centre 100 units from the target counts as 52. A null proj
        /// returns 0.
        /// </summary>
        public float ClientBlastDamage(ProjectileExplSoundMapModel proj, float weaponDamage, int level,
            Actor originator, WeaponAmmoMapModel weaponInfo, Vector3 blastPos, Vector3 targetPos)
        {
            if (proj == null)
                return 0f;

            var outerRadius = BlastRadius(proj);
            var perks = originator?.CombatPerks;
            if (perks != null)
                outerRadius *= perks.ExplosionRadiusMultiplier(weaponInfo?.FormID ?? 0);
            var innerRadius = proj.ExplosionInnerRadius > 0 ? MathF.Min(proj.ExplosionInnerRadius, outerRadius) : 0f;
            var curveDamage = ExplosionCurveBonus(proj, level);
            var damage = BlastDamage(proj, weaponDamage, curveDamage);
            var distance = MathF.Max(0f, Vector3.Distance(targetPos, blastPos) - ClientBlastPositionSlack);
            var dealt = damage * BlastFalloff(distance, innerRadius, outerRadius);
            Logging.Write(LogLevel.Information,
                "Client blast dmg {0:0.#} = {1:0.#} x falloff (dist {2:0} radius {3}/{4}, curve {5}@lvl {6})",
                dealt, damage, distance, innerRadius, outerRadius, curveDamage, level);
            return dealt;
        }

        /// <summary>
        /// Example: base 50, curve 80, weapon damage 40 and multiplier 0.5 give max(50, 80) + 20 =
        /// 100; a negative sum is raised to 0.
        /// </summary>
        internal static float BlastDamage(ProjectileExplSoundMapModel explosion, float weaponDamage, float curveDamage)
        {
            return MathF.Max(0f, MathF.Max(explosion.ExplosionDamage, curveDamage)
                + weaponDamage * explosion.BaseWeapDmgMult);
        }

        /// <summary>
        /// Reads the explosion's damage curve at level; returns 0 when there is no curve or it is
        /// empty.
        /// </summary>
        private float ExplosionCurveBonus(ProjectileExplSoundMapModel proj, int level)
        {
            if (proj.ExplosionDamageCurve == 0)
                return 0f;
            var curveTable = _world.FetchCurveTable(proj.ExplosionDamageCurve);
            if (curveTable?.curve == null || curveTable.curve.Count == 0)
                return 0f;
            // Levels below the curve's first non-zero point are raised to it, so level 0 still
            // reads a damaging value.
            var effectiveLevel = MathF.Max(level, curveTable.FirstNonZeroLevel());
            return (float)curveTable.GetInterpolatedPointForLevel(effectiveLevel);
        }

        /// <summary>
        /// Deals damage to one actor, scaling it by the weapon's range multiplier only for AI
        /// attackers with a known shot distance, then applies the object effect enchantment when
        /// one is given.
        /// </summary>
        private void ApplyHit(Actor target, float dmg, Actor originator, uint objecteffect,
            WeaponAmmoMapModel weaponInfo = null, float? shotDistance = null, bool reportDamage = false,
            uint damageType = 0, bool isExplosion = false)
        {
            if (originator?.IsAI == true && shotDistance.HasValue)
                dmg *= WeaponInfoManager.RangedDamageMultiplier(weaponInfo, shotDistance.Value);

            // HP is read before and after, so the feedback reports what the target actually lost,
            // never negative, rather than the damage requested.
            var hpBefore = reportDamage ? target.GetCurrentHP() : 0f;
            target.ApplyDamage(dmg, originator, 0f, 1, false, weaponInfo, damageType, null, false, isExplosion);
            if (reportDamage)
                _world.Combat?.SendHitFeedback(target, MathF.Max(0f, hpBefore - target.GetCurrentHP()),
                    originator?.EntityId ?? 0, 1);
            if (objecteffect != 0)
                _world.PerkHandler.ApplyMagicEffectsFromENCH(target, objecteffect, originator);
        }

        /// <summary>
        /// Spawns the projectile's explosion object and hazard at its current position when it has
        /// an explosion, and deletes the projectile entity in every case, so callers set the
        /// position first and do not use the object afterwards.
        /// </summary>
        private void CheckExplosionStateOfProjectile(TesObject projectile, Actor sourceActor,
            ProjectileExplSoundMapModel weaponProjectileInfo)
        {
            if (weaponProjectileInfo.ExplosionId > 0)
            {
                var explosionId = _world.PoolService.GetFreeID(PoolTypes.ENTITY);
                _world.ObjectManager.CreateAndSpawnObject(explosionId, weaponProjectileInfo.ExplosionId,
                    weaponProjectileInfo.ExplosionId, 1f, projectile.Rotation, projectile.Position,
                    projectile.LocationId,
                    1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f,
                    false, false, default, false, false, false, default, WorldSpaceSignature.EXPL, null, null,
                    default, true, false, 0f, false, 0f, false, 0, false, false, false, false, false, 1f,
                    false, 0, false, null, uint.MaxValue, null, false, 0, uint.MaxValue);
                Logging.Write(LogLevel.Information, "Creating explosion : {0}", explosionId.ToString());
                SpawnExplosionHazard(weaponProjectileInfo.ExplosionId, projectile.Position, projectile.LocationId,
                    sourceActor);
            }
            projectile.Delete(null, false);
        }

        // Spawns the object an explosion leaves behind, such as a lingering hazard
        private void SpawnExplosionHazard(uint explosionFormId, Vector3 position, uint locationId, Actor owner)
        {
            // The explosion's placed object decides the follow-up; with none, nothing is spawned.
            var placedId = _world.DataService.Get<EXPL>(explosionFormId)?.Data?.Placedobject ?? 0;
            if (placedId == 0)
                return;

            var signature = _world.DataService.GetSignatureByFormID(placedId)?.Signature;
            if (signature == WorldSpaceSignature.HAZD)
            {
                // Hazards are triggered through the cell manager with the owner credited.
                _world.CellManager.TriggerHazard(placedId, position, locationId, owner?.EntityId ?? 0);
                Logging.Write(LogLevel.Information, "Explosion {0} spawned placed hazard {1} at {2}",
                    explosionFormId.ToHex(), placedId.ToHex(), position);
                return;
            }

            // One specific activator form is spawned as an object owned by the blast's owner, and
            // only when there is an owner; other placed object types are only logged.
            if (signature == WorldSpaceSignature.ACTI && placedId == 4522852 && owner != null)
            {
                _world.ObjectManager.CreateAndSpawnObject(_world.PoolService.GetFreeID(PoolTypes.ENTITY),
                    placedId, placedId, 1f, Vector3.Zero, position, locationId,
                    1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f,
                    false, false, default, false, false, false, default, WorldSpaceSignature.ACTI, null, null,
                    default, true, false, 0f, false, 0f, false, 0, false, false, false, false, false, 1f,
                    false, 0, false, null, uint.MaxValue, null, false, 0, uint.MaxValue).InstanceOwner = owner.EntityId;
                return;
            }

            Logging.Write(LogLevel.Information,
                "Explosion {0} placed object {1} is {2}, not a HAZD (no lingering fire spawned)",
                explosionFormId.ToHex(), placedId.ToHex(), signature);
        }

        /// <summary>
        /// Returns the actor whose contact lies nearest along the shot and its distance in hitDist,
        /// or null with hitDist left at maxDist. Contacts at or behind the origin are ignored, and
        /// forward must be unit length for along to be a distance.
        /// </summary>
        private Actor FirstActorAlongShot(Actor shooter, Vector3 origin, Vector3 forward, float maxDist, float radius,
            out float hitDist)
        {
            hitDist = maxDist;
            Actor nearest = null;
            var end = origin + forward * maxDist;
            foreach (var candidate in _world.ActorManager.GetActors().Concat(_world.ActorManager.GetPeerActors()))
            {
                if (ReferenceEquals(candidate, shooter) || candidate.Disabled || candidate.IsDead
                    || candidate.LocationId != shooter.LocationId
                    || !SegmentHitsActor(origin, end, candidate, ShotHitRadius(shooter, candidate, radius),
                        out var contact))
                    continue;
                var along = Vector3.Dot(contact - origin, forward);
                if (along <= 0f || along >= hitDist)
                    continue;
                hitDist = along;
                nearest = candidate;
            }
            return nearest;
        }

        /// <summary>
        /// Matches living, enabled actors in the location within the radius, comparing squared
        /// distances, and drops entries that share an entity id across the concatenated local and
        /// peer lists.
        /// </summary>
        private List<Actor> GetAllActorsWithinRange(Vector3 position, float collisionRadius, uint location)
        {
            return _world.ActorManager.GetActors().Concat(_world.ActorManager.GetPeerActors())
                .Where(actor => actor != null && !actor.Disabled && !actor.IsDead && actor.LocationId == location
                    && Vector3.DistanceSquared(actor.Position, position) <= collisionRadius * collisionRadius)
                .DistinctBy(actor => actor.EntityId)
                .ToList();
        }
    }
}
