using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using Server76.Logic.WorldSpaceSim;
using Server76.Common;
using Server76.Logic.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common.Common;

namespace Server76.Logic.AI.Logic
{
	/// <summary>
	/// A bot contender in a Babylon match: moves, loots and fights.
	/// </summary>
	public partial class AIBabylon
	{
		/// <summary>
		/// Keeps the navigation cells streamed in around a bot in motion and at the point it is heading for.
		/// </summary>
		private void RequestNavigationCells(Vector3 position, Vector3 ahead) {
			if (node.Actor.LocationId != WorldStateService.Appalachia) return;

			CellManager cells = node.Actor.worldState.CellManager;
			CellGrid center = position.ToCell();
			CellGrid destination = ahead.ToCell();
			// Requests the 3×3 block of cells around the bot, plus the destination cell.
			for (int dx = -1; dx <= 1; dx++)
				for (int dy = -1; dy <= 1; dy++)
					cells.RequestStream(new CellGrid(center.X + dx, center.Y + dy));
			cells.RequestStream(destination);
		}

		/// <summary>
		/// Measures progress against the destination, not against the walker's waypoint cursor, and
		/// recovers when the bot loops or stops making progress.
		/// </summary>
		private void CheckNavigationProgress(float dt) {
			// Fight and TakeCover count only while the walker is actually travelling.
			bool navigating = state is AIState.MoveToCircle or AIState.Roam or AIState.Loot
				or AIState.InvestigateSound or AIState.Retreat or AIState.Build
				or AIState.Garrison or AIState.Hunt or AIState.Interact or AIState.Taunt
				|| (state is AIState.Fight or AIState.TakeCover && node.Walker.IsTravelling);
			// Within 160 units of the destination, or on a cell not yet ready, all tracking is
			// dropped and starts fresh next time.
			if (!navigating || movementDestination == Vector3.Zero
				|| Vector3.DistanceSquared(node.Actor.Position, movementDestination) < 160f * 160f
				|| !node.Actor.worldState.WorldSim.IsCellReady(node.Actor.LocationId, node.Actor.Position)) {
				trackingProgress = false;
				routeSamples.Clear();
				return;
			}

			Vector3 position = node.Actor.Position;
			float distance = Vector2.Distance(position.ToVector2(), movementDestination.ToVector2());
			// A destination that shifts by up to 512 units keeps its progress clock, so a drifting
			// goal cannot reset the 20-second limit forever.
			if (!trackingProgress
				|| Vector3.DistanceSquared(progressGoal, movementDestination) > 512f * 512f) {
				routeTime = 0f;
				routeSampleTime = 0f;
				bestRouteDistance = distance;
				progressGoal = movementDestination;
				routeSamples.Clear();
			}

			routeTime += dt;
			// Only a gain larger than MaxSiteRelief counts as progress, so jitter around the same
			// distance still runs out the clock.
			if (distance < bestRouteDistance - MaxSiteRelief) {
				bestRouteDistance = distance;
				routeTime = 0f;
			}

			routeSampleTime += dt;
			bool cycling = false;
			if (routeSampleTime >= 1f) {
				routeSampleTime = 0f;
				// The two ends of the window must differ: the live head is within the radius of
				// itself trivially, which declares any stroll a loop. A genuine cycle is returning
				// to somewhere it has been earlier in the memory, not the point it is standing on.
				cycling = routeSamples.Count >= 8
					&& routeSamples.Take(routeSamples.Count - 5).Any(p => Vector3.DistanceSquared(p, position) < 96f * 96f)
					&& routeSamples.Any(p => Vector3.DistanceSquared(p, position) > 256f * 256f);
				routeSamples.Enqueue(position);
				// With one sample a second, the memory covers roughly the last 24 seconds.
				if (routeSamples.Count > 24)
					routeSamples.Dequeue();
			}

			if (cycling || routeTime >= 20f) {
				RecoverNavigation(cycling ? "repeated route loop" : "no destination progress for 20s");
				return;
			}

			// The anchor follows the bot once it leaves a 128-unit radius. Only time spent inside
			// that radius accrues toward the 5-second limit.
			if (!trackingProgress || Vector3.DistanceSquared(position, progressAnchor) >= 128f * 128f) {
				trackingProgress = true;
				progressAnchor = position;
				progressTime = 0f;
				return;
			}

			if ((progressTime += dt) >= 5f)
				RecoverNavigation("no movement for 5s");
		}

