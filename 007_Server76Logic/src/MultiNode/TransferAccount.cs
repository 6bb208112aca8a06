namespace Server76.Logic.MultiNode;

/// <summary>Public account data retained by a cross-node ownership ticket.</summary>
public sealed record TransferAccount(
    uint Id, string Username, string DisplayName, Guid Buid, Guid SubscriptionId,
    string Role, bool IsAdmin);
