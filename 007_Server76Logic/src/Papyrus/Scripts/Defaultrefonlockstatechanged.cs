/*
 * Answers the lock-state script's entry points by writing a log line each instead of acting on the
 * object. Each of the four methods has its own static flag, shared by every instance. Each message
 * therefore appears at most once per process, however many references carry the script.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Defaultrefonlockstatechanged(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Each flag is set on the first log and never reset, so later calls return immediately.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (_stubLoggedInit)
                return;
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Normal, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun)
                return;
            _stubLoggedRun = true;
            // The message names the first script entry on the record and the peer's account name
            // and ID.
            Logging.Write(LogLevel.Normal, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2)
                return;
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Normal, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(),
                Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3)
                return;
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Normal, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), 
                Server76.Common.TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose()
        {
        }
    }
}
