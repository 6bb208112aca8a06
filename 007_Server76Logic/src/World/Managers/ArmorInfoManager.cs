using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Linq;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Computes equipped armor resistances.
    /// Base values live on the ARMO record; OMOD properties add to them:
    ///      ArmorMod        → ModFlatArmorRating  → flat PHYSICAL resist
    ///      ArmorResistMod  → ModArmorResist      → DAMAGE_TYPE targeted resist
    /// Each property can carry a CurveTable whose point at the item level is added on top.
    /// Broken pieces grant nothing.
    /// </summary>
    public class ArmorInfoManager
    {
        // important damage resist action values used in armor calculations

        public const uint DamageTypePhysical = 395911;    // DamageType_DamageTypePhysical
        public const uint DamageTypeEnergy = 395905;
        public const uint DamageTypeElectrical = 395904;
        public const uint DamageTypeFire = 395906;
        public const uint DamageTypeCryo = 395907;
        public const uint DamageTypePoison = 395908;
        public const uint DamageTypeRadiationExposure = 395909;   // DamageType_RadExposure
        public const uint DamageTypeRadiationIngestion = 395910;  // DamageType_RadIngestion

        private const float DamageFactor = 0.15f;
        private const float DmgReductionExp = 0.365f;
        private const float MinDamageMult = 0.01f;
        private const float MaxDamageMult = 0.99f;
        
        private readonly WorldStateService world;
        private readonly Dictionary<uint, bool> isArmorCache = new();

        public ArmorInfoManager(WorldStateService world) { this.world = world; }

        /// <summary>
        /// Damage-reduction curve:
        ///     factor    = 0.15 * rawDamage / resist
        ///     reduction = factor ^ 0.365
        ///     multiplier = clamp(reduction, 0.01, 0.99)   → incoming damage scales by this
        /// </summary>
        public static float ResistDamage(float dmg, float resist)
        {
            if (dmg <= 0 || resist <= 0) return dmg;
            // Zero or negative damage or resist returns the damage unchanged, which also keeps the
            // division below from dividing by zero. Example: dmg 100, resist 100 gives 0.15^0.365
            // ≈ 0.50, so 50 damage gets through.
            float res = MathF.Pow((DamageFactor * dmg) / resist, DmgReductionExp);
            // The clamp means at least 1% and at most 99% of the damage always passes, however
            // high or low the resist is.
            return dmg * Math.Clamp(res, MinDamageMult, MaxDamageMult);
        }

        /// <summary>Resist ActorValue → damage-type FormID (the ActorValue↔DAMAGE bridge).</summary>
        public static uint DamageTypeForResistAV(uint resistActorValue) => resistActorValue switch
        {
            739 => DamageTypePhysical,
            740 => DamageTypePoison,
            741 => DamageTypeFire,
            745 => DamageTypeRadiationIngestion,
            746 => DamageTypeRadiationExposure,
            747 => DamageTypeEnergy,
            _ => 0
        };

        /// <summary>DAMAGE record FormID → resist ActorValue (inverse of the above).</summary>
        public static uint ResistActorValueForDamageType(uint damageType) => damageType switch
        {
            DamageTypePhysical => 739,
            DamageTypePoison => 740,
            DamageTypeFire => 741,
            DamageTypeRadiationIngestion => 745,
            DamageTypeRadiationExposure => 746,
            DamageTypeEnergy => 747,
            _ => 0
        };

        public bool IsArmor(uint formId)
        {
            // The cache is shared and Dictionary is not thread-safe. Negative answers are cached
            // too, so each form id hits the data service only once.
            lock (isArmorCache)
            {
                if (!isArmorCache.TryGetValue(formId, out var isArmor))
                    isArmorCache[formId] = isArmor = world.DataService.IsItemArmor(formId);
                return isArmor;
            }
        }

        /// <summary>Sum the resists of all currently equipped armor pieces into one total.</summary>
        public Dictionary<uint, float> GetEquippedResists(IEnumerable<InventoryItemNetworkData> items, int fallbackLevel)
        {
            var resists = new Dictionary<uint, float>();
            foreach (var item in items)
                if (item.IsEquipped) AccumulateItemResists(item, fallbackLevel, resists);
            return resists;
        }

        /// <summary>
        /// Total resists granted by one armor item: base ARMO resist block + OMOD modifiers,
        /// read at the item's own instance level. Broken (health 0) pieces grant nothing.
        /// </summary>
        public void AccumulateItemResists(InventoryItemNetworkData item, int fallbackLevel,
            Dictionary<uint, float> into)
        {
            if (item == null || !IsArmor(item.ItemFormID)) return;

            var health = item.ExtraDataList?.OfType<ExtraDataHealth>().FirstOrDefault();
            // A missing health entry counts as intact. Only an explicit health of 0 or below is
            // skipped.
            if (health is { health: <= 0 }) return; // broken armor grants nothing

            var instance = item.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault();
            // An instance level of 0 or less falls back to the caller's level.
            int level = instance is { ItemInstanceLevel: > 0 } ? instance.ItemInstanceLevel : fallbackLevel;

            AccumulateBaseRecordResists(item.ItemFormID, level, into);

            // One set per item, so a mod listed twice or included by two parents adds its resist
            // once.
            var seenMods = new HashSet<uint>();
            // A list that is present but has every mod disabled adds nothing, because default mods
            // are used only when the list is missing or empty.
            if (instance is { ModList: { Count: > 0 } })
            {
                foreach (var mod in instance.ModList)
                    if (!mod.ModData_Disabled)
                        AccumulateOmodResists(world.DataService.GetOModFormByWireIndex(mod.index),
                            level, into, seenMods, 0);
            }
            else
            {
                // No OMOD list on the item: use its default mods.
                foreach (uint modId in world.OMODConstructor.GetDefaultItemModForms(item.ItemFormID))
                    AccumulateOmodResists(modId, level, into, seenMods, 0);
            }
        }

        /// <summary>The ARMO record's own resist block: flat/PHYSICAL and DAMAGE_TYPE resistances.</summary>
        private void AccumulateBaseRecordResists(uint armoFormId, int level, Dictionary<uint, float> into)
        {
            var armo = world.DataService.Get<ARMO>(armoFormId);
            if (armo == null) return;

            // Level-scaled curve when the record has one, otherwise the flat armor rating.
            float basePhysical = armo.Damageresist != 0
                ? CurveResist(armo.Damageresist, level)
                : armo.Ratingaddondata?.Armorrating ?? 0;

            // Only positive totals are added, so a negative curve value or rating is dropped.
            if (basePhysical > 0)
                into[DamageTypePhysical] = into.GetValueOrDefault(DamageTypePhysical) + basePhysical;

            foreach (var entry in armo.Resistances ?? new List<ARMO.ArmoResistanceStruct>())
            {
                if (entry.Damagetype == 0) continue;
                float v = entry.Curvetable != 0
                    ? CurveResist(entry.Curvetable, level)
                    : entry.Value;
                if (v > 0) into[entry.Damagetype] = into.GetValueOrDefault(entry.Damagetype) + v;
            }
        }

        /// <summary>Recursively fold an OMOD's armor-relevant data properties (and included mods).</summary>
        private void AccumulateOmodResists(uint omodId, int level,
            Dictionary<uint, float> into, HashSet<uint> seen, int depth)
        {
            // Depth 0 to 4 is followed, so at most five levels of includes. The shared set stops
            // include cycles and counts a mod reached twice only once.
            if (omodId == 0 || depth > 4 || !seen.Add(omodId)) return;

            var omod = world.DataService.Get<OMOD>(omodId);
            var data = omod?.Data;
            // Data of any other form type is ignored.
            if (data == null || (int)data.FormTypeSig != 1330467393) return;

            foreach (var prop in data.Properties ?? new List<OMOD.OmodProperty>())
            {
                // ArmorMod: a flat amount toward PHYSICAL resist, plus its CurveTable value.
                if (prop.ArmorProperty == OMOD.ArmorProperties.ModFlatArmorRating)
                {
                    float flat = (float)prop.Value1 + CurveResist(prop.CurveTable, level);
                    // Any non-zero flat value is added, so a negative one lowers PHYSICAL.
                    // Targeted resists below only ever add.
                    if (flat != 0) into[DamageTypePhysical] = into.GetValueOrDefault(DamageTypePhysical) + flat;
                }
                // ArmorResistMod: a resist toward the DAMAGE_TYPE in Value1FormID, plus its CurveTable value.
                else if (prop.ArmorProperty == OMOD.ArmorProperties.ModArmorResist
                         && prop.Value1FormID != 0)
                {
                    float v = (float)prop.Value2 + CurveResist(prop.CurveTable, level);
                    if (v > 0) into[prop.Value1FormID] = into.GetValueOrDefault(prop.Value1FormID) + v;
                }
            }

            foreach (var include in data.Includes ?? new List<OMOD.OmodInclude>())
                AccumulateOmodResists(include.Mod, level, into, seen, depth + 1);
        }

        /// <summary>
        /// CurveTable value at the given level, never read below the curve's first non-zero level.
        /// Missing or empty tables contribute 0.
        /// </summary>
        private float CurveResist(uint curveFormId, int level)
        {
            if (curveFormId == 0) return 0;
            var curve = world.FetchCurveTable(curveFormId);
            if (curve?.curve == null || curve.curve.Count == 0)
            {
                // TryAdd succeeds only the first time for an id, so each missing curve is warned
                // about once, even with several threads.
                if (_loggedMissingCurves.TryAdd(curveFormId, 0))
                    Server76.Logic.Common.Logging.Write(Common.LogLevel.Warn,
                        "[ArmorResist] CurveTable {0} NOT FOUND/empty — this armor mod contributes 0 resist",
                        curveFormId.ToString("X"));
                return 0;
            }
            // The level is raised to the curve's first non-zero level. Example: if the curve
            // starts at level 5, a level 1 item is read at 5.
            float armorLevel = MathF.Max(level, curve.FirstNonZeroLevel());
            return (float)curve.GetInterpolatedPointForLevel(armorLevel);
        }

        // One line per curve id so a missing/unseeded table is obvious in the log.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, byte>
            _loggedMissingCurves = new();
    }
}
