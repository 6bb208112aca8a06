/*
 * Plays an explosion at an activated object's position once per activation and credits it to the
 * activating actor when one is known. Each Run overload passes into Explode. The actor comes from
 * the session's active actor, from the argument, or from the object's InteractingActor.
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
/// DefaultExplosionOnActivate: when authored/player content activates the object, the activation flag is
/// consumed and the configured explosion is broadcast at the object's position.
/// </summary>
public class DefaultExplosionOnActivate : ScriptBase
{
    public DefaultExplosionOnActivate(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Run(AccountSession session, TesObject tesObject) => Explode(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Explode(actor, tesObject);
    public override void Run(TesObject tesObject) => Explode(tesObject?.InteractingActor, tesObject);

    private void Explode(Actor? actor, TesObject? tesObject)
    {
        if (tesObject == null || !tesObject.IsActivated)
            return;

        // Cleared before the explosion lookup, so an object with no explosion property still has
        // its activation consumed.
        tesObject.IsActivated = false;

        // Property names are tried in the order ExplosionToPlay, ExplosionToSpawn, Explosion, and
        // the first non-zero form id is used.
        uint explosion = GetObjectProperty("ExplosionToPlay");
        if (explosion == 0)
            explosion = GetObjectProperty("ExplosionToSpawn");
        if (explosion == 0)
            explosion = GetObjectProperty("Explosion");
        if (explosion == 0)
            return;

        // The actor's location is used unless there is no actor or its location is 0. The object's
        // entity id stands in as the source when no actor is known.
        uint location = actor != null && actor.LocationId != 0 ? actor.LocationId : tesObject.LocationId;
        worldStateService.CreateExplosion(actor?.EntityId ?? tesObject.EntityId, location, explosion, tesObject.Position);
        Logging.Write(LogLevel.Story, "DefaultExplosionOnActivate: {0} played explosion {1}", TypeHelpers.ToHex(tesObject.EntityId), TypeHelpers.ToHex(explosion));
    }

    public override void Dispose()
    {
    }
}
