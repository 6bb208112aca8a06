/*
 * Activation sound: OnObjectSpawn can block activation when bBlockActivationOnLoad is set. Each
 * Run overload resolves an actor and calls TriggerSound, which consumes the activation, tests a
 * keyword or actor-value predicate and picks ActiveSoundToTrigger or InactiveSoundToTrigger from
 * the result. The chosen form is mapped to a SoundDescriptors member and a PlaySoundMsg is queued
 * for everyone within BroadcastRange of the object.
 */
using System;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// TriggerSoundOnActivateScript: activating the object checks a player
    /// keyword / actor-value predicate and triggers a sound — active or
    /// inactive per the result.
    /// </summary>
    public class TriggerSoundOnActivate : ScriptBase
    {
        /// <summary>
        /// Radius passed to QueueAllInRange around the object's position.
        /// </summary>
        private const float BroadcastRange = 4096f;

        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (tesObject != null && this.GetBooleanProperty("bBlockActivationOnLoad", false))
            {
                // Only turns activation off; nothing in this class turns it back on.
                tesObject.CanActivate = false;
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            this.TriggerSound(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            this.TriggerSound(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            this.TriggerSound(tesObject?.InteractingActor, tesObject);
        }

        private void TriggerSound(Actor actor, TesObject tesObject)
        {
            // IsActivated is cleared below even when no sound ends up configured, so the
            // activation is consumed either way.
            if (tesObject == null || !tesObject.IsActivated || this.ESMData == null || actor == null)
            {
                return;
            }

            tesObject.IsActivated = false;

            var keywordProp = this.GetObjectProperty("ValidPlayerKeyword", 0);
            var actorValueProp = this.GetObjectProperty("ValidPlayerActorValue", 0);
            var targetValue = this.GetIntProperty("iTargetActorValue", 0);

            // && binds tighter than ||: the predicate holds when neither test is configured,
            // otherwise either test suffices. Example: no keyword, an actor value set and
            // iTargetActorValue 5, then a display value of 5 passes and 4 plays the inactive
            // sound.
            var predicateMet = keywordProp == 0 && actorValueProp == 0
                || (keywordProp != 0 && actor.HasKeyword(keywordProp.ToHex()))
                || (actorValueProp != 0
                    && actor.TryGetDisplayValue(actorValueProp, out var value)
                    && value >= targetValue);

            var soundProp = predicateMet
                ? this.GetObjectProperty("ActiveSoundToTrigger", 0)
                : this.GetObjectProperty("InactiveSoundToTrigger", 0);

            // The enum name is SNDR_ plus the form id as eight uppercase hex digits; a form with
            // no matching member plays nothing and logs nothing.
            if (soundProp == 0
                || !Enum.TryParse($"SNDR_{soundProp:X8}", out Server76.Logic.Common.FormIDRemapper.FormIndexLists.SoundDescriptors sound))
            {
                return;
            }

            // Sent from the object's own position to everyone within BroadcastRange, with the
            // object's id as the sound source.
            this.worldStateService.QueueAllInRange(
                tesObject.Position,
                BroadcastRange,
                MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    item.FormID = sound;
                    item.SourceEntityID = tesObject.EntityId;
                }),
                null,
                tesObject.EntityId);

            Logging.Write(
                LogLevel.INFO,
                "TriggerSoundOnActivate: {0} played {1} sound {2} for {3}",
                tesObject.EntityId.ToHex(),
                predicateMet ? "active" : "inactive",
                soundProp.ToHex(),
                actor.EntityId.ToHex());
        }

        public override void Dispose()
        {
        }

        public TriggerSoundOnActivate(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {

        }
    }
}
