using Server76.Logic.Common;

namespace Server76.Logic.MultiNode;

/// <summary>
/// What a node tells the master about itself, on registering and on every heartbeat. The
/// InstanceId is new for every process, so the master tells a restarted node apart from its
/// earlier run under the same NodeId.
/// </summary>
public sealed record NodeAdvertisement
{
    public string NodeId { get; init; }
    public string Name { get; init; }
    public Guid InstanceId { get; init; }
    public string GameHost { get; init; }
    public int UdpPort { get; init; }
    public WorldTypes WorldType { get; init; }
    public int Capacity { get; init; }
    public int PlayerCount { get; init; }
    /// <summary>False until the node's world is loaded and its client content is published.</summary>
    public bool Ready { get; init; }
    /// <summary>Set by a retiring node: the master then starts a replacement world once.</summary>
    public bool RequestReplacement { get; init; }
}

/// <summary>Names one process's lease on a node id.</summary>
public sealed record NodeLeaseRequest(string NodeId, Guid InstanceId);

/// <summary>A node that holds a lease, with the world id the master gave it.</summary>
public sealed record RegisteredNode(NodeAdvertisement Advertisement, int WorldId);
