/*
 * Record grouping a raid's instance ID, difficulty, team and controller into one value.
 */
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public sealed record VaultRaidContext(
    uint Instance,
    int Difficulty,
    IReadOnlyCollection<uint> Team,
    VaultRaidController Controller);
