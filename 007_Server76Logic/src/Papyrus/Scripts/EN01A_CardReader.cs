/*
 * Handles activation of a card reader. Each of the three Run overloads picks an actor from its
 * arguments and forwards to Activate. Activate consumes the reader's activation flag and checks
 * the IDCard property against the actor's inventory. It then either plays the failure sound or
 * activates the linked reference through ActivateLinked. After a successful activation, a timer
 * repeats the same linked activation after the configured delay. The per-instance busy field stops
 * any new activation from starting while that timer is pending.
 */
using System;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// EN01A_CardReader checks that the activating player holds the IDCard,
    /// activates the reference linked under myLinkedRefToActivate, and
    /// activates it again after iDoorOpenTimerLength seconds. The card is
    /// not consumed.
    /// </summary>
    public class EN01A_CardReader : ScriptBase
    {
        /// <summary>
        /// Set once the first linked activation succeeds and cleared at the start of the timer
        /// callback, even when that callback then skips the second activation. While it is set,
        /// Activate returns before clearing the reader's IsActivated flag.
        /// </summary>
        bool busy;

        public EN01A_CardReader(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Activate(session?.ActiveActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Activate(tesObject?.InteractingActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Activate(actor, tesObject);
        }

        /// <summary>
        /// The guards run in order, and a missing session or reader, an unset activation flag or
        /// the busy state each return without side effects. Math.Max raises the delay to at least 1
        /// second, so a configured 0 or -5 still waits 1 second.
        /// </summary>
        void Activate(Actor actor, TesObject reader)
        {
            if (actor?.Session == null || reader == null ||
                !reader.IsActivated || this.busy)
            {
                return;
            }

            // Clearing the flag before the card check consumes the activation even when the card
            // is missing, so a denied attempt needs a fresh activation.
            reader.IsActivated = false;

            // A zero property value skips the card check entirely. A null inventory or an absent
            // item counts as zero cards.
            uint requiredCard = GetObjectProperty("IDCard");
            if (requiredCard != 0 && (actor.Inventory?.GetItem(requiredCard)?.Count ?? 0) == 0)
            {
                // Card missing: deny with the reader's failure sound.
                this.PlayFailureSound(reader);
                return;
            }

            if (!this.ActivateLinked(actor, reader))
            {
                // Nothing linked to activate; do not start the busy timer.
                return;
            }

            this.busy = true;
            double delaySeconds = Math.Max(1, GetIntProperty("iDoorOpenTimerLength", 30));

            // The closure captures actor and reader. The second activation therefore uses the same
            // actor, with that actor's LocationId as it stands when the timer fires.
            worldStateService.TimerService.CreateTimer(delaySeconds, _ =>
            {
                this.busy = false;

                // Skip the second activation if the reader was removed or
                // disabled in the meantime.
                if (reader.Deleted || reader.Disabled)
                    return;

                this.ActivateLinked(actor, reader);
            });
        }

        /// <summary>
        /// Returns false without sending anything when the property is zero, the reader's REFR
        /// record or its Linkedreferences map is missing, or the map holds zero for that key. The
        /// reader's record is found by originalFormID when set, otherwise by EntityId. The target
        /// FormID is mapped to a live object in the actor's location; if none is found, the raw
        /// FormID is sent as the entity id.
        /// </summary>
        bool ActivateLinked(Actor actor, TesObject reader)
        {
            uint parentKey = GetObjectProperty("myLinkedRefToActivate");
            uint readerKey = reader.originalFormID != 0 ? reader.originalFormID : reader.EntityId;
            var readerRef = worldStateService.DataService.Get<ESM.Signatures.REFR>(readerKey);

            // The linked reference is looked up by FormID, not by the reader's
            // current location.
            if (parentKey == 0 || (readerRef?.Linkedreferences == null ||
                                   !readerRef.Linkedreferences.TryGetValue(parentKey, out var parentTarget) ||
                                   parentTarget == 0))
            {
                return false;
            }

            var linkedParent = worldStateService.ObjectManager.GetByOriginalFormId(parentTarget, actor.LocationId);
            uint parentEntityId = linkedParent?.EntityId ?? parentTarget;
            // Sent through the actor's session with forceActivation set, and with the reader's
            // EntityId as the last argument.
            worldStateService.StateActivators.ActivateRef(actor.Session,
                new RequestActivateRefMsg
                {
                    forceActivation = true,
                    // No menu choice selected.
                    choiceIndex = 0xFF,
                    targetObjectEID = parentEntityId
                },
                reader.EntityId);
            return true;
        }

        /// <summary>
        /// Plays only if the FormID, written as eight uppercase hex digits after SNDR_ (0x1A2B
        /// gives SNDR_00001A2B), parses as a SoundDescriptors member. The message goes to clients
        /// within 4096 units of the reader.
        /// </summary>
        void PlayFailureSound(TesObject reader)
        {
            uint sound = GetObjectProperty("NeedsCardFailureSound");
            if (sound != 0 &&
                Enum.TryParse($"SNDR_{sound:X8}", out SoundDescriptors descriptor))
            {
                worldStateService.QueueAllInRange(
                    reader.Position,
                    4096,
                    MessageTransformer.New<PlaySoundMsg>(item =>
                    {
                        item.FormID = descriptor;
                        item.SourceEntityID = reader.EntityId;
                    }),
                    requireEntityBase: reader.EntityId);
            }
        }

        public override void Dispose()
        {
        }
    }
}
