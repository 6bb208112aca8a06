using System.Diagnostics.CodeAnalysis;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.EFID;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Attributes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Classes;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.World.Babylon;
using Server76.Logic;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Server76.Logic.Data;
using Discord.Rest;
using System.Numerics;
using Discord.WebSocket;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        /// <summary>
        /// Resets the actor
        /// </summary>
        [FunctionForm(Form = "Respawn", ListType = ListType.Member)]
        public void Respawn()
        {
            // Resetting the last client fire point ensures that we will be able to fire again
            LastClientFirePoint = -1;
            NuclearWinterKillCredited = false;
            // Cancel any deferred interior respawn so it does not teleport the actor again.
            if (interiorRespawnTimerId != 0)
            {
                worldState.TimerService.Delete(interiorRespawnTimerId);
                // 0 means no timer is pending, which the check above relies on.
                interiorRespawnTimerId = 0;
            }
            var actorSnapshotComponent = GetComponent<ActorCoreSnapshotComponent>();
            // Resets the bleedout and revive
            // Also checks if the actor is in the downed state and sets it back to default if it is.
            EndBleedout();
            AbandonRevive();
            if (actorSnapshotComponent != null && IsDownedLifeState(actorSnapshotComponent.ActorLifeState))
            {
                UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.ActorLifeState = ActorLifeState.Normal;
                });
            }
            IsDead = false;
            // Expire all active effects
            worldState.EffectsManager.ClearEffectsOnRespawn(this);
            // Restore the respawn health
            if (actorSnapshotComponent != null)
                SetHealth(actorSnapshotComponent.BaseHealth, "Respawn");
            // Clear radiation level
            SetRads(0f);

            RestorePlayerLimbs();

            // The earlier block covers only downed states. This update forces Normal for every
            // life state and also clears the death fade and the disabled flag.
            UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.ActorLifeState = ActorLifeState.Normal;
                item.DeathFade = false;
                item.Disabled = 0;
            });

            // A short invulnerability window after respawning.
            SetInvunerable(5f);
            return;
        }


        /// <summary>
        /// Turns off every player-only and client-authoritative component on this actor.
        /// </summary>
        public void DisablePlayerComponents()
        {
            Logging.Write(LogLevel.Debug, "Disabling components related to player components for E {0} R {1}", TypeHelpers.ToHex(EntityId), ResourceId.ToString());
            DisableComponent<PlayerCoreSnapshotComponent>();
            DisableComponent<PlayerPrivateChallengeComponent>();
            DisableComponent<PlayerPrivateCoreSnapshotComponent>();
            DisableComponent<PlayerPrivatePositionListSnapshotComponent>();
            DisableComponent<PlayerPrivateQuestComponent>();
            DisableComponent<PlayerPrivateStatsComponent>();
            DisableComponent<QuickPlayPrivateBabylonDataComponent>();
            DisableComponent<ClientRealtimeMetricsComponent>();
            DisableComponent<ClientAuthBehaviorComponent>();
            DisableComponent<ClientAuthPlayerMotionComponent>();
            DisableComponent<ClientAuthProjectileComponent>();
            DisableComponent<ClientPlayerCoreSnapshotComponent>();
            DisableComponent<QuickPlayPlayerViewDataComponent>();
            DisableComponent<QuickPlaySpectatorComponent>();
            // Reserved predicted projectile ids go back to the pool. Setting the list to null
            // keeps a repeated call from releasing them twice.
            if (reservedPredictedEntityIds != null)
            {
                foreach (uint entityId in reservedPredictedEntityIds)
                    worldState.PoolService.MarkAvailable(PoolTypes.PROJECTILE, entityId);
                reservedPredictedEntityIds = null;
            }
        }

        public void ProcessProjectile(ClientAuthProjectileComponent projectileComponent)
        {
            UpdateComponent<RemoteServerActorProjectileComponent>((item) =>
            {
                item.ProjectileComponent = projectileComponent.ProjectileComponent;
            });
        }

        public void BabylonUpdateServerTime(uint timestamp)
        {
            // The server clock does not advance while the actor is bleeding out.
            if (IsBleedingOut)
            {
                return;
            }

            UpdateComponent<QuickPlayBabylonDataComponent>(item =>
            {
                item.serverTimeMS = timestamp;
            });
        }

        /// <summary>
        /// Gets an active quest instance
        /// </summary>
        public QuestInstance GetQuestInstance(FormIndexLists.Quests quest)
        {
            if (QuestInstances.ContainsKey(quest))
            {
                return QuestInstances[quest];
            }
            return null;
        }


        /// <summary>
        /// Deletes the actor off the network entirely
        /// </summary>
        [FunctionForm(Form = "Delete", ListType = ListType.Member)]
        public void Delete()
        {
            // Listeners are notified while the actor is still enabled, and Disabled is set only
            // afterwards.
            NotifyDeleting();
            Disabled = true;
        }

        public bool IsActiveState()
        {
            // Active means transport has started and the loading screen state lies within 0 to 10
            // inclusive. For example, 11 or a negative value counts as inactive.
            return TransportState > 0 && LoadingScreenWaitState >= 0 && (int)LoadingScreenWaitState <= 10;
        }

        [FunctionForm(Form = "InCombat", ListType = ListType.Member)]
        public bool InCombat(uint peerIndex)
        {
            // An actor without a core component is never in combat.
            var actorCoreSnapshot = GetComponent<ActorCoreSnapshotComponent>();
            if (actorCoreSnapshot == null)
                return false;
            return actorCoreSnapshot.IsHostile(peerIndex);
        }

        [FunctionForm(Form = "SetCombat", ListType = ListType.Member)]
        public void SetCombat(uint peerIndex, bool inCombat = true)
        {
            UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                // Hostility is kept per peer index, and false clears it for that peer only.
                item.SetHostileState(peerIndex, inCombat);
            });
        }

        public bool IsSneaking()
        {
            var remoteServerActorBehaviorComponent = GetComponent<RemoteServerActorBehaviorComponent>();
            return remoteServerActorBehaviorComponent?.BehaviorComponent?.Sneaking ?? false;
        }

        public bool IsSprinting()
        {
            var remoteServerActorBehaviorComponent = GetComponent<RemoteServerActorBehaviorComponent>();
            // Either the behavior or the motion component reporting sprint is enough.
            if (remoteServerActorBehaviorComponent?.BehaviorComponent?.Sprinting == true)
            {
                return true;
            }
            return GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent?.IsSprinting == true;
        }

        /// <summary>
        /// True while the actor is moving.
        /// </summary>
        public bool IsMoving()
        {
            return GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent?.IsMoving == true;
        }

        /// <summary>
        /// Reduces incoming exposure radiation by the radiation resistance, then by
        /// the power armor rad resist multiplier.
        /// </summary>
        public float MitigateExposureRads(float rads)
        {
            // Zero or negative rads pass through with no resistance applied.
            if (rads <= 0f)
            {
                return rads;
            }

            var reduced = ArmorInfoManager.ResistDamage(rads, GetDamageResist(ArmorInfoManager.DamageTypeRadiationExposure));

            // The multiplier applies only within [0, 1). For example, 10 rads left after armor
            // with 0.4 becomes 4.
            if (TryGetDisplayValue(PowerArmorRadResistMultAV, out var multiplier) && multiplier >= 0f && multiplier < 1f)
            {
                reduced *= multiplier;
            }

            return reduced;
        }

        /// <summary>
        /// Reduces incoming ingestion radiation by armor and stat rad resist.
        /// </summary>
        public float MitigateIngestionRads(float rads)
        {
            if (rads <= 0f)
            {
                return rads;
            }

            var reduced = ArmorInfoManager.ResistDamage(rads, GetDamageResist(ArmorInfoManager.DamageTypeRadiationIngestion));

            if (TryGetDisplayValue(StatResistRadIngestionAV, out var resistPercent))
            {
                // The percent is clamped, so 30 gives ×0.7 and 150 removes everything.
                reduced *= 1f - Math.Clamp(resistPercent, 0f, 100f) / 100f;
            }

            return reduced;
        }

        /// <summary>
        /// The contact spell of the water at the actor's exterior cell, falling back
        /// to the world's default water.
        /// </summary>
        private uint ResolveWaterContactSpell()
        {
            var waterType = worldState.ESM.GetExteriorCellAtGrid(CurrentCell.X, CurrentCell.Y)?.Watertype ?? 0;
            // 0 means the cell has no water type or there is no exterior cell at this grid
            // position.
            if (waterType == 0)
            {
                waterType = worldState.DataService.Get<WRLD>(WorldStateService.Appalachia)?.Water ?? 0;
            }

            // Returns 0 when there is no water form or no contact spell. Callers read 0 as no
            // contact spell.
            return worldState.DataService.Get<WATR>(waterType)?.Contactspell ?? 0;
        }

        /// <summary>
        /// Applies the water's contact spell for as long as the actor stays wet: on
        /// entry (and on a switch between dirty and toxic water); the caller ends it on
        /// exit. Radiation exposure rides on the contact spell itself.
        /// </summary>
        private void ApplySwimContactSpell()
        {
            // With an unchanged spell the old one is not ended, and the spell is applied again on
            // every call.
            var spell = CurrentWaterContactSpell;
            if (spell != swimContactSpell)
            {
                EndSwimContactSpell();
            }

            // Here the old spell has already been ended, so swimContactSpell stays 0.
            if (spell == 0)
            {
                return;
            }

            // Recorded before applying so EndSwimContactSpell can find it later.
            swimContactSpell = spell;
            worldState.PerkHandler.ApplyMagicEffectsFromSPEL(this, spell, null, 1f, 0);
        }

        /// <summary>
        /// Ends any running swim contact spell, making its effects naturally expire.
        /// </summary>
        private void EndSwimContactSpell()
        {
            if (swimContactSpell == 0)
            {
                return;
            }

            var spell = worldState.DataService.Get<SPEL>(swimContactSpell);
            // Cleared before the lookup, so later calls return early even when the SPEL form
            // cannot be found.
            swimContactSpell = 0;

            if (spell?.Effects?.Effects == null)
            {
                return;
            }

            foreach (var effectData in spell.Effects.Effects)
            {
                worldState.EffectsManager.ExpireActiveEffect(this, effectData.Baseeffect);
            }

            worldState.AddInstantEffect(this, EntityId, spell.FormID, uint.MaxValue, CastingSource.Script);
        }

        /// <summary>
        /// Whether the actor carries the Aquaboy or Aquagirl perk.
        /// </summary>
        public bool HasAquaticRadImmunityPerk()
        {
            var dataService = worldState.DataService;
            // Either perk is enough, and indexes are resolved for the current world type.
            return ActorPerkIndexes.Contains(dataService.GetPERKIndex(AquaboyPerkFormID, worldState.WorldType))
                || ActorPerkIndexes.Contains(dataService.GetPERKIndex(AquagirlPerkFormID, worldState.WorldType));
        }

        /// <summary>
        /// Can this actor contract the disease? An all-disease cooldown follows any
        /// contraction, a disease that is still running can't be contracted again,
        /// and a disease that has since cleared still faces its own cooldown.
        /// </summary>
        internal bool CanContractDisease(uint spellId)
        {
            if (spellId == 0 || DateTime.UtcNow < allDiseaseImmunityUntil)
            {
                return false;
            }

            // The stored value is the end of this disease's own window, even though the variable
            // is named started.
            if (diseaseImmunityUntil.TryGetValue(spellId, out var started) && DateTime.UtcNow < started)
            {
                return false;
            }

            if (activeDiseases.TryGetValue(spellId, out var contractedAt))
            {
                // A tracked disease blocks only until its duration has run out. For example, a 600
                // s disease contracted 700 s ago no longer blocks, provided the immunity windows
                // above have passed.
                return (DateTime.UtcNow - contractedAt).TotalSeconds >= GetDiseaseDurationSeconds(spellId);
            }

            return true;
        }

        /// <summary>
        /// Records a running timed disease and opens its immunity windows: the
        /// all-disease cooldown, and the disease's own duration plus cooldown.
        /// Called once the contraction has actually taken.
        /// </summary>
        public void RegisterDiseaseSpell(uint spellId, uint elapsedSeconds = 0)
        {
            if (spellId == 0)
            {
                return;
            }

            var duration = GetDiseaseDurationSeconds(spellId);
            // Zero duration means the disease is untimed. It is not tracked and opens no immunity
            // windows.
            if (duration == 0)
            {
                return;
            }

            // Track the running disease. The origin is backdated by the time already
            // served, so a restore resumes the cure timer and the leftover immunity
            // windows.
            activeDiseases[spellId] = DateTime.UtcNow.AddSeconds(-elapsedSeconds);
            // The windows are measured from the backdated origin. With 300 s already served and an
            // 1800 s cooldown, the all-disease window ends 1500 s from now.
            var started = activeDiseases[spellId];
            // If the global is missing, 1800 seconds are used.
            var allCooldown = worldState.DataService.Get<GLOB>(0x003DF033)?.Fltv ?? 1800f;
            var diseaseCooldown = worldState.DataService.Get<GLOB>(0x003DF034)?.Fltv ?? DiseaseImmunitySeconds;

            // A negative cooldown counts as zero.
            var allUntil = started.AddSeconds(Math.Max(0f, allCooldown));
            // The all-disease window is only ever extended here, never shortened.
            if (allUntil > allDiseaseImmunityUntil)
            {
                allDiseaseImmunityUntil = allUntil;
            }

            // The per-disease window is duration plus cooldown from the origin. For example, 600 s
            // plus 1200 s with nothing served ends 1800 s from now.
            diseaseImmunityUntil[spellId] = started.AddSeconds(duration + Math.Max(0f, diseaseCooldown));
        }

        /// <summary>
        /// Cures a contracted disease by dropping its spell: removes the effects it
        /// applied and stops tracking it. Returns true if it was contracted.
        /// </summary>
        public bool CureDiseaseSpell(uint spellId)
        {
            if (spellId == 0)
            {
                return false;
            }

            // The spell's effects are removed even when the disease was not tracked, and the
            // return value reports tracking only. The immunity windows are left in place, so a
            // cure does not allow the disease to be contracted again at once.
            var contracted = activeDiseases.Remove(spellId);
            worldState.PerkHandler.RemoveMagicEffectsFromSPEL(this, spellId, false);
            return contracted;
        }

        /// <summary>
        /// Cures every contracted disease and returns how many there were.
        /// </summary>
        public int CureTrackedDiseases()
        {
            // The keys are copied first because CureDiseaseSpell removes entries while the loop
            // runs. The count includes entries whose duration has already run out but are still
            // tracked.
            var spells = activeDiseases.Keys.ToArray();
            foreach (var spellId in spells)
            {
                CureDiseaseSpell(spellId);
            }

            return spells.Length;
        }

        /// <summary>
        /// Cures one contracted disease, chosen at random.
        /// Returns false when nothing is contracted.
        /// </summary>
        public bool CureOneTrackedDisease()
        {
            var tracked = activeDiseases.Keys.ToArray();
            // The length check keeps the random pick from running on an empty set.
            return tracked.Length > 0 && CureDiseaseSpell(tracked[MersenneRandom.Random(0, tracked.Length)]);
        }

        /// <summary>
        /// How long, in seconds, a contracted dose of this spell runs on its bearer
        /// before the disease wears off.
        /// </summary>
        private uint GetDiseaseDurationSeconds(uint spellId)
        {
            var spell = worldState.DataService.Get<SPEL>(spellId);
            // The first effect with any duration decides. A missing spell, or one with no timed
            // effect, gives 0, which every caller treats as untimed.
            foreach (var effectData in spell?.Effects?.Effects ?? new System.Collections.Generic.List<EffectStruct>())
            {
                if (effectData.Duration != 0)
                {
                    // A nonzero effect duration is first looked up as a GLOB form. If one exists,
                    // its float value is truncated to seconds; otherwise the raw number is used as
                    // seconds.
                    var durationGlob = worldState.DataService.Get<GLOB>(effectData.Duration);
                    return durationGlob != null ? (uint)durationGlob.Fltv : effectData.Duration;
                }

                if (effectData.Effectdata?.Duration > 0)
                {
                    return effectData.Effectdata.Duration;
                }
            }

            return 0;
        }

        /// <summary>
        /// Snapshot of contracted diseases for save persistence, keyed by spell
        /// with the elapsed seconds the dose has run so far.
        /// </summary>
        public Dictionary<uint, uint> GetActiveDiseasesForSave()
        {
            var diseases = new Dictionary<uint, uint>();
            var now = DateTime.UtcNow;

            foreach (var (spellId, contractedAt) in activeDiseases)
            {
                var duration = GetDiseaseDurationSeconds(spellId);
                var elapsed = (now - contractedAt).TotalSeconds;
                // Untimed doses, doses with a negative elapsed time and doses that have run out
                // are left out of the save.
                if (duration == 0 || elapsed < 0 || elapsed >= duration)
                {
                    continue;
                }

                // Elapsed time is truncated to whole seconds, so 125.7 s is saved as 125.
                diseases[spellId] = (uint)elapsed;
            }

            return diseases;
        }

        /// <summary>
        /// Snapshot of contracted mutations for save persistence.
        /// </summary>
        public List<uint> GetActiveMutationsForSave()
        {
            // A copy, so the caller cannot change the live set.
            return activeMutations.ToList();
        }

        /// <summary>
        /// Restores contracted diseases and mutations from a loaded save. A disease
        /// resumes with its ailment effects reapplied and the cure timer backdated by
        /// the time it already ran; Parasites re-arms its water immunity window.
        /// </summary>
        private void ApplySavedSurvivalState(SaveStateActorModel state)
        {
            foreach (var mutationSpell in state.ActiveMutations ?? new List<uint>())
            {
                // announce: false restores the mutation without announcing it.
                if (AddMutation(mutationSpell, announce: false))
                {
                    Logging.Write(LogLevel.Debug, "Restored mutation {0} on actor {1}", TypeHelpers.ToHex(mutationSpell), TypeHelpers.ToHex(EntityId));
                }
            }

            foreach (var (spellId, elapsedSeconds) in state.ActiveDiseases ?? new Dictionary<uint, uint>())
            {
                var duration = GetDiseaseDurationSeconds(spellId);
                // Untimed or already-expired entries from the save are dropped.
                if (duration == 0 || elapsedSeconds >= duration)
                {
                    continue;
                }

                // The origin is backdated as in RegisterDiseaseSpell, but the immunity windows are
                // not reopened here. Parasites is the only disease that gets its window rebuilt.
                activeDiseases[spellId] = DateTime.UtcNow.AddSeconds(-elapsedSeconds);
                worldState.PerkHandler.ApplyMagicEffectsFromSPEL(this, spellId, null, 1f, elapsedSeconds);

                if (spellId == ParasitesDiseaseSpell)
                {
                    // The window covers the rest of the disease plus the immunity period: 3000 s
                    // long with 1000 s served leaves 2000 s plus DiseaseImmunitySeconds.
                    parasitesImmuneUntil = DateTime.UtcNow.AddSeconds(duration - elapsedSeconds + DiseaseImmunitySeconds);
                }

                Logging.Write(LogLevel.Debug, "Resumed disease {0} on actor {1} ({2}s of {3}s served)",
                    TypeHelpers.ToHex(spellId), TypeHelpers.ToHex(EntityId), elapsedSeconds, duration);
            }
        }

        /// <summary>
        /// Accumulates time the actor spends in water in Appalachia, rolling for a
        /// disease on entry and each time 30 seconds of exposure elapse.
        /// </summary>
        private void TickSwimDiseaseVector()
        {
            if (!IsInWater || LocationId != WorldStateService.Appalachia || IsDead || GodMode)
            {
                // -1 marks the actor as out of water, so the next call where the actor is wet
                // rolls at once instead of waiting out the 30 seconds.
                swimDiseaseExposureSeconds = -1f;
                return;
            }

            var rollNow = swimDiseaseExposureSeconds < 0f;
            // Each call counts as one second of exposure. Entry rolls on the first call with the
            // counter at 1, the next roll comes 29 calls later when the counter reaches 30, and
            // every later roll is 30 calls apart because the counter restarts at 0.
            swimDiseaseExposureSeconds = MathF.Max(0f, swimDiseaseExposureSeconds) + 1f;
            if (swimDiseaseExposureSeconds >= SwimDiseaseRollIntervalSeconds)
            {
                swimDiseaseExposureSeconds = 0f;
                rollNow = true;
            }

            if (rollNow)
            {
                RollSwimDisease();
            }
        }

        private float ResolveWaterDiseaseChance()
        {
            // A contact spell of 0 uses the dirty-water chances.
            var chances = CurrentWaterContactSpell == DirtyWaterContactSpell || CurrentWaterContactSpell == 0
                ? DirtyWaterChancePercent
                : ToxicWaterChancePercent;

            if (IsUnderWater)
            {
                return chances[2];
            }

            if (IsSwimming)
            {
                return chances[1];
            }

            // Index 2 is underwater and index 1 is swimming. Standing in water rolls only inside
            // the swamp location and otherwise never rolls.
            return IsInLocation(SwampForestLocation) ? chances[0] : 0f;
        }

        /// <summary>
        /// Whether the actor's exterior cell sits inside the given location form,
        /// climbing the LCTN parent chain, or is one of its encounter cells.
        /// </summary>
        public bool IsInLocation(uint locationForm)
        {
            var depth = 0;
            // The depth limit of 16 ends the parent walk on a very deep or cyclic chain. A missing
            // ESM or cell gives 0 and skips the walk.
            for (var location = worldState.ESM?.GetExteriorCellAtGrid(CurrentCell.X, CurrentCell.Y)?.Location ?? 0;
                 location != 0 && depth < 16;
                 location = worldState.DataService.Get<LCTN>(location)?.Parentlocation ?? 0, depth++)
            {
                if (location == locationForm)
                {
                    return true;
                }
            }

            // Encounter cells are matched on grid coordinates only.
            foreach (var cell in worldState.DataService.Get<LCTN>(locationForm)?.Locationcellencountercell ?? new List<LCTN.ChilddefinitionStruct>())
            {
                if (CurrentCell.X == cell.Gridx && CurrentCell.Y == cell.Gridy)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rolls for Parasites from water contact. Low-level players, immune players,
        /// power armor and protective gear are spared; the chance scales with Endurance.
        /// </summary>
        private void RollSwimDisease()
        {
            // Without a session the level counts as 0, so no roll happens.
            if ((Session?.PlayerSession?.Level ?? 0) < DiseaseMinPlayerLevel)
            {
                return;
            }

            if (DateTime.UtcNow < parasitesImmuneUntil)
            {
                return;
            }

            if (ActiveActorEffects.ContainsKey(ParasitesDiseaseEffect))
            {
                return;
            }

            if (IsInPowerArmor() || WearsDiseasePreventionInWater())
            {
                return;
            }

            var chance = ResolveWaterDiseaseChance();
            if (chance <= 0f)
            {
                return;
            }

            // Endurance defaults to 5 when the actor value is missing or of another type.
            var endurance = 5f;
            var enduranceValue = GetActorValue(EnduranceActorValue);
            if (enduranceValue is FloatActorValue floatValue)
            {
                endurance = floatValue.Value;
            }
            else if (enduranceValue is ShortActorValue shortValue)
            {
                endurance = shortValue.Value;
            }

            // Endurance below 1 uses the first table entry, and Endurance past the table's end
            // uses the last.
            var enduranceIndex = Math.Clamp((int)endurance, 1, DiseaseChanceEnduranceMult.Length) - 1;
            var finalChance = chance * DiseaseChanceEnduranceMult[enduranceIndex];
            // The roll is made against a percentage between 0 and 100.
            if (MersenneRandom.Random(0f, 100f) >= finalChance)
            {
                return;
            }

            Logging.Write(LogLevel.Info, "Player {0} contracted Parasites in {1} water ({2}, chance {3}%)",
                TypeHelpers.ToHex(EntityId),
                CurrentWaterContactSpell == DirtyWaterContactSpell ? "dirty" : "toxic",
                IsUnderWater ? "underwater" : IsSwimming ? "swimming" : "standing",
                finalChance);
            // Parasites is tracked directly instead of through RegisterDiseaseSpell, so the
            // all-disease and per-disease windows are not opened. Its own fixed hour of immunity
            // below applies instead.
            worldState.PerkHandler.ApplyMagicEffectsFromSPEL(this, ParasitesDiseaseSpell, null, 1f, 0);
            activeDiseases[ParasitesDiseaseSpell] = DateTime.UtcNow;
            parasitesImmuneUntil = DateTime.UtcNow.AddSeconds(3600);

            if (Session != null)
            {
                // The HUD message is shown only when a session exists.
                worldState.ShowHUDMessage(Session, worldState.DataService.GetMESGIndex(DiseaseGainedInWaterMessage));
            }
        }

        /// <summary>
        /// Whether any equipped item carries the keyword that prevents disease in water.
        /// </summary>
        private bool WearsDiseasePreventionInWater()
        {
            // Only equipped items count, and a missing inventory counts as none.
            foreach (var item in Inventory?.GetAllItems() ?? new List<InventoryItemNetworkData>())
            {
                if (item.IsEquipped && worldState.DataService.GetRawKeywords(item.ItemFormID).Contains(DiseasePreventionInWaterKeyword))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Power armor battery charge, 0-100. Crossing empty in either direction
        /// refreshes the frame abilities.
        /// </summary>
        public float PowerArmorBattery => powerArmorBattery;

        /// <summary>
        /// Clamps the charge to 0-100 and publishes it as an actor value.
        /// </summary>
        public void SetPowerArmorBattery(float charge)
        {
            var wasDepleted = powerArmorBattery <= 0;
            powerArmorBattery = Math.Clamp(charge, 0, PowerArmorBatteryFull);
            // For example, 0.3 to 0 crosses, 0 to 50 crosses, and 50 to 30 does not.
            var crossedDepletion = wasDepleted != (powerArmorBattery <= 0);
            // The actor value gets whole percents while the field keeps the fraction. MathF.Round
            // rounds halves to even, so 2.5 is shown as 2 and 49.6 as 50.
            var wholePercent = MathF.Round(powerArmorBattery);
            SetActorValue(PowerArmorBatteryActorValue, wholePercent, false, 0f, 0f, 0f, (short)wholePercent);

            if (crossedDepletion && FrameAbilities != null)
            {
                worldState.PowerArmor.RefreshFrameAbilities(this);
            }
        }

        /// <summary>
        /// Drains the fusion core while the actor moves in power armor without
        /// sneaking. A spent core is swapped for a fresh one when possible.
        /// </summary>
        private void TickPowerArmorBattery()
        {
            if (IsDead || GodMode || !IsInPowerArmor())
            {
                return;
            }

            if (!IsMoving() || IsSneaking())
            {
                return;
            }

            var drain = worldState.DataService.GetGameSettingFloat("fPowerArmorPowerDrainPerSecondRunning", 0.05f);
            if (drain <= 0f)
            {
                return;
            }

            var remaining = powerArmorBattery - drain;
            // Charge that stays above zero is simply stored. Otherwise a core swap is tried before
            // the battery is emptied.
            if (remaining > 0f)
            {
                SetPowerArmorBattery(remaining);
                return;
            }

            // Swap in a fresh core if one is available.
            if (worldState.PowerArmor.SwapDepletedCore(this))
            {
                Logging.Write(LogLevel.Debug, "Player {0} consumed a fusion core (power armor recharged)", TypeHelpers.ToHex(EntityId));
                return;
            }

            // Logged only on the step from charged to empty, not on every call while already
            // empty.
            if (powerArmorBattery > 0f)
            {
                Logging.Write(LogLevel.Info, "Player {0} power armor fusion core is depleted", TypeHelpers.ToHex(EntityId));
            }

            SetPowerArmorBattery(0f);
        }

        /// <summary>
        /// Action point pool: drains while sprinting or over-encumbered, refills after
        /// a one-second pause, and is published every quarter second.
        /// </summary>
        private void TickActionPoints(double deltaTime)
        {
            if (!IsSessionBound || !IsActiveState())
            {
                return;
            }

            var dt = (float)deltaTime;

            actionPointSendTimer += dt;
            var publish = actionPointSendTimer >= ActionPointSendInterval;

            // The maximum is rebuilt on each publish, or when the pool is unset. For example, a
            // base of 60 plus 10 per point at Agility 5 gives 110, and the result is at least 1.
            if (publish || maxActionPoints <= 0f)
            {
                var basePoints = worldState.DataService.GetGameSettingFloat("fAVDActionPointsBase", ActionPointsBaseFallback);
                var pointsPerAgility = worldState.DataService.GetGameSettingFloat("fAVDActionPointsMult", ActionPointsPerAgilityFallback);
                maxActionPoints = MathF.Max(1f, basePoints + pointsPerAgility * GetSPECIAL(SPECIAL.A));
                // The over-encumbered flag is refreshed only on this quarter-second cadence, so it
                // can lag by up to 0.25 s.
                actionPointOverEncumbered = IsOverEncumbered();
            }

            // A negative pool means it has never been seeded, so it starts full.
            if (actionPoints < 0f)
            {
                actionPoints = maxActionPoints;
            }

            if (!IsDead)
            {
                if (GodMode)
                {
                    actionPoints = maxActionPoints;
                }
                else if (IsMoving() && (IsSprinting() || actionPointOverEncumbered))
                {
                    // Over-encumbered movement without sprinting starts at 0 and is raised to the
                    // over-encumbered rate. When both apply, the higher rate wins.
                    var drainRate = IsSprinting() ? ActionPointSprintDrainPerSecond : 0f;
                    if (IsSprinting())
                    {
                        // Sprint drain is changed by perks only for actors with Babylon AI.
                        if (AI?.Babylon != null)
                        {
                            drainRate = AI.Babylon.Perks.Modify(EntryPoints.SPRINT_ACTION_POINTS_DRAIN, drainRate, default(BabylonBotPerks.Context));
                        }
                    }

                    if (actionPointOverEncumbered)
                    {
                        drainRate = MathF.Max(drainRate, ActionPointOverEncumberedDrainPerSecond);
                    }

                    actionPoints = MathF.Max(0f, actionPoints - drainRate * dt);
                    // Any drain restarts the one-second pause before regeneration.
                    actionPointRegenDelayRemaining = ActionPointRegenDelaySeconds;
                }
                else if (actionPoints < maxActionPoints)
                {
                    if (actionPointRegenDelayRemaining > 0f)
                    {
                        // Time left over when the pause reaches 0 is not carried into
                        // regeneration, which starts on the next call.
                        actionPointRegenDelayRemaining = MathF.Max(0f, actionPointRegenDelayRemaining - dt);
                    }
                    else
                    {
                        actionPoints = MathF.Min(maxActionPoints, actionPoints + ActionPointRegenPerSecond() * dt);
                    }
                }
                else
                {
                    // Already at the cap.
                    actionPoints = MathF.Min(actionPoints, maxActionPoints);
                }
            }

            if (publish)
            {
                // The timer is reset rather than reduced, so time past 0.25 s is dropped.
                actionPointSendTimer = 0f;
                PublishActionPoints();
            }
        }

        /// <summary>
        /// Deducts the cost and returns true while the player has enough action
        /// points. Non-positive costs and god mode always pass.
        /// </summary>
        public bool TrySpendActionPoints(float amount)
        {
            if (amount <= 0f || GodMode)
            {
                // God mode passes without deducting anything.
                return true;
            }

            if (!IsSessionBound || !IsActiveState() || IsDead)
            {
                return false;
            }

            if (maxActionPoints <= 0f || actionPoints < 0f)
            {
                // A zero-length tick only seeds the pool.
                TickActionPoints(0);
            }

            // The 0.001 tolerance lets a pool holding 9.9995 pay a cost of 10.
            if (actionPoints + 0.001f < amount)
            {
                return false;
            }

            actionPoints = MathF.Max(0f, actionPoints - amount);
            // Spending restarts the one-second pause before regeneration.
            actionPointRegenDelayRemaining = ActionPointRegenDelaySeconds;

            PublishActionPoints();
            return true;
        }

        /// <summary>
        /// Credits action points to the pool, up to its maximum.
        /// </summary>
        public void RestoreActionPoints(float amount)
        {
            if (amount <= 0f || !IsSessionBound || !IsActiveState() || IsDead)
            {
                return;
            }

            if (maxActionPoints <= 0f || actionPoints < 0f)
            {
                TickActionPoints(0);
            }

            actionPoints = MathF.Min(maxActionPoints, actionPoints + amount);
            // Regeneration resumes without a pause.
            actionPointRegenDelayRemaining = 0f;

            PublishActionPoints();
        }

        /// <summary>
        /// Publishes the pool whenever its whole-point value has changed.
        /// </summary>
        private void PublishActionPoints()
        {
            var wholePoints = (int)MathF.Round(actionPoints);
            // Sends only when the rounded whole value changes. Rounding is half-to-even.
            if (wholePoints == lastSentActionPoints)
            {
                return;
            }

            lastSentActionPoints = wholePoints;
            // The maximum is sent as the base with current minus maximum as the modifier, so a
            // maximum of 110 with 80 left is sent as -30.
            SetActorValue(ActionPointsActorValue, maxActionPoints, false, 0, 0, actionPoints - maxActionPoints, 0);
        }

        /// <summary>
        /// Per-second regeneration: fActionPointsRestoreRate plus AV_ActionPointsRate, scaled by
        /// AV_ActionPointsRateMult (percent, base 100).
        /// </summary>
        private float ActionPointRegenPerSecond()
        {
            var baseRate = worldState.DataService.GetGameSettingFloat("fActionPointsRestoreRate", ActionPointRestoreRateFallback);
            var bonus = TryGetDisplayValue(ActionPointsRateActorValue, out var rate) ? rate : 0;
            // The multiplier is a percent, and a missing or non-positive value counts as 100. For
            // example, a base of 4, a bonus of 2 and 150 give 9 per second, never below 0.
            var multPercent = TryGetDisplayValue(ActionPointsRateMultActorValue, out var mult) && mult > 0f ? mult / 100f : 1f;

            return MathF.Max(0f, (baseRate + bonus) * multPercent);
        }

        /// <summary>
        /// Total carried weight over every inventory stack.
        /// </summary>
        public float GetCarriedWeight()
        {
            var items = Inventory?.GetAllItems();
            if (items == null)
            {
                return 0f;
            }

            // Reductions are computed once and shared by every stack.
            var reductions = worldState.ItemWeights.ReductionValues(this);
            var total = 0f;
            foreach (var item in items)
            {
                total += GetCarriedWeight(item, reductions);
            }

            return total;
        }

        /// <summary>
        /// A stack's contribution to carried weight. Power armor that is worn or
        /// not visible in the inventory weighs nothing.
        /// </summary>
        public float GetCarriedWeight(InventoryItemNetworkData item, Dictionary<uint, float> reductions = null)
        {
            // A null item or an empty stack weighs nothing.
            if (item == null || item.Count == 0)
            {
                return 0f;
            }

            // A power armor frame that is equipped or hidden from the inventory weighs nothing.
            if (item.ExtraDataList?.OfType<ExtraDataPowerArmorInventoryItem>().FirstOrDefault() is { } frame
                && (item.IsEquipped || !frame.VisibleInventory))
            {
                return 0f;
            }

            // Without precomputed reductions they are computed on each call.
            return worldState.ItemWeights.StackWeight(item, reductions ?? worldState.ItemWeights.ReductionValues(this));
        }

        /// <summary>
        /// Rolls for a radiation mutation at most every 20 seconds, with a chance that
        /// grows with current rads. The Starched Genes perks block or halve the chance,
        /// and a new mutation holds off further rolls for an hour.
        /// </summary>
        private void TryRadMutation()
        {
            if (!IsSessionBound || IsDead || GodMode)
            {
                return;
            }

            if (DateTime.UtcNow < nextMutationRollAllowed)
            {
                return;
            }

            // The 20 s wait is set before any other check, so an attempt blocked by a perk or by a
            // failed roll still waits.
            nextMutationRollAllowed = DateTime.UtcNow.AddSeconds(MutationThreatRollCooldownSeconds);

            var dataService = worldState.DataService;
            if (ActorPerkIndexes.Contains(dataService.GetPERKIndex(StarchedGenes02PerkFormID, worldState.WorldType)))
            {
                return;
            }

            var chance = MathF.Min(MutationRollMaxPossible, MutationRollMult * MathF.Pow(currentRads / 10f, MutationRollExponent));
            if (ActorPerkIndexes.Contains(dataService.GetPERKIndex(StarchedGenes01PerkFormID, worldState.WorldType)))
            {
                chance *= 0.5f;
            }

            if (chance <= 0f || MersenneRandom.Random(0f, 100f) >= chance)
            {
                return;
            }

            // When every mutation is already carried, the roll does nothing and only the 20 s wait
            // applies.
            var candidates = PlayerMutationSpells.Where(m => !activeMutations.Contains(m.mutationSpell)).ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            var pick = candidates[MersenneRandom.Random(0, candidates.Count)];
            Logging.Write(LogLevel.Info, "Player {0} mutated: {1} at {2} rads (chance {3}%)", TypeHelpers.ToHex(EntityId), TypeHelpers.ToHex(pick.mutationSpell), (int)currentRads, chance);
            // The hour-long hold applies only when the mutation was actually added. Otherwise the
            // next roll comes after 20 s.
            if (AddMutation(pick.mutationSpell))
            {
                // Hold off further rolls for an hour.
                nextMutationRollAllowed = DateTime.UtcNow.AddSeconds(MutationGainedCooldownSeconds);
            }
        }

        /// <summary>
        /// Whether the actor carries any mutation.
        /// </summary>
        public bool HasAnyMutation => activeMutations.Count > 0;

        /// <summary>
        /// The carried mutation spells.
        /// </summary>
        public IReadOnlyCollection<uint> ActiveMutations => activeMutations;
    }
}
