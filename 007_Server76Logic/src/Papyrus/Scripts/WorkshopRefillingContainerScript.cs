/*
 * Tops up a container's stock of one configured item to a minimum count. It refills
 * unconditionally when the object spawns, and on session Run calls no more often than a reset
 * interval derived from game-time days. The next allowed time is kept per entity id in a static
 * table shared by every instance. That time moves forward after every check, whether or not
 * anything was added.
 */
using System;
using System.Collections.Concurrent;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class WorkshopRefillingContainerScript : ScriptBase
    {
        private static readonly ConcurrentDictionary<uint, uint> nextRefillAt = new();

        public WorkshopRefillingContainerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void OnObjectSpawn(TesObject tesObject)
        {
            Refill(tesObject, force: true);
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Refill(tesObject, force: false);
        }

        private void Refill(TesObject tesObject, bool force)
        {
            if (tesObject == null)
                return;

            uint ammoFormId = GetObjectProperty("WorkshopRefillingGrenade");
            int minCount = GetIntProperty("MinGrenadeCount", 10);
            // A zero item id or a minimum of zero or less disables refilling, and the timer is not
            // advanced.
            if (ammoFormId == 0u || minCount <= 0)
                return;

            float resetDays = GetFloatProperty("ResetInventoryTimeDays", 0.04f);
            // Converts game days to milliseconds through the time scale: 0.04 × 24 × 3,600,000 =
            // 3,456,000, divided by a scale of 20 gives 172,800 ms. The scale is floored at 0.01
            // and the result at 1 ms.
            uint intervalMs = (uint)Math.Max(1f, resetDays * 24f * 3600000f / Math.Max(0.01f, worldStateService.GameTimeScale));
            uint now = worldStateService.Timestamp;
            if (!force && nextRefillAt.TryGetValue(tesObject.EntityId, out uint due) && now < due)
                return;

            var inventory = worldStateService.Inventories.GetInventory(tesObject.EntityId, false);
            uint current = inventory.GetItemCount(ammoFormId);
            // Adds only the shortfall; 4 held with a minimum of 10 adds 6, and a container at or
            // above the minimum gets nothing.
            if (current < minCount)
            {
                worldStateService.Inventories.AddItem(
                    tesObject.EntityId,
                    ammoFormId,
                    minCount - (int)current,
                    -2,
                    true,
                    Data.Snapshots.Structs.ItemTransferReason.Physical_Other);

                Common.Logging.Write(Common.LogLevel.Debug, "Workshop refill container {0} restored {1} of {2}", Server76.Common.TypeHelpers.ToHex(tesObject.EntityId), minCount - current, Server76.Common.TypeHelpers.ToHex(ammoFormId));
            }

            // Set even when no items were added, so a full container also waits a whole interval
            // before it is checked again.
            nextRefillAt[tesObject.EntityId] = now + intervalMs;
        }
    }
}
