namespace Server76.Common.Common;

/// <summary>
/// An actor's mood as the AI data of its NPC record stores it, one byte; the callers only cast
/// the byte to it, so no value is named.
/// </summary>
public enum AIDT_Mood : byte
{
}
