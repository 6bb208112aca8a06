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
    Ally,

    // Other spellings the callers use; a vendor that is an actor is an ally.
    VendingMachine = Vending,
    DisplayCase = Display,
    ShowcaseCase = Display,
    PersonalVendingMachine = Ally
}
