/*
 * When a note is read, adds up to two map markers named by script properties to the active actor's
 * marker table, with flags picked by the ShouldMarkDiscovered property, then queues the actor's
 * whole marker list to its session once, only if an entry changed.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class POI287OnReadAddToMap : ScriptBase
{
    public override void OnRead(AccountSession session, TesObject bookHost)
    {
        var actor = session?.ActiveActor;
        // Without a session or marker table there is nowhere to store or send markers.
        if (actor?.Session == null || actor.MapMarkers == null) return;

        var flags = GetBooleanProperty("ShouldMarkDiscovered") ? MapMarkerFlags.PrewarActivator : MapMarkerFlags.Visible;
        var changed = false;
        foreach (var property in new[] { "MapMarker01", "MapMarker02" })
        {
            var formId = GetObjectProperty(property);
            // A form id of 0 is skipped.
            if (formId == 0) continue;
            // Only missing markers or markers lacking some of the flags are written, with the
            // stored flags kept, so reading the note again sends nothing.
            if (!actor.MapMarkers.TryGetValue(formId, out var current) || (current & flags) != flags)
            {
                // An absent marker yields the default for current, so it gets just the new flags.
                actor.MapMarkers[formId] = current | flags;
                changed = true;
            }
        }

        // A single queued message covers both markers.
        if (changed) worldStateService.QueueService.Queue(actor.Session, actor.GetMapMarkers());
    }

    public override void Dispose() { }

    public POI287OnReadAddToMap(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
