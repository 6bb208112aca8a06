/*
 * Holds a fixed table of season reward spaces for seasons 1 and 2, and the score curve that
 * decides how many of those spaces a player's progress has unlocked. Get looks up the table entry
 * through GetDefault. If the Settings.Instance list then supplies a matching entry with a
 * parseable nonzero hex form ID, Get swaps that ID in as an entitlement or a currency grant.
 * AddScore first runs NormalizeProgress, then caps the added score at the rank-100 total and
 * raises Level past every threshold crossed. UnlockedRewardCount reads only LevelXp against the
 * same thresholds. The table is only read after construction; the only state these methods change
 * is the SeasonProgress passed to NormalizeProgress or AddScore.
 */
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;

namespace Server76.Logic.Data.WebMessages.Managers;

/// <summary>
/// Apart from the read-only table this class holds no state, so any method can be called without
/// setup. Reward spaces run from 1 through 99, while NormalizeProgress keeps levels between 1 and
/// 100.
/// </summary>
public static class SeasonRewardCatalog
{
    /// <summary>
    /// Number of reward spaces per season, and also the cap on steps in ScoreBeforeRank, so rank
    /// 100 is the last level with its own threshold: ScoreBeforeRank(100) counts 99 steps.
    /// </summary>
    public const int RewardCount = 99;

