namespace Server76.Common.Common;

/// <summary>
/// None is 0, Melee is 1 and Ranged is 2.
/// </summary>
public enum WeaponClass : int
{
    None,
    Melee,
    Ranged,

    // Other spellings the callers use.
    BigGun = Ranged,
    LongGun = Ranged,
    TwoHandMelee = Melee
}
