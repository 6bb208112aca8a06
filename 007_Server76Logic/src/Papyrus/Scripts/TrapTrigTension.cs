/*
 * Tension trigger: a footprint entry fires the linked effect through FireLinked exactly as
 * TrapTrigPlate does, and activation by a session or an actor routes to TrapDisarmHelper.Disarm
 * with this script as the trap.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class TrapTrigTension : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(
                LogLevel.TODO,
                "Init called but method is not yet present.");
        }

        public override void Run(
            AccountSession session,
            TesObject tesObject)
        {
            // session?.ActiveActor passes null to the helper when no session is given.
            TrapDisarmHelper.Disarm(
                this.worldStateService,
                this,
                session?.ActiveActor,
                tesObject);
        }

        // Same contact-fired shape as TrapTrigPlate: a footprint entry fires
        // the trap's linked effect.
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // Only the trap object and 3000d reach FireLinked; the entering actor is ignored.
            TrapDamageHelper.FireLinked(this.worldStateService, tesObject, 3000d);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // The actor overload and the session overload share one disarm routine.
            TrapDisarmHelper.Disarm(this.worldStateService, this, actor, tesObject);
        }

        public override void Dispose()
        {
            
        }

        public TrapTrigTension(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {

        }
    }
}
