/*
 * Run(AccountSession, TesObject) queues one ClientEnableAnimation call for the object's entity to
 * the caller's session. Init and the other two Run overloads write a log line on every call and
 * change nothing. Dispose and the constructor add nothing to the base class.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CharGenPlayerTerminalScript : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(LogLevel.More, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Sent to the session passed in, not to an interacting actor's session, and with no
            // IsActivated check.
            worldStateService.QueueService.Queue(
                session,
                MessageTransformer.New<ScriptRMIMsgToClient>(
                    item =>
                    {
                        item.ScriptRMIMsg = new()
                        {
                            m_entityId = tesObject.EntityId,
                            m_functionName = "ClientEnableAnimation",
                            m_scriptName = "CharGenPlayerTerminalScript"
                        };
                    }
                ),
                null
            );
        }

        /// <summary>
        /// Object-only calls are not handled here; each one logs the script name and the hex entity
        /// id.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
            Logging.Write(
                LogLevel.More,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex()
            );
        }

        /// <summary>
        /// Actor-based calls likewise only log, once per call.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject)
        {
            Logging.Write(
                Common.LogLevel.More,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex()
            );
        }

        public override void Dispose()
        {
           
        }

        public CharGenPlayerTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
