/*
 * Stores a combat style record keyed by FormID as a root object that owns five groups of float
 * multipliers, chances, times and distances, plus two loose multipliers and a flags value. Each
 * group is a plain property bag, and the root creates one instance of every group up front, so a
 * freshly built record has no null group.
 */
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class CombatStyle
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        /// <summary>
        /// Each group property starts as a new empty instance, so callers can read or set nested
        /// values such as General.OffensiveMult without a null check, as long as nothing assigns
        /// null later.
        /// </summary>
        public CSTY_CSGD_General General { get; set; } = new CSTY_CSGD_General();
        public CSTY_CSME_Melee Melee { get; set; } = new CSTY_CSME_Melee();
        public CSTY_CSCR_CloseRange CloseRange { get; set; } = new CSTY_CSCR_CloseRange();
        public CSTY_LongRange LongRange { get; set; } = new CSTY_LongRange();
        public CSTY_CSFL_Flight Flight { get; set; } = new CSTY_CSFL_Flight();
        public float CSRA_RangedAccuracyMult { get; set; }
        public float CSCV_CoverSearchDistanceMult { get; set; }
        /// <summary>
        /// Written with its full namespace because inside Server76.Logic.Common a bare Common would
        /// resolve to this namespace, not to Server76.Common.Common.
        /// </summary>
        public Server76.Common.Common.CSTY_DataFlags DataFlags { get; set; }
    }
    /// <summary>
    /// General group: offensive, defensive and group offensive multipliers, six equipment score
    /// multipliers (one per attack kind) and three threat reaction chances.
    /// </summary>
    public class CSTY_CSGD_General
    {
        public float OffensiveMult { get; set; }
        public float DefensiveMult { get; set; }
        public float GroupOffensiveMult { get; set; }
        public float EquipmentScoreMult_Melee { get; set; }
        public float EquipmentScoreMult_Magic { get; set; }
        public float EquipmentScoreMult_Ranged { get; set; }
        public float EquipmentScoreMult_Shout { get; set; }
        public float EquipmentScoreMult_Unarmed { get; set; }
        public float EquipmentScoreMult_Staff { get; set; }
        public float AvoidThreatChance { get; set; }
        public float DodgeThreatChance { get; set; }
        public float EvadeThreatChance { get; set; }
    }
    /// <summary>
    /// Melee group: ten multipliers named for stagger, bash, power attack and special attack
    /// situations.
    /// </summary>
    public class CSTY_CSME_Melee
    {
        public float AttackStageredMult { get; set; }
        public float PowerAttackStaggeredMult { get; set; }
        public float PowerAttackBlockingMult { get; set; }
        public float BashMult { get; set; }
        public float BashRecoiledMult { get; set; }
        public float BashAttackMult { get; set; }
        public float BashPowerAttackMult { get; set; }
        public float SpecialAttackMult { get; set; }
        public float BlockWhenStaggeredMult { get; set; }
        public float AttackWhenStaggeredMult { get; set; }
    }
    /// <summary>
    /// Close range group mixes dueling, flanking and charging values; every field is a float except
    /// Charging_ThrowMaxTargets, which is a whole count.
    /// </summary>
    public class CSTY_CSCR_CloseRange
    {
        public float Dueling_CircleMult { get; set; }
        public float Dueling_FallbackMult { get; set; }
        public float Flanking_FlankDistance { get; set; }
        public float Flanking_StalkTime { get; set; }
        public float Charging_ChargeDistance { get; set; }
        public float Charging_ThrowProbability { get; set; }
        public float Charging_SprintFastProbability { get; set; }
        public float Charging_SideswipeProbability { get; set; }
        public float Charging_DisengageProbability { get; set; }
        public uint Charging_ThrowMaxTargets { get; set; }
        public float Flanking_FlankVariance { get; set; }
    }
    public class CSTY_LongRange
    {
        public float StrafeMult { get; set; }
        public float AdjustRangeMult { get; set; }
        public float CrouchMult { get; set; }
        public float WaitMult { get; set; }
        public float RangeMult { get; set; }
    }
    /// <summary>
    /// Flight group of chances and times, plus an altitude range given by
    /// FlyingStrafeAttackAltitudeMin and FlyingStrafeAttackAltitudeMax.
    /// </summary>
    public class CSTY_CSFL_Flight
    {
        public float HoverChance { get; set; }
        public float DiveBombChance { get; set; }
        public float GroundAttackChance { get; set; }
        public float HoverTime { get; set; }
        public float GroundAttackTime { get; set; }
        public float PerchAttackChance { get; set; }
        public float PerchAttackTime { get; set; }
        public float FlyingAttackChance { get; set; }
        public float Unknown1 { get; set; }
        public float FlyingStrafeAttackAltitudeMin { get; set; }
        public float FlyingStrafeAttackAltitudeMax { get; set; }
    }
}
