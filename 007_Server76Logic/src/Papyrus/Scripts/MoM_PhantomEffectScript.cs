/*
 * On an actor's death, creates the explosion named by the ExplosionOnDeath property at that
 * actor's entity, location and position.
 */
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class MoM_PhantomEffectScript : ScriptBase
    {
        public MoM_PhantomEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            // Read before the null check, but not used unless the actor is non-null.
            uint explosionFormId = GetObjectProperty("ExplosionOnDeath");
            // A zero form id means the property is unset, so no explosion is created.
            if (deadActor == null || explosionFormId == 0)
            {
                return;
            }

            worldStateService.CreateExplosion(deadActor.EntityId, deadActor.LocationId, explosionFormId, deadActor.Position);
        }

        public override void Dispose()
        {
        }
    }
}
