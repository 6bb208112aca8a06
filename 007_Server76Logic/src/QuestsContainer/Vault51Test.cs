/*
 * Sets up a Vault 51 quest whose scene consists of three placed objects and a named Mechanist NPC,
 * all spawned in Appalachia. Init only logs. RunQuest reads the session's active actor, prepares
 * empty HUD lists and draws a quest instance id and an event-pool id. MoveQuestObjects does the
 * spawning through WorldState, and PoolService supplies the NPC's entity id. No call order is
 * enforced between the methods.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Alias = Server76.Logic.Data.Snapshots.Models.Alias;
using TextVarVal = Server76.Logic.Data.Snapshots.Models.TextVarVal;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// The primary-constructor parameters are in scope for the whole class body, but the methods below
/// reach the world, pool and quest services through the WorldState, PoolService and QuestService
/// members instead.
/// </summary>
public class Vault51Test(
    WorldStateService service,
    TimerManager timerservice,
    QuestManager questservice,
    PoolManager poolservice,
    NetworkQueueManager queueService) : QuestBase
{
    
    /// <summary>
    /// Init creates nothing in the world, so the quest's objects and NPC appear only once
    /// MoveQuestObjects is called.
    /// </summary>
    public override void Init(StoryManagerEventData eventData)
    {
        Logging.Write(LogLevel.Information, "Server creating instance of Vault51");
    }

    /// <summary>
    /// Each call draws fresh ids from the quest service and the event pool, so calling it twice
    /// consumes two event ids.
    /// </summary>
    public void RunQuest(AccountSession session)
    {
        // 0. Gather the scene data
        var activeActor = session.ActiveActor;

        // Create interface (HUD) elements
        var menu = new List<Alias>();
        // Both lists start empty and are local, so anything added to them has to happen within
        // this method.
        var hudtext = new List<TextVarVal>();

        // 1. Get required free IDs
        var questInstance = QuestService.GetQuestInstanceId();
        // The EVENT pool is separate from the NPC pool that MoveQuestObjects uses for the
        // Mechanist's entity id.
        var freeInstanceId = PoolService.GetFreeID(PoolTypes.EVENT);
    }

    public void MoveQuestObjects(AccountSession session)
    {
        // The first spawn call goes through this local, while the later calls read the WorldState
        // property again.
        var worldState = WorldState;
        // All three objects share the Appalachia location, a zero origin and a spawn delay of 1; only the
        // ids and the portalOrigin placement differ between them.
        worldState.ObjectManager.CreateAndSpawnObject(
            4572330,
            390987176,
            4572309,
            1f,
            new Vector3(0f, 0f, 0f),
            new Vector3(143647.34f, 200420.00f, 20580.553f),
            locationId: WorldStateService.Appalachia,
            1);

        // This call and the next pass their arguments positionally in the same order as the first
        // call, with only locationId named.
        WorldState.ObjectManager.CreateAndSpawnObject(4572326, 390964525, 151318, 1f,
            new Vector3(0f, 0f, 0f), new Vector3(143625.83f, 200379.88f, 20524.865f), locationId: WorldStateService.Appalachia, 1);

        WorldState.ObjectManager.CreateAndSpawnObject(4572284, 195437322, 52, 1f,
            new Vector3(0f, 0f, 0f), new Vector3(143797.58f, 200455.7f, 20528.346f), locationId: WorldStateService.Appalachia, 1);

        // Mechanist in front of workshop
        var npc = WorldState.CreateSpawn(
            entityId: PoolService.GetFreeID(PoolTypes.NPC),
            resourceId: (uint)NPCs.Mechanist,
            lookupResid: false,
            position: new Vector3(143923.67f, 200445.63f, 20527.613f),
            name: "Valentine",
            npc: NPCs.Mechanist,
            levelMin: (ushort)short.MaxValue,
            levelMax: (ushort)short.MaxValue,
            raceindex: RaceList.HumanRace,
            essential: false,
            spawnlocation: WorldStateService.Appalachia,
            rotation: new Vector3(0f, 0f, 0f));
        // Every call takes a new NPC-pool id, so calling MoveQuestObjects again spawns another
        // Valentine. The level bounds are both short.MaxValue cast to ushort, which gives 32767
        // for each.
        npc.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
        {
            // The extra data is attached through UpdateComponent after the spawn, so it goes onto
            // the already created NPC's core component.
            item.AddExtraDatas([new ExtraDataObjectInstance
            {
                // ModCount is 0x10, which is 16 and equals the sixteen ModList entries, so adding
                // or removing a mod means updating the count to match. Every entry has
                // ModData_Index 0 and is enabled.
                ExtraDataType = ExtraData.ExtraDataObjInst,
                ItemIndex = 0,
                ItemInstanceLevel = 0,
                DurabilityRoll = 1f,
                ModCount = 0x10,
                ModList =
                [
                    new ExtraDataObjectInstance.ItemMods { index = 7728, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7743, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7727, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7726, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7725, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7716, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7732, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7731, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7715, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7714, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7709, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 6562, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7742, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7583, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7708, ModData_Index = 0, ModData_Disabled = false },
                    new ExtraDataObjectInstance.ItemMods { index = 7707, ModData_Index = 0, ModData_Disabled = false }
                ]
            }]);
        });
    }
}
