/*
 * Gives world objects a script that changes no game state. Init and each of the three Run
 * overloads write one SUBMODULE log line the first time they are reached, then return at once on
 * later calls. Each entry point has its own flag, so at most four lines appear per process.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN02_OrbitalStrikeMarkerScript : ScriptBase
    {
        /// <summary>
        /// These flags are static, so every instance of this class shares them, and nothing ever
        /// clears them once set.
        /// </summary>
        static bool _stubLoggedInit; static bool _stubLoggedRun; static bool _stubLoggedRun2; static bool _stubLoggedRun3;
        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Init called but method is not yet present."); }
        }
        public override void Run(AccountSession session, TesObject tesObject)
        {
            // The flag is set before the message is built. If the session or its account info is
            // null and this throws, later calls still skip the log.
            if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId)); }
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(actor.EntityId)); }
        }
        public override void Dispose()
        {

        }
        public EN02_OrbitalStrikeMarkerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
