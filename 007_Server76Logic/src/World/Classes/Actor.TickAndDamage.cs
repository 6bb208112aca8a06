/*
 * Runs an actor's per-frame simulation and resolves incoming hits. Tick runs the base tick, then
 * steps rotation, water state and hazards, and then the AI tick. Session-bound actors also get
 * once-per-second upkeep: swim effects, survival meters, map-marker discovery, stash backfill and
 * snapshot refreshes. AI actors get a periodic per-peer hostility refresh. ApplyDamage passes a
 * hit through early-exit gates, limb and mitigation scaling, a player-versus-player gate and
 * last-chance healing before setting health and firing AI reactions. A pool of 32 reserved
 * projectile IDs is mirrored into the private snapshot and refilled slot by slot as IDs are
 * claimed.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ModSupport;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Server76.Logic.World.Classes
{
	public partial class Actor : TesObject
	{
		public override void Tick(double deltaTime)
		{
			// Disabled actors are not simulated; skip per-frame work.
			if (this.Disabled || !worldState.IsRunning)
				return;

			// Recorded before the base tick runs, so it holds this frame's delta for the rest of
			// Tick, narrowed from double to float.
			LastDelta = (float)deltaTime;

			// The using scope covers only the base tick, not the rotation, water or AI work below.
			using (AILog.Time("[ActorBase]", EntityId))
				base.Tick(deltaTime);


			// Step the rotation towards RotateTowards, snapping once every axis is close enough.
			if (DirtyRotation)
			{
				// Vector3.Zero serves as the no-target value here and is also what a finished turn
				// resets RotateTowards to.
				if (RotateTowards != Vector3.Zero && RotateTowards != Rotation)
				{
					// The per-frame turn cap shrinks with the square of Scale, floored at 1 so
					// small actors never turn faster than the base rate. For example, AimTurnRate
					// 6, Scale 2 and delta 0.05 give 6 / 4 * 0.05 = 0.075.
					float max = AimTurnRate / MathF.Max(1f, Scale * Scale) * (float)deltaTime;
					// Each axis is stepped independently, so axes with a small gap arrive before
					// axes with a large one.
					Vector3 stepped = new Vector3(
 						StepAngle(Rotation.X, RotateTowards.X, max),
 						StepAngle(Rotation.Y, RotateTowards.Y, max),
 						StepAngle(Rotation.Z, RotateTowards.Z, max));

 					SetRotation(stepped);
 					// The check runs after SetRotation, so it compares the new rotation. WrapAngle
 					// makes a gap across the wrap-around point count as small.
 					if (Math.Abs(WrapAngle(RotateTowards.X - Rotation.X)) <= AimSnapEpsilon
 					 && Math.Abs(WrapAngle(RotateTowards.Y - Rotation.Y)) <= AimSnapEpsilon
 					 && Math.Abs(WrapAngle(RotateTowards.Z - Rotation.Z)) <= AimSnapEpsilon)
 					{
 						// Resetting both values stops further steps on later frames; the rotation
 						// is still published once below.
 						RotateTowards = Vector3.Zero;
						DirtyRotation = false;
					}
				}

				PublishRotation();
			}

			// Outside this branch IsInWater, WaterSubmersion and CurrentWaterContactSpell are not
			// reset, so they keep their last values.
			if (ReferenceFormID != 25u && LocationId == WorldStateService.Appalachia)
			{
				// TryGetSwimHeight gates on the cell's surface being water.
				bool haveWater = worldState.WaterManager
					.TryGetSwimHeight(CurrentCell, out float waterHeight);
				// Submersion is the depth below the surface. For example, water at 100 and Z at 80
				// gives 20.
				IsInWater = haveWater && Position.Z < waterHeight;
				WaterSubmersion = IsInWater ? waterHeight - Position.Z : 0f;
				CurrentWaterContactSpell = IsInWater ? ResolveWaterContactSpell() : 0u;
			}

			// Hazards apply every frame to every simulated actor, not only on the one-second
			// cadence.
			worldState.CellManager.ApplyHazardsForActor(this);


			// If this is a session bound actor, lets check for playtime, and send snapshot updates to other connections
			if (IsSessionBound)
			{
				// Action points and play time advance every frame; everything below waits for the
				// one-second accumulator.
				TickActionPoints(deltaTime);
				TickPlayTime(deltaTime);

				// The accumulator is reset to zero rather than reduced by one, so any excess is
				// dropped. For example, 0.98 + 0.05 = 1.03 fires and restarts at 0.
				oneSecondUpdateTickForPlayers += deltaTime;
				if (oneSecondUpdateTickForPlayers > 1f)
				{
					oneSecondUpdateTickForPlayers = 0.0f;

					// This return leaves Tick entirely, so an inactive session-bound actor also
					// skips the hostility refresh and AI.Tick on this frame.
					if (!IsActiveState())
						return;

					// reset the sneak level
					if (Detected <= 0 && IsSneaking() == true)
						SetSneakDetection(0, Sneak_Mode.Hidden);

					// Swimming: Appalachia-only, and the contact spell is skipped for a player with aquatic rad immunity.
					if (IsInWater && LocationId == WorldStateService.Appalachia && !IsDead && !HasAquaticRadImmunityPerk())
						ApplySwimContactSpell();
					else
						EndSwimContactSpell();
					// Runs every second whichever swim branch was taken above.
					TickSwimDiseaseVector();

					TickMutationConditionGates();

					TickPowerArmorBattery();

					if (worldState.WorldType != Logic.Common.WorldTypes.Lobby)
						TickHungerThirst();

					// Matching map markers
					CheckDiscoveryLocations();

					// Backfill StashContainerID for players whose core snapshot has none yet.
					PlayerCoreSnapshotComponent playerCore = this.GetComponent<PlayerCoreSnapshotComponent>();
					// Repeats each second until StashContainerID becomes non-zero. The stash and
					// scrap containers are created first only when StashID is still 0.
					if (playerCore != null && playerCore.StashContainerID == 0)
					{
						if (StashID == 0)
							CreateStashAndScrapContainers();

						Logging.Write(LogLevel.Debug, "Backfilling StashContainerID {0} for entity {1}", TypeHelpers.ToHex(StashID), TypeHelpers.ToHex(EntityId));
						this.UpdateComponent<PlayerCoreSnapshotComponent>(item => item.StashContainerID = StashID);
					}

					// Activating/Deactivating World triggers
					if (worldState.WorldType != Logic.Common.WorldTypes.Lobby)
						worldState.EventQuestManager.CheckPublicEventMarkers(Session);

					// Self snapshot
					if (Session != null)
						UpdatePrivateCoreSnapshot();

					// Other snapshots
					this.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
					{
						// While not sneaking, SneakMode is forced back to its default on every
						// refresh.
						if (IsSneaking() == false)
							item.SneakMode = default;

						item.HealthPreviewValue = GetCurrentHP();
						item.LastMoveCampTimestamp = LastCampMove;
					}, false, true);
				}
			}

			// Refresh the per-peer hostile bits every two seconds.
			if (IsAI)
			{
				// Reset to 0 rather than reduced, matching the player cadence above.
				hostilityRefreshTick += deltaTime;
				if (hostilityRefreshTick > HostilityRefreshSeconds)
				{
					hostilityRefreshTick = 0.0;
					RefreshHostileState();
				}
			}

			AI?.Tick((float)deltaTime);
		}

		/// <summary>
		/// Sets this AI's HostileState bit for each peer in the same location and within the
		/// 8192u engagement radius that it is aggressive to, and clears it for those it is not.
		/// Peers outside the radius or in another location keep their current bit.
		/// </summary>
		private void RefreshHostileState()
		{
			// Dead, disabled or AI-less actors leave their hostile mask unchanged.
			if (AI == null || IsDead || this.Disabled)
				return;

			ActorCoreSnapshotComponent core = this.GetComponent<ActorCoreSnapshotComponent>();
			if (core == null)
				return;

			// Distances are compared squared, so no square root is taken. 8192 squared is
			// 67,108,864.
			const float engageDistSq = 8192.0f * 8192.0f;
			// Starting from the current mask keeps the bits of peers that are skipped or never
			// listed by GetPeerActors.
			ulong desired = core.HostileState;

			var peers = worldState.ActorManager.GetPeerActors();
			foreach (Actor p in peers)
			{
				if (p?.Session is null || p.IsAI || p.Disabled)
					continue;

				uint peerIdx = p.Session.PeerIndex;
				// Peer indices 1 to 52 map to bits 0 to 51, so index 1 gives mask 1 and index 52
				// gives bit 51. Any other index is skipped.
				if (peerIdx < 1 || peerIdx > 52u)
					continue;

				ulong bit = 1UL << ((int)peerIdx - 1);
				if (p.LocationId != this.LocationId || Vector3.DistanceSquared(p.Position, Position) > engageDistSq)
					continue;

				if (IsAggressiveTo(p))
					desired |= bit;
				else
					desired &= ~bit;
			}

			// The snapshot is written only when the mask actually changed.
			if (desired != core.HostileState)
				this.UpdateComponent<ActorCoreSnapshotComponent>(item => item.HostileState = desired);
		}

		/// <summary>
		/// Called from Tick only when Session is non-null; it also reads
		/// Session.PlayerSession.Level.
		/// </summary>
		private void UpdatePrivateCoreSnapshot()
		{
			PlayerPrivateCoreSnapshotComponent c = this.GetComponent<PlayerPrivateCoreSnapshotComponent>();

			if (c == null)
				return;

			// SnapshotRate is narrowed to a byte.
			byte fps = (byte)Settings.Instance.SnapshotRate;
			ushort level = (ushort)NormalizePlayerLevel(Session.PlayerSession.Level);

			if (LocationId == WorldStateService.Appalachia)
			{
				// ExteriorPosition is refreshed only in Appalachia, so inside other locations it
				// holds the last outdoor position.
				if (c.ExteriorPosition != Position)
					this.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item => item.ExteriorPosition = Position, false, true);
			}

			// The first call always enters because the ID pool is still null. After that, only an
			// identity, worldspace, rate or level change rewrites these fields, so ServerTimeMS is
			// refreshed only then.
			if (c.EntityId != EntityId
				|| c.CachedWorldspaceID != LocationId
				|| c.CalculatedServerFPS != fps
				|| c.HighestLevelAchieved != level
				|| reservedPredictedEntityIds is null)
			{
				this.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
				{
					item.EntityId               = EntityId;
					item.CachedWorldspaceID     = LocationId;
					item.CalculatedServerFPS    = fps;
					item.HighestLevelAchieved   = level;

					// While bleeding out, ServerTimeMS keeps its previous value.
					if (!IsBleedingOut)
						item.ServerTimeMS = worldState.Timestamp;

					EnsurePredictedEntityPool(item);
				});
			}
		}

		/// <summary>
		/// The 32 projectile IDs are allocated once per actor. Every later call only recopies them
		/// into the snapshot, keeping the low 16 bits of each.
		/// </summary>
		private void EnsurePredictedEntityPool(PlayerPrivateCoreSnapshotComponent item)
		{
			if (reservedPredictedEntityIds is null)
			{
				reservedPredictedEntityIds = new uint[32];

				for (int i = 0; i < reservedPredictedEntityIds.Length; i++)
					reservedPredictedEntityIds[i] = worldState.PoolService.GetFreeID(Managers.PoolTypes.PROJECTILE);
			}

			for (int i = 0; i < reservedPredictedEntityIds.Length; i++)
				item.PredictedEntityIDPool[i] = (ushort)reservedPredictedEntityIds[i];
		}

		internal static int FindPredictedEntityIdSlot(uint[] reservations, uint entityId)
		{
			// Rejects a null pool and any ID whose upper 16 bits are not 0xFD00. For example,
			// 0xFD000012 is searched for, while 0xFE000012 returns -1 at once.
			if (reservations is null || (entityId & 0xFFFF0000) != 0xFD000000)
				return -1;

			return Array.IndexOf(reservations, entityId);
		}

		/// <summary>
		/// Claiming refills the used slot with a fresh projectile ID, so the pool stays at 32
		/// entries. It returns false and changes nothing if the ID is not reserved or no free ID
		/// comes back.
		/// </summary>
		internal bool TryClaimPredictedEntityId(uint entityId)
		{
			int slot = FindPredictedEntityIdSlot(reservedPredictedEntityIds, entityId);

			if (slot < 0)
				return false;

			uint replacement = worldState.PoolService.GetFreeID(Managers.PoolTypes.PROJECTILE);

			if (replacement == uint.MaxValue)
				return false;

			reservedPredictedEntityIds[slot] = replacement;
			this.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item => item.PredictedEntityIDPool[slot] = (ushort)replacement);
			return true;
		}

		public int DiscoveryExperience => worldState.DataService.GetGameSettingInt("iXPRewardDiscoverMapMarker", DefaultDiscoveryExperience);

		private void CheckDiscoveryLocations()
		{
			// Rescans only after moving more than DiscoveryCheckStride in 3D from the last scan
			// point.
			if (Vector3.Distance(LastPositionSinceDiscoveryCheck, Position) <= DiscoveryCheckStride)
				return;

			LastPositionSinceDiscoveryCheck = Position;

			// Range at which discovery triggers, from the iMapMarkerRevealDistance game setting (default 1000).
			float discoveryRange = worldState.DataService.GetGameSettingInt("iMapMarkerRevealDistance", 1000);

			// A setting of zero or less falls back to DefaultDiscoveryRadius.
			if (discoveryRange <= 0.0f)
				discoveryRange = DefaultDiscoveryRadius;

			// Ask the map-marker DB for anything within 2x the range.
			IEnumerable<Logic.Common.MapMarkersModel> nearby = worldState.DataService.LocationsNear(Position, LocationId, (int)(discoveryRange * 2.0f));

			// The database query uses a wider radius. This exact test is horizontal only (X and
			// Y), so height differences are ignored.
			float radiusSq = discoveryRange * discoveryRange;

			foreach (Logic.Common.MapMarkersModel location in nearby)
			{
				if (location is null)
					continue;

				float dx = location.PositionX - Position.X;
				float dy = location.PositionY - Position.Y;

				if (dx * dx + dy * dy > radiusSq)
					continue;

				MapMarkerFlags existing = default;

				// Only markers already carrying exactly all three flags are skipped. A marker with
				// any other flag set, such as Visible alone, is discovered again and grants XP.
				if (MapMarkers.TryGetValue(location.FormID, out existing) && existing == (MapMarkerFlags.Visible | MapMarkerFlags.CanTravel | MapMarkerFlags.Completed))
					continue;

				Logging.Write(LogLevel.Debug, "Actor {0} has discovered location {1}", TypeHelpers.ToHex(EntityId), location.ToString());

				MapMarkers[location.FormID] = (MapMarkerFlags.Visible | MapMarkerFlags.CanTravel | MapMarkerFlags.Completed);

				// The full marker list is queued again for every newly discovered marker in this
				// pass.
				worldState.QueueService.Queue(Session, GetMapMarkers());

				// Point the local world-map at the discovered location and pin it as the travel destination.
				worldState.QueueService.Queue(Session, MessageTransformer.New<TravelMarkerChangeMsg>(item =>
				{
					item.MarkerType  = MapMarkerTypes.Location;
					item.MarkerRefID = location.FormID;
				}));
				worldState.QueueService.Queue(Session, MessageTransformer.New<ClosestMapMarkerMsg>(item =>
				{
					item.MapMarkerID = location.FormID;
				}));

				worldState.Progression.ApplyXP(Session, DiscoveryExperience, XPSource.Other);

				worldState.ChallengeManager.OnLocationDiscovered(EntityId, location.FormID);
			}

			// Record the location the player is in: the closest marker in range outside, the cell's location inside.
			uint currentLocationRef = LocationId == WorldStateService.Appalachia
				? nearby
					.Where(l => l != null)
					.Select(l => (l.FormID, DistSq: (l.PositionX - Position.X) * (l.PositionX - Position.X) + (l.PositionY - Position.Y) * (l.PositionY - Position.Y)))
					.Where(l => l.DistSq <= radiusSq)
					.OrderBy(l => l.DistSq)
					.Select(l => l.FormID)
					.FirstOrDefault()
				: worldState.DataService.Get<CELL>(LocationId)?.Location ?? 0u;

			// Only a change to a non-zero location counts, so walking away from all markers keeps
			// the previous CurrentChallengeLocation.
			if (currentLocationRef != 0u && currentLocationRef != CurrentChallengeLocation)
			{
				CurrentChallengeLocation = currentLocationRef;

				worldState.ChallengeManager?.RecordStat(this, "Location Changed", 1u, ChallengeTarget.Form(currentLocationRef));
			}
		}

		public uint CurrentChallengeLocation { get; set; }

		public double PlayedSeconds { get; set; }

		/// <summary>
		/// Per-character survival leaderboard counters.
		/// </summary>
		public SurvivalLeaderboardStats SurvivalLeaderboard { get; set; }

		private void TickPlayTime(double deltaTime)
		{
			if (deltaTime <= 0.0 || !IsSessionBound)
				return;

			// Hours are counted by whole-hour boundaries crossed. For example, 3599.5 s plus 1.0 s
			// goes from hour 0 to 1 and records 1.
			long hoursBefore = (long)(PlayedSeconds / 3600.0);

			PlayedSeconds += deltaTime;

			long hoursAfter = (long)(PlayedSeconds / 3600.0);
			long gained = hoursAfter - hoursBefore;

			if (gained > 0)
				worldState.ChallengeManager?.RecordStat(this, "Hours Played", (uint)gained);
		}

		/// <summary>
		/// Returns true only when this call killed the actor. The early gates return the current
		/// IsDead value, while the blocked lobby or mod PvP paths return false. Modifiers apply in
		/// order: limb multiplier, mitigation, PvP scaling, then combat modifiers, before health is
		/// set.
		/// </summary>
		public bool ApplyDamage(float dmg, Actor attacker = null, float applyRads = 0.0f, ushort expectedHits = 1, bool isMeleeHit = false, Logic.Common.WeaponAmmoMapModel weaponInfo = null, uint damageType = 0u, LimbEnum? hitLimb = null, bool isCriticalHit = false, bool isExplosion = false)
		{
			// In lobby worlds, a positive melee hit that NotifyLobbyPunch accepts is consumed and
			// deals no damage.
			if (((isMeleeHit || (weaponInfo != null && weaponInfo.WeaponType == WeaponTypes.Melee)) && dmg > 0f)
				&& AI?.Babylon != null && worldState.WorldType == Logic.Common.WorldTypes.Lobby
				&& AI.Babylon.NotifyLobbyPunch(attacker))
			{
				return IsDead;
			}

			if (this.Disabled || GodMode == true)
				return IsDead;

			// IgnoreDamageFrom is consulted only for attackers other than this actor.
			if (attacker != null && attacker != this && IgnoreDamageFrom?.Invoke(attacker) == true)
				return IsDead;

			bool causedDeath = false;
			// The hit time is stamped even when invulnerability then absorbs the damage.
			LastHitTime = worldState.Timestamp;

			ActorCoreSnapshotComponent c = this.GetComponent<ActorCoreSnapshotComponent>();
			// Invulnerability protects only while alive or downed; in any other life state the hit
			// is processed.
			if (c.Invulnerable == true && (c.ActorLifeState == ActorLifeState.Alive || IsDownedLifeState(c.ActorLifeState)))
			{
				// Take no damage.
			}
			else
			{
				// Radiation is applied before any damage scaling and regardless of dmg.
				if (applyRads > 0.0f)
					ApplyRadiation(MitigateExposureRads(applyRads));

				LastAttacker = attacker;

				if (attacker != null)
					TriggerOnDamaged(attacker);

				// Per-limb damage multiplier from the race's body part data. Skipped on explosion hits
				// and for races without a race index.
				if (dmg > 0f && !isExplosion && hitLimb.HasValue && c.RaceIndex != RaceList.NONE)
				{
					ESMDataService svc = worldState.DataService;
					RACE race = svc.Get<RACE>(svc.GetRACEForm((uint)c.RaceIndex));
					BPTD bptd = svc.Get<BPTD>(race?.Bodypartdata ?? 0u);
					// The multiplier scales raw damage. For example, a limb multiplier of 2 turns
					// 30 into 60.
					dmg *= BodyPartDamageMultiplier(bptd?.Bodypartslist, hitLimb.Value);
				}

				// Incoming-damage mitigation, applied before the friendly-fire gate.
				dmg = MitigateIncomingDamage(dmg, attacker, isMeleeHit, weaponInfo, damageType, out bool shieldCharged, isExplosion);

				// Friendly fire gate between two players.
				if (attacker != null && attacker.EntityId != this.EntityId
					&& worldState.ActorManager.HasPeer(attacker.EntityId) && worldState.ActorManager.HasPeer(this.EntityId))
				{
					if (worldState.WorldType == Logic.Common.WorldTypes.Lobby)
					{
						if (worldState.BabylonManager?.Match?.State?.roundstarted != true)
						{
							Logging.Write(LogLevel.Debug, "NW lobby PvP damage not applied. Attacker {0}, Victim {1}", TypeHelpers.ToHex(attacker.EntityId), TypeHelpers.ToHex(EntityId));
							return causedDeath;
						}
					}
					else
					{
						PlayerCoreSnapshotComponent attackerPlayer = attacker.GetComponent<PlayerCoreSnapshotComponent>();
						PlayerCoreSnapshotComponent victimPlayer = this.GetComponent<PlayerCoreSnapshotComponent>();
						if (attackerPlayer != null && victimPlayer != null)
						{
							bool hasBounty = BountyManager.TotalBounty(victimPlayer) > 0;
							if (hasBounty)
							{
								// A victim with a bounty is always fair game; engage PVP unless both are already flagged.
								if (!attackerPlayer.PVPFlag || !victimPlayer.PVPFlag)
									worldState.Pvp.EngagePvp(this, attacker);
							}

							// Because of short-circuiting, TryHandlePvpAttack runs only when there
							// is no bounty and not both players are flagged.
							bool pvpAllowed = hasBounty
								|| (attackerPlayer.PVPFlag && victimPlayer.PVPFlag)
								|| worldState.Pvp.TryHandlePvpAttack(attacker, this);

							// Mods may override the decision: a block returns early, an allow forces full PVP damage.
							if (worldState.Mods?.Events.HasHandlers("playerDamage") == true)
							{
								PlayerDamageEvent evt = worldState.Mods.Events.Raise("playerDamage", 
									new PlayerDamageEvent(attacker, this, dmg, pvpAllowed));
								// A mod can only flip the decision: a block returns with no
								// damage, and an allow skips slap scaling.
								if (evt.allowed != pvpAllowed)
								{
									if (!evt.allowed)
									{
										Logging.Write(LogLevel.Debug, "PVP damage blocked by a mod. Attacker {0}, Victim {1}", TypeHelpers.ToHex(attacker.EntityId), TypeHelpers.ToHex(EntityId));
										return causedDeath;
									}
									pvpAllowed = true;
								}
							}

							if (!pvpAllowed)
							{
								// Disallowed PvP still deals damage, scaled by PvpSlapDamageMod.
								dmg *= PvpSlapDamageMod;
								Logging.Write(LogLevel.Debug, "PVP slap damage {0:0.##}. Attacker {1} - PVP: {2}, Victim {3} - PVP: {4}", dmg, TypeHelpers.ToHex(attacker.EntityId), attackerPlayer.PVPFlag, TypeHelpers.ToHex(EntityId), victimPlayer.PVPFlag);
							}
						}
					}
				}

				// Combat-state pulse for behaviors that react to being hit, only for a named attacker
				// other than this actor.
				if (attacker != null && attacker != this)
				{
					TriggerOnCombatHit(attacker, weaponInfo?.FormID ?? 0u, isMeleeHit, shieldCharged);
					worldState.StoryTellers?.NotifyActorHit(attacker, this, weaponInfo?.FormID ?? 0u);
				}

				if (isCriticalHit && attacker != null && attacker != this)
				{
					attacker.TriggerOnCombatCriticalHit(this, weaponInfo?.FormID ?? 0u, isMeleeHit);
					worldState.ChallengeManager?.RecordStat(attacker, "Critical Shots Hit", 1u, ChallengeTarget.Of(this));
				}

				// Data-driven incoming-damage modifiers, applied before the health maths.
				if (attacker != null && attacker != this && dmg > 0f)
					dmg = ModifyIncomingCombatDamage(attacker, weaponInfo?.FormID ?? 0, isMeleeHit, dmg);

				float curHp = GetCurrentHP();
				float finalHP = curHp - dmg;
				// Last-chance heal: when the hit would leave 1 HP or less, a charge remains and
				// EpicRank is non-zero, health resets to the NPC base health (200 if unknown). One
				// charge is spent, and the hit then applies against that value.
				if (finalHP <= 1.0f && EpicHeals != 0 && this.GetComponent<ActorCoreSnapshotComponent>().EpicRank != 0)
				{
					worldState.ShowHUDMessageAll(MessagesForms.MsgSavedbyPerks);
					worldState.QueueAll(new PlaySoundMsg
					{
						SourceEntityID = this.EntityId,
						FormID = SoundDescriptors.GenericHitPerk,
					});

					float healValue = worldState.DataService.GetNPCBaseData(baseNPCType.GetFormID())?.BaseHealth ?? 200f;
					SetHealth(healValue, "EPIC HEALTH");
					finalHP = healValue;

					--EpicHeals;
				}

				// Only the lower bound matters here. For example, 30 HP minus 45 damage gives -15,
				// clamped to 0.
				finalHP = Math.Clamp(finalHP, 0f, float.MaxValue);

				Logging.Write(LogLevel.Debug, "Applying {0} dmg to entity {1}, basehp {2} - hp current {3} - hp remaining {4} after dmg", dmg, TypeHelpers.ToHex(EntityId), c.BaseHealth, GetCurrentHP(), finalHP);

				if (worldState.Mods?.Events.HasHandlers("damage") == true)
				{
					worldState.Mods.Events.Raise("damage", new DamageEvent(attacker, this, dmg));
				}

				// Armor condition wears per hit taken, for players and lobby bots, when there is a real
				// attacker or a damage type and the mitigated damage is above zero.
				bool actualAttacker = (attacker is not null && attacker != this) || damageType != 0u;
				// Armor wears only on players or lobby bots, for a hit from another actor or with
				// a damage type, and only when damage is still above zero.
				if ((IsSessionBound || AI?.Babylon != null) && actualAttacker && dmg > 0f)
					DamageRandomWornArmorPiece(dmg);

				// Downed actors take damage through ApplyDownedDamage; others get the clamped
				// health. Either returning true counts as a kill and credits the attacker, which
				// may be null.
				if (IsBleedingOut ? ApplyDownedDamage(dmg, attacker) : SetHealth(finalHP, "Dmg from attacker " + (attacker != null ? TypeHelpers.ToHex(attacker.EntityId) : null)))
				{
					causedDeath = true;

					CreditDeath(attacker);
				}

				// NPC-targeted crimes by players.
				if (IsAI && attacker != null && attacker.IsSessionBound && attacker.EntityId != this.EntityId)
					worldState.BountyManager?.RegisterNpcCrime(attacker, this, causedDeath);

				// Damage from a non-sneaking attacker alerts the surroundings.
				if (IsAI && attacker != null && !attacker.IsSneaking() && attacker != this)
					worldState.WorldSim?.EmitDamage(LocationId, Position, DamageAlertRadius, dmg, attacker.EntityId, (attacker, this));

				LimbType? mappedLimb = MapHitLimb(hitLimb);

				if (!causedDeath && IsSessionBound && attacker != null && attacker != this && dmg > 0f)
					ApplyPlayerLimbDamage(dmg * 100f / MathF.Max(1f, c.BaseHealth), mappedLimb);

				// Surviving AI reacts in a fixed order: incoming fire, threat, limb damage,
				// evasion, ambush wake, attack reaction, hurt action, hit animation, then a call
				// for help.
				if (!causedDeath && IsAI)
				{
					if (dmg > 0f)
						AI?.Babylon?.NotifyIncomingFire(attacker);

					AI?.Combat?.RegisterThreat(attacker, dmg);

					// Accumulate damage and check for limb thresholds
					AI?.ApplyLimbDamage(dmg * 100f / MathF.Max(1f, c.BaseHealth), mappedLimb);

					AI?.Combat?.TryEvadeThreat(attacker);

					// Getting shot wakes a disabled (ambush) AI.
					if (AI?.Disabled == true)
						worldState.AmbushManager?.WakeOnAttacked(this);

					AI?.Combat?.ReactToAttack(attacker);

					AI?.CallAction(AINodeActions.GotHurt, attacker);
					TryPlayHitReaction();
					AI?.CallForHelp(attacker);
				}

				// Mysterious Stranger check on non-lethal player hits on AI.
				if (!causedDeath && IsAI && attacker?.IsSessionBound == true && attacker != this && dmg > 0f)
					worldState.NukeZones?.TryMysteriousStranger(attacker, this, weaponInfo);
			}

			return causedDeath;
		}

		public bool IsBlockingState { get; private set; }

		/// <summary>Clears the cached slot-sum; next GetDamageResist recomputes fresh.</summary>
		internal void InvalidateArmorResists()
		{
			// Forces the next GetDamageResist call to recompute instead of waiting for the time
			// window.
			cachedArmorResists = null;
		}

		// Cached mitigation lookup: the equipped slot-sum depends only on equipment + level, so it
		// recomputes at most ~1/s per target.
		public float GetDamageResist(uint damageType)
		{
			var cached = cachedArmorResists;
			// Recomputes when the cache is empty or older than 1000 timestamp units. Level comes
			// from the player session, or from CombatLevel for AI.
			if (cached is null || worldState.Timestamp - cachedArmorResistsAt > 1000u)
			{
				int level = Session?.PlayerSession?.Level ?? CombatLevel;
				cached = worldState.ArmorInfo.GetEquippedResists(Inventory?.GetAllItems() ?? new List<InventoryItemNetworkData>(), level);
				cachedArmorResists = cached;
				cachedArmorResistsAt = worldState.Timestamp;
			}

			// The cache holds every damage type at once; a type missing from it counts as 0.
			float resists = cached.GetValueOrDefault(damageType);

			// Actor-value resistance for this damage type, then perk resistance.
			uint resistActorValue = ArmorInfoManager.ResistActorValueForDamageType(damageType);
			// Only positive actor-value resistance is added, so a negative value never lowers the
			// armor sum.
			if (resistActorValue != 0u && TryGetDisplayValue(resistActorValue, out float actorValueResist) && actorValueResist > 0f)
				resists += actorValueResist;

			// Perk resistance is added last, and the total is returned unclamped.
			return resists + (CombatPerks?.ExtraResistance(damageType) ?? 0f);
		}
	}
}
