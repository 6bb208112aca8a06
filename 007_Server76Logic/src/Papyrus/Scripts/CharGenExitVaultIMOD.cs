/*
 * When the object is run while activated, logs the interacting actor and queues a script remote
 * call to that actor's session. The call is named OnTriggerEnter on CharGenExitVaultIMOD and is
 * addressed to the actor's entity. The other entry points only write debug lines, on every call.
 * The session overload reads the account name and id for its line.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class CharGenExitVaultIMOD : ScriptBase
{
    public override void Init() { Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }

    public override void Run(AccountSession session, TesObject tesObject) { Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }

    public override void Run(TesObject tesObject)
    {
        // The activated flag is read but not cleared, so every run while it stays set sends the
        // call again.
        if (tesObject.IsActivated)
        {
            Logging.Write(LogLevel.Info, "Applying Chargen Exit IMOD on {0}", tesObject.InteractingActor.EntityId.ToHex());

            // The target entity is the interacting actor, not the activated object.
            worldStateService.QueueService.Queue(tesObject.InteractingActor.Session, MessageTransformer.New<ScriptRMIMsgToClient>(item => item.ScriptRMIMsg = new ScriptRMIMsg
            {
                m_entityId = tesObject.InteractingActor.EntityId, m_functionName = "OnTriggerEnter", m_scriptName = "CharGenExitVaultIMOD",
                paramValues =
                [
                    new Tuple<byte, object>(1, 3466280),
                    new Tuple<byte, object>(1, 3466280)
                ]
            }));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
    }

    public override void Dispose()
    {}

    public CharGenExitVaultIMOD(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {}
}
