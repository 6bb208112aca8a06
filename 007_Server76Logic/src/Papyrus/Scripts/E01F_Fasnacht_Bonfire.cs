/*
 * When the bonfire object reports itself activated, tells every client to change the state of its
 * bonfire script. The other entry points only log or do nothing, and the class keeps no state of
 * its own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Script "E01F_Fasnacht_Bonfire". When the bonfire is activated, every client is told to
    /// switch its script to the "bonfirelit" state.
    /// </summary>
    public class E01F_Fasnacht_Bonfire(VMAD esmData, WorldStateService worldStateService)
            : ScriptBase(esmData, worldStateService)
    {
        public override void Init()
        {
            // There is no once-only flag here, so this line is logged on every Init call.
            Logging.Write(LogLevel.NOT_IMPLEMENTED, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject) { }

        public override void Run(TesObject tesObject)
        {
            // Calls on an object that is not activated send nothing.
            if (!tesObject.IsActivated)
                return;
            // QueueAll queues one ScriptRMIMsgToClient for all clients. The message calls
            // GoToState on this object's E01F_Fasnacht_Bonfire script with the single string
            // argument bonfirelit.
            worldStateService.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
                    item.ScriptRMIMsg = new ScriptRMIMsg
                    {
                        m_entityId = tesObject.EntityId,
                        m_functionName = "GoToState",
                        m_scriptName = "E01F_Fasnacht_Bonfire",
                        paramValues = [new Tuple<byte, object>(2, "bonfirelit")]
                    }
            ));
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // Logs on every actor call and names the script from ESMData.Scripts[0].
            Logging.Write(LogLevel.NOT_IMPLEMENTED, "Attempted to call {0} for actor {1} but method is yet present.",
                    ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }

        public override void Dispose() { }
    }
}
