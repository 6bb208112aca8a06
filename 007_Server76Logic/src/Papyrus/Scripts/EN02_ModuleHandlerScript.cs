/*
 * Logs instead of acting: Init and each Run overload writes one DebugFull entry on its first call
 * and then returns. Each entry point has its own static flag, and the flags are shared across
 * instances, so the log appears once per process. Each message names the first script entry of the
 * ESM data and the caller's peer, object or actor.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN02_ModuleHandlerScript : ScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (_stubLoggedInit)
                return;
            _stubLoggedInit = true;

            Logging.Write(LogLevel.DebugFull, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun)
                return;
            _stubLoggedRun = true;

            // The first call dereferences the session, its AccountInfo and the first script entry
            // without checks.
            Logging.Write(LogLevel.DebugFull, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2)
                return;
            _stubLoggedRun2 = true;

            // The object must be non-null here, because its entity id is formatted as hex.
            Logging.Write(LogLevel.DebugFull, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3)
                return;
            _stubLoggedRun3 = true;

            // The actor must be non-null here, because its entity id is formatted as hex.
            Logging.Write(LogLevel.DebugFull, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }

        public override void Dispose()
        {
        }

        public EN02_ModuleHandlerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
