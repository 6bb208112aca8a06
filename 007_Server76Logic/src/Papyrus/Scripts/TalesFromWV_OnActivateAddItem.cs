/*
 * Gives an activating actor the holotape items set in this script's properties, once per actor and
 * object pair. Both Run overloads feed into Grant, and a static claim set shared by every instance
 * of this script blocks repeat grants.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class TalesFromWV_OnActivateAddItem(VMAD esmData, WorldStateService worldStateService) :
    ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Used as a concurrent set. TryAdd is atomic, so two activations at the same moment grant only
    /// once.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, byte> claimed = new();

    public override void Run(AccountSession session, TesObject tesObject) => Grant(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Grant(actor, tesObject);

    private void Grant(Actor? actor, TesObject? source)
    {
        if (actor?.Session == null || source == null) return;
        // Actor id goes in the high 32 bits and source id in the low bits, e.g. actor 0x5 and
        // source 0x10 give 0x500000010.
        var key = ((ulong)actor.EntityId << 32) | source.EntityId;
        if (!claimed.TryAdd(key, 0)) return;
        foreach (var item in new[] { GetObjectProperty("HolotapePart1"), GetObjectProperty("HolotapePart2") })
        {
            // A zero property value is skipped, so the other part is still granted.
            if (item == 0) continue;
            worldStateService.Inventories.AddItem(actor.EntityId, item, 1, -2, true,
                Data.Snapshots.Structs.ItemTransferReason.ScriptAdd);
            worldStateService.StoryTellers?.NotifyItemPickedUp(actor, source.EntityId, item);
        }
        Logging.Write(LogLevel.Debug, "Tales collectible {0} granted its authored holotapes to {1}.",
            TypeHelpers.ToHex(source.EntityId), TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }
}