		private void RecoverNavigation(string reason) {
			// Held first so the skip applies to the container targeted when recovery began.
			TesObject reachedChest = lootTarget;
			node.Walker.StopWalking();
			NavigationFailed(reason);
			if (state == AIState.Loot)
				SkipLootTarget(reachedChest);
			if (state == AIState.InvestigateSound)
				investigateTimeLeft = 0f;
			if (state == AIState.Hunt)
				huntDestination = Vector3.Zero;
			if (state == AIState.Interact)
				state = AIState.Idle;
			if (state == AIState.Taunt)
				FinishTaunt("stuck on the way to the body");
			if (state == AIState.Build)
				AbandonHouseSite("stuck on the way to the site");
			if (state == AIState.Garrison)
				houseUnusableUntil = MatchSeconds + 30f;

			WorldSim sim = node.Actor.worldState.WorldSim;
			// Try a different route around: a point still inside the circle that terrain does not
			// block on the way there.
			recoveryAttempt++;
			for (int attempt = 0; attempt < 8; attempt++) {
				// Eight bearings 45° apart cover a full turn at 384 units. If none is inside the
				// circle and unblocked, the destination stays as it was.
				float angle = (attempt + recoveryAttempt) * MathF.PI / 4f;
				Vector3 alternate = node.Actor.Position + new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0f) * 384f;
				alternate = sim.SetHeight(alternate, node.Actor.LocationId, false);
				if (!IsSafelyInside(TravelCircle(), alternate))
					continue;
				if (sim.Space.MovementBlocked(node.Actor.LocationId, node.Actor.Position, alternate))
					continue;
				movementDestination = alternate;
				node.Walker.SetGoalPosition(alternate, true, true);
				thinkTimer = 1.5f;
				break;
			}
			// Tracking restarts from nothing so the new route is judged on its own.
			trackingProgress = false;
			routeSamples.Clear();
		}

		private void NavigationFailed(string reason) {
			if (state == AIState.TakeCover)
				AbandonDefensiveCover();
			if (state == AIState.MoveToCircle)
				circleRouteAttempt++;
			if (state == AIState.Roam)
				roamDestination = Vector3.Zero;
			// Caps the wait before the next decision at half a second; a shorter pending timer is
			// kept.
			thinkTimer = MathF.Min(thinkTimer, 0.5f);
			Logging.Write(LogLevel.Warn,
				"NW bot {0}: navigation recovery ({1}), pos {2}, destination {3}, circle entry {4}",
				TypeHelpers.ToHex(node.Actor.EntityId), reason, node.Actor.Position, movementDestination, circleRouteAttempt);
		}

		/// <summary>
		/// The direction into the circle is often blocked near its boundary, so successive attempts
		/// rotate through a sweep of bearings either side of it, with the straight centre approach
		/// as the last of each round.
		/// </summary>
		internal static Vector3 CircleDestination(StormCircle circle, Vector3 position, int attempt) {
			// The bearing from the centre toward the safe point for this position is the one that
			// gets rotated.
			Vector2 outward = SafeDestination(circle, position).ToVector2() - circle.Center;
			if (attempt % 13 == 12)
				return new Vector3(circle.Center, position.Z);

			int rotation = attempt % 13;
			// The sweep alternates sides in 30° steps because of the integer halving. Attempt 0
			// goes straight along the outward bearing, 1 goes +30°, 2 goes −30°, 3 goes +60°, and
			// so on up to 11 at +180°. Attempt 12 is the centre itself, and then the cycle
			// repeats.
			float angle = ((rotation + 1) / 2) * (MathF.PI / 6f) * (rotation % 2 == 0 ? -1f : 1f);
			float cos = MathF.Cos(angle);
			float sin = MathF.Sin(angle);
			Vector2 rotated = new Vector2(outward.X * cos - outward.Y * sin, outward.X * sin + outward.Y * cos);
			return new Vector3(circle.Center + rotated, position.Z);
		}

