/*
 * Registers this quest script under ScriptBase with callbacks that perform no quest logic. Init
 * and every Run overload write one warning on their first call across the whole process and are
 * silent afterwards. This is tracked by four static flags. The constructor and the empty Dispose
 * add nothing beyond the base class.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class W05_MQR_202P_QuestScript : ScriptBase
    {
        /// <summary>
        /// The four flags are static, so every instance of this quest script shares them. They are
        /// not reset by Dispose or by creating a new instance.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            // The assignment comes before Logging.Write. A failure while logging still leaves the
            // flag set, and Init returns without further work either way.
            if (!_stubLoggedInit) { _stubLoggedInit = true;
                Logging.Write(LogLevel.Warning, "Init called but method is not yet present."); }
            return;
        }
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun) { _stubLoggedRun = true;
            Logging.Write(LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true;
                // The hex entity id comes from TypeHelpers.ToHex(tesObject.EntityId). The script
                // name is taken from the first VMAD script entry, on the first call only.
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)); }
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId)); }
        }
        public override void Dispose()
        {
            
        }
        public W05_MQR_202P_QuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
