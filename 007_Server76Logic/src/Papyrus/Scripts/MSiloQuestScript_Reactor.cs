/*
 * Reactor quest script that forwards terminal menu selections to MSiloStartup's puzzle handling
 * and asks MSiloStartup to restore reactor parts as objects spawn.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MSiloQuestScript_Reactor : ScriptBase
    {
        public MSiloQuestScript_Reactor(VMAD data,
            WorldStateService world) : base(data, world)
        {
        }

        public override void OnMenuItemRun(AccountSession session,
            TesObject terminal,
            uint menu,
            uint terminalBase)
        {
            // Passes the session's active actor along with the terminal reference and the menu
            // item and terminal base ids. Nothing happens when MSiloStartup.For yields null.
            MSiloStartup.For(worldStateService)?.UsePuzzleTerminal(session?.ActiveActor, terminal, menu,
                terminalBase);
        }

        public override void OnObjectSpawn(TesObject target)
        {
            MSiloStartup.For(worldStateService)?.RestoreReactorPart(target);
        }
    }
}
