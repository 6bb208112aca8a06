/*
 * Turns an activation of a transceiver object into a quest activation attempt. Both Run overloads
 * pass an actor to Handshake: either the session's active actor or the given actor. Handshake asks
 * the quest manager to activate a quest and broadcasts a success or failure sound call for the
 * object.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MTNZ03_TransceiverActivatorScript : ScriptBase
{
    public override void Run(AccountSession? session, TesObject? tesObject)
    {
        Handshake(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject? tesObject)
    {
        Handshake(actor, tesObject);
    }

    private void Handshake(Actor? actor, TesObject? tesObject)
    {
        // Runs only for an object whose IsActivated flag is set and a non-null actor.
        if (tesObject is not { IsActivated: true } || actor == null)
            return;

        // The flag is cleared before the attempt, so one activation gives exactly one broadcast,
        // and repeated Run calls do nothing until the flag is set again.
        tesObject.IsActivated = false;

        if (worldStateService.QuestManager.TryQuestActivation(actor, tesObject))
        {
            ClientScriptCalls.Broadcast(worldStateService, tesObject, "MTNZ03_TransceiverActivatorScript",
                "BroadcastTransceiverSuccessSound", 4000f);
        }
        else
        {
            ClientScriptCalls.Broadcast(worldStateService, tesObject, "MTNZ03_TransceiverActivatorScript",
                "BroadcastTransceiverFailureSound", 4000f);
        }
    }

    public override void Init()
    {
    }

    public override void Dispose()
    {
    }

    public MTNZ03_TransceiverActivatorScript(VMAD esmData, WorldStateService? worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
