/*
 * Gives each race record a small, dense uint index, while the record's form identifier, editor ID
 * and display text are carried in the EnumDescription attribute on that member. Indices 0 to 95
 * form the table sorted by identifier. Members 96 to 132 add names that have only an editor ID or
 * a bare identifier. The closing block gives extra names to values already in the table. A
 * member's numeric value is only its position in this list, so 9 stands for 0x00013746 only
 * because of the attribute on RACE_00013746, and reading the identifier means going through that
 * attribute.
 */
using Server76.Logic.Common.Attributes;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// Maps each creature or character kind to a compact index (the member value) and carries its
    /// form identifier in the attribute. Indices run 0 through 95 with no gaps, and the entries are
    /// sorted by ascending form identifier. The member name repeats that identifier as eight hex
    /// digits. The members from 96 on carry the other names the callers use. Each index stands for one form
    /// identifier, so renumbering an existing member changes which kind that index means.
    /// </summary>
    public enum RaceList : uint
    {
        /// <summary>
        /// Index 0 is the empty entry. Its identifier is 0 and its description uses the NONE tag
        /// instead of RACE, so it does not match a race record. Each later description follows one
        /// pattern: the editor ID, the display text in quotes, then the record type and the same
        /// eight hex digits as the member name. The third argument repeats the editor ID.
        /// </summary>
        [EnumDescription("None [NONE:00000000]", 0x00000000u, "None", 0)]
        RACE_00000000 = 0,

        /// <summary>
        /// From here on, the second attribute argument rises strictly with the index. For example,
        /// 0x00002ECF at 1 is below 0x0000D18E at 2. A new identifier that sorts between two
        /// existing ones can only take its sorted place if every later index moves up by one.
        /// </summary>
        [EnumDescription("LiberatorRace \"Liberator\" [RACE:00002ECF]", 0x00002ECFu, "LiberatorRace", 0)]
        RACE_00002ECF = 1,

        [EnumDescription("VertibotRace \"Cargobot\" [RACE:0000D18E]", 0x0000D18Eu, "VertibotRace", 0)]
        RACE_0000D18E = 2,

        [EnumDescription("SnallyGasterRace \"Snallygaster\" [RACE:0000D191]", 0x0000D191u, "SnallyGasterRace", 0)]
        RACE_0000D191 = 3,

        [EnumDescription("MothmanRace \"Mothman\" [RACE:0000D233]", 0x0000D233u, "MothmanRace", 0)]
        RACE_0000D233 = 4,

        [EnumDescription("HoneyBeastRace \"Honey Beast\" [RACE:0000E7D3]", 0x0000E7D3u, "HoneyBeastRace", 0)]
        RACE_0000E7D3 = 5,

        [EnumDescription("GraftonMonsterRace \"Grafton Monster\" [RACE:0000E889]", 0x0000E889u, "GraftonMonsterRace", 0)]
        RACE_0000E889 = 6,

        [EnumDescription("RadToadRace \"Radtoad\" [RACE:00011B6A]", 0x00011B6Au, "RadToadRace", 0)]
        RACE_00011B6A = 7,

        [EnumDescription("MoleMinerRace \"Mole Miner\" [RACE:00012E6B]", 0x00012E6Bu, "MoleMinerRace", 0)]
        RACE_00012E6B = 8,

        /// <summary>
        /// Index 9 has the most names. human, Human and HumanRace in the closing block all equal 9.
        /// Converting 9 back to a name with Enum.ToString or Enum.GetName can therefore yield any
        /// of the four names, and which one comes back is not guaranteed.
        /// </summary>
        [EnumDescription("HumanRace \"Human\" [RACE:00013746]", 0x00013746u, "HumanRace", 0)]
        RACE_00013746 = 9,

        [EnumDescription("WendigoRace \"Wendigo\" [RACE:0001554D]", 0x0001554Du, "WendigoRace", 0)]
        RACE_0001554D = 10,

        [EnumDescription("FoxRace \"Fox\" [RACE:00017DC3]", 0x00017DC3u, "FoxRace", 0)]
        RACE_00017DC3 = 11,

        [EnumDescription("ScorchBeastRace \"Scorchbeast\" [RACE:00019D95]", 0x00019D95u, "ScorchBeastRace", 0)]
        RACE_00019D95 = 12,

        [EnumDescription("SuperMutantRace \"Super Mutant\" [RACE:0001A009]", 0x0001A009u, "SuperMutantRace", 0)]
        RACE_0001A009 = 13,

        [EnumDescription("PowerArmorRace \"PowerArmor\" [RACE:0001D31E]", 0x0001D31Eu, "PowerArmorRace", 0)]
        RACE_0001D31E = 14,

        /// <summary>
        /// This is the only entry in 1 through 95 without quoted display text. Its description goes
        /// straight from the editor ID to the bracketed type and identifier, so code that splits
        /// the description cannot count on the quoted part being present.
        /// </summary>
        [EnumDescription("DogmeatRace [RACE:0001D698]", 0x0001D698u, "DogmeatRace", 0)]
        RACE_0001D698 = 15,

        [EnumDescription("MoleratRace \"Mole Rat\" [RACE:0001D810]", 0x0001D810u, "MoleratRace", 0)]
        RACE_0001D810 = 16,

        [EnumDescription("DeathclawRace \"Deathclaw\" [RACE:0001DB4A]", 0x0001DB4Au, "DeathclawRace", 0)]
        RACE_0001DB4A = 17,

        [EnumDescription("TurretMilitaryRace \"Military Turret\" [RACE:0001E6E7]", 0x0001E6E7u, "TurretMilitaryRace", 0)]
        RACE_0001E6E7 = 18,

        [EnumDescription("BrahminRace \"Brahmin\" [RACE:0002047E]", 0x0002047Eu, "BrahminRace", 0)]
        RACE_0002047E = 19,

        [EnumDescription("MirelurkRace \"Mirelurk\" [RACE:00023FFC]", 0x00023FFCu, "MirelurkRace", 0)]
        RACE_00023FFC = 20,

        [EnumDescription("BloodbugRace \"Bloodbug\" [RACE:0002456D]", 0x0002456Du, "BloodbugRace", 0)]
        RACE_0002456D = 21,

        [EnumDescription("BloatflyRace \"Bloatfly\" [RACE:00029463]", 0x00029463u, "BloatflyRace", 0)]
        RACE_00029463 = 22,

        [EnumDescription("ViciousDogRace \"Wild Mongrel\" [RACE:0003578A]", 0x0003578Au, "ViciousDogRace", 0)]
        RACE_0003578A = 23,

        [EnumDescription("HandyRace \"Mr. Handy\" [RACE:000359F4]", 0x000359F4u, "HandyRace", 0)]
        RACE_000359F4 = 24,

        [EnumDescription("RadRoachRace \"Radroach\" [RACE:0004716C]", 0x0004716Cu, "RadRoachRace", 0)]
        RACE_0004716C = 25,

        [EnumDescription("StingwingRace \"Stingwing\" [RACE:0005FBB1]", 0x0005FBB1u, "StingwingRace", 0)]
        RACE_0005FBB1 = 26,

        [EnumDescription("RadScorpionRace \"Radscorpion\" [RACE:000636AB]", 0x000636ABu, "RadScorpionRace", 0)]
        RACE_000636AB = 27,

        [EnumDescription("MirelurkHunterRace \"Mirelurk Hunter\" [RACE:00064C60]", 0x00064C60u, "MirelurkHunterRace", 0)]
        RACE_00064C60 = 28,

        /// <summary>
        /// Display text is not unique. This entry and FeralGhoulGlowingRace at 36 both read Feral
        /// Ghoul, and several entries read Human or Super Mutant. Text alone cannot tell two races
        /// apart, but the identifier or editor ID can.
        /// </summary>
        [EnumDescription("FeralGhoulRace \"Feral Ghoul\" [RACE:0006B4EC]", 0x0006B4ECu, "FeralGhoulRace", 0)]
        RACE_0006B4EC = 29,

        [EnumDescription("FrogRace \"Frog\" [RACE:0007A246]", 0x0007A246u, "FrogRace", 0)]
        RACE_0007A246 = 30,

        [EnumDescription("OwlRace \"Owl\" [RACE:0007A2C8]", 0x0007A2C8u, "OwlRace", 0)]
        RACE_0007A2C8 = 31,

        [EnumDescription("RadStagRace \"Radstag\" [RACE:0007ED1D]", 0x0007ED1Du, "RadStagRace", 0)]
        RACE_0007ED1D = 32,

        [EnumDescription("FEVHoundRace \"FEV Hound\" [RACE:00090C33]", 0x00090C33u, "FEVHoundRace", 0)]
        RACE_00090C33 = 33,

        [EnumDescription("YaoGuaiRace \"Yao Guai\" [RACE:000A0F2F]", 0x000A0F2Fu, "YaoGuaiRace", 0)]
        RACE_000A0F2F = 34,

        [EnumDescription("EyeBotRace \"EyeBot\" [RACE:000A563A]", 0x000A563Au, "EyeBotRace", 0)]
        RACE_000A563A = 35,

        /// <summary>
        /// 0x000A96BF falls between 0x000A563A at 35 and 0x000AE0B7 at 37. That is why this entry
        /// sits at 36 rather than next to FeralGhoulRace at 29: position follows the identifier,
        /// not the name.
        /// </summary>
        [EnumDescription("FeralGhoulGlowingRace \"Feral Ghoul\" [RACE:000A96BF]", 0x000A96BFu, "FeralGhoulGlowingRace", 0)]
        RACE_000A96BF = 36,

        [EnumDescription("SentryBotRace \"SentryBot\" [RACE:000AE0B7]", 0x000AE0B7u, "SentryBotRace", 0)]
        RACE_000AE0B7 = 37,

        [EnumDescription("TurretTripodRace \"Tripod Turret\" [RACE:000B1F08]", 0x000B1F08u, "TurretTripodRace", 0)]
        RACE_000B1F08 = 38,

        [EnumDescription("TurretBubbleRace \"Bubble Turret\" [RACE:000B28D3]", 0x000B28D3u, "TurretBubbleRace", 0)]
        RACE_000B28D3 = 39,

        [EnumDescription("RadSquirrelRace \"Squirrel\" [RACE:000B3214]", 0x000B3214u, "RadSquirrelRace", 0)]
        RACE_000B3214 = 40,

        [EnumDescription("MirelurkKingRace \"Mirelurk King\" [RACE:000B7F91]", 0x000B7F91u, "MirelurkKingRace", 0)]
        RACE_000B7F91 = 41,

        [EnumDescription("SupermutantBehemothRace \"Behemoth\" [RACE:000BB7D9]", 0x000BB7D9u, "SupermutantBehemothRace", 0)]
        RACE_000BB7D9 = 42,

        [EnumDescription("CatRace \"Cat\" [RACE:000C9ACF]", 0x000C9ACFu, "CatRace", 0)]
        RACE_000C9ACF = 43,

        [EnumDescription("VertibirdRace \"Vertibot\" [RACE:000D77E3]", 0x000D77E3u, "VertibirdRace", 0)]
        RACE_000D77E3 = 44,

        [EnumDescription("AssaultronRace \"Assaultron\" [RACE:000D8417]", 0x000D8417u, "AssaultronRace", 0)]
        RACE_000D8417 = 45,

        [EnumDescription("CUT_GorillaRace \"Gorilla\" [RACE:000D9804]", 0x000D9804u, "CUT_GorillaRace", 0)]
        RACE_000D9804 = 46,

        [EnumDescription("ProtectronRace \"Protectron\" [RACE:000DFB33]", 0x000DFB33u, "ProtectronRace", 0)]
        RACE_000DFB33 = 47,

        [EnumDescription("MirelurkQueenRace \"Mirelurk Queen\" [RACE:000E12A6]", 0x000E12A6u, "MirelurkQueenRace", 0)]
        RACE_000E12A6 = 48,

        [EnumDescription("GhoulRace \"Ghoul\" [RACE:000EAFB6]", 0x000EAFB6u, "GhoulRace", 0)]
        RACE_000EAFB6 = 49,

        /// <summary>
        /// From 50 through 72 the identifiers crowd into the 0x0010xxxx and 0x0011xxxx ranges.
        /// Neighbouring indices can be close in identifier, such as 0x0011092F at 54 and 0x00110A4E
        /// at 55, so the order has to be checked on all eight digits.
        /// </summary>
        [EnumDescription("ScorchedRace \"Scorched\" [RACE:0010CA5F]", 0x0010CA5Fu, "ScorchedRace", 0)]
        RACE_0010CA5F = 50,

        [EnumDescription("DLC01RoboBrainRace \"Robobrain\" [RACE:0010EAE9]", 0x0010EAE9u, "DLC01RoboBrainRace", 0)]
        RACE_0010EAE9 = 51,

        [EnumDescription("DLC01HandyCreateABotRace \"Mr. Handy\" [RACE:0010ED8A]", 0x0010ED8Au, "DLC01HandyCreateABotRace", 0)]
        RACE_0010ED8A = 52,

        [EnumDescription("DLC01WorkshopWallLight \"Spotlight\" [RACE:0010ED9B]", 0x0010ED9Bu, "DLC01WorkshopWallLight", 0)]
        RACE_0010ED9B = 53,

        [EnumDescription("DLC03_AnglerRace \"Angler\" [RACE:0011092F]", 0x0011092Fu, "DLC03_AnglerRace", 0)]
        RACE_0011092F = 54,

        [EnumDescription("DLC03_FogCrawlerRace \"Fog Crawler\" [RACE:00110A4E]", 0x00110A4Eu, "DLC03_FogCrawlerRace", 0)]
        RACE_00110A4E = 55,

        [EnumDescription("DLC03_HermitCrabRace \"Hermit Crab\" [RACE:00110B24]", 0x00110B24u, "DLC03_HermitCrabRace", 0)]
        RACE_00110B24 = 56,

        [EnumDescription("DLC03_GulperRace \"Gulper\" [RACE:00110D23]", 0x00110D23u, "DLC03_GulperRace", 0)]
        RACE_00110D23 = 57,

        [EnumDescription("FlatwoodsMonsterRace \"Flatwoods Monster\" [RACE:00110E0A]", 0x00110E0Au, "FlatwoodsMonsterRace", 0)]
        RACE_00110E0A = 58,

        [EnumDescription("CUT_DoNotUse_DLC03RoboBrainRace \"RoboBrain\" [RACE:00110FD9]", 0x00110FD9u, "CUT_DoNotUse_DLC03RoboBrainRace", 0)]
        RACE_00110FD9 = 59,

        [EnumDescription("MutatedWolfRace \"Wolf\" [RACE:00111185]", 0x00111185u, "MutatedWolfRace", 0)]
        RACE_00111185 = 60,

        [EnumDescription("DLC03_RadRabbitRace \"Rabbit\" [RACE:001111B3]", 0x001111B3u, "DLC03_RadRabbitRace", 0)]
        RACE_001111B3 = 61,

        [EnumDescription("RadChickenRace \"Chicken\" [RACE:00111233]", 0x00111233u, "RadChickenRace", 0)]
        RACE_00111233 = 62,

        [EnumDescription("DLC03_GulperSmallRace \"Gulper\" [RACE:00111655]", 0x00111655u, "DLC03_GulperSmallRace", 0)]
        RACE_00111655 = 63,

        [EnumDescription("DLC05ArmorRackRace \"Human\" [RACE:00111C04]", 0x00111C04u, "DLC05ArmorRackRace", 0)]
        RACE_00111C04 = 64,

        [EnumDescription("DLC04_CaveCricketRace \"Cave Cricket\" [RACE:00112A18]", 0x00112A18u, "DLC04_CaveCricketRace", 0)]
        RACE_00112A18 = 65,

        [EnumDescription("DLC04_SwarmRace \"Swarm\" [RACE:00112AF6]", 0x00112AF6u, "DLC04_SwarmRace", 0)]
        RACE_00112AF6 = 66,

        [EnumDescription("DLC04_RadRatRace \"Radrat\" [RACE:00112B95]", 0x00112B95u, "DLC04_RadRatRace", 0)]
        RACE_00112B95 = 67,

        [EnumDescription("RadAntRace \"Radant\" [RACE:00112BEC]", 0x00112BECu, "RadAntRace", 0)]
        RACE_00112BEC = 68,

        [EnumDescription("CUT_DLC04DeathclawRaceQuantum \"Deathclaw\" [RACE:00112C58]", 0x00112C58u, "CUT_DLC04DeathclawRaceQuantum", 0)]
        RACE_00112C58 = 69,

        [EnumDescription("DLC04_BrahmiluffRace \"Brahmin\" [RACE:00113255]", 0x00113255u, "DLC04_BrahmiluffRace", 0)]
        RACE_00113255 = 70,

        [EnumDescription("HumanChildRace \"Human\" [RACE:0011D83F]", 0x0011D83Fu, "HumanChildRace", 0)]
        RACE_0011D83F = 71,

        [EnumDescription("GhoulChildRace \"Human\" [RACE:0011EB96]", 0x0011EB96u, "GhoulChildRace", 0)]
        RACE_0011EB96 = 72,

        [EnumDescription("MegaSlothRace \"Megasloth\" [RACE:0013BA06]", 0x0013BA06u, "MegaSlothRace", 0)]
        RACE_0013BA06 = 73,

        [EnumDescription("RadBeaverRace \"Beaver\" [RACE:001563AA]", 0x001563AAu, "RadBeaverRace", 0)]
        RACE_001563AA = 74,

        [EnumDescription("HumanRaceSubGraphData \"Human\" [RACE:00166729]", 0x00166729u, "HumanRaceSubGraphData", 0)]
        RACE_00166729 = 75,

        [EnumDescription("AlienRace \"Alien\" [RACE:00184C4D]", 0x00184C4Du, "AlienRace", 0)]
        RACE_00184C4D = 76,

        [EnumDescription("RaiderDogRace \"Attack Dog\" [RACE:00187AF9]", 0x00187AF9u, "RaiderDogRace", 0)]
        RACE_00187AF9 = 77,

        [EnumDescription("TurretWorkshopRace \"Workshop Turret\" [RACE:001A6D64]", 0x001A6D64u, "TurretWorkshopRace", 0)]
        RACE_001A6D64 = 78,

        [EnumDescription("OpossumRace \"Opossum\" [RACE:001C9ABE]", 0x001C9ABEu, "OpossumRace", 0)]
        RACE_001C9ABE = 79,

        [EnumDescription("TickRace \"Tick\" [RACE:00207901]", 0x00207901u, "TickRace", 0)]
        RACE_00207901 = 80,

        [EnumDescription("FireflyRace \"Firefly\" [RACE:0026F9F9]", 0x0026F9F9u, "FireflyRace", 0)]
        RACE_0026F9F9 = 81,

        [EnumDescription("CUT_SuperMutantGhoulRace \"Super Mutant\" [RACE:0029565B]", 0x0029565Bu, "CUT_SuperMutantGhoulRace", 0)]
        RACE_0029565B = 82,

        [EnumDescription("TurretAntiAirRace \"ASAM\" [RACE:0030F5BE]", 0x0030F5BEu, "TurretAntiAirRace", 0)]
        RACE_0030F5BE = 83,

        [EnumDescription("SQ_MasterRobotNameRace_DONOTUSE \"Robot\" [RACE:0033AE53]", 0x0033AE53u, "SQ_MasterRobotNameRace_DONOTUSE", 0)]
        RACE_0033AE53 = 84,

        [EnumDescription("HoneyBeastBeeSwarmRace \"Bee Swarm\" [RACE:00388BD5]", 0x00388BD5u, "HoneyBeastBeeSwarmRace", 0)]
        RACE_00388BD5 = 85,

        [EnumDescription("RaiderDogVoxRace \"Attack Dog\" [RACE:0040D4EB]", 0x0040D4EBu, "RaiderDogVoxRace", 0)]
        RACE_0040D4EB = 86,

        [EnumDescription("SheepsquatchRace \"Sheepsquatch\" [RACE:00479D50]", 0x00479D50u, "SheepsquatchRace", 0)]
        RACE_00479D50 = 87,

        [EnumDescription("MirelurkSpawnRace \"Mirelurk Spawn\" [RACE:004F60A7]", 0x004F60A7u, "MirelurkSpawnRace", 0)]
        RACE_004F60A7 = 88,

        [EnumDescription("CatPetRace \"Cat\" [RACE:00544676]", 0x00544676u, "CatPetRace", 0)]
        RACE_00544676 = 89,

        [EnumDescription("WendigoColossusRace \"Wendigo Colossus\" [RACE:00547992]", 0x00547992u, "WendigoColossusRace", 0)]
        RACE_00547992 = 90,

        /// <summary>
        /// This entry reads PowerArmor like index 14, but its identifier, 0x0054B21C, puts it at
        /// 91. Entries with the same text can be far apart in the list.
        /// </summary>
        [EnumDescription("PowerArmorRackRace \"PowerArmor\" [RACE:0054B21C]", 0x0054B21Cu, "PowerArmorRackRace", 0)]
        RACE_0054B21C = 91,

        [EnumDescription("FloaterRace \"Floater\" [RACE:0055F6FA]", 0x0055F6FAu, "FloaterRace", 0)]
        RACE_0055F6FA = 92,

        [EnumDescription("DevRed_HumanRaceSubGraphData \"Human\" [RACE:0057253E]", 0x0057253Eu, "DevRed_HumanRaceSubGraphData", 0)]
        RACE_0057253E = 93,

        [EnumDescription("ShieldedSuperMutantRace \"Super Mutant\" [RACE:005C4F6E]", 0x005C4F6Eu, "ShieldedSuperMutantRace", 0)]
        RACE_005C4F6E = 94,

        /// <summary>
        /// Index 95 holds the largest identifier, 0x005D7F52, and closes the sorted table. Values
        /// above 95 no longer follow identifier order.
        /// </summary>
        [EnumDescription("DevMain_HumanRaceSubGraphData \"Human\" [RACE:005D7F52]", 0x005D7F52u, "DevMain_HumanRaceSubGraphData", 0)]
        RACE_005D7F52 = 95,

        /// <summary>
        /// Names the callers use that no member above carries. The form ID is 0 where the name
        /// does not give it, and the record is then found by editor ID.
        /// </summary>
        [EnumDescription("[RACE:00000006]", 0x00000006u, "")]
        _00000006 = 96,
        /// <summary>
        /// Like 96, this entry gives its identifier only in the member name and the description,
        /// here 0x18. That is smaller than every nonzero identifier in 1 through 95, yet it is
        /// placed after the sorted table rather than at its start.
        /// </summary>
        [EnumDescription("[RACE:00000018]", 0x00000018u, "")]
        _00000018 = 97,
        /// <summary>
        /// From 96 on, the members run in alphabetical order with case ignored and underscores
        /// sorting before letters. _00000018 comes before A_Scorchbeast, and A_Scorchbeast comes
        /// before AliveGlowOne_Bloated because the underscore sorts before l.
        /// </summary>
        [EnumDescription("A_Scorchbeast", 0x00000000u, "A_Scorchbeast")]
        A_Scorchbeast = 98,
        /// <summary>
        /// These entries pass three arguments to EnumDescription where the sorted table passes
        /// four. The description is the bare name, with no quoted text or bracketed identifier, and
        /// the identifier argument is 0.
        /// </summary>
        [EnumDescription("AliveGlowOne_Bloated", 0x00000000u, "AliveGlowOne_Bloated")]
        AliveGlowOne_Bloated = 99,
        [EnumDescription("Angler", 0x00000000u, "Angler")]
        Angler = 100,
        [EnumDescription("AntRace", 0x00000000u, "AntRace")]
        AntRace = 101,
        [EnumDescription("Chicken", 0x00000000u, "Chicken")]
        Chicken = 102,
        /// <summary>
        /// Chicken at 102 and ChickenBaseRace at 103 are values of their own, not names for
        /// RadChickenRace at 62. Comparing indices will not treat them as that race. A name that is
        /// a prefix of another sorts first, so Chicken comes before ChickenBaseRace.
        /// </summary>
        [EnumDescription("ChickenBaseRace", 0x00000000u, "ChickenBaseRace")]
        ChickenBaseRace = 103,
        [EnumDescription("ConVaultHuman", 0x00000000u, "ConVaultHuman")]
        ConVaultHuman = 104,
        [EnumDescription("CustomRobotRace", 0x00000000u, "CustomRobotRace")]
        CustomRobotRace = 105,
        [EnumDescription("DLC03SquirrelRace", 0x00000000u, "DLC03SquirrelRace")]
        DLC03SquirrelRace = 106,
        /// <summary>
        /// Dog at 107 and Mongrel at 120 are separate values from ViciousDogRace at 23, even though
        /// 23's quoted text reads Wild Mongrel.
        /// </summary>
        [EnumDescription("Dog", 0x00000000u, "Dog")]
        Dog = 107,
        [EnumDescription("Flatwoods", 0x00000000u, "Flatwoods")]
        Flatwoods = 108,
        [EnumDescription("FrankTheWolf", 0x00000000u, "FrankTheWolf")]
        FrankTheWolf = 109,
        [EnumDescription("ghoullevelingeast", 0x00000000u, "ghoullevelingeast")]
        ghoullevelingeast = 110,
        [EnumDescription("GiantSheepsquatch", 0x00000000u, "GiantSheepsquatch")]
        GiantSheepsquatch = 111,
        [EnumDescription("GiantWendigo", 0x00000000u, "GiantWendigo")]
        GiantWendigo = 112,
        [EnumDescription("HalfGhoul", 0x00000000u, "HalfGhoul")]
        HalfGhoul = 113,
        [EnumDescription("HpGraftonMonsterRace", 0x00000000u, "HpGraftonMonsterRace")]
        HpGraftonMonsterRace = 114,
        /// <summary>
        /// Human1st comes before HumansRace because the digit 1 sorts before s. Neither equals 9;
        /// only the four names tied to index 9 share that value.
        /// </summary>
        [EnumDescription("Human1st", 0x00000000u, "Human1st")]
        Human1st = 115,
        [EnumDescription("HumansRace", 0x00000000u, "HumansRace")]
        HumansRace = 116,
        [EnumDescription("Imposter_Sheepsquatch_Summons", 0x00000000u, "Imposter_Sheepsquatch_Summons")]
        Imposter_Sheepsquatch_Summons = 117,
        [EnumDescription("Mechanist", 0x00000000u, "Mechanist")]
        Mechanist = 118,
        [EnumDescription("MisterHandyBase", 0x00000000u, "MisterHandyBase")]
        MisterHandyBase = 119,
        [EnumDescription("Mongrel", 0x00000000u, "Mongrel")]
        Mongrel = 120,
        [EnumDescription("MutantHound", 0x00000000u, "MutantHound")]
        MutantHound = 121,
        [EnumDescription("PawnRace", 0x00000000u, "PawnRace")]
        PawnRace = 122,
        /// <summary>
        /// Player at 123 and PlayerRace at 124 are distinct values, ordered by the same prefix rule
        /// as Chicken and ChickenBaseRace.
        /// </summary>
        [EnumDescription("Player", 0x00000000u, "Player")]
        Player = 123,
        [EnumDescription("PlayerRace", 0x00000000u, "PlayerRace")]
        PlayerRace = 124,
        /// <summary>
        /// RACE_Human does not follow the table's pattern of RACE_ plus eight hex digits. Parsing
        /// the string RACE_Human gives 125, not 9.
        /// </summary>
        [EnumDescription("RACE_Human", 0x00000000u, "RACE_Human")]
        RACE_Human = 125,
        [EnumDescription("Race_Human_Female", 0x00000000u, "Race_Human_Female")]
        Race_Human_Female = 126,
        [EnumDescription("REF_Scorchbeast", 0x00000000u, "REF_Scorchbeast")]
        REF_Scorchbeast = 127,
        /// <summary>
        /// Super_mutant at 128 is separate from SuperMutantRace, which is a name for 13 in the
        /// closing block. It sorts before SuperMutantWolfRace because, with case ignored, the
        /// underscore compares below m.
        /// </summary>
        [EnumDescription("Super_mutant", 0x00000000u, "Super_mutant")]
        Super_mutant = 128,
        [EnumDescription("SuperMutantWolfRace", 0x00000000u, "SuperMutantWolfRace")]
        SuperMutantWolfRace = 129,
        [EnumDescription("Taskforce_Burns_Assaultron", 0x00000000u, "Taskforce_Burns_Assaultron")]
        Taskforce_Burns_Assaultron = 130,
        [EnumDescription("Turret", 0x00000000u, "Turret")]
        Turret = 131,
        /// <summary>
        /// WayfarerRace at 132 is the highest value. The names below add no new values, so the
        /// distinct values are exactly 0 through 132.
        /// </summary>
        [EnumDescription("WayfarerRace", 0x00000000u, "WayfarerRace")]
        WayfarerRace = 132,
        /// <summary>
        /// Names the callers use for members above, with the same value and description.
        /// </summary>
        [EnumDescription("FeralGhoulRace \"Feral Ghoul\" [RACE:0006B4EC]", 0x0006B4ECu, "FeralGhoulRace", 0)]
        FeralGhoul = RACE_0006B4EC,
        /// <summary>
        /// Each name here has its own copy of the attribute rather than taking the one on its
        /// target. Editing a table entry's attribute therefore leaves the name here with the old
        /// text. HoneybeastRace differs from the editor ID HoneyBeastRace only in the case of one
        /// letter.
        /// </summary>
        [EnumDescription("HoneyBeastRace \"Honey Beast\" [RACE:0000E7D3]", 0x0000E7D3u, "HoneyBeastRace", 0)]
        HoneybeastRace = RACE_0000E7D3,
        /// <summary>
        /// human and Human are different members, because C# names are case-sensitive. Enum.Parse
        /// by default matches only the exact spelling. With ignoreCase set, the string human can
        /// match either member, and both give 9, so the result is the same.
        /// </summary>
        [EnumDescription("HumanRace \"Human\" [RACE:00013746]", 0x00013746u, "HumanRace", 0)]
        human = RACE_00013746,
        [EnumDescription("HumanRace \"Human\" [RACE:00013746]", 0x00013746u, "HumanRace", 0)]
        Human = RACE_00013746,
        /// <summary>
        /// HumanRace here, and MegaSlothRace, StingwingRace and SuperMutantRace below, spell the
        /// editor ID exactly. A string holding one of those four editor IDs parses straight to its
        /// table index. Editor IDs without such a name, like LiberatorRace at 1, do not parse to
        /// their own entry. The other names here are shortened or cased differently from the editor
        /// ID.
        /// </summary>
        [EnumDescription("HumanRace \"Human\" [RACE:00013746]", 0x00013746u, "HumanRace", 0)]
        HumanRace = RACE_00013746,
        [EnumDescription("MegaSlothRace \"Megasloth\" [RACE:0013BA06]", 0x0013BA06u, "MegaSlothRace", 0)]
        MegaSlothRace = RACE_0013BA06,
        [EnumDescription("MirelurkRace \"Mirelurk\" [RACE:00023FFC]", 0x00023FFCu, "MirelurkRace", 0)]
        Mirelurk = RACE_00023FFC,
        [EnumDescription("MothmanRace \"Mothman\" [RACE:0000D233]", 0x0000D233u, "MothmanRace", 0)]
        Mothman = RACE_0000D233,
        /// <summary>
        /// NONE and RACE_00000000 both equal 0, the default value of the enum. An uninitialized
        /// RaceList field or array element therefore holds the empty entry, not a race.
        /// </summary>
        [EnumDescription("None [NONE:00000000]", 0x00000000u, "None", 0)]
        NONE = RACE_00000000,
        [EnumDescription("ProtectronRace \"Protectron\" [RACE:000DFB33]", 0x000DFB33u, "ProtectronRace", 0)]
        Protectron = RACE_000DFB33,
        [EnumDescription("RadScorpionRace \"Radscorpion\" [RACE:000636AB]", 0x000636ABu, "RadScorpionRace", 0)]
        RadScorpion = RACE_000636AB,
        [EnumDescription("StingwingRace \"Stingwing\" [RACE:0005FBB1]", 0x0005FBB1u, "StingwingRace", 0)]
        StingwingRace = RACE_0005FBB1,
        [EnumDescription("SuperMutantRace \"Super Mutant\" [RACE:0001A009]", 0x0001A009u, "SuperMutantRace", 0)]
        SuperMutantRace = RACE_0001A009,
        /// <summary>
        /// Wendigo equals 10 and is separate from WendigoColossusRace at 90 and GiantWendigo at
        /// 112. Related names in this list do not point to one value unless they are defined in
        /// this closing block.
        /// </summary>
        [EnumDescription("WendigoRace \"Wendigo\" [RACE:0001554D]", 0x0001554Du, "WendigoRace", 0)]
        Wendigo = RACE_0001554D,
    }
}
