/*
 * Gives the FSS01_TrapQuest script a server-side class whose Init and three Run overloads do
 * nothing but write one Stubbed-level log entry each. Every method has its own static flag, so
 * each message appears at most once per process for this class, however many instances run.
 * Construction hands the VMAD data and world state service straight to ScriptBase.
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
    public class FSS01_TrapQuest: ScriptBase
    {
                /// <summary>
                /// Static, so every instance of this class shares it: the first Init call on any
                /// instance sets it, and later calls log nothing.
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
                // The name comes from the first entry of ESMData.Scripts, so that list must hold
                // at least one entry. The null-conditional operators let a null session log null
                // for both username and id instead of throwing.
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
                // Unlike the session overload, actor is dereferenced with no null check.
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }
        
        /// <summary>
        /// The class keeps no instance fields of its own, so there is nothing here to release.
        /// </summary>
        public override void Dispose()
        {
        }

        public FSS01_TrapQuest(VMAD esmData, WorldStateService worldStateService) 
            : base(esmData, worldStateService)
        {
        }
    }
}
