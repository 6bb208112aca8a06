/*
 * Does no game work: Init and each of the three Run overloads only write a warning, and only on
 * their first call. Each of those four entry points has its own static flag, so its warning
 * appears once for the whole class rather than once per instance. Dispose does nothing.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class PlayerTutorialScript : ScriptBase
    {
        /// <summary>
        /// These flags are never reset. Each is set before its Logging.Write call, so a call whose
        /// message throws while being built still counts as logged.
        /// </summary>
        private static bool _stubLoggedInit = false;
        private static bool _stubLoggedRun = false;
        private static bool _stubLoggedRun2 = false;
        private static bool _stubLoggedRun3 = false;

        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Warning, "Init called but method is not yet present."); }
        }

        /// <summary>
        /// Only the first call builds the message, which reads ESMData.Scripts[0] and
        /// session.AccountInfo. Later calls return at once without touching either.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",ESMData.Scripts[0].Scriptname.ToString(),session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
        }

        public override void Dispose()
        {
        }

        public PlayerTutorialScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
