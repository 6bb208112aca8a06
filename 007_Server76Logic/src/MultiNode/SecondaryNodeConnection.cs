/*
 * Keeps a worker node registered with a master over HTTP and runs its lease loop. StartAsync
 * registers once, records the assigned world id and starts RunAsync, which sends a heartbeat each
 * second. Once MarkReady has been called and client content has been published, each tick also
 * flushes pending saves, polls for consumable deliveries and session transfers, and acknowledges
 * each imported transfer. The loop sets LeaseLost when the master rejects a heartbeat or reports
 * another world, or when failures run 25 seconds past the last accepted heartbeat. Dispose cancels
 * the loop, waits for it, makes a final bounded save flush, then unregisters and frees the HTTP
 * client.
 */
using System.Diagnostics;
using Server76.Logic.Common;

namespace Server76.Logic.MultiNode;

/// <summary>
/// Worker-side supervision of the persistent master connection. The watchdog
/// is measured separately and only declares the lease lost after 25 seconds
/// without a successful heartbeat.
/// </summary>
public sealed class SecondaryNodeConnection : IDisposable
{
    private readonly HttpClient http;
    private readonly NodeControlClient client;
    private readonly NodeAdvertisement identity;
    private readonly string masterUrl;
    private readonly Func<int> playerCount;
    /// <summary>
    /// One token stops the heartbeat wait, every master call made by the loop and the content
    /// publication; Dispose cancels it first.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Set by StartAsync and waited on by Dispose; it stays null if registration threw.
    /// </summary>
    private Task? heartbeat;
    /// <summary>
    /// Null until the first accepted heartbeat after MarkReady; reset to null when it fails so a
    /// later tick starts a new publication.
    /// </summary>
    private Task? contentPublication;
    /// <summary>
    /// Volatile because these flags cross threads: ready and retired are written by callers and
    /// read by the loop, while leaseLost is written by the loop and read through LeaseLost.
    /// </summary>
    private volatile bool ready;
    private volatile bool leaseLost;
    private volatile bool retired;

    public bool LeaseLost => leaseLost;
    /// <summary>
    /// Stays 0 until registration succeeds; Dispose skips unregistering while it is 0.
    /// </summary>
    public int WorldId { get; private set; }
    /// <summary>
    /// A new Guid per construction, so two connections with the same node id still send different
    /// instance ids.
    /// </summary>
    public Guid InstanceId => identity.InstanceId;

    /// <summary>Enters the drain state and asks the master for a replacement.</summary>
    public void Retire() => retired = true;

