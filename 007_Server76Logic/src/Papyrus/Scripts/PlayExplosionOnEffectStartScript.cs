/*
 * Spawns an explosion on an actor when the script runs for a player session or for an actor.
 * Running it for a bare object does nothing. Both actor paths go through Explode, which reads the
 * ExplosionToSpawn object property, has the world state service create that explosion at the
 * actor's entity, location and position, and then logs it at debug level.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class PlayExplosionOnEffectStartScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            Explode(session?.ActiveActor);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Explode(actor);
        }

        public override void Run(TesObject tesObject)
        {
        }

        /// <summary>
        /// Returns without effect when the session has no active actor, when the script has no
        /// data, or when the ExplosionToSpawn property yields zero.
        /// </summary>
        private void Explode(Actor target)
        {
            if (target == null || ESMData == null)
            {
                return;
            }

            var explosionFormId = GetObjectProperty("ExplosionToSpawn");
            if (explosionFormId == 0)
            {
                return;
            }

            worldStateService.CreateExplosion(target.EntityId, target.LocationId, explosionFormId, target.Position);
            Logging.Write(LogLevel.Debug, "PlayExplosionOnEffectStartScript: explosion {0} on {1}", explosionFormId.ToHex(), target.EntityId.ToHex());
        }

        public override void Dispose()
        {
        }

        public PlayExplosionOnEffectStartScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
