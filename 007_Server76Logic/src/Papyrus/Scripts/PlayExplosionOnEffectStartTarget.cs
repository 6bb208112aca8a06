/*
 * Spawns the explosion form held in ExplosionToSpawn at the target actor's entity, location and
 * position, then logs it. The session overload targets the session's active actor, the actor
 * overload targets the given actor, and the object-only overload does nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class PlayExplosionOnEffectStartTarget : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject) => Explode(session?.ActiveActor);
    public override void Run(Actor actor, TesObject tesObject) => Explode(actor);
    public override void Run(TesObject tesObject) { }

    private void Explode(Actor target)
    {
        // A null target, missing script data or a zero explosion form ends the call without
        // spawning anything.
        if (target == null || ESMData == null) return;
        var explosion = GetObjectProperty("ExplosionToSpawn");
        if (explosion == 0) return;
        worldStateService.CreateExplosion(target.EntityId, target.LocationId, explosion, target.Position);
        Logging.Write(LogLevel.Info, "PlayExplosionOnEffectStartTarget: explosion {0} on {1}", explosion.ToHex(), target.EntityId.ToHex());
    }

    public override void Dispose() { }

    public PlayExplosionOnEffectStartTarget(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
