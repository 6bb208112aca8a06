/*
 * Acts only through the object Run overload. When the scripted object is activated, it makes that
 * object passable for the interacting player, force-activates a fixed reference for the same
 * player, and marks two fixed references as open. Init and the other two Run overloads write a
 * Debug line on every call, with no once-only guard.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class W05_RE_FakeKeypadActivatorScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void Init()
        {
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
        }

        public override void Run(TesObject tesObject)
        {
            if (tesObject.IsActivated)
            {
                if (ESMData != null)
                {
                    // The collision change is queued only for the interacting actor's session, and
                    // EntityID names this object, so only that client stops colliding with it.
                    worldStateService.QueueService.Queue(tesObject.InteractingActor.Session, MessageTransformer.New<ClientSpecificCollisionChangeMsg>((item) => 
                    {
                        item.DisableCollision = true;
                        item.EntityID = tesObject.EntityId;
                    }), null);
                    // The same session receives the activation, whose target is a fixed entity id
                    // rather than this object.
                    worldStateService.StateActivators.ActivateRef(tesObject.InteractingActor.Session, new() 
                    {
                        forceActivation = true,
                        choiceIndex = 0xFF,
                        targetObjectEID = 0x568670
                    }, 0);
                    // Sets Open on the core snapshot component of two fixed objects looked up by
                    // entity id in the ObjectManager.
                    worldStateService.ObjectManager[0x566ACA].UpdateComponent<TESObjectREFRCoreSnapshotComponent>((item) => item.Open = true, false, false, null);
                    worldStateService.ObjectManager[0x566ACB].UpdateComponent<TESObjectREFRCoreSnapshotComponent>((item) => item.Open = true, false, false, null);
                }
                // Cleared whether or not ESMData was null, so one activation runs the sequence at
                // most once.
                tesObject.IsActivated = false;
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex());
        }

        public override void Dispose()
        {
        }
    }
}
