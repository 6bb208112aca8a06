using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Nuke_CodePageRefScript.psc
///
/// Job: when the player reads a nuke-code page, add the map marker named by the
/// property MapMarkerToAdd to the reader as visible, unless it is already known,
/// and send the updated marker list to the reader's session.
/// </summary>
public class Nuke_CodePageRefScript : ScriptBase
{
    /// <summary>
    /// The marker is added only once. A later read, a zero property, or an actor without a session
    /// or marker table changes nothing.
    /// </summary>
    public override void OnRead(AccountSession session, TesObject bookHost)
    {
        Actor actor = session?.ActiveActor;
        uint markerFormId = GetObjectProperty("MapMarkerToAdd");
        if (actor?.Session == null || actor.MapMarkers == null || markerFormId == 0UL
                || actor.MapMarkers.ContainsKey(markerFormId))
        {
            return;
        }

        // Add a visible map marker for this page.
        actor.MapMarkers[markerFormId] = MapMarkerFlags.Visible;
        // Sent after the new entry is stored so that GetMapMarkers includes it.
        worldStateService.QueueService.Queue(actor.Session, actor.GetMapMarkers());
    }

    public Nuke_CodePageRefScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService) { }

    public override void Dispose()
    {
    }
}
