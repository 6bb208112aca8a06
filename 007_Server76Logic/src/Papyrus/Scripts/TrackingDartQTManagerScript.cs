/*
 * Stands in for an unimplemented script: Init and each of the three Run overloads write a warning
 * on first use and then do nothing, and Dispose holds nothing to release.
 */
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Placeholder script: logs once at first Init/Run so the missing implementation is detectable.
    /// </summary>
    public class TrackingDartQTManagerScript : ScriptBase
    {
        /// <summary>
        /// Static, so shared across all instances of this class; each entry point has its own flag,
        /// set on its first call and never reset, so later calls to that entry point skip logging.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;
        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Warn, "Init called but method is not yet present."); }
        }
        public override void Run(AccountSession session, TesObject tesObject)
        {
            // The script name is read from the first entry in the VMAD script list; the account's
            // username and id identify the peer.
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            // Logs the actor's entity id in hex.
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
        }
        public override void Dispose()
        {
        }

        /// <summary>
        /// Hands the VMAD data and world state service to the base class unchanged.
        /// </summary>
        public TrackingDartQTManagerScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