    /// <summary>
    /// Keyed by season and a table rank from 2 to 100; GetDefault reads key rank + 1, so reward
    /// space 1 is stored at (season, 2) and space 99 at (season, 100). Each row passes its season
    /// and table rank, two form IDs, a name, a list of form IDs, two ID-to-quantity maps and a
    /// final integer. Rows fill whichever of these apply: the Atoms_150 rows use only the final
    /// 150, while (2, 100) both lists four IDs and sets 500.
    /// </summary>
    private static readonly Dictionary<(int Season, int Rank), SeasonRankReward> Rewards = new()
    {
        [(1, 2)] = new(1, 2, 5964580u, 5952949u, "SCORE_S1_ENTM_PlayerIcon_CaptainCosmos", [5952949u], [], [], 0),
        [(1, 3)] = new(1, 3, 6056950u, 6056950u, "SCORE_Reward_Consumable_ScrapBall_01", [], new() { [6041609u] = 1 }, [], 0),
        [(1, 4)] = new(1, 4, 5964567u, 5721208u, "SCORE_S1_ENTM_CAMP_Utility_Sink_Clean", [5721208u], [], [], 0),
        [(1, 5)] = new(1, 5, 5964567u, 5794480u, "SCORE_S1_ENTM_Utility_AmmoConverter", [5794480u], [], [], 0),
        [(1, 6)] = new(1, 6, 5964568u, 5952956u, "SCORE_S1_ENTM_Skin_ArmorSkin_Wood_Ghillie", [5952956u], [], [], 0),
        [(1, 7)] = new(1, 7, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 8)] = new(1, 8, 5964567u, 5952997u, "SCORE_S1_ENTM_Skin_PipBoySkin_AtomicOnslaught", [5952997u], [], [], 0),
        [(1, 9)] = new(1, 9, 6056951u, 6056951u, "SCORE_Reward_Consumable_ScrapBall_02", [], new() { [6041610u] = 1 }, [], 0),
        [(1, 10)] = new(1, 10, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 11)] = new(1, 11, 5964557u, 5964557u, "SCORE_Reward_Consumable_Caps_1000", [], [], new() { [15u] = 1000 }, 0),
        [(1, 12)] = new(1, 12, 5964568u, 5952951u, "SCORE_S1_ENTM_Skin_ArmorSkin_Leather_Ghillie", [5952951u], [], [], 0),
        [(1, 13)] = new(1, 13, 6056952u, 6056952u, "SCORE_Reward_Consumable_ScrapBall_03", [], new() { [6041608u] = 1 }, [], 0),
        [(1, 14)] = new(1, 14, 5964563u, 5952961u, "SCORE_S1_ENTM_Skin_WeaponModel_Bow_FlatwoodsFletcher", [5952961u], [], [], 0),
        [(1, 15)] = new(1, 15, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(1, 16)] = new(1, 16, 5964533u, 5964533u, "SCORE_Reward_Consumable_LegendaryScrip_050", [], [], new() { [4158480u] = 50 }, 0),
        [(1, 17)] = new(1, 17, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 18)] = new(1, 18, 5964564u, 5995056u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_T45_AtomicOnslaught", [5995056u], [], [], 0),
        [(1, 19)] = new(1, 19, 5964567u, 5952978u, "SCORE_S1_ENTM_CAMP_WallPaper_GlowInTheDark_Stars", [5952978u], [], [], 0),
        [(1, 20)] = new(1, 20, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 21)] = new(1, 21, 5964534u, 5964534u, "SCORE_Reward_Consumable_GoldBullion_025", [], [], new() { [5620168u] = 25 }, 0),
        [(1, 22)] = new(1, 22, 5964568u, 5952953u, "SCORE_S1_ENTM_Skin_ArmorSkin_Metal_Ghillie", [5952953u], [], [], 0),
        [(1, 23)] = new(1, 23, 6059791u, 6059791u, "SCORE_Reward_Consumable_Fireworks_Trail_10", [], new() { [5596886u] = 10 }, [], 0),
        [(1, 24)] = new(1, 24, 5964577u, 5952998u, "SCORE_S1_ENTM_Photomode_Frame_Wastelander", [5952998u], [], [], 0),
        [(1, 25)] = new(1, 25, 5964567u, 5952981u, "SCORE_S1_ENTM_CAMP_Structure_UFOPlayscape", [5952981u], [], [], 0),
        [(1, 26)] = new(1, 26, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(1, 27)] = new(1, 27, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 28)] = new(1, 28, 5964564u, 5995057u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_T51_AtomicOnslaught", [5995057u], [], [], 0),
        [(1, 29)] = new(1, 29, 5964563u, 5952969u, "SCORE_S1_ENTM_Skin_WeaponSkin_HuntingRifle_Ghillie", [5952969u], [], [], 0),
        [(1, 30)] = new(1, 30, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 31)] = new(1, 31, 5964558u, 5964558u, "SCORE_Reward_Consumable_Caps_2500", [], [], new() { [15u] = 2500 }, 0),
        [(1, 32)] = new(1, 32, 5964567u, 5952988u, "SCORE_S1_ENTM_Skin_Backpack_Ghillie", [5952988u], [], [], 0),
        [(1, 33)] = new(1, 33, 5964524u, 5964524u, "SCORE_Reward_Consumable_ScrapKit_03", [], new() { [5551340u] = 3 }, [], 0),
        [(1, 34)] = new(1, 34, 5964580u, 5952957u, "SCORE_S1_ENTM_PlayerIcon_BloodEagle", [5952957u], [], [], 0),
        [(1, 35)] = new(1, 35, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(1, 36)] = new(1, 36, 5964535u, 5964535u, "SCORE_Reward_Consumable_LegendaryScrip_100", [], [], new() { [4158480u] = 100 }, 0),
        [(1, 37)] = new(1, 37, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 38)] = new(1, 38, 5964564u, 5995055u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_Excavator_AtomicOnslaught", [5995055u], [], [], 0),
        [(1, 39)] = new(1, 39, 5964567u, 5952962u, "SCORE_S1_ENTM_CAMP_FloorDecor_Plushie_SheepsquatchGiant", [5952962u], [], [], 0),
        [(1, 40)] = new(1, 40, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 41)] = new(1, 41, 5964534u, 5964534u, "SCORE_Reward_Consumable_GoldBullion_025", [], [], new() { [5620168u] = 25 }, 0),
        [(1, 42)] = new(1, 42, 5964568u, 5952954u, "SCORE_S1_ENTM_Skin_ArmorSkin_Robot_Ghillie", [5952954u], [], [], 0),
        [(1, 43)] = new(1, 43, 5964523u, 5964523u, "SCORE_Reward_Consumable_BasicRepairKit_03", [], new() { [4304363u] = 3 }, [], 0),
        [(1, 44)] = new(1, 44, 5964577u, 5984743u, "SCORE_S1_ENTM_Photomode_Pose_UncleSam", [5984743u], [], [], 0),
        [(1, 45)] = new(1, 45, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(1, 46)] = new(1, 46, 5964563u, 5952973u, "SCORE_S1_ENTM_Skin_WeaponSkin_SuperSledge_BloodEagle", [5952973u], [], [], 0),
        [(1, 47)] = new(1, 47, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 48)] = new(1, 48, 5964564u, 5995058u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_T60_AtomicOnslaught", [5995058u], [], [], 0),
        [(1, 49)] = new(1, 49, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 50)] = new(1, 50, 5964567u, 5952985u, "SCORE_S1_ENTM_CAMP_WallDeco_HangingRaiderCage", [5952985u], [], [], 0),
        [(1, 51)] = new(1, 51, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 52)] = new(1, 52, 5964559u, 5964559u, "SCORE_Reward_Consumable_GoldBullion_050", [], [], new() { [5620168u] = 50 }, 0),
        [(1, 53)] = new(1, 53, 5964568u, 5952950u, "SCORE_S1_ENTM_Skin_ArmorSkin_Combat_Ghillie", [5952950u], [], [], 0),
        [(1, 54)] = new(1, 54, 6059791u, 6059791u, "SCORE_Reward_Consumable_Fireworks_Trail_10", [], new() { [5596886u] = 10 }, [], 0),
        [(1, 55)] = new(1, 55, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(1, 56)] = new(1, 56, 5964567u, 5952977u, "SCORE_S1_ENTM_CAMP_WallPaper_GlowInTheDark_StarsAndPlanets", [5952977u], [], [], 0),
        [(1, 57)] = new(1, 57, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 58)] = new(1, 58, 5964564u, 5995061u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_X01_AtomicOnslaught", [5995061u], [], [], 0),
        [(1, 59)] = new(1, 59, 5964563u, 5952972u, "SCORE_S1_ENTM_Skin_WeaponSkin_CombatRifle_Black", [5952972u], [], [], 0),
        [(1, 60)] = new(1, 60, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 61)] = new(1, 61, 5964536u, 5964536u, "SCORE_Reward_Consumable_LegendaryScrip_250", [], [], new() { [4158480u] = 250 }, 0),
        [(1, 62)] = new(1, 62, 5964568u, 5952955u, "SCORE_S1_ENTM_Skin_ArmorSkin_Scout_Ghillie", [5952955u], [], [], 0),
        [(1, 63)] = new(1, 63, 5964541u, 5964541u, "SCORE_Reward_Consumable_ScrapKit_06", [], new() { [5551340u] = 6 }, [], 0),
        [(1, 64)] = new(1, 64, 5964577u, 5952992u, "SCORE_S1_ENTM_Photomode_Frame_Adventure", [5952992u], [], [], 0),
        [(1, 65)] = new(1, 65, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(1, 66)] = new(1, 66, 5964567u, 5952995u, "SCORE_S1_ENTM_CAMP_Deployable_FutureTec", [5952995u], [], [], 0),
        [(1, 67)] = new(1, 67, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 68)] = new(1, 68, 5964564u, 5995060u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_Ultracite_AtomicOnslaught", [5995060u], [], [], 0),
        [(1, 69)] = new(1, 69, 5964567u, 5952987u, "SCORE_S1_ENTM_CAMP_Lights_Fireflies", [5952987u], [], [], 0),
        [(1, 70)] = new(1, 70, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 71)] = new(1, 71, 5964559u, 5964559u, "SCORE_Reward_Consumable_GoldBullion_050", [], [], new() { [5620168u] = 50 }, 0),
        [(1, 72)] = new(1, 72, 5964568u, 5952952u, "SCORE_S1_ENTM_Skin_ArmorSkin_Marine_Ghillie", [5952952u], [], [], 0),
        [(1, 73)] = new(1, 73, 5964544u, 5964544u, "SCORE_Reward_Consumable_BasicRepairKit_06", [], new() { [4304363u] = 6 }, [], 0),
        [(1, 74)] = new(1, 74, 5964580u, 5952958u, "SCORE_S1_ENTM_PlayerIcon_SecretServiceHelmet", [5952958u], [], [], 0),
        [(1, 75)] = new(1, 75, 5964522u, 5964522u, "SCORE_Reward_Consumable_PerkCardPack_02", [], new() { [2996345u] = 2 }, [], 0),
        [(1, 76)] = new(1, 76, 5964564u, 5995059u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_T65_AtomicOnslaught", [5995059u], [], [], 0),
        [(1, 77)] = new(1, 77, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(1, 78)] = new(1, 78, 5964567u, 5952980u, "SCORE_S1_ENTM_CAMP_Collector_ChickenCoop", [5952980u], [], [], 0),
        [(1, 79)] = new(1, 79, 5964563u, 5952975u, "SCORE_S1_ENTM_Skin_WeaponSkin_HandmadeGun_BloodEagle", [5952975u], [], [], 0),
        [(1, 80)] = new(1, 80, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 81)] = new(1, 81, 5964536u, 5964536u, "SCORE_Reward_Consumable_LegendaryScrip_250", [], [], new() { [4158480u] = 250 }, 0),
        [(1, 82)] = new(1, 82, 5964568u, 5993837u, "SCORE_S1_ENTM_Skin_ArmorSkin_SecretService_Ghillie", [5993837u], [], [], 0),
        [(1, 83)] = new(1, 83, 5964553u, 5964553u, "SCORE_Reward_Consumable_ScrapKit_15", [], new() { [5551340u] = 15 }, [], 0),
        [(1, 84)] = new(1, 84, 5964577u, 5952993u, "SCORE_S1_ENTM_Photomode_Pose_Sweep", [5952993u], [], [], 0),
        [(1, 85)] = new(1, 85, 5964522u, 5964522u, "SCORE_Reward_Consumable_PerkCardPack_02", [], new() { [2996345u] = 2 }, [], 0),
        [(1, 86)] = new(1, 86, 5964567u, 5952990u, "SCORE_S1_ENTM_Skin_Backpack_SpaceExplorerJangles", [5952990u], [], [], 0),
        [(1, 87)] = new(1, 87, 5964543u, 5964543u, "SCORE_Reward_Consumable_Lunchbox_06", [], new() { [4059719u] = 6 }, [], 0),
        [(1, 88)] = new(1, 88, 5964564u, 5918628u, "SCORE_S1_ENTM_Skin_PowerArmor_Paint_CaptainCosmos", [5918628u], [], [], 0),
        [(1, 89)] = new(1, 89, 5964558u, 5964558u, "SCORE_Reward_Consumable_Caps_2500", [], [], new() { [15u] = 2500 }, 0),
        [(1, 90)] = new(1, 90, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(1, 91)] = new(1, 91, 5964560u, 5964560u, "SCORE_Reward_Consumable_GoldBullion_100", [], [], new() { [5620168u] = 100 }, 0),
        [(1, 92)] = new(1, 92, 5964566u, 5657105u, "SCORE_S1_ENTM_Apparel_Headwear_GasMaskRaiderSkull_White", [5657105u], [], [], 0),
        [(1, 93)] = new(1, 93, 5964556u, 5964556u, "SCORE_Reward_Consumable_BasicRepairKit_15", [], new() { [4304363u] = 15 }, [], 0),
        [(1, 94)] = new(1, 94, 5964563u, 5952974u, "SCORE_S1_ENTM_Skin_WeaponModel_GatlingGun_ThunderPipe", [5952974u], [], [], 0),
        [(1, 95)] = new(1, 95, 5964542u, 5964542u, "SCORE_Reward_Consumable_PerkCardPack_03", [], new() { [2996345u] = 3 }, [], 0),
        [(1, 96)] = new(1, 96, 5964564u, 5918629u, "SCORE_S1_ENTM_Skin_PowerArmor_Jetpack_CaptainCosmos", [5918629u], [], [], 0),
        [(1, 97)] = new(1, 97, 5964547u, 5964547u, "SCORE_Reward_Consumable_Lunchbox_09", [], new() { [4059719u] = 9 }, [], 0),
        [(1, 98)] = new(1, 98, 5964566u, 6049596u, "SCORE_S1_ENTM_Apparel_Outfit_CaptainCosmos_Pink", [6049596u, 6049595u, 5952989u], [], [], 0),
        [(1, 99)] = new(1, 99, 5964567u, 5964584u, "SCORE_S1_ENTM_CAMP_Door_Secret_Fireplace", [5964584u], [], [], 0),
        [(1, 100)] = new(1, 100, 6059799u, 6059799u, "SCORE_Reward_Durable_S1_EndOfSeasonBundle", [5990215u, 5990216u, 6039704u, 5993133u, 5992677u], [], [], 0),
        [(2, 2)] = new(2, 2, 5964580u, 6126205u, "SCORE_S2_ENTM_PlayerIcon_Ace", [6126205u], [], [], 0),
        [(2, 3)] = new(2, 3, 6144705u, 6144705u, "SCORE_Reward_Consumable_Game_HealthKit_10Stim_5Super", [], new() { [145206u] = 10, [1146361u] = 5 }, [], 0),
        [(2, 4)] = new(2, 4, 5964567u, 5952960u, "SCORE_S2_ENTM_CAMP_StashBox_MilitaryFootLocker", [5952960u], [], [], 0),
        [(2, 5)] = new(2, 5, 5964567u, 5497928u, "SCORE_S2_ENTM_Utility_WeightBench", [5497928u], [], [], 0),
        [(2, 6)] = new(2, 6, 5964568u, 6128140u, "SCORE_S2_ENTM_Skin_ArmorSkin_Wood_RedViper", [6128140u], [], [], 0),
        [(2, 7)] = new(2, 7, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 8)] = new(2, 8, 5964567u, 6128132u, "SCORE_S2_ENTM_CAMP_Door_Wood_Log", [6128132u], [], [], 0),
        [(2, 9)] = new(2, 9, 6056951u, 6056951u, "SCORE_Reward_Consumable_ScrapBall_02", [], new() { [6041610u] = 1 }, [], 0),
        [(2, 10)] = new(2, 10, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 11)] = new(2, 11, 5964558u, 5964558u, "SCORE_Reward_Consumable_Caps_2500", [], [], new() { [15u] = 2500 }, 0),
        [(2, 12)] = new(2, 12, 5964568u, 6128134u, "SCORE_S2_ENTM_Skin_ArmorSkin_Leather_RedViper", [6128134u], [], [], 0),
        [(2, 13)] = new(2, 13, 6056952u, 6056952u, "SCORE_Reward_Consumable_ScrapBall_03", [], new() { [6041608u] = 1 }, [], 0),
        [(2, 14)] = new(2, 14, 5964563u, 6128141u, "SCORE_S2_ENTM_Skin_WeaponSkin_PumpActionShotgun_ArmorAce", [6128141u], [], [], 0),
        [(2, 15)] = new(2, 15, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(2, 16)] = new(2, 16, 5964533u, 5964533u, "SCORE_Reward_Consumable_LegendaryScrip_050", [], [], new() { [4158480u] = 50 }, 0),
        [(2, 17)] = new(2, 17, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 18)] = new(2, 18, 5964564u, 5952963u, "SCORE_S2_ENTM_Skin_PowerArmor_Paint_T45_ArmorAce", [5952963u], [], [], 0),
        [(2, 19)] = new(2, 19, 5964567u, 6128149u, "SCORE_S2_ENTM_CAMP_FloorDecor_ShipInABottle", [6128149u], [], [], 0),
        [(2, 20)] = new(2, 20, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 21)] = new(2, 21, 5964559u, 5964559u, "SCORE_Reward_Consumable_GoldBullion_050", [], [], new() { [5620168u] = 50 }, 0),
        [(2, 22)] = new(2, 22, 5964568u, 6128136u, "SCORE_S2_ENTM_Skin_ArmorSkin_Metal_RedViper", [6128136u], [], [], 0),
        [(2, 23)] = new(2, 23, 6144707u, 6144707u, "SCORE_Reward_Consumable_Game_RadKit_5Rad_5RadX", [], new() { [145218u] = 5, [147543u] = 5 }, [], 0),
        [(2, 24)] = new(2, 24, 5964577u, 6126209u, "SCORE_S2_ENTM_Photomode_Frame_ArmorAce", [6126209u], [], [], 0),
        [(2, 25)] = new(2, 25, 5964567u, 6128144u, "SCORE_S2_ENTM_Furniture_FoosballTable", [6128144u], [], [], 0),
        [(2, 26)] = new(2, 26, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(2, 27)] = new(2, 27, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 28)] = new(2, 28, 5964564u, 5952964u, "SCORE_S2_ENTM_Skin_PowerArmor_Paint_T51_ArmorAce", [5952964u], [], [], 0),
        [(2, 29)] = new(2, 29, 6144706u, 6144706u, "SCORE_Reward_Consumable_Game_NukashineVintage", [], new() { [4701192u] = 12 }, [], 0),
        [(2, 30)] = new(2, 30, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 31)] = new(2, 31, 5964558u, 5964558u, "SCORE_Reward_Consumable_Caps_2500", [], [], new() { [15u] = 2500 }, 0),
        [(2, 32)] = new(2, 32, 5964566u, 6128131u, "SCORE_S2_ENTM_Apparel_Headwear_GasMaskRaider_OfficerCap", [6128131u], [], [], 0),
        [(2, 33)] = new(2, 33, 5964524u, 5964524u, "SCORE_Reward_Consumable_ScrapKit_03", [], new() { [5551340u] = 3 }, [], 0),
        [(2, 34)] = new(2, 34, 5964580u, 6126203u, "SCORE_S2_ENTM_PlayerIcon_Subjugator", [6126203u], [], [], 0),
        [(2, 35)] = new(2, 35, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(2, 36)] = new(2, 36, 5964535u, 5964535u, "SCORE_Reward_Consumable_LegendaryScrip_100", [], [], new() { [4158480u] = 100 }, 0),
        [(2, 37)] = new(2, 37, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 38)] = new(2, 38, 5964564u, 5952966u, "SCORE_S2_ENTM_Skin_PowerArmor_Paint_Excavator_ArmorAce", [5952966u], [], [], 0),
        [(2, 39)] = new(2, 39, 5964567u, 6128145u, "SCORE_S2_ENTM_CAMP_Floor_ArmorAce", [6128145u], [], [], 0),
        [(2, 40)] = new(2, 40, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 41)] = new(2, 41, 6144708u, 6144708u, "SCORE_Reward_Consumable_Game_NukeKeycard_05", [], new() { [1187006u] = 5 }, [], 0),
        [(2, 42)] = new(2, 42, 5964568u, 6128137u, "SCORE_S2_ENTM_Skin_ArmorSkin_Robot_RedViper", [6128137u], [], [], 0),
        [(2, 43)] = new(2, 43, 5964523u, 5964523u, "SCORE_Reward_Consumable_BasicRepairKit_03", [], new() { [4304363u] = 3 }, [], 0),
        [(2, 44)] = new(2, 44, 5964577u, 6126206u, "SCORE_S2_ENTM_Photomode_Pose_NoEvilSee", [6126206u], [], [], 0),
        [(2, 45)] = new(2, 45, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(2, 46)] = new(2, 46, 5964566u, 6128151u, "SCORE_S2_ENTM_Apparel_Outfit_RedViper", [6128151u], [], [], 0),
        [(2, 47)] = new(2, 47, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 48)] = new(2, 48, 5964564u, 5952965u, "SCORE_S2_ENTM_Skin_PowerArmor_Paint_T60_ArmorAce", [5952965u], [], [], 0),
        [(2, 49)] = new(2, 49, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 50)] = new(2, 50, 5964567u, 6128163u, "SCORE_S2_ENTM_CAMP_FloorDecor_ElectricTrainset_WV", [6128163u], [], [], 0),
        [(2, 51)] = new(2, 51, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 52)] = new(2, 52, 5964559u, 5964559u, "SCORE_Reward_Consumable_GoldBullion_050", [], [], new() { [5620168u] = 50 }, 0),
        [(2, 53)] = new(2, 53, 5964568u, 6128133u, "SCORE_S2_ENTM_Skin_ArmorSkin_Combat_RedViper", [6128133u], [], [], 0),
        [(2, 54)] = new(2, 54, 5964567u, 6126211u, "SCORE_S2_ENTM_Emotes_Taunt_WatchingYou", [6126211u], [], [], 0),
        [(2, 55)] = new(2, 55, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(2, 56)] = new(2, 56, 5964567u, 6128146u, "SCORE_S2_ENTM_CAMP_WallPaper_ArmorAce", [6128146u], [], [], 0),
        [(2, 57)] = new(2, 57, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 58)] = new(2, 58, 5964564u, 5952967u, "SCORE_S2_ENTM_Skin_PowerArmor_Paint_X01_ArmorAce", [5952967u], [], [], 0),
        [(2, 59)] = new(2, 59, 5964563u, 6128155u, "SCORE_S2_ENTM_Skin_WeaponModel_SuperSledge_RustBucket", [6128155u], [], [], 0),
        [(2, 60)] = new(2, 60, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 61)] = new(2, 61, 5964536u, 5964536u, "SCORE_Reward_Consumable_LegendaryScrip_250", [], [], new() { [4158480u] = 250 }, 0),
        [(2, 62)] = new(2, 62, 5964568u, 6128138u, "SCORE_S2_ENTM_Skin_ArmorSkin_Scout_RedViper", [6128138u], [], [], 0),
        [(2, 63)] = new(2, 63, 5964541u, 5964541u, "SCORE_Reward_Consumable_ScrapKit_06", [], new() { [5551340u] = 6 }, [], 0),
        [(2, 64)] = new(2, 64, 5964577u, 6126208u, "SCORE_S2_ENTM_Photomode_Pose_NoEvilHear", [6126208u], [], [], 0),
        [(2, 65)] = new(2, 65, 5964538u, 5964538u, "SCORE_Reward_Consumable_PerkCardPack_01", [], new() { [2996345u] = 1 }, [], 0),
        [(2, 66)] = new(2, 66, 5964580u, 6144796u, "SCORE_S2_ENTM_PlayerIcon_Brickhouse01", [6144796u], [], [], 0),
        [(2, 67)] = new(2, 67, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 68)] = new(2, 68, 5964564u, 5952968u, "SCORE_S2_ENTM_Skin_PowerArmor_Paint_Ultracite_ArmorAce", [5952968u], [], [], 0),
        [(2, 69)] = new(2, 69, 5964567u, 6128150u, "SCORE_S2_ENTM_CAMP_Furniture_ShootingGallery_ArmorAce", [6128150u], [], [], 0),
        [(2, 70)] = new(2, 70, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 71)] = new(2, 71, 5964560u, 5964560u, "SCORE_Reward_Consumable_GoldBullion_100", [], [], new() { [5620168u] = 100 }, 0),
        [(2, 72)] = new(2, 72, 5964568u, 6128135u, "SCORE_S2_ENTM_Skin_ArmorSkin_Marine_RedViper", [6128135u], [], [], 0),
        [(2, 73)] = new(2, 73, 5964523u, 5964523u, "SCORE_Reward_Consumable_BasicRepairKit_03", [], new() { [4304363u] = 3 }, [], 0),
        [(2, 74)] = new(2, 74, 5964580u, 6126204u, "SCORE_S2_ENTM_PlayerIcon_PowerPatrol", [6126204u], [], [], 0),
        [(2, 75)] = new(2, 75, 5964522u, 5964522u, "SCORE_Reward_Consumable_PerkCardPack_02", [], new() { [2996345u] = 2 }, [], 0),
        [(2, 76)] = new(2, 76, 5964567u, 6128157u, "SCORE_S2_ENTM_CAMP_Structure_BoSFieldStation", [6128157u], [], [], 0),
        [(2, 77)] = new(2, 77, 5964525u, 5964525u, "SCORE_Reward_Consumable_Lunchbox_03", [], new() { [4059719u] = 3 }, [], 0),
        [(2, 78)] = new(2, 78, 5964564u, 6128142u, "SCORE_S2_ENTM_Skin_PowerArmor_Paint_T65_ArmorAce", [6128142u], [], [], 0),
        [(2, 79)] = new(2, 79, 5964563u, 6048077u, "SCORE_S2_ENTM_Skin_WeaponModel_HandmadeGun_TropicLightning_Camo", [6048077u], [], [], 0),
        [(2, 80)] = new(2, 80, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 81)] = new(2, 81, 5964536u, 5964536u, "SCORE_Reward_Consumable_LegendaryScrip_250", [], [], new() { [4158480u] = 250 }, 0),
        [(2, 82)] = new(2, 82, 5964568u, 6128139u, "SCORE_S2_ENTM_Skin_ArmorSkin_SecretService_RedViper", [6128139u], [], [], 0),
        [(2, 83)] = new(2, 83, 5964553u, 5964553u, "SCORE_Reward_Consumable_ScrapKit_15", [], new() { [5551340u] = 15 }, [], 0),
        [(2, 84)] = new(2, 84, 5964577u, 6126207u, "SCORE_S2_ENTM_Photomode_Pose_NoEvilSpeak", [6126207u], [], [], 0),
        [(2, 85)] = new(2, 85, 5964522u, 5964522u, "SCORE_Reward_Consumable_PerkCardPack_02", [], new() { [2996345u] = 2 }, [], 0),
        [(2, 86)] = new(2, 86, 5964567u, 6128156u, "SCORE_S2_ENTM_Skin_Backpack_ArmorAce", [6128156u], [], [], 0),
        [(2, 87)] = new(2, 87, 5964543u, 5964543u, "SCORE_Reward_Consumable_Lunchbox_06", [], new() { [4059719u] = 6 }, [], 0),
        [(2, 88)] = new(2, 88, 5964564u, 6128160u, "SCORE_S2_ENTM_Skin_PowerArmor_Jetpack_ArmorAce", [6128160u], [], [], 0),
        [(2, 89)] = new(2, 89, 5964567u, 6126210u, "SCORE_S2_ENTM_Emotes_Misc_MindBlown", [6126210u], [], [], 0),
        [(2, 90)] = new(2, 90, 6059576u, 6059576u, "SCORE_Reward_Consumable_Atoms_150", [], [], [], 150),
        [(2, 91)] = new(2, 91, 5964560u, 5964560u, "SCORE_Reward_Consumable_GoldBullion_100", [], [], new() { [5620168u] = 100 }, 0),
        [(2, 92)] = new(2, 92, 5964566u, 6128154u, "SCORE_S2_ENTM_Apparel_Headwear_Tank_Helmet", [6128154u], [], [], 0),
        [(2, 93)] = new(2, 93, 5964556u, 5964556u, "SCORE_Reward_Consumable_BasicRepairKit_15", [], new() { [4304363u] = 15 }, [], 0),
        [(2, 94)] = new(2, 94, 5964563u, 5952976u, "SCORE_S1_ENTM_Skin_WeaponSkin_GaussPistol_SpecialIssue", [5952976u], [], [], 0),
        [(2, 95)] = new(2, 95, 5964542u, 5964542u, "SCORE_Reward_Consumable_PerkCardPack_03", [], new() { [2996345u] = 3 }, [], 0),
        [(2, 96)] = new(2, 96, 5964566u, 6128153u, "SCORE_S2_ENTM_Apparel_Headwear_Subjugator", [6128153u], [], [], 0),
        [(2, 97)] = new(2, 97, 5964547u, 5964547u, "SCORE_Reward_Consumable_Lunchbox_09", [], new() { [4059719u] = 9 }, [], 0),
        [(2, 98)] = new(2, 98, 5964566u, 6128152u, "SCORE_S2_ENTM_Apparel_Outfit_Subjugator", [6128152u], [], [], 0),
        [(2, 99)] = new(2, 99, 5964567u, 6144409u, "SCORE_S2_ENTM_CAMP_Kit_Greenhouse", [6144409u], [], [], 0),
        [(2, 100)] = new(2, 100, 6144176u, 6128147u, "SCORE_S2_ENTM_CAMP_FloorDecor_Stein_ArmorAce", [6128147u, 6128148u, 6144795u, 6128161u], [], [], 500)
    };

    /// <summary>
    /// Returns the reward for a 1-based reward space, preferring a configured override over the
    /// table. An unknown season or an out-of-range rank throws from GetDefault before any
    /// configuration is read, so an override cannot add a space the table lacks.
    /// </summary>
    public static SeasonRankReward Get(int season, int rank)
    {
        // Resolved first so its name can serve as a fallback, and so the result keeps every
        // property the with expression below leaves alone, including the season and the already
        // renumbered rank.
        var catalogReward = GetDefault(season, rank);
        // The first matching entry in list order wins, and SeasonNumber 0 matches any season, so a
        // season-0 entry listed before a season-specific one for the same rank hides it. A missing
        // Settings instance or a missing list gives null and falls back to the table.
        var configuredReward = Settings.Instance?.SeasonRewards?.FirstOrDefault(r => r.Rank == rank && (r.SeasonNumber == 0 || r.SeasonNumber == season));
        // FormId is read as hex after every "0x" is removed, in any letter case, so "0x1A" and
        // "1a" both give 26. A null, empty or non-hex string fails TryParse, and a parsed zero is
        // also treated as no override.
        if (configuredReward == null || !uint.TryParse(configuredReward.FormId?.Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                                                      System.Globalization.NumberStyles.HexNumber, null, out var configuredFormId) ||
            configuredFormId == 0)
        {
            // Unchanged table entry, already carrying the caller's rank.
            return catalogReward;
        }

        // A Quantity below 1, including 0 and negatives, becomes 1. It only affects currency
        // overrides, because the entitlement branch never reads amount.
        var amount = Math.Max(1, configuredReward.Quantity);
        // Decides whether the configured ID goes into the currency map or the entitlement list;
        // every type other than Currency is treated as an entitlement.
        var isCurrency = configuredReward.Type == SeasonRewardType.Currency;
        // The override replaces the whole payload rather than merging with it: table items are
        // dropped and Atoms is zeroed. Configuring season 1, reward space 9 (table key (1, 10))
        // therefore removes its 150 atoms. A currency override with Quantity 2500 yields a
        // Currencies map of that ID to 2500 and an empty entitlement list.
        return catalogReward with
        {
            PrimaryFormId = configuredFormId,
            Name = string.IsNullOrWhiteSpace(configuredReward.Name) ? catalogReward.Name : configuredReward.Name,
            Entitlements = isCurrency ? [] : [configuredFormId],
            Items = [],
            Currencies = isCurrency ? new() { [configuredFormId] = amount } : [],
            Atoms = 0
        };
    }

    /// <summary>
    /// Maps a 1-based reward space to the table row one key higher and returns a copy with Rank set
    /// to the space number; GetDefault(2, 99) reads (2, 100) and reports Rank 99. The with
    /// expression copies shallowly, so the returned lists and maps are the same instances the table
    /// entry holds.
    /// </summary>
    public static SeasonRankReward GetDefault(int season, int rank)
    {
        // Checks the rank range before the lookup. Any season other than 1 or 2 also fails the
        // lookup and throws here, still naming rank as the parameter.
        if (rank < 1 || rank > RewardCount || !Rewards.TryGetValue((season, rank + 1), out var reward))
            throw new ArgumentOutOfRangeException(nameof(rank), "Only seasons 1 and 2, reward spaces 1 through 99 are defined.");
        return reward with { Rank = rank };
    }

    /// <summary>
    /// Scans every table row of both seasons, so a form ID listed in either season counts. Only the
    /// Entitlements lists are searched, and IDs supplied through a configured override in Get are
    /// not seen.
    /// </summary>
    public static bool IsSeasonEntitlement(uint formId) => Rewards.Values.Any(r => r.Entitlements.Contains(formId));

    /// <summary>
    /// Brings Level into 1 to 100 and makes sure LevelXp is not below the curve total for that
    /// level. When it is below, the part of LevelXp above a flat 1000 per completed level is kept
    /// on top of the curve total. At Level 3 the curve start is 2025, so LevelXp 2010 becomes 2025
    /// + (2010 - 2000) = 2035, LevelXp 500 becomes 2025, and LevelXp 2300 is left alone.
    /// </summary>
    public static void NormalizeProgress(SeasonProgress progress)
    {
        // Out-of-range levels are pulled to the nearest end before any threshold is computed:
        // Level 0 becomes 1 and Level 150 becomes 100.
        progress.Level = Math.Clamp(progress.Level, 1, 100);
        // Total score needed to reach the current level; 0 for Level 1.
        var levelStart = ScoreBeforeRank(progress.Level);
        // Only raises LevelXp and never changes Level, even when the raised value passes the next
        // threshold. When called from AddScore, the level loop there advances Level to match.
        if (progress.LevelXp < levelStart)
            progress.LevelXp = levelStart + Math.Max(0, progress.LevelXp - ((progress.Level - 1) * 1000L));
    }

    /// <summary>
    /// Adds score up to the rank-100 total and returns how much was actually applied. That is less
    /// than amount near the cap and 0 once the cap is reached. From Level 1 with LevelXp 0, adding
    /// 2500 applies all 2500; Level then climbs past 1000 and 2025 to 3 and stops, because level 4
    /// needs 3075.
    /// </summary>
    internal static uint AddScore(SeasonProgress progress, uint amount)
    {
        // A zero amount returns before normalizing, leaving progress exactly as passed in.
        if (amount == 0) return 0;
        // Run first so the cap and the level loop below work from a clamped Level and a LevelXp on
        // the curve.
        NormalizeProgress(progress);
        // 220275: 99 steps of 1000 plus 25 × 99 × 98 / 2.
        var maxScore = ScoreBeforeRank(100);
        // Clamped at 0 so a LevelXp already above the cap applies nothing rather than a negative
        // amount.
        var remainingUntilMax = Math.Max(0L, maxScore - progress.LevelXp);
        // The minimum never exceeds amount, so the cast back to uint cannot overflow.
        var applied = (uint)Math.Min(amount, remainingUntilMax);
        // After the addition, the loop below raises Level one step for each threshold crossed, so
        // a single call can gain several levels. It stops at 100 because it only runs while Level
        // is at most 99.
        progress.LevelXp += applied;
        while (progress.Level <= RewardCount && progress.LevelXp >= ScoreBeforeRank(progress.Level + 1)) progress.Level++;
        // Returns the applied part rather than amount; the difference is the score dropped at the
        // cap.
        return applied;
    }

    /// <summary>
    /// Counts unlocked reward spaces from LevelXp alone, without reading Level. Space n is unlocked
    /// once LevelXp reaches ScoreBeforeRank(n + 1), which matches GetDefault's key offset. LevelXp
    /// 2500 passes 1000 and 2025 but not 3075, giving 2.
    /// </summary>
    public static int UnlockedRewardCount(SeasonProgress progress)
    {
        // The loop is capped at RewardCount, so a LevelXp of 220275 or more gives 99, and anything
        // below 1000 gives 0.
        var count = 0;
        while (count < RewardCount && progress.LevelXp >= ScoreBeforeRank(count + 2)) count++;
        return count;
    }

    /// <summary>
    /// Score needed to go from rank to rank + 1: 1000 plus 25 for each rank above 1, so rank 1
    /// needs 1000, rank 3 needs 1050 and rank 99 needs 3450. For ranks 1 to 99 it equals
    /// ScoreBeforeRank(rank + 1) - ScoreBeforeRank(rank). Ranks below 1 give 1000, and ranks above
    /// 99 stay at 3450.
    /// </summary>
    public static int ScoreToNextRank(int rank) => 1000 + (25 * Math.Clamp(rank - 1, 0, 98));

    /// <summary>
    /// Total score required to reach rank, written in closed form as the sum of ScoreToNextRank
    /// over ranks 1 to rank - 1. Rank 1 or lower gives 0, rank 2 gives 1000, rank 3 gives 2025,
    /// rank 4 gives 3075, and rank 100 or higher gives 220275.
    /// </summary>
    public static long ScoreBeforeRank(int rank)
    {
        // Clamping to RewardCount makes every rank above 100 share the rank-100 total, so
        // thresholds never grow past the cap AddScore uses.
        var steps = Math.Clamp(rank - 1, 0, RewardCount);
        // 1000 per step plus the arithmetic series 25 × (0 + 1 + … + (steps - 1)). The product
        // steps × (steps - 1) is always even, so the division by 2 is exact, and the long literals
        // keep the arithmetic in 64 bits.
        return (steps * 1000L) + (25L * steps * (steps - 1) / 2);
    }
}
