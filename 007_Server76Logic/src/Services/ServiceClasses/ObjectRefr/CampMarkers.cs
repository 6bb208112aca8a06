/*
 * Holds a CampMarkerChangeMsg and a WorkshopNetworkSnapshotComponent together as two independently
 * settable properties, with no validation between them.
 */
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Services.ServiceClasses.ObjectRefr;

public class CampMarkers
{
    public CampMarkerChangeMsg CampMarker { get; set; }
    public WorkshopNetworkSnapshotComponent WorkshopNetworkSnapshot { get; set; }
}
