using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.ESM.Signatures;
using FlyState = Server76.Common.Common.FlyState;
using WorldSpaceSignature = Server76.Common.Common.WorldSpaceSignature;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// GQ_DropGovt air-drop event. When triggered by <see cref="GQ_DropGovtIntro"/>, a marker is
    /// placed at the drop point nearest to the triggering actor and a vertibot flies towards it.
    /// After <see cref="FlightSeconds"/> the crate is dropped, the vertibot flies away and every
    /// player in Appalachia within <see cref="JoinRadius"/> of the drop point gets a GQ_DropGovt
    /// instance. Crate and vertibot are removed after <see cref="DespawnSeconds"/>.
    /// </summary>
    public class GQ_DropGovtMaster : QuestBase
    {
        private const uint VertibotNpc = 0x00004049;           // NPC_ "VertibotNPC"
        private const uint DropCrateBase = 0x0000FFEC;         // "Vertibot_DropCrate_Govt01"
        private const uint AirDropMarkerBase = 0x00017F68;     // "SQ_AirDropMarker" - the drop zones
        private const uint XMarkerBase = 0x0000003B;           // "XMarker"
        private const uint GQ_DropGovtKeywordId = 0x0033_666A; // keyword that starts a GQ_DropGovt instance

        private const float FlightSeconds = 18f;           // time from the request to the crate drop
        private const float DespawnSeconds = 600f;         // crate and vertibot are removed after 10 minutes
        private const float JoinRadius = 8000f;            // players within this distance of the drop point join

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.GQ_DropGovtMaster;
            base.Init(eventData);

            // Cache the positions of all SQ_AirDropMarker references as drop points.
            foreach (var m in WorldState.DataService.QueryByRefrId(AirDropMarkerBase))
                dropPoints.Add(new Vector3(m.positionX, m.positionY, m.positionZ));

            Logging.Write(LogLevel.Debug,
                "GQ_DropGovtMaster init - cached {0} SQ_AirDropMarker drop points.", dropPoints.Count);
        }

        /// <summary>Starts an air drop at the drop point nearest to <paramref name="trigger"/>.</summary>
        public void TriggerAirDrop(Server76.Logic.World.Classes.Actor trigger)
        {
            if (trigger == null) return;

            float distance;
            var dropPoint = NearestDropPoint(trigger.Position, out distance);
            // Vector3.Zero stands for no drop point, so a drop point at the origin is handled the
            // same way as having none.
            if (dropPoint == Vector3.Zero)
                dropPoint = trigger.Position; // no drop point found - drop at the trigger

            Logging.Write(LogLevel.Trace,
                "GQ_DropGovtMaster - air-drop requested by {0}; drop point {1} ({2:0}u away).",
                TypeHelpers.ToHex(trigger.EntityId), dropPoint, distance);

            // The marker the vertibot flies to.
            var marker = WorldState.ObjectManager.CreateAndSpawnObject(XMarkerBase, 0, 0, 1f, Vector3.Zero, dropPoint,
                WorldStateService.Appalachia, 1, 0, 0, true, false, 0, false, 0, 0, false, 0, 0, false, false, 500f,
                false, false, default, false, false, false, default, WorldSpaceSignature.STAT);

            // The vertibot starts away from the drop point and flies to the marker.
            var bornPoint = dropPoint + new Vector3(9000f, 9000f, 4500f);
            // The spawn offset puts the vertibot 13,500 units from the drop point (the square root
            // of 9000² + 9000² + 4500²).
            var vertibot = SpawnVertibot(bornPoint);
            // If either spawn fails, the vertibot gets no target, but the timer below still runs
            // and the crate still drops.
            if (vertibot != null && marker != null)
            {
                vertibot.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    item.BehaviorComponent.FlyState = FlyState.FlyAwayToDoor;
                });
                vertibot.AI.SetMoveToTarget(marker.EntityId);
            }

            // The crate drops after a fixed 18 seconds, whether or not the vertibot has arrived.
            // The vertibot may be null here, and DeliverDrop allows for that.
            TimerService.CreateTimer(FlightSeconds, _ => DeliverDrop(dropPoint, vertibot));
            if (marker != null)
                TimerService.CreateTimer(FlightSeconds + DespawnSeconds,
                    _ => WorldState.ObjectManager.RemoveObject(marker.EntityId, marker.ResourceId, marker.ReferenceFormID, false));
        }

        private void DeliverDrop(Vector3 dropPoint, Actor vertibot)
        {
            var crate = WorldState.ObjectManager.CreateAndSpawnObject(DropCrateBase, 0, 0, 1f, Vector3.Zero, dropPoint,
                WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f,
                false, false, default, false, false, false, default, WorldSpaceSignature.CONT);
            // Without a crate nothing further happens: no player joins and no despawn timer
            // starts.
            if (crate == null)
            {
                Logging.Write(LogLevel.Warning,
                    "GQ_DropGovtMaster - failed to spawn DropCrate_Govt01 at {0}.", dropPoint);
                return;
            }
            crate.IsQuestItem = true;

            // The vertibot leaves.
            if (vertibot != null)
            {
                vertibot.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    item.BehaviorComponent.FlyState = FlyState.FlyingAway;
                });
            }

            // Players in Appalachia near the drop point join the crate event.
            int joinedPlayers = 0;
            foreach (var peer in WorldState.ActorManager.GetPeers())
            {
                var player = peer?.ActiveActor;
                // Peers without an active actor, and players outside Appalachia, are skipped.
                if (player == null || player.LocationId != WorldStateService.Appalachia)
                    continue;
                // A player exactly 8000 units away still joins, because only a greater distance is
                // excluded.
                if (Vector3.Distance(player.Position, dropPoint) > JoinRadius)
                    continue;

                // Each nearby player gets a separate instance, and every instance points at the
                // same crate.
                StartInstanceForPlayer(player, crate.EntityId);
                joinedPlayers++;
            }

            Logging.Write(LogLevel.Trace,
                "GQ_DropGovtMaster - crate {0} dropped; started GQ_DropGovt for {1} nearby player(s).",
                TypeHelpers.ToHex(crate.EntityId), joinedPlayers);

            // This timer starts at the drop, so crate and vertibot are removed 618 seconds after
            // the trigger.
            TimerService.CreateTimer(DespawnSeconds, _ => Cleanup(crate, vertibot));
        }

        // Raises the GQ_DropGovt keyword event for the player, pointing it at the crate.
        private void StartInstanceForPlayer(Actor player, uint crateEntityId)
        {
            // The event's location is the exterior cell the player stands in, not the cell of the
            // drop point.
            uint cellId = WorldState.DataService.GetExteriorCellId(player.LocationId, player.CurrentCell.X, player.CurrentCell.Y);
            WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = player,
                keywordID = GQ_DropGovtKeywordId,
                objectRefID1 = crateEntityId,
                locationId = cellId
            }, GQ_DropGovtKeywordId);
        }

        private Actor SpawnVertibot(Vector3 position)
        {
            var database = WorldState.DataService.Get<NPC_>(VertibotNpc);
            // A missing NPC_ record gives no vertibot. Callers treat a null actor as a failed
            // spawn.
            if (database == null)
                return null;

            // The TryParse results are ignored, so a name with no matching entry leaves the
            // default enum value.
            System.Enum.TryParse<FormIndexLists.NPCs>("NPC_" + TypeHelpers.ToHex(VertibotNpc), out var npcIndex);
            System.Enum.TryParse<FormIndexLists.RaceList>("RACE_" + TypeHelpers.ToHex(database.Race), out var race);

            var npc = new NPCDefinition
            {
                achrID = 0u,
                position = position,
                Name = "",
                npc = npcIndex,
                templateNPC = 0u,
                spawnlocationCell = WorldStateService.Appalachia,
                realCellID = WorldStateService.Appalachia,
                race = race,
                npcID = VertibotNpc,
                oMods = null,
                rotation = Vector3.Zero,
                dialog = new System.Collections.Generic.List<ActorDialog>(),
                health = 500f,
                resourceId = VertibotNpc
            };

            var actor = WorldState.NPCDataHelper.BuildNPC(npc, true);

            if (actor != null)
            {
                actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    item.BehaviorComponent.FlyState = FlyState.FlyAwayToDoor;
                });
            }
            return actor;
        }

        // Finds the cached drop point nearest to the given position; Vector3.Zero if there is none.
        private Vector3 NearestDropPoint(Vector3 from, out float distance)
        {
            distance = float.MaxValue;
            var result = Vector3.Zero;
            foreach (var source in dropPoints)
            {
                // Squared distances are compared to avoid a square root per point, and the root is
                // taken once at the end. For points 3000 and 4000 away this compares 9,000,000
                // with 16,000,000 and returns the first, at distance 3000.
                float dd = Vector3.DistanceSquared(from, source);
                if (dd < distance)
                {
                    distance = dd;
                    result = source;
                }
            }
            // With no drop points the distance stays float.MaxValue, and that value is what the
            // trigger logs.
            if (result != Vector3.Zero)
                distance = System.MathF.Sqrt(distance);
            return result;
        }

        /// <summary>
        /// Either argument may be null, because the vertibot spawn can fail before this timer is
        /// set.
        /// </summary>
        private void Cleanup(TesObject crate, Actor vertibot)
        {
            if (vertibot != null)
                WorldState.DespawnActor(vertibot);
            if (crate != null)
                WorldState.ObjectManager.RemoveObject(crate.EntityId, crate.ResourceId, crate.ReferenceFormID, false);
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
        }

        // Positions of the SQ_AirDropMarker references, cached at Init.
        private readonly System.Collections.Generic.List<Vector3> dropPoints = new System.Collections.Generic.List<Vector3>();
    }
}
