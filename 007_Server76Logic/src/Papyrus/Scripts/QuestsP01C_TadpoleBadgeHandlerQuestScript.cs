/*
 * Gives this quest script entry points that perform no game action. Init and each of the three Run
 * overloads write one debug message the first time any instance reaches them, and return silently
 * after that. Dispose is empty, and the constructor only passes the VMAD data and world service on
 * to ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsP01C_TadpoleBadgeHandlerQuestScript : ScriptBase
    {
        /// <summary>
        /// This flag is static, as are the three below it, so each one-time message is shared by
        /// every instance of this class in the process. Each flag guards one entry point and is
        /// never reset once set.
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
                Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The script name comes from the first script entry in the VMAD data. The peer is
                // identified by its account username and id.
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, TypeHelpers.ToHex(tesObject.EntityId));
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, TypeHelpers.ToHex(actor.EntityId));
            }
        }

        public override void Dispose()
        {
        }

        public QuestsP01C_TadpoleBadgeHandlerQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
