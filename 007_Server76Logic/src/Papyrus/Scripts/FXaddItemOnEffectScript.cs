/*
 * Gives loot to an actor when it dies. A chance roll gates the whole step, then each entry of two
 * authored form id arrays is either rolled as a leveled list or added as a single item, and a
 * summary line is logged when any entry was handled.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Adds authored miscellaneous/LVLI loot when an actor dies.
    /// </summary>
    public class FXaddItemOnEffectScript : ScriptBase
    {
        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            if (deadActor == null)
            {
                return;
            }

            // fChanceToSpawn defaults to 1.0. At 0 or below nothing spawns, at 1 or above there is
            // no roll, and in between a single roll above the chance cancels everything; for
            // example, 0.25 passes only when RandomFloat returns 0.25 or less.
            float chance = GetFloatProperty("fChanceToSpawn", 1.0f);
            if (chance <= 0f || (chance < 1f && MersenneRandom.RandomFloat() > chance))
            {
                return;
            }

            // Lists are rolled at the dead actor's player session level, or at 1 when there is no
            // session or player session.
            int level = deadActor.Session?.PlayerSession?.Level ?? 1;
            int added = 0;

            foreach (uint formId in GetObjectArrayProperty("miscItemsToAdd"))
            {
                // A leveled list is rolled; anything else, including an id with no signature, is
                // added as one item.
                var signature = worldStateService.DataService.GetSignatureByFormID(formId);
                if (signature?.Signature == Server76.Common.Common.WorldSpaceSignature.Leveled_List)
                {
                    worldStateService.Inventories.ProcessLeveledItemList(
                        worldStateService.DataService.Get<LVLI>(formId), deadActor.EntityId, level);
                }
                else
                {
                    worldStateService.Inventories.AddItem(
                        deadActor.EntityId, formId, 1, -2,
                        true, ItemTransferReason.QuestItem,
                        false, false, null, false, true, false, false, false, false);
                }

                // Counted whether or not the add or roll gave anything, so this counts entries
                // handled, not items.
                added++;
            }

            foreach (uint listFormId in GetObjectArrayProperty("leveledItemsToAdd"))
            {
                // An id that does not resolve to an LVLI is skipped and not counted.
                var list = worldStateService.DataService.Get<LVLI>(listFormId);
                if (list != null)
                {
                    worldStateService.Inventories.ProcessLeveledItemList(list, deadActor.EntityId, level);
                    added++;
                }
            }

            // Logs only when at least one entry was handled.
            if (added > 0)
            {
                Logging.Write(LogLevel.Info, "FXaddItemOnEffectScript: added {0} authored loot entry(s) to {1}",
                    added, deadActor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        public FXaddItemOnEffectScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
