/*
 * Turns client combat reports into server-side damage: reloads, hit events, batches of actor hits,
 * destructible hits and the client's FirePoints queue of shots. Each public handler resolves the
 * weapon from the session's inventory and computes damage through WeaponInfo. Damage then goes
 * through CheckHit, which dispatches to NPC actors, peer players or world objects and reports the
 * health damage applied. Explosions are grouped per detonation in a shared, locked list of recent
 * blasts, so repeated reports of one blast damage each destructible once. Shot resolution casts a
 * segment against the bodies of living actors in the shooter's location and drops hits blocked by
 * world solids; results are broadcast to all clients as PerformHitsOnActors messages.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Helpers;
using Server76.Logic.WorldSpaceSim;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Holds no combat state of its own apart from the recent-blast list; every service is read
    /// through the shared world state on each access.
    /// </summary>
    public class CombatManager
    {
        /// <summary>
        /// The single source for every service property below, so the manager always uses whatever
        /// the world state currently exposes.
        /// </summary>
        private readonly WorldStateService world;

        /// <summary>
        /// Used twice: as the radius within which two blast reports from one shooter count as the
        /// same detonation, and as the body radius passed to SegmentHitsBody when testing shots
        /// against actors.
        /// </summary>
        private const float ClientBlastMatchDistance = 96f;
        /// <summary>
        /// A recorded blast expires this many milliseconds after its first report; later reports
        /// near the same spot start a new blast.
        /// </summary>
        private const long ClientBlastMatchMs = 2000;
        /// <summary>
        /// Critical multiplier used by ApplyVatsHit when no weapon model is supplied, so a critical
        /// hit of 40 becomes 80.
        /// </summary>
        private const float DefaultCriticalDamageMultiplier = 2.0f;
        /// <summary>
        /// Length of the hitscan segment and the starting best distance, so candidates or solids
        /// beyond it are never chosen.
        /// </summary>
        private const float DefaultHitscanRange = 60000f;
        /// <summary>
        /// Added to the shooter's z position to get the eye point from which client aim points are
        /// traced.
        /// </summary>
        private const float FirePointEyeHeight = 120f;
        /// <summary>
        /// Extends the fire-point ray past the aim point, so a body just behind the reported point
        /// can still be struck.
        /// </summary>
        private const float FirePointRangeSlack = 150f;

        /// <summary>
        /// Pass-through accessors; each read goes back to the world state rather than caching a
        /// reference.
        /// </summary>
        private ESMDataService DataService => world.DataService;
        private NetworkQueueManager QueueService => world.QueueService;
        private InventorySystem Inventories => world.Inventories;
        private ObjectManager ObjectManager => world.ObjectManager;
        private ActorManager ActorManager => world.ActorManager;
        private WeaponInfoManager WeaponInfo => world.WeaponInfo;
        private PerkHandler PerkHandler => world.PerkHandler;
        private ProjectileManager Projectiles => world.Projectiles;
        private WorldSpaceSim.WorldSim WorldSim => world.WorldSim;
        private uint Timestamp => world.Timestamp;

        /// <summary>
        /// Shared between calls and guarded by locking the list itself; entries are pruned by age
        /// on each blast report.
        /// </summary>
        private readonly List<ClientBlast> recentClientBlasts = new();

        public CombatManager(WorldStateService worldStateService)
        {
            world = worldStateService;
        }

        /// <summary>
        /// Stores the latest client projectile snapshot on the actor, lets the actor process it,
        /// then fires any new FirePoints entries through ResolveClientFirePoints.
        /// </summary>
        public void ProcessProjectile(AccountSession session, ClientAuthProjectileComponent projectileComponent)
        {
            session.ActiveActor.UpdateComponent<ClientAuthProjectileComponent>(item =>
            {
                item.ProjectileComponent = projectileComponent.ProjectileComponent;
            });

            session.ActiveActor.ProcessProjectile(projectileComponent);
            // Logging is limited to snapshots that carry fire counts, so idle snapshots do not
            // flood the debug log.
            if (projectileComponent.ProjectileComponent.FireCountsQueueLength > 0)
            {
                Logging.Write(LogLevel.DEBUG, "Projectile Client: Vats: {0}, FireCounts: {1}, FirePts: {2}, Steady: {3}, VatsCrit: {4}, VatsTarget: {5}",
                    projectileComponent.ProjectileComponent.InVATS,
                    projectileComponent.ProjectileComponent.FireCountsQueueLength,
                    projectileComponent.ProjectileComponent.FirePointsQueueLength,
                    projectileComponent.ProjectileComponent.SteadyAim,
                    projectileComponent.ProjectileComponent.VATSCriticalActive,
                    projectileComponent.ProjectileComponent.VatsTargetId);
            }
            // Runs after the actor has processed the snapshot; the fire-point cursor lives on the
            // actor, so repeated snapshots only fire entries past it.
            ResolveClientFirePoints(session, projectileComponent.ProjectileComponent);
        }

        /// <summary>
        /// Tops up the equipped weapon's magazine from the matching ammo stack; the requested equip
        /// index is only logged, the equipped weapon is what gets reloaded.
        /// </summary>
        public void RequestReloadWeapon(AccountSession session, RequestReloadWeapon msg)
        {
            Logging.Write(LogLevel.DEBUG, "Session {0} is reloading weapon {1}", session.SessionId, msg.equipIndex.ToString());
            // Both the inventory item and its weapon model are needed: the item carries the ammo
            // extra data, the model the clip size and ammo type.
            var (weapon, weap) = session.ActiveActor.Inventory.GetEquippedWeapon();
            if (weapon == null || weap == null)
            {
                return;
            }

            // A clip size of zero or below is treated as one round so the full-magazine test and
            // subtraction stay meaningful.
            uint clip = (uint)Math.Max(1, weap.ClipSize);
            var ammoExtra = weapon.ExtraDataList.OfType<ExtraDataAmmo>().FirstOrDefault();
            // A weapon with no ammo extra data is treated as empty.
            uint currentClip = ammoExtra?.AmmoCount ?? 0;
            // A full magazine makes the reload a no-op, which also keeps the unsigned subtraction
            // below from wrapping.
            if (currentClip >= clip)
            {
                Logging.Write(LogLevel.DEBUG, "Reload weapon {0}: magazine already full ({1}/{2})",
                    weap.FormID.ToHex(), currentClip, clip);
                return;
            }

            // Example: clip 30 with 12 loaded gives needed 18; with 10 rounds in reserve, pulled
            // is 10 and the new count is 22/30.
            uint needed = clip - currentClip;
            uint ammoFormId = weap.AmmoId;
            // The stack is looked up only when the weapon has an ammo type; zero means none.
            var ammoStack = ammoFormId != 0 ? session.ActiveActor.Inventory.GetItem(ammoFormId) : null;

            // The magazine is topped up from the weapon's ammo stack in the inventory.
            uint pulled;
            if (ammoFormId == 0)
            {
                // Weapons without an ammo type get a full magazine.
                pulled = needed;
            }
            else if (ammoStack == null || ammoStack.Count == 0)
            {
                // No reserve means nothing changes, and the equality check below returns without
                // sending an update.
                pulled = 0;
            }
            else
            {
                // Never takes more than the stack holds or than the magazine can accept.
                pulled = Math.Min(needed, ammoStack.Count);
                // Removes the pulled rounds from the reserve stack before the magazine is written.
                Inventories.ConsumePredicted(session.ActiveActor.EntityId, ammoStack, pulled);
            }

            uint newClip = currentClip + pulled;
            Logging.Write(LogLevel.DEBUG, "Reload weapon {0}: {1}->{2}/{3} rounds (pulled {4} from reserve {5})",
                weap.FormID.ToHex(), currentClip, newClip, clip, pulled, ammoFormId.ToHex());

            // Skips the inventory update when nothing was loaded, for example with an empty
            // reserve.
            if (newClip == currentClip)
            {
                return;
            }

            // The ammo extra data is created on first reload so later reads at the top of this
            // method find it.
            if (ammoExtra == null)
            {
                weapon.ExtraDataList.Add(new ExtraDataAmmo { ExtraDataType = ExtraData.Ammo, AmmoCount = newClip });
            }
            else
            {
                ammoExtra.AmmoCount = newClip;
            }

            // The changed weapon item is pushed as an inventory change first, then the actor's
            // weapon ammo reference is refreshed.
            session.ActiveActor.Inventory.ItemUpdate(weapon, LargeDataInventoryUpdate.OperationTypes.Change);
            Inventories.UpdateWeaponAmmoRef(session.ActiveActor.EntityId);
        }

        /// <summary>
        /// Resolve a destructible (bushes, rocks, barrels, explosives, ...). The client
        /// addresses these by runtime TESObjectREFR instance id, so the Objects-table PK
        /// usually misses; fall back to a base-object (FormID) lookup by creating a
        /// runtime object on first hit.
        /// </summary>
        private TesObject? ResolveDestructibleTarget(uint targetEntityId)
        {
            // Objects already tracked by the object manager are returned directly.
            var obj = ObjectManager[targetEntityId];
            if (obj != null) return obj;

            // Tries the id as a base FormID first and then as a reference id, taking the first
            // reference match.
            var ws = DataService.QueryByFormID(targetEntityId)
                     ?? DataService.QueryByRefrId(targetEntityId).FirstOrDefault();
            // Ids unknown to both tables cannot be damaged and are ignored by callers.
            if (ws == null) return null;
            Logging.Write(LogLevel.DEBUG, "Destructable {0} HIT - ReferenceformID {1}", ws.FormID, ws.referenceFormID);
            // A runtime object is created from the world-space record, carrying its reference
            // FormID.
            obj = ObjectManager.TrackObject(ws.FormID, referenceFormID: ws.referenceFormID);
            // Position and location are filled from the record only when the tracked object has no
            // position yet, so an already placed object keeps its values.
            if (obj != null && obj.Position == System.Numerics.Vector3.Zero)
            {
                obj.Position = ws.GetPosition();
                // Records with no location id fall back to the Appalachia worldspace.
                if (obj.LocationId == 0) obj.LocationId = ws.locationId != 0 ? ws.locationId : WorldStateService.Appalachia;
            }
            return obj;
        }

        /// <summary>
        /// A blast already applied for a shooter, kept for a short time so that repeated
        /// reports of the same detonation damage each object only once.
        /// </summary>
        private sealed class ClientBlast { public uint Shooter; public Vector3 Position; public long Tick; public readonly HashSet<uint> Damaged = new(); }

        /// <summary>
        /// Handles client reports of hits on destructibles; explosive weapons go through the blast
        /// path, everything else takes a fixed amount of damage per distinct target.
        /// </summary>
        public void RequestDamageDestructible(AccountSession session, RequestDamageDestructibleObject msg)
        {
            Logging.Write(LogLevel.DEBUG, "Session {0} shot at destructible(s); {1}", session.SessionId,
                string.Join(",", msg.Targets.Select(item => item.EntityId.ToHex())));

            // The weapon is looked up by its server id in the shooter's inventory; a missing item
            // leaves weap null and forces the direct-hit path.
            var weapon = session?.ActiveActor?.Inventory?.GetItem(msg.uiWeaponServerID);
            var weap = weapon != null ? WeaponInfo.GetWeapon(weapon.ItemFormID) : null;
            // A zero explosion position is the signal that no blast location was reported.
            var blastPos = new Vector3(msg.ExplosionPosition.X, msg.ExplosionPosition.Y, msg.ExplosionPosition.Z);

            // Explosive weapons: damage everything in the blast radius once per detonation.
            var sendingClientExplosionID = weap?.ProjectileInfo?.ExplosionId;
            // All four conditions must hold for blast handling; the method returns afterwards, so
            // reported targets are damaged only through the blast logic.
            if (weap != null && sendingClientExplosionID != null && sendingClientExplosionID.Value != 0 && blastPos != Vector3.Zero)
            {
                // The null-forgiving operators rely on the conditions just checked: weap non-null
                // implies weapon was found.
                ApplyClientBlastToDestructibles(session!, weapon!, weap, blastPos, msg.Targets.Select(t => t.EntityId));
                return;
            }

            // Remembers the previous target so an id repeated next to itself is skipped.
            uint lastDestructible = 0;
            if (msg.Targets.Count > 0)
            {
                // Non-explosive hits on destructibles do 50 damage regardless of the weapon used.
                const int directHeroSpellDamage = 50;
                // Distinct drops duplicate ids, so one report cannot damage the same object twice.
                foreach (var target in msg.Targets.Select(item => item.EntityId).Distinct())
                {
                    // A zero id is never a valid target.
                    if (target == 0 || target == lastDestructible) continue;
                    // Ids that resolve to no object are skipped silently.
                    var obj = ResolveDestructibleTarget(target);
                    if (obj != null)
                    {
                        ObjectManager.DamageDestructible(session.ActiveActor.EntityId, obj, directHeroSpellDamage);
                    }
                    lastDestructible = target;
                }
            }
        }

        /// <summary>
        /// Apply a client-reported blast: the first report of a blast (same shooter, nearby
        /// position, recent) damages every destructible in the explosion radius with falloff;
        /// reported targets are damaged too. Each object is damaged at most once per blast.
        /// </summary>
        private void ApplyClientBlastToDestructibles(AccountSession session, InventoryItemNetworkData weapon, WeaponAmmoMapModel weap, Vector3 blastPos, IEnumerable<uint>? reportedTargets = null)
        {
            // Guard: without an actor, a projectile with an explosion or a blast position there is
            // nothing to apply.
            var actor = session?.ActiveActor;
            var proj = weap?.ProjectileInfo;
            if (actor == null || proj == null || proj.ExplosionId == 0 || blastPos == Vector3.Zero) return;

            // Milliseconds since system start; used only for the blast age comparisons below.
            long now = Environment.TickCount64;
            bool firstBlast = false;
            ClientBlast? blast;
            // The lock makes prune, match and insert one step, so two concurrent reports of one
            // detonation cannot both become the first report.
            lock (recentClientBlasts)
            {
                // Drops blasts older than 2000 ms before matching, so a stale blast cannot absorb
                // a new detonation.
                recentClientBlasts.RemoveAll(b => now - b.Tick > ClientBlastMatchMs);
                // Example: a blast recorded at (0,0,0) matches a report from the same shooter at
                // (50,50,0), about 70.7 units away, but not one at (100,0,0).
                blast = recentClientBlasts.FirstOrDefault(b => b.Shooter == actor.EntityId && Vector3.Distance(b.Position, blastPos) <= ClientBlastMatchDistance);
                if (blast == null)
                {
                    blast = new ClientBlast { Shooter = actor.EntityId, Position = blastPos, Tick = now };
                    recentClientBlasts.Add(blast);
                    // Only the report that creates the blast record performs the radius sweep.
                    firstBlast = true;
                }
            }

            // Damage and level come from the specific inventory item, so mods on it are reflected.
            float weaponDamage = WeaponInfo.GetProjectileDamage(weap!, weapon);
            int level = WeaponInfo.DamageLevel(weapon);
            // An item without a damage level falls back to the player's level, or 0 if there is no
            // player session.
            if (level <= 0) level = session!.PlayerSession?.Level ?? 0;

            // Applies blast damage to one object at most once per blast, because the damaged set
            // is shared by every report matched to it.
            void apply(TesObject? obj)
            {
                if (obj == null || obj.Deleted) return;
                // The set is shared across concurrent reports of the same blast, so membership is
                // tested and added under its lock.
                lock (blast.Damaged)
                {
                    if (!blast.Damaged.Add(obj.EntityId)) return;
                }
                // Damage is computed from the blast centre and the object's position; a result of
                // zero or less is not applied.
                var dmg = Projectiles.ClientBlastDamage(proj, weaponDamage, level, actor, weap, blastPos, obj.Position);
                if (dmg > 0) ObjectManager.DamageDestructible(actor.EntityId, obj, dmg);
            }

            if (firstBlast)
            {
                // A projectile with no explosion radius uses 128 units; the shooter's combat perks
                // can scale it, e.g. 128 times 1.5 gives 192.
                float range = proj.ExplosionRadius > 0 ? proj.ExplosionRadius : 128f;
                var perks = actor.CombatPerks;
                if (perks != null) range *= perks.ExplosionRadiusMultiplier(weap!.FormID);
                // Sweeps destructibles within range in the shooter's location, not the object's
                // own location.
                foreach (var obj in ObjectManager.DestructiblesInBlast(blastPos, actor.LocationId, range))
                {
                    apply(obj);
                }
            }

            // Reported targets are processed on every report, first or not; the damaged set
            // prevents repeats within the blast.
            foreach (var target in reportedTargets ?? [])
            {
                if (target == 0) continue;
                apply(ResolveDestructibleTarget(target));
            }
        }

        /// <summary>
        /// Handles a batch of client hit events, each with its own weapon source, and shows hit
        /// indicators for damage that landed.
        /// </summary>
        public void HitEvent(AccountSession session, RequestHitEvent msg)
        {
            // Weapon condition is reduced once per weapon item per message, however many hits it
            // scored.
            var weaponsSeen = new HashSet<uint>();
            foreach (var hit in msg.Items)
            {
                float dmg = 0;
                bool get_dmg = false;
                var weaponItem = session.ActiveActor.Inventory.GetItem(hit.SourceID);
                // When the source is not an inventory item its id is tried directly as a weapon
                // FormID.
                var weap = WeaponInfo.GetWeapon(weaponItem?.ItemFormID ?? hit.SourceID);
                if (weap == null)
                {
                    Logging.Write(LogLevel.DEBUG, "Ignoring hit with unresolved weapon source {0}", hit.SourceID.ToHex());
                    continue;
                }
                // Only inventory weapons lose condition; a source resolved directly by FormID does
                // not.
                if (weaponItem != null && weaponsSeen.Add(weaponItem.SerializeID))
                    world.ItemCondition.ReduceWeaponCondition(session.ActiveActor, weaponItem.SerializeID);
                if (weap != null)
                {
                    // Ranged weapons use projectile damage, melee weapons their total damage, both
                    // computed from the item when present.
                    dmg = weap.IsRangedWeapon() ? WeaponInfo.GetProjectileDamage(weap, weaponItem) : WeaponInfo.GetTotalDamage(weap, weaponItem);
                    get_dmg = true;
                }
                Logging.Write(LogLevel.DEBUG, "Player {0} hit {1} with projectile {2}, used BaseDmg from Lookup {3} ", session.ActiveActor.EntityId.ToHex(), hit.TargetID.ToString(), hit.ProjectileID.ToString(), get_dmg);
                // The weapon's enchantment is passed along so its magic effects are applied to
                // actor targets before damage.
                CheckHit(session, hit.TargetID, hit.ProjectileID, hit.MaterialID, dmg, out var dmgDone, weap?.Objecteffect ?? 0, weap);
                // Damageability is checked after damage, so a hit that left an actor dead does not
                // pass this check.
                if (dmgDone > 0 && IsDamageableTarget(hit.TargetID))
                    world.HUDShowHitIndicator(session, hit.TargetID, (uint)dmgDone);
            }
        }

        /// <summary>
        /// Checks the target in the same order as CheckHit: NPC actor, then peer player, then world
        /// object.
        /// </summary>
        private bool IsDamageableTarget(uint targetId)
        {
            // Zero and the all-ones id are treated as no target.
            if (targetId == 0 || targetId == uint.MaxValue) return false;
            if (ActorManager.TryGetActor(targetId, out var actor))
                return !actor.IsDead && !actor.Disabled;
            if (ActorManager.TryGetPeer(targetId, out var peer))
                return peer.ActiveActor != null && !peer.ActiveActor.IsDead;
            // Objects count only when they are destructible.
            return ObjectManager.TryGet(targetId, out var obj) && obj.IsDestructible;
        }

        /// <summary>
        /// Applies one hit to whatever the id names and returns whether it killed; appliedDamage
        /// receives the health actually removed, or the raw damage for destructibles.
        /// </summary>
        private bool CheckHit(AccountSession session, uint targetID, uint projectileID, uint materialID, float dmg, out float appliedDamage, uint objecteffect = 0, WeaponAmmoMapModel? weaponInfo = null, LimbEnum? hitLimb = null, bool isCriticalHit = false, bool isExplosion = false)
        {
            appliedDamage = 0;
            if (ActorManager.TryGetActor(targetID, out var actor))
            {
                // Enchantment effects are applied before the damage so they act on a still-living
                // target.
                if (objecteffect != 0)
                    PerkHandler.ApplyMagicEffectsFromENCH(actor, objecteffect, session.ActiveActor);
                // The death state before the hit decides whether this hit counts as the killing
                // blow.
                bool wasDead = actor.IsDead;
                float before = actor.GetCurrentHP();
                bool killed = actor.ApplyDamage(dmg, session.ActiveActor, 0f, 1, false, weaponInfo, 0, hitLimb, isCriticalHit, isExplosion);
                // Converts the health change into displayed damage, capped at the health left when
                // this hit was the kill.
                appliedDamage = HitHealthDamage(before, actor.GetCurrentHP(), killed && !wasDead);
                return killed;
            }
            if (ActorManager.TryGetPeer(targetID, out var peer))
            {
                if (objecteffect != 0)
                    PerkHandler.ApplyMagicEffectsFromENCH(peer.ActiveActor, objecteffect, session.ActiveActor);
                if (peer.ActiveActor == null) return false;
                bool wasDead = peer.ActiveActor.IsDead;
                float before = peer.ActiveActor.GetCurrentHP();
                bool killed = peer.ActiveActor.ApplyDamage(dmg, session.ActiveActor, 0f, 1, false, weaponInfo, 0, hitLimb, isCriticalHit, isExplosion);
                appliedDamage = HitHealthDamage(before, peer.ActiveActor.GetCurrentHP(), killed && !wasDead);
                return killed;
            }
            // Any tracked object receives the on-hit trigger; only destructible ones take damage.
            if (ObjectManager.TryGet(targetID, out var obj))
            {
                obj.TriggerOnObjectHit(session.ActiveActor);
                if (obj.IsDestructible)
                {
                    // For destructibles the reported damage is the requested amount, not a
                    // measured health change.
                    appliedDamage = dmg;
                    return ObjectManager.DamageDestructible(session.ActiveActor.EntityId, obj, dmg);
                }
            }
            return false;
        }

        /// <summary>
        /// Health removed by one hit: before 100, after 70 gives 30; a fresh kill from 40 health
        /// gives 40 even if health went below zero.
        /// </summary>
        internal static float HitHealthDamage(float before, float after, bool newlyKilled)
        {
            // Healing or an unchanged value gives 0 through the max; the negated comparison also
            // covers a non-positive or non-numeric starting health.
            if (!newlyKilled || !(before > 0f))
                return MathF.Max(0f, before - after);
            return before;
        }

        /// <summary>
        /// Looks up a hit target's position with the same actor, peer, object order used for
        /// damage; returns false when the id is unknown.
        /// </summary>
        private bool TryGetHitTargetPosition(uint targetID, out Vector3 position)
        {
            position = default;
            if (ActorManager.TryGetActor(targetID, out var actor))
                position = actor.Position;
            else if (ActorManager.TryGetPeer(targetID, out var peer) && peer.ActiveActor != null)
                position = peer.ActiveActor.Position;
            else if (ObjectManager.TryGet(targetID, out var obj))
                position = obj.Position;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Processes a client batch of actor hits: damages each target, defers explosion hits on
        /// non-actors to per-blast destructible handling, and broadcasts all actor results in one
        /// message.
        /// </summary>
        public void ProcessActorHitRequest(AccountSession session, RequestHitsOnActors msg)
        {
            Logging.Write(LogLevel.DEBUG, msg.ToString());
            var hits = new List<PerformHitData>();
            var actor = session.ActiveActor;
            bool usedLookup = false;
            var weaponsSeen = new HashSet<uint>();
            // Groups explosion hits by their exact reported location; only identical coordinates
            // share an entry here.
            var blasts = new Dictionary<Vector3, (InventoryItemNetworkData Item, WeaponAmmoMapModel Weap, List<uint> Targets)>();
            foreach (var hit in msg.HitsList)
            {
                float dmg = 0;
                // The weapon is resolved from the attacker's inventory by the server id in each
                // hit.
                var weaponItem = actor.Inventory.GetItem(hit.HitData.WeaponServerID);
                uint objecteffect = 0;
                WeaponAmmoMapModel? weap = null;
                if (weaponItem != null)
                {
                    weap = WeaponInfo.GetWeapon(weaponItem.ItemFormID);
                    // Condition is reduced once per weapon item per batch.
                    if (weaponsSeen.Add(weaponItem.SerializeID))
                        world.ItemCondition.ReduceWeaponCondition(session.ActiveActor, hit.HitData.WeaponServerID);
                    if (weap != null)
                    {
                        dmg = weap.IsRangedWeapon() ? WeaponInfo.GetProjectileDamage(weap, weaponItem) : WeaponInfo.GetTotalDamage(weap, weaponItem);
                        objecteffect = weap.Objecteffect;
                        usedLookup = true;
                    }
                }
                // Hits without a resolvable weapon are dropped and are not part of the broadcast.
                if (weap == null) continue;

                // An initialization type of 4 with a weapon whose projectile has an explosion
                // marks the hit as part of a blast.
                bool isExplosion = hit.HitData.InitializationType == 4 && (weap.ProjectileInfo?.ExplosionId ?? 0) != 0;
                if (isExplosion)
                {
                    if (!blasts.TryGetValue(hit.ExplosionLocation, out var blast))
                    {
                        // The first explosion hit at a location fixes the weapon item and model
                        // used for that blast.
                        blast = (weaponItem!, weap, new List<uint>());
                        blasts[hit.ExplosionLocation] = blast;
                    }
                    uint target = hit.HitData.TargetRefIndex;
                    // Explosion hits on anything other than an NPC or peer are collected for the
                    // blast pass and left out of the broadcast.
                    if (!ActorManager.TryGetActor(target, out _) && !ActorManager.TryGetPeer(target, out _))
                    {
                        blast.Targets.Add(target);
                        continue;
                    }
                }
                // Explosion damage on actors is scaled by distance from the blast; if the target
                // position is unknown the unscaled damage is used.
                if (isExplosion && TryGetHitTargetPosition(hit.HitData.TargetRefIndex, out var targetPos))
                {
                    int level = WeaponInfo.DamageLevel(weaponItem);
                    if (level <= 0) level = session.PlayerSession?.Level ?? 0;
                    dmg = Projectiles.ClientBlastDamage(weap.ProjectileInfo, dmg, level, actor, weap, hit.ExplosionLocation, targetPos);
                }
                // The client's limb and the explosion flag are forwarded; hits from this path are
                // never treated as critical.
                bool killed = CheckHit(session, hit.HitData.TargetRefIndex, hit.HitData.ProjectileRefIndex, 0, dmg, out var applied, objecteffect, weap, hit.HitData.UniqueData?.LIMB_ENUM, false, isExplosion);
                // All damage fields carry the health actually removed, so clients display the
                // server's result rather than the raw damage.
                var perform = new PerformHitData
                {
                    DamageToDisplay = applied,
                    HitData = hit.HitData,
                    STAGGER_MAGNITUDE = 1,
                    HealthDamage = applied,
                    TotalDamage = applied,
                    TimeStamp = Timestamp
                };
                // Marks the hit as a kill so clients can play the death outcome.
                if (killed) perform.HitData.PredictedKill = true;
                hits.Add(perform);
            }

            // Blasts run after every actor hit, and the shared blast record keeps them from
            // double-damaging objects already hit by an earlier report.
            foreach (var (blastPos, blast) in blasts)
            {
                ApplyClientBlastToDestructibles(session, blast.Item, blast.Weap, blastPos, blast.Targets);
            }

            // Nothing is broadcast for a batch that produced no actor hits.
            if (hits.Count > 0)
                world.QueueAll(new PerformHitsOnActors { HitDatas = hits, UniqueDatas = msg.UniqueDataList, MergedHits = msg.MergedHitData });
            Logging.Write(LogLevel.DEBUG, "Player {0} hit actor event. Used Dmg Lookup:{2} ,{1}", session.ActiveActor.EntityId.ToHex(), msg.ToString(), usedLookup);
        }

        /// <summary>
        /// Applies server-originated damage with the actor as its own attacker, optionally with
        /// radiation; disabled or dead actors are skipped and nothing is broadcast.
        /// </summary>
        public void RequestHitsOnActorFromServer(Actor actor, float damage, string reason, float applyRads = 0)
        {
            if (actor.Disabled || actor.GetActorLifeState() == ActorLifeState.LifeStateDead)
                return;
            actor.ApplyDamage(damage, actor, applyRads);
            Logging.Write(LogLevel.DEBUG, "Server hit actor {0} for {1} damage for {2}", actor.EntityId.ToHex(), damage, reason);
        }

        /// <summary>
        /// Broadcast a hit entry for damage applied by the server so clients show it.
        /// </summary>
        public void SendHitFeedback(Actor victim, float damage, uint attackerId = 0, int stagger = 1)
        {
            // Non-positive damage produces no feedback.
            if (victim == null || damage <= 0) return;
            var hit = new PerformHitData
            {
                HitData = new HitDataHeader { TargetRefIndex = victim.EntityId, AttackerRefIndex = attackerId, UniqueData = new HitUniqueDataBase { LIMB_ENUM = LimbEnum.LL_None } },
                DamageToDisplay = damage,
                HealthDamage = damage,
                TotalDamage = damage,
                STAGGER_MAGNITUDE = stagger,
                TimeStamp = Timestamp
            };
            // Sent to all clients; the attacker id defaults to 0 when none is given.
            world.QueueAll(new PerformHitsOnActors { HitDatas = [hit] });
        }

        /// <summary>
        /// Apply a single VATS (or fire point) strike: critical hits use the weapon's
        /// critical multiplier and critical effect; the result is broadcast to clients.
        /// </summary>
        public void ApplyVatsHit(AccountSession session, uint targetId, float dmg, uint objecteffect = 0, bool critical = false, sbyte targetLimb = -1, string source = "VATS", WeaponAmmoMapModel? weaponInfo = null)
        {
            // Zero or all-ones target ids and non-positive damage are ignored.
            if (targetId == 0 || targetId == uint.MaxValue || dmg <= 0) return;

            // With a weapon model the multiplier comes from that model and the equipped item;
            // otherwise the default of 2 applies.
            if (critical) dmg *= weaponInfo != null ? WeaponInfo.GetCriticalDamageMultiplier(weaponInfo, session.ActiveActor?.Inventory?.GetEquippedWeapon().Item1) : DefaultCriticalDamageMultiplier;

            // Only limb values 0 through 25 are accepted; anything else means no targeted limb.
            LimbEnum? parsedLimb = targetLimb is >= 0 and <= 25 ? (LimbEnum)targetLimb : null;
            // A missing limb becomes the enum's default value for the message and the limb damage
            // test.
            var limb = parsedLimb.GetValueOrDefault();
            // The parsed limb and critical flag go into the damage so actor-side limb and crit
            // handling sees them.
            bool killed = CheckHit(session, targetId, 0, 0, dmg, out var applied, objecteffect, weaponInfo, parsedLimb, critical);

            // The critical spell effect is applied only when the critical hit has a nonzero
            // effect, and only to NPC actors found by GetActor.
            if (critical && weaponInfo?.CritEffect is uint critEffect && critEffect != 0)
            {
                var targetActor = ActorManager.GetActor(targetId);
                if (targetActor != null)
                    PerkHandler.ApplyMagicEffectsFromSPEL(targetActor, critEffect, session.ActiveActor, 1f, 0);
            }

            var hit = new PerformHitData
            {
                HitData = new HitDataHeader { TargetRefIndex = targetId, AttackerRefIndex = session.ActiveActor.EntityId, PredictedKill = killed, UniqueData = new HitUniqueDataBase { LIMB_ENUM = limb } },
                DamageToDisplay = applied,
                HealthDamage = applied,
                TotalDamage = applied,
                TargetedLimbDamage = limb != LimbEnum.LL_None ? applied : 0f,
                STAGGER_MAGNITUDE = 1,
                TimeStamp = Timestamp
            };
            // Each strike is broadcast on its own rather than batched.
            world.QueueAll(new PerformHitsOnActors { HitDatas = [hit] });
            Logging.Write(LogLevel.DEBUG, "{5} hit {0} -> {1} for {2} dmg (crit {3}, limb {4})", session.ActiveActor.EntityId.ToHex(), targetId.ToHex(), applied, critical, limb, source);
        }


        /// <summary>
        /// Builds a unit aim direction: heading 0 and pitch 0 give (0,1,0), heading pi/2 gives
        /// (1,0,0), and positive pitch tilts toward +z.
        /// </summary>
        private static Vector3 FireForward(List<Vector2>? projectileAngles, Actor shooter)
        {
            float pitch, heading;
            // Client angles take priority, with their X component negated as pitch; otherwise the
            // actor's own X and Z rotation are used.
            if (projectileAngles != null && projectileAngles.Count > 0) { pitch = -projectileAngles[0].X; heading = projectileAngles[0].Y; }
            else { pitch = shooter.Rotation.X; heading = shooter.Rotation.Z; }
            return System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(
                MathF.Sin(heading) * MathF.Cos(pitch), MathF.Cos(heading) * MathF.Cos(pitch), MathF.Sin(pitch)));
        }

        /// <summary>
        /// The nearest living actor whose body the shot ray from <paramref name="origin"/>
        /// crosses without a solid in between, or 0.
        /// </summary>
        public uint ResolveHitscanTarget(Actor shooter, Vector3 origin, List<Vector2>? projectileAngles, WeaponAmmoMapModel weap)
        {
            // A null shooter yields no target.
            if (shooter == null) return 0;
            var fwd = FireForward(projectileAngles, shooter);
            // The shot is tested as a finite segment of the default hitscan range.
            var end = origin + fwd * DefaultHitscanRange;
            uint best = 0;
            float bestDist = DefaultHitscanRange;
            foreach (var cand in HitscanCandidates(shooter))
            {
                // Each candidate body is an upright shape at its position with its standing height
                // and a radius of 96 units.
                if (!ProjectileManager.SegmentHitsBody(origin, end, cand.Position, cand.StandingHeight(), ClientBlastMatchDistance, out var point)) continue;
                // Projects the impact point onto the aim direction to get its distance along the
                // shot.
                float t = System.Numerics.Vector3.Dot(point - origin, fwd);
                // Points behind the origin or no nearer than the current best are rejected, so the
                // nearest body wins.
                if (t <= 0 || t > bestDist) continue;
                // The solid check runs only for candidates that would become the new best.
                if (WorldSim.PathBlockedBySolid(origin, shooter.LocationId, point)) continue;
                bestDist = t; best = cand.EntityId;
            }
            return best;
        }

        /// <summary>
        /// Like ResolveHitscanTarget, but also returns the impact point; a static solid
        /// closer than the actor stops the shot.
        /// </summary>
        public ValueTuple<uint, Vector3> ResolveHitscanHit(Actor shooter, Vector3 origin, Vector2 angle, WeaponAmmoMapModel weap)
        {
            // A null shooter yields no target and the origin as impact point.
            if (shooter == null) return (0, origin);
            var fwd = FireForward([angle], shooter);
            var end = origin + fwd * DefaultHitscanRange;
            uint best = 0;
            float bestDist = DefaultHitscanRange;
            // With no target and no solid the impact point stays at the segment's far end.
            Vector3 bestPoint = end;
            foreach (var cand in HitscanCandidates(shooter))
            {
                if (!ProjectileManager.SegmentHitsBody(origin, end, cand.Position, cand.StandingHeight(), ClientBlastMatchDistance, out var point)) continue;
                float t = System.Numerics.Vector3.Dot(point - origin, fwd);
                if (t <= 0 || t > bestDist) continue;
                if (WorldSim.PathBlockedBySolid(origin, shooter.LocationId, point)) continue;
                bestDist = t; best = cand.EntityId; bestPoint = point;
            }
            {
                // Example: an actor at 500 with a solid at 300 is not returned; the result is no
                // target at origin plus 300 along the aim. With no solid in range the nearest
                // actor or the far end is returned.
                float solidDist = WorldSim.RayDistance(origin, shooter.LocationId, fwd, DefaultHitscanRange);
                return best != 0 && bestDist <= solidDist ? (best, bestPoint)
                    : solidDist < DefaultHitscanRange ? (0u, origin + fwd * solidDist)
                    : (0u, bestPoint);
            }
        }

        /// <summary>
        /// Yields, lazily, every NPC and peer actor other than the shooter that is enabled, alive
        /// and in the shooter's location.
        /// </summary>
        private IEnumerable<Actor> HitscanCandidates(Actor shooter)
        {
            foreach (var a in ActorManager.GetActors())
                if (a != null && a.EntityId != shooter.EntityId && !a.Disabled && a.LocationId == shooter.LocationId && a.GetActorLifeState() == ActorLifeState.LifeStateAlive)
                    yield return a;
            foreach (var s in ActorManager.GetPeers())
            {
                var p = s?.ActiveActor;
                if (p != null && p.EntityId != shooter.EntityId && !p.Disabled && p.LocationId == shooter.LocationId && p.GetActorLifeState() == ActorLifeState.LifeStateAlive)
                    yield return p;
            }
        }

        /// <summary>
        /// Resolve client-fired shots from the cumulative FirePoints queue: every entry
        /// past the last processed one is fired once, each shot consumes a round and
        /// is matched against the actors along the aim ray.
        /// </summary>
        public void ResolveClientFirePoints(AccountSession session, ActorProjectileSnapshotComponent comp)
        {
            // Resolves new entries of the client's cumulative FirePoints counter into shots.
            var actor = session?.ActiveActor; if (actor == null || comp == null) return;
            long lqueue = comp.FirePointsQueueLength, last = actor.LastClientFirePoint;
            // A negative cursor means nothing has been seen yet: it is synced to the current
            // length and no shots are fired for past entries.
            if (last < 0) { actor.LastClientFirePoint = lqueue; return; }
            // A counter that has not advanced fires nothing.
            if (lqueue <= last) return;
            // The cursor moves before any other check, so shots skipped below (VATS, unsupported
            // weapons) are never replayed.
            actor.LastClientFirePoint = lqueue;
            // At most 16 shots are replayed: last 10 and length 40 gives last 24, firing entries
            // 25 to 40.
            if (lqueue - last > 16) last = lqueue - 16;
            // Shots fired in VATS are not resolved here.
            if (comp.InVATS) return;
            var (steadyWeapon, steadyWeap) = ResolveFirePointWeapon(actor, comp);
            // Only ranged, non-thrown weapons are resolved from fire points.
            if (steadyWeapon == null || steadyWeap == null || !steadyWeap.IsRangedWeapon() || steadyWeap.IsThrown()) return;
            // Explosive projectiles and missile, lobber and arrow types are left out of this path.
            if (steadyWeap.ProjectileInfo?.ExplosionId > 0 || steadyWeap.ProjectileInfo?.Type is ProjType.Missile or ProjType.Lobber or ProjType.Arrow) return;
            // Damage, level, on-hit enchantments, location and projectile count are computed once
            // for the whole batch.
            float steadyDmg = WeaponInfo.GetProjectileDamage(steadyWeap, steadyWeapon);
            int steadyLvl = WeaponInfo.DamageLevel(steadyWeapon) is var dataLvl and > 0 ? dataLvl : session.PlayerSession?.Level ?? 0;
            var steadyOnHit = WeaponInfo.GetEffectiveOnHitEnchantments(steadyWeap, steadyWeapon);
            uint steadyLoc = actor.LocationId;
            // Projectile count per shot, e.g. several pellets for a spread weapon; each pellet
            // applies its own hit below.
            int steadyBullets = WeaponInfo.GetProjectileCount(steadyWeap, steadyWeapon);
            foreach (var (seq, aim) in SelectNewFirePoints(last, lqueue, comp.FirePoints))
            {
                // Every shot uses a round whether or not it hits.
                Inventories.DecrementMagazine(actor.EntityId, steadyWeapon);
                var (targetId, point) = ResolveFirePointHit(actor, aim);
                Logging.Write(LogLevel.DEBUG, "FirePoint shot #{0} by {1}: weap {2} aim {3} -> target {4} ({5} dmg x{6})",
                    seq, actor.EntityId.ToHex(), steadyWeap.FormID.ToHex(), aim, targetId.ToHex(), steadyDmg, steadyBullets);
                // Condition drops once per shot that found a target, not per pellet.
                if (targetId != 0) world.ItemCondition.ReduceWeaponCondition(actor, steadyWeapon.SerializeID);
                for (int b = 0; b < steadyBullets; b++)
                {
                    // Each pellet is applied as a separate non-critical strike with no limb.
                    if (targetId != 0) ApplyVatsHit(session, targetId, steadyDmg, 0U, false, -1, "FirePoint", steadyWeap);
                    // On-hit effects run for every pellet, including misses, using the resolved
                    // impact point.
                    Projectiles.ApplyOnHitEffects(actor, targetId, point, steadyLoc, steadyOnHit, steadyDmg, steadyLvl);
                }
            }
        }

        /// <summary>
        /// Maps each new fire sequence to an aim point: entries are de-duplicated by FireCount
        /// (first kept), sorted, and each sequence takes the latest entry with FireCount at or
        /// below it.
        /// </summary>
        public static List<(long, Vector3)> SelectNewFirePoints(long lastProcessed, long queueLength, ActorProjectileSnapshotComponent.FirePoint[]? firePoints)
        {
            var result = new List<(long, Vector3)>();
            var points = (firePoints ?? [])
                .Where(p => p != null && p.FireCount > 0)
                .GroupBy(p => p.FireCount)
                .Select(g => g.First())
                .OrderBy(p => p.FireCount)
                .ToList();
            // Without usable points no shots are returned, even if the counter advanced.
            if (points.Count == 0) return result;

            for (long seq = lastProcessed + 1; seq <= queueLength; seq++)
            {
                // Example: points at FireCount 3 and 5 with sequences 3 to 6 give 3,3,5,5; a
                // sequence below every FireCount falls back to the earliest point.
                var point = points.LastOrDefault(p => p.FireCount <= seq) ?? points[0];
                result.Add((seq, point.AimPoint));
            }
            return result;
        }

        /// <summary>
        /// Picks the weapon for a batch of fire points from the snapshot's weapon info, falling
        /// back to the equipped weapon.
        /// </summary>
        private (InventoryItemNetworkData?, WeaponAmmoMapModel?) ResolveFirePointWeapon(Actor actor, ActorProjectileSnapshotComponent comp)
        {
            // Prefer the weapon named by the most recent fire entry, else the equipped weapon.
            uint newestWeaponId = 0;
            // The greater-or-equal test means a later entry wins ties on the marker.
            uint newestMarker = 0;
            if (comp.Projectiles != null)
            {
                foreach (var projectile in comp.Projectiles)
                {
                    var infos = projectile?.DataWeaponInfoArray?.DataWeaponInfos;
                    if (infos == null) continue;
                    foreach (var info in infos)
                    {
                        // Zero and all-ones weapon ids mark empty entries.
                        if (info == null || info.WeaponId == 0 || info.WeaponId == uint.MaxValue) continue;
                        if (info.FireCountMarker >= newestMarker)
                        {
                            newestMarker = info.FireCountMarker;
                            newestWeaponId = info.WeaponId;
                        }
                    }
                }
            }

            if (newestWeaponId != 0)
            {
                // The named weapon is used only when the inventory resolves it to a weapon model.
                var (itemById, weapById) = actor.Inventory.GetWeapon(newestWeaponId);
                if (weapById != null)
                    return (itemById, weapById);
            }

            return actor.Inventory.GetEquippedWeapon();
        }

        /// <summary>
        /// Resolve one client aim point: the nearest living actor whose body the ray from
        /// the shooter's eye to the aim point crosses without a solid in between.
        /// Returns the target (or 0) and the impact point.
        /// </summary>
        public ValueTuple<uint, Vector3> ResolveFirePointHit(Actor shooter, Vector3 aimPoint)
        {
            // Shots are traced from a fixed eye height above the shooter's position.
            var eye = shooter.Position + new Vector3(0f, 0f, FirePointEyeHeight);
            var toAim = aimPoint - eye;
            float dist = toAim.Length();
            // An aim point within one unit of the eye is returned as a miss, which also avoids
            // dividing by a near-zero length.
            if (dist < 1f) return (0, aimPoint);

            var dir = toAim / dist;
            // Example: an aim point 1000 units away gives a 1150-unit test segment.
            float range = dist + FirePointRangeSlack;
            uint best = 0;
            float bestDist = range;
            Vector3 bestPoint = aimPoint;
            foreach (var cand in HitscanCandidates(shooter))
            {
                // Same body test as hitscan: standing height and a 96-unit radius.
                if (!ProjectileManager.SegmentHitsBody(eye, eye + dir * range, cand.Position, cand.StandingHeight(), ClientBlastMatchDistance, out var point)) continue;
                float t = Vector3.Dot(point - eye, dir);
                if (t <= 0 || t > bestDist) continue;
                // Candidates with a solid between the eye and the impact point are skipped.
                if (WorldSim.PathBlockedBySolid(eye, shooter.LocationId, point)) continue;
                bestDist = t; best = cand.EntityId; bestPoint = point;
            }
            // With no target the aim point itself is returned as the impact point.
            return (best, bestPoint);
        }
    }
}
