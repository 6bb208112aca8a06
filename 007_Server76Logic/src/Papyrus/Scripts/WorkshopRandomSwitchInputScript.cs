/*
 * Gives this script type an Init and three Run overloads whose only effect is a warning logged the
 * first time each is reached; nothing in the world changes and Dispose frees nothing. Because the
 * flags are static, the first warning per entry point covers all instances of the class.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class WorkshopRandomSwitchInputScript : ScriptBase
    {
        /// <summary>
        /// Flips to true on the first Init call and is never cleared, so later Init calls return
        /// silently.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public WorkshopRandomSwitchInputScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;

                Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;

                // The first call reads the first script entry's name and the session's
                // AccountInfo, so a session without account info would fail here; later calls skip
                // this line.
                Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;

                // Each of the object and actor overloads has its own flag and logs the entity id
                // in hex only once.
                Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;

                Common.Logging.Write(Common.LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(actor.EntityId));
            }
        }

        public override void Dispose()
        {
            // no-op
        }
    }
}
