/*
 * Stub script in which Init and each Run overload only log a warning. The first call per entry
 * point writes the warning and sets that entry point's static flag, which is shared by all
 * instances, so later calls return silently.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts
{
    // EN01_MiscQuest is not implemented; each entry point logs a warning once.
    public class EN01_MiscQuest : ScriptBase
    {
        /// <summary>
        /// Static fields, one per entry point, shared by every instance of the class for the life
        /// of the process.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public EN01_MiscQuest(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        public override void Init()
        {
            // The Init message is fixed and does not name the script.
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Warn, $"Init called but method is not yet present."); }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Logs the name of the first script in ESMData.Scripts together with the session's
            // account username and id.
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }

        public override void Run(TesObject tesObject)
        {
            // Logs the object's EntityId in hex alongside the script name.
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // Logs the actor's EntityId in hex alongside the script name.
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
        }

        public override void Dispose()
        {
        }
    }
}
