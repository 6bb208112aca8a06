using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Nuke_LaunchCardPatrolTerminalScript.psc.
///
/// Terminal menu for the launch card patrol. The option named by
/// iMenuItemTargetActive starts the Nuke_LaunchCardPatrol quest for the player.
/// Any other option picks an entry from this script's MarkersToAdd property,
/// records the choice in EN07_CodeHuntReceivedSiloLocations and fires the
/// EN07_CodeHuntQuestStartKeyword event for that marker.
/// </summary>
public class Nuke_LaunchCardPatrolTerminalScript : ScriptBase
{
    public Nuke_LaunchCardPatrolTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService) { }

    public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId,
            uint terminalBaseId)
    {
        Actor actor = session?.ActiveActor;
        if (actor == null)
        {
            return;
        }

        // Falls back to menu item 1 when the property is absent.
        int targetActiveStates = GetIntProperty("iMenuItemTargetActive", 1);

        // The quest-start option returns here and never reaches the marker lookup.
        if (menuItemId == (uint)targetActiveStates)
        {
            uint questAdmin = GetObjectProperty("Nuke_LaunchCardPatrol");
            // A zero quest form makes this option do nothing.
            if (questAdmin != 0)
            {
                worldStateService.StoryManager.StartQuestPlayer(
                    questAdmin,
                    session,
                    new StoryManagerEventData
                    {
                        actor = actor,
                        objectRefID1 = terminalRef?.EntityId ?? 0,
                    });
            }

            return;
        }

        // The option indexes into the MarkersToAdd list declared on this script's
        // VMAD property bag, offset so index 2 is the first entry.
        int index = (int)menuItemId - 2;

        // MarkersToAdd is read straight from the VMAD property bag as an object array, with script
        // and property names matched case-insensitively. Any missing link in the chain leaves the
        // list null.
        List<VMAD.VmadDataStruct> mapMarkers = ESMData?.Scripts?
                .FirstOrDefault(script => string.Equals(script.Scriptname, "Nuke_LaunchCardPatrolTerminalScript",
                    StringComparison.OrdinalIgnoreCase))
                ?.Properties?
                .FirstOrDefault(property => string.Equals(property.Propertyname, "MarkersToAdd",
                    StringComparison.OrdinalIgnoreCase))
                ?.Data?
                .ObjectDataArray;
        // Items below 2 and items past the end of the list are ignored. For example, with three
        // markers only items 2 to 4 are accepted.
        if (index < 0 || mapMarkers == null || index >= mapMarkers.Count)
        {
            return;
        }

        // A null entry, a zero marker form or a zero keyword ends the call before any value is
        // written or event is fired.
        uint markerFormID = mapMarkers[index]?.FormID ?? 0;
        uint keywordID = GetObjectProperty("EN07_CodeHuntQuestStartKeyword");
        if (markerFormID == 0 || keywordID == 0)
        {
            return;
        }

        // Remember which marker the player chose (0 = none, N = markers[N-1]),
        // then fire the keyword event.
        uint receivedSiloLocationsID = GetObjectProperty("EN07_CodeHuntReceivedSiloLocations");
        if (receivedSiloLocationsID != 0)
        {
            // Players and other actors go through different SetActorValue overloads; both store
            // index + 1.
            if (actor is { IsSessionBound: true } playerActor)
            {
                playerActor.SetActorValue(receivedSiloLocationsID, index + 1);
            }
            else
            {
                actor.SetActorValue(receivedSiloLocationsID, index + 1, false, 0f, 0f, 0f,
                    (short)(index + 1));
            }
        }

        // Fires even when EN07_CodeHuntReceivedSiloLocations is unset; Value1 carries the same
        // one-based choice.
        worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = actor,
            keywordID = keywordID,
            objectRefID1 = markerFormID,
            Value1 = index + 1,
        }, keywordID);
    }

    public override void Dispose()
    {
    }
}
