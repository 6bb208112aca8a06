/*
 * Backs the FSS02_Vigilant_EyebotVFXScript script with a class whose Init and three Run overloads
 * only write a single Stubbed-level log entry apiece and change no world state. Each method checks
 * and sets its own static flag before logging, so across all instances of this class each message
 * is written once per process.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.Papyrus.Scripts
{
    public class FSS02_Vigilant_EyebotVFXScript: ScriptBase
    {
                /// <summary>
                /// There is one flag per method rather than one per class, so Init logging once
                /// does not silence the Run overloads.
                /// </summary>
                private static bool _stubLoggedInit;
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Stubbed, "Init called but method is not yet present.");
            }
        }
        
        private static bool _stubLoggedRun;
            public override void Run(AccountSession? session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Uses ESMData.Scripts[0] for the name, which needs at least one script entry.
                // With a null session, the username and id arguments are both null rather than an
                // exception.
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session?.AccountInfo.Username, session?.AccountInfo.Id.ToString());
            }
        }
                private static bool _stubLoggedRun2;
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // tesObject is dereferenced here without a null check.
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }
                private static bool _stubLoggedRun3;
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }
        
        public override void Dispose()
        {
        }

        /// <summary>
        /// Passes both arguments unchanged to ScriptBase; nothing else is set up.
        /// </summary>
        public FSS02_Vigilant_EyebotVFXScript(VMAD esmData, WorldStateService worldStateService) 
            : base(esmData, worldStateService)
        {
        }
    }
}
