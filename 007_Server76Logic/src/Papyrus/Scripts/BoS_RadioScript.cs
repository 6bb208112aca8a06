/*
 * Holds a script class whose Init and three Run overloads each write a single warning the first
 * time they run and otherwise leave all state unchanged; Dispose releases nothing. The Run
 * overloads take the script name from the first entry of ESMData.Scripts. They describe the caller
 * by account name and id, or by the object's or actor's entity id in hex.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using Server76.Logic.Common;
    using Server76.Logic.ESM.SubSignatures;
    using Server76.Logic.NetworkHandling;
    using Server76.Logic.Services.ServiceClasses;
    using Server76.Logic.World.Classes;

    using Server76.Common;

    using static Server76.Common.TypeHelpers;

    public class BoS_RadioScript : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Warning, "Init called but method is not yet present."); }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Warning, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Warning, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)); }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Warning, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId)); }
        }

        public override void Dispose()
        {
        }

        public BoS_RadioScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// The flags are static, so every instance of this class shares them. Each entry point
        /// therefore logs its warning once per process, not once per object.
        /// </summary>
        static bool _stubLoggedInit;
        static bool _stubLoggedRun;
        static bool _stubLoggedRun2;
        static bool _stubLoggedRun3;
    }
}
