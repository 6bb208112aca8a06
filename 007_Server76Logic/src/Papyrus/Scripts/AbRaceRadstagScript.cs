/*
 * Sets the target actor's Confidence actor value from script properties. It writes
 * defaultConfidence when the effect starts, and 2 when a hit finds the target at or below a health
 * threshold. Both paths go through SetConfidence, which reads the Confidence property on each call
 * to find the actor value form. Init and the three Run overloads only write a warning, once each,
 * guarded by static flags shared by all instances.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 entity script implementation for AbRaceRadstagScript.
    /// Original script: rest_scripts/scripts/systemscripts/abraceradstagscript.psc
    /// </summary>
    public class AbRaceRadstagScript : AuthoredTriggerScriptBase
    {
        /// <summary>
        /// One static flag per logging entry point, shared by all instances, so each of those
        /// warnings appears at most once per process.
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
                Logging.Write(LogLevel.WARNING, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.WARNING, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.WARNING, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
            }
        }
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.WARNING, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
            }
        }
        public override void OnEffectStart(Actor target, TesObject host, Actor caster, Single magnitude, UInt32 duration)
        {
            // If there is no defaultConfidence property, the value written is 0.
            SetConfidence(target, GetIntProperty("defaultConfidence", 0));
        }
        public override void OnHit(Actor target, TesObject host, Actor attacker, UInt32 sourceFormId, Boolean isMeleeHit, Boolean wasBlocked)
        {
            // A threshold of 0 or below turns the check off, and that includes the case where the
            // property is absent.
            Single threshold = GetFloatProperty("fAttackBelowHPpercent", 0.0f);
            // The threshold is multiplied by 100 before the comparison. For example, 0.25 becomes
            // 25, so Confidence is set to 2 once GetHealthPercentage returns 25 or less.
            if (target != null && threshold > 0.0f && target.GetHealthPercentage() <= threshold * 100.0f)
            {
                SetConfidence(target, 2);
            }
        }
        private void SetConfidence(Actor target, Int32 value)
        {
            // A Confidence property of 0 means no actor value form is named, and nothing is
            // written.
            UInt32 actorValueId = GetObjectProperty("Confidence");
            if (target != null && actorValueId != 0)
            {
                // The same number is passed as the value and, cast unchecked to Int16, as the last
                // argument. The third argument is true for every value except 0.
                target.SetActorValue(actorValueId, value, value != 0, 0f, 0f, 0f, unchecked((Int16)value));
            }
        }
        public override void Dispose()
        {
        }

        public AbRaceRadstagScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
