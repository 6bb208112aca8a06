/*
 * Unlocks every door linked to the trigger when a session-bound actor enters its footprint. It
 * reads the trigger's placed reference, walks all of its linked references whatever their keyword,
 * and keeps those whose base form is a DOOR. For each one it finds or creates the live door object
 * and clears the lock in its REFR core snapshot component.
 */
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class DefaultUnlockDoorOnTriggerEnter : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public DefaultUnlockDoorOnTriggerEnter(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (actor?.IsSessionBound != true || tesObject == null)
            return;

        // The placed reference is looked up by originalFormID, falling back to EntityId when that
        // is 0.
        uint triggerFormId = tesObject.originalFormID != 0
            ? tesObject.originalFormID
            : tesObject.EntityId;
        var trigger = worldStateService.DataService.Get<REFR>(triggerFormId);
        if (trigger?.Linkedreferences == null)
            return;

        // Zero ids are dropped, and Distinct keeps a door linked under several keywords from being
        // handled twice.
        foreach (uint linkedFormId in trigger.Linkedreferences.Values.Where(id => id != 0).Distinct())
        {
            var linked = worldStateService.DataService.Get<REFR>(linkedFormId);
            if (linked == null || worldStateService.DataService.GetSignatureByFormID(linked.Reference)?.Signature != WorldSpaceSignature.DOOR)
                continue;

            // Looks first for a live object with this original form id in the actor's location,
            // then for one found by the id alone.
            TesObject door = worldStateService.ObjectManager.GetByOriginalFormId(linkedFormId, actor.LocationId) ??
                worldStateService.ObjectManager.TryGet(linkedFormId);
            if (door == null)
            {
                // A door that is not yet live is registered from its REFR data in the actor's
                // location. A scale of 0 or less becomes 1.
                float scale = linked.Scale > 0 ? linked.Scale : 1f;
                door = worldStateService.ObjectManager.TrackObject(
                    linkedFormId,
                    linked.ResourceId,
                    linked.Reference,
                    true,
                    linked.Rotation.ToVector3(),
                    linked.Position.ToVector3(),
                    actor.LocationId,
                    WorldSpaceSignature.DOOR,
                    scale,
                    false,
                    false,
                    0,
                    true);
            }

            if (door == null)
                continue;
            // The component is enabled before Locked and LockLevel are cleared in the snapshot.
            // The TesObject's own IsLocked and LockLevel are not set here.
            door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
            {
                state.Locked = false;
                state.LockLevel = 0;
            });
        }
    }

    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Dispose() { }
}
