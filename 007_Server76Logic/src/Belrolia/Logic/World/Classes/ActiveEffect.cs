using Belrolia.Logic.Data.Snapshots.Components;

namespace Belrolia.Logic.World.Classes;

public class ActiveEffect
{
    public uint EffectId { get; set; }
    public ActiveEffectSnapshotComponent Snapshot { get; set; }

    /// <summary>
    /// Only code in the same assembly can assign the entity id.
    /// </summary>
    public uint EntityId { get; internal set; }
}
