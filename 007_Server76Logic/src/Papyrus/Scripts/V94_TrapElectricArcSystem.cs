/*
 * Handles the script engine's calls for this trap. Contact is judged against the object's
 * footprint, and each actor entering it triggers one damage tick through TrapDamageHelper. Init
 * and both Run overloads only write a Debug log line, and they do so on every call because no
 * once-only flag guards them.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// V94_TrapElectricArcSystem - Auto-generated stub
    /// </summary>
    public class V94_TrapElectricArcSystem : ScriptBase
    {
        public V94_TrapElectricArcSystem(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        #region Property Fill

        public override void Init()
        {
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Unlike the once-only loggers, this writes on each call. Building the message reads
            // ESMData.Scripts[0] and session.AccountInfo each time.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        /// <summary>
        /// Tick receives the trap object and the script's ESM data, not the entering actor. The
        /// same literal arguments are passed on every entry.
        /// </summary>
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // Script-specific trigger behavior
            TrapDamageHelper.Tick(worldStateService, ESMData, tesObject, 1000.0, int.MaxValue, false, 0f, 0f, false, 0f);
        }

        /// <summary>
        /// This writes on every call and reads ESMData.Scripts[0] and actor.EntityId each time.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject)
        {
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }

        public override void Dispose()
        {
        }

        #endregion
    }
}
