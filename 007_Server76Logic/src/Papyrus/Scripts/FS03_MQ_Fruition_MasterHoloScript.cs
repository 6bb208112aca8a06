/*
 * Drives the main quest's stages from terminals. Both terminal events funnel into Advance, which
 * looks up the player's quest record, maps the terminal to its alias number and asks NextStage
 * which stage to set. NextStage is a pure lookup that reads completed stages only through the
 * delegate it is given. It returns 0 when no rule matches, and Advance then sets nothing.
 */
using System;
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Advances the quest stage from the terminal alias the player uses:
/// entering a terminal resyncs a pending stage, menu items move on to the next one.
/// </summary>
public class FS03_MQ_Fruition_MasterHoloScript : ScriptBase
{
    public FS03_MQ_Fruition_MasterHoloScript(VMAD data, WorldStateService world) : base(data, world)
    {
    }

    public override void OnTerminalEnter(AccountSession session, TesObject? terminalRef, uint terminalBaseId)
        => Advance(session, terminalRef);

    public override void OnMenuItemRun(AccountSession session, TesObject? terminalRef, uint menuItemId, uint terminalBaseId)
        => Advance(session, terminalRef, menuItemId);

    private void Advance(AccountSession session, TesObject? terminal, uint? menu = null)
    {
        Actor actor = session?.ActiveActor;
        if (actor == null || terminal == null)
        {
            return;
        }
        // Quest state is held per actor, so each player advances separately. A missing or inactive
        // record stops here.
        StoryTeller.StoryTeller quest = worldStateService.StoryTellers.Get(actor.EntityId, FormIndexLists.Quests.fragmentsterminalsFS_MQ_Fruition);
        if (quest?.Active != true)
        {
            return;
        }
        ushort next = NextStage(quest.AliasIdForEntity(terminal.EntityId, terminal), menu, quest.HasStage);
        // A resync can return a stage that is already set, so the HasStage check keeps it from
        // being set twice.
        if (next != 0 && !quest.HasStage(next))
        {
            quest.SetStage(next, true);
        }
    }

    internal static ushort NextStage(int alias, uint? menu, Func<ushort, bool> done)
    {
        // load-in resync before the screen has been used
        if (menu == null)
        {
            // Example: alias 14 with 275 done and 350 not done returns 300. If 350 is already
            // done, no rule here matches.
            if (alias == 14 && done(275) && !done(350)) return 300;
            if (alias == 3 && done(375) && !done(425)) return 400;
            if (alias == 8 && done(475) && !done(525)) return 500;
            if (alias is >= 28 and <= 33 && done(675) && !done(800)) return 700;
        }

        // A null menu also falls through to here, but every rule below needs a menu value. A
        // load-in with no resync match therefore returns 0.
        if (alias == 14 && menu == 5 && done(300)) return 350;
        if (alias == 3 && menu == 2 && done(375)) return 425;
        if (alias == 8 && menu == 3 && done(525)) return 625;
        if (alias is >= 28 and <= 33 && menu == 4 && done(675)) return 800;
        return 0;
    }
}