		/// <summary>
		/// Backs away from the threat (or from the circle centre when the two coincide), kept
		/// safely inside the circle.
		/// </summary>
		internal static Vector3 RetreatDestination(Vector3 position, Vector3 threat, StormCircle circle) {
			Vector2 away = position.ToVector2() - threat.ToVector2();
			// When bot and threat are within one unit, the bot backs away from the circle centre.
			// If that coincides too, it uses the +X direction.
			if (away.LengthSquared() < 1f) away = position.ToVector2() - circle.Center;
			if (away.LengthSquared() < 1f) away = Vector2.UnitX;

			// The bot retreats 1024 units. A point that would leave the circle is replaced by the
			// safe destination for it.
			Vector3 destination = position + new Vector3(Vector2.Normalize(away) * 1024f, 0f);
			if (!IsSafelyInside(circle, destination))
				return SafeDestination(circle, destination);
			return destination;
		}

		private void RunState(float dt) {
			switch (state) {
				case AIState.Fight: TickFight(); break;
				case AIState.MoveToCircle: TickFight(); break;
				case AIState.TakeCover: TickFight(); break;
				case AIState.Loot:
					lootTimeLeft -= dt;
					if (lootTimeLeft <= 0f) SkipLootTarget(lootTarget);
					else if (LootStalled(dt)) {
						NavigationFailed("loot above/below the reachable floor");
						SkipLootTarget(lootTarget);
					} else TickLoot();
					break;
				case AIState.InvestigateSound: TickInvestigate(dt); break;
				case AIState.Build: TickBuild(dt); break;
				case AIState.Garrison: TickGarrison(dt); break;
				case AIState.Interact: TickPerkInteraction(dt); break;
				case AIState.Taunt: TickTaunt(dt); break;
				case AIState.Survey:
					surveyTimeLeft -= dt;
					// Looks around in three steps of a third of a turn, half a second each.
					int third = Math.Clamp((int)MathF.Floor((1.5f - surveyTimeLeft) / 0.5f), 0, 2);
					node.Actor.SetRotation(node.Actor.Rotation with { Z = surveyStartYaw + third * (MathF.PI * 2f / 3f) });
					if (surveyTimeLeft <= 0f) {
						state = AIState.Idle;
						thinkTimer = 0f;
					}
					break;
			}
		}

		#region Combat

		private void TickFight() {
			// A target that is no longer an opponent or no longer in sight is dropped.
			if (!IsOpponent(target) || !node.Detector.VisibleActors.Contains(target)) {
				target = null;
				ReleaseAim();
				return;
			}

			WeaponAmmoMapModel weapon = combatWeapon;
			if (weapon == null) return;
			if (!CanReturnFire()) return;

			Vector3 pos = node.Actor.Position;
			Vector3 opponent = target.Position;
			float distance = Vector3.Distance(pos, opponent);

			// Ranged weapons need the aim on target; melee only needs the reaction delay spent.
			bool aimed = TrackAim(weapon, target) || (!weapon.IsRangedWeapon() && reactionLeft <= 0f);
			// Drawing a weapon takes this tick; unarmed needs no draw.
			if (weapon.FormID != node.Actor.UnarmedWeapon && DrawWeapon(weapon)) return;
			// A penned bot jumps toward its counter distance, as often as its jump cooldown allows.
			if (WantsCombatHop && !node.Walker.IsJumping && combatJumpCooldown <= 0f
				&& node.Walker.TryCombatJump(CombatHop(pos, opponent, CounterDistance(weapon, attackStyle, opponentLesson)))) {
				var cooldown = Skill.CombatJumpCooldown;
				combatJumpCooldown = MersenneRandom.Random(cooldown.Item1, cooldown.Item2);
				// The jump itself is the pause between shots.
				attackCd = MathF.Max(attackCd, 0.2f);
				return;
			}
			// The grenade attempt also waits for the attack cooldown.
			if (attackCd > 0f) return;

			// A grenade is tried before the weapon.
			if (TryThrowCombatGrenade(opponent, distance)) return;

			if (distance > WeaponReach(weapon) * Perks.RangeMultiplier(weapon.FormID)) return;
			if (distance < ExplosiveMinimum(weapon)) return; // too close to fire safely
			if (!aimed) return;

			// A blocked firing line holds fire; a quick recheck is asked for at most once per 1.2 seconds.
			if (weapon.IsRangedWeapon() && !ShotLineClear(weapon, target)) {
				// Every blocked tick pushes the deadline another 1.2 seconds on. A recheck is
				// therefore requested only when no block was seen in the last 1.2 seconds.
				bool recheckNow = node.Actor.worldState.Timestamp >= shotBlockedUntil;
				shotBlockedUntil = node.Actor.worldState.Timestamp + 1200;
				if (recheckNow) thinkTimer = MathF.Min(thinkTimer, 0.05f);
				return;
			}

			node.Actor.DoAttack(weapon, target);
			// The delay is in milliseconds, with 250 used when none is set, and melee is shortened
			// by the speed perk. For example, a ranged AttackDelay of 400 gives a gap of 0.4 s and
			// a random-pause factor of 0.8.
			float gap = (weapon.AttackDelay <= 0 ? 250 : weapon.AttackDelay) / 1000f / (weapon.IsRangedWeapon() ? 1f : Perks.MeleeSpeedMultiplier(weapon.FormID));
			// The random pause after an attack scales with the weapon's own delay.
			attackCd = gap + MersenneRandom.Random(0f, Skill.ShotPauseSeconds) * Math.Clamp(gap / 0.5f, 0.25f, 1f);
		}

