/*
 * Placeholder for the Papyrus script of the same name: each entry point only writes a NOIMPL log
 * line and changes no world state. Each entry point has its own static flag, set on first use.
 * After that, calls to that entry point from any instance of this class skip the log.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    // Auto-generated stub script for Papyrus script: CreaturesAssaultronHeadLaserScript

    public class CreaturesAssaultronHeadLaserScript : ScriptBase
    {
        // stub-logging: prevent repeating messages an unbounded number of times
        private static bool _stubLoggedInit;
        /// <summary>
        /// The flags, including Init's, are static and never cleared. They are shared by every
        /// instance for the life of the process.
        /// </summary>
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            //stub
            if (_stubLoggedInit == false)
            {
                // The flag is set before the write, so later Init calls do not log.
                _stubLoggedInit = true;
                Logging.Write(LogLevel.NOIMPL, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            //stub
            if (_stubLoggedRun == false)
            {
                _stubLoggedRun = true;
                // Takes the script name from the first VMAD script entry and names the peer by
                // account username and id.
                Logging.Write(LogLevel.NOIMPL, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
            }
        }

        public override void Run(TesObject tesObject)
        {
            //stub
            if (_stubLoggedRun2 == false)
            {
                _stubLoggedRun2 = true;
                // Identifies the object by its hex entity id.
                Logging.Write(LogLevel.NOIMPL, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            //stub
            if (_stubLoggedRun3 == false)
            {
                _stubLoggedRun3 = true;
                // Only the actor's entity id is logged, in hex.
                Logging.Write(LogLevel.NOIMPL, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
            // No unmanaged resources to dispose at this time
        }

        /// <summary>
        /// Passes the VMAD record and world state service to ScriptBase; this class keeps no state
        /// of its own.
        /// </summary>
        public CreaturesAssaultronHeadLaserScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

    }
}
