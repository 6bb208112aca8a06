/*
 * Immutable record tying a snapshot component to its watched counterpart and the TesObject that
 * owns it, along with three flags that are set once when the entry is built.
 */
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using System.Runtime.CompilerServices;

namespace Server76.Logic.World.Classes;

public readonly struct SnapshotEntry
{
    public bool IsPrivate { get; }
    public bool IsUpdated { get; }
    public bool NeverSendSelf { get; }

    public Component ComponentReference { get; }
    public TesObject TesObjectReference { get; }
    public WatchedComponent WatchedComponentReference { get; }

    /// <summary>
    /// Parameter order is isPrivate, neverSendSelf, isUpdated, which differs from the order of the
    /// properties above.
    /// </summary>
    public SnapshotEntry(bool isPrivate, bool neverSendSelf, bool isUpdated,
        Component componentReference, WatchedComponent watchedComponent, TesObject tesObject)
    {
        IsPrivate = isPrivate;
        IsUpdated = isUpdated;
        NeverSendSelf = neverSendSelf;
        ComponentReference = componentReference;
        TesObjectReference = tesObject;
        WatchedComponentReference = watchedComponent;
    }
}
