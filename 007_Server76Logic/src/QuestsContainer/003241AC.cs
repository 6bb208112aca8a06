/*
 * Opens a vault gear door for everyone when an actor with at least one access card activates the
 * card reader, then removes the entrance collision marker once the opening animation has had time
 * to finish. V63 finds the door, or starts tracking it, and asks its VaultGearDoorAnimation to go
 * from Closed to Opening. TimerService settles the animation after the animation length plus a
 * half-second. Each state change goes into the door's core snapshot and is then announced to all
 * clients by a delayed script call. The animation's Revision counter makes the delayed callbacks
 * skip themselves when they are out of date, and the disposed flag does the same after the quest
 * is disposed.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// QUST 0x003241AC - Vault 63 access controller. Using the ID card reader while carrying the
/// access ID card opens the vault gear door; once the opening animation has finished, the
/// entrance collision marker is disabled for every client.
/// </summary>
public class V63 : QuestBase, IQuestObjectHooks
{
    public const uint QuestForm = 0x003241ACu;

    internal const uint IDCardReaderRef = 0x00335503u;

    internal const uint AccessIDCard = 0x00335501u;

    internal const uint GearDoorRef = 0x003F327Eu;

    private const uint EntranceCollisionMarker = 0x003F328Du;
    /// <summary>
    /// Half a second, in seconds. It is used twice: as padding added to the animation length before
    /// the state settles, and as the delay before a state change is sent to clients.
    /// </summary>
    private const double NotificationDelay = 0.5;

    /// <summary>
    /// One animation object serves the whole quest, so a single State and Revision are shared by
    /// the reader path, the spawn path and every pending timer.
    /// </summary>
    private readonly VaultGearDoorAnimation gearDoorAnimation = new();
    /// <summary>
    /// Becomes true once opening starts and makes OnObjectSpawned republish the door state. Dispose
    /// clears it.
    /// </summary>
    private bool gearDoorOpen;
    private bool disposed;
    /// <summary>
    /// The entity id of the door that was last published. FinishOpening runs from a timer that
    /// holds no door reference, so it uses this id to look the door up again.
    /// </summary>
    private uint gearDoorEntity;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.V63;

        base.Init(eventData);

        Logging.Write(LogLevel.DEBUG, "Server creating instance of QUST_003241AC <V63> (Vault 63 access controller)");
    }

    public override FormIDRemapper.FormIndexLists.Quests GetQuestIndex()
    {
        return QuestIndex;
    }

    public override uint GetQuestFormID()
    {
        return QuestFormID;
    }

    /// <summary>
    /// Returns true when the activation was handled here. Activating the door itself only
    /// republishes its state and never toggles it.
    /// </summary>
    public bool OnObjectActivated(Actor actor, TesObject? obj)
    {
        if (obj is null)
        {
            return false;
        }

        // The original form id is preferred and EntityId is used only when that id is zero, so a
        // spawned copy of the placed reference still matches the constants.
        var formId = obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId;
        if (formId == GearDoorRef)
        {
            PublishDoorState(obj);
            return true;
        }

        if (formId != IDCardReaderRef || actor is null)
        {
            return false;
        }

        // A missing inventory or a missing card counts as zero. The card is only checked, not
        // taken away.
        if ((actor.Inventory?.GetItem(AccessIDCard)?.Count ?? 0) == 0)
        {
            return false;
        }

        OpenGearDoor(actor);
        Logging.Write(LogLevel.DEBUG,
            $"V63: player {actor.EntityId.ToHex()} swiped V63_Access_IDCard, opening vault gear door 0x{GearDoorRef:X8}.");
        return true;
    }

    public void OnObjectSpawned(TesObject? obj)
    {
        // Until the door has started opening, spawns are ignored and the door keeps whatever state
        // it spawned with.
        if (!gearDoorOpen || obj is null)
        {
            return;
        }

        var formId = obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId;
        if (formId == GearDoorRef)
        {
            PublishDoorState(obj);
        }
    }

    private void OpenGearDoor(Actor actor)
    {
        var objects = WorldState.ObjectManager;
        // The door is looked up first by its original form id in the actor's location, then by
        // treating the constant as an entity id.
        var door = objects.GetByOriginalFormId(GearDoorRef, actor.LocationId) ?? objects[GearDoorRef];
        if (door is null)
        {
            var placement = WorldState.DataService.Get<REFR>(GearDoorRef);
            if (placement is null)
            {
                Logging.Write(LogLevel.WARNING,
                    $"V63: gear door REFR 0x{GearDoorRef:X8} not found in the loaded plugins.");
                return;
            }

            // If the door is not tracked yet, a tracked object is created from the REFR record
            // found in the loaded plugin data.
            door = objects.TrackObject(
                GearDoorRef,
                WorldState.DataService.GetResourceIDByFormID(GearDoorRef),
                placement.Reference,
                false,
                default(Vector3),
                default(Vector3),
                0,
                WorldSpaceSignature.WorkshopSettlement01,
                1f,
                false,
                false,
                0L,
                true);
        }

        BeginOpening(door);
    }

    /// <summary>
    /// Plays the door's PlayAnim01 and disables the entrance collision marker only after the
    /// animation has settled. Does nothing if the door is already open or opening.
    /// </summary>
    internal void BeginOpening(TesObject door)
    {
        if (door is null || disposed)
        {
            return;
        }

        gearDoorOpen = true;
        gearDoorEntity = door.EntityId;

        // If the ESM is unavailable or gives no positive length, 15 seconds is used. For example,
        // with a null ESM the state settles to Open after 15.5 s.
        var duration = 0f;
        WorldState.ESM?.TryGetObjectAnimationDuration(door, "PlayAnim01", out duration);
        if (duration <= 0f)
        {
            duration = 15f;
        }

        // SetOpen returns false when the door is already Opening or Open. In that case nothing is
        // published and no second settle timer is started.
        if (!gearDoorAnimation.SetOpen(true, duration + NotificationDelay, (seconds, callback) =>
        {
            TimerService.CreateTimer(seconds, _ => callback(), false);
        }, FinishOpening))
        {
            return;
        }

        // Publishes the Opening state now. The Open state is published later by FinishOpening.
        PublishDoorState(door);

        Logging.Write(LogLevel.TRACE,
            $"V63: gear door 0x{door.EntityId:X8} opening (Play01 / NIF PlayAnim01, {duration:0.###}s).");
    }

    private void FinishOpening()
    {
        if (disposed)
        {
            return;
        }

        // If the door has gone from the object manager, the collision marker is still disabled.
        var door = WorldState.ObjectManager[gearDoorEntity];
        if (door is not null)
        {
            PublishDoorState(door);
        }

        // The marker is disabled on the server's cell data, and every client is also told to drop
        // its collision, so the server and the clients agree.
        WorldState.CellManager?.SetWorldReferenceEnabled(EntranceCollisionMarker, false);
        WorldState.QueueAll(MessageTransformer.New<ClientSpecificCollisionChangeMsg>(message =>
        {
            message.EntityID = EntranceCollisionMarker;
            message.DisableCollision = true;
        }));
    }

    /// <summary>
    /// Writes the door's simple state into its snapshot and, after a short delay, notifies all
    /// clients unless a newer state change has superseded it in the meantime.
    /// </summary>
    private void PublishDoorState(TesObject door)
    {
        gearDoorEntity = door.EntityId;

        var core = door.GetComponent<TESObjectREFRCoreSnapshotComponent>();
        // Skips the write and the broadcast when the snapshot already holds the current state.
        // Repeated activations of the door therefore send nothing new.
        if (core?.HasSimpleStateData == true && core.SimpleStateData == gearDoorAnimation.State)
        {
            return;
        }

        door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(gearDoorAnimation.ApplyTo);

        // The revision is captured here so the timer can tell whether the state changed in the
        // meantime. For example, SetOpen makes it 1 and the Opening notice fires after 0.5 s. At
        // settle it becomes 2, and FinishOpening sends a notice tagged 2.
        var revision = gearDoorAnimation.Revision;
        var doorEntity = door.EntityId;
        Logging.Write(LogLevel.TRACE,
            $"V63: gear door 0x{doorEntity:X8} simple network state {gearDoorAnimation.State}.");

        TimerService.CreateTimer(NotificationDelay, _ =>
        {
            if (disposed || gearDoorAnimation.Revision != revision)
            {
                return;
            }

            WorldState.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(message =>
            {
                // The call carries no parameters. The state value travels only in the snapshot
                // component written above.
                message.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_entityId = doorEntity,
                    m_functionName = "OnSimpleNetworkStateSet",
                    m_scriptName = "VaultDefault2StateActivator",
                    paramValues = new System.Collections.Generic.List<Tuple<byte, object>>()
                };
            }));
        });
    }

    public override void Dispose()
    {
        // Setting this first makes any pending settle or notification callback return without
        // acting.
        disposed = true;
        gearDoorOpen = false;

        base.Dispose();
    }
}

/// <summary>Open/Opening/Closed/Closing door state whose transitions settle through a scheduled callback.</summary>
internal sealed class VaultGearDoorAnimation
{
    /// <summary>
    /// ApplyTo sends these values as a byte, so every state must stay within 0–255 or the checked
    /// cast throws.
    /// </summary>
    internal const uint Open = 1;
    internal const uint Opening = 2;
    internal const uint Closed = 3;
    internal const uint Closing = 4;

    internal uint State { get; private set; } = Closed;
    internal uint Revision { get; private set; }

    /// <summary>
    /// Starts a transition and returns true, or returns false when the door is already heading the
    /// requested way. The schedule delegate decides how the delay is timed, and onSettled runs only
    /// if no newer transition has started.
    /// </summary>
    internal bool SetOpen(bool open, double duration, System.Action<double, System.Action> schedule,
        System.Action onSettled)
    {
        // Only a repeat request in the same direction is rejected. A close request during Opening
        // is accepted and switches the state to Closing.
        if (open == (State is Open or Opening))
        {
            return false;
        }

        State = open ? Opening : Closing;
        // A later SetOpen increments Revision, so a callback scheduled here compares its captured
        // value and returns without settling.
        var revision = ++Revision;
        schedule(duration, () =>
        {
            if (Revision != revision)
            {
                return;
            }

            State = open ? Open : Closed;
            // Incremented again on settle, so any notification queued before settling sees a
            // different revision and is dropped.
            Revision++;
            onSettled();
        });
        return true;
    }

    /// <summary>Writes the SimpleState value into the shared TESObjectREFR snapshot.</summary>
    internal void ApplyTo(TESObjectREFRCoreSnapshotComponent component)
    {
        component.HasSimpleStateData = true;
        component.SimpleStateData = checked((byte)State);
    }
}
