/*
 * Shows a message box to the player who activated an object while that player's instance of the
 * quest in myQuest is inside a stage window. The activated flag is cleared at the start of every
 * activation. The message is sent only when the current stage is at least StagePreReq and below
 * StageClose, both of which default to 0. For example, with StagePreReq 10 and StageClose 30,
 * stages 10 through 29 show the message and stage 30 does not. Only the object Run overload is
 * overridden in this class.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class BoSActivateMessageScript(VMAD esmData, WorldStateService worldStateService)
        : ScriptBase(esmData, worldStateService)
{
    public override void Run(TesObject tesObject)
    {
        if (tesObject == null || tesObject.IsActivated == false)
            return;

        // The flag is cleared before the actor and quest checks, so an activation is used up even
        // when no message follows.
        tesObject.IsActivated = false;

        Actor activator = tesObject.InteractingActor;
        if (activator == null || activator.Session == null)
            return;

        uint quest = GetObjectProperty("myQuest");
        uint message = GetObjectProperty("myMessage");
        if (quest == 0 || message == 0)
            return;

        // An actor with no instance of this quest gets no message.
        var questData = activator.GetQuestInstance((Quests)worldStateService.DataService.GetQUSTIndex(quest));
        if (questData == null)
            return;

        int stage = (int)questData.CurrentStage;
        int stagePreReq = GetIntProperty("StagePreReq", 0);
        int stageClose = GetIntProperty("StageClose", 0);

        // If both properties are missing, the window is [0,0), which is empty, so no message is
        // shown.
        if (stage < stagePreReq || stage >= stageClose)
            return;

        worldStateService.QueueService.Queue(activator.Session,
                MessageTransformer.New<RequestDisplayMessageBoxOnClient>(
                    item => item.MessageFormID = message));

        Logging.Write(LogLevel.Information,
                "BoSActivateMessageScript {0} showed fail msg {1} (stage {2} in [{3},{4}))",
                tesObject.EntityId.ToHex(), message.ToHex(), stage, stagePreReq, stageClose);
    }

    public override void Dispose()
    {
    }
}
