using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Placeholder behaviour: every entry point only logs. Each entry point logs at most once per
    /// process across all instances.
    /// </summary>
    public class DefaultCheckpointingScript : ScriptBase
    {
        /// <summary>
        /// The flag is static, so the first call from any instance sets it. It is never reset.
        /// </summary>
        private static bool _stubLoggedInit;
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Todo, "Init called but method is not yet present.");
            }
        }

        private static bool _stubLoggedRun;
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The one logged call reads ESMData.Scripts[0] and session.AccountInfo, so it
                // needs a session and at least one script entry.
                Logging.Write(LogLevel.Todo, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        private static bool _stubLoggedRun2;
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // Later calls to this overload return without any effect.
                Logging.Write(LogLevel.Todo, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
            }
        }

        private static bool _stubLoggedRun3;
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Todo, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
            }
        }

        public DefaultCheckpointingScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Dispose()
        {
        }
    }
}
