/*
 * Script handler whose entry points do no game work: Init and each Run overload only write a
 * warning, at most once per process, because each guard flag is static and shared by every
 * instance of this class. Dispose releases nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class DefaultQuestOnAddPlayerSetActorValue : ScriptBase
    {

#pragma warning disable

        /// <summary>
        /// Passes the VMAD script data and world state to ScriptBase; the Run overloads later read
        /// the script name back through ESMData.
        /// </summary>
        public DefaultQuestOnAddPlayerSetActorValue(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

#pragma warning restore

        public override void Dispose()
        {
        }

        /// <summary>
        /// Set by the first Init call on any instance, so later calls from any instance log
        /// nothing.
        /// </summary>
        private static bool _stubLoggedInit;
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");
            }
        }

        private static bool _stubLoggedRun;
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Takes the name from the first entry of ESMData.Scripts and the account name and
                // id from the session, so these must exist when the warning is first written.
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        private static bool _stubLoggedRun2;
        /// <summary>
        /// Each overload has its own flag, so a warning from one overload does not silence the
        /// others.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        private static bool _stubLoggedRun3;
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

    }
}
