/*
 * Runs the player survival systems on an actor: mutations, hunger and thirst, limb damage, sneak
 * detection and fall damage. Mutations are spells applied through the perk handler. For each
 * mutation, mutationEffectGates records which effect items pass their conditions, keyed by the
 * item's position in the spell's effect list, so the periodic gate tick and a cure can apply or
 * remove single items. Hunger and thirst resolve their rates and thresholds once and build up
 * fractional need in carry fields. They move between stages whose modifiers are applied as
 * differences from the previous stage. Player limb pools are seeded lazily from the limb condition
 * actor values and written back to them after each change, while fall tracking records a peak
 * height in the air and turns the drop into damage on landing.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Managers;
using System.Numerics;
using EffectStruct = Server76.Logic.ESM.SubSignatures.EFID.EffectStruct;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        #region Mutations

        /// <summary>
        /// Adds a mutation by its spell form id: applies the spell's magic effects and
        /// records which of its effect items currently pass their conditions.
        /// Returns false when the spell is not a known mutation or is already active.
        /// </summary>
        public bool AddMutation(uint mutationSpell, bool announce = true)
        {
            // The index into PlayerMutationSpells both proves the spell is a known mutation and
            // selects the HUD message shown below. A negative index rejects the spell before the
            // active set is touched.
            var msgIndex = System.Array.FindIndex(PlayerMutationSpells, m => m.mutationSpell == mutationSpell);
            // The set's Add fails for a spell already in it, so an active mutation is neither
            // applied twice nor announced again.
            if (msgIndex < 0 || !activeMutations.Add(mutationSpell))
                return false;

            // Remember which effect items pass their conditions, so later changes of
            // those conditions can apply or remove the single items.
            worldState.PerkHandler.ApplyMagicEffectsFromSPEL(this, mutationSpell);
            mutationEffectGates[mutationSpell] = PassingEffectItems(mutationSpell);

            // With announce false, or with no session, the mutation is still active, but no HUD
            // message is shown and no challenge stat is recorded.
            if (announce && Session != null)
            {
                worldState.ShowHUDMessage(Session, worldState.DataService.GetMESGIndex(PlayerMutationSpells[msgIndex].messageId));
                worldState.ChallengeManager?.RecordStat(this, "Mutations Acquired", 1, ChallengeTarget.Form(mutationSpell));
            }

            return true;
        }

        /// <summary>
        /// Returns the positions, counted from 0 in the spell's effect list, of the items whose
        /// conditions pass now. A missing spell or effect list gives an empty set. These positions
        /// must match the counting in TickMutationConditionGates and CureMutation.
        /// </summary>
        private HashSet<int> PassingEffectItems(uint spellId)
        {
            HashSet<int> passing = new HashSet<int>();
            SPEL spel = worldState.DataService.Get<SPEL>(spellId);
            int i = 0;
            foreach (EffectStruct item in (IEnumerable<EffectStruct>)(spel?.Effects?.Effects ?? new System.Collections.Generic.List<EffectStruct>()))
            {
                if (worldState.PerkHandler.EffectItemConditionsPass(this, item))
                    passing.Add(i);
                i++;
            }
            return passing;
        }

        // Mutation effect items can be condition-gated, so their conditions are
        // re-tested periodically and items are applied or removed as gates change.
        private void TickMutationConditionGates()
        {
            if (activeMutations.Count == 0)
                return;
            // The counter grows by one per call, so items are retested once every
            // MutationGateRecheckIntervalSeconds calls. While no mutation is active, the counter
            // does not move.
            mutationGateRecheckSeconds++;
            if (mutationGateRecheckSeconds < MutationGateRecheckIntervalSeconds)
                return;
            mutationGateRecheckSeconds = 0f;

            // Loops over a copy of the active set, so changes to that set while effects are
            // applied can't break the enumeration.
            foreach (var mutationSpell in activeMutations.ToList())
            {
                SPEL spel = worldState.DataService.Get<SPEL>(mutationSpell);
                if (spel?.Effects?.Effects == null)
                    continue;

                // A mutation with no gate entry gets one built from the current results, without
                // applying anything, so only later changes act on it. The set is stored before the
                // loop, so the Add and Remove calls below update the stored entry in place.
                if (!mutationEffectGates.TryGetValue(mutationSpell, out HashSet<int> passing))
                    mutationEffectGates[mutationSpell] = passing = PassingEffectItems(mutationSpell);

                int index = 0;
                foreach (EffectStruct effect in spel.Effects.Effects)
                {
                    bool nowPasses = worldState.PerkHandler.EffectItemConditionsPass(this, effect);
                    // Add and Remove return true only when the set changes, so an item is applied
                    // or removed once per transition rather than on every check. Example: item 2
                    // failed when the mutation was added and passes now, so it is added to the set
                    // and applied.
                    if (nowPasses && passing.Add(index))
                    {
                        worldState.PerkHandler.ApplySpellEffectItem(this, mutationSpell, effect, index);
                        Logging.Write(LogLevel.Info, "Mutation {0} effect item {1} gate opened on {2}",
                            mutationSpell.ToHex(), index, EntityId.ToHex());
                    }
                    else if (!nowPasses && passing.Remove(index))
                    {
                        worldState.PerkHandler.RemoveSpellEffectItem(this, effect);
                        Logging.Write(LogLevel.Info, "Mutation {0} effect item {1} gate closed on {2}",
                            mutationSpell.ToHex(), index, EntityId.ToHex());
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Cures one acquired mutation by form id, removing the effect items
        /// that are applied for it.
        /// Returns true when the actor had that mutation.
        /// </summary>
        public bool CureMutation(uint mutationSpell)
        {
            // Leaving the active set first makes a second cure of the same spell return false
            // without touching any effects.
            if (!activeMutations.Remove(mutationSpell))
                return false;
            SPEL spel = worldState.DataService.Get<SPEL>(mutationSpell);
            // Only the effect items whose gates are open are removed.
            mutationEffectGates.TryGetValue(mutationSpell, out HashSet<int> passing);
            mutationEffectGates.Remove(mutationSpell);
            if (spel?.Effects?.Effects != null && passing != null)
            {
                int index = 0;
                foreach (EffectStruct effect in spel.Effects.Effects)
                {
                    // Items outside the gate set were not counted as applied, so they are not
                    // removed.
                    if (passing.Contains(index))
                        worldState.PerkHandler.RemoveSpellEffectItem(this, effect);
                    index++;
                }
            }
            else
            {
                // Untracked: remove all of the spell's magic effects.
                worldState.PerkHandler.RemoveMagicEffectsFromSPEL(this, mutationSpell);
            }
            Logging.Write(LogLevel.Debug, "Cured mutation {0} on actor {1}",
                mutationSpell.ToHex(), EntityId.ToHex());
            return true;
        }

        /// <summary>
        /// Cures every active mutation.
        /// Returns how many were removed.
        /// </summary>
        public int CureAllMutations()
        {
            int cured = 0;
            // Iterates a copy because CureMutation removes each spell from activeMutations.
            foreach (uint mutationSpell in activeMutations.ToList())
            {
                if (CureMutation(mutationSpell))
                    cured++;
            }
            return cured;
        }

        #endregion

        #region Hunger and Thirst

        /// <summary>
        /// Resolves the hunger and thirst rates and stage thresholds from game data
        /// once, falling back to defaults where the data is missing.
        /// </summary>
        private void EnsureSustenanceConfig()
        {
            // Both resolved rates are positive, either a magnitude above 0 or the default 1. So
            // the config is resolved only while the hunger rate is negative, and later calls
            // return here at once.
            if (hungerRatePerSecond >= 0f)
                return;

            hungerRatePerSecond = ResolveSustenanceRate(HungerAbilitySpell, HungerEffectForm);
            thirstRatePerSecond = ResolveSustenanceRate(ThirstAbilitySpell, ThirstEffectForm);
            hungerThresholds = ResolveThresholds(HungerThresholdGlobs, HungerThresholdFallback);
            thirstThresholds = ResolveThresholds(ThirstThresholdGlobs, ThirstThresholdFallback);
            Logging.Write(LogLevel.Debug, "Sustenance config: hunger {0}/s thresholds [{1}], thirst {2}/s thresholds [{3}], multiplier {4}",
                hungerRatePerSecond, string.Join(",", hungerThresholds), thirstRatePerSecond, string.Join(",", thirstThresholds), Settings.Instance.HungerThirstRateMultiplier);
        }

        /// <summary>
        /// Applies the ability's effect rows whose conditions now pass and expires
        /// the rows whose conditions fail. Rows without a magic effect and rows on
        /// the sustenance actor value itself are skipped.
        /// </summary>
        private void RefreshSustenanceEffectRows(uint abilitySpell, uint sustenanceAv)
        {
            // Without a session, no rows are applied or expired.
            if (Session == null)
                return;
            System.Collections.Generic.List<EffectStruct> effects = worldState.DataService.Get<SPEL>(abilitySpell)?.Effects?.Effects;
            if (effects == null)
                return;

            // Rows are keyed by base effect. The first passing row for an effect applies it, and a
            // later failing row with the same effect does not expire it, because the effect is
            // already in the set.
            HashSet<uint> passing = new HashSet<uint>();
            for (int i = 0; i < effects.Count; i++)
            {
                EffectStruct effect = effects[i];
                var mgef = worldState.DataService.Get<MGEF>(effect.Baseeffect);
                if (mgef == null || mgef.Actorvalue == sustenanceAv)
                    continue;
                if (worldState.PerkHandler.EffectItemConditionsPass(this, effect) && passing.Add(effect.Baseeffect))
                    worldState.EffectsManager.ActiveEffect(effect.Baseeffect, abilitySpell, EntityId, EntityId, 0, uint.MaxValue, CastingSource.Spell, false, false, (uint)i, true, 0, effect.Effectdata?.Magnitude ?? 0f);
                else if (!passing.Contains(effect.Baseeffect))
                    worldState.EffectsManager.ExpireActiveEffect(this, effect.Baseeffect);
            }
        }

        private float ResolveSustenanceRate(uint spellForm, uint effectForm)
        {
            var row = worldState.DataService.Get<SPEL>(spellForm)?.Effects?.Effects?
                .FirstOrDefault(e => e.Baseeffect == effectForm);
            // Example: a row with magnitude 0.5 gives a rate of 0.5. A missing spell or row, or a
            // magnitude of 0 or below, gives 1.
            return row?.Effectdata?.Magnitude is > 0f and float rate ? rate : 1f;
        }

        private float[] ResolveThresholds(uint[] globs, float[] fallback)
        {
            // The result has one entry per global. The fallback array is read at the same index,
            // so it needs at least as many entries.
            float[] result = new float[globs.Length];
            for (int i = 0; i < globs.Length; i++)
            {
                var glob = worldState.DataService.Get<ESM.Signatures.GLOB>(globs[i]);
                // A missing global, or one whose value is 0 or below, falls back to the matching
                // default.
                result[i] = glob?.Fltv is > 0f and float threshold ? threshold : fallback[i];
            }
            return result;
        }

        private void TickHungerThirst()
        {
            EnsureSustenanceConfig();

            // Dead actors stop taking need damage and show no new need messages; the
            // need state itself simply freezes at whatever it last reached.
            if (IsDead || IsBleedingOut)
                return;

            if (!GodMode)
            {
                // A negative multiplier clamps to 0, and 0 stops need from growing. Stages and
                // their effects are still updated below.
                float rateMultiplier = System.MathF.Max(0f, Settings.Instance.HungerThirstRateMultiplier);
                if (rateMultiplier > 0f)
                {
                    // The carry fields keep fractional need between calls, as traced in
                    // AccumulateSustenance.
                    hungerCarry = AccumulateSustenance(HungerActorValue, hungerRatePerSecond * rateMultiplier, hungerCarry);
                    thirstCarry = AccumulateSustenance(ThirstActorValue, thirstRatePerSecond * rateMultiplier, thirstCarry);
                }
            }

            // Stages are derived again on every call, in god mode too, so need changed elsewhere
            // still moves the stage. Only thirst stages carry an action point regen modifier;
            // hunger passes null.
            UpdateSustenanceStage(ref appliedHungerStage, GetActorValueAsFloat(HungerActorValue),
                hungerThresholds, HungerStageMessages, StageFatigue, StageDiseaseResist, null, StarvationDamageMessage, HungerAbilitySpell, HungerActorValue);
            UpdateSustenanceStage(ref appliedThirstStage, GetActorValueAsFloat(ThirstActorValue),
                thirstThresholds, ThirstStageMessages, StageFatigue, StageDiseaseResist, ThirstStageApRegen, DehydrationDamageMessage, ThirstAbilitySpell, ThirstActorValue);

            // Stage 4 is the dying stage. Each need at stage 4 adds one
            // SustenanceDyingDrainPerSecond to the damage, so having both needs there doubles it.
            if (!GodMode && (appliedHungerStage == 4 || appliedThirstStage == 4))
            {
                float damage = SustenanceDyingDrainPerSecond * ((appliedHungerStage == 4 ? 1 : 0) + (appliedThirstStage == 4 ? 1 : 0));
                if (Settings.Instance.HungerThirstCanKill)
                    ApplyDamage(damage, null, 0f);
                else
                {
                    // Nonlethal mode: stop draining at 1 HP.
                    float health = GetCurrentHP();
                    // At 1 HP or below nothing is written, so health is not raised to 1 either.
                    if (health > 1f)
                        SetHealth(System.MathF.Max(1f, health - damage), "sustenance drain");
                }
            }
        }

        /// <summary>
        /// Adds an integral amount of sustenance and raises the AV, capped at its
        /// maximum.
        /// </summary>
        private float AccumulateSustenance(uint avForm, float perSecond, float carry)
        {
            // A missing actor value returns the carry unchanged, so need does not build up while
            // the value is absent.
            var avInfo = GetActorValue(avForm);
            if (avInfo == null)
                return carry;

            // Example: at 0.3 per call the carry goes 0.3, 0.6, 0.9, then 1.2. That last call adds
            // 1 to the value and keeps 0.2.
            carry += perSecond;
            int wholeUnits = (int)carry;
            if (wholeUnits <= 0)
                return carry;
            // Whole units leave the carry before the max check. Units reached while the value is
            // already at its max are therefore dropped rather than saved.
            carry -= wholeUnits;

            float maxValue = avInfo.MaxValue;
            float current = GetActorValueAsFloat(avForm);
            if (current >= maxValue)
                return carry;

            // The value is capped at its maximum, and its short form is passed along with the
            // float.
            float updated = System.MathF.Min(current + wholeUnits, maxValue);
            SetActorValue(avForm, updated, false, 0, 0, 0, (short)updated);
            return carry;
        }

        private void UpdateSustenanceStage(ref int appliedStage, float value, float[] thresholds,
            uint[] stageMessages, float[] fatigue, float[] diseaseResist, float[] apRegen, uint dyingMessage,
            uint abilitySpell = 0, uint sustenanceAv = 0)
        {
            // Scans the thresholds from highest to lowest and takes the first one the value
            // reaches. The stage is that index plus one, or 0 when the value is below every
            // threshold. Example: thresholds 10, 20, 30, 40 and value 25 stop at index 1, giving
            // stage 2. The per-stage arrays are indexed by stage, so each needs one more entry
            // than thresholds.
            int target = 0;
            for (int i = thresholds.Length - 1; i >= 0; i--)
            {
                if (value >= thresholds[i])
                {
                    target = i + 1;
                    break;
                }
            }

            // While the stage holds, nothing is reapplied, so the modifiers below change only on a
            // transition.
            if (target == appliedStage)
                return;

            // A negative applied stage means no stage modifiers are applied yet, so the old values
            // count as 0.
            float oldFatigue = appliedStage >= 0 ? fatigue[appliedStage] : 0f;
            float oldDiseaseResist = appliedStage >= 0 ? diseaseResist[appliedStage] : 0f;
            float oldApRegen = appliedStage >= 0 && apRegen != null ? apRegen[appliedStage] : 0f;

            // Only the difference between the new and old stage values is added, so modifiers
            // never stack. Example: with fatigue 5 at stage 1 and 15 at stage 3, moving from 1 to
            // 3 adds 10 and moving back removes 10.
            AdjustActorValueBy(FatigueActorValue, fatigue[target] - oldFatigue);
            AdjustActorValueBy(DiseaseResistanceActorValue, diseaseResist[target] - oldDiseaseResist);
            if (apRegen != null)
                AdjustActorValueBy(ActionPointsRateMultActorValue, apRegen[target] - oldApRegen);

            // The first placement from a negative stage sets the modifiers but shows no stage
            // message.
            bool wasSignaling = appliedStage >= 0;
            appliedStage = target;

            // The default of 0 skips the ability rows.
            if (abilitySpell != 0)
                RefreshSustenanceEffectRows(abilitySpell, sustenanceAv);

            if (wasSignaling && Session != null)
            {
                worldState.ShowHUDMessage(Session, worldState.DataService.GetMESGIndex(stageMessages[target]));
                // Reaching stage 4 also shows the dying message after the stage message.
                if (target == 4)
                    worldState.ShowHUDMessage(Session, worldState.DataService.GetMESGIndex(dyingMessage));
            }
        }

        private float GetActorValueAsFloat(uint avForm)
        {
            var avInfo = GetActorValue(avForm);
            // Float and short actor values are read as numbers; any other value, or a missing one,
            // reads as 0.
            if (avInfo is FloatActorValue floatAv)
                return floatAv.Value;
            if (avInfo is ShortActorValue shortAv)
                return shortAv.Value;
            return 0f;
        }

        private void AdjustActorValueBy(uint avForm, float delta)
        {
            // The new value is the current reading plus the delta, so a missing value starts from
            // 0.
            if (delta == 0)
                return;
            float updated = GetActorValueAsFloat(avForm) + delta;
            SetActorValue(avForm, updated, false, 0, 0, 0, (short)updated);
        }

        #endregion

        #region Player Damage Taking

        /// <summary>
        /// Maps a hit limb to the AI limb table for player limb damage.
        /// </summary>
        private static LimbType? MapHitLimb(LimbEnum? limb)
        {
            // Teeth and eye count as the head, feet count as their leg, and default or unknown
            // parts fall to the torso. Any other value, null included, gives null.
            switch (limb)
            {
                case LimbEnum.Torso:
                case LimbEnum.Default:
                case LimbEnum.Unkown:
                    return LimbType.Torso;
                case LimbEnum.Head:
                case LimbEnum.Head2:
                case LimbEnum.Teeth:
                case LimbEnum.Eye:
                    return LimbType.Head;
                case LimbEnum.LeftArm:
                case LimbEnum.LeftArm2:
                    return LimbType.LeftArm;
                case LimbEnum.RightArm:
                case LimbEnum.RightArm2:
                    return LimbType.RightArm;
                case LimbEnum.LeftLeg:
                case LimbEnum.LeftLeg2:
                case LimbEnum.LeftLeg3:
                case LimbEnum.LeftFoot:
                    return LimbType.LeftLeg;
                case LimbEnum.RightLeg:
                case LimbEnum.RightLeg2:
                case LimbEnum.RightLeg3:
                case LimbEnum.RightFoot:
                    return LimbType.RightLeg;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the DamageMult of the first body part whose part type matches the
        /// limb, or 1 when none matches or the multiplier is not a valid value.
        /// </summary>
        internal static float BodyPartDamageMultiplier(IEnumerable<BPTD.BodypartslistStruct> parts, LimbEnum limb)
        {
            // A null list reads as empty. Only the first part with a matching type counts, even
            // when later parts share it, and a NaN, infinite or negative multiplier gives 1.
            foreach (var part in parts ?? [])
            {
                var data = part?.Bodypartnodedata;
                if (data == null || data.Parttype != (int)limb)
                    continue;
                return float.IsFinite(data.Damagemult) && data.Damagemult >= 0
                    ? data.Damagemult
                    : 1;
            }
            return 1;
        }

        /// <summary>
        /// Routes a hit absorbed by the player into the per-limb pools.
        /// <paramref name="damage"/> is converted to a percentage of the player's
        /// base health.
        /// </summary>
        public void ApplyPlayerLimbDamageFromHit(float damage, LimbType? forcedLimb = null)
        {
            // A missing core component gives a base health of 0, and the divisor is kept at 1 or
            // more. Example: 25 damage against a base health of 250 gives 10 percent.
            float maxHealth = GetComponent<ActorCoreSnapshotComponent>()?.BaseHealth ?? 0;
            ApplyPlayerLimbDamage(damage * 100.0f / System.MathF.Max(1, maxHealth), forcedLimb);
        }

        /// <summary>
        /// Picks one leg at random.
        /// </summary>
        public static LimbType RandomLeg()
            => MersenneRandom.Random(0, 2) != 0 ? LimbType.RightLeg : LimbType.LeftLeg;

        /// <summary>
        /// Seeds the player's limb health pools from the limb condition actor values
        /// once. Conditions are percentages (0-100) of each limb's max health in the
        /// AI limb table; a limb at 0 starts crippled.
        /// </summary>
        private void EnsurePlayerLimbPools()
        {
            // Pools are built only once. Changes here go through the pools and are published back,
            // so the condition values are not read again.
            if (playerLimbHealth != null)
                return;

            playerLimbHealth = new Dictionary<LimbType, float>();
            // Pools use the table's max health as their unit. Example: max 50 with condition 40
            // seeds 20. A limb with no condition values starts at 100, and only the first value in
            // each limb's array is read.
            foreach (var (limb, _, max) in AINode.LimbTable)
            {
                float condition = 100;
                if (PlayerLimbConditionAVs.TryGetValue(limb, out uint[] avs))
                    condition = System.Math.Clamp(GetActorValueAsFloat(avs[0]), 0, 100);
                playerLimbHealth[limb] = max * condition / 100;
                if (condition <= 0)
                    playerCrippledLimbs.Add(limb);
            }
        }

        /// <summary>
        /// Applies limb damage to this player. Damage is expressed as a percentage of
        /// the player's max health. With <paramref name="forcedLimb"/> null the limb is
        /// rolled from the AI limb table's chances, otherwise only the named limb takes
        /// the hit. A limb whose pool reaches 0 is crippled and takes no further limb
        /// damage until healed or restored.
        /// </summary>
        public void ApplyPlayerLimbDamage(float percentOfMaxHealth, LimbType? forcedLimb = null)
        {
            // Without a session binding, with damage of 0 or less, when dead, in god mode or in
            // power armor, the pools are left alone.
            if (!IsSessionBound || percentOfMaxHealth <= 0 || IsDead || GodMode || IsInPowerArmor())
                return;

            EnsurePlayerLimbPools();
            LimbType limb = forcedLimb ?? LimbType.Torso;
            if (!forcedLimb.HasValue)
            {
                // Walks the chances as cumulative weights: with chances 0.5 and 0.3, a roll of 0.6
                // lands on the second limb. A roll above the total leaves the torso default in
                // place.
                float roll = MersenneRandom.Random(0f, 1f);
                float cumulativeWeight = 0;
                foreach (var (weaponLimb, chance, _) in AINode.LimbTable)
                {
                    cumulativeWeight += chance;
                    if (roll <= cumulativeWeight)
                    {
                        limb = weaponLimb;
                        break;
                    }
                }
            }

            // A crippled limb ignores further hits and is not republished.
            if (playerCrippledLimbs.Contains(limb))
                return;

            // The percent comes straight off the pool, clamped at 0. Example: a pool of 20 hit by
            // 10 drops to 10.
            playerLimbHealth[limb] = System.MathF.Max(0, playerLimbHealth[limb] - percentOfMaxHealth);
            if (playerLimbHealth[limb] <= 0)
            {
                playerCrippledLimbs.Add(limb);
                Logging.Write(LogLevel.Info, "Player {0} limb crippled: {1}", EntityId.ToHex(), limb);
            }

            PublishPlayerLimbCondition(limb);
        }

        /// <summary>
        /// Heals every damaged player limb by a percent of its pool. Limbs whose pool
        /// rises above 0 are no longer crippled.
        /// </summary>
        public void HealPlayerLimbs(float percentOfPool)
        {
            if (!IsSessionBound || percentOfPool <= 0)
                return;

            EnsurePlayerLimbPools();
            foreach (var (limb, _, max) in AINode.LimbTable)
            {
                // Only limbs below their max are healed and republished. The heal is a share of
                // the max, not of the missing health: 25 percent of a max of 40 adds 10, capped at
                // 40.
                if (playerLimbHealth.TryGetValue(limb, out float health) && health < max)
                {
                    playerLimbHealth[limb] = System.MathF.Min(max, health + max * percentOfPool / 100.0f);
                    if (playerLimbHealth[limb] > 0)
                        playerCrippledLimbs.Remove(limb);
                    PublishPlayerLimbCondition(limb);
                }
            }
        }

        /// <summary>
        /// Restores every player limb to full, clears the crippled-limbs set and
        /// republishes each limb's condition.
        /// </summary>
        public void RestorePlayerLimbs()
        {
            if (!IsSessionBound)
                return;

            EnsurePlayerLimbPools();
            // The crippled set can be cleared up front because every pool is set to its max below.
            playerCrippledLimbs.Clear();
            foreach (var (limb, _, max) in AINode.LimbTable)
            {
                playerLimbHealth[limb] = max;
                PublishPlayerLimbCondition(limb);
            }
        }

        /// <summary>
        /// Republishes one limb's condition actor values from its pool: condition
        /// 0-100, normalized by the limb's max health in the AI limb table.
        /// </summary>
        private void PublishPlayerLimbCondition(LimbType limb)
        {
            if (!PlayerLimbConditionAVs.TryGetValue(limb, out uint[] avs))
                return;

            // Stays 1 when the limb is not in the table, so the division below cannot be by zero.
            float max = 1;
            foreach (var (tableLimb, _, tableMax) in AINode.LimbTable)
            {
                if (tableLimb == limb)
                {
                    max = tableMax;
                    break;
                }
            }

            // Example: a pool of 10 out of a max of 50 gives 20, rounded and kept within 0 to 100.
            // Every value in the limb's array gets it, while seeding reads only the first.
            float condition = System.MathF.Round(System.Math.Clamp(playerLimbHealth[limb] / max, 0f, 1f) * 100);
            foreach (uint av in avs)
                SetActorValue(av, condition, false, 0, 0, 0, (short)condition);
        }

        #endregion

        #region Pipboy Light

        /// <summary>
        /// Returns true when the player has their pipboy flashlight enabled.
        /// </summary>
        public bool IsPipboyLightOn()
            => GetComponent<PlayerCoreSnapshotComponent>()?.PipboyLightOn ?? false;

        #endregion

        #region Sneak

        /// <summary>
        /// Updates the player's sneak detection state and mode.
        /// </summary>
        public void SetSneakDetection(byte detection, Sneak_Mode sneakMode)
            => SetSneakDetection(0, detection, sneakMode);

        public void SetSneakDetection(uint sourceEntityId, byte detection, Sneak_Mode sneakMode)
        {
            // Actors without the player core component are ignored.
            var core = GetComponent<PlayerCoreSnapshotComponent>();
            if (core == null)
                return;

            // Source 0 is the sourceless overload. It clears every tracked source and keeps only
            // its own entry, and only when it reports detection or a detected sneak mode.
            if (sourceEntityId == 0)
            {
                sneakDetectionSources.Clear();
                if (detection > 0 || sneakMode == Sneak_Mode.SneakIdle || sneakMode == Sneak_Mode.SneakDetectedPeeking || sneakMode == Sneak_Mode.SneakDetectedHiding)
                    sneakDetectionSources[sourceEntityId] = (detection, sneakMode);
            }
            else if (detection == 0 && (sneakMode == Sneak_Mode.Unspecified || sneakMode == Sneak_Mode.NotSneaking))
            {
                // A specific source that reports no detection and no sneak mode is dropped. Any
                // other report replaces that source's entry.
                sneakDetectionSources.TryRemove(sourceEntityId, out _);
            }
            else
            {
                sneakDetectionSources[sourceEntityId] = (detection, sneakMode);
            }

            // With no sources left, the call's own values are used.
            var aggregate = GetAggregateSneakDetection(detection, sneakMode);
            // An unchanged aggregate returns before Detected is touched, so Detected changes only
            // together with the published state.
            if (core.Detection == aggregate.detection && core.SneakMode == aggregate.sneakMode)
                return;

            // Uses the same test that decides whether a source-0 entry is kept.
            Detected = (aggregate.detection > 0
                || aggregate.sneakMode == Sneak_Mode.SneakIdle
                || aggregate.sneakMode == Sneak_Mode.SneakDetectedPeeking
                || aggregate.sneakMode == Sneak_Mode.SneakDetectedHiding) ? 1 : 0;
            UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.Detection = aggregate.detection;
                item.SneakMode = aggregate.sneakMode;
            });
        }

        private (byte detection, Sneak_Mode sneakMode) GetAggregateSneakDetection(
            byte fallbackDetection, Sneak_Mode fallbackMode)
        {
            if (sneakDetectionSources.IsEmpty)
                return (fallbackDetection, fallbackMode);

            // The strongest source wins: the highest detection, with ties broken by the larger
            // Sneak_Mode value.
            return sneakDetectionSources.Values
                .OrderByDescending(item => item.detection)
                .ThenByDescending(item => item.sneakMode)
                .First();
        }

        /// <summary>
        /// Returns the sound type for the player's current movement state.
        /// </summary>
        private SoundTypes GetMovementSoundType(ActorMotionComponent motionComp)
        {
            // Sneaking takes precedence over sprinting.
            if (IsSneaking())
                return SoundTypes.Sneaking;
            if (!motionComp.IsSprinting)
                return SoundTypes.Walking;
            return SoundTypes.Running;
        }

        #endregion

        #region Fall Damage

        internal void ObserveServerFallMotion()
        {
            // Only session-bound actors that have a Babylon AI are tracked.
            if (AI?.Babylon == null || !IsSessionBound)
                return;

            var motionComp = GetComponent<RemoteServerActorMotionComponent>().MotionComponent;
            ProcessFallState(motionComp);
        }

        private void ProcessFallState(ActorMotionComponent motionComp)
        {
            // In Appalachia the cell-relative position is turned into world space, so heights
            // compare across cells. Elsewhere the cell-space position is used as it is.
            var trackedPosition = motionComp.LocationId == WorldStateService.Appalachia
                ? CellSpaceHelper.ToWorldSpace(motionComp.Cell, motionComp.CellSpace)
                : motionComp.CellSpace;
            bool airborneMotion = motionComp.MovementState is MovementState.Jumping or MovementState.Falling;
            // Landing needs a tracked fall and a switch to Walking. Other ground states keep the
            // fall open until Walking, swimming or jetpack follows.
            bool landing = trackingFall
                && !airborneMotion
                && motionComp.MovementState == MovementState.Walking;

            if (airborneMotion)
            {
                if (!trackingFall)
                {
                    trackingFall = true;
                    // The peak starts at the higher of Position.Z and the tracked height, then
                    // rises with each higher sample.
                    fallPeakZ = System.MathF.Max(Position.Z, trackedPosition.Z);
                }
                else if (trackedPosition.Z > fallPeakZ)
                {
                    fallPeakZ = trackedPosition.Z;
                }
            }
            else if (landing)
            {
                // The drop is the peak minus the landing height. Landing above the peak gives a
                // negative drop, which ApplyFallDamage ignores.
                ApplyFallDamage(fallPeakZ - trackedPosition.Z);
                trackingFall = false;
            }
            else if (motionComp.MovementState is MovementState.Swimming
                or MovementState.Swim_Jumping or MovementState.JetPack)
            {
                // Entering water or flight dissolves the fall without damage.
                trackingFall = false;
            }
        }

        private void ApplyFallDamage(float dropDistance)
        {
            // Drops at or below the safe distance, and actors in power armor, take no damage.
            if (dropDistance <= FallDamageSafeDropDistance || IsInPowerArmor())
                return;

            // Example: a drop 200 units past the safe distance, at 20 units per damage point,
            // gives 10 before the multiplier and perks.
            float dropFloat = (dropDistance - FallDamageSafeDropDistance) / FallDamageUnitsPerDamage;
            dropFloat *= GetFallDamageMultiplier();
            // The value passes through the actor's perks at the CalculateMyDamage entry point. A
            // result of 0 or below cancels the damage.
            if (AI?.Babylon != null)
                dropFloat = AI.Babylon.Perks.Modify(EntryPoints.CalculateMyDamage, dropFloat);
            if (dropFloat <= 0)
                return;

            // The actor is passed as its own damage source. Leg damage follows only if the fall
            // did not kill: the same amount goes to one random leg, converted to a percent of base
            // health.
            ApplyDamage(dropFloat, this);
            if (!IsDead)
                ApplyPlayerLimbDamageFromHit(dropFloat, RandomLeg());
            worldState.Combat.SendHitFeedback(this, dropFloat, EntityId, 1); // stagger magnitude 1: a recoil
            Logging.Write(LogLevel.Info, "Applied fall damage to actor {0}: drop {1:0.##}, damage {2:0.##}",
                EntityId.ToHex(), dropDistance, dropFloat);
        }

        private float GetFallDamageMultiplier()
        {
            // Each value that is present scales the damage. Falling damage mod and legendary less
            // fall damage are reductions subtracted from 1, while reduced fall damage is itself
            // the factor, clamped to 0 to 1. Example: 0.25, 0.5 and 0.5 give 0.75 times 0.5 times
            // 0.5, which is 0.1875. A missing value leaves its factor at 1.
            float multiplier = 1.0f;

            if (TryGetDisplayValue(FallingDamageModActorValue, out float fallingDamageMod))
                multiplier *= System.MathF.Max(0f, 1f - fallingDamageMod);

            if (TryGetDisplayValue(ReducedFallDamageActorValue, out float reducedFallDamage))
                multiplier *= System.Math.Clamp(reducedFallDamage, 0f, 1f);

            if (TryGetDisplayValue(LegendaryLessFallDamageActorValue, out float legendaryLessFallDamage))
                multiplier *= System.MathF.Max(0f, 1f - legendaryLessFallDamage);

            return multiplier;
        }
        #endregion
    }
}
