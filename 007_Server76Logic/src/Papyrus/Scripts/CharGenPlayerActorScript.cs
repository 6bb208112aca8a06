/*
 * Stub script whose every entry point only writes a log line. Each of the four methods has its own
 * static flag, so each message is written at most once per process, however many instances or
 * calls there are. Dispose and the constructor do nothing beyond the base class.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CharGenPlayerActorScript : ScriptBase
    {
        /// <summary>
        /// Static, so the flags are shared by all instances; once any instance has logged, no other
        /// instance logs that message.
        /// </summary>
        static bool _stubLoggedInit;
        static bool _stubLoggedRun;
        static bool _stubLoggedRun2;
        static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.More, "Init called but method is not yet present."); }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // The flag is set before logging; the message names the script, the account username
            // and the account id.
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(
              LogLevel.More,
              "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                               ESMData.Scripts[0].Scriptname.ToString(),
                               session.AccountInfo.Username,
                               session.AccountInfo.Id.ToString()
            ); }
        }

        public override void Run(TesObject tesObject)
        {
            // Object-based calls log the script name and the object's hex entity id, once.
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(
                LogLevel.More,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex()
            ); }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // Actor-based calls log the actor's hex entity id, once.
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(
                Common.LogLevel.More,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex()
            ); }
        }

        public override void Dispose()
        {
           
        }

        public CharGenPlayerActorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
