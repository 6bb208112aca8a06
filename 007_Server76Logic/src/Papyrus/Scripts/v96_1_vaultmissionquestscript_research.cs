/*
 * A ScriptBase script built from VMAD data that performs no world changes. Init and each of the
 * three Run overloads log one error-level line on their first call across all instances, then do
 * nothing. Four static flags, one per entry point, track which messages have already been written.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    public class V96_1_VaultMissionQuestScript_Research : ScriptBase
    {
        /// <summary>
        /// Shared by every instance because they are static. Nothing here resets a flag once it is
        /// true, so each message is written at most once.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Dispose()
        {
        }

        /// <summary>
        /// Setting the flag first means repeated or concurrent-looking calls after the first skip
        /// straight past the write.
        /// </summary>
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.Error,
                    "Init called but method is not yet present.");
            }
        }

        /// <summary>
        /// The message takes the script name from ESMData.Scripts[0] plus the account username and
        /// id of the calling session. After that, every session's call is silent.
        /// </summary>
        public override void Run(
            Server76.Logic.NetworkHandling.AccountSession session,
            Server76.Logic.World.Classes.TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.Error,
                    "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                    ESMData.Scripts[0].Scriptname.ToString(),
                    session.AccountInfo.Username,
                    session.AccountInfo.Id.ToString());
            }
        }

        /// <summary>
        /// Formats the object's entity id as hex. It logs once independently of the session and
        /// actor overloads.
        /// </summary>
        public override void Run(
            Server76.Logic.World.Classes.TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.Error,
                    "Attempted to call {0} for object {1} but method is yet present.",
                    ESMData.Scripts[0].Scriptname.ToString(),
                    Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
            }
        }

        /// <summary>
        /// Reports the actor's entity id only; the tesObject argument is unused.
        /// </summary>
        public override void Run(
            Server76.Logic.World.Classes.Actor actor,
            Server76.Logic.World.Classes.TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Server76.Logic.Common.Logging.Write(
                    Server76.Logic.Common.LogLevel.Error,
                    "Attempted to call {0} for actor {1} but method is yet present.",
                    ESMData.Scripts[0].Scriptname.ToString(),
                    Server76.Common.TypeHelpers.ToHex(actor.EntityId));
            }
        }

        /// <summary>
        /// Passes the VMAD data and world-state service straight to ScriptBase.
        /// </summary>
        public V96_1_VaultMissionQuestScript_Research(
            Server76.Logic.ESM.SubSignatures.VMAD esmData,
            Server76.Logic.Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
