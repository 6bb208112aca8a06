/*
 * When the object is run while activated, queues a script remote call named ClientDisableCAMP,
 * targeting this object's entity, to the interacting actor's session. The session overload does
 * nothing. Init and the actor overload write a debug line on every call.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class CharGenCAMPActivatorScript : ScriptBase
{
    public override void Init() { Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }

    public override void Run(AccountSession session, TesObject tesObject)
    {}

    public override void Run(TesObject tesObject)
    {
        // The activated flag is only read here, never cleared. Each run while it stays set queues
        // another message.
        if (tesObject.IsActivated)
            worldStateService.QueueService.Queue(
                tesObject.InteractingActor.Session,
                MessageTransformer.New<ScriptRMIMsgToClient>(item => item.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_entityId = tesObject.EntityId,
                    m_functionName = "ClientDisableCAMP",
                    m_scriptName = "CharGenCAMPActivatorScript"
                }));
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
    }

    public override void Dispose()
    {}

    public CharGenCAMPActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {}
}
