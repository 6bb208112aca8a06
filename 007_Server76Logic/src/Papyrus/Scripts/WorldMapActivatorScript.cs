/*
 * Turns an activation into a map marker reveal for an actor. All three Run overloads feed
 * GiveMarker, taking the actor from the session, the argument, or the object's interacting actor.
 * GiveMarker consumes the object's IsActivated flag, then writes flags value 0x0B for the
 * MapMarker property's form id and queues the actor's whole marker set to their session. A marker
 * already holding 0x0B is skipped, so a repeat activation sends nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common.Common;
using ESMData = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Reveals the map marker given by the MapMarker property to the actor
    /// that activates the object, once per activation.
    /// </summary>
    public class WorldMapActivatorScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject) { GiveMarker(session?.ActiveActor, tesObject); }
        public override void Run(Actor actor, TesObject tesObject) { GiveMarker(actor, tesObject); }
        /// <summary>
        /// With no session or actor given, the actor currently interacting with the object is used.
        /// </summary>
        public override void Run(TesObject tesObject) { GiveMarker(tesObject?.InteractingActor, tesObject); }

        private void GiveMarker(Actor actor, TesObject tesObject)
        {
            if (tesObject == null || !tesObject.IsActivated || ESMData == null)
                return;
            // Cleared before the actor checks, so an activation with no usable actor is still used
            // up and not retried on the next call.
            tesObject.IsActivated = false;

            if (actor?.Session == null || actor.MapMarkers == null)
                return;

            uint mapMarkerFormId = GetObjectProperty("MapMarker");

            // A zero form id is treated as no marker configured.
            if (mapMarkerFormId == 0)
                return;

            // Only an exact 0x0B match skips; any other stored value is overwritten below.
            if (actor.MapMarkers.TryGetValue(mapMarkerFormId, out MapMarkerFlags currentFlags) &&
                currentFlags == (MapMarkerFlags)0x0B)
                return; // Marker already revealed.

            actor.MapMarkers[mapMarkerFormId] = (MapMarkerFlags)0x0B;
            // Sends the full marker collection from GetMapMarkers, not just the changed entry.
            worldStateService.QueueService.Queue(actor.Session, actor.GetMapMarkers());

            Logging.Write(
                LogLevel.Trace,
                "WorldMapActivatorScript: {0} revealed map marker {1} for {2}",
                tesObject.EntityId.ToHex(), mapMarkerFormId.ToHex(), actor.EntityId.ToHex());
        }

        public override void Dispose() { }

        public WorldMapActivatorScript(ESMData esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
