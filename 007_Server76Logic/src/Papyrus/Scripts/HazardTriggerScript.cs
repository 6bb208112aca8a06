using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// HazardTriggerScript - hazard volume marker (footprint contact volume). When a
/// living actor enters the volume, the server casts the configured TriggerSpell
/// property on that actor.
/// </summary>
public class HazardTriggerScript : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // Dead or missing actors are ignored.
        if (actor == null || actor.IsDead)
        {
            return;
        }
        // With no TriggerSpell authored, the volume does nothing.
        uint triggerSpell = GetObjectProperty("TriggerSpell");
        if (triggerSpell == 0)
        {
            return;
        }
        // The volume's entity is both caster and source. Nothing here limits repeats, so each
        // entry casts again.
        worldStateService.AddInstantEffect(actor, tesObject.EntityId, triggerSpell, tesObject.EntityId, CastingSource.LeftHand);
        Logging.Write(LogLevel.Info, "HazardTriggerScript: {0} cast spell {1} on {2}",
            tesObject.EntityId.ToHex(), triggerSpell.ToHex(), actor.EntityId.ToHex());
    }

    public override void Dispose() { }

    public HazardTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
