using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Shared disarm flow for trap scripts (<c>TrapMain</c>, <c>TrapGun</c>, <c>TrapElectricArc</c>,
/// <c>TrapFlamethrower</c>, <c>TrapRadiationScript</c>): the player's disarm action turns the trap
/// off, grants its disarm reward and disables the trap. The reward is read from the first of the
/// reward object properties that is set.
/// </summary>
internal static class TrapDisarmHelper
{
    /// <summary>Reward list is tried in each of these property names, in order — first wins;
    /// no reward property just disarms quietly.</summary>
    private static readonly string[] RewardProperties = ["TrapDisarmedReward", "LootObjects", "LPIGuns"];

    /// <summary>
    /// Instance ids already disarmed this process lifetime, so a repeated disarm event does not
    /// grant the reward again.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, bool> disarmed = new();

    /// <summary>
    /// Disarms only an activated, not yet disabled trap for an actor that has a session. Any other
    /// call returns with no effect. Each trap entity id can succeed at most once per process.
    /// </summary>
    public static void Disarm(WorldStateService world, ScriptBase script, Actor actor, TesObject trap)
    {
        // TryAdd must stay last in this chain so it runs only after every other check passes. A
        // rejected call never claims the id, and of two concurrent disarms only one gets past.
        if (actor?.Session == null || trap == null || !trap.IsActivated || trap.Disabled || !disarmed.TryAdd(trap.EntityId, true))
        {
            return;
        }

        // the disarmed trap is no longer triggerable
        trap.IsActivated = false;

        // resolve the reward by property name: a leveled item list is processed, anything else
        // is handed out as a single item
        uint rewardListId = 0;
        foreach (string property in RewardProperties)
        {
            // A zero id means the property is unset, so the next name is tried. If every property
            // is zero, the id stays 0 and no reward is granted.
            if ((rewardListId = script.GetObjectPropertyPublic(property)) != 0)
            {
                break;
            }
        }

        if (rewardListId != 0)
        {
            // With no player session, the level falls back to 1 before it is normalised.
            int playerLevel = Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1);
            LVLI rewardList = world.DataService.Get<LVLI>(rewardListId);

            // A null lookup means the id is not a leveled item list, so it is granted as a single
            // item.
            if (rewardList != null)
            {
                world.Inventories.ProcessLeveledItemList(rewardList, actor.EntityId, playerLevel);
            }
            else
            {
                world.Inventories.AddItem(actor.EntityId, rewardListId, 1);
            }
        }

        // a disarmed trap can't be re-disarmed/re-fired
        trap.CanActivate = false;

        // disable the trap
        trap.Disabled = true;
        // Copies trap.Disabled into the core snapshot component, enabling the component before
        // writing to it.
        trap.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        trap.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Disabled = true);

        Logging.Write(LogLevel.Trace, "TrapDisarmHelper: player {0} disarmed {1}, reward {2}",
            actor.EntityId.ToHex(), trap.EntityId.ToHex(), rewardListId.ToHex());
    }
}
