/*
 * Plays an explosion at the trigger's position each time OnTriggerEnter is called for a living
 * actor. There is no activation flag and no cooldown here, so repeated entries each fire.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// DefaultExplosionOnTriggerEnter: when a live actor enters an authored trigger, broadcast the configured
/// explosion form explicitly.
/// </summary>
public class DefaultExplosionOnTriggerEnter : ScriptBase
{
    public DefaultExplosionOnTriggerEnter(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (actor == null || actor.IsDead || tesObject == null)
            return;

        // Same property order as the activation variant: ExplosionToPlay, ExplosionToSpawn, then
        // Explosion. If all three give 0, the call ends without a log line.
        uint explosion = GetObjectProperty("ExplosionToPlay");
        if (explosion == 0)
            explosion = GetObjectProperty("ExplosionToSpawn");
        if (explosion == 0)
            explosion = GetObjectProperty("Explosion");
        if (explosion == 0)
            return;

        // The entering actor is the explosion source; its location is used unless it is 0, in
        // which case the trigger's location is used.
        uint location = actor.LocationId != 0 ? actor.LocationId : tesObject.LocationId;
        worldStateService.CreateExplosion(actor.EntityId, location, explosion, tesObject.Position);
        Logging.Write(LogLevel.Story, "DefaultExplosionOnTriggerEnter: {0} played explosion {1} for {2}", TypeHelpers.ToHex(tesObject.EntityId), TypeHelpers.ToHex(explosion), TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }
}
