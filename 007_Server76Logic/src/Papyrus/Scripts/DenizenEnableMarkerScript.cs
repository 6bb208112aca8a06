/*
 * Enables a marker linked to an object once that object spawns. OnObjectSpawn reads a link keyword
 * from DenizenLinkToEnableMarker and follows that keyword in the object's placed reference to a
 * marker form id. It then enables the marker either within the object's location or in the world.
 * The Run overloads do nothing.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class DenizenEnableMarkerScript : ScriptBase
{
    public DenizenEnableMarkerScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    public override void OnObjectSpawn(TesObject tesObject)
    {
        if (tesObject == null)
            return;
        uint linkKeyword = GetObjectProperty("DenizenLinkToEnableMarker");
        var source = worldStateService.DataService.Get<REFR>(
            tesObject.originalFormID is not 0 and var original ? original : tesObject.EntityId);
        // A zero keyword, no link map, no link under the keyword, or a zero marker id leaves
        // everything as it is.
        if (linkKeyword == 0 ||
            source?.Linkedreferences == null ||
            !source.Linkedreferences.TryGetValue(linkKeyword, out uint markerFormId) ||
            markerFormId == 0)
            return;

        // Locations from 0xFC000000 to 0xFC7FFFFF go to TrySetInstancedReferenceEnabled with the
        // location id, and all others go to SetWorldReferenceEnabled.
        bool enabled = tesObject.LocationId is >= 0xFC000000 and <= 0xFC7FFFFF
            ? worldStateService.CellManager.TrySetInstancedReferenceEnabled(tesObject.LocationId, markerFormId, true)
            : worldStateService.CellManager.SetWorldReferenceEnabled(markerFormId, true);
        // Only an enable that returned true is logged.
        if (enabled)
            Logging.Write(LogLevel.Debug, "DenizenEnableMarkerScript: {0} enabled marker {1} through keyword {2}.",
                TypeHelpers.ToHex(tesObject.EntityId),
                TypeHelpers.ToHex(markerFormId),
                TypeHelpers.ToHex(linkKeyword));
    }

    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }
}
