/*
 * Keeps one PoolCollection per PoolTypes value and forwards ID requests, releases and peeks to the
 * matching collection. The dictionary is filled once in the constructor and every later call
 * indexes it by type, so a type missing from it makes the dictionary indexer throw
 * KeyNotFoundException. ReportPool walks every pool to build a plain-text usage summary.
 */
using Server76.Logic.Common;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers
{
    public class PoolManager
    {
        /// <summary>
        /// Public and mutable, so code outside this class can add, replace or remove pools after
        /// construction.
        /// </summary>
        public Dictionary<PoolTypes, PoolCollection> Pools;

        public PoolManager()
        {
            Logging.Write(LogLevel.INFO, "Loading PoolService");
            // Each entry passes a report label and two numeric constants to PoolCollection; the
            // label can differ from the key name (ITEM is labelled "ITEMS").
            Pools = new Dictionary<PoolTypes, PoolCollection>() {
                { PoolTypes.NPC , new PoolCollection("NPC" ,0xDF000000, 0x00007fff ) },
                { PoolTypes.ITEM , new PoolCollection("ITEMS", 0xFAF20000, 0x007fffff ) },
                { PoolTypes.ENTITY , new PoolCollection("ENTITY", 0xE0000000, 0x007fffff ) },
                { PoolTypes.INSTANCEDENTITY , new PoolCollection("INSTANCEDENTITY", 0xFC000000, 0x007fffff ) },
                { PoolTypes.CONVERSATION , new PoolCollection("CONVERSATION", 0x00000001, 0x007fffff ) },
                { PoolTypes.CELL , new PoolCollection("CELL", 0xFEA00000, 0x007fffff) },
                { PoolTypes.INSTANCEDINSTANCE , new PoolCollection("INSTANCEDINSTANCE", 0x00000001, 0x007fffff ) },
                { PoolTypes.CAMP , new PoolCollection("CAMPS", 0xF0000000, 0x000000ff ) },
                { PoolTypes.STORAGE , new PoolCollection("STASH", 0xEF000001, 0x000000ff ) },
                { PoolTypes.PEER , new PoolCollection("PEERS", 0x00000001, 0x0000003C ) },
                { PoolTypes.QUEST, new PoolCollection("QUESTS", 0x00000001, 0x00002710 ) },
                { PoolTypes.SPELL , new PoolCollection("SPELL", 0xFE000000, 0x0000ffff ) },
                { PoolTypes.TEAM, new PoolCollection("TEAM", 0xFE200000, 0x000000ff) },
                { PoolTypes.EVENT, new PoolCollection("EVENT", 0xFE800000, 0x000000ff) },
                { PoolTypes.PROJECTILE , new PoolCollection("PROJECTILE", 0xFD000000, 0x0000ffff ) },
                { PoolTypes.SERVER , new PoolCollection("WORLDIDS", 0x00000001, 0x0000ffff ) },
            };
        }

        /// <summary>
        /// IDs handed out here should go back through MarkAvailable with the same pool type.
        /// </summary>
        public uint GetFreeID( PoolTypes poolType)
        {
            return Pools[poolType].GetFreePoolId();
        }
        public string ReportPool()
        {
            var report = "Pool usage Report\r\n";
            // Each pool adds one line such as "Pool [NPC]: 3/N", showing InUseCount before the
            // slash and Available after it.
            foreach (var pool in Pools) report += $"Pool [{pool.Key}]: {pool.Value.InUseCount()}/{pool.Value.Available()}\r\n";
            return report;
        }
        public void MarkAvailable( PoolTypes type, uint index)
        {
            Pools[type].MarkAvailable(index);
        }

        /// <summary>
        /// Returns PeekNext's int result, unlike GetFreeID, which returns a uint.
        /// </summary>
        public int PeekFreeID(PoolTypes poolType)
        {
            return Pools[poolType].PeekNext();
        }
    }
}
