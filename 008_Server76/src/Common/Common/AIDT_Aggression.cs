namespace Server76.Common.Common;

/// <summary>
/// An actor's aggression as the AI data of its NPC record stores it, one byte from 0 to 3.
/// </summary>
public enum AIDT_Aggression : byte
{
    Unaggressive = 0,
    Aggressive = 1,
    VeryAggressive = 2,
    Frenzied = 3,

    // Other spellings the callers use.
    Neutral = Unaggressive,
    Aggro = Aggressive,
    Very = VeryAggressive,
    Very_Aggressive = VeryAggressive,
    Mad = Frenzied,
    Unavoidable = Frenzied,
}
