/*
 * Moves player sessions handed over from another node onto this node and streams their saves back
 * through files in an on-disk outbox. Install validates a transfer and registers its session, and
 * Acknowledge writes a revision-0 checkpoint. Only acknowledged entries can be resolved by ticket,
 * receive consumables or queue saves. Each queued save gets the next revision number, is written
 * to the outbox and is exposed through PendingSaves until CompleteSave reports that revision. A
 * completed release save deletes the outbox file and drops the session. At startup, Init reloads
 * leftover outbox files as recovery saves that are forced to release.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services.ServiceClasses.SaveState;

namespace Server76.Logic.Services.ServiceClasses;

public sealed class NodeSessionService : ServiceBase
{
    /// <summary>
    /// Per-ticket tracking record, guarded by gate. PendingSave is the latest update not yet
    /// confirmed, and Revision is the last number handed out, so it always matches
    /// PendingSave.Revision while a save is pending.
    /// </summary>
    private sealed class Imported
    {
        public SessionTransfer Transfer = null!;
        public AccountSession Session = null!;
        public bool Acknowledged;
        public string? Endpoint;
        public long Revision;
        public SessionSaveUpdate? PendingSave;
        public bool DeleteRequested;
        /// <summary>
        /// Set when the record is constructed at install time, not at acknowledgement, so the
        /// 60-second expiry counts from install.
        /// </summary>
        public long Created = Stopwatch.GetTimestamp();
    }
    private readonly object gate = new();
    private readonly Dictionary<string, Imported> imported = new(StringComparer.Ordinal);
    /// <summary>
    /// Outbox entries found at startup, keyed by ticket. Each one is reported by PendingSaves until
    /// CompleteSave confirms its exact revision.
    /// </summary>
    private readonly Dictionary<string, SessionSaveUpdate> recovery = new(StringComparer.Ordinal);
    private string outbox = null!;
    public override void Init()
    {
        outbox = Path.Combine(Settings.Instance.ServerDataPath, "NodeSaveOutbox");
        Directory.CreateDirectory(outbox);
        // A file that cannot be parsed or has no ticket makes Init throw, which stops startup
        // instead of skipping that file.
        foreach (string file in Directory.EnumerateFiles(outbox, "*.json"))
        {
            SessionSaveUpdate update = Json.Deserialize<SessionSaveUpdate>(File.ReadAllText(file)) ??
                throw new InvalidDataException("Invalid node save outbox entry: " + file);
            if (update.Ticket == null)
            {
                throw new InvalidDataException("Invalid node save outbox entry: " + file);
            }
            // An entry left as a plain save is turned into a release with the next revision. For
            // example, revision 4 becomes revision 5 with Release true, and only a completion for
            // revision 5 will delete the file.
            if (!update.Release)
            {
                update = update with { Release = true, Revision = checked(update.Revision + 1) };
                AtomicSaveFile.Write(file, Json.Serialize(update), false);
            }
            recovery[update.Ticket] = update;
        }
    }
    /// <summary>
    /// Names each outbox file after the uppercase hex SHA-256 of the ticket's UTF-8 bytes: 64 hex
    /// characters plus ".json". The file name therefore never depends on which characters the
    /// ticket contains, and one ticket always maps to one file that later saves overwrite.
    /// </summary>
    private string OutboxPath(string ticket) => Path.Combine(
        outbox,
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ticket))) + ".json");
    public void Install(SessionTransfer transfer, string nodeId, Guid instanceId, int worldId)
    {
        // Rejects transfers addressed to another node, instance or world, or whose ticket lacks
        // the required prefix, before anything is written.
        if (transfer == null || transfer.NodeId != nodeId || transfer.InstanceId != instanceId ||
            transfer.WorldId != worldId || string.IsNullOrEmpty(transfer.Ticket) ||
            !transfer.Ticket.StartsWith("Server76Node#", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Session transfer targets a different node or world.");
        }
        SessionTransferPayload payload = transfer.Payload ??
            throw new InvalidDataException("Missing session payload.");
        TransferAccount transferredAccount = payload.Account ??
            throw new InvalidDataException("Missing transferred account.");
        Player? player = Json.Deserialize<Player>(payload.PlayerJson);
        // The character must exist, have a nonzero id, match the payload's player id and belong to
        // the transferred account.
        if (player == null || player.Id == 0 || player.Id != payload.PlayerId ||
            player.AccountId != transferredAccount.Id || transferredAccount.Id == 0)
        {
            throw new InvalidDataException("Transferred character ownership does not match.");
        }
        lock (gate)
        {
            // A repeated install of the same ticket is a no-op, which keeps
            // TrackInstalledSession's Dictionary.Add from throwing on a duplicate key.
            if (imported.ContainsKey(transfer.Ticket))
            {
                return;
            }
            AccountService accountService = ServiceHost.GetService<AccountService>();
            if (accountService.ActiveSessions.ContainsKey(transferredAccount.Id))
            {
                throw new InvalidOperationException("Account already has a session on this node.");
            }
            SaveStateService saveState = ServiceHost.GetService<SaveStateService>();
            saveState.ImportPlayer(transferredAccount.Id, player.Id,
                payload.AdventureSaveJson, payload.NuclearWinterSaveJson);
            // Builds the local account from the transferred fields with an empty password.
            Account account = new()
            {
                Id = transferredAccount.Id,
                Username = transferredAccount.Username,
                DisplayName = transferredAccount.DisplayName,
                MasterUidAndBuid = transferredAccount.Buid,
                SubscriptionId = transferredAccount.SubscriptionId,
                Role = transferredAccount.Role,
                IsAdmin = transferredAccount.IsAdmin,
                Password = "",
            };
            PlayerDataService database = ServiceHost.GetService<PlayerDataService>();
            database.Add(account);
            database.Add(player);
            SeasonTransferState.Apply(database, transferredAccount.Id, payload.Seasons, true);
            MtxConsumables.InstallTransferred(transferredAccount.Id, player.Id,
                payload.ConsumablePurchases);
            AccountSession session = new(account)
            {
                NuclearWinterTeamFill = payload.NuclearWinterTeamFill
            };
            session.SetPlayerSession(new PlayerSession(player));
            // ActiveSessions is keyed by account id. If another thread added a session after the
            // check above, this one is disposed and the install fails.
            if (!accountService.ActiveSessions.TryAdd(transferredAccount.Id, session))
            {
                session.Dispose();
                throw new InvalidOperationException("A session was installed concurrently.");
            }
            ServiceHost.GetService<WorldStateService>().UDP.AddKey(
                worldId.ToString(), Certification.PSK);
            TrackInstalledSession(transfer, session);
        }
    }
    /// <summary>
    /// Dictionary.Add throws if the ticket is already tracked. Install checks for that first under
    /// the same lock.
    /// </summary>
    internal void TrackInstalledSession(SessionTransfer transfer, AccountSession session)
    {
        lock (gate)
        {
            imported.Add(transfer.Ticket, new()
            {
                Transfer = transfer,
                Session = session
            });
        }
    }
    public void Acknowledge(string ticket)
    {
        lock (gate)
        {
            // A second acknowledgement, or one for an unknown ticket, does nothing.
            if (!imported.TryGetValue(ticket, out Imported? entry) || entry.Acknowledged)
            {
                return;
            }
            // The checkpoint is written before the flag is set. If the write throws, the entry
            // stays unacknowledged and can be acknowledged again.
            PersistInitialCheckpoint(entry.Transfer);
            entry.Acknowledged = true;
        }
    }
    internal void PersistInitialCheckpoint(SessionTransfer transfer)
    {
        SessionTransferPayload payload = transfer.Payload;
        // Revision 0, not a release, and carrying the payload exactly as transferred. The first
        // QueueSave then produces revision 1.
        SessionSaveUpdate update = new(transfer.Ticket, transfer.NodeId,
            transfer.InstanceId, 0, false, payload.AdventureSaveJson,
            payload.NuclearWinterSaveJson, payload.PlayerJson, false, payload.Seasons);
        AtomicSaveFile.Write(OutboxPath(transfer.Ticket), Json.Serialize(update), false);
    }
    public bool IsRecovery(string ticket)
    {
        lock (gate)
        {
            return recovery.ContainsKey(ticket);
        }
    }
    public void Reject(string ticket)
    {
        lock (gate)
        {
            if (!imported.Remove(ticket, out Imported? entry))
            {
                return;
            }
            AccountService accountService = ServiceHost.GetService<AccountService>();
            // The account entry is removed only when it still holds this exact session object, so
            // a different session registered for the same account is left alone. The tracked
            // session is disposed either way.
            if (accountService.ActiveSessions.TryGetValue(entry.Transfer.Payload.Account.Id,
                    out AccountSession? current) && ReferenceEquals(current, entry.Session))
            {
                accountService.ActiveSessions.TryRemove(entry.Transfer.Payload.Account.Id, out _);
            }
            entry.Session.Dispose();
        }
    }
    public void DeliverConsumables(LiveConsumableDelivery delivery)
    {
        AccountSession session;
        lock (gate)
        {
            // Deliveries for unknown or unacknowledged tickets are dropped. The work after the
            // lock runs without holding gate.
            if (!imported.TryGetValue(delivery.Ticket, out Imported? entry) || !entry.Acknowledged)
            {
                return;
            }
            session = entry.Session;
        }
        SeasonTransferState.ApplyClaimRows(
            ServiceHost.GetService<PlayerDataService>(), session.AccountInfo.Id,
            delivery.SeasonClaims);
        MtxConsumables.InstallTransferred(session.AccountInfo.Id,
            session.PlayerSession!.Id, delivery.Purchases);
        MtxConsumables.DeliverIfInWorld(session);
    }
    public AccountSession? ResolveTicket(string ticket, EndPoint endpoint)
    {
        lock (gate)
        {
            // Returns null once a deletion is requested or a release save is pending, so a session
            // on its way out cannot be rejoined.
            if (ticket == null || endpoint == null || !imported.TryGetValue(ticket, out Imported? entry) ||
                !entry.Acknowledged || entry.DeleteRequested || entry.PendingSave?.Release == true)
            {
                return null;
            }
            string value = endpoint.ToString();
            // The first caller's endpoint string is bound to the entry, and later calls from any
            // other endpoint get null.
            if (entry.Endpoint != null && entry.Endpoint != value)
            {
                return null;
            }
            entry.Endpoint = value;
            return entry.Session;
        }
    }
    public void QueueSave(AccountSession session, bool release = false)
    {
        lock (gate)
        {
            // Finds the entry by object identity with a linear scan over all imported entries.
            Imported? entry = imported.Values.FirstOrDefault(e => ReferenceEquals(e.Session, session));
            if (entry == null || !entry.Acknowledged)
            {
                return;
            }
            // After QueueDeletion has flagged the entry, every later save becomes a deletion
            // update instead of a character save.
            if (entry.DeleteRequested)
            {
                QueueDeletion(entry, release);
                return;
            }
            SessionTransfer transfer = entry.Transfer;
            SaveStateService saveState = ServiceHost.GetService<SaveStateService>();
            (string adventure, string nuclear) = saveState.ExportPlayer(
                transfer.Payload.Account.Id, transfer.Payload.PlayerId);
            // Starts from the originally transferred character JSON and overlays only the fields
            // that a live PlayerSession tracks.
            Player player = Json.Deserialize<Player>(transfer.Payload.PlayerJson)!;
            PlayerSession mutable = session.PlayerSession!;
            player.Name = mutable.Name;
            player.Level = mutable.Level;
            player.ExperiencePoints = mutable.ExperiencePoints;
            player.OverseerExperience = mutable.OverseerExperience;
            player.OverseerProgressionVersion = mutable.OverseerProgressionVersion;
            player.OverseerUnopenedPacks = mutable.OverseerUnopenedPacks;
            player.OverseerRank = mutable.OverseerRank;
            player.IsComplete = mutable.IsComplete;
            player.Region = mutable.Region;
            player.Updated = mutable.Updated;
            // Release is sticky: once a pending save is a release, later saves stay releases even
            // when release is false. The file is written before PendingSave is set, so anything
            // PendingSaves reports is already on disk.
            SessionSaveUpdate update = new(transfer.Ticket, transfer.NodeId, transfer.InstanceId,
                ++entry.Revision, release || entry.PendingSave?.Release == true,
                adventure, nuclear, Json.Serialize(player), false, CaptureSeasons(transfer));
            AtomicSaveFile.Write(OutboxPath(transfer.Ticket), Json.Serialize(update), false);
            entry.PendingSave = update;
        }
    }
    public IReadOnlyList<SessionSaveUpdate> PendingSaves()
    {
        lock (gate)
        {
            // Returns a snapshot array, with recovery entries first and then each imported entry's
            // unconfirmed save.
            return recovery.Values.Concat(imported.Values.Where(e => e.PendingSave != null)
                .Select(e => e.PendingSave!)).ToArray();
        }
    }
    public void QueueDeletion(uint accountId, uint playerId)
    {
        lock (gate)
        {
            // SingleOrDefault also throws if more than one imported entry matches the account and
            // player.
            Imported entry = imported.Values.SingleOrDefault(e =>
                e.Transfer.Payload.Account.Id == accountId &&
                e.Transfer.Payload.PlayerId == playerId) ?? throw new InvalidOperationException(
                    "Cannot delete a character without imported session ownership.");
            if (!entry.Acknowledged)
            {
                throw new InvalidOperationException("Session transfer has not completed.");
            }
            entry.DeleteRequested = true;
            QueueDeletion(entry, false);
        }
    }
    private void QueueDeletion(Imported entry, bool release)
    {
        SessionTransfer transfer = entry.Transfer;
        // Save data and character JSON are null, and the flag passed true only here marks the
        // update as a deletion.
        SessionSaveUpdate update = new(transfer.Ticket, transfer.NodeId, transfer.InstanceId,
            ++entry.Revision, release || entry.PendingSave?.Release == true,
            null, null, null, true, CaptureSeasons(transfer));
        AtomicSaveFile.Write(OutboxPath(transfer.Ticket), Json.Serialize(update), false);
        entry.PendingSave = update;
    }
    private static IReadOnlyList<TransferredSeason>? CaptureSeasons(SessionTransfer transfer)
    {
        // Seasons are captured from the database only when the transfer carried season data;
        // otherwise they stay null.
        return transfer.Payload.Seasons == null
            ? null
            : SeasonTransferState.Capture(
                ServiceHost.GetService<PlayerDataService>(), transfer.Payload.Account.Id);
    }
    public void ExpireUnjoinedSessions()
    {
        lock (gate)
        {
            // Targets acknowledged sessions that no client has resolved within 60 seconds of
            // install and that have no release pending. Each one gets a release save, and its
            // completion drops the session.
            foreach (Imported entry in imported.Values.Where(e => e.Acknowledged &&
                         e.Endpoint == null && e.PendingSave?.Release != true &&
                         Stopwatch.GetElapsedTime(e.Created) >= TimeSpan.FromSeconds(60)).ToArray())
            {
                QueueSave(entry.Session, true);
            }
        }
    }
    public void CompleteSave(SessionSaveUpdate saved)
    {
        lock (gate)
        {
            // A recovery entry is cleared only by a completion carrying its exact revision.
            if (recovery.TryGetValue(saved.Ticket, out SessionSaveUpdate? recovered) &&
                recovered.Revision == saved.Revision)
            {
                File.Delete(OutboxPath(saved.Ticket));
                recovery.Remove(saved.Ticket);
                return;
            }
            // Completions for an older revision are ignored. For example, if revision 3 is
            // pending, a completion for revision 2 changes nothing.
            if (!imported.TryGetValue(saved.Ticket, out Imported? entry) ||
                entry.PendingSave?.Revision != saved.Revision)
            {
                return;
            }
            if (saved.Release)
            {
                // A confirmed release deletes the outbox file and then drops the session through
                // Reject, which re-enters the same lock.
                File.Delete(OutboxPath(saved.Ticket));
                Reject(saved.Ticket);
            }
            else
            {
                // A confirmed plain save keeps its outbox file, so after a restart Init can turn
                // it into a release.
                entry.PendingSave = null;
            }
        }
    }
    public void QueueFinalSaves()
    {
        lock (gate)
        {
            // QueueSave skips unacknowledged entries, so only acknowledged sessions get a final
            // release save here.
            foreach (Imported entry in imported.Values.ToArray())
            {
                QueueSave(entry.Session, true);
            }
        }
    }
    public override void Dispose()
    {
        lock (gate)
        {
            // Only the in-memory tracking is cleared. Outbox files stay on disk for Init to
            // recover on the next start.
            imported.Clear();
        }
        base.Dispose();
    }
}
