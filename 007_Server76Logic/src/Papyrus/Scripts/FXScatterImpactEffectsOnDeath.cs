/*
 * Supplies FXScatterImpactEffectsOnDeath as a ScriptBase class that only logs: Init and its three
 * Run overloads each write one Stubbed-level message and then return. Each has a static flag
 * shared by all instances, so a given message is written once per process.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class FXScatterImpactEffectsOnDeath : ScriptBase
    {
        /// <summary>
        /// Set on the first Init from any instance and never cleared.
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
                // ESMData.Scripts must contain at least one entry because index 0 is read. Null
                // session values pass through as null.
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session?.AccountInfo.Username, session?.AccountInfo.Id.ToString());
            }
        }
                private static bool _stubLoggedRun2;
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }
                private static bool _stubLoggedRun3;
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // actor has no null check. A null actor throws only on the first call, since the
                // flag is set above.
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }
        
        /// <summary>
        /// Nothing to release; the class holds no instance fields.
        /// </summary>
        public override void Dispose()
        {
        }

        public FXScatterImpactEffectsOnDeath(VMAD esmData, WorldStateService worldStateService) 
            : base(esmData, worldStateService)
        {
        }
    }
}
