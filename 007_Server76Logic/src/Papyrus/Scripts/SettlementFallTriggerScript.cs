/*
 * Moves an actor who enters this trigger to the location of a settlement map marker named by the
 * SettlementMapMarker property. The marker is resolved as a live world object first. Failing that,
 * its position is taken from the loaded REFR record.
 */
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class SettlementFallTriggerScript : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // Only actors attached to a session are moved, and both the actor and the trigger object
        // must be present.
        if (actor?.Session == null || tesObject == null)
            return;

        uint settlementMarker = GetObjectProperty("SettlementMapMarker");
        if (settlementMarker == 0)
            return;

        // This first looks for a live object created from this form id in the actor's current
        // location. If there is none, it falls back to looking the id up directly.
        TesObject marker = worldStateService.ObjectManager.GetByOriginalFormId(settlementMarker, actor.LocationId)
                            ?? worldStateService.ObjectManager.TryGet(settlementMarker);
        if (marker != null)
        {
            // The final argument is true only when the marker is in the same location the actor is
            // already in.
            worldStateService.TeleportCell(actor, marker.LocationId, marker.Position, marker.LocationId == actor.LocationId);
            return;
        }

        // If no live object was found, the static REFR record's position is used. The actor is
        // teleported within their current location.
        REFR refr = worldStateService.DataService.Get<REFR>(settlementMarker);
        if (refr != null)
            worldStateService.TeleportCell(actor, actor.LocationId, TypeHelpers.ToVector3(refr.Position), true);
    }

    public override void Dispose() { }

    public SettlementFallTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
