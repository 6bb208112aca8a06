/*
 * Overrides each ScriptBase entry point without touching game state. The only result is one debug
 * log line per entry point per process, because the guard flags are static.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Not yet implemented: each entry point logs its first call at debug level.
    /// </summary>
    public class CollectItemViaTopicInfoQuestScript : ScriptBase
    {
        /// <summary>
        /// These flags are never reset and are shared by all instances of the class.
        /// </summary>
        private static bool _stubLoggedInit;         private static bool _stubLoggedRun;         private static bool _stubLoggedRun2;         private static bool _stubLoggedRun3;
        /// <summary>
        /// The message carries no script or object name.
        /// </summary>
        public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); } }
        /// <summary>
        /// The first call reads ESMData.Scripts[0] and session.AccountInfo, so both must be present
        /// at that point.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) { if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id); } }
        /// <summary>
        /// tesObject has to be non-null on the first call for its EntityId.
        /// </summary>
        public override void Run(TesObject tesObject) { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex()); } }
        /// <summary>
        /// Logs the actor's id; tesObject is not read.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex()); } }
        /// <summary>
        /// Nothing to release.
        /// </summary>
        public override void Dispose() { }
        /// <summary>
        /// Adds no state; both arguments are passed straight to ScriptBase.
        /// </summary>
        public CollectItemViaTopicInfoQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
