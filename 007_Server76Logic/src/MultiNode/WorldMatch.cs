/*
 * Chooses a world node for a client session and hands back the ticket it should connect with.
 * Available lists the registered worlds and, while the master server runs its tick loop, adds a
 * synthetic $master entry. Select filters that list and picks the least-loaded match. FindAsync
 * checks the session's selection, then either returns a login ticket for the master directly or
 * starts a transfer through SessionTransferBroker. In the transfer case it polls until the target
 * acknowledges, cancelling the transfer on any failure.
 */
using System.Diagnostics;
using System.Net;
using Server76.Logic.Common;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.MultiNode;

/// <summary>
/// Ticket is the session login ticket when the master is chosen, and otherwise the transfer ticket
/// issued by the broker.
/// </summary>
public sealed record WorldMatch(RegisteredNode World, string Ticket);

public static partial class WorldMatchmaking
{
    /// <summary>
    /// A world qualifies when it is ready and below capacity, when its instance matches the
    /// installed map (exactly or through lineage.MatchesInstalled) unless no map is given, when its
    /// id matches worldId or descends from it unless worldId is 0, and when its world type's
    /// playlists contain the requested type. The fewest players win, then the highest WorldId: (id
    /// 1, 3 players), (id 2, 3) and (id 5, 0) pick 5, and without id 5 the tie goes to id 2.
    /// </summary>
    public static RegisteredNode? Select(
        IEnumerable<RegisteredNode> worlds, WorldTypes requested, int worldId = 0,
        IReadOnlyDictionary<int, Guid>? installedWorlds = null, NodeRegistry? lineage = null) =>
        worlds.Where(w => w.Advertisement.Ready && w.Advertisement.PlayerCount < w.Advertisement.Capacity
            && (installedWorlds == null
                || installedWorlds.TryGetValue(w.WorldId, out Guid installed) && installed == w.Advertisement.InstanceId
                || lineage?.MatchesInstalled(w.WorldId, w.Advertisement.InstanceId, installedWorlds) == true)
            && (worldId == 0 || w.WorldId == worldId
                || lineage?.DescendsFrom(w.WorldId, w.Advertisement.InstanceId, worldId) == true)
            && Playlists(w.Advertisement.WorldType).Contains(requested))
            .OrderBy(w => w.Advertisement.PlayerCount)
            .ThenByDescending(w => w.WorldId)
            .FirstOrDefault();

    public static IReadOnlyList<RegisteredNode> Available(string origin)
    {
        List<RegisteredNode> worlds = ServiceHost.GetService<NodeRegistryService>(true, false).Registry.GetAvailableWorlds().ToList();
        Server? master = ServiceHost.GetService<Server>(false, true);
        WorldStateService? state = ServiceHost.GetService<WorldStateService>(false, true);
        if (master?.ServerInTickLoop == true && master.ServerRunning && state != null)
        {
            SettingsContainer settings = Settings.Instance;
            string gameHost = settings.OverrideIP;
            if (string.IsNullOrWhiteSpace(gameHost))
                gameHost = IPAddress.TryParse(origin, out IPAddress? address) && IPAddress.IsLoopback(address)
                    ? "127.0.0.1"
                    : address != null && NetworkScopeHelper.IsLanIP(address)
                        ? Server76.Common.NetworkHelper.GetLANIP()
                        : settings.ExternalIP;
            worlds.Add(new RegisteredNode(new NodeAdvertisement
            {
                NodeId = "$master",
                InstanceId = master.NodeInstanceId,
                Name = string.IsNullOrWhiteSpace(settings.NodeDisplayName) ? "Master" : settings.NodeDisplayName,
                GameHost = gameHost,
                UdpPort = settings.UdpPort,
                WorldType = state.WorldType,
                Ready = true,
                Capacity = 60,
                PlayerCount = state.AcceptingMatches ? Math.Min(state.ActorManager.PeerCount, 60) : 60,
            }, state.WorldID));
        }
        return worlds.OrderBy(w => w.WorldId).ToArray();
    }

    public static async Task<WorldMatch> FindAsync(NetworkHandling.AccountSession session, WorldTypes type, int worldId, string origin)
    {
        // A session without an installed-worlds map must request its selected world or 0, and
        // Resolve throws otherwise.
        if (session.InstalledWorlds == null)
            worldId = SessionWorldSelection.Resolve(session.SelectedWorldId, worldId);
        NodeRegistryService node = ServiceHost.GetService<NodeRegistryService>(true, false);
        SessionTransferBroker broker = node.Transfers;
        if (broker.HasAccount(session.AccountInfo.Id))
            throw new InvalidOperationException("Account already has an active or pending world transfer.");
        RegisteredNode selected = Select(Available(origin), type, worldId, session.InstalledWorlds, node.Registry)
            ?? throw new InvalidOperationException("No matching world is ready with available capacity. Reconnect if the server restarted.");
        // The instance check is skipped when an installed map already constrained Select, or when
        // the registry reports the selected instance as a replacement.
        if (session.InstalledWorlds == null && !node.Registry.IsReplacement(selected.WorldId, selected.Advertisement.InstanceId))
            SessionWorldSelection.ValidateInstance(session.SelectedWorldInstanceId, selected.Advertisement.InstanceId);
        if (selected.Advertisement.NodeId == "$master")
        {
            WorldStateService state = ServiceHost.GetService<WorldStateService>(true, false);
            // The master needs no transfer: it registers Certification.PSK under its world id on
            // its UDP handler and returns the session's own login ticket.
            state.UDP.AddKey(state.WorldID.ToString(), Certification.PSK);
            return new WorldMatch(selected, session.LoginTicket());
        }
        // The snapshot is passed as a delegate, so the broker decides when the session state is
        // captured.
        SessionTransfer transfer = broker.Begin(selected, () => SessionTransferSnapshot.Capture(session));
        Stopwatch deadline = Stopwatch.StartNew();
        try
        {
            // Polls every 100 ms for up to 20 seconds and fails early if the chosen node
            // disappears or comes back with a different instance.
            while (deadline.Elapsed < TimeSpan.FromSeconds(20))
            {
                if (!Available(origin).Any(w => w.WorldId == selected.WorldId &&
                        w.Advertisement.InstanceId == selected.Advertisement.InstanceId))
                    throw new InvalidOperationException("Selected world disconnected during session transfer.");
                if (broker.IsReady(transfer.Ticket)) return new WorldMatch(selected, transfer.Ticket);
                await Task.Delay(100).ConfigureAwait(false);
            }
            throw new TimeoutException("Selected world did not acknowledge the session transfer.");
        }
        catch
        {
            // Any failure, including the timeout and disconnect errors thrown above, cancels the
            // pending transfer before the exception is rethrown.
            broker.CancelPending(transfer.Ticket);
            throw;
        }
    }
}
