/*
 * Lists currency records as enum members, each tagged with an EnumDescription holding a
 * description string, a form ID and an editor ID. Each member's numeric value comes from its
 * position, counting from zero, and not from its form ID, which is kept only in the attribute. For
 * example, CNCY_0000000F has the value 1, while its attribute carries 15. Caps is set equal to
 * CNCY_0000000F, so both names share one value, and Enum name lookups for that value may return
 * either name.
 */
using Server76.Logic.Common.Attributes;
namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists;

/// <summary>
/// A unspecified value, usually relating to Currencies
/// </summary>
public enum Currencies : uint {
    /// <summary>
    /// CNCY_00000000 has the value 0, so it is also the default of any Currencies field that has
    /// not been assigned.
    /// </summary>
    [EnumDescription("None [CNCY:00000000]", 0, "None")]
    CNCY_00000000,
    /// <summary>
    /// The form ID 15 is the decimal form of the 0000000F in the bracket; the members below write
    /// theirs in hex.
    /// </summary>
    [EnumDescription("Caps001 \"Cap\" [CNCY:0000000F]", 15, "Caps001")]
    CNCY_0000000F,
    [EnumDescription("BabylonTutorialFlags \"Babylon Tutorial Flag\" [CNCY:003F1B3A]", 0x3F1B3A, "BabylonTutorialFlags")]
    CNCY_003F1B3A,
    [EnumDescription("LegendaryTokens \"Legendary Scrip\" [CNCY:003F7410]", 0x3F7410, "LegendaryTokens")]
    CNCY_003F7410,
    /// <summary>
    /// Descriptions with no quoted display name, as here, hold only the editor ID and the bracketed
    /// record tag.
    /// </summary>
    [EnumDescription("BabylonStandardPerkCardPackCurrency [CNCY:003FCBB3]", 0x3FCBB3, "BabylonStandardPerkCardPackCurrency")]
    CNCY_003FCBB3,
    [EnumDescription("BabylonGoldPerkCardPackCurrency [CNCY:003FCBB4]", 0x3FCBB4, "BabylonGoldPerkCardPackCurrency")]
    CNCY_003FCBB4,
    [EnumDescription("TadpoleBadge \"Tadpole Badge\" [CNCY:0042175F]", 0x42175F, "TadpoleBadge")]
    CNCY_0042175F,
    [EnumDescription("PossumBadge \"Possum Badge\" [CNCY:00421760]", 0x421760, "PossumBadge")]
    CNCY_00421760,
    [EnumDescription("BabylonBeginnerPerkCardPackCurrency [CNCY:00538F6D]", 0x538F6D, "BabylonBeginnerPerkCardPackCurrency")]
    CNCY_00538F6D,
    [EnumDescription("BabylonZAXTicketCurrency \"Overseer Ticket\" [CNCY:00557B22]", 0x557B22, "BabylonZAXTicketCurrency")]
    CNCY_00557B22,
    [EnumDescription("GoldBullion \"Gold Bullion\" [CNCY:0055C1C8]", 0x55C1C8, "GoldBullion")]
    CNCY_0055C1C8,
    [EnumDescription("PerkScrapCurrency \"Perk Coin\" [CNCY:005AD146]", 0x5AD146, "PerkScrapCurrency")]
    CNCY_005AD146,

    /// <summary>
    /// Names the callers use that no member above carries. The form ID is 0 where the name
    /// does not give it, and the record is then found by editor ID.
    /// </summary>
    [EnumDescription("BattleMarkers", 0x00000000u, "BattleMarkers")]
    BattleMarkers,
    /// <summary>
    /// Each member in this group repeats its editor ID as its name and carries form ID 0, the same
    /// as CNCY_00000000, so the form ID alone does not tell these members apart.
    /// </summary>
    [EnumDescription("EventSeasonOneLevelOne", 0x00000000u, "EventSeasonOneLevelOne")]
    EventSeasonOneLevelOne,
    [EnumDescription("EventSeasonOneLevelThree", 0x00000000u, "EventSeasonOneLevelThree")]
    EventSeasonOneLevelThree,
    [EnumDescription("EventSeasonOneLevelTwo", 0x00000000u, "EventSeasonOneLevelTwo")]
    EventSeasonOneLevelTwo,
    [EnumDescription("EventSeasonThreeLevelOne", 0x00000000u, "EventSeasonThreeLevelOne")]
    EventSeasonThreeLevelOne,
    [EnumDescription("EventSeasonThreeLevelThree", 0x00000000u, "EventSeasonThreeLevelThree")]
    EventSeasonThreeLevelThree,
    [EnumDescription("EventSeasonThreeLevelTwo", 0x00000000u, "EventSeasonThreeLevelTwo")]
    EventSeasonThreeLevelTwo,
    [EnumDescription("EventSeasonTwoLevelOne", 0x00000000u, "EventSeasonTwoLevelOne")]
    EventSeasonTwoLevelOne,
    [EnumDescription("EventSeasonTwoLevelTwo", 0x00000000u, "EventSeasonTwoLevelTwo")]
    EventSeasonTwoLevelTwo,
    [EnumDescription("SeasonsDefaultCurrency", 0x00000000u, "SeasonsDefaultCurrency")]
    SeasonsDefaultCurrency,
    /// <summary>
    /// Unknown has no EnumDescription, and its value is the next one after SeasonsDefaultCurrency.
    /// Inserting a member anywhere above shifts the value of every member after it, Unknown
    /// included.
    /// </summary>
    Unknown,
    /// <summary>
    /// Names the callers use for members above, with the same value and description.
    /// </summary>
    [EnumDescription("Caps001 \"Cap\" [CNCY:0000000F]", 15, "Caps001")]
    Caps = CNCY_0000000F,
}
