/*
 * Weapon types as int: the named kinds run from HandToHandMelee (0) to Mine (11), then UnknownN
 * names cover scattered values up to 10000, the aliases reuse the named kinds, and four negative
 * values sit below them.
 */
namespace Server76.Common.Common;

public enum WeaponTypes : int
{
    HandToHandMelee,
    OneHandSword,
    OneHandDagger,
    OneHandAxe,
    OneHandMace,
    TwoHandSword,
    TwoHandAxe,
    Bow,
    Staff,
    Gun,
    Grenade,
    Mine,
    /// <summary>
    /// Unknown is 12, and the names after it count on, Unknown13 to Unknown18 being 13 to 18.
    /// </summary>
    Unknown,
    Unknown13,
    Unknown14,
    Unknown15,
    Unknown16,
    Unknown17,
    Unknown18,
    Unknown20 = 20,
    Unknown22 = 22,
    /// <summary>
    /// After an explicit value the count resumes, so Unknown23 to Unknown25 follow Unknown22 as 23
    /// to 25, and Unknown31 to Unknown36 follow Unknown30.
    /// </summary>
    Unknown23,
    Unknown24,
    Unknown25,
    Unknown27 = 27,
    Unknown30 = 30,
    Unknown31,
    Unknown32,
    Unknown33,
    Unknown34,
    Unknown35,
    Unknown36,
    Unknown38 = 38,
    Unknown40 = 40,
    Unknown45 = 45,
    Unknown48 = 48,
    Unknown50 = 50,
    Unknown52 = 52,
    Unknown60 = 60,
    Unknown62 = 62,
    Unknown67 = 67,
    Unknown70 = 70,
    Unknown75 = 75,
    Unknown80 = 80,
    Unknown84 = 84,
    Unknown95 = 95,
    Unknown100 = 100,
    Unknown106 = 106,
    Unknown110 = 110,
    Unknown125 = 125,
    Unknown128 = 128,
    Unknown150 = 150,
    Unknown200 = 200,
    Unknown300 = 300,
    Unknown400 = 400,
    Unknown10000 = 10000,

    // Other spellings the callers use.
    Rifle = Gun,
    Pistol = Gun,
    Shotgun = Gun,
    Flamer = Gun,
    Launcher = Gun,
    MissileLauncher = Gun,
    Thrown = Grenade,
    Grenades = Grenade,
    Unarmed = HandToHandMelee,
    UnarmedWeapon = HandToHandMelee,
    Melee_1Handed = OneHandSword,
    Melee_2Handed = TwoHandSword,
    Melee_Knife_Unique = OneHandDagger,
    Melee_Staff = Staff,

    // Types the callers test for that the values above do not name; negative, so no record's
    // byte reads as one of them.
    Melee = -1,
    Melee_Spear = -2,
    Melee_Bayonet = -3,
    MiscItem = -4
}
