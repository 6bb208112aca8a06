namespace Server76.Logic.World.Classes;

using Server76.Logic.Data.Snapshots;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;

/// <summary>
/// Tracks one component of a world object. Per-peer "updated" state lives in each peer's
/// UpdateTracker, not here; this class holds the flags and a serialization cache.
/// </summary>
public class WatchedComponent
{
    /// <summary>Cached serialized bytes — invalidated when the component data changes.</summary>
    private volatile byte[]? cachedSerializedBytes;

    public Component ComponentReference { get; private set; }
    public TesObject ObjectReference { get; private set; }
    public bool IsPrivate { get; private set; }
    public bool NeverSend { get; private set; }
    public bool BeenTouched { get; set; }
    public bool IsDisabled { get; private set; }
    public bool NeverSendSelf { get; set; }

    /// <summary>Invalidate cached serialized bytes so next access rebuilds.</summary>
    public void InvalidateSerializedBytes() => cachedSerializedBytes = null;

    /// <summary>
    /// Returns serialized component bytes, using the component buffer directly
    /// when the component uses it as output, otherwise the cached serialization.
    /// Callers should use this instead of calling ComponentReference.GetBytes() directly.
    /// </summary>
    public byte[] GetSerializedBytes()
    {
        var comp = ComponentReference;
        // A missing component reference yields null rather than bytes.
        if (comp == null) return null;
        // The live component buffer is returned uncached, so callers share that array and see
        // later writes to it.
        if (comp.UseComponentBufferAsOutput)
            return comp.ComponentBuffer;
        
        // Return cached bytes if available (only valid between data changes)
        var cached = cachedSerializedBytes;
        if (cached != null) return cached;
        
        var bytes = comp.GetBytes();
        cachedSerializedBytes = bytes;
        return bytes;
    }

    public WatchedComponent(ref Component componentReference, TesObject objectReference, WorldStateService world)
    {
        ComponentReference = componentReference;
        ObjectReference = objectReference;
    }

    public override string ToString()
    {
        return $"Updated: {IsUpdated}, "
               + $"Private: {IsPrivate}, "
               + $"Comp: {ComponentTransformer.GetName(ComponentReference.Header.ComponentId)} ({ComponentReference.Header.ComponentId.ToString()})";
    }

    /// <summary>
    /// A null peer marks every peer from the ActorManager; otherwise only that peer's tracker
    /// changes.
    /// </summary>
    public void SetUpdated(WorldStateService world, bool updated = true, AccountSession peer = null, bool noCallbacks = false)
    {
        BeenTouched = true;
        // Only setting updated means new data; clearing it keeps the cache.
        if (updated) cachedSerializedBytes = null; // Data changed → invalidate serialization cache
        if (peer == null)
            foreach (var otherPeer in world.ActorManager.GetPeers())
                otherPeer.UpdateTracker.SetUpdated(this, updated);
        else
            peer.UpdateTracker.SetUpdated(this, updated);
        // Callbacks run only when updated is false and noCallbacks is false.
        if (updated == false && noCallbacks == false)
        {
            if (ObjectReference?.InvokeCallbacks(ComponentReference) ?? false)
                cachedSerializedBytes = null; // Callback may modify component → invalidate
        }
    }

    public bool IsUpdated(AccountSession peer)
    {
        return peer?.UpdateTracker.IsUpdated(this) ?? false;
    }

    public void SetNeverSend()
    {
        NeverSend = true;
        IsPrivate = true;
    }

    public void SetPrivate()
    {
        IsPrivate = true;
    }

    /// <summary>
    /// Unlike SetNeverSend, this also clears BeenTouched and sets IsDisabled.
    /// </summary>
    public void Disable()
    {
        NeverSend = true;
        IsPrivate = true;
        BeenTouched = false;
        IsDisabled = true;
    }
}
