/*
 * Answers each of the script's four entry points by doing nothing except writing one ERROR log
 * entry the first time that entry point is called. Static flags are shared by every instance, so
 * each message appears once per process rather than once per object. Dispose and the constructor
 * add no behaviour.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsE01B_HerdPlayerScript : ScriptBase
    {
        /// <summary>
        /// Each Init or Run overload has its own flag, set before logging. The first call on any
        /// instance silences that overload on all instances.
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
                Logging.Write(LogLevel.ERROR, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The message names the first script in ESMData, so ESMData needs at least one
                // script here. The peer is identified by the session's account username and id.
                Logging.Write(LogLevel.ERROR, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", this.ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.ERROR, "Attempted to call {0} for object {1} but method is yet present.", this.ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.ERROR, "Attempted to call {0} for actor {1} but method is yet present.", this.ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        public QuestsE01B_HerdPlayerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
