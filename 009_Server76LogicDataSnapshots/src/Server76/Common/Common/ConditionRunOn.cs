namespace Server76.Common.Common;

/// <summary>
/// What a condition runs on, as its Run On field holds it (the values part 004's schema names:
/// 0 subject, 1 target, 4 linked reference, 5 quest alias, 7 event data).
/// </summary>
public enum ConditionRunOn : int
{
    Subject = 0,
    Target = 1,
    LinkedReference = 4,
    ScriptAliasAssignment = 5,
    ActiveRef = 7,
}
