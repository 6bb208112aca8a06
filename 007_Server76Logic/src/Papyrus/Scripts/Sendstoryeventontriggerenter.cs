/*
 * Each actor that enters the trigger volume causes one story manager event, and the actor can only
 * cause another after leaving. The event keyword comes from the first nonzero of three property
 * names. When no keyword is found, or the actor's quest-completed value is already at least 1,
 * nothing is sent and the actor is forgotten, so a later entry tries again. Leaving the volume
 * clears the actor's record.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    // Sends a story manager event once per actor entering the trigger volume,
    // unless the quest-completed actor value is already set.
    public class Sendstoryeventontriggerenter : ScriptBase
    {
        /// <summary>
        /// Holds the entity ids of actors that have triggered the event and not yet left.
        /// </summary>
        private readonly HashSet<uint> firedActors = new();
        public Sendstoryeventontriggerenter(VMAD? esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // HashSet.Add returns false for an id already present, so a repeat entry without a
            // leave in between is ignored.
            if (actor == null || tesObject == null || !firedActors.Add(actor.EntityId))
                return;
            uint keyword = GetObjectProperty("MyStoryManagerKeyword");
            if (keyword == 0) keyword = GetObjectProperty("StoryManagerKeyword");
            if (keyword == 0) keyword = GetObjectProperty("QuestStartKeyword");
            uint completedAv = GetObjectProperty("QuestCompletedActorValue");
            if (keyword == 0 || completedAv != 0 &&
                actor.TryGetDisplayValue(completedAv, out float completed) && completed >= 1f)
            {
                // Removing the id undoes the Add above, so a skipped entry does not block a later
                // attempt.
                firedActors.Remove(actor.EntityId);
                return;
            }
            // The original form id is preferred, and the entity id is used only when that form id
            // is 0.
            uint hostEntity = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
            uint configuredRef = GetObjectProperty("akRef1");
            // The first object reference is akRef1 if it is set, otherwise the host. The second is
            // the host only when SendContainerAsRef2 is true; otherwise it is uint.MaxValue.
            worldStateService.StoryManager?.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = keyword,
                locationId = actor.LocationId,
                objectRefID1 = configuredRef != 0 ? configuredRef : hostEntity,
                objectRefID2 = GetBooleanProperty("SendContainerAsRef2") ? hostEntity : uint.MaxValue,
                Value1 = GetIntProperty("iValue1"),
                Value2 = GetIntProperty("iValue2")
            }, keyword);
            Logging.Write(LogLevel.DEBUG,
                "Sendstoryeventontriggerenter: actor {0} entered {1}, sent keyword {2}",
                actor.EntityId.ToHex(), hostEntity.ToHex(), keyword.ToHex());
        }

        public override void OnTriggerLeave(Actor actor, TesObject tesObject)
        {
            if (actor != null)
                firedActors.Remove(actor.EntityId);
        }
        public override void Dispose() { }
    }
}
