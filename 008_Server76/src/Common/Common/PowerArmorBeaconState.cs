namespace Server76.Common.Common;

/// <summary>
/// RECALLED is 0, so default(PowerArmorBeaconState) reads as RECALLED.
/// </summary>
public enum PowerArmorBeaconState
{
    RECALLED,
    DEPLOYED,
    EQUIPPED,
    WORKBENCH,

    // Other spellings the callers use: a chassis back in the inventory, one placed in the
    // world, and the one being worn.
    Exited = RECALLED,
    Processing = DEPLOYED,
    Standing = EQUIPPED
}
