/*
 * Provides no effect handling. Init and the three Run overloads each log a Stub-level line the
 * first time they are called in the process and then return without doing anything.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CryoGrenadeFXScript : ScriptBase
    {
        /// <summary>
        /// Static flags shared by every instance of this class, one per entry point, so each
        /// message is written once per process.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;
        public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Stub, "Init called but method is not yet present."); } }
        /// <summary>
        /// The message takes the script name from the first attached script and the session's
        /// username and account id.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) { if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); } }
        /// <summary>
        /// The message gives the script name and the object's entity id in hex.
        /// </summary>
        public override void Run(TesObject tesObject) { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); } }
        /// <summary>
        /// The message gives the script name and the actor's entity id in hex.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); } }

        public CryoGrenadeFXScript(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public override void Dispose() { }
    }
}
