/*
 * Shifts each actor value listed in the ActorValuesToSet property by one step on the effect's
 * target when the effect starts. If ResetValuesOnEnd is set, it undoes that step when the effect
 * finishes. OnEffectStart records the list it applied for each (target, effect host) pair in a
 * static map shared by all instances. OnEffectFinish removes that record and applies the opposite
 * step, so each recorded start is reversed at most once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class ModActorValueOnSpellTargetScript : ScriptBase
    {
        /// <summary>
        /// Holds the exact list used at start, so finish reverses the same values that start
        /// changed.
        /// </summary>
        private static readonly ConcurrentDictionary<(uint TargetActorId, uint EffectHostFormId), uint[]> applied = new ConcurrentDictionary<(uint TargetActorId, uint EffectHostFormId), uint[]>();

        public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
        {
            uint[] actorValues;

            if (target == null || effectHost == null)
                return;

            actorValues = GetObjectArrayProperty("ActorValuesToSet").ToArray();
            if (actorValues.Length == 0)
                return;

            // With ResetValuesOnEnd set, a second start for the same pair before its finish is
            // ignored, so the step cannot stack. Without ResetValuesOnEnd, nothing is recorded and
            // finish leaves the values alone.
            if (GetBooleanProperty("ResetValuesOnEnd", false) && !applied.TryAdd((target.EntityId, effectHost.EntityId), actorValues))
                return;

            // NegativeMod set to true makes the step -1 instead of +1; finish uses the inverse
            // sign.
            float delta = GetBooleanProperty("NegativeMod", false) ? -1f : 1f;
            foreach (uint actorValue in actorValues)
                Modify(target, actorValue, delta);
        }

        public override void OnEffectFinish(Actor target, TesObject effectHost)
        {
            uint[] actorValues;

            if (target == null || effectHost == null || !GetBooleanProperty("ResetValuesOnEnd", false) || !applied.TryRemove((target.EntityId, effectHost.EntityId), out actorValues))
                return;

            float delta = GetBooleanProperty("NegativeMod", false) ? 1f : -1f;
            foreach (uint actorValue in actorValues)
                Modify(target, actorValue, delta);
        }

        private static void Modify(Actor target, uint actorValue, float delta)
        {
            float current;

            // An actor value id of 0 is skipped.
            if (actorValue == 0)
                return;

            // Example: a display value of 5 with a delta of -1 becomes 4. The short argument is
            // that same value clamped to -32768..32767 and then truncated.
            target.TryGetDisplayValue(actorValue, out current);
            float newValue = current + delta;
            target.SetActorValue(actorValue, newValue, newValue != 0f, 0f, 0f, 0f, (short)Math.Clamp(newValue, short.MinValue, short.MaxValue));
        }

        public override void Dispose() { }
        public ModActorValueOnSpellTargetScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
