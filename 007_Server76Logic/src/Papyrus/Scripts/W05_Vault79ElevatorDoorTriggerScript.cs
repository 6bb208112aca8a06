/*
 * Opens every door linked to an elevator trigger by any of four routes: session activation, object
 * activation, a direct actor call, or entering the trigger volume. All four funnel into
 * OpenLinkedDoors. That helper reads the trigger's authored REFR and walks its linked references,
 * keeping those whose base form is a door. For each, it finds or starts tracking the live door in
 * the actor's location, marks it unlocked and open in its core snapshot, and asks the world
 * simulation to toggle it.
 */
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class W05_Vault79ElevatorDoorTriggerScript : ScriptBase
    {
        /// <summary>
        /// Overrides the contact volume with the footprint variant for this trigger.
        /// </summary>
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void Init()
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            OpenLinkedDoors(session?.ActiveActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            // Only a pending activation is handled. The flag is cleared after the doors open, so
            // the same activation is not processed again on the next call.
            if (tesObject?.IsActivated != true)
            {
                return;
            }

            OpenLinkedDoors(tesObject.InteractingActor, tesObject);
            tesObject.IsActivated = false;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            OpenLinkedDoors(actor, tesObject);
        }

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            OpenLinkedDoors(actor, tesObject);
        }

        private void OpenLinkedDoors(Actor actor, TesObject trigger)
        {
            if (actor == null || trigger == null)
            {
                return;
            }

            // A nonzero originalFormID is preferred as the REFR key; when it is 0, the object's
            // own EntityId is used instead.
            uint triggerReference = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId;
            ESM.Signatures.REFR triggerRefr = worldStateService.DataService.Get<ESM.Signatures.REFR>(triggerReference);
            if (triggerRefr?.Linkedreferences == null)
            {
                return;
            }

            // Zero entries are dropped and duplicates collapsed, so links {0, A, A, B} open A and
            // B once each.
            foreach (uint doorReference in triggerRefr.Linkedreferences.Values.Where(formId => formId != 0).Distinct())
            {
                ESM.Signatures.REFR doorRefr = worldStateService.DataService.Get<ESM.Signatures.REFR>(doorReference);
                if (doorRefr == null)
                {
                    continue;
                }

                var signature = worldStateService.DataService.GetSignatureByFormID(doorRefr.Reference);
                // Linked references may point at other objects; only those whose base record has
                // the DOOR signature are opened.
                if (signature?.Signature != Server76.Common.Common.WorldSpaceSignature.DOOR)
                {
                    continue;
                }

                // The copy tracked in the actor's location is preferred, then any object tracked
                // under that id.
                TesObject door = worldStateService.ObjectManager.GetByOriginalFormId(doorReference, actor.LocationId)
                                 ?? worldStateService.ObjectManager.TryGet(doorReference);
                if (door == null)
                {
                    // The linked door may not be tracked yet: materialise the authored
                    // reference only when this script drives it.
                    door = worldStateService.ObjectManager.TrackObject(
                        doorReference,
                        doorRefr.ResourceId,
                        doorRefr.Reference,
                        true,
                        Server76.Common.TypeHelpers.ToVector3(doorRefr.Rotation),
                        Server76.Common.TypeHelpers.ToVector3(doorRefr.Position),
                        actor.LocationId,
                        Server76.Common.Common.WorldSpaceSignature.DOOR,
                        doorRefr.Scale > 0 ? doorRefr.Scale : 1,
                        false,
                        false,
                        0L,
                        true);
                }
                if (door == null)
                {
                    continue;
                }

                // Enables the core snapshot component first, then sets it unlocked, at lock level
                // zero and open in a single update.
                door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
                door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
                {
                    state.Locked = false;
                    state.LockLevel = Server76.Common.Common.LockLevel.ZeroUnlocked;
                    state.Open = true;
                });
                // Besides the snapshot change, the world simulation is told to toggle the door,
                // using the triggering actor's location and cell rather than the door's.
                worldStateService.WorldSim.ToggleDoor(actor.LocationId, actor.CurrentCell, door.EntityId, door.Position, true);
            }
        }

        public override void Dispose()
        {
        }

        public W05_Vault79ElevatorDoorTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
