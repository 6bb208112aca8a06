/*
 * Makes a session-bound actor that is hit while below a health fraction use a stimpak from its own
 * inventory, then blocks further uses for a cooldown. OnHit filters the hit and queues at most one
 * pending check per entity on a 0.01-second timer. When the timer fires, TryUseStimpak runs the
 * checks again, finds a stimpak stack, applies its effects, consumes the item, reports the use and
 * sets the rearm time. Both dictionaries are static, so every instance of this script shares them.
 */
using System.Collections.Concurrent;
using System.Linq;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class PA_MedicPumpScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Maps entity id to the timestamp before which no new stimpak is used. For example, a use at
    /// timestamp 10000 stores 10000 + 5000 = 15000.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, uint> rearmAt = new();
    /// <summary>
    /// Serves as a set of entity ids that already have a check queued. The byte value is never
    /// read.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, byte> pendingChecks = new();
    private const float DefaultMinimumHealthPercent = 0.5f;
    private const float DefaultStimpakDelaySeconds = 5f;

    public override void OnHit(Actor target, TesObject hitHost, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        if (target?.IsSessionBound != true || target.IsDead || target.Inventory == null)
            return;

        uint now = worldStateService.Timestamp;
        if (rearmAt.TryGetValue(target.EntityId, out uint ready) && now < ready)
            return;

        // TryAdd fails while a check is still queued, so several hits inside the timer delay
        // collapse into a single check.
        if (!pendingChecks.TryAdd(target.EntityId, 0))
            return;

        worldStateService.TimerService.CreateTimer(0.01f, _ =>
        {
            // The entry is removed before the check runs, so the next hit can queue a new check.
            pendingChecks.TryRemove(target.EntityId, out var _);
            TryUseStimpak(target);
        });
    }

    private void TryUseStimpak(Actor target)
    {
        // Health, death and cooldown are checked again because they can change between the hit and
        // the timer callback.
        if (target?.IsSessionBound != true || target.IsDead || target.Inventory == null)
            return;

        uint now = worldStateService.Timestamp;
        if (rearmAt.TryGetValue(target.EntityId, out uint ready) && now < ready)
            return;

        ActorCoreSnapshotComponent core = target.GetComponent<ActorCoreSnapshotComponent>();
        // The BaseHealth guard avoids dividing by zero. For example, 40 HP out of 100 gives 0.4,
        // which is below the default 0.5, so a stimpak is used; 50 out of 100 is not below it, so
        // none is used.
        if (core == null || core.BaseHealth <= 0f || target.GetCurrentHP() / core.BaseHealth >= GetFloatProperty("minHealthPercent", DefaultMinimumHealthPercent))
        {
            return;
        }

        uint stimpakFormId = GetObjectProperty("Stimpak");
        // If the Stimpak property is 0, the inventory is not searched and no stimpak is used.
        var serializedData = stimpakFormId == 0
            ? null
            : target.Inventory.GetAllItems().FirstOrDefault(candidate => candidate.ItemFormID == stimpakFormId && candidate.Count > 0);
        if (serializedData == null)
            return;

        worldStateService.PerkHandler.ApplyMagicEffectsFromALCH(target, stimpakFormId, serializedData.SerializeID);
        worldStateService.Inventories.ConsumePredicted(target.EntityId, serializedData);
        worldStateService.EffectsManager.DispatchConsumableUsed(target, stimpakFormId);

        // The cooldown is set only after a successful use, so failed checks never delay later
        // ones.
        rearmAt[target.EntityId] = now + (uint)(DefaultStimpakDelaySeconds * 1000f);
    }

    public override void Dispose() { }
}
