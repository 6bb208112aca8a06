/*
 * Counts the consecutive hits an owner lands on the same target, writing the count into the actor
 * value whose id arrives in the event's second argument. Each (owner, listener host) pair
 * remembers its last target in a static map. A start or hit event on the same target increments
 * the stored count, and one on a different target resets it to 0. A finishing event zeroes the
 * value and forgets the target.
 */
using System.Collections.Concurrent;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class ModLegendaryConsecutiveHitsScript : ScriptBase
    {
        /// <summary>
        /// These codes are compared with eventType; any other value changes nothing.
        /// </summary>
        private const int StartingEvent = 1;
        private const int FinishingEvent = 2;
        private const int HitEvent = 3;
        private static readonly ConcurrentDictionary<(uint OwnerActorId, uint ListenerHostFormId), uint> lastTargets = new ConcurrentDictionary<(uint OwnerActorId, uint ListenerHostFormId), uint>();

        public override void OnLegendaryMagicEffectEvent(Actor owner, TesObject listenerHost, uint senderEffectId, Actor target, Actor caster, int eventType, uint eventArg1, uint eventArg2, uint eventArg3)
        {
            uint hitCountActorValue;

            // Only events caused by the owner itself and sent by the effect named in
            // MagicEffectEventSender are counted.
            if (owner == null || target == null || caster?.EntityId != owner.EntityId || senderEffectId != GetObjectProperty("MagicEffectEventSender"))
                return;

            // eventArg2 carries the actor value id; a value of 0 leaves nothing to write.
            hitCountActorValue = eventArg2;
            if (hitCountActorValue == 0)
                return;

            var key = (owner.EntityId, listenerHost.ReferenceFormID);

            if (eventType == StartingEvent || eventType == HitEvent)
            {
                float hitCount = 0f;
                // Example: hits on A, A, A write 0, 1, 2; a following hit on B writes 0 again and
                // makes B the remembered target.
                if (lastTargets.TryGetValue(key, out uint previousTargetId) && previousTargetId == target.EntityId)
                {
                    owner.TryGetDisplayValue(hitCountActorValue, out hitCount);
                    hitCount++;
                }

                // The flag argument is true for any nonzero count, and the short argument is the
                // count truncated.
                owner.SetActorValue(hitCountActorValue, hitCount, hitCount != 0f, 0f, 0f, 0f, (short)hitCount);
                lastTargets[key] = target.EntityId;
            }
            else if (eventType == FinishingEvent)
            {
                owner.SetActorValue(hitCountActorValue, 0f, false, 0f, 0f, 0f, 0);
                lastTargets.TryRemove(key, out _);
            }
        }

        public override void Dispose() { }
        public ModLegendaryConsecutiveHitsScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
