using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Placeholder behaviour: each entry point only logs. The log happens at most once per process
    /// for all instances, since the flags are static.
    /// </summary>
    public class DefaultDailyQuestScript : ScriptBase
    {
        /// <summary>
        /// The first call from any instance sets this static flag, and nothing resets it.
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
                // The logged call dereferences ESMData.Scripts[0] and session.AccountInfo, so both
                // must be present.
                Logging.Write(LogLevel.Todo, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        private static bool _stubLoggedRun2;
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // After the first call, this overload does nothing.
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

        public DefaultDailyQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Dispose()
        {
        }
    }
}
