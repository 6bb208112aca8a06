/*
 * Holds the server-side class for FSS02_Vigilant_QuestScript, whose Init and Run overloads log one
 * Stubbed-level message each and otherwise return at once. The static flags are per class and per
 * method, so a message appears the first time any instance reaches that method and never again
 * while the process runs.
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
    public class FSS02_Vigilant_QuestScript: ScriptBase
    {
                /// <summary>
                /// Static field: setting it from one instance also suppresses the Init message for
                /// every other instance.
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
                // The first entry of ESMData.Scripts supplies the script name, so an empty list
                // would throw here. A null session yields a null username and id rather than
                // failing.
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
                // Both actor and tesObject are passed in, but only the actor's EntityId appears in
                // the message.
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }
        
        /// <summary>
        /// Empty because the class owns no instance state.
        /// </summary>
        public override void Dispose()
        {
        }

        public FSS02_Vigilant_QuestScript(VMAD esmData, WorldStateService worldStateService) 
            : base(esmData, worldStateService)
        {
        }
    }
}
