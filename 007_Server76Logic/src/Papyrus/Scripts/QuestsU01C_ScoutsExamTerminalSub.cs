/*
 * Passes a terminal menu choice to the badge-terminal quest of the session's active actor without
 * starting it, along with the terminal base ID, the menu item ID and the correct answers taken
 * from the script's VMAD properties.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestsU01C_ScoutsExamTerminalSub : ScriptBase
{
    public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
    {
        Actor peer = session?.ActiveActor;
        if (peer == null)
        {
            return;
        }
        P01C_BadgeTerminal_Quest.For(worldStateService, peer, start: false)?.Answer(terminalBaseId, menuItemId, CorrectAnswers());
    }

    private IReadOnlyCollection<int> CorrectAnswers()
    {
        // Searches the properties of every script in the VMAD for the first one named
        // CorrectAnswers, ignoring case, and returns its Int32 array; if any link is missing, the
        // result is an empty list.
        return ESMData?.Scripts?
            .SelectMany(script => script.Properties ?? new List<VMAD.VmadPropertyStruct>())
            .FirstOrDefault(property => string.Equals(property.Propertyname, "CorrectAnswers", System.StringComparison.OrdinalIgnoreCase))?
            .Data?.Int32DataArray
            ?? new List<int>();
    }

    public override void Dispose()
    {


    }
    public QuestsU01C_ScoutsExamTerminalSub(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

}
