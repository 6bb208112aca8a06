namespace Server76.Common.Common;

/// <summary>
/// What a condition runs on, as its CTDA record stores it (the numbers 004's schema lists: 0
/// Subject, 1 Target, 4 Linked Reference, 5 Quest Alias, 7 Event Data).
/// </summary>
public enum ConditionRunOn
{
    Subject = 0,
    Target = 1,
    LinkedReference = 4,
    ScriptAliasAssignment = 5,
    ActiveRef = 7,
}