		private bool DrawWeapon(WeaponAmmoMapModel w) {
			ActorBehaviorComponent com = node.Actor.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent;
			// No redraw is needed while the same weapon is still drawn and not culled.
			if (drawnWeapon == w.FormID && com?.WeaponDrawn == true && !com.WeaponIsCulled) return false;
			node.Actor.PlayAnimState(AnimState.WeaponDraw);
			drawnWeapon = w.FormID;
			// A draw holds off any attack for at least half a second.
			attackCd = MathF.Max(attackCd, 0.5f);
			return true;
		}

		#endregion

		#region Looting

		private void TickLoot() {
			TesObject chest = lootTarget;
			// Until the bot is inside LootReach this returns without acting, and the walk toward
			// the container continues.
			if (chest == null || chest.Disabled || chest.Deleted || chest.IsLocked
				|| !IsSafelyInside(TravelCircle(), chest.Position)) return;
			if (Vector3.Distance(node.Actor.Position, chest.Position) > LootReach) return;

			Actor actor = node.Actor;
			node.Walker.StopWalking();
			actor.SetRotation(actor.Position.LookAt(chest.Position) with { Y = 0f });

			PowerArmorManager power = actor.worldState.PowerArmor;
			// Match pickups and power-armour frames are taken without opening anything and are
			// skipped as successes.
			if (seekingPickup) {
				match.TakeMatchPickup(actor, chest);
				SkipLootTarget(chest, false);
				return;
			}
			if (seekingFrame) {
				// A bot that already owns power will not take a frame; otherwise it takes the empty
				// chassis.
				if (!actor.IsInPowerArmor()) power.EnterChassis(actor, chest.EntityId);
				SkipLootTarget(chest, false);
				return;
			}

			// Opens the container and runs its activation scripts.
			if (!chest.HasComponent<TESObjectREFRCoreSnapshotComponent>())
				chest.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
			chest.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
				item.Open = true);
			chest.InitVirtualMachine();
			chest.IsActivated = true;
			chest.RunScripts(actor);

			InventorySystem inventory = node.Actor.worldState.Inventories;
			lootLookAt = chest.Position;
			lootInteractionHold = 0.75f;
			actor.UpdateComponent<RemoteServerActorBehaviorComponent>(component => {
				component.BehaviorComponent.LookAtTarget = true;
				component.BehaviorComponent.RelativeLookAtPos = lootLookAt - actor.Position;
			});
			List<InventoryItemNetworkData> items = inventory.GetItemsFor(chest.EntityId, Math.Max(1, actor.CombatLevel), actor).Item2;
			actor.RefreshCarryWeight();
			// A bot already over its limit gets zero rather than a negative allowance.
			float availableWeight = Math.Max(0f, actor.GetCarryWeightLimit() - actor.GetCarriedWeight());

