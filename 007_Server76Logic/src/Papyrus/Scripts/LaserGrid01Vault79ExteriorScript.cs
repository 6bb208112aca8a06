/*
 * Only the object-triggered Run does work. When the object is activated and its interacting actor
 * has a session, it sends that session a message disabling collision for the object. It then sets
 * both gear door references open, tracking them first if needed, and asks the state-activator
 * service to activate the mech door for that session. The activation flag is cleared afterwards
 * either way. Init and the other two Run overloads log a Stub message on every call, since no
 * guard flag exists here.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using global::Server76.Common;
    using global::Server76.Logic.Common;
    using global::Server76.Logic.Common.FormIDRemapper.FormIndexLists;
    using global::Server76.Logic.Data.Snapshots;
    using global::Server76.Logic.Data.Snapshots.Components;
    using global::Server76.Logic.Data.Snapshots.Messages;
    using global::Server76.Logic.NetworkHandling;
    using global::Server76.Logic.ESM.Signatures;
    using global::Server76.Logic.ESM.SubSignatures;
    using global::Server76.Logic.Services.ServiceClasses;
    using global::Server76.Logic.World.Classes;
    using global::Server76.Common.Common;

    public class LaserGrid01Vault79ExteriorScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        private const uint MechSecretDoor = 0x5673C6;
        private static readonly uint[] GearDoors = [0x566ACA, 0x566ACB];

        public override void Init()
        {
            Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // Called when a play activated the object.
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            // Called when a script object execution requirment is satisified.
            if (!tesObject.IsActivated)
            {
                return;
            }

            // Without an interacting actor or session, none of the steps below run, but the
            // activation is still consumed at the end.
            var session = tesObject.InteractingActor?.Session;

            if (session is not null)
            {
                worldStateService.QueueService.Queue(session, MessageTransformer.New<ClientSpecificCollisionChangeMsg>(item =>
                {
                    item.DisableCollision = true;
                    item.EntityID = tesObject.EntityId;
                }));

                foreach (var doorFormId in GearDoors)
                {
                    // ObjectManager is indexed by the door's form ID; a null result means the door
                    // is not tracked yet.
                    var copyObj = worldStateService.ObjectManager[doorFormId];

                    if (copyObj == null)
                    {
                        var refr = worldStateService.DataService.Get<REFR>(doorFormId);
                        // A missing REFR record gives a base form of 0 instead of throwing.
                        var baseFormId = refr?.Reference ?? 0;
                        // The door is tracked with default values for both vector arguments and
                        // the REFR world-space signature.
                        copyObj = worldStateService.ObjectManager.TrackObject(
                            doorFormId,
                            worldStateService.DataService.GetResourceIDByFormID(doorFormId),
                            baseFormId,
                            false,
                            default(System.Numerics.Vector3),
                            default(System.Numerics.Vector3),
                            0,
                            WorldSpaceSignature.REFR);
                    }

                    // If tracking still returns null, the door is skipped and the loop moves on.
                    copyObj?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                    {
                        item.Open = true;
                    });
                }

                // The request is built here, not received from a client, then passed to
                // ActivateRef with the triggering session.
                var mechDoorMessage = new RequestActivateRefMsg
                {
                    forceActivation = true,
                    choiceIndex = 255,
                    targetObjectEID = MechSecretDoor
                };

                worldStateService.StateActivators.ActivateRef(session, mechDoorMessage);
            }

            // Reached whether or not a session existed, so every activation is handled once.
            tesObject.IsActivated = false;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // Called when an actor executed the object.
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose()
        {
        }
    }
}
