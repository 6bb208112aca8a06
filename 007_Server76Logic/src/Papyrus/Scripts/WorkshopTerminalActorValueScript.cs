/*
 * Handles a workshop terminal menu choice by reading the ActorValueList property from this
 * script's VMAD entry and using the menu item id as an index into it. The chosen actor value is
 * set to the ValueToSet property (default 1), and every other value in the list is set to 0.
 * Missing data or an out-of-range item makes the call return without changes.
 */
using Server76.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Linq;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Papyrus: WorkshopTerminalActorValueScript.
    /// Terminal that sets one actor value from a list and clears the others.
    /// </summary>
    public class WorkshopTerminalActorValueScript : ScriptBase
    {
        /// <summary>
        /// Sets the actor value selected by the menu item to ValueToSet
        /// and resets every other actor value in the list to zero.
        /// </summary>
        public override void OnMenuItemRun(
            AccountSession session,
            TesObject terminalRef,
            uint menuItemId,
            uint terminalBaseId)
        {
            var actor = session?.ActiveActor;
            // Any missing script, property, data or array gives null here. Zero form IDs are
            // dropped before indexing, so [A, 0, B] becomes [A, B] and menu item 1 selects B.
            var actorValues = ESMData?.Scripts.FirstOrDefault(script =>
                    string.Equals(script.Scriptname, "WorkshopTerminalActorValueScript", System.StringComparison.OrdinalIgnoreCase))
                ?.Properties?.FirstOrDefault(property =>
                    string.Equals(property.Propertyname, "ActorValueList", System.StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectDataArray?
                .Select(value => value.FormID)
                .Where(value => value != 0)
                .ToList();

            // With two values, item ids 0 and 1 are valid and id 2 returns without changing
            // anything.
            if (actor == null || actorValues == null || menuItemId >= (uint)actorValues.Count)
                return;

            var valueToSet = GetIntProperty("ValueToSet", 1);

            foreach (var actorValueId in actorValues)
            {
                // Compares form IDs rather than positions, so a form ID listed twice is treated as
                // selected at both entries.
                var isSelected = actorValueId == actorValues[(int)menuItemId];

                // The third argument is true only for the selected value with a nonzero
                // ValueToSet; the last argument repeats the value cast to short.
                actor.SetActorValue(
                    actorValueId,
                    isSelected ? valueToSet : 0,
                    isSelected && valueToSet != 0,
                    0f,
                    0f,
                    0f,
                    isSelected ? (short)valueToSet : (short)0);
            }
        }

        public override void Dispose()
        {
        }

        public WorkshopTerminalActorValueScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
