/*
 * Turns an activation of the host reference into one story-manager event carrying the configured
 * keyword. The three Run overloads each pick an actor: the session's active actor, the given
 * actor, or the object's interacting actor. All of them funnel into Send, which clears the
 * object's IsActivated flag before it checks the keyword. A flagged activation is therefore used
 * up even when no event goes out.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Sends the configured story-manager keyword once when the host reference is activated.
    /// </summary>
    public class DefaultRefOnActivateSendEvent(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void Run(AccountSession? session, TesObject tesObject)
            => Send(session?.ActiveActor, tesObject);

        public override void Run(Actor? actor, TesObject tesObject)
            => Send(actor, tesObject);

        public override void Run(TesObject tesObject)
            => Send(tesObject?.InteractingActor, tesObject);

        private void Send(Actor? actor, TesObject? target)
        {
            // An object not flagged as activated is ignored, and clearing the flag on the next
            // line stops a repeated call from firing twice for one activation.
            if (actor is null || target is null || !target.IsActivated) return;
            target.IsActivated = false;

            uint keywordFormId = GetObjectProperty("MyStoryManagerKeyword");
            // A zero keyword means the property is unset; a true StoryEventAlreadyHandled also
            // stops the send, after the flag has already been cleared.
            if (keywordFormId == 0 || StoryEventAlreadyHandled(actor)) return;

            // Prefers originalFormID and falls back to EntityId only when originalFormID is zero.
            uint objectFormId = target.originalFormID != 0 ? target.originalFormID : target.EntityId;
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = keywordFormId,
                objectRefID1 = objectFormId,
                Value1 = GetIntProperty("iValue1", 0)
            }, keywordFormId);
            Common.Logging.Write(Common.LogLevel.Debug, "DefaultRefOnActivateSendEvent: player {0} sent keyword {1} from {2}",
                Server76.Common.TypeHelpers.ToHex(actor.EntityId), Server76.Common.TypeHelpers.ToHex(keywordFormId), Server76.Common.TypeHelpers.ToHex(objectFormId));
        }

        public override void Dispose() { }
    }
}
