/*
 * Trap script that reports PollsOnUpdate as true and a footprint ContactVolume. Each Run passes
 * its world state service, record data and object to TrapDamageHelper.Tick. OnTriggerEnter may
 * first give the entering actor a disease spell, then runs that same tick.
 */
using Classes = Server76.Logic.World.Classes;
using SubSignatures = Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public class PhysicalTrapHit : ScriptBase
    {
        public override bool PollsOnUpdate => true;
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void Run(Classes.TesObject tesObject)
        {
            TrapDamageHelper.Tick(worldStateService, ESMData, tesObject,
                1500d,
                int.MaxValue);
        }

        public override void OnTriggerEnter(Classes.Actor actor, Classes.TesObject tesObject)
        {
            uint disease = GetObjectProperty("DiseaseSpell");
            // A zero DiseaseSpell property means no spell is configured, and null or dead actors
            // are skipped. Run below still executes in every case.
            if (disease != 0 && actor != null && !actor.IsDead)
                worldStateService.AddInstantEffect(actor, tesObject.EntityId, disease, tesObject.EntityId, Server76.Common.Common.CastingSource.Instant);

            Run(tesObject);
        }

        public override void Dispose() { }

        public PhysicalTrapHit(SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
