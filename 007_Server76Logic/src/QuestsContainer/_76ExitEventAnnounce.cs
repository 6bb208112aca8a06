/*
 * Watches players who join this quest and, once one moves far enough from where they joined,
 * starts a separate exit event quest for them. ActorJoinQuest records each joining actor's session
 * and position in a static table, sends the quest, HUD text and objective data to that player, and
 * Tick polls the table every frame. Players who move away are removed and get the exit quest;
 * players whose actor is gone or no longer has a peer are removed without it. The first Init in
 * the process also spawns a scene of seated ghouls and looted corpses, and a timer fills that
 * scene in after a delay.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class _76ExitEventAnnounce : QuestBase
{
    /// <summary>
    /// Form ID passed to StartEventQuestForced when a tracked player moves away from their join
    /// position.
    /// </summary>
    private const uint ExitEventForm = 3857913;
    /// <summary>
    /// Tick compares Vector3.Distance against this with a strict less-than, so a distance of
    /// exactly 2500 already counts as having left.
    /// </summary>
    private const float LeaveVaultDistance = 2500f; // game units
    /// <summary>
    /// Static, so one table keyed by actor entity id is shared by every instance of this quest.
    /// ActorJoinQuest fills it and Tick drains it.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, Leaver> leavers = new();
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked.Exchange in Init, so the scene spawns
    /// at most once per process.
    /// </summary>
    private static int exitSceneSpawned;

    /// <summary>
    /// Pairs a player's session with the actor position captured when they joined, which is the
    /// reference point for the leave distance.
    /// </summary>
    private sealed class Leaver
    {
        public AccountSession Session;
        public Vector3 ExitPosition;
    }

    public override void Init(StoryManagerEventData eventData)
    {
        Logging.Write(LogLevel.DEBUG, "Server creating instance of QUST_003B25B6 - 76ExitEventAnnounce");
        // Sets the index that GetQuestIndex returns and that ActorJoinQuest uses to look up the
        // actor's quest instance.
        QuestIndex = (FormIndexLists.Quests)0x000237u;
        base.Init(eventData);

        // Exchange returns the old value, so only the first caller sees 0 and spawns the scene,
        // even when several instances call Init at the same time.
        if (Interlocked.Exchange(ref exitSceneSpawned, 1) == 0)
            LoadQuestObjects();
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);

        // Iterates over a ToArray snapshot, so entries can be removed from the dictionary inside
        // the loop.
        foreach (var (entityId, leaver) in leavers.ToArray())
        {
            var actor = leaver.Session?.ActiveActor;
            // A missing actor or lost peer means the player is gone. The entry is dropped without
            // starting the exit quest.
            if (actor == null || !WorldState.ActorManager.HasPeer(actor.EntityId))
            {
                leavers.TryRemove(entityId, out _);
                continue;
            }
            // Example: a player joins at (0,0,0) and is now at (1500,2000,0). The distance is
            // 2500, which is not below the limit, so the exit quest starts.
            if (Vector3.Distance(actor.Position, leaver.ExitPosition) < LeaveVaultDistance)
                continue; // still loitering at the vault door

            // The entry is removed before the quest starts, so each join triggers the exit quest
            // at most once.
            leavers.TryRemove(entityId, out _);
            Logging.Write(LogLevel.DIEGETIC, "76ExitEventAnnounce: player {0} left the vault — starting 76ExitEventQuest.", actor.EntityId.ToHex());
            WorldState.StoryManager.StartEventQuestForced(ExitEventForm, leaver.Session);
        }
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        var actor = session.ActiveActor;
        // Indexer assignment overwrites an existing entry, so if the same entity joins again its
        // reference position resets to where it stands now. ActiveActor is dereferenced without a
        // null check, so the session must already have an active actor.
        leavers[actor.EntityId] = new Leaver { Session = session, ExitPosition = actor.Position };
        var questInstance = actor.GetQuestInstance(QuestIndex);

        Logging.Write(LogLevel.DEBUG, "Actor {0} has joined QUST_003B25B6 - 76ExitEventAnnounce", session.ActiveActor.EntityId.ToHex());

        QuestService.InvokeQuest(actor,
            questInstance.QuestSequence,
            QuestIndex,
            100,
            QuestFlags.SendDataToOwner | QuestFlags.RunOnce | QuestFlags.CompleteOnce | QuestFlags.SOQuest | QuestFlags.DoNotStart,
            0,
            8,
            1,
            0,
            false,
            true,
            100,
            0,
            65535,
            null);
        // Sends HUD text for the same quest sequence and index that InvokeQuest just used.
        QuestService.SetHUDQuestText(questInstance.QuestSequence, QuestIndex, session, 65535, 32626, 0, 0);
        QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor,
            questInstance.QuestSequence,
            QuestIndex,
            new List<short> { 1 },
            new List<short> { 100 },
            new List<short> { 1 });
    }

    public override void QuestObjectives(QuestObjects objects, Actor actor)
    {
    }

    public override FormIndexLists.Quests GetQuestIndex() => QuestIndex;

    public override uint GetQuestFormID() => QuestFormID;

    /*
     * Spawns the exit scene once per server start: two pieces of furniture, a ghoul seated at each,
     * and a corpse next to each ghoul carrying the same item.
     */
    private void LoadQuestObjects()
    {
        // These furniture form IDs are the ones written into OccupiedFurnitureId and
        // DesiredFurnitureId in the timer below. Each furniture position equals the position given
        // to its ghoul.
        WorldState.ObjectManager.CreateAndSpawnObject(0x003A_F0A0, 0, 968624, 1f, Vector3.Zero, new Vector3(-102623.49f, 91388.805f, 14198.529f), WorldStateService.Appalachia, 1, 0, 0, false, false);
        WorldState.ObjectManager.CreateAndSpawnObject(0x003A_F0A8, 0, 983299, 1f, Vector3.Zero, new Vector3(-102469.414f, 91272.586f, 14158.682f), WorldStateService.Appalachia, 1, 0, 0, false, false);

        // IDs are kept in locals because the timer callback looks the actors up by these IDs
        // again.
        uint ghoulJohnnyId = PoolService.GetFreeID(PoolTypes.NPC);
        var johnny = new NPCDefinition
        {
            achrID = ghoulJohnnyId,
            npcID = 0x003A_DDF4,
            npc = (FormIndexLists.NPCs)1348,
            markerID = 0,
            position = new Vector3(-102623.49f, 91388.805f, 14198.529f),
            rotation = Vector3.Zero,
            templateNPC = (FormIndexLists.NPCs)160,
            race = (FormIndexLists.RaceList)29,
            oMods = [],
            Name = "Todd Howard",
            spawnlocationCell = WorldStateService.Appalachia,
            dialog = [
                new ActorDialog { TopicID = 0x0009_B208, DialogID = 0x0009_B209 }
            ]
        };
        var johnnyActor = WorldState.NPCDataHelper.BuildNPC(johnny, true, false);
        // Roaming is turned off, which keeps the ghoul from wandering away from its furniture.
        johnnyActor.AI.SetCanRoam(false);

        uint corpse1Id = PoolService.GetFreeID(PoolTypes.NPC);
        var corpse1 = new NPCDefinition
        {
            achrID = corpse1Id,
            npcID = 0x000A_0E2F,
            npc = (FormIndexLists.NPCs)229,
            markerID = 0,
            position = new Vector3(-102623.49f, 91488.805f, 14198.529f),
            rotation = new Vector3(0, 0, 180),
            templateNPC = (FormIndexLists.NPCs)229,
            race = (FormIndexLists.RaceList)9,
            oMods = [],
            Name = "s76 Developer",
            spawnlocationCell = WorldStateService.Appalachia,
            dialog = []
        };
        var corpse1Actor = WorldState.NPCDataHelper.BuildNPC(corpse1, true, false);
        // Marked dead right after building, so the corpse never acts as a living NPC.
        corpse1Actor.SetDead("By design");

        uint ghoulPeteId = PoolService.GetFreeID(PoolTypes.NPC);
        var pete = new NPCDefinition
        {
            achrID = ghoulPeteId,
            npcID = 0x003A_DDF4,
            npc = (FormIndexLists.NPCs)1348,
            markerID = 0,
            position = new Vector3(-102469.414f, 91272.586f, 14158.682f),
            rotation = Vector3.Zero,
            templateNPC = (FormIndexLists.NPCs)160,
            race = (FormIndexLists.RaceList)29,
            oMods = [],
            Name = "Pete Hines",
            spawnlocationCell = WorldStateService.Appalachia,
            dialog = [
                new ActorDialog { TopicID = 0x0009_B208, DialogID = 0x0009_B209 }
            ]
        };
        var peteActor = WorldState.NPCDataHelper.BuildNPC(pete, true, false);
        peteActor.AI.SetCanRoam(false);

        uint corpse2Id = PoolService.GetFreeID(PoolTypes.NPC);
        var corpse2 = new NPCDefinition
        {
            achrID = corpse2Id,
            npcID = 0x0036_9C18,
            npc = (FormIndexLists.NPCs)1176,
            markerID = 0,
            position = new Vector3(-102469.414f, 91372.586f, 14158.682f),
            rotation = new Vector3(0, 0, 180),
            templateNPC = (FormIndexLists.NPCs)1176,
            race = (FormIndexLists.RaceList)9,
            oMods = [],
            Name = "s76 Developer",
            spawnlocationCell = WorldStateService.Appalachia,
            dialog = []
        };
        var corpse2Actor = WorldState.NPCDataHelper.BuildNPC(corpse2, true, false);
        corpse2Actor.SetDead("By design");

        // Delayed work — needs a few ticks for the NPCs above to be instantiated in the world first.
        WorldState.TimerService.CreateTimer(5.0, _ =>
        {
            {
                // One item instance is built here and passed to both AddItem calls.
                var inst = WorldState.Inventories.BuildDefaultItemInstance(0x0004_FEB0, 0);
                WorldState.Inventories.AddItem(corpse1Id, 0x0004_FEB0, 1, -2, true, (ItemTransferReason)10, true, true,
                    inst, true, true);
                WorldState.Inventories.AddItem(corpse2Id, 0x0004_FEB0, 1, -2, true, (ItemTransferReason)10, true, true,
                    inst, true, true);
            }

            // Seat each ghoul at its placed furniture.
            WorldState.ActorManager.GetActor(ghoulJohnnyId)?.UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.InteractingWithFurniture = true;
                item.OccupiedFurnitureId = 0x003A_F0A0;
                item.DesiredFurnitureId = 0x003A_F0A0;
            });
            WorldState.ActorManager.GetActor(ghoulPeteId)?.UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.InteractingWithFurniture = true;
                item.OccupiedFurnitureId = 0x003A_F0A8;
                item.DesiredFurnitureId = 0x003A_F0A8;
            });
        });
    }
}
