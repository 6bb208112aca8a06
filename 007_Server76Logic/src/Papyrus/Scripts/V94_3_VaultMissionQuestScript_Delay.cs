/*
 * Answers the script engine's Init and Run calls with debug logging only. Each of the four entry
 * points writes a single Debug line on its first call anywhere in the process, then does nothing
 * on later calls. The flags that track this are static and shared by every instance of the class.
 * Dispose releases nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// V94_3_VaultMissionQuestScript_Delay - Auto-generated stub
    /// </summary>
    public class V94_3_VaultMissionQuestScript_Delay : ScriptBase
    {
        /// <summary>
        /// One flag per entry point, never reset. Once any instance logs for a method, that method
        /// stays silent on all instances for the life of the process.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public V94_3_VaultMissionQuestScript_Delay(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        #region Property Fill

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
                // Because the flag is set before formatting, an exception here leaves it true.
                // Such an exception can come from an empty Scripts list or a null AccountInfo, and
                // subsequent calls then skip the log rather than retry.
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        #endregion
    }
}
