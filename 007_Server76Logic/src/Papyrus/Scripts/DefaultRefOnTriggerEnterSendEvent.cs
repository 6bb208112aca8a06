/*
 * Sends the configured story keyword when an actor enters the host trigger, at most once per actor
 * for each stay. OnTriggerEnter marks the actor in firedActors before sending, and OnTriggerLeave
 * clears that mark. Entering, leaving and re-entering therefore fires again. The Run overloads do
 * nothing, so only trigger events drive this script.
 */
using System.Collections.Generic;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Converts a trigger reference's OnTriggerEnter event into the configured story
    /// manager keyword, once per actor until that actor leaves the trigger.
    /// </summary>
    public class DefaultRefOnTriggerEnterSendEvent(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Entity IDs of actors currently counted as inside and already fired for.
        /// </summary>
        private readonly HashSet<uint> firedActors = [];

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // Add fails for an actor already marked, which stops repeat sends while they stay in
            // the trigger.
            if (actor is null || tesObject is null || !firedActors.Add(actor.EntityId))
                return;

            uint keywordFormId = GetObjectProperty("MyStoryManagerKeyword");
            if (keywordFormId == 0 || StoryEventAlreadyHandled(actor))
            {
                // The mark is undone when nothing is sent, so a later enter event for the same
                // actor is evaluated again rather than ignored.
                firedActors.Remove(actor.EntityId);
                return;
            }

            uint objectFormId = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = keywordFormId,
                objectRefID1 = objectFormId,
                Value1 = GetIntProperty("iValue1", 0)
            }, keywordFormId);
            Common.Logging.Write(Common.LogLevel.Trace, "DefaultRefOnTriggerEnterSendEvent: player {0} entered {1}, keyword {2}",
                Server76.Common.TypeHelpers.ToHex(actor.EntityId), Server76.Common.TypeHelpers.ToHex(objectFormId), Server76.Common.TypeHelpers.ToHex(keywordFormId));
        }

        public override void OnTriggerLeave(Actor actor, TesObject tesObject)
        {
            // The mark is removed whether or not an event was sent; removing an ID that is absent
            // has no effect.
            if (actor is not null) firedActors.Remove(actor.EntityId);
        }

        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
    }
}
