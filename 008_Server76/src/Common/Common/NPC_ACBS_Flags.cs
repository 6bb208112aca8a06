namespace Server76.Common.Common;

/// <summary>
/// Bit flags on uint; None is the zero value, and each member is one bit from 0 to 31.
/// </summary>
[Flags]
public enum NPC_ACBS_Flags : uint
{
    None = 0u,
    /// <summary>
    /// 1u &lt;&lt; n keeps every shift unsigned, which bit 31 needs.
    /// </summary>
    Female = 1u << 0,
    Essential = 1u << 1,
    IsCharGenFacePreset = 1u << 2,
    Respawn = 1u << 3,
    AutoCalcStats = 1u << 4,
    Unique = 1u << 5,
    DoesNotAffectStealthMeter = 1u << 6,
    PCLevelMult = 1u << 7,
    HasActorSounds = 1u << 8,
    CalcForEachTemplate = 1u << 9,
    Unknown10 = 1u << 10,
    Protected = 1u << 11,
    Unknown12 = 1u << 12,
    Unknown13 = 1u << 13,
    Summonable = 1u << 14,
    Unknown15 = 1u << 15,
    DoesNotBleed = 1u << 16,
    Immobile = 1u << 17,
    BleedoutOverride = 1u << 18,
    OppositeGenderAnims = 1u << 19,
    SimpleActor = 1u << 20,
    Unknown21 = 1u << 21,
    Unknown22 = 1u << 22,
    NoActivationHellos = 1u << 23,
    DiffuseAlphaTest = 1u << 24,
    GhostedToTeammates = 1u << 25,
    IsCorpse = 1u << 26,
    Unknown27 = 1u << 27,
    Unknown28 = 1u << 28,
    IsGhost = 1u << 29,
    Unknown30 = 1u << 30,
    /// <summary>
    /// Invulnerable is bit 31, 2147483648.
    /// </summary>
    Invulnerable = 1u << 31,

    // Other spellings the callers use (a corpse, a ghost, the level as a multiple of the
    // player's, an NPC held in place).
    Dead = IsCorpse,
    QuestItem = IsGhost,
    Calculateforeachitemintheextrams = PCLevelMult,
    em_SmoothAnimationTransitionOnSpawn = Immobile,

    // The vendor markers the world reads; nothing names their bits, so they stand on the three
    // unnamed ones above bit 26.
    Validateitempriceamounts = Unknown27,
    Basehassewablemesh = Unknown28,
    Babylonmessagespeakerflag = Unknown30,
}
