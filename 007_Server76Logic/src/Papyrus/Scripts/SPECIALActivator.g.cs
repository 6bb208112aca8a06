// WARNING: This file is auto-generated.
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class SPECIALActivator : AuthoredTriggerScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (session?.ActiveActor != null) Run(session.ActiveActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {TypeHelpers.ToHex((uint)tesObject.EntityId)} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            uint blockingActorValue = GetObjectProperty("BlockingActorValue");
            if (blockingActorValue != 0 && ActorValue(actor, "BlockingActorValue") > 0f)
            {
                ShowMessage(actor, "SPECIALFailureMessage");
                return;
            }

            uint specialActorValue = GetObjectProperty("SpecialActorValue");
            if (specialActorValue != 0)
            {
                actor.SetActorValue(
                    specialActorValue,
                    GetIntProperty("iSpecialRank", 1));
            }

            ShowMessage(actor, "SPECIALTestInitialMessage");
            SendStoryEvent(actor, tesObject, "QuestToStart");
        }

        public override void Dispose() { }

        #region Constructor
        public SPECIALActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
        #endregion

        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;
    }
}
