using Server76.Logic.World.Classes;
using System.Collections.Concurrent;

namespace Server76.Logic.NetworkHandling;

/// <summary>
///     Which (entity, component) pairs already carry the current body state for the peer, so its serializer emits
///     such pairs as metadata-only rather than re-sending the shared body.  A pair seen for the first time by
///     <see cref="IsUpdated" /> is recorded as not updated and reported as updated.  The map is pruned per pair or
///     wiped wholesale.
/// </summary>
public class PeerUpdateTracker
{
    /// <summary>
    /// Value false means the pair's body must still be sent to this peer.
    /// </summary>
    private readonly ConcurrentDictionary<(uint entityId, uint componentId), bool> stateTracker = [];

    public bool IsUpdated(WatchedComponent watchedComponent)
    {
        // A null component or reference reads as not updated and is never recorded.
        if (watchedComponent == null || watchedComponent.ComponentReference == null) return false;

        if (stateTracker.TryGetValue((watchedComponent.ComponentReference.Header.EntityId,
                                      watchedComponent.ComponentReference.Header.ComponentId), out bool isUpdated))
            return isUpdated;

        // The next call for this pair therefore returns false until SetUpdated stores true.
        SetUpdated(watchedComponent, false);
        return true;
    }

    public void SetUpdated(WatchedComponent watchedComponent, bool flag)
    {
        if (watchedComponent == null || watchedComponent.ComponentReference == null) return;

        // Overwrites any existing flag; both branches store the same value.
        stateTracker.AddOrUpdate(
            (watchedComponent.ComponentReference.Header.EntityId,
             watchedComponent.ComponentReference.Header.ComponentId),
            flag,
            (ent, comp) => flag);
    }

    public void Clear() { stateTracker.Clear(); }

    /// <summary>
    /// A removed pair counts as first-seen again on the next IsUpdated call.
    /// </summary>
    public void Clear(uint entityId, uint componentId) { stateTracker.TryRemove((entityId, componentId), out _); }
}
