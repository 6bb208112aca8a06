/*
 * Registers one ESM quest script with ScriptBase, where every hook just logs. The first call to
 * Init, or to Run for a session, object or actor, writes a debug line naming the script and the
 * caller. After that, the hook's static flag makes it return at once. The constructor forwards its
 * arguments to the base class and Dispose has no work.
 */
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Actor = Server76.Logic.World.Classes.Actor;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using LogLevel = Server76.Logic.Common.LogLevel;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts {
    public class ff06_feed_questscript : ScriptBase {
        private static bool _stubLoggedInit;
        /// <summary>
        /// Checked and set at the top of the session hook. It is static, so one instance's call
        /// silences every other instance.
        /// </summary>
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        /// <summary>
        /// Uses ESMData.Scripts[0] and actor.EntityId, so both must exist on the first call;
        /// tesObject is ignored.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        /// <summary>
        /// No setup beyond what ScriptBase does.
        /// </summary>
        public ff06_feed_questscript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {

        }
    }
}
