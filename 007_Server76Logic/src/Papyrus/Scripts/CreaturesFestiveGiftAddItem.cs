using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Adds the object property <c>FestiveLeveledList</c> (a leveled item list)
/// to the actor's inventory, once per actor and list.
/// </summary>
public class CreaturesFestiveGiftAddItem(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Shared by all instances, so the once-per-actor-and-list rule holds across script objects.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint Actor, uint List), byte> granted = new();

    /// <summary>Grants the festive leveled list at the player's level, or the location's spawn level.</summary>
    public override void Run(Actor actor, TesObject tesObject)
    {
        uint listId = GetObjectProperty("FestiveLeveledList");
        // TryAdd claims the key before granting, so a second call for the same pair returns here.
        if (actor == null || listId == 0 || !granted.TryAdd((actor.EntityId, listId), 0))
            return;

        LVLI? lvli = worldStateService.DataService.Get<LVLI>(listId);
        if (lvli == null)
        {
            // Release the claim so a later call can retry.
            granted.TryRemove((actor.EntityId, listId), out _);
            return;
        }
        // Falls back to the location's spawn level when the actor has no player session.
        int level = actor.Session?.PlayerSession?.Level ?? worldStateService.GetSpawnLevelForLocation(actor.LocationId);
        worldStateService.Inventories.ProcessLeveledItemList(lvli, actor.EntityId, level, false, 1f, actor, false);
        Logging.Write(LogLevel.WARNING, "CreaturesFestiveGiftAddItem: added {0} to festive actor {1}.", listId.ToHex(), actor.EntityId.ToHex());
    }

    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Dispose() { }
}
