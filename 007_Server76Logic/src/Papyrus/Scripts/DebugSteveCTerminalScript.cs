/*
 * Placeholder for a script with no server-side logic. Init and each of the three Run overloads log
 * a single Notice the first time any instance reaches them, then become silent no-ops. The four
 * static flags carry that state across all instances of the class. A Run message reports the name
 * of the first script entry in ESMData, plus either the session's account name and id or the hex
 * entity id of the object or actor passed in.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class DebugSteveCTerminalScript : ScriptBase
    {
        /// <summary>
        /// Static rather than per instance, so the first Init on any object suppresses the log for
        /// all others.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Notice, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Requires ESMData.Scripts to have at least one entry, since only index 0 is read.
                Logging.Write(LogLevel.Notice, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Notice, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Notice, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        /// <summary>
        /// No instance state to clean up.
        /// </summary>
        public override void Dispose()
        {

        }

        /// <summary>
        /// Stores the record data and world state in ScriptBase for the Run messages to read.
        /// </summary>
        public DebugSteveCTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
