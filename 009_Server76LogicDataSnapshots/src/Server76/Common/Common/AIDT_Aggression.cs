namespace Server76.Common.Common;

/// <summary>
/// An NPC's aggression as its AI data carries it (one byte, 0 to 3, rising with aggression).
/// The other names the callers use stand for the same levels.
/// </summary>
public enum AIDT_Aggression : byte
{
    Unaggressive,
    Aggressive,
    VeryAggressive,
    Frenzied,
    Neutral = Unaggressive,
    Aggro = Aggressive,
    Very = VeryAggressive,
    Very_Aggressive = VeryAggressive,
    Mad = Frenzied,
    Unavoidable = Frenzied,
}
