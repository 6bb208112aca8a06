/*
 * Groups a vault mission's form, quest-list index, name and broadcast value into one record.
 */
using Quests = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Positional record, so two instances with equal field values compare equal.
/// </summary>
public sealed record VaultMissionInfo(uint Form, Quests Index, string Name, uint Broadcast);
