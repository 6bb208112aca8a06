namespace Server76.Common.Common;

/// <summary>
/// The sex a condition tests for; the callers only carry the value, so none is named.
/// </summary>
public enum ActorSex
{
}
