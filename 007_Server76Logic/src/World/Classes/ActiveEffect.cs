/*
 * Pairs an effect id and its snapshot with an entity id that only this assembly can set.
 */
using Server76.Logic.Data.Snapshots.Components;

namespace Server76.Logic.World.Classes;

public class ActiveEffect
{
    public uint EffectId { get; set; }
    public ActiveEffectSnapshotComponent Snapshot { get; set; }

    public uint EntityId { get; internal set; }
}
