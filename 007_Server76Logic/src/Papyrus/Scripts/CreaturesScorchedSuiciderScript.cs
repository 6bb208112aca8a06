/*
 * Answers each entry point that ScriptBase exposes with a one-time debug message and no other
 * effect. A static flag per entry point is set before the first write, so later calls find it
 * already set and return.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CreaturesScorchedSuiciderScript : ScriptBase
    {
        static bool _stubLoggedInit; static bool _stubLoggedRun; static bool _stubLoggedRun2; static bool _stubLoggedRun3;
        public override void Init() { if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); } }

        public override void Run(AccountSession session, TesObject tesObject)
        { if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); } }

        /// <summary>
        /// The object's EntityId is logged in hex through ToHex. The script name is the Scriptname
        /// of the first VMAD script entry, so on the first call that list must hold at least one
        /// entry.
        /// </summary>
        public override void Run(TesObject tesObject)
        { if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); } }

        public override void Run(Actor actor, TesObject tesObject)
        { if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); } }

        public override void Dispose() { }
        /// <summary>
        /// Hands the VMAD record and the world state service straight to ScriptBase; this class
        /// adds no instance state of its own.
        /// </summary>
        public CreaturesScorchedSuiciderScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
