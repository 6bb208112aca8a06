/*
 * Connects a script record from the game data to entry points that do no game work. Init and the
 * three Run overloads each write one warning the first time they are reached in the process, then
 * return at once on every later call. Dispose does nothing.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts
{
    public class HunterHuntedTerminalScript : ScriptBase
    {
        /// <summary>
        /// These flags are static, so every instance of the class shares them. Once any instance
        /// logs from an entry point, that entry point is silent on all instances.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (_stubLoggedInit)
                return;
            _stubLoggedInit = true;
            Logging.Write(LogLevel.WARNING, "Init called but method is not yet present.");
        }
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun)
                return;
            _stubLoggedRun = true;
            // The script name comes from the first VMAD script entry. The session and its
            // AccountInfo must be non-null, or this line throws.
            Logging.Write(LogLevel.WARNING, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2)
                return;
            _stubLoggedRun2 = true;
            // Identifies the object by its entity id in hex, so tesObject must not be null.
            Logging.Write(LogLevel.WARNING, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3)
                return;
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.WARNING, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
        public override void Dispose() { }
        public HunterHuntedTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
