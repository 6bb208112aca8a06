namespace Server76.Common.Common;

/// <summary>
/// An NPC's assistance as its AI data carries it (one byte); the callers name no value.
/// </summary>
public enum AIDT_Assistance : byte
{
}
