/*
 * Provides a ScriptBase class for this script whose entry points only log their first use. Init
 * and the three Run overloads each write one debug line guarded by a static flag, then do nothing.
 * Dispose and the constructor contribute nothing beyond the base class.
 */
using Server76.Common;
using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class SFS08_Heart_QuestScript : ScriptBase
    {
        /// <summary>
        /// There is a flag for Init and one for each Run overload. Being static, they are set once
        /// for all instances of this class.
        /// </summary>
        static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Only the first call reads ESMData.Scripts[0] and session.AccountInfo. It needs a
                // non-empty script list and account info on the session.
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString() });
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // EntityId is converted to hex for the log text.
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId) });
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // The actor's EntityId identifies the call, and tesObject is not used.
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId) });
            }
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Construction is handled entirely by ScriptBase.
        /// </summary>
        public SFS08_Heart_QuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
