using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes
{
	public partial class Actor : TesObject
	{
		private float MitigateIncomingDamage(float dmg, Actor attacker, bool isMeleeHit,
			WeaponAmmoMapModel weaponInfo, uint damageType, out bool wasBlocked, bool isExplosion = false)
		{
			wasBlocked = false;
			// An actor hitting itself counts as having no attacker, so attacker perks, blocking
			// and OnHitReceive are all skipped.
			var hasAttacker = attacker != null && !ReferenceEquals(attacker, this);
			// Zero or negative damage passes through unchanged. So does a hit with no outside
			// attacker, no damage type and no weapon. In both cases wasBlocked stays false.
			if (dmg <= 0f || (!hasAttacker && damageType == 0 && weaponInfo == null))
				return dmg;

			var attackerPerks = hasAttacker ? attacker.CombatPerks : null;
			var victimPerks = CombatPerks;
			var ctx = new BabylonBotPerks.Context(
				weaponInfo?.FormID ?? 0,
				attacker,
				default,
				default,
				default,
				null);

			if (attackerPerks != null)
			{
				// Attacker perks scale the raw damage before any resistance. The explosion flag is
				// set when the caller says so or the projectile has a positive explosion radius.
				dmg = attackerPerks.OutgoingDamage(
					dmg,
					weaponInfo?.FormID ?? 0,
					this,
					isExplosion || weaponInfo?.ProjectileInfo?.ExplosionRadius is > 0f);
			}

			// Penetration multiplies the victim's resistance and is clamped to 0..1 below, so
			// perks can only lower resistance. Example: resist 200 at penetration 0.6 gives 120.
			var penetration = attackerPerks?.Modify(
				EntryPoints.OnDamageResistDeteriorationPenetrationUseSigArmaModifier,
				1f,
				new BabylonBotPerks.Context(weaponInfo?.FormID ?? 0, this)) ?? 1f;

			float EffectiveResistance(uint type)
				=> GetDamageResist(type) * Math.Clamp(penetration, 0f, 1f);

			var damageTypeWeights = weaponInfo?.DamageTypeWeights;
			float resisted;
			// An explicit damage type overrides the weapon's per-type weights.
			if (damageType != 0)
			{
				resisted = ArmorInfoManager.ResistDamage(dmg, EffectiveResistance(damageType));
			}
			else if (damageTypeWeights == null || damageTypeWeights.Count == 0)
			{
				// This is the fallback type when neither a damage type nor weights are given.
				resisted = ArmorInfoManager.ResistDamage(dmg, EffectiveResistance(ArmorInfoManager.DamageTypePhysical));
            }
			else
			{
				// Projectile splits per DATA damage types; each share resisted by
				// its own AV. Weights < 1 (rock/landmine) bleed through full size.
				resisted = 0f;
				var totalShare = 0f;
				foreach (var (type, weight) in damageTypeWeights)
				{
					resisted += ArmorInfoManager.ResistDamage(dmg * weight, EffectiveResistance(type));
					totalShare += weight;
				}
				// If the weights sum below 1, the rest of the damage is added unresisted. Example:
				// 100 dmg with weights summing to 0.6 adds 40 as is. The 0.999 tolerance keeps
				// float rounding from adding a sliver.
				if (totalShare < 0.999f)
					resisted += dmg * (1f - totalShare);
            }
			// A block only counts for a melee hit from a real attacker the victim is facing. It
			// keeps 30% of the resisted damage, so 50 becomes 15.
			wasBlocked = isMeleeHit && hasAttacker && IsBlockingState && IsFacingToward(attacker);
			if (wasBlocked)
			{
				resisted *= 0.3f;
				wasBlocked = true;
			}
			// This logs only when armour or blocking changed the value.
			if (resisted != dmg)
			{
				Logging.Write(LogLevel.Debug,
					"Mitigating {0:0.#} -> {1:0.#} dmg on {2} (physResist {3:0.#}, blocked {4})",
					dmg, resisted, EntityId.ToHex(),
					GetDamageResist(ArmorInfoManager.DamageTypePhysical), wasBlocked);
			}
			// Victim perks run after armour and block, so they scale the already mitigated value.
			// Explosions get their own pass even without an attacker.
			if (victimPerks != null && hasAttacker)
				resisted = victimPerks.Modify(EntryPoints.OnHitReceive, resisted, ctx, true);
			if (victimPerks != null && isExplosion)
				resisted = victimPerks.Modify(EntryPoints.OnExplosionReceived, resisted, ctx, true);
			return resisted;
		}

		/// <summary>
		/// One equipped armour piece takes the wear per call. Pieces without health data count as
		/// intact, and pieces at 0 health are skipped.
		/// </summary>
		private void DamageRandomWornArmorPiece(float incomingDamage)
		{
			var items = Inventory?.GetAllItems();
			if (items == null)
				return;

			// Actors worn pieces only (not inventory-only garbage).
			var candidates = items.Where(i =>
				i.IsEquipped &&
				worldState.ArmorInfo.IsArmor(i.ItemFormID) &&
				(i.ExtraDataList?.OfType<ExtraDataHealth>().FirstOrDefault()?.health ?? 1f) > 0f).ToList();

			// With no eligible worn armour, nothing wears down.
			if (candidates.Count == 0)
				return;

			var picked = candidates[MersenneRandom.Random(0, candidates.Count)];
			worldState.ItemCondition.ReduceArmorCondition(this, picked.SerializeID, incomingDamage);
		}

		/// <summary>
		/// This is a flat check on yaw only, with height ignored. Heading 0 looks along +Y. A
		/// positive dot product means the other actor is within 90° either side of the look
		/// direction. Exactly sideways does not count.
		/// </summary>
		private bool IsFacingToward(Actor other)
		{
			var delta = other.Position - Position;
			
			var lookX = MathF.Sin(Rotation.Z);
			var lookY = MathF.Cos(Rotation.Z);
			return (lookX * delta.X + lookY * delta.Y) > 0f;
		}

		private void UpdateBlockingFromClientBehavior(ActorBehaviorComponent comp)
		{
			var wasBlocking = IsBlockingState;
			// The start conditions are tested first, so a start idle wins even if a stop condition
			// also holds.
			if (comp.NetAction_ActionId == ActionBlockAnticipate
			    || BlockStartIdles.Contains(comp.NetAction_IdleFormID))
			{
				IsBlockingState = true;
			}
			else if (IsBlockingState
			         && (BlockStopIdles.Contains(comp.NetAction_IdleFormID)
			             || (comp.NetAction_ActionId is not (0 or ActionBlockHit)
			                 || comp.LookingAction_InCombatAttack
			                 || comp.Sprinting
			                 || !comp.WeaponDrawn)))
			{
				IsBlockingState = false;
			}

			if (wasBlocking != IsBlockingState)
			{
				Logging.Write(LogLevel.Info, "Actor {0} block state -> {1} (action {2:X8}, idle {3:X8})",
					EntityId.ToHex(), IsBlockingState, comp.NetAction_ActionId, comp.NetAction_IdleFormID);
			}
		}

		public void ApplyRadiation(float rads)
		{
			// Negative rads lower the total here but never heal.
			SetRads(currentRads + rads);

			// Ghoulish
			// Gain passive HP when exposed to rads
			if (rads > 0f)
			{
				if (!IsDead)
				{
					var babylon = AI?.Babylon;
					if (babylon != null)
					{
						// Heal is the perk value from 0, times rads. It is capped by the same rad
						// ceiling as ApplyRadHealthCeiling, using the updated rads, but without
						// the 1 HP floor.
						var healAmount =  babylon.Perks.Modify(
								                  EntryPoints.OnReceiveRadsHealModifier,
								                  0f, default) * rads;
						var comp = GetComponent<ActorCoreSnapshotComponent>();
						if (healAmount > 0f && comp != null)
						{
							SetHealth(MathF.Min(
								          /* MaxHealth = BaseHealth */
								          comp.BaseHealth * MathF.Max(
									          0f, 1f - currentRads / LethalRads),
								          GetCurrentHP() + healAmount),
								"Ghoulish");
						}
					}
				}
			}
		}

		public void RemoveRadiation(float rads)
		{
			Logging.Write(LogLevel.Debug, "Removing {0} rads from entity {1}", rads, EntityId.ToHex());

			SetRads(currentRads - rads);
		}
		public void SetRads(float rads)
		{
			// Disabled actors keep their rads unchanged.
			if (Disabled) return;

			// This must be read before currentRads is overwritten. The mutation roll happens only
			// when rads rise.
			var radsIncreased = rads > currentRads;
			currentRads = MathF.Max(0, rads);
			// The sent value is capped at short.MaxValue, while currentRads keeps the full amount.
			SetActorValue(RadsActorValue, 0f,
				false, 0f, 0f,
				MathF.Min(currentRads, short.MaxValue), 0);
			ApplyRadHealthCeiling();
			if (radsIncreased)
				TryRadMutation();
		}

		/// <summary>
		/// Session players and AI bots with babylon; plain robots/creatures skip RADS HP cap.
		/// </summary>
		internal bool UsesRadiationHealthCeiling =>
			IsSessionBound && (!IsAI || AI?.Babylon != null);

		private void ApplyRadHealthCeiling()
		{
			if (Disabled || !UsesRadiationHealthCeiling || IsDead || IsBleedingOut)
				return;

			var core = GetComponent<ActorCoreSnapshotComponent>();
			if (core == null || core.BaseHealth <= 0f)
				return;

			// Full rads (1000+) => 1HP; 0 rads => full BaseHealth (same scale as Ghoulish regen cap)
			var maxHealth = MathF.Max(1f, core.BaseHealth * (1f - currentRads / LethalRads));
			// The 0.5 slack avoids resetting health for rounding noise. This only lowers health,
			// never raises it.
			if (GetCurrentHP() > maxHealth + 0.5f)
				SetHealth(maxHealth, "rad HP lock");
		}

		/// <summary>
		/// Set all the defaults for the actor if he is an AI - npcFormID is used if he has session property - it will default to PlayerFaction and player base component which is important for enabling/disabling things in ActorSnapshots
		/// </summary>
		public void SetDefaultsForActor(AccountSession session = null, uint locationid = WorldStateService.Appalachia, FormIndexLists.RaceList raceindex = FormIndexLists.RaceList.Race_Human_Female, bool skipLoadout = false, float baseHealth = 150, short level = 1, FormIndexLists.NPCs npc = FormIndexLists.NPCs.PlayerFemale, uint outfit = 0)
		{
			// No session means AI. AI actors skip the raw keyword lookups, player currencies and
			// player components below.
			IsAI = session == null;
			// Humans rely on RACE UIKeywords for name markers. DataService.GetRACE returns JSON-projected
			// Keywordslist (names only) which does not set IsHuman - resolve raw form codes once here.
			var raceUiKeywords = IsAI ? null : worldState.DataService.GetRawKeywords(raceindex.GetFormID());
			// Resolved before UpdateComponent because the lambda uses them. NPC keywords are
			// applied before race keywords.
			var npcUiKeywords = IsAI
				? null
				: worldState.DataService.GetRawKeywords(npc.GetFormID());

			UpdateComponent<ActorCoreSnapshotComponent>(item =>
			{
				item.BaseHealth =  baseHealth;
				item.Health[0] = 0;
				item.Health[1] = 0;
				item.Health[2] = 0;
				item.ActorLifeState = 0;
				item.RaceIndex = Race = raceindex;
				item.Disabled = 0;
				item.ProcessMe = true;
				if (!IsAI)
				{
					// This field is an fixed string and determines what name tag actually shows
					Name = session.AccountInfo.DisplayName;
					// Empty the name partially, the nametag only shows when it's empty
					item.Name = string.Empty;
					
					// Nametag colours and saddlebag labels - only valid on Atomic
					if (worldState.WorldType == WorldTypes.Atomic)
					{
						// Adjust nameplate coloured humanoid - white
						ActorUiKeywords.Apply(item.UiKeyWordFlags, npcUiKeywords);
						ActorUiKeywords.Apply(item.UiKeyWordFlags, raceUiKeywords);
					}
				}

				// Ensure the prediction health is cleared
				for (var i = 0; i < 8; i++)
				{
					// All 8 prediction slots point at this actor with a zero ack, so no stale
					// acknowledgement carries over.
					item.PredictionHealth[i].EntityId = EntityId;
					item.PredictionHealth[i].AckIndex = 0;
				}
			});

			SetActorValue(ExperienceActorValue, 0f);
			SetActorValue(0x32C, 0f, false, 0, 0, 0, 1);
			if (Settings.Instance.WeightCheat)
			{
				SetActorValue(CarryWeightActorValue, 
					76000f, 
					false, 
					76000f, 0, 0, 32767);
			}

			if (IsSessionBound)
			{
				session.PlayerSession.ExperiencePoints = 0;
				session.PlayerSession.Level = 1;
			}
			
			UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
			{
				item.BehaviorComponent = new ActorBehaviorComponent
				{
					TimeStamp = worldState.Timestamp
				};
			});

			// Assign each actor container to his own entity id, this way each _Actor_ can have his own inventory context
			if (!worldState.Inventories.Exists(EntityId))
				worldState.Inventories.CreateContainer(EntityId, false, actor:this);

			if (IsAI)
			{
				// AI factions come from the NPC base data. If it lists none, Factions is left
				// unchanged.
				DisablePlayerComponents();

				var pdata = worldState.DataService.GetNPCBaseData(npc.GetFormID());
				if (pdata?.Factions != null)
					Factions = pdata.Factions.ToList();
			}
			else
			{
				var factionForm = worldState.DataService.QueryOne<FACT>(item => item.EditorId == "PlayerFaction");
				Factions = new List<Faction> { new() { FormID = factionForm.FormID, Rank = 0 } };

				EnableComponent<PlayerCoreSnapshotComponent>();
				EnableComponent<ScriptObjectSnapshotComponent>();
			}

			// Actors (A)dd the race assigned keywords
			var raceForm = worldState.DataService.Get<RACE>(worldState.DataService.GetRACEForm((uint)Race));
			if (raceForm != null)
			{
				uint unarmedWeapon = raceForm.Unarmedweapon;
				if (unarmedWeapon != 0)
					this.UnarmedWeapon = unarmedWeapon;
				//FO76 - npc template may specify a race, then the race specifies what keywords it has tied to it, tie them too all npc's - this is why some race keywords brings triggers to traps e.g those from GECK -> Deathclaw\Creatures etc.
				AddBaseKeywords(raceForm.Keywordslist?.Keywords);
			}
			// (A)dd the NPC_ assigned keywords
			var npcForm = worldState.DataService.Get<NPC_>(baseNPCType.GetFormID());
			// The NPC_ keywords are added after the race keywords. Both go through
			// AddBaseKeywords.
			AddBaseKeywords(npcForm?.Keywordslist?.Keywords);

			if (!skipLoadout)
				GetLoadout(npc, outfit);

			if (!IsAI)
			{
				// Testing: Starting inventory currency
				worldState.Inventories.AddCurrency(EntityId, 0xF, 1000);  // caps			  
				// Currencies are added before the PlayerCore update so that OwnedCurrency below
				// includes them.
				worldState.Inventories.AddCurrency(EntityId, 0x3F7410, 0);		// reputation common
				worldState.Inventories.AddCurrency(EntityId, 0x3FCBB3, 0);		// reputation rare
				worldState.Inventories.AddCurrency(EntityId, 0x3FCBB4, 0);		// reputation legendary
				worldState.Inventories.AddCurrency(EntityId, 0x42175F, 0);		// silver bullion
				worldState.Inventories.AddCurrency(EntityId, 0x421760, 0);		// gold bullion
				worldState.Inventories.AddCurrency(EntityId, 0x538F6D, 2);		// gold bar 
				worldState.Inventories.AddCurrency(EntityId, 0x557B22, 0);		// scrip
				worldState.Inventories.AddCurrency(EntityId, 0x55C1C8, 0);		// 32mm
				worldState.Inventories.AddCurrency(EntityId, 0x5AD146, 0);		// samples

				UpdateComponent<PlayerCoreSnapshotComponent>(item =>
				{
					item.Transporting = true;
					item.TransportReason = ActivationResult.StartCasino;
					item.TradeInvitationPlayerEntityIds = Enumerable.Repeat(uint.MaxValue, 8).ToArray();
					item.VivoxVoiceChatStatus = VivoxChatStatus.Talking;
					item.VivoxChannelType = VivoxChannelType.None;
					item.TradePartnerEntityId = uint.MaxValue;
					item.WeaponAmmoRefID = uint.MaxValue;
					item.CampWorkbenchId = uint.MaxValue;
					// Both "no team" values, 0 and uint.MaxValue, become -1 cast to uint, which is
					// 0xFFFFFFFF. Any other TeamId passes through.
					item.MemberPlayerTeamId = (uint)(TeamId == 0 || TeamId == uint.MaxValue ? -1 : (int)TeamId);
					item.TradePartnerEntityId = uint.MaxValue;
					item.LastMoveCampTimestamp = 0x0;
					item.IsPacifist = Settings.Instance.ServerMode is WorldTypes.Vault94 or WorldTypes.Atomic;
					BountyManager.SyncWantedState(item);
					item.StashCarryWeightLimit = 12000.0f;
					item.HealthPreviewValue = 0f;
					item.StashContainerID = StashID;
					if (worldState.WorldType == WorldTypes.Atomic)
						item.PlayerVisitorType = WorldTypes.Vault1st;
					item.OwnedCurrency = worldState.Inventories.GetCurrencies(EntityId);
					item.TutorialFlagsA[0] = 0u;
					item.TutorialFlagsA[1] = 0u;
					item.TutorialFlagsA[2] = 0u;
					item.TutorialFlagsA[3] = 0u;
					item.TutorialFlagsA[4] = 0u;
				});

				SetActorValue(ActionPointsActorValue, 400); // Maximum AP is at 500
				var specialValue = (short)(worldState.WorldType == WorldTypes.Atomic ? 9 : 1); // Atomic: 9 anywhere else 1
				// SPECIAL
				SetActorValue(0x2C2, specialValue); // Strength
				SetActorValue(0x2C3, specialValue); // Perception
				SetActorValue(0x2C4, specialValue); // Endurance
				SetActorValue(0x2C5, specialValue); // Charisma
				SetActorValue(0x2C6, specialValue); // Intelligence
				SetActorValue(0x2C7, specialValue); // Agility
				SetActorValue(0x2C8, specialValue); // Luck
				// This runs after SPECIAL is set, so carry weight sees the new values.
				RefreshCarryWeight();

				SetActorValue(0x32C, 0f, false, 0, 0, 0, level);
				SetActorValue(0x505BD2, 0f, false, 0, 0, 0, 1);
				SetActorValue(0x314, 0f, false, 0, 0, 0, 1);
				SetActorValue(0x2F8, 0f, false, 0, 0, 0, 0);
				
				// Ghoulish
				SetActorValue(HungerActorValue, 0f);
				SetActorValue(ThirstActorValue, 0f);
			}

			if (!IsAI && !IsInCharGen)
				worldState.Inventories.Equip(EntityId, true, 138043);

			// Actors named Audience or Speaker get no AI node or combat triggers.
			var isSpeakerOrAudience = false;
			switch (this.Name)
			{
				case "Audience":
				case "Speaker":
					isSpeakerOrAudience = true;
					break;
			}

			// Establish AI for entity
			if (IsAI && !isSpeakerOrAudience)
			{
				AI = new AINode(this, worldState);
				AI.AddTrigger(AINodeActions.Detected, (_, node, target) =>
				{
					// Reaction trigger when AI detects character
					if (target is { IsSessionBound: true } && node.Actor.IsAggressiveTo(target) && ReferenceEquals(node.Combat.Target, target) && !InCombat(target.Session.PeerIndex))
						SetCombat(target.Session.PeerIndex);
				});

				AI.AddTrigger(AINodeActions.LostTarget, (_, node, target) =>
				{
					// Reaction trigger when AI loses sight of character
					// Triggers when a session bound player or AI leaves an actors Presence
					if (target is { IsSessionBound: true } && node.Actor.IsAggressiveTo(target) && ReferenceEquals(node.Combat.Target, target))
					{
						var lastSeekTime = node.LastSeekTime;
						// If timestamp outruns current delay - reset target
						if (worldState.Timestamp - lastSeekTime > 5000)
						{
							node.Combat.RemoveTarget();
							SetCombat(target.Session.PeerIndex, false);
							target.Session.ActiveActor.TryRemoveMusicType(MusicTypes.CombatMissileSilo);
						}
					}
				});
				
				AI.AddTrigger(AINodeActions.Attack, (_, node, target) =>
				{
					// Ignore targets currently loading level
					// Reaction trigger when AI decides to attack
					if (target.Disabled || target.LoadingScreenWaitState != LoadingScreenWaitStates.LoadingScreen_LoadingScreen_IndicatingPlayerControl)
						return;
					// A delay of 0 means no attack has happened yet, so the first trigger always
					// fires.
					var currentAttackDelay = AI.CurrentAttackDelay;
					if (worldState.Timestamp > currentAttackDelay || currentAttackDelay == 0)
					{
						Logging.Write(LogLevel.EncounterInfo, "AI {0} attack trigger. Target: {1} Time: {2}",
							EntityId.ToHex(), target.EntityId.ToHex(), worldState.Timestamp);
						var (_, weaponInfo) = Inventory.GetEquippedWeapon();
						// This falls back to a melee weapon. With neither, no attack happens and
						// no delay is set.
						if (weaponInfo == null)
							weaponInfo = Inventory.GetMeleeWeapon().weaponInfo;
						if (weaponInfo == null)
							return;
						Logging.Write(LogLevel.Debug, "AI {0} is attacking. Target: {1} Time: {2} - Weapon: {3} ({4}) - Ammo {5}",
							EntityId.ToHex(), target.EntityId.ToHex(), worldState.Timestamp,
							weaponInfo.Name, weaponInfo.FormID.ToHex(), weaponInfo.AmmoId.ToHex());
						// The next delay is set before attacking, so repeat triggers during this
						// attack are ignored.
						AI.SetCurrentAttackDelay(worldState.Timestamp + NextAttackDelayMs(weaponInfo));
						// Initiate actual attack
						DoAttack(weaponInfo);
					}
				});
			}
		}

		public void SetWorldMarkers()
		{
			if (IsAI)
				return;
			// The list is cleared first, so markers no longer returned are dropped. Every marker
			// is then made visible and fast-travel enabled.
			MapMarkers.Clear();
			foreach (var marker in worldState.DataService.GetAllMarkers())
				MapMarkers.TryAdd(marker.FormID, MapMarkerFlags.VISIBLE | MapMarkerFlags.FAST_TRAVEL | MapMarkerFlags.IN_GAME_LOAD);
		}

		private bool IsEquippableItem(uint formId) =>
			worldState.DataService.GetSignatureByFormID(formId)?.Signature is
				WorldSpaceSignature.WEAP or
				WorldSpaceSignature.ARMO;
	} 
}
