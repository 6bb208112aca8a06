/*
 * When an actor dies, spawns the explosion form named by the DeathExplosion property at that
 * actor, then writes an information log line with both ids in hex. A null actor or a property
 * value of 0 ends the handler before anything is created or logged.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class AbLegendaryExplodeScript : ScriptBase
{
    public override void OnActorDeath(Actor deadActor, TesObject tesObject)
    {
        if (deadActor == null)
            return;

        uint explosionId = GetObjectProperty("DeathExplosion");
        if (explosionId == 0)
            return;

        // The dead actor's entity id, location id and position together place the explosion.
        worldStateService.CreateExplosion(deadActor.EntityId, deadActor.LocationId,
            explosionId, deadActor.Position);
        Logging.Write(LogLevel.Information,
            "AbLegendaryExplodeScript: {0} exploded with {1}",
            TypeHelpers.ToHex(deadActor.EntityId), TypeHelpers.ToHex(explosionId));
    }

    public override void Dispose()
    {
    }

    public AbLegendaryExplodeScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
