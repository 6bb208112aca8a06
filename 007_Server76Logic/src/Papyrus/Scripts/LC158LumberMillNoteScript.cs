using Server76.Logic.World.Classes;
using Server76.Common.Common;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// LC158 lumber mill note: reading it reveals the POI287Marker map marker for the
/// reader. Idempotent: at most one map-marker packet.
/// </summary>
public class LC158LumberMillNoteScript : ScriptBase
{
    public override void OnRead(AccountSession session, TesObject bookHost)
    {
        Actor actor = session?.ActiveActor;
        uint markerId = GetObjectProperty("POI287Marker");
        // Returns when there is no session, no marker map, an unset property (0) or a marker
        // already known, so re-reading sends no packet.
        if (actor?.Session == null || actor.MapMarkers == null || markerId == 0 || actor.MapMarkers.ContainsKey(markerId))
            return;

        actor.MapMarkers[markerId] = MapMarkerFlags.Plain;
        // Queued after the marker is added so the outgoing list includes it.
        worldStateService.QueueService.Queue(actor.Session, actor.GetMapMarkers());
    }

    #region Stubbed ScriptBase methods
    public override void Dispose()
    {
    }
    #endregion

    public LC158LumberMillNoteScript(Logic.ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
