/*
 * Only OnActorDeath does work. It reads the flyExplosion object property and, when that property
 * is set, asks the world state service to create that explosion in the dead actor's location at
 * its position, passing the actor's entity id. The other overrides are empty.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// On larva death: creates the flyExplosion explosion at the larva's position.
/// </summary>
public class damageBloatflyLarvaPoisonSCRIPT : ScriptBase
{
    public override void OnActorDeath(Actor deadActor, TesObject tesObject)
    {
        if (deadActor == null) return;

        // Fire the poison explosion form at the corpse position.
        uint explosionForm = GetObjectProperty("flyExplosion");
        // A zero form id means the property was not resolved, and no explosion is created.
        if (explosionForm != 0)
        {
            worldStateService.CreateExplosion(
                deadActor.EntityId,
                deadActor.LocationId,
                explosionForm,
                deadActor.Position);
        }
    }

    /// <summary>
    /// The activation, polling and actor Run entry points do nothing for this script.
    /// </summary>
    public override void Init() { }
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }

    public damageBloatflyLarvaPoisonSCRIPT(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
