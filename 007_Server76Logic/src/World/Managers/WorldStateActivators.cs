using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Carries out a reference activation: a player's RequestActivateRefMsg, or one that a script,
/// trigger or quest raises on a player's behalf. The target's kind decides the side effect (revive,
/// talk, harvest, power armor, workbench, furniture, container, terminal, door); quests then get
/// the first claim on it, and otherwise the object's own actions and scripts run.
/// </summary>
public class WorldStateActivators
{
    /// <summary>Radius searched for an instanced copy when the requested reference isn't spawned.</summary>
    private const float InstancedSearchRadius = 512f;

    private readonly WorldStateService world;

    public WorldStateActivators(WorldStateService world)
    {
        this.world = world;
    }

    /// <summary>
    /// Activates request.targetObjectEID for the session's player. actorId names the reference
    /// that raised the activation (a trigger or panel), 0 when the player did it directly.
    /// </summary>
    public void ActivateRef(AccountSession session, RequestActivateRefMsg request, uint actorId = 0)
    {
        Actor actor = session?.ActiveActor;
        if (actor == null || request == null)
            return;

        uint targetId = request.targetObjectEID;
        Logging.Write(LogLevel.Information, "ActivateRef {0} by {1} (choice {2}, forced {3}, via {4})",
            targetId.ToHex(), actor.EntityId.ToHex(), request.choiceIndex, request.forceActivation, actorId.ToHex());

        // Another actor: a downed player is revived, anyone else is talked to.
        if (targetId != actor.EntityId && world.ActorManager.TryGetActor(targetId, out Actor targetActor) && targetActor != null)
        {
            if (targetActor.IsBleedingOut)
                Reply(session, targetId, targetActor.BeginRevive(actor) ? ActivationResult.Success : ActivationResult.FailureUnknown);
            else
            {
                world.Spawners.NPCDialogHandler(session, targetId);
                Reply(session, targetId, ActivationResult.Success);
            }
            targetActor.Activate(actor);
            return;
        }

        TesObject target = ResolveTarget(actor, targetId);
        uint baseForm = target?.ReferenceFormID ?? world.DataService.Get<REFR>(targetId)?.Reference ?? 0;

        // Flora is harvested whether or not it was ever spawned; the harvest answers the client.
        if (baseForm != 0 && world.DataService.Get<FLOR>(baseForm) != null)
        {
            world.FloraManager.Harvest(session, actor, targetId, baseForm);
            return;
        }

        if (target == null)
        {
            Logging.Write(LogLevel.Warning, "ActivateRef: {0} is not a spawned object", targetId.ToHex());
            Reply(session, targetId, ActivationResult.FailureUnknown);
            return;
        }

        if (target.Disabled || target.Deleted || (!target.CanActivate && !request.forceActivation && target.FormType == WorldSpaceSignature.REFR_ACTI))
        {
            Reply(session, target.EntityId, ActivationResult.FailureNotActivateParent);
            return;
        }

        target.InteractingActor = actor;
        target.LastActivationChoice = request.choiceIndex;
        target.IsActivated = true;

        ActivationResult result = ActivateByKind(session, actor, target, baseForm, request, actorId);
        if (result != ActivationResult.Success)
        {
            Reply(session, target.EntityId, result);
            return;
        }

        // Quests claim the activation first; an unclaimed one runs the object's own actions and
        // scripts.
        if (!world.QuestManager.TryQuestActivation(actor, target))
        {
            world.ActivateManager.ProcessActivateFromObject(target, session);
            target.RunScripts(session);
        }

        world.CellManager.OnReferenceActivatedEnableChildren(target.EntityId);
        target.Activate(actor);
        Reply(session, target.EntityId, result);
    }

    /// <summary>
    /// Runs the arrival side of an elevator ride once the player's load has finished: the
    /// destination door's scripts and the trigger that sent the player, then clears the ride.
    /// </summary>
    public void CompletePendingElevatorArrival(Actor actor)
    {
        if (actor == null || actor.PendingElevatorArrivalDoorId == 0)
            return;

        uint doorId = actor.PendingElevatorArrivalDoorId;
        uint triggerId = actor.PendingElevatorArrivalTriggerId;
        uint locationId = actor.PendingElevatorArrivalLocationId;
        actor.PendingElevatorArrivalDoorId = 0;
        actor.PendingElevatorArrivalTriggerId = 0;
        actor.PendingElevatorArrivalLocationId = 0;

        // A player who ended up elsewhere (a failed or replaced transfer) doesn't arrive.
        if (locationId != 0 && actor.LocationId != locationId)
            return;

        Logging.Write(LogLevel.Information, "Elevator arrival of {0} at door {1}", actor.EntityId.ToHex(), doorId.ToHex());
        world.ObjectManager[doorId]?.RunScripts(actor);
        if (triggerId != 0)
            world.ObjectManager[triggerId]?.Activate(actor);
    }

