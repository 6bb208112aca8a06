/*
 * Handles activation of a door whose reference record links to a second object, and shows the
 * activating player a message box that depends on which of the two objects they stand closer to.
 * All three Run overloads resolve an actor and pass it to ReportChain. ReportChain consumes the
 * door's activated flag, ignores unlocked doors, looks up the link stored under key 0, and
 * compares the two distances. The message form IDs come from the ChainedMSG and UnchainMeMSG
 * properties.
 */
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
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class ChainedDoor : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        ReportChain(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        ReportChain(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        ReportChain(tesObject?.InteractingActor, tesObject);
    }

    private void ReportChain(Actor actor, TesObject door)
    {
        // Returns early when there is no session or door, when the door is not activated, or when
        // the abBusy property is true. The property defaults to false when it is absent.
        if (actor?.Session == null || door == null || !door.IsActivated || GetBooleanProperty("abBusy", false))
            return;

        // The flag is cleared before the lock test, so even an unlocked door has its activation
        // consumed.
        door.IsActivated = false;
        // A door counts as locked if either the object flag or the snapshot component says so. A
        // missing component counts as unlocked.
        if (!door.IsLocked && door.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.Locked != true)
            return;

        // Uses originalFormID when it is nonzero; otherwise the entity id is the key for the REFR
        // lookup.
        var formId = door.originalFormID != 0u ? door.originalFormID : door.EntityId;
        var reference = worldStateService.DataService.Get<REFR>(formId);
        if (reference?.Linkedreferences == null || !reference.Linkedreferences.TryGetValue(0u, out var linkedId) || linkedId == 0u)
            return;

        // Tries the original form id within the actor's location first, then the plain id. The
        // result may stay null.
        var chainSide = worldStateService.ObjectManager.GetByOriginalFormId(linkedId, actor.LocationId) ?? worldStateService.ObjectManager.TryGet(linkedId);
        var doorDistance = Vector3.Distance(actor.Position, door.Position);
        // With no linked object the distance is float.MaxValue, so the door is nearer and
        // ChainedMSG is chosen. Example: door at 3 units and chain side at 8 gives ChainedMSG and
        // logs "outside". A tie picks UnchainMeMSG.
        var chainDistance = chainSide != null ? Vector3.Distance(actor.Position, chainSide.Position) : float.MaxValue;
        var message = doorDistance < chainDistance ? GetObjectProperty("ChainedMSG") : GetObjectProperty("UnchainMeMSG");
        // A zero property skips the message box, but the attempt is still logged below.
        if (message != 0u)
            worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));

        Logging.Write(LogLevel.Info, "ChainedDoor: player {0} tried chained door {1} from {2} side.", actor.EntityId.ToHex(), door.EntityId.ToHex(), doorDistance < chainDistance ? "outside" : "chain");
    }

    public override void Dispose()
    {}

    public ChainedDoor(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {}
}
