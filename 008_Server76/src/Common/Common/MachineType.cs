namespace Server76.Common.Common;

/// <summary>
/// Invalid is 0, so a zero or unset value reads as Invalid.
/// </summary>
public enum MachineType : uint
{
    Invalid,
    Vending,
    Display,
    Dispenser,
    Fermenter,
    Refrigerator,
    Ally
}