    /// <summary>
    /// The spawned object for the id, or the nearest instanced copy of it around the player.
    /// </summary>
    private TesObject ResolveTarget(Actor actor, uint targetId)
    {
        TesObject target = world.ObjectManager[targetId];
        if (target != null)
            return target;
        return world.ObjectManager.FindNearestInstancedActivatable(actor.Position, actor.LocationId, InstancedSearchRadius);
    }

    private ActivationResult ActivateByKind(AccountSession session, Actor actor, TesObject target, uint baseForm,
        RequestActivateRefMsg request, uint actorId)
    {
        if (world.PowerArmor.IsPowerArmorFrameBase(baseForm))
        {
            if (PowerArmorManager.IsCollectChoice(request.choiceIndex))
                world.PowerArmor.CollectPowerArmor(actor, target.EntityId);
            else
                world.PowerArmor.EnterChassis(actor, target.EntityId);
            return ActivationResult.Success;
        }

        switch (target.FormType)
        {
            case WorldSpaceSignature.REFR_FURN:
                if (PowerArmorManager.IsPowerArmorWorkbench(world.DataService.Get<FURN>(baseForm)))
                    return world.PowerArmor.BeginWorkbench(actor, target.EntityId, target.Position) ? ActivationResult.Success : ActivationResult.FailureUnknown;
                if (world.ObjectManager.IsFurnitureAssignedElsewhere(target.EntityId, actor.EntityId))
                    return ActivationResult.ForbiddenToUse;
                actor.EnterFurniture(target.EntityId);
                target.TriggerFurnitureEntered(actor);
                return ActivationResult.Success;

            case WorldSpaceSignature.REFR_CONT:
                if (target.IsLocked && !request.forceActivation && !actor.HasLockPicking(target.LockLevel))
                    return ActivationResult.LockedDefault;
                target.NotifyContainerOpening(session);
                return ActivationResult.Success;

            case WorldSpaceSignature.REFR_TERM:
                if (target.IsLocked && !request.forceActivation)
                    return actor.HasHacking(target.LockLevel)
                        ? world.TerminalNetManager.CreateHackingGame(session, target.EntityId, target.LockLevel)
                        : ActivationResult.LockedDefault;
                return ActivationResult.Success;

            case WorldSpaceSignature.REFR_DOOR:
                return ActivateDoor(session, actor, target, request, actorId);

            default:
                return ActivationResult.Success;
        }
    }

    /// <summary>
    /// A locked door asks the quests, then the key and the player's lockpicking. A load door
    /// sends the player through to its destination; any other door swings open or shut.
    /// </summary>
    private ActivationResult ActivateDoor(AccountSession session, Actor actor, TesObject door, RequestActivateRefMsg request, uint actorId)
    {
        // An instanced copy reads the record of the reference it copies.
        uint recordId = world.CellManager.TryResolveInstancedForm(door.EntityId, out uint originalId) ? originalId : door.EntityId;
        REFR record = world.DataService.Get<REFR>(recordId);
        if (door.IsLocked && !request.forceActivation)
        {
            bool? passage = world.QuestManager.QuestGatePassage(actor, door);
            bool hasKey = record?.Lockdata is { Key: not 0 } lockdata && actor.Inventory?.GetItemCount(lockdata.Key) > 0;
            if (passage == false || (passage == null && !hasKey && !actor.HasLockPicking(door.LockLevel)))
                return ActivationResult.LockedDefault;
        }

        if (record?.Teleportdestination is { Door: not 0 } destination)
        {
            var (success, locationId, position, rotation, _, interior) = world.CellManager.GetLocationByDoorObject(record);
            if (!success)
                return ActivationResult.FailureUnknown;

            actor.InitialLocationId = locationId;
            actor.InitialPosition = position;
            actor.InitialRotation = rotation.Z;
            if (interior)
                world.CellManager.EnsureDoorDestinationInstance(session, door.EntityId, locationId);

            // A ride raised by another reference (an elevator panel or trigger) finishes when
            // the player has loaded at the other end.
            if (actorId != 0)
            {
                actor.PendingElevatorArrivalDoorId = destination.Door;
                actor.PendingElevatorArrivalTriggerId = actorId;
                actor.PendingElevatorArrivalLocationId = locationId;
            }

            world.TransportToDoor(actor, door.EntityId);
            return ActivationResult.Success;
        }

        bool open = false;
        door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(core => open = core.Open = !core.Open);
        world.WorldSim.ToggleDoor(door.LocationId, door.CurrentCell, door.EntityId, door.Position, open);
        world.WorldSim.EmitDoor(door.LocationId, door.Position, 512f, open, actor.EntityId);
        return ActivationResult.Success;
    }

    private void Reply(AccountSession session, uint targetId, ActivationResult result)
    {
        world.QueueService.Queue(session, MessageTransformer.New<RequestActivateRefResultMsg>(item =>
        {
            item.TargetObjectEID = targetId;
            item.ActivationResult = result;
        }));
    }
}
