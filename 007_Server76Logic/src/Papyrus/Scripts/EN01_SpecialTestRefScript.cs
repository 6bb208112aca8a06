/*
 * Handles activation of a trigger reference by a player actor. Both the session overload and the
 * actor overload of Run lead to Test. Test consumes the activation flag and refuses when a
 * blocking actor value is set. Otherwise it can raise a configured actor value to a starting rank,
 * then shows a message and starts a player quest. The object-only Run and Init only write a debug
 * log entry, once per process.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN01_SpecialTestRefScript : AuthoredTriggerScriptBase
    {
        /// <summary>
        /// Static flags are shared by every instance, so each log message appears only on the first
        /// call in the process.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (_stubLoggedInit)
                return;
            _stubLoggedInit = true;

            Logging.Write(LogLevel.DebugFull, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A null session or a session with no active actor reaches Test as a null actor, and
            // Test then returns without acting.
            Test(session?.ActiveActor, tesObject);
        }
        
        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2)
                return;
            _stubLoggedRun2 = true;

            Logging.Write(LogLevel.DebugFull, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Test(actor, tesObject);
        }

        private void Test(Actor actor, TesObject activator)
        {
            // Returns unless the object is currently flagged as activated, so only a real
            // activation is processed.
            if (actor?.Session == null || activator == null || !activator.IsActivated)
                return;
            // The flag is cleared before any check, so one activation is handled once, even when
            // the blocking branch below rejects it.
            activator.IsActivated = false;

            // Any positive blocking value shows the failure message and stops before any actor
            // value is set or the quest is started.
            if (ActorValue(actor, "BlockingActorValue") > 0f)
            {
                ShowMessage(actor, "SPECIALFailureMessage");
                return;
            }

            uint specialActorValue = GetObjectProperty("SpecialActorValue");
            // The rank is at least 1: a missing property gives the default 1, and a value of 0 or
            // -5 also becomes 1.
            int startingRank = Math.Max(1, GetIntProperty("iSpecialRank", 1));
            // A property that resolves to 0 skips only the actor value change; the message and the
            // quest still follow.
            if (specialActorValue != 0)
                actor.SetActorValue(specialActorValue, startingRank, true, 0f, 0f, 0f, (short)Math.Min(startingRank, short.MaxValue));

            ShowMessage(actor, "SPECIALTestInitialMessage");
            StartPlayerQuest(actor, activator, "EN01_MQ_Bunker_Master");
        }

        public override void Dispose()
        {
        }

        public EN01_SpecialTestRefScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
