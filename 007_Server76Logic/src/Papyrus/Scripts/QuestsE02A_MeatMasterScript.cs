/*
 * Connects its script record to ScriptBase and runs nothing when invoked. Init and each Run
 * overload write a debug line on their first call only and then return, and Dispose returns
 * straight away. The Run lines read the script name from the first ESMData.Scripts entry and add
 * the hex id or account of whatever triggered them.
 */
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsE02A_MeatMasterScript(Logic.ESM.SubSignatures.VMAD esmData, Logic.Services.ServiceClasses.WorldStateService worldStateService) : Logic.Papyrus.Scripts.ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// There is a flag per logging method, and because each is static the once-only rule covers
        /// all instances together.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }
            return;
        }
        public override void Run(Logic.NetworkHandling.AccountSession session, Logic.World.Classes.TesObject tesObject)
        {
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
            return;
        }
        public override void Run(Logic.World.Classes.TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
            return;
        }
        public override void Run(Logic.World.Classes.Actor actor, Logic.World.Classes.TesObject tesObject)
        {
            // The actor's hex EntityId is logged, and the object passed alongside it is ignored.
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
            return;
        }
        public override void Dispose()
        {
            return;
        }
    }
}
