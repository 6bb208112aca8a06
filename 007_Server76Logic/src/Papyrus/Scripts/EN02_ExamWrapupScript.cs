/*
 * Reports a passed exam to the storytellers service. The report is sent either when the terminal
 * screen is shown or when a menu item runs, depending on SendEventOnDisplay. Each report is also
 * logged at Information level with the actor, terminal and screen ids.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN02_ExamWrapupScript : ScriptBase
    {
        public override void OnTerminalEnter(AccountSession session, TesObject terminalRef, uint terminalBaseId)
        {
            if (GetBooleanProperty("SendEventOnDisplay", false))
                AnnouncePass(session, terminalRef, terminalBaseId);
        }

        public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
        {
            // With SendEventOnDisplay set, menu items never report, so a screen reports through
            // only one of the two paths.
            if (GetBooleanProperty("SendEventOnDisplay", false))
                return;
            // The default -1 lets any item report. With iRequiredMenuID 2, only item 2 reports,
            // and 0 here is a real item id rather than a wildcard.
            int requiredMenuId = GetIntProperty("iRequiredMenuID", -1);
            if (requiredMenuId < 0 || requiredMenuId == (int)menuItemId)
                AnnouncePass(session, terminalRef, terminalBaseId);
        }

        private void AnnouncePass(AccountSession session, TesObject terminalRef, uint terminalBaseId)
        {
            Actor actor = session?.ActiveActor;
            // A null terminal does not stop the report: it logs as null and is passed on as entity
            // id 0.
            if (actor == null || terminalBaseId == 0)
                return;

            Logging.Write(LogLevel.Information, "EN02_ExamWrapupScript: {0} passed the exam on {1} (screen 0x{2:X8})", actor.EntityId.ToHex(), terminalRef?.EntityId.ToHex(), terminalBaseId);
            // If no storytellers service is present, the call is skipped and only the log line
            // remains.
            worldStateService.StoryTellers?.NotifyExamPassed(actor, terminalRef?.EntityId ?? 0, terminalBaseId);
        }

        public override void Dispose()
        {
        }

        public EN02_ExamWrapupScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
