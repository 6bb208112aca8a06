using Server76.Logic.Common;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.MultiNode;

/// <summary>
/// Gates local account mutations. Secondary nodes always proceed; the master
/// defers to the registry's transfer ledger.
/// </summary>
public static class SessionOwnership
{
    /// <summary>
    /// On a worker this always returns true with a null scope, so callers must accept a null scope.
    /// </summary>
    public static bool TryEnterLocalMutation(uint accountId, out IDisposable? scope)
    {
        scope = null;
        // Workers import durable ledger decisions; only the master gates
        // local mutations.
        if (Settings.Instance.SecondaryNode is not null) return true;
        return ServiceHost.GetService<NodeRegistryService>(true).Transfers
            .TryEnterLocalMutation(accountId, out scope);
    }

    public static IDisposable? EnterLocalMutation(uint accountId)
    {
        // A null return lets callers write "using" the same way on both node kinds.
        if (Settings.Instance.SecondaryNode is not null) return null;
        return ServiceHost.GetService<NodeRegistryService>(true).Transfers
            .EnterLocalMutation(accountId);
    }
}
