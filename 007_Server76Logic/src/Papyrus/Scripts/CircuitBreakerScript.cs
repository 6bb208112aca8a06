/*
 * Two-position switch script: each activation by an actor with a session flips the breaker, writes
 * the new position to the object's synced script state, and forcibly activates the reference
 * linked under that position's keyword. The starting position comes from the OnPosition property,
 * read once either on spawn or on the first toggle. LockToOnPosition blocks switching off, and
 * DenyOnPosition blocks switching on and shows a message instead. Position is kept per script
 * instance, not per actor.
 */
using Server76.Common;
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CircuitBreakerScript : ScriptBase
    {
        /// <summary>
        /// Fallback link keywords, used when LinkCustom02 (for on) or LinkCustom03 (for off) gives
        /// zero.
        /// </summary>
        private const uint LinkCircuitBreakerOnTrigger = 0x002EC781;
        private const uint LinkCircuitBreakerOffTrigger = 0x002EC782;
        /// <summary>
        /// The synced state values written for the ON and OFF positions respectively.
        /// </summary>
        private const uint StateClosed = 1;
        private const uint StateOpening = 4;

        private bool onPosition;
        /// <summary>
        /// Guards the one-time read of OnPosition; both OnObjectSpawn and Toggle set it, so
        /// whichever runs first does the read.
        /// </summary>
        private bool initialized;

        public override void OnObjectSpawn(TesObject tesObject)
        {
            if (initialized)
                return;

            initialized = true;
            onPosition = GetBooleanProperty("OnPosition", false);
            SetVisualState(tesObject, onPosition ? StateClosed : StateOpening);
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Toggle(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Toggle(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Toggle(tesObject?.InteractingActor, tesObject);
        }

        private void Toggle(Actor actor, TesObject breaker)
        {
            if (actor?.Session == null || breaker == null || !breaker.IsActivated)
                return;
            // IsActivated is cleared before the lock and deny checks, so a refused toggle still
            // uses up the activation.
            breaker.IsActivated = false;

            if (!initialized)
            {
                initialized = true;
                onPosition = GetBooleanProperty("OnPosition", false);
            }

            // A breaker locked to the ON position cannot be switched off.
            if (onPosition && GetBooleanProperty("LockToOnPosition", false))
                return;

            // Example: with OnPosition false and DenyOnPosition true, the target is ON, which is
            // refused, so the breaker stays OFF and the message is shown.
            var targetPosition = !onPosition;

            if (targetPosition && GetBooleanProperty("DenyOnPosition", false))
            {
                ShowMessage(actor, GetObjectProperty("DenyOnPositionMessage"));
                return;
            }

            onPosition = targetPosition;
            SetVisualState(breaker, onPosition ? StateClosed : StateOpening);
            var keyword = GetObjectProperty(onPosition ? "LinkCustom02" : "LinkCustom03");

            // When the property gives 0, the constant keyword for the new position is used
            // instead.
            if (keyword == 0)
                keyword = onPosition ? LinkCircuitBreakerOnTrigger : LinkCircuitBreakerOffTrigger;

            ActivateLinked(actor, breaker, keyword);
            Logging.Write(Common.LogLevel.Trace, "CircuitBreakerScript: {0} switched {1}; activated link keyword {2}", breaker.EntityId.ToHex(), onPosition ? "ON" : "OFF", keyword.ToHex());
        }

        private void ActivateLinked(Actor actor, TesObject breaker, uint linkKeyword)
        {
            var breakerFormId = breaker.originalFormID != 0 ? breaker.originalFormID : breaker.EntityId;
            var breakerReference = worldStateService.DataService.Get<REFR>(breakerFormId);
            // Nothing happens if the keyword is zero, the breaker has no REFR record or linked
            // references, or the link is missing or zero.
            if (linkKeyword == 0 || breakerReference?.Linkedreferences == null || !breakerReference.Linkedreferences.TryGetValue(linkKeyword, out var linkedFormId) || linkedFormId == 0)
                return;

            // Maps the authored linked form ID to a live object in the actor's location; if none
            // is found, the form ID itself becomes the target.
            var linked = worldStateService.ObjectManager.GetByOriginalFormId(linkedFormId, actor.LocationId)?.EntityId
                ?? linkedFormId;

            // Linked references are activated forcibly so the switch always reaches them.
            worldStateService.StateActivators.ActivateRef(actor.Session, new RequestActivateRefMsg
            {
                targetObjectEID = linked,
                forceActivation = true,
                choiceIndex = 255
            }, breaker.EntityId);
        }

        private void ShowMessage(Actor actor, uint message)
        {
            if (message == 0)
                return;

            // The message box is queued only to the acting actor's session.
            worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
            {
                item.MessageFormID = message;
            }));
        }

        private void SetVisualState(TesObject breaker, uint state)
        {
            // If the object manager does not hold the breaker yet, it is tracked first, with zero
            // position and rotation.
            var entity = breaker == null ? null : worldStateService.ObjectManager[breaker.EntityId] ?? worldStateService.ObjectManager.TrackObject(breaker.EntityId, breaker.ResourceId, breaker.ReferenceFormID, false, new Vector3(), new Vector3(), 0, breaker.FormType, 1F);
            if (entity == null)
                return;

            entity.EnableComponent<ScriptObjectSnapshotComponent>();
            // The synced state list always holds exactly one value and replaces any previous list.
            var states = new List<uint> { state };
            entity.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            });
        }

        #region Disposal
        public override void Dispose()
        {

        }
        #endregion
        public CircuitBreakerScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
