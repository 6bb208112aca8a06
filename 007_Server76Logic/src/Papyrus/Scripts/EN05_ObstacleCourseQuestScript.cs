/*
 * Provides a script class that reports each entry point once and does nothing else. Init and the
 * three Run overloads each write a SUBMODULE line on their first call, and later calls find their
 * flag set and return.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN05_ObstacleCourseQuestScript : ScriptBase
    {
        /// <summary>
        /// These static flags mean the log lines appear at most once per process for the whole
        /// class, regardless of how many instances exist.
        /// </summary>
        static bool _stubLoggedInit; static bool _stubLoggedRun; static bool _stubLoggedRun2; static bool _stubLoggedRun3;
        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Init called but method is not yet present."); }
        }
        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Reads ESMData.Scripts[0], so the VMAD record must contain at least one script entry
            // when this first runs.
            if (!_stubLoggedRun) { _stubLoggedRun = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId)); }
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            // The actor's entity ID is written in hexadecimal, and the object argument is ignored.
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Common.Logging.Write(Common.LogLevel.SUBMODULE, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(actor.EntityId)); }
        }
        public override void Dispose()
        {

        }
        public EN05_ObstacleCourseQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
