namespace Server76.Common.Common;

/// <summary>
/// RECALLED is 0, so default(PowerArmorBeaconState) reads as RECALLED.
/// </summary>
public enum PowerArmorBeaconState
{
    RECALLED,
    DEPLOYED,
    EQUIPPED,
    WORKBENCH
}