			// Only as much of each stack as the carry limit allows is moved. A container that keeps
			// anything is not counted as emptied and is left alone for a while instead.
			bool emptied = true;
			// Highest-priority items claim the weight first. The order is fixed before any
			// transfer changes the container.
			foreach (InventoryItemNetworkData item in items.OrderByDescending(LootPriority).ToArray()) {
				float weight = actor.GetCarriedWeight(item);
				uint count = CountWithinCarryLimit(item.Count, weight, availableWeight);
				// A stack only partly taken, or not taken at all, keeps the container from
				// counting as emptied.
				if (count < item.Count) emptied = false;
				if (count == 0) continue;
				bool moved = inventory.TransferItem(chest.EntityId, actor.EntityId, item.SerializeID, count, true, item.ItemFormID);
				emptied &= moved;
				// The allowance is recomputed from the real carried weight after each move rather
				// than by subtraction.
				if (moved) availableWeight = Math.Max(0f, actor.GetCarryWeightLimit() - actor.GetCarriedWeight());
			}
			if (emptied) {
				emptiedContainers.Add(chest.EntityId);
				match.State.SupplyCrates.TryRemove(chest.EntityId, out _);
			}
			else unreachableContainers[chest.EntityId] = node.Actor.worldState.Timestamp + TauntOpportunityMs;
			// Newly taken gear is considered right away.
			EquipArmorUpgrades();
			TryGetWeapon(out _);
			node.Walker.StopWalking();
			lootTarget = null;
			state = AIState.Idle;
			thinkTimer = 0f;
		}

		/// <summary>
		/// Puts on each serviceable armour piece whose combined resistances beat those of the worn
		/// pieces sharing its slots, taking those off first.
		/// </summary>
		private void EquipArmorUpgrades() {
			Actor actor = node.Actor;
			if (actor.IsInPowerArmor()) return; // the suit owns the body

			WorldStateService world = actor.worldState;
			List<(InventoryItemNetworkData Item, uint Slot, float Value)> pieces =
				actor.Inventory.GetAllItems()
				.Where(IsServiceable)
				.Select(item => (Item: item, Slot: world.DataService.Get<ARMO>(item.ItemFormID)?.Bipedbodytemplate?.Firstpersonflags ?? 0))
				.Where(piece => piece.Slot != 0 && !world.PowerArmor.IsPowerArmorPiece(piece.Item))
				.Select(piece => {
					Dictionary<uint, float> resists = new Dictionary<uint, float>();
					world.ArmorInfo.AccumulateItemResists(piece.Item, actor.CombatLevel, resists);
					// Only these two resistances make up a piece's value; any other resistance is
					// ignored.
					float value = resists.GetValueOrDefault(ArmorInfoManager.DamageTypePhysical) + resists.GetValueOrDefault(ArmorInfoManager.DamageTypeEnergy);
					return (piece.Item, piece.Slot, value);
				})
				.ToList();

			foreach ((InventoryItemNetworkData Item, uint Slot, float Value) piece in pieces.Where(p => p.Value > 0f).OrderByDescending(p => p.Value)) {
				if (piece.Item.IsEquipped) continue;
				List<(InventoryItemNetworkData Item, uint Slot, float Value)> worn =
					pieces.Where(p => p.Item.IsEquipped && (piece.Slot & p.Slot) != 0).ToList();
				// A piece must beat the combined value of every worn piece overlapping any of its
				// slots. A 30-point piece against worn pieces of 20 and 15 stays off.
				if (piece.Value <= worn.Sum(p => p.Value)) continue;

				foreach ((InventoryItemNetworkData Item, uint Slot, float Value) old in worn)
					world.Inventories.Equip(actor.EntityId, false, old.Item.SerializeID);
				world.Inventories.Equip(actor.EntityId, true, piece.Item.SerializeID);
			}
		}

		/// <summary>
		/// Marks a container as not to be tried for a while, longer after each failure, and drops
		/// it if it is the current loot target.
		/// </summary>
		private void SkipLootTarget(TesObject chest, bool failed = true) {
			if (chest == null) return;
			// A success counts no failure and gets the shortest wait. Failures escalate from
			// TauntRollMemoryMs to 180,000 and then 1,800,000 timestamp units.
			int attempts = failed ? (lootFailures[chest.EntityId] = lootFailures.GetValueOrDefault(chest.EntityId) + 1) : 0;
			uint spoilFor = attempts switch {
				<= 0 => TauntOpportunityMs,
				1 => TauntRollMemoryMs,
				2 => 180_000u,
				_ => 1_800_000u
			};
			unreachableContainers[chest.EntityId] = node.Actor.worldState.Timestamp + spoilFor;
			// Other containers are only marked; the bot's state changes only when the skipped one
			// is its current target.
			if (!ReferenceEquals(lootTarget, chest)) return;

			lootTarget = null;
			node.Walker.StopWalking();
			state = AIState.Idle;
			thinkTimer = 0f;
		}

		/// <summary>True when the bot has stood still beside a container on a floor above or below
		/// it for long enough to give up on it.</summary>
		private bool LootStalled(float dt) {
			TesObject chest = lootTarget;
			Vector3 position = node.Actor.Position;
			// The stall clock resets whenever the bot is within reach, mid-jump or has moved more
			// than 48 units.
			if (chest == null || node.Walker.IsJumping || Vector3.Distance(position, chest.Position) <= AIBabylon.LootReach
				|| Vector3.DistanceSquared(position, lootStallAnchor) > 48f * 48f) {
				lootStallAnchor = position;
				lootStallTime = 0f;
				return false;
			}

			lootStallTime += dt;
			// Close by in the plane but out of reach in height: the container is on another floor.
			Vector3 delta = chest.Position - position;
			// The clock advances whenever the bot is stuck, but it reports a stall only for a
			// container within 200 units across, out of reach in height, after 1.5 seconds.
			return new Vector2(delta.X, delta.Y).Length() <= 200f
				&& MathF.Abs(delta.Z) > AIBabylon.LootReach && lootStallTime >= 1.5f;
		}

		#endregion

		#region Investigate

		private void TickInvestigate(float dt) {
			investigateTimeLeft -= dt;
			if (Vector3.Distance(node.Actor.Position, investigatePos) < 200f || investigateTimeLeft <= 0f) {
				// The spot is remembered so the same sound is not chased again until this time.
				investigatedSounds[investigatePos] = node.Actor.worldState.Timestamp + TauntOpportunityMs;
				node.Walker.StopWalking();
				state = AIState.Idle;
				thinkTimer = 0f;
			}
		}

		#endregion

		#region Weapons

		/// <summary>Picks the best usable weapon in the inventory and equips it.</summary>
		private bool TryGetWeapon(out WeaponAmmoMapModel w) {
			// An equipped weapon that still qualifies always wins; the score only ranks the
			// others. Weapons that need ammo qualify only when some is carried.
			ContainerInventoryState inventory = node.Actor.Inventory;
			// Judged at the target's distance, or at a middle distance when there is no target.
			float distance = target == null ? 1024f : Vector3.Distance(node.Actor.Position, target.Position);
			(combatItem, w) = inventory.GetWeapons()
				.Where(candidate => IsServiceable(candidate.Item1) && IsLootWeapon(candidate.Item2, node.Actor.UnarmedWeapon)
					&& (candidate.Item2.AmmoId == 0 || inventory.GetItemCount(candidate.Item2.AmmoId) != 0))
				.Where(candidate => ClassifyWeapon(candidate.Item2, candidate.Item1) != AttackStyle.Tuber || distance >= ExplosiveMinimum(candidate.Item2))
				.OrderByDescending(candidate => candidate.Item1.IsEquipped)
				.ThenByDescending(candidate => AICombat.ScoreWeapon(candidate.Item2, distance, 1f))
				.FirstOrDefault();
			if (w == null) return false;
			inventory.EquipWeapon(combatItem);
			return true;
		}

		#endregion
	}
}
