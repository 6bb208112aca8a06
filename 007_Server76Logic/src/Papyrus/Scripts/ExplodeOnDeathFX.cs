/*
 * Spawns an explosion at a dead actor's position and location, using whichever explosion form the
 * script's properties name.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class ExplodeOnDeathFX(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    public override void OnActorDeath(Actor deadActor, TesObject tesObject)
    {
        if (deadActor == null)
            return;

        // The three property names are tried in this order; a result of 0 means the property is
        // unset, and if all three are 0 nothing is spawned or logged.
        var explosion = GetObjectProperty("ExplosionToPlay");
        if (explosion == 0)
            explosion = GetObjectProperty("ExplosionToSpawn");
        if (explosion == 0)
            explosion = GetObjectProperty("Explosion");
        if (explosion == 0)
            return;

        worldStateService.CreateExplosion(deadActor.EntityId, deadActor.LocationId, explosion, deadActor.Position);

        Logging.Write(LogLevel.Default,
            $"ExplodeOnDeathFX: {deadActor.EntityId.ToHex()} played explosion {explosion.ToHex()}");
    }

    public override void Dispose()
    {
    }
}
