/*
 * Placeholder Papyrus script with no game logic. Init and the Run overloads each log a single
 * warning the first time they are reached for this class, tracked by individual static flags. They
 * do nothing on later calls. Dispose is empty.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MTR05_FilingStatusNoteScript : ScriptBase
    {
        /// <summary>
        /// Static, therefore one set of four flags for the whole class: each entry point warns at
        /// most once across all instances while the process runs.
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
                Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");
            }
        }

        public override void Run(NetworkHandling.AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                    ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.",
                    ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // Names the script from the first entry of the attached script data and the actor
                // by its entity id in hex. Only the first call through this overload logs.
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.",
                    ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }
        public override void Dispose()
        {
        }

        public MTR05_FilingStatusNoteScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
