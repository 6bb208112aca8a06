/*
 * Unlocks the object linked from an activated reference without opening it. All three Run
 * overloads ignore their actor and call UnlockLinked. That method consumes the activation, follows
 * the key-0 link of the source's placed reference and resolves the target through ResolveTarget.
 * It then clears Locked and LockLevel on both the TesObject and its REFR core snapshot component.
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

public class Defaultunlocklinkonactivate : ScriptBase
{
    public Defaultunlocklinkonactivate(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }


    public override void Run(AccountSession session, TesObject tesObject)
    {
        UnlockLinked(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        UnlockLinked(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        UnlockLinked(tesObject);
    }

    private void UnlockLinked(TesObject source)
    {
        // A repeated call after one unlock does nothing until the object is activated again.
        if (source == null || !source.IsActivated)
            return;
        // One-shot latch: consume the activation.
        source.IsActivated = false;

        // Resolve the linked FormId from key 0 of the REFR.Linkedreferences map.
        uint sourceFormId = source.originalFormID != 0 ? source.originalFormID : source.EntityId;
        REFR sourceReference = worldStateService.DataService.Get<REFR>(sourceFormId);
        // A missing map, a missing key 0 or a zero id ends the call, with the activation already
        // consumed.
        if (sourceReference?.Linkedreferences == null ||
            !sourceReference.Linkedreferences.TryGetValue(0, out uint targetFormId) ||
            targetFormId == 0)
        {
            return;
        }

        TesObject target = ResolveTarget(source, targetFormId);
        if (target == null)
            return;

        // The object's lock fields and the snapshot component are both cleared, and the component
        // is enabled first if absent.
        target.IsLocked = false;
        target.LockLevel = 0;

        if (!target.HasComponent<TESObjectREFRCoreSnapshotComponent>())
            target.EnableComponent<TESObjectREFRCoreSnapshotComponent>();

        target.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
        {
            state.Locked = false;
            state.LockLevel = 0;
        });

        Logging.Write(LogLevel.Debug,
            "Defaultunlocklinkonactivate: {0} unlocked linked ref {1}",
            TypeHelpers.ToHex(source.EntityId),
            TypeHelpers.ToHex(target.EntityId));
    }

    private TesObject ResolveTarget(TesObject source, uint targetFormId)
    {
        // A live object is taken first, by original form id in the source's location, then by the
        // id alone.
        TesObject target = worldStateService.ObjectManager.GetByOriginalFormId(targetFormId, source.LocationId) ??
            worldStateService.ObjectManager.TryGet(targetFormId);
        if (target != null)
            return target;

        // When the source location lies between 0xFC000000 and 0xFC7FFFFF, no new object is
        // created, so an unresolved link there unlocks nothing.
        if (source.LocationId is >= 0xFC000000 and <= 0xFC7FFFFF)
            return null;

        var reference = worldStateService.DataService.Get<REFR>(targetFormId);
        if (reference == null)
            return null;

        // Otherwise the target is tracked from its REFR data. A scale of 0 or less becomes 1, and
        // a base form with no known signature becomes ACTI.
        float scale = reference.Scale > 0 ? reference.Scale : 1.0f;
        return worldStateService.ObjectManager.TrackObject(
            targetFormId,
            reference.ResourceId,
            reference.Reference,
            true,
            reference.Rotation.ToVector3(),
            reference.Position.ToVector3(),
            source.LocationId,
            worldStateService.DataService.GetSignatureByFormID(reference.Reference)?.Signature ?? WorldSpaceSignature.ACTI,
            scale,
            false,
            false,
            0L,
            true);
    }

    public override void Dispose()
    {
    }
}
