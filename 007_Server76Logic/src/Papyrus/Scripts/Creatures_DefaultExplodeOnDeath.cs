/*
 * On an actor's death, plays one explosion at its position. The form comes from the first nonzero
 * of ExplosionToPlay, ExplosionToSpawn and Explosion, in that order. If all three are zero,
 * nothing is spawned and nothing is logged.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Creatures_DefaultExplodeOnDeath : ScriptBase
    {
        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            if (deadActor == null)
                return;

            uint explosionFormId = GetObjectProperty("ExplosionToPlay");
            if (explosionFormId == 0)
                explosionFormId = GetObjectProperty("ExplosionToSpawn");
            if (explosionFormId == 0)
                explosionFormId = GetObjectProperty("Explosion");

            if (explosionFormId == 0)
                return;

            worldStateService.CreateExplosion(
                deadActor.EntityId,
                deadActor.LocationId,
                explosionFormId,
                deadActor.Position);

            // Writes the actor's entity id and the explosion form in hex at developer level, only
            // after the explosion has been requested.
            Logging.Write(LogLevel.Developer,
                "Creatures_DefaultExplodeOnDeath: {0} played explosion {1}",
                deadActor.EntityId.ToHex(), explosionFormId.ToHex());
        }
        /// <summary>
        /// Holds no resources, so disposal does nothing.
        /// </summary>
        public override void Dispose() { }

        public Creatures_DefaultExplodeOnDeath(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
