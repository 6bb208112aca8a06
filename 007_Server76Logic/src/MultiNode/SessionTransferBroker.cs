/*
 * Tracks which node owns each account's session while it is handed between nodes. Begin registers
 * a pending transfer under a random ticket. The destination polls Pending, calls Acknowledge to
 * take ownership, then reports saves through CommitSave, whose release path ends ownership and
 * leaves a receipt that WasCommitted and DiscardUnacceptedCheckpoint consult later. Local edits
 * take the same lock through the mutation-scope methods and are refused while the account has any
 * entry. Acknowledged owners and receipts are optionally written to a JSON file that the
 * constructor reloads, while pending transfers live only in memory and expire.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Server76.Logic.MultiNode;

public sealed class SessionTransferBroker {
    private readonly TimeProvider clock;
    /// <summary>
    /// Age after which an unacknowledged transfer is dropped by ExpirePending; acknowledged entries
    /// never expire.
    /// </summary>
    private readonly TimeSpan pendingTimeout;
    /// <summary>
    /// When null, Persist does nothing and the constructor loads nothing, so ownership lives only
    /// in memory.
    /// </summary>
    private readonly string? stateFile;
    /// <summary>
    /// Single lock guarding both dictionaries; it is also held across caller code by MutationScope
    /// and by the capture overload of Begin.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by ticket, with at most one entry per account id, enforced by Begin and by the
    /// constructor's duplicate check.
    /// </summary>
    private readonly Dictionary<
        string,
        Entry
    > transfers = new(StringComparer.Ordinal);
    /// <summary>
    /// Records of released tickets, keyed by ticket. Recorded is a clock timestamp that is not
    /// written to the state file and is reset to load time on restart.
    /// </summary>
    private readonly Dictionary<
        string,
        (string NodeId, Guid InstanceId, long Revision, long Recorded)
    > receipts = new(StringComparer.Ordinal);

    /// <summary>
    /// Rejects a zero or negative timeout. A missing file means an empty broker, but a file that
    /// fails any check throws rather than loading partial state.
    /// </summary>
    public SessionTransferBroker(
        TimeProvider? clock = null,
        TimeSpan? pendingTimeout = null,
        string? stateFile = null
    ) {
        this.clock = clock ?? TimeProvider.System;
        this.pendingTimeout = pendingTimeout ?? TimeSpan.FromSeconds(30);
        if (this.pendingTimeout <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(nameof(pendingTimeout));
        }

        this.stateFile = stateFile;
        if (stateFile is null || !File.Exists(stateFile)) {
            return;
        }

        StoredState? state = JsonSerializer.Deserialize<StoredState>(
            File.ReadAllText(stateFile)
        );
        // A null deserialization result fails this same check through the null-conditional.
        if (state?.Version != 1 ||
            state.Owners is null ||
            state.Receipts is null) {
            throw new InvalidDataException("Invalid node ownership state.");
        }

        foreach (StoredOwner owner in state.Owners) {
            if (owner.Transfer?.Payload?.Account is null ||
                owner.Transfer.Payload.Account.Id == 0 ||
                owner.Revision < 0 ||
                transfers.Values.Any(
                    e => e.Transfer.Payload.Account.Id ==
                        owner.Transfer.Payload.Account.Id
                )) {
                throw new InvalidDataException(
                    "Invalid or duplicate node ownership."
                );
            }

            // Restored owners are marked acknowledged, so they never expire and their zero Created
            // value is never read. Dictionary.Add throws if two stored owners share a ticket.
            transfers.Add(owner.Transfer.Ticket, new Entry {
                Transfer = owner.Transfer,
                Acknowledged = true,
                LastSaveRevision = owner.Revision
            });
        }

        // Receipts are checked only by Dictionary.Add rejecting a repeated ticket.
        foreach (StoredReceipt receipt in state.Receipts) {
            receipts.Add(receipt.Ticket, (
                receipt.NodeId,
                receipt.InstanceId,
                receipt.Revision,
                this.clock.GetTimestamp()
            ));
        }
    }

    public sealed record StoredOwner(SessionTransfer Transfer, long Revision);
    public sealed record StoredReceipt(
        string Ticket,
        string NodeId,
        Guid InstanceId,
        long Revision
    );

    public sealed record StoredState(
        int Version,
        StoredOwner[] Owners,
        StoredReceipt[] Receipts
    );

    /// <summary>
    /// Created matters only while Acknowledged is false; LastSaveRevision starts at zero for new
    /// transfers.
    /// </summary>
    private sealed class Entry {
        public SessionTransfer Transfer = default!;
        public long Created;
        public bool Acknowledged;
        public long LastSaveRevision;
    }

    /// <summary>
    /// Stands for a monitor on the gate that the caller already entered. Dispose releases it once,
    /// and Interlocked.Exchange turns later Dispose calls into no-ops. Monitor ownership is per
    /// thread, so it must be disposed on the thread that entered the gate.
    /// </summary>
    private sealed class MutationScope(object gate) : IDisposable {
        private object? held = gate;

        public void Dispose() {
            object? syncRoot = Interlocked.Exchange(ref held, null);
            if (syncRoot != null) {
                Monitor.Exit(syncRoot);
            }
        }
    }

    /// <summary>
    /// The destination must be ready and below capacity, and the payload needs non-zero account and
    /// player ids. Expired pending entries are purged first, so a stale attempt does not block a
    /// retry for the same account.
    /// </summary>
    public SessionTransfer Begin(
        RegisteredNode destination,
        SessionTransferPayload payload
    ) {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(payload);
        if (!destination.Advertisement.Ready ||
            destination.Advertisement.PlayerCount >=
                destination.Advertisement.Capacity) {
            throw new InvalidOperationException(
                "Destination is not available for joining."
            );
        }

        if (payload.Account is null ||
            payload.Account.Id == 0 ||
            payload.PlayerId == 0) {
            throw new ArgumentException(
                "A valid account and character are required."
            );
        }

        lock (gate) {
            ExpirePending();
            if (transfers.Values.Any(
                e => e.Transfer.Payload.Account.Id == payload.Account.Id
            )) {
                throw new InvalidOperationException(
                    "Account already has an outstanding or active node session."
                );
            }

            // 32 random bytes give 64 hex characters after the prefix.
            string ticket =
                "Server76Node#" +
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            SessionTransfer transfer = new(
                ticket,
                destination.Advertisement.NodeId,
                destination.Advertisement.InstanceId,
                destination.WorldId,
                payload
            );

            // Not persisted, because only acknowledged entries reach the state file, so a restart
            // forgets pending transfers.
            transfers.Add(ticket, new Entry {
                Transfer = transfer,
                Created = clock.GetTimestamp()
            });
            return transfer;
        }
    }

    /// <summary>
    /// Runs the capture callback while holding the gate, so no local mutation scope can change the
    /// account between the snapshot and its registration. The inner Begin enters the same monitor
    /// again, which Monitor allows. The destination is null-checked only after capture has run.
    /// </summary>
    public SessionTransfer Begin(
        RegisteredNode destination,
        Func<SessionTransferPayload> capture
    ) {
        ArgumentNullException.ThrowIfNull(capture);
        lock (gate) {
            return Begin(destination, capture());
        }
    }

    /// <summary>
    /// On success the gate stays held until the caller disposes the returned scope. When the
    /// account has any pending or acknowledged transfer, the gate is released and the method
    /// throws.
    /// </summary>
    public IDisposable EnterLocalMutation(uint accountId) {
        Monitor.Enter(gate);
        try {
            ExpirePending();
            if (transfers.Values.Any(
                e => e.Transfer.Payload.Account.Id == accountId
            )) {
                throw new InvalidOperationException(
                    "Account has an active or pending session on another " +
                        "world. Disconnect it before editing."
                );
            }

            return new MutationScope(gate);
        }
        catch {
            Monitor.Exit(gate);
            throw;
        }
    }

    /// <summary>
    /// Returns false without running the action when the account is busy. Exceptions from the
    /// action propagate after the using block releases the gate.
    /// </summary>
    public bool TryRunLocalMutation(uint accountId, Action action) {
        ArgumentNullException.ThrowIfNull(action);
        if (!TryEnterLocalMutation(accountId, out IDisposable? scope)) {
            return false;
        }

        using (scope) {
            action();
            return true;
        }
    }

    /// <summary>
    /// Reports a busy account by returning false. The finally releases the gate on every path that
    /// did not hand it to a scope, exceptions included.
    /// </summary>
    public bool TryEnterLocalMutation(
        uint accountId,
        out IDisposable? scope
    ) {
        scope = null;
        Monitor.Enter(gate);
        try {
            ExpirePending();
            if (transfers.Values.Any(
                e => e.Transfer.Payload.Account.Id == accountId
            )) {
                return false;
            }

            scope = new MutationScope(gate);
            return true;
        }
        finally {
            if (scope == null) {
                Monitor.Exit(gate);
            }
        }
    }

    /// <summary>
    /// Unacknowledged transfers addressed to this node and instance, copied into an array so
    /// callers can iterate outside the lock.
    /// </summary>
    public IReadOnlyList<SessionTransfer> Pending(
        string nodeId,
        Guid instanceId
    ) {
        lock (gate) {
            ExpirePending();
            return transfers.Values
                .Where(e => !e.Acknowledged && Matches(e, nodeId, instanceId))
                .Select(e => e.Transfer)
                .ToArray();
        }
    }

    /// <summary>
    /// Repeating an acknowledgement for the same node returns true without writing again. Once
    /// acknowledged, the entry no longer expires and is written to the state file.
    /// </summary>
    public bool Acknowledge(string ticket, string nodeId, Guid instanceId) {
        lock (gate) {
            ExpirePending();
            if (ticket is null ||
                !transfers.TryGetValue(ticket, out Entry? entry) ||
                !Matches(entry, nodeId, instanceId)) {
                return false;
            }

            if (entry.Acknowledged) {
                return true;
            }

            entry.Acknowledged = true;
            // If writing fails, the flag is reverted so memory matches the file and the transfer
            // can still expire.
            try {
                Persist();
            }
            catch {
                entry.Acknowledged = false;
                throw;
            }

            return true;
        }
    }

    public bool IsReady(string ticket) {
        lock (gate) {
            ExpirePending();
            return ticket is not null &&
                transfers.TryGetValue(ticket, out Entry? entry) &&
                entry.Acknowledged;
        }
    }

    public bool HasAccount(uint accountId) {
        lock (gate) {
            ExpirePending();
            return transfers.Values.Any(
                e => e.Transfer.Payload.Account.Id == accountId
            );
        }
    }

    /// <summary>
    /// Skips ExpirePending because it returns only acknowledged entries, which never expire.
    /// </summary>
    public IReadOnlyList<SessionTransfer> Active(
        string nodeId,
        Guid instanceId
    ) {
        lock (gate) {
            return transfers.Values
                .Where(e => e.Acknowledged && Matches(e, nodeId, instanceId))
                .Select(e => e.Transfer)
                .ToArray();
        }
    }

    /// <summary>
    /// Accepts a save only from the acknowledged owner and only with a revision above the last
    /// accepted one. For example, with LastSaveRevision 3, revision 3 returns false and 4 is
    /// accepted. The persist callback runs under the lock before any broker state changes, so if it
    /// throws, nothing here is altered. With release set, ownership ends and a receipt keeps the
    /// final node, instance and revision.
    /// </summary>
    public bool CommitSave(
        string ticket,
        string nodeId,
        Guid instanceId,
        long revision,
        bool release,
        Action<SessionTransfer> persist
    ) {
        ArgumentNullException.ThrowIfNull(persist);
        lock (gate) {
            if (ticket is null ||
                !transfers.TryGetValue(ticket, out Entry? entry) ||
                !entry.Acknowledged ||
                !Matches(entry, nodeId, instanceId) ||
                revision <= entry.LastSaveRevision) {
                return false;
            }

            persist(entry.Transfer);
            long previous = entry.LastSaveRevision;
            entry.LastSaveRevision = revision;
            if (release) {
                transfers.Remove(ticket);
                receipts[ticket] = (
                    nodeId,
                    instanceId,
                    revision,
                    clock.GetTimestamp()
                );
            }

            // On a state-file failure the revision, the entry and the receipt are restored, but
            // work already done by the persist callback is not undone.
            try {
                Persist();
            }
            catch {
                entry.LastSaveRevision = previous;
                transfers[ticket] = entry;
                if (release) {
                    receipts.Remove(ticket);
                }
                throw;
            }

            return true;
        }
    }

    /// <summary>
    /// Removes only a transfer that was never acknowledged; an acknowledged owner leaves only
    /// through a releasing CommitSave.
    /// </summary>
    public bool CancelPending(string ticket) {
        lock (gate) {
            return ticket is not null &&
                transfers.TryGetValue(ticket, out Entry? entry) &&
                !entry.Acknowledged &&
                transfers.Remove(ticket);
        }
    }

    /// <summary>
    /// True when the ticket is unknown or a matching pending entry was removed. False when a
    /// receipt exists, or when the entry is acknowledged or belongs to another node or instance.
    /// </summary>
    public bool DiscardUnacceptedCheckpoint(
        string ticket,
        string nodeId,
        Guid instanceId
    ) {
        lock (gate) {
            if (string.IsNullOrEmpty(ticket)) {
                return false;
            }

            // Once the authoritative node commits a later release, terminal
            // receipts are durable evidence that it won any race.
            if (receipts.ContainsKey(ticket)) {
                return false;
            }

            // With no entry and no receipt, the ticket expired, was cancelled or never existed, so
            // there is nothing to discard.
            if (!transfers.TryGetValue(ticket, out Entry? entry)) {
                return true;
            }

            if (entry.Acknowledged || !Matches(entry, nodeId, instanceId)) {
                return false;
            }

            transfers.Remove(ticket);
            return true;
        }
    }

    /// <summary>
    /// For a live entry, the revision must be positive and equal the last accepted one, so an entry
    /// still at revision zero never counts as committed. After release, the receipt must match
    /// node, instance and revision exactly.
    /// </summary>
    public bool WasCommitted(
        string ticket,
        string nodeId,
        Guid instanceId,
        long revision
    ) {
        lock (gate) {
            if (ticket is null) {
                return false;
            }

            if (transfers.TryGetValue(ticket, out Entry? entry)) {
                return revision > 0 &&
                    entry.LastSaveRevision == revision &&
                    Matches(entry, nodeId, instanceId);
            }

            return receipts.TryGetValue(ticket, out var receipt) &&
                receipt.NodeId == nodeId &&
                receipt.InstanceId == instanceId &&
                receipt.Revision == revision;
        }
    }

    /// <summary>
    /// Node ids compare case-insensitively and instance ids exactly.
    /// </summary>
    private static bool Matches(Entry entry, string nodeId, Guid instanceId) {
        return string.Equals(
                   entry.Transfer.NodeId,
                   nodeId,
                   StringComparison.OrdinalIgnoreCase
               ) &&
            entry.Transfer.InstanceId == instanceId;
    }

    /// <summary>
    /// Writes acknowledged owners and all receipts to a uniquely named temporary file and flushes
    /// it to disk. It then replaces the state file with File.Move, so the state file holds either
    /// the old or the new complete content. Pending entries are never written.
    /// </summary>
    private void Persist() {
        if (stateFile is null) {
            return;
        }

        StoredState state = new(
            1,
            transfers.Values
                .Where(e => e.Acknowledged)
                .Select(e => new StoredOwner(
                    e.Transfer,
                    e.LastSaveRevision
                ))
                .ToArray(),
            receipts
                .Select(r => new StoredReceipt(
                    r.Key,
                    r.Value.NodeId,
                    r.Value.InstanceId,
                    r.Value.Revision
                ))
                .ToArray()
        );
        Directory.CreateDirectory(
            Path.GetDirectoryName(Path.GetFullPath(stateFile))!
        );

        // Because the stream opens with CreateNew, an existing file with this name makes the write
        // throw instead of being overwritten.
        string temporaryFile =
            stateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (FileStream stream = new(
                temporaryFile,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, state);
                stream.Flush(true);
            }

            File.Move(temporaryFile, stateFile, overwrite: true);
        }
        finally {
            if (File.Exists(temporaryFile)) {
                File.Delete(temporaryFile);
            }
        }
    }

    /// <summary>
    /// Age is measured from Created with the injected clock. With the default 30 seconds, an entry
    /// created at t is removed by any call at or after t+30s. Expired keys are collected into an
    /// array before any removal.
    /// </summary>
    private void ExpirePending() {
        long now = clock.GetTimestamp();
        foreach (string ticket in transfers
            .Where(e => !e.Value.Acknowledged &&
                clock.GetElapsedTime(e.Value.Created, now) >= pendingTimeout)
            .Select(e => e.Key)
            .ToArray())
        {
            transfers.Remove(ticket);
        }
    }
}
