/*
 * Spawns a mole miner NPC when the quest starts. Init resolves the quest index, picks a random
 * peer with an active actor, and builds the NPC at that actor's cell and position. It then gives
 * the NPC four items and draws its weapon. A 120-second timer picks a peer again and makes the NPC
 * follow it if that peer has a session. Tick only defers to the base class; the join and objective
 * hooks do nothing.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class SF07_MoeDigsSafety : QuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        // The quest index is the loaded quest list's index of the quest's form ID.
        QuestIndex = (FormIndexLists.Quests)WorldState.DataService.GetQUSTIndex(0x0004BBFB);
        base.Init(eventData);

        Logging.Info($"Server creating instance of QUST_0004BBFB - Moe Digs Safety");

        // If no peer is chosen, the check below ends Init without spawning anything.
        var player = WorldState.ActorManager.GetPeers().Where(item => item.ActiveActor != null).Random();

        if (player?.ActiveActor == null)
            return;

        NPCDefinition definition = new()
        {
            achrID = 0,
            npc = FormIndexLists.NPCs.NPC_AFF_MoleMiner,
            npcID = 3329572,
            templateNPC = FormIndexLists.NPCs.NPC_AFF_MoleMiner,
            spawnlocationCell = player.ActiveActor.LocationId,
            position = player.ActiveActor.Position,
            race = FormIndexLists.RaceList.RACE_Human,
            Name = "Moe The Mole"
        };

        var moeActor = WorldState.NPCDataHelper.BuildNPC(definition);

        WorldState.Inventories.AddItem(moeActor.EntityId, 0x027d00, 1, -2, true,
            Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter, true);
        WorldState.Inventories.AddItem(moeActor.EntityId, 0x00739f, 1, -2, true,
            Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter, true);
        WorldState.Inventories.AddItem(moeActor.EntityId, 0x55c150, 1, -2, true,
            Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter, true);
        // This last item is added with a count of 999; the other three are added once each.
        WorldState.Inventories.AddItem(moeActor.EntityId, 0x18abdf, 999, -2, true,
            Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter, true);

        WorldState.Spawners.ToggleDrawWeapon(moeActor);

        moeActor.UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
        {
            item.BehaviorComponent.GunState = GunState.FirstPersonAiming;
        });

        // These two updates run in order, so the gun state left afterwards is DrawWeaponStance.
        moeActor.UpdateComponent<RemoteServerActorBehaviorComponent>((item) =>
        {
            item.BehaviorComponent.GunState = GunState.DrawWeaponStance;
        });

        WorldState.TimerService.CreateTimer(120, (uint id) =>
        {
            // The closure reassigns the captured player variable, so the follow target is chosen
            // again when the timer fires and can differ from the peer used at spawn.
            player = WorldState.ActorManager.GetPeers().Where(item => item.ActiveActor != null).Random();

            if (player?.ActiveActor != null && player.ActiveActor.Session != null)
                moeActor.AI.Follow(player.ActiveActor);
        }, true, true, true, 0);
    }

    public override void Tick(float deltaTime) => base.Tick(deltaTime);
    public override void ActorJoinQuest(AccountSession session) { }
    public override void QuestObjectives(QuestObjects objects, World.Classes.Actor actor) { }
}
