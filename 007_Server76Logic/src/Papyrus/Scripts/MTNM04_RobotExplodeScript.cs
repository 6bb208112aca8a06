/*
 * A placeholder script. Init and the three Run overloads have no behaviour apart from a warning,
 * which each of them logs only on its first call in the process. Dispose is empty, and the
 * constructor forwards the VMAD data and the world state to ScriptBase without storing anything of
 * its own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MTNM04_RobotExplodeScript : ScriptBase
    {
        /// <summary>
        /// These static flags are shared by all instances of this class. They make each warning a
        /// one-time event per process rather than one per call or per instance.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;
        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.WARNING, "Init called but method is not yet present."); }
        }

        public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject tesObject)
        {
            // Logs the script name from ESMData.Scripts[0] plus the username and id of the calling
            // account.
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.WARNING, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.WARNING, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.WARNING, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
        }

        public override void Dispose() { }

        public MTNM04_RobotExplodeScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

    }
}
