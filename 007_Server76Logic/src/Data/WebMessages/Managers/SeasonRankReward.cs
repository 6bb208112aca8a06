namespace Server76.Logic.Data.WebMessages.Managers;

/// <summary>
/// Record equality compares the array and dictionaries by reference, and their contents stay
/// mutable.
/// </summary>
public sealed record SeasonRankReward(
    int Season,
    int Rank,
    uint DisplayFormId,
    uint PrimaryFormId,
    string Name,
    uint[] Entitlements,
    Dictionary<uint, int> Items,
    Dictionary<uint, int> Currencies,
    int Atoms);
