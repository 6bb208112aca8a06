/*
 * Turns an activation of the attached object into a story-manager event. Each Run overload finds
 * the acting actor (the session's active actor, the given actor, or the object's interacting
 * actor) and hands it to Send. Send requires the object's activation flag, clears it, and invokes
 * the event keyed by the StoryEvent property.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class WorkshopSendEventOnActivateScript : ScriptBase
    {
        public WorkshopSendEventOnActivateScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Send(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Send(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Send(tesObject?.InteractingActor, tesObject);
        }

        private void Send(Actor actor, TesObject source)
        {
            // A null actor, a null source, an object not flagged as activated, or no story manager
            // ends the call with nothing sent.
            if (actor == null || source == null || !source.IsActivated || worldStateService.StoryManager == null)
                return;

            // Cleared before the property check, so each activation is consumed once, even when no
            // event is configured.
            source.IsActivated = false;
            uint storyEvent = GetObjectProperty("StoryEvent");
            if (storyEvent == 0u)
                return;

            // Prefers originalFormID and falls back to the entity id when it is zero; the location
            // likewise falls back to the actor's when the object's is zero.
            uint activatedId = source.originalFormID != 0u ? source.originalFormID : source.EntityId;
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = storyEvent,
                locationId = source.LocationId != 0u ? source.LocationId : actor.LocationId,
                objectRefID1 = activatedId,
            }, storyEvent);

            Logging.Write(LogLevel.Warning,
                @"WorkshopSendEventOnActivateScript: {0} activated {1}; sent StoryEvent {2}.", Server76.Common.TypeHelpers.ToHex(actor.EntityId), Server76.Common.TypeHelpers.ToHex(activatedId), Server76.Common.TypeHelpers.ToHex(storyEvent));
        }

        public override void Dispose()
        {
            // no-op
        }
    }
}
