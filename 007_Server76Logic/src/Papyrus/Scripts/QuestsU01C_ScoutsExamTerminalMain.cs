/*
 * Connects a terminal to the badge-terminal quest. Activating the terminal and running any of its
 * menu items both go through Begin, which gets the quest for the session's active actor with start
 * set to true and passes it the terminal. Token requests are delegated to the quest's
 * TryGetTokens, which receives only the textValues list.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestsU01C_ScoutsExamTerminalMain : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Begin(session, tesObject);
    }

    public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
    {
        Begin(session, terminalRef);
    }

    private void Begin(AccountSession session, TesObject terminal)
    {
        Actor peer = session?.ActiveActor;
        if (peer == null || terminal == null)
        {
            return;
        }
        // For may return null, and then UseTerminal is skipped.
        P01C_BadgeTerminal_Quest.For(worldStateService, peer, start: true)?.UseTerminal(terminal);
    }

    public override bool TryGetTerminalTokens(TesObject terminalRef, List<System.Tuple<uint, uint>> textForms, List<System.Tuple<uint, uint>> textValues)
    {
        return P01C_BadgeTerminal_Quest.TryGetTokens(worldStateService, terminalRef, textValues);
    }

    public override void Dispose()
    {


    }
    public QuestsU01C_ScoutsExamTerminalMain(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

}
