/*
 * Shows a message box to the player who activated the object this script is attached to. Run
 * consumes the object's activation flag, reads a message form ID from the script's object
 * property, and queues a display request on the interacting actor's session through the world
 * state service.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class W05_RE_FlaviaSkeletonTrigScript : ScriptBase
{
    public override void Run(TesObject tesObject)
    {
        if (tesObject is not { IsActivated: true })
        {
            return;
        }

        // The flag is cleared before the other checks, so each activation is handled at most once,
        // even when nothing is sent.
        tesObject.IsActivated = false;

        var message = GetObjectProperty("W05_RE_FlaviaInspectSkeletonMessage");

        // A form ID of 0 counts as no message; nothing is queued then, nor when there is no
        // interacting actor or it has no session.
        if (message == 0 || tesObject.InteractingActor?.Session == null)
        {
            return;
        }

        var id = message;
        worldStateService.QueueService.Queue(
            tesObject.InteractingActor.Session,
            MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => { item.MessageFormID = id; }));
    }

    public override void Dispose()
    {
    }

    public W05_RE_FlaviaSkeletonTrigScript(
        VMAD esmData,
        WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
