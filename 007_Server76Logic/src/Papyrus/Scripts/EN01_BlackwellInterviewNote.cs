/*
 * When the note is read, sets both knowledge actor values to 1 on the reading player. It also
 * reveals the bunker map marker the first time and queues the updated marker list to that player's
 * session.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// EN01_BlackwellInterviewNote sets the EN01_PlayerKnowsSamBlackwell and
    /// EN01_Misc_ReadInterviewNotes actor values on the reader and, if the
    /// reader does not know it yet, reveals the SamsBunkerMarker map marker.
    /// </summary>
    public class EN01_BlackwellInterviewNote : ScriptBase
    {
        public EN01_BlackwellInterviewNote(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        public override void OnRead(AccountSession session, TesObject bookHost)
        {
            Actor actor = session?.ActiveActor;
            if (actor?.Session == null) return;

            // Each property is resolved on its own, so a zero FormID skips only that value and
            // does not block the other.
            foreach (string property in new[] { "EN01_PlayerKnowsSamBlackwell", "EN01_Misc_ReadInterviewNotes" })
            {
                uint knowledge = GetObjectProperty(property);
                if (knowledge != 0) actor.SetActorValue(knowledge, 1f);
            }

            uint bunkerMarker = GetObjectProperty("SamsBunkerMarker");
            // Returning when the marker key already exists stops repeat reads from resending the
            // list. A null MapMarkers dictionary also skips the reveal.
            if (bunkerMarker == 0 || actor.MapMarkers == null ||
                actor.MapMarkers.ContainsKey(bunkerMarker)) return;

            actor.MapMarkers[bunkerMarker] = MapMarkerFlags.Visible;
            // The dictionary entry is written before GetMapMarkers is called, so the queued
            // message is built after the change.
            worldStateService.QueueService.Queue(
                actor.Session,
                actor.GetMapMarkers());
        }

        public override void Dispose()
        {
        }
    }
}
