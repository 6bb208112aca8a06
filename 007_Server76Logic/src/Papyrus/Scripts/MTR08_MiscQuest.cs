/*
 * Provides the misc quest script with entry points that log instead of acting. The first call to
 * Init, or to any Run overload, logs a warning and sets that overload's static flag. After that,
 * calls through the same entry point do nothing on any instance. The quest and world stay
 * unchanged.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MTR08_MiscQuest : ScriptBase
    {
        #region Constructor

        public MTR08_MiscQuest(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        #endregion

        #region Methods

        /// <summary>
        /// The flag is static, so the first Init anywhere in the process sets it for all instances.
        /// </summary>
        private static bool _stubLoggedInit;

        public override void Init()
        {
            if (_stubLoggedInit == false)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.WARN, "Init called but method is not yet present.");
            }
        }

        private static bool _stubLoggedRun;

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun == false)
            {
                _stubLoggedRun = true;
                // This first logged call needs a non-null session with AccountInfo, and at least
                // one entry in ESMData.Scripts.
                Logging.Write(LogLevel.WARN, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(),
                              session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        private static bool _stubLoggedRun2;

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2 == false)
            {
                _stubLoggedRun2 = true;
                // tesObject is read only for this one-time message.
                Logging.Write(LogLevel.WARN, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        private static bool _stubLoggedRun3;

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3 == false)
            {
                _stubLoggedRun3 = true;
                // actor is read only for this one-time message.
                Logging.Write(LogLevel.WARN, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        /// <summary>
        /// The class holds nothing to release.
        /// </summary>
        public override void Dispose() { }

        #endregion
    }
}
