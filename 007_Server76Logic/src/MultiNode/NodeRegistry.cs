/*
 * Tracks which game-world nodes are live by giving each a timed lease, assigns world IDs and
 * records which replacement worlds continue which earlier ones. A node calls Register first and
 * then Heartbeat. Heartbeat succeeds only while a lease from the same process instance still
 * lives, and then runs the registration path again to refresh its timestamp. A lease ends through
 * Unregister or the lazy Expire sweep that several methods run before reading. All dictionaries
 * are read and written only under one lock. A world that is shutting down calls ExpectSuccessor so
 * that the next fresh registration under its node ID is linked to its lineage root, which
 * MatchesInstalled, IsReplacement and DescendsFrom then query.
 */
namespace Server76.Logic.MultiNode
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Server76.Logic.Common;

    /// <summary>
    /// Failures built in this file pass world ID 0. The optional lists default to null rather than
    /// empty, so a reader cannot assume a list is present.
    /// </summary>
    public sealed record NodeRegistrationResult(bool Ok, int WorldId, string Error, int HeartbeatSeconds = 10, IReadOnlyList<SessionTransfer> Transfers = null, bool DiscardSave = false, IReadOnlyList<string> MissingContent = null, IReadOnlyList<LiveConsumableDelivery> ConsumableDeliveries = null)
    {
        /// <summary>The short form the node-control routes answer with; a reconcile that reverts the checkpoint tells the node to discard its save.</summary>
        public NodeRegistrationResult(bool ok, string error = null, IReadOnlyList<SessionTransfer> transfers = null, IReadOnlyList<string> missingContent = null,
            bool revertCheckpoint = false, IReadOnlyList<LiveConsumableDelivery> liveDeliveries = null)
            : this(ok, 0, error, 10, transfers, revertCheckpoint, missingContent, liveDeliveries) { }

        /// <summary>The wire form: JSON fills the properties.</summary>
        [System.Text.Json.Serialization.JsonConstructor]
        private NodeRegistrationResult() : this(false) { }
    }

    /// <summary>Authoritative consumable hand-off for a world's current instance over its lease socket.</summary>
    public sealed record LiveConsumableDelivery(string Ticket, IReadOnlyList<Server76.Logic.Data.Models.MtxConsumablePurchase> Purchases,
        IReadOnlyList<Server76.Logic.Data.Models.SeasonRewardClaim> SeasonClaims = null);

    /// <summary>
    /// Runtime membership only. World IDs are allocated once and are never persisted as character data.
    /// </summary>
    public sealed class NodeRegistry
    {
        /// <summary>
        /// Stamps and ages every lease; passing a fake provider lets expiry be driven without real
        /// waiting.
        /// </summary>
        private readonly System.TimeProvider clock;

        /// <summary>
        /// Expire compares against this with &gt;=, so a lease exactly this old is already dropped.
        /// </summary>
        private readonly System.TimeSpan timeout;
        /// <summary>
        /// Guards every dictionary and the world ID counter. Heartbeat re-enters it through
        /// Register, which works because a C# lock is reentrant on the same thread.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Holds the last lease per node ID and keeps it after expiry or unregister so GetHealth
        /// can still report the world. Entries are overwritten but never removed.
        /// </summary>
        private readonly Dictionary<string, Lease> history = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds live leases only, keyed case-insensitively, so "Node1" and "node1" are one node.
        /// </summary>
        private readonly Dictionary<string, Lease> leases = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The counter only grows, so world IDs are never reused in this process; the first new
        /// node gets 2.
        /// </summary>
        private int nextWorldId = 2;
        /// <summary>
        /// Maps a node ID to the lineage root that the next fresh registration under that ID
        /// inherits.
        /// </summary>
        private readonly Dictionary<string, (int WorldId, System.Guid InstanceId)> expectedSuccessors = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a replacement's (world, instance) to its lineage root. The values are always roots,
        /// because ExpectSuccessor resolves through RootOf before it stores them.
        /// </summary>
        private readonly Dictionary<(int WorldId, System.Guid InstanceId), (int WorldId, System.Guid InstanceId)> lineageRoots = new();
        /// <summary>
        /// Instance IDs that already raised ReplacementRequested; this set is never cleared.
        /// </summary>
        private readonly HashSet<System.Guid> replacementsRaised = new();

        /// <summary>Runs once per instance when it first asks the host to provision a replacement world.</summary>
        public event System.Action<RegisteredNode> ReplacementRequested;

        /// <summary>A shutting-down world places its own identity in a waiting line owned by the new process.</summary>
        public void ExpectSuccessor(string nodeId, int predecessorWorldId, System.Guid predecessorInstanceId)
        {
            lock (this.gate)
            {
                // Example: world 2 (instance A) hands over to B, which registers as world 5 and
                // maps to (2, A). When B later expects a successor, RootOf(5, B) yields (2, A), so
                // world C also maps straight to (2, A). A second call for the same node ID
                // overwrites the first.
                this.expectedSuccessors[nodeId] = this.RootOf(predecessorWorldId, predecessorInstanceId);
            }
        }

        /// <summary>(world, predecessor) marks travel transitively: a restored chain keeps one instance's installed map anywhere in its lineage.</summary>
        private (int WorldId, System.Guid InstanceId) RootOf(int worldId, System.Guid instanceId) =>
            this.lineageRoots.TryGetValue((worldId, instanceId), out var root) ? root : (worldId, instanceId);

        /// <summary>Whether any installed world shares its lineage root with the named world.</summary>
        public bool MatchesInstalled(int worldId, System.Guid instanceId, IReadOnlyDictionary<int, System.Guid> installed)
        {
            // A null map gives nothing to compare against, so any world is accepted.
            if (installed is null)
                return true;
            lock (this.gate)
            {
                var root = this.RootOf(worldId, instanceId);
                // Example: installed {5: B}, with (5, B) rooted at (2, A), matches a query for (2,
                // A) because both resolve to (2, A).
                return installed.Any(w => this.RootOf(w.Key, w.Value) == root);
            }
        }

        /// <summary>Replacement worlds restore rather than transfer; they never ask again.</summary>
        public bool IsReplacement(int worldId, System.Guid instanceId)
        {
            // The root world itself is not a key, so it returns false.
            lock (this.gate)
                return this.lineageRoots.ContainsKey((worldId, instanceId));
        }

        /// <summary>A replacement may later be voluntarily selected when it belongs to the player's save lineage.</summary>
        public bool DescendsFrom(int worldId, System.Guid instanceId, int selectedWorldId)
        {
            // The first test matches when the selected world is the root itself. The second finds
            // another replacement of the same root. Example: with (5, B) and (7, C) both rooted at
            // (2, A), DescendsFrom(7, C, 5) fails the first test (root world 2) but passes the
            // second through key (5, B).
            lock (this.gate)
                return this.RootOf(worldId, instanceId).WorldId == selectedWorldId ||
                    this.lineageRoots.Any(l => l.Key.WorldId == selectedWorldId && l.Value ==
                        this.RootOf(worldId, instanceId));
        }

        public NodeRegistry(System.TimeProvider clock = null, System.TimeSpan? timeout = null)
        {
            this.clock = clock ?? System.TimeProvider.System;
            this.timeout = timeout ?? System.TimeSpan.FromSeconds(35);
            if (this.timeout <= System.TimeSpan.Zero)
                throw new System.ArgumentOutOfRangeException(nameof(timeout));
        }

        public NodeRegistrationResult Register(NodeAdvertisement advertisement)
        {
            string error = Validate(advertisement);
            if (error is not null)
                return new(false, 0, error);
            lock (this.gate)
            {
                // Sweeping first lets a node ID whose old lease lapsed register under a new
                // instance instead of being refused as a live duplicate.
                this.Expire();
                int worldId;
                if (this.leases.TryGetValue(advertisement.NodeId, out Lease existing))
                {
                    // While the old lease lives, a different instance cannot take the node ID
                    // until that lease expires or is unregistered.
                    if (existing.Node.Advertisement.InstanceId != advertisement.InstanceId)
                        return new(false, 0, "Node ID is already registered by another live process.");
                    // A repeat from the same instance keeps its world ID. A node whose lease
                    // expired comes back through the else branch and gets a new ID.
                    worldId = existing.Node.WorldId;
                    var previous = existing.Node.Advertisement;
                    // Changes to player count and name are not logged here.
                    if (previous.Ready != advertisement.Ready || previous.GameHost != advertisement.GameHost ||
                        previous.UdpPort != advertisement.UdpPort || previous.WorldType != advertisement.WorldType)
                    {
                        Logging.Write(LogLevel.Verbose,
                            "Node state changed: node={0}, instance={1}, world={2}, type={3}, UDP={4}:{5}, ready={6}, players={7}/{8}.",
                            NodeControlLogging.Safe(advertisement.NodeId),
                            advertisement.InstanceId,
                            worldId,
                            advertisement.WorldType,
                            NodeControlLogging.Safe(advertisement.GameHost),
                            advertisement.UdpPort,
                            advertisement.Ready,
                            advertisement.PlayerCount,
                            advertisement.Capacity);
                    }
                }
                else
                {
                    // The check runs before the increment, so 65535 is the last ID issued. After
                    // that every new node ID is refused until restart.
                    if (this.nextWorldId > 65535)
                        return new(false, 0, "World ID capacity exhausted; restart the master.");
                    worldId = this.nextWorldId++;
                    (int WorldId, System.Guid InstanceId) joined;
                    // Remove consumes the expectation, so only the first fresh registration under
                    // that node ID becomes the replacement.
                    if (this.expectedSuccessors.Remove(advertisement.NodeId, out joined))
                    {
                        this.lineageRoots[(worldId, advertisement.InstanceId)] = joined;
                        Logging.Write(LogLevel.Verbose, "Replacement world {0} ({1}) registered; it continues world {2}.",
                            worldId, NodeControlLogging.Safe(advertisement.NodeId), joined.WorldId);
                    }
                }
                var registered = new RegisteredNode(advertisement, worldId);
                // Storing a new Lease with the current timestamp is what refreshes the lease, for
                // first registrations and heartbeats alike.
                this.leases[advertisement.NodeId] = new Lease(registered, this.clock.GetTimestamp());
                // History shares the same lease object, so the age GetHealth reports reflects the
                // latest contact.
                this.history[advertisement.NodeId] = this.leases[advertisement.NodeId];
                // Add returns false for an instance that is already recorded, so a node that keeps
                // sending the flag fires the event once. The instance is recorded even when
                // nothing is subscribed.
                if (advertisement.RequestReplacement && this.replacementsRaised.Add(advertisement.InstanceId))
                {
                    var handler = this.ReplacementRequested;
                    if (handler is not null)
                    {
                        // Running the handler on the thread pool keeps it from running while the
                        // gate is held, and Register returns without waiting for the launch.
                        Task.Run(() =>
                        {
                            try
                            {
                                handler.Invoke(registered);
                            }
                            catch (System.Exception exception)
                            {
                                // The exception is caught so the task never faults, and the
                                // registration result is unaffected.
                                Logging.Write(LogLevel.Error, "Launching a replacement world failed: {0}", exception);
                            }
                        });
                    }
                }
                return new(true, worldId, null);
            }
        }

        public NodeRegistrationResult Heartbeat(NodeAdvertisement advertisement)
        {
            string error = Validate(advertisement);
            if (error is not null)
                return new(false, 0, error, 10, null, false, null);
            lock (this.gate)
            {
                this.Expire();
                // Re-using the validating registration path refreshes the live lease.
                if (!this.leases.TryGetValue(advertisement.NodeId, out Lease current) ||
                    current.Node.Advertisement.InstanceId != advertisement.InstanceId)
                {
                    // Heartbeat never creates a lease; an expired or replaced node must call
                    // Register, which gives it a new world ID.
                    return new(false, 0, "Lease expired or unknown; register again.");
                }
                // Register validates again, sweeps again and re-enters the gate on this thread.
                return this.Register(advertisement);
            }
        }

        public bool Unregister(NodeLeaseRequest request)
        {
            // The instance must also match below, so an older process cannot remove a newer
            // instance's lease under the same node ID.
            if (request is null || string.IsNullOrWhiteSpace(request.NodeId))
                return false;
            lock (this.gate)
            {
                this.Expire();
                // Only the live lease is removed. History, lineage and any pending successor entry
                // stay, so GetHealth still lists the node with healthy false.
                return this.leases.TryGetValue(request.NodeId, out Lease current) &&
                    current.Node.Advertisement.InstanceId == request.InstanceId && this.leases.Remove(request.NodeId);
            }
        }

        public IReadOnlyList<RegisteredNode> GetAvailableWorlds()
        {
            lock (this.gate)
            {
                this.Expire();
                // Nodes that are registered but not ready hold a lease yet are left out. Sorting
                // by world ID gives a stable order.
                return this.leases.Values.Where(x => x.Node.Advertisement.Ready).Select(x =>
                    x.Node).OrderBy(x => x.WorldId).ToArray();
            }
        }

        /// <summary>Every world seen so far, with its current lease state and load.</summary>
        public object[] GetHealth()
        {
            lock (this.gate)
            {
                this.Expire();
                // Reads history so that expired and unregistered worlds still appear with healthy
                // false and players 0. Capacity and age come from their last lease.
                return this.history.Values.Select(l => (object)new
                {
                    id = l.Node.Advertisement.NodeId,
                    name = l.Node.Advertisement.Name,
                    healthy = this.leases.ContainsKey(l.Node.Advertisement.NodeId) && l.Node.Advertisement.Ready,
                    players = this.leases.ContainsKey(l.Node.Advertisement.NodeId) ? l.Node.Advertisement.PlayerCount : 0,
                    capacity = l.Node.Advertisement.Capacity,
                    secondsSinceHeartbeat = this.clock.GetElapsedTime(l.LastSeen).TotalSeconds
                }).ToArray();
            }
        }

        public bool HasLease(string nodeId, System.Guid instanceId)
        {
            // Rejected up front because a dictionary lookup with a null key throws.
            if (nodeId is null)
                return false;
            lock (this.gate)
            {
                this.Expire();
                // Both the node ID and the instance must match before the lease counts.
                return this.leases.TryGetValue(nodeId, out Lease lease) && lease.Node.Advertisement.InstanceId == instanceId;
            }
        }

        /// <summary>Drops every lease whose age has reached the lease timeout.</summary>
        private void Expire()
        {
            // One timestamp serves the whole sweep, so every lease is measured against the same
            // instant.
            long now = this.clock.GetTimestamp();
            // The keys are copied to an array first, because the dictionary cannot change while it
            // is being enumerated.
            foreach (string nodeId in this.leases.Where(x => this.clock.GetElapsedTime(x.Value.LastSeen, now) >= this.timeout).Select(x => x.Key).ToArray())
            {
                RegisteredNode expired = this.leases[nodeId].Node;
                Logging.Write(LogLevel.Verbose,
                    "Node lease expired: node={0}, instance={1}, world={2}, type={3}, UDP={4}:{5}.",
                    NodeControlLogging.Safe(nodeId),
                    expired.Advertisement.InstanceId,
                    expired.WorldId,
                    expired.Advertisement.WorldType,
                    NodeControlLogging.Safe(expired.Advertisement.GameHost),
                    expired.Advertisement.UdpPort);
                this.leases.Remove(nodeId);
            }
        }

        /// <summary>
        /// Returns the first failing rule as a message, or null if the advertisement passes; the
        /// checks run in order.
        /// </summary>
        private static string Validate(NodeAdvertisement node)
        {
            if (node is null) return "Missing node advertisement.";
            if (node.InstanceId == System.Guid.Empty) return "A process instance ID is required.";
            // A null NodeId makes the length test false, so IsNullOrWhiteSpace is the check that
            // rejects it.
            if (node.NodeId?.Length > 64 || string.IsNullOrWhiteSpace(node.NodeId)) return "Node ID must have 1 to 64 characters.";
            // Node ID, UDP port and world type go through the shared node-settings validation, and
            // its messages are joined into one error.
            var identity = Common.ServerNodeConfiguration.Validate(new[] { new Common.ServerNodeSettings { Id = node.NodeId, UdpPort = node.UdpPort, WorldType = node.WorldType } });
            if (identity.Count > 0) return string.Join(" ", identity);
            // 253 is the longest DNS host name. CheckHostName returns Unknown for text that is
            // neither a valid host name nor an IP address.
            if (string.IsNullOrWhiteSpace(node.GameHost) || node.GameHost.Length > 253 || System.Uri.CheckHostName(node.GameHost) == System.UriHostNameType.Unknown)
                return "GameHost must be an IP address or hostname without a scheme or port.";
            // Example: Capacity 10 accepts PlayerCount 0 through 10 and rejects 11.
            if (node.Capacity < 1 || node.PlayerCount < 0 || node.PlayerCount > node.Capacity) return "Invalid player count or capacity.";
            if (node.Name?.Length > 128) return "Node name is too long.";
            return null;
        }

        /// <summary>
        /// LastSeen is a TimeProvider timestamp, meaningful only when passed back to the same
        /// clock's GetElapsedTime.
        /// </summary>
        private sealed record Lease(RegisteredNode Node, long LastSeen);
    }
}
