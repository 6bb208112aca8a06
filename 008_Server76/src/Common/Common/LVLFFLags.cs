/*
 * Names the eight flag bits of a levelled list, bits 0 to 7, each with a Description attribute
 * from System.ComponentModel; values combine by OR, so CalcFromAllLvl_LTE_PlayerLvl | UseAll is 1
 * + 4 = 5.
 */
using System.ComponentModel;

namespace Server76.Common.Common;

[Flags]
public enum LVLFFLags
{
    /// <summary>
    /// Each Description string holds its own quote marks, so a reader of the attribute gets them in
    /// the text.
    /// </summary>
    [Description("\"Calculate from all levels <= player''s level\"")]
    CalcFromAllLvl_LTE_PlayerLvl = 1 << 0,

    [Description("\"Calculate for each item in count\"")]
    CalcForEachItemInCount = 1 << 1,

    [Description("\"Use All\"")]
    UseAll = 1 << 2,

    [Description("\"Unknown 3 {Use special formula in skyrim}\"")]
    Unkn3 = 1 << 3,

    [Description("\"Is a reference spawn object\"")]
    IsRefSpawnObject = 1 << 4,

    [Description("\"Unknown 5\"")]
    Unkn5 = 1 << 5,

    [Description("\"Use first object that matches all conditions\"")]
    Use1stObjMatchAllConditions = 1 << 6,

    [Description("\"Unknown 7\"")]
    Unkn7 = 1 << 7,

    // Other spellings the callers use.
    CalculateFromAllLevels = CalcFromAllLvl_LTE_PlayerLvl,
    CalculateForEachItem = CalcForEachItemInCount,
    CALCULATE_FOR_EACH_ITEM_IN_COUNT = CalcForEachItemInCount,
    UseALL = UseAll
}
