namespace Server76.Common.Common;

/// <summary>
/// The sex a terminal condition tests; the callers name no value.
/// </summary>
public enum ActorSex : uint
{
}
