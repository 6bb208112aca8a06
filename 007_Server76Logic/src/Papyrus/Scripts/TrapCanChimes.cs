/*
 * Disarms a can-chimes trap once when an actor activates it, granting a reward and taking the trap
 * out of play. All three Run overloads resolve an actor and reach Disarm, which consumes the
 * activation, grants Item01, marks the destructible component destroyed and then deletes or
 * disables the trap.
 */
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;
using System;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Common;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Fallout76 Trap_CAN_Chimes. Activation disarms once only: Item01 is granted at
/// count Item01Number (at least one) to the activator, the trap is marked destroyed and
/// then either deleted or disabled, depending on deleteOnLooted.</summary>
public class TrapCanChimes : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    /// <summary>
    /// Per instance and never reset, so once one actor disarms this trap, later activations are
    /// ignored even if IsActivated is set again.
    /// </summary>
    private bool disarmed;

    public override void Run(AccountSession session, TesObject tesObject) => Disarm(session?.ActiveActor, tesObject);

    public override void Run(Actor actor, TesObject tesObject) => Disarm(actor, tesObject);

    public override void Run(TesObject tesObject) => Disarm(tesObject?.InteractingActor, tesObject);

    private void Disarm(Actor actor, TesObject trap)
    {
        if (disarmed || actor?.Session == null || trap == null || !trap.IsActivated)
        {
            return;
        }

        // Both flags are set before the reward, so a repeat call while this one is running returns
        // at the guard.
        trap.IsActivated = false;
        disarmed = true;

        uint item = GetObjectProperty("Item01");
        // A missing property defaults to 1 and lower values are raised to 1, so 0 or -3 both grant
        // one item.
        int quantity = Math.Max(1, GetIntProperty("Item01Number", 1));
        // A zero item id skips the grant, but the trap is still destroyed and removed below.
        if (item != 0)
        {
            worldStateService.Inventories.AddItem(actor.EntityId, item, quantity,
                quickIndex: -2, supressFanfare: false, transferReason: ItemTransferReason.TransferCrafting);
        }

        // Turns off further activation before the trap is marked destroyed.
        trap.CanActivate = false;
        trap.EnableComponent<DestructibleObjectSnapshotComponent>();
        trap.UpdateComponent<DestructibleObjectSnapshotComponent>(item => item.RefrDestroyed = true);

        if (GetBooleanProperty("deleteOnLooted"))
        {
            trap.Delete();
        }
        else
        {
            // Disabled is set both on the object and in its core snapshot component.
            trap.Disabled = true;
            trap.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            trap.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Disabled = true);
        }

        Logging.Write(LogLevel.Info,
            "TrapCanChimes: player {0} disarmed {1}, reward {2} x{3}",
            actor.EntityId.ToHex(),
            trap.EntityId.ToHex(),
            item.ToHex(),
            quantity);
    }

    public override void Dispose() {}

    public TrapCanChimes(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) {}
}
