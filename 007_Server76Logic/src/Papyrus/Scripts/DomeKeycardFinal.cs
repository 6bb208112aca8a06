/*
 * Accepts every script entry point for this object type and only writes warnings, each at most
 * once per process. Four static flags, one per entry point, are shared by all instances, so after
 * the first call of a given entry point by any instance, later calls of it write nothing. No world
 * state is read or changed.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using static Server76.Common.TypeHelpers;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts
{
    public class DomeKeycardFinal : ScriptBase
    {
        /// <summary>
        /// Set on first use and never reset, so each warning appears once per process rather than
        /// once per instance.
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
                Logging.Write(LogLevel.Warning, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The message reads the first script entry's name and the session's account
                // details.
                Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // The object's entity ID is written in hexadecimal.
                Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {TypeHelpers.ToHex(tesObject.EntityId)} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {TypeHelpers.ToHex(actor.EntityId)} but method is yet present.");
            }
        }

        public override void Dispose() { }

        public DomeKeycardFinal(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
