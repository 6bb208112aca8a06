using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Reduces runtime item condition (armor and weapons) by the form's defined condition-loss curves.
    /// </summary>
    /// <remarks>
    /// Each ARMO form has Conditiondamagescalefactor: a CurveTable that maps incoming
    /// damage to a loss factor. The loss (points = damage x factor) is applied against
    /// a per-item maximum durability.
    /// </remarks>
    public class ItemConditionManager
    {
        /// <summary>
        /// Fallback durability points when the base's min/max durability curves
        /// can't be resolved.
        /// </summary>
        private const float DefaultDurabilityPoints = 50f;

        // --- Shared read access (see WorldStateService.DataService/WeaponInfo) ----------
        private ESMDataService DataService => world.DataService;

        private WeaponInfoManager WeaponInfo => world.WeaponInfo;

        private readonly WorldStateService world;

        /// <summary>
        /// Last hit timestamp per equipped weapon instance. Damage rows arriving within
        /// <see cref="SameUseWindowMs"/> of the previous one count as the same use, so
        /// condition is debited once per distinct use.
        /// </summary>
        private readonly ConcurrentDictionary<uint, uint> lastWeaponUse = new ConcurrentDictionary<uint, uint>();

        /// <summary>
        /// Compared against differences of world.Timestamp. The subtraction is unsigned, so a
        /// timestamp that wrapped still gives the true gap, while one that went backwards gives a
        /// huge gap and counts as a new use.
        /// </summary>
        private const uint SameUseWindowMs = 25;

        public ItemConditionManager(WorldStateService worldStateService)
        {
            this.world = worldStateService;
        }

        /// <summary>
        /// Armor loss is damage times the curve factor, taken against the item's durability.
        /// Example: 40 damage at a factor of 0.5 is 20 points, and with 200 durability health drops
        /// by 0.1. Items not in the inventory and bases without a scale curve are skipped.
        /// </summary>
        public void ReduceArmorCondition(Actor actor, uint objectId, float incomingDamage)
        {
            InventoryItemNetworkData? instance = actor.Inventory?.GetItem(objectId);

            if (instance == null)
                return;

            var baseId = instance.ItemFormID;
            var baseItem = DataService.Get<ARMO>(baseId);

            if (baseItem == null || baseItem.Conditiondamagescalefactor == 0)
                return;

            float points = ConditionDamagePoints(incomingDamage, baseItem.Conditiondamagescalefactor);

            float durability = DurabilityPoints(instance, baseItem.Durabilitymin, baseItem.Durabilitymax);

            ApplyConditionLoss(actor, instance, points, durability);
        }

        /// <summary>
        /// Debits equipped-weapon condition on an authoritative target hit, once per distinct use.
        /// </summary>
        /// <remarks>
        /// Damage rows of one hit that arrive within the same-use window are treated as a
        /// single use. The loss is the sum over the weapon's damage-type rows; any fraction
        /// not covered by a row uses the weapon's main condition-loss scale.
        /// </remarks>
        public void ReduceWeaponCondition(Actor actor, uint objectId)
        {
            // An all-ones object id is dropped before any inventory lookup.
            if (objectId == unchecked((uint)-1))
                return;

            InventoryItemNetworkData? instance = actor.Inventory.GetItem(objectId);

            // Unarmed attacks wear nothing.
            if (instance == null || instance.ItemFormID == actor.UnarmedWeapon)
                return;

            uint nowUra = world.Timestamp;
            // Keyed by the instance's SerializeID, not by the object id passed in.
            if (lastWeaponUse.TryGetValue(instance.SerializeID, out var lastUra) && nowUra - lastUra < SameUseWindowMs)
                return; // another damage row of the same use
            // Only accepted rows store their time, so the window runs from the first row of a use
            // and later rows inside it cannot stretch it. The time is stored before the weapon
            // checks below, so it is kept even when they return.
            lastWeaponUse[instance.SerializeID] = nowUra;

            var weap = WeaponInfo.GetWeapon(instance.ItemFormID);
            // With neither a main scale nor any per-type scale there is no curve to read.
            if (weap == null || (weap.Conditionlossscale == 0 && weap.DamageTypeConditionScales.Count == 0))
                return;

            float usageDamage = WeaponInfo.GetTotalDamage(weap, instance);
            float points = ConditionUsePoints(weap, usageDamage);

            float durability = DurabilityPoints(
                instance, weap.MinDurabilityCurve, weap.MaxDurabilityCurve);

            ApplyConditionLoss(actor, instance, points, durability);
        }

        /// <summary>
        /// Condition points for one weapon use: the damage is split by the weapon's
        /// damage-type weights, each slice through its type's condition scale (or the
        /// main loss scale when the type has none), and any uncovered fraction goes
        /// through the main loss scale.
        /// </summary>
        private float ConditionUsePoints(WeaponAmmoMapModel weap, float usageDamage)
        {
            if (usageDamage <= 0f)
                return 0f;

            Dictionary<uint, float>? weights = weap.DamageTypeWeights;

            // Without per-type scales or weights, the whole damage goes through the main scale in
            // one pass.
            if (weap.DamageTypeConditionScales.Count == 0 || weights == null || weights.Count == 0)
                return ConditionDamagePoints(usageDamage, weap.Conditionlossscale);

            float points = 0f;
            float coveredFraction = 0f;

            foreach ((uint dmgType, float fraction) in weights)
            {
                uint sliceScaleId = weap.DamageTypeConditionScales.TryGetValue(dmgType, out var scaleId)
                    ? scaleId
                    : weap.Conditionlossscale;

                points += ConditionDamagePoints(usageDamage * fraction, sliceScaleId);
                coveredFraction += fraction;
            }

            // The 0.999 tolerance keeps float rounding of weights that sum to 1 from adding a tiny
            // remainder slice. Example: 100 damage with weights 0.6 and 0.3 gives slices of 60 and
            // 30, and the remaining 10 goes through the main scale. Weights that sum past 1 add no
            // remainder.
            if (coveredFraction < 0.999f)
                points += ConditionDamagePoints(usageDamage * (1f - coveredFraction), weap.Conditionlossscale);

            return points;
        }

        /// <summary>
        /// Durability points an attack costs, through a damage-keyed curve: the scale's
        /// CurveTable points are read (x = damage dealt, y = factor), and the factor is
        /// then multiplied with the damage.
        /// </summary>
        private float ConditionDamagePoints(float usageDamage, uint scaleCurveId)
        {
            if (usageDamage <= 0f)
                return 0f;

            var table = world.FetchCurveTable(scaleCurveId);

            if (table?.curve == null || table.curve.Count == 0)
                return 0f;

            // Damage outside the curve's range reads at the nearest end point.
            float usageDamageClamped = System.Math.Clamp(
                usageDamage, table.curve[0].X, table.curve[table.curve.Count - 1].X);

            double value = table.GetInterpolatedPointForLevel(usageDamageClamped);

            // Negative curve values floor at zero, so this path never yields a repair. Negative
            // points can only come from perks.
            float factor = System.MathF.Max(0f, (float)value);

            // The unclamped damage is multiplied. Example: a curve spanning 0 to 100 read at 150
            // damage uses the factor at 100, say 0.2, giving 30 points.
            return usageDamage * factor;
        }

        /// <summary>
        /// Maximum durability points for one item instance: the item's durability roll
        /// picks a point between the base's min and max durability curves evaluated at
        /// the item level. A missing roll counts as the midpoint; when the curves give
        /// nothing, <see cref="DefaultDurabilityPoints"/> is used.
        /// </summary>
        private float DurabilityPoints(InventoryItemNetworkData item, uint minCurveId, uint maxCurveId)
        {
            // Only the first object-instance record is read. Without one, the level is 0 and the
            // roll is the midpoint.
            ExtraDataObjectInstance? roll = item.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault();
            int level = roll?.ItemInstanceLevel ?? 0;
            float t = System.Math.Clamp(roll?.DurabilityRoll ?? 0.5f, 0f, 1f);

            float lo = DurabilityCurveAt(minCurveId, level);
            float hi = DurabilityCurveAt(maxCurveId, level);
            // Inverted curves collapse to the minimum, so the roll cannot land below it.
            if (hi < lo)
                hi = lo;

            // Example: lo 100, hi 200 and a roll of 0.25 give 125 points.
            float resolved = lo + t * (hi - lo);

            // Zero here means both curves gave nothing, so the default applies.
            if (resolved > 0f)
                return resolved;

            return DefaultDurabilityPoints;
        }

        /// <summary>
        /// Base value of a durability curve at a stat level. Zero when the curve or table is missing.
        /// </summary>
        private float DurabilityCurveAt(uint curveId, int level)
        {
            // A curve id of 0 means no curve.
            if (curveId == 0)
                return 0f;

            var table = world.FetchCurveTable(curveId);

            if (table?.curve == null || table.curve.Count == 0)
                return 0f;

            // Levels below the table's first non-zero level are read at that level, so level 0
            // items still get a value.
            return System.MathF.Max(0f, (float)table.GetInterpolatedPointForLevel(
                System.MathF.Max(level, table.FirstNonZeroLevel())));
        }

        /// <summary>
        /// Applies the condition loss: lets the actor's perks modify the points, debits the
        /// item's health extra data (seeded at full health), unequips a worn item that breaks
        /// and keeps the power armor piece's condition AV in step. A negative loss repairs an
        /// existing health record, capped at full health.
        /// </summary>
        private void ApplyConditionLoss(Actor actor, InventoryItemNetworkData item, float points, float durability)
        {
            // Perks run before every check below, so they can cancel the loss or turn it negative,
            // which repairs.
            if (actor.AI?.Babylon != null)
                points = actor.AI.Babylon.Perks.Modify(EntryPoints.ModifyItemConditionLoss, points,
                                                       new BabylonBotPerks.Context(item.ItemFormID, null, 0, 0, null, null), true);

            ExtraDataHealth? health;

            // Repair only raises an existing health record, never creates one, and caps it at 1.
            // Example: -10 points over 200 durability adds 0.05. An item broken at 0 can be raised
            // here, but it is not re-equipped.
            if (points < 0f && durability > 0f)
            {
                health = item.ExtraDataList?.OfType<ExtraDataHealth>().FirstOrDefault();

                if (health != null)
                {
                    health.health = System.MathF.Min(1f, health.health - points / durability);

                    actor.Inventory.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Change);
                }

                return;
            }

            if (points <= 0f || durability <= 0f)
                return;

            health = item.ExtraDataList?.OfType<ExtraDataHealth>().FirstOrDefault();

            // Items already at 0 take no further loss, so the unequip below is sent once per
            // break.
            if (health != null && health.health <= 0f)
                return;

            if (health == null)
            {
                // No health record means full health. One is added on the first loss.
                health = new ExtraDataHealth { ExtraDataType = Data.Snapshots.Structs.ExtraData.HEALTH, health = 1.00f };
                item.ExtraDataList ??= new List<ExtraDataBase>();
                item.ExtraDataList.Add(health);
            }

            health.health -= points / durability;

            health.health = System.MathF.Max(0f, health.health);

            // Broken means exactly 0, which the clamp above guarantees for any overshoot.
            var condition = health.health == 0;

            Logging.Write(LogLevel.Debug, "Condition loss on item {0} [{1}]: -{2:0.##} of {3:0.#} pts -> {4:0.###}{5}",
                          item.SerializeID.ToString("X"), item.ItemFormID.ToString("X"), points, durability, health.health, condition ? " BROKEN" : "");

            // A worn item that breaks is unequipped server-side and the client is told to take it off.
            if (condition)
            {
                // The unequip goes out before the Change that carries the new health.
                item.IsEquipped = false;

                actor.Inventory.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.EquipState);
            }

            actor.Inventory.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Change);

            world.PowerArmor.SyncPowerArmorPieceConditionAV(actor, item);
        }
    }
}
