/*
 * Script stub that only logs. Init and the three Run overloads each emit a single Debug message on
 * their first invocation in the process, then return silently. The guard flags are static, so
 * every instance of this script shares them. Repeated activations across many objects therefore
 * produce one message per entry point in total.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EconomyScorchbeastRecipesScript : ScriptBase
    {
        /// <summary>
        /// These flags make each entry point log once per process. They are shared by all instances
        /// and never reset.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
            }
        }
        /// <summary>
        /// The message names the first ESM script entry and the calling account's name and id. All
        /// of them must be present.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }

        }
        /// <summary>
        /// On first call, writes the object's EntityId in hex.
        /// </summary>
        public override void Run(TesObject tesObject)//we should never need to see this executed
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }
        /// <summary>
        /// On first call, writes the actor's EntityId in hex.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject)//we should never need to see this executed
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }
        /// <summary>
        /// Nothing is allocated, so there is nothing to dispose.
        /// </summary>
        public override void Dispose() { }
        public EconomyScorchbeastRecipesScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