    public SecondaryNodeConnection(SettingsContainer settings, Func<int> playerCount)
    {
        // A missing secondary-node section fails here, before any HTTP object is built.
        var options = settings.SecondaryNode
            ?? throw new ArgumentException("Secondary options are required.");
        options.Validate();
        masterUrl = options.MasterUrl;
        this.playerCount = playerCount;

        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        if (!string.IsNullOrEmpty(options.CertificateSha256))
        {
            // The pin is a hex SHA-256 of the certificate; when set, a connection is accepted only
            // if the server certificate hashes to exactly these bytes, compared in fixed time.
            // Malformed hex makes FromHexString throw here.
            byte[] expected = Convert.FromHexString(options.CertificateSha256);
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate is not null && System.Security.Cryptography.CryptographicOperations
                    .FixedTimeEquals(expected, certificate.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256));
        }
        // Every master request, including the unregister in Dispose, is cut off after 5 seconds.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        client = new NodeControlClient(http, new Uri(options.MasterUrl), options.Key);
        // Capacity 60 is the ceiling for PlayerCount in every heartbeat.
        identity = new NodeAdvertisement
        {
            NodeId = options.NodeId,
            Name = string.IsNullOrWhiteSpace(settings.NodeDisplayName) ? options.NodeId : settings.NodeDisplayName,
            InstanceId = Guid.NewGuid(),
            GameHost = string.IsNullOrWhiteSpace(settings.OverrideIP) ? settings.ExternalIP : settings.OverrideIP,
            UdpPort = settings.UdpPort,
            WorldType = settings.ServerMode,
            Capacity = 60
        };
    }

    /// <summary>
    /// Register synchronously, then start the periodic lease. The caller must
    /// not start UDP until the returned world id is applied.
    /// </summary>
    public async Task<int> StartAsync()
    {
        Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info,
            "Registering node: master={0}, node={1}, instance={2}, type={3}, UDP={4}:{5}.",
            masterUrl, identity.NodeId, identity.InstanceId, identity.WorldType,
            identity.GameHost, identity.UdpPort);
        // A rejection throws before WorldId is set or the loop starts.
        var registration = await client.RegisterAsync(identity, cancellation.Token).ConfigureAwait(false);
        if (!registration.Ok)
        {
            throw new InvalidOperationException("Master rejected node registration: " + registration.Error);
        }

        WorldId = registration.WorldId;
        Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info,
            "Master accepted node {0}: world={1}, instance={2}. Loading world before advertising readiness.",
            identity.NodeId, WorldId, identity.InstanceId);
        // Started only after WorldId is set, because the loop treats any reply carrying a
        // different world id as a lost lease.
        heartbeat = RunAsync();
        return WorldId;
    }

    /// <summary>Marks the world as loaded so content publication can start.</summary>
    public void MarkReady()
    {
        ready = true;
        Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info,
            "Node {0} world loaded; publishing client content to master.", identity.NodeId);
    }

    private async Task RunAsync()
    {
        // Measures time since the last accepted heartbeat; it starts with the loop, so the first
        // 25-second window counts from here.
        var lastSuccess = Stopwatch.StartNew();
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Cancellation during this wait throws OperationCanceledException, which the outer
                // filter swallows to end the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellation.Token).ConfigureAwait(false);
                try
                {
                    // A with-copy leaves identity unchanged; Ready is sent only once the world is
                    // loaded and publication finished without fault, and RequestReplacement stays
                    // set once retired since nothing clears it.
                    var heartbeat = identity with
                    {
                        Ready = ready && contentPublication?.IsCompletedSuccessfully == true,
                        // A retiring node reports itself as full; otherwise the
                        // reported count never exceeds the advertised capacity.
                        PlayerCount = retired
                            ? identity.Capacity
                            : Math.Min(playerCount(), identity.Capacity),
                        RequestReplacement = retired
                    };
                    var result = await client.HeartbeatAsync(heartbeat, cancellation.Token).ConfigureAwait(false);
                    // A world mismatch ends the lease at once, with no 25-second grace.
                    if (!result.Ok || result.WorldId != WorldId)
                    {
                        Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Error,
                            "Master rejected node heartbeat: {0}", result.Error);
                        leaseLost = true;
                        break;
                    }

                    // Only an accepted heartbeat restarts the timer, so errors later in this tick,
                    // such as in publication, saves or polling, count toward the 25 seconds too.
                    lastSuccess.Restart();
                    if (ready)
                    {
                        if (contentPublication is null)
                        {
                            contentPublication = Task.Run(() => NodeContentPublisher.PublishAsync(
                                client, identity,
                                Server76.Logic.Services.ServiceHost.GetService<Server76.Logic.Services.ServiceClasses.WorldStateService>(true).Mods,
                                cancellation.Token), cancellation.Token);
                        }
                        else if (contentPublication.IsCompleted)
                        {
                            if (!contentPublication.IsCompletedSuccessfully)
                            {
                                // Clearing the field before awaiting lets the rethrown fault reach
                                // the catch below while the next tick starts a fresh publication.
                                var publication = contentPublication;
                                contentPublication = null;
                                await publication.ConfigureAwait(false);
                            }
                            // Pending saves go out before each poll; if one fails, the throw skips
                            // the poll for this tick.
                            await FlushSavesAsync(cancellation.Token).ConfigureAwait(false);
                            var poll = await client.PollSessionsAsync(
                                new NodeLeaseRequest(identity.NodeId, identity.InstanceId),
                                cancellation.Token).ConfigureAwait(false);
                            if (!poll.Ok) throw new InvalidOperationException(poll.Error);
                            foreach (var delivery in poll.ConsumableDeliveries ?? [])
                            {
                                Server76.Logic.Services.ServiceHost.GetService<Server76.Logic.Services.ServiceClasses.NodeSessionService>(true)
                                    .DeliverConsumables(delivery);
                            }
                            foreach (var transfer in poll.Transfers ?? [])
                            {
                                var sessions = Server76.Logic.Services.ServiceHost.GetService<Server76.Logic.Services.ServiceClasses.NodeSessionService>(true);
                                sessions.Install(transfer, identity.NodeId, identity.InstanceId, WorldId);
                                // Activate only while the lease is known-good. A
                                // worker cancelled mid-cut-in still has the durable
                                // ticket, so the next instance can acknowledge it.
                                sessions.Acknowledge(transfer.Ticket);
                                // A rejected acknowledgement is only logged; the session stays
                                // installed and the loop moves to the next transfer.
                                var acknowledgement = await client.AcknowledgeSessionAsync(
                                    new SessionTransferAcknowledgement(transfer.Ticket, identity.NodeId, identity.InstanceId),
                                    cancellation.Token).ConfigureAwait(false);
                                if (!acknowledgement.Ok)
                                {
                                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Error,
                                        "Master rejected imported session acknowledgement: {0}", acknowledgement.Error);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) when (!cancellation.IsCancellationRequested)
                {
                    // Failures within 25 seconds of the last accepted heartbeat are retried after
                    // the next one-second wait; for example, with each call timing out at 5
                    // seconds, failures land near 6, 12, 18 and 24 seconds, and the one near 30
                    // sets leaseLost.
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Error, "Node heartbeat failed: {0}", ex.Message);
                    if (lastSuccess.Elapsed >= TimeSpan.FromSeconds(25))
                    {
                        leaseLost = true;
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Order matters: cancel, wait for the loop and publication, flush saves, unregister, then
    /// dispose the HTTP client those steps still use.
    /// </summary>
    public void Dispose()
    {
        cancellation.Cancel();
        heartbeat?.GetAwaiter().GetResult();
        try
        {
            // A publication fault is only logged so shutdown can still flush and unregister.
            contentPublication?.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Warn, "Content publication stopped: {0}", ex.Message);
        }

        // A bounded timeout keeps shutdown from hanging; unresolved files
        // remain for the next instance.
        using var flush = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The main token is already cancelled, so the last flush runs under its own 10-second
        // token.
        try { FlushSavesAsync(flush.Token).GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Error,
                "Node saves remain queued on disk: {0}", ex.Message);
        }

        // Resign ownership only after the last local snapshot has been submitted.
        if (WorldId != 0)
        {
            try
            {
                // Passes no token, so only the client's 5-second timeout bounds it; a rejection is
                // logged, not thrown.
                var unregisterResult = client.UnregisterAsync(
                    new NodeLeaseRequest(identity.NodeId, identity.InstanceId),
                    default).GetAwaiter().GetResult();
                Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info,
                    "Node {0} unregister from master: {1} (world={2}).",
                    identity.NodeId,
                    unregisterResult.Ok ? "accepted" : "rejected",
                    WorldId);
            }
            catch (Exception ex)
            {
                Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Error,
                    "Node unregister failed: {0}", ex.Message);
            }
        }
        http.Dispose();
        cancellation.Dispose();
    }

    /// <summary>
    /// Drops expired unjoined sessions, then submits pending saves in order. A save whose ticket is
    /// in recovery or marked for release is reconciled first; if the master answers DiscardSave it
    /// is completed without sending. Any rejection throws and ends the pass, so that save and the
    /// ones after it are not completed and remain pending.
    /// </summary>
    private async Task FlushSavesAsync(CancellationToken token)
    {
        var sessions = Server76.Logic.Services.ServiceHost.GetService<Server76.Logic.Services.ServiceClasses.NodeSessionService>(true);
        sessions.ExpireUnjoinedSessions();
        foreach (var save in sessions.PendingSaves())
        {
            if (sessions.IsRecovery(save.Ticket) || save.Release)
            {
                var reconcile = await client.ReconcileSessionAsync(
                    new SessionTransferAcknowledgement(save.Ticket, save.NodeId, save.InstanceId), token).ConfigureAwait(false);
                if (!reconcile.Ok) throw new InvalidOperationException("Master could not reconcile recovered session: " + reconcile.Error);
                if (reconcile.DiscardSave) { sessions.CompleteSave(save); continue; }
            }
            var result = await client.SaveSessionAsync(save, token).ConfigureAwait(false);
            if (!result.Ok) throw new InvalidOperationException("Master rejected node save: " + result.Error);
            sessions.CompleteSave(save);
        }
    }
}
