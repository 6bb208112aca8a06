namespace Server76.Common.Common;

/// <summary>
/// Codes are consecutive from Strength 706 to Luck 712, so attribute i is 706 + i.
/// </summary>
public enum SPECIAL : uint
{
    Strength = 706u,
    Perception = 707u,
    Endurance = 708u,
    Charisma = 709u,
    Intelligence = 710u,
    Agility = 711u,
    Luck = 712u,

    // Other spellings the callers use; sneaking rests on Agility.
    SpecialStrength = Strength,
    A = Agility,
    Sneak = Agility
}
