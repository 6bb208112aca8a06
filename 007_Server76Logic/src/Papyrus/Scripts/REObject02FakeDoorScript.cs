/*
 * Teleports the actor who activated a door-like object to whatever its reference record links
 * under key 0. All three Run overloads find an actor and pass it to MoveToLinkedMarker. That
 * method uses up the door's IsActivated flag and reads the REFR for originalFormID, or for
 * EntityId when that is zero. It then prefers a live world object as the destination and falls
 * back to the linked record's stored position.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class REObject02FakeDoorScript : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        MoveToLinkedMarker(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        MoveToLinkedMarker(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        MoveToLinkedMarker(tesObject?.InteractingActor, tesObject);
    }

    private void MoveToLinkedMarker(Actor? actor, TesObject? door)
    {
        if (actor?.Session is null || door is null || !door.IsActivated)
            return;

        // The flag is cleared before any lookup, so an activation whose link cannot be resolved is
        // still used up rather than retried.
        door.IsActivated = false;

        var baseFormId = door.originalFormID != 0
            ? door.originalFormID
            : door.EntityId;
        var record = worldStateService.DataService.Get<REFR>(baseFormId);

        if (record?.Linkedreferences is null ||
            !record.Linkedreferences.TryGetValue(0, out uint linkedEntityId))
            return;

        if (linkedEntityId == 0)
            return;

        // The lookup by original form ID is limited to the actor's current location, and TryGet on
        // the raw ID is the fallback.
        var destination = worldStateService.ObjectManager.GetByOriginalFormId(linkedEntityId, actor.LocationId) ??
                          worldStateService.ObjectManager.TryGet(linkedEntityId);
        if (destination is not null)
        {
            // The last argument is true only when the destination shares the actor's location.
            worldStateService.TeleportCell(actor, destination.LocationId, destination.Position,
                destination.LocationId == actor.LocationId);
            return;
        }

        var linkedRecord = worldStateService.DataService.Get<REFR>(linkedEntityId);
        if (linkedRecord is null)
            return;

        // With no live object found, the actor stays in its current location and moves to the
        // record's position.
        worldStateService.TeleportCell(actor, actor.LocationId, linkedRecord.Position.ToVector3(), true);
    }

    public override void Dispose()
    {
    }

    public REObject02FakeDoorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
