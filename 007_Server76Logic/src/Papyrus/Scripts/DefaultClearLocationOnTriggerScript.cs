/*
 * When an actor bound to a session enters the footprint, OnTriggerEnter picks a location form ID
 * and sets it to true in that actor's ClearedLocations. Each later source is tried only while the
 * result is still 0. The final ID is kept only if DataService holds an LCTN record for it.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Location-footprint marker user logic: a player entering the footprint
    /// marks its LCTN as cleared for that player. The target comes from the
    /// LocationToClear property, then the MyLocation property, then ESM
    /// location resolution.
    /// </summary>
    public class DefaultClearLocationOnTriggerScript : ScriptBase
    {
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public DefaultClearLocationOnTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void OnTriggerEnter(Actor actor, TesObject trigger)
        {
            // A null actor makes IsSessionBound null, which also fails the != true test, so only
            // actors whose flag is exactly true get through.
            if (actor?.IsSessionBound != true || trigger == null)
            {
                return;
            }

            uint location = GetObjectProperty("LocationToClear");
            if (location == 0)
            {
                location = GetObjectProperty("MyLocation");
            }

            if (location == 0)
            {
                // originalFormID is used when it is nonzero. LocationId is passed as the cell only
                // when it lies strictly between 0 and 0xFC000000, and otherwise as 0. A missing
                // ESM gives 0.
                uint originalId = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId;
                uint cell = trigger.LocationId is > 0 and < 0xFC000000u ? trigger.LocationId : 0;
                location = worldStateService.ESM?.ResolveLocationId(originalId, cell) ?? 0;
            }

            // A property that names a form which is not an LCTN fails this lookup, so nothing is
            // recorded for it.
            if (location == 0 || worldStateService.DataService.Get<LCTN>(location) == null)
            {
                return;
            }

            actor.ClearedLocations[location] = true;
            Logging.Write(LogLevel.DevDiagnostic, "DefaultClearLocationOnTriggerScript: player {0} cleared location 0x{1:X8} via {2}",
                TypeHelpers.ToHex(actor.EntityId), location, TypeHelpers.ToHex(trigger.EntityId));
        }

        public override void Dispose()
        {
        }
    }
}
