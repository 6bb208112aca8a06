/*
 * Spell kinds as int, numbered from Spell (0) to Scroll (13).
 */
namespace Server76.Common.Common;

public enum SpellType : int
{
    Spell,
    Disease,
    Power,
    LesserPower,
    Ability,
    Poison,
    Enchantment,
    Potion,
    Wortcraft,
    Levelled,
    Addiction,
    Voice,
    StaffEnchantment,
    Scroll
}
