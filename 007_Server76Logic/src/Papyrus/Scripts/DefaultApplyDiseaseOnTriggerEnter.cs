/*
 * Each entry by a living actor applies the spell again, since nothing here records earlier entries
 * or clears CanActivate. The first nonzero property in the fallback chain wins, and with all three
 * unset nothing happens.
 */
using Server76.Common.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

// Applies a disease spell to a living actor entering the trigger's footprint.
// Script properties: DiseaseToApply, else DiseaseSpell, else TriggerSpell (the SPEL to inflict).
public class DefaultApplyDiseaseOnTriggerEnter : ScriptBase
{
    public DefaultApplyDiseaseOnTriggerEnter(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        // Dead actors are turned away before any property lookup.
        if (actor == null || actor.IsDead || tesObject == null)
        {
            return;
        }

        var diseaseId = GetObjectProperty("DiseaseToApply");
        if (diseaseId == 0)
        {
            diseaseId = GetObjectProperty("DiseaseSpell");
        }

        // Example: if DiseaseToApply is 0 and DiseaseSpell is set, DiseaseSpell is applied and
        // TriggerSpell is never read.
        if (diseaseId == 0)
        {
            diseaseId = GetObjectProperty("TriggerSpell");
        }

        if (diseaseId == 0)
        {
            return;
        }

        // The trigger's entity ID is passed in both entity positions, with CastingSource.SCRIPT as
        // the source.
        worldStateService.AddInstantEffect(actor, tesObject.EntityId, diseaseId, tesObject.EntityId, CastingSource.SCRIPT);
        Common.Logging.Write(Common.LogLevel.Debug, "DefaultApplyDiseaseOnTriggerEnter: {0} applied {1} to {2}", Server76.Common.TypeHelpers.ToHex(tesObject.EntityId), Server76.Common.TypeHelpers.ToHex(diseaseId), Server76.Common.TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }
}
