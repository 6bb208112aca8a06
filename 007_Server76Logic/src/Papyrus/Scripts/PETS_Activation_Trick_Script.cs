/*
 * Script for a VMAD record whose Init and Run overloads perform no game logic. Each writes one
 * Trace entry on its first call only and returns, so no world state changes. Dispose is empty and
 * the constructor forwards the record data and world state service to ScriptBase.
 */
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Classes = Server76.Logic.World.Classes;
using SubSignatures = Server76.Logic.ESM.SubSignatures;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class PETS_Activation_Trick_Script : ScriptBase
    {
        /// <summary>
        /// One static flag per method, shared by all instances of this class. Once a method has
        /// logged, it stays quiet for the remaining lifetime of the process.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Trace, "Init called but method is not yet present."); }
        }

        public override void Run(AccountSession session, Classes.TesObject tesObject)
        {
            // The log pairs the first ESMData.Scripts entry's name with the account's username and
            // id.
            if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString() }); }
        }

        public override void Run(Classes.TesObject tesObject)
        {
            if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for object {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex() }); }
        }

        public override void Run(Classes.Actor actor, Classes.TesObject tesObject)
        {
            // The actor's entity id is formatted as hex; tesObject is not used.
            if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for actor {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex() }); }
        }

        public override void Dispose() { }

        public PETS_Activation_Trick_Script(SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
