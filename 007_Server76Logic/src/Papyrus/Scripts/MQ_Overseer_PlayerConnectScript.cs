/*
 * Holds a placeholder script. Init and each Run overload only write a one-time "not yet present"
 * log line and do nothing else. Each entry point has its own static flag, which is shared by every
 * instance in the process, so each message is logged once in total rather than once per object.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    // Creatures/MQ_Overseer_PlayerConnectScript.pex, 17
    public class MQ_Overseer_PlayerConnectScript : ScriptBase
    {
        /// <summary>
        /// Set on first call and never reset, so later calls to that entry point are silent.
        /// </summary>
        static bool _stubLoggedInit;
        static bool _stubLoggedRun;
        static bool _stubLoggedRun2;
        static bool _stubLoggedRun3;

        public override void Init()
        {
            if (false == _stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Always, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (false == _stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Names the script from the first entry of ESMData.Scripts and identifies the
                // caller by the session's account name and ID.
                Logging.Write(LogLevel.Always, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", [ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()]);
            }

        }
        public override void Run(TesObject tesObject)
        {
            if (false == _stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // Identifies the target by its entity ID in hex.
                Logging.Write(LogLevel.Always, "Attempted to call {0} for object {1} but method is yet present.", [ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)]);
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (false == _stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // Identifies the caller by the actor's entity ID in hex.
                Logging.Write(LogLevel.Always, "Attempted to call {0} for actor {1} but method is yet present.", [ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId)]);
            }
        }

        public override void Dispose() { }

        public MQ_Overseer_PlayerConnectScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
