using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

// Proxy projectile: on spawn it detonates the artillery impact explosion at its
// own position and removes itself. The proxy deals no damage of its own.
public class ArtilleryFakeProjectileScript : ScriptBase
{
    public override void OnObjectSpawn(TesObject tesObject)
    {
        // A proxy that is missing or already deleted does not detonate.
        if (tesObject == null || tesObject.Deleted)
            return;

        // Owner 0 means Detonate skips only an actor whose EntityId is 0. It also reports 0 as the
        // owner in hit feedback.
        ArtilleryReferenceScript.Detonate(worldStateService, ArtilleryReferenceScript.ImpactExplosion, tesObject.Position, tesObject.LocationId, 0u);
        tesObject.Delete();
    }

    public override void Dispose()
    {

    }

    public ArtilleryFakeProjectileScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
