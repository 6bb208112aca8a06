/*
 * Placeholder for the Papyrus script of the same name: no entry point touches world state, and
 * each only writes a NOIMPL log message. Each entry point owns one static flag and sets it the
 * first time it runs. From then on, that entry point returns silently for every instance of this
 * class.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    // Auto-generated stub script for Papyrus script: COMP_ShutdownOnAllyCleanUpQuestScript

    public class COMP_ShutdownOnAllyCleanUpQuestScript : ScriptBase
    {
        // stub-logging: prevent repeating messages an unbounded number of times
        private static bool _stubLoggedInit;
        /// <summary>
        /// These flags and the Init flag are static and nothing clears them. One set flag therefore
        /// silences its entry point for all instances until the process ends.
        /// </summary>
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            //stub
            if (_stubLoggedInit == false)
            {
                // Setting the flag first means every later Init call skips the log.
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
                // The script name is read from the first VMAD script entry; the peer is named by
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
                // The object appears in the log only as its hex entity id.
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
        /// Forwards the VMAD record and world state service to ScriptBase; nothing else is stored.
        /// </summary>
        public COMP_ShutdownOnAllyCleanUpQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

    }
}
