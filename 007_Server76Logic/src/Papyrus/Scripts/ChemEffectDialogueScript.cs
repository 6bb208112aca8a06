/*
 * Script handler whose only behavior is an error log line per entry point, written once per
 * process. Init and each Run overload has its own static flag that is set on first use, which
 * silences every later call on any instance. The Run messages use the first script name in the
 * VMAD data plus either the account name and ID or the entity ID in hex. Dispose holds nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class ChemEffectDialogueScript : ScriptBase
    {
        /// <summary>
        /// These are shared by all instances, because the once-only guard is per class, not per
        /// object.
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
                Logging.Write(Common.LogLevel.Error, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Needs a non-null session with AccountInfo and a non-empty ESMData.Scripts, both
                // read without checks on this first call.
                Logging.Write(Common.LogLevel.Error, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(Common.LogLevel.Error, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(Common.LogLevel.Error, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        #region Disposal
        public override void Dispose()
        {

        }
        #endregion

        public ChemEffectDialogueScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
