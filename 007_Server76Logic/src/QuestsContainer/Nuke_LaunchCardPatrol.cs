/*
 * Runs a timed patrol event in which a vertibot and its escort fly to a drop point and leave a
 * crate holding a launch card. Starting the story picks the drop and cruise points from marker
 * aliases or from offsets around the player, spawns a marker at the drop point for the flyers to
 * head toward, and sets a timer sized by distance over cruise speed. The crate is dropped once,
 * either when that timer fires or where the vertibot dies, and the dropped flag shares this guard
 * between the two paths. Activating the crate sets stage 100, which starts a 30 second countdown
 * to stage 200 (explosion and crate removal). Stage 1000 then cleans up the flyers and marker and
 * stops the quest.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// A vertibot with an escort of vertibirds flies to a drop point and drops a
    /// launch card crate; opening the crate starts a countdown after which it explodes.
    /// </summary>
    public sealed class Nuke_LaunchCardPatrol : StoryTellerQuestBase
    {
        private const uint VertibotNpc  = 0x003E1351;
        private const uint VertibirdNpc = 0x003E1341;
        private const uint CrateBase    = 0x003E25D9;
        private const uint LaunchCard   = 0x00121CBE;
        private const uint FatManExplosion = 0x001A7FF2;

        private const uint XMarkerBase = 0x0000003B;

        private const uint TargetMarkerAlias = 1;
        private const uint StartMarkerAlias  = 23;
        private const uint VertibotAlias     = 33;
        private const uint CrateAlias        = 34;

        /// <summary>
        /// Three escort slots, and the order of the array sets each bird's sideways offset in the
        /// formation.
        /// </summary>
        private static readonly uint[] VertibirdAliases = { 30, 31, 24 };

        /// <summary>
        /// Used only to size the arrival timer, as world units per second.
        /// </summary>
        private const float CruiseSpeed = 750f;
        private const float CountdownSeconds = 30f;

        private Actor vertibot;
        private TesObject crate;
        private TesObject flightMarker;
        private Vector3 dropPoint;
        /// <summary>
        /// Zero means no arrival timer is pending.
        /// </summary>
        private uint arrivalTimer;
        /// <summary>
        /// Set by the first DropCrate call so that the death path and the timer path never spawn
        /// two crates.
        /// </summary>
        private bool dropped;
        private readonly List<Actor> escorts = new List<Actor>();

        public override void Init(StoryManagerEventData eventData)
        {
            // Must be set before base.Init runs.
            QuestIndex = FormIndexLists.Quests.Nuke_LaunchCardPatrol;
            base.Init(eventData);
        }

        // The flyers and the crate are spawned by this script, never auto-filled.
        internal override bool CanAutoFillStoryAlias(uint aliasId)
            => aliasId != VertibotAlias && aliasId != CrateAlias
               && System.Array.IndexOf(VertibirdAliases, aliasId) < 0;

        internal override void OnStoryStarted()
        {
            WorldStateService world = Story.World;
            Actor player = Story.OwnerActor;
            // With no owning player nothing is spawned and no timer is created.
            if (player == null) return;

            // Without marker aliases the drop falls near the player and the
            // cruise starts 9000 units out from the drop point.
            dropPoint = AliasPosition(TargetMarkerAlias) ?? world.WorldSim.SetHeight(player.Position + new Vector3(3000f, 3000f, 0f), WorldStateService.Appalachia);
            // For example, with no start alias and a drop at (0,0,100), the start is
            // (9000,9000,100), and the next line lifts its Z to max(100,100)+4500 = 4600.
            Vector3 cruiseStart = AliasPosition(StartMarkerAlias) ?? dropPoint + new Vector3(9000f, 9000f, 0f);
            // The cruise always starts 4500 units above whichever of the two points is higher.
            cruiseStart.Z = System.Math.Max(cruiseStart.Z, dropPoint.Z) + 4500f;

            // Must exist before SpawnFlyer, which points each flyer at this marker.
            flightMarker = world.ObjectManager.CreateAndSpawnObject(XMarkerBase, 0, 0, 1, default, dropPoint, WorldStateService.Appalachia);

            vertibot = SpawnFlyer(VertibotNpc, cruiseStart);
            if (vertibot != null)
            {
                // If the vertibot fails to spawn, the alias stays empty and the later steps see
                // vertibot as null.
                Story.FillAlias(VertibotAlias, vertibot.EntityId);
            }

            // Escort slots in a line beside the vertibot.
            for (int i = 0; i < VertibirdAliases.Length; i++)
            {
                // The x offsets run -1200, 0 and +1200 for i = 0, 1 and 2, and every bird sits
                // 1500 behind and 600 above the start.
                Actor bird = SpawnFlyer(VertibirdNpc, cruiseStart + new Vector3(-1200f + 1200f * i, -1500f, 600f));
                if (bird != null)
                {
                    escorts.Add(bird);
                    Story.FillAlias(VertibirdAliases[i], bird.EntityId);
                }
            }

            // With the default points above, the distance is sqrt(9000²+9000²+4500²) = 13500, and
            // 13500/750 gives 18 s, which lies inside the 10 to 120 s clamp.
            float travel = System.Math.Clamp(Vector3.Distance(cruiseStart, dropPoint) / CruiseSpeed, 10f, 120f);
            arrivalTimer = world.TimerService.CreateTimer(travel, _ =>
            {
                // The id is cleared first so that DropCrate does not try to delete the timer that
                // is firing.
                arrivalTimer = 0;
                DropCrate(dropPoint);
            });

            Logging.Write(LogLevel.Debug,
                "Nuke_LaunchCardPatrol: vertibot {0} en route to {1} ({2:0}s) for player {3:X8}",
                vertibot?.EntityId.ToHex() ?? "none", dropPoint, travel, player.EntityId);
        }

        // A shot-down vertibot drops the crate where it fell.
        internal override bool HandleStoryActorDeath(Actor actor, Actor attacker)
        {
            if (actor == null || vertibot == null || actor.EntityId != vertibot.EntityId || dropped) return false;

            // The crate goes down at ground height under where the vertibot died.
            DropCrate(Story.World.WorldSim.SetHeight(actor.Position, WorldStateService.Appalachia));
            return false;
        }

        // Opening the crate starts the countdown.
        internal override bool HandleStoryAliasEvent(uint aliasId, string kind,
                                                     uint actorEntityId, uint targetEntityId)
        {
            // The stage 100 check keeps repeated activations from starting a second countdown.
            if (kind != "activated" || aliasId != CrateAlias || Story.HasStage(100)) return false;

            Story.SetStage(100);
            return false;
        }

        internal override void OnStoryStage(ushort stage)
        {
            // Ignores stage notices that are stale because the quest has ended or already moved
            // past this stage.
            if (!Story.Active || Story.CurrentStage != stage) return;

            WorldStateService world = Story.World;

            switch (stage)
            {
                case 100:
                    world.TimerService.CreateTimer(CountdownSeconds, _ =>
                    {
                        // This re-checks at fire time, since the quest may have stopped or reached
                        // 200 during the countdown.
                        if (Story.Active && !Story.HasStage(200)) Story.SetStage(200);
                    }, false, true);
                    break;

                case 200:
                    // The crate is null when no drop happened or the spawn failed, and in that
                    // case the code goes straight on to stage 1000.
                    if (crate != null)
                    {
                        world.CreateExplosion(crate.EntityId, WorldStateService.Appalachia,
                            FatManExplosion, crate.Position);
                        world.ObjectManager.RemoveObject(crate.EntityId, crate.ResourceId, crate.ReferenceFormID);
                        crate = null;
                    }

                    Story.SetStage(1000);
                    break;

                case 1000:
                    // OnStoryFinished calls Cleanup as well, and because Cleanup clears and nulls
                    // what it releases, a second call finds nothing left to remove.
                    Cleanup();

                    Story.StopQuest();
                    break;
            }
        }

        internal override void OnStoryFinished(bool failed) => Cleanup();

        private void DropCrate(Vector3 at)
        {
            // An inactive quest or an earlier drop makes this call a no-op.
            if (dropped || !Story.Active) return;
            dropped = true;

            // On the death path the pending arrival timer is cancelled so it cannot fire later.
            if (arrivalTimer != 0)
            {
                Story.World.TimerService.Delete(arrivalTimer);
                arrivalTimer = 0;
            }

            WorldStateService world = Story.World;
            crate = world.ObjectManager.CreateAndSpawnObject(CrateBase, 0, 0, 1, default, at, WorldStateService.Appalachia);
            // The dropped flag stays set here, so a failed spawn is not retried.
            if (crate == null)
            {
                Logging.Write(LogLevel.Error, "Nuke_LaunchCardPatrol: failed to spawn the launch card crate at {0}", at);
                return;
            }

            crate.IsQuestItem = true;

            // The crate needs a container holding the launch card.
            if (!world.Inventories.ContainerExists(crate.EntityId))
                world.Inventories.CreateContainer(crate.EntityId);

            // The check keeps the launch card from being added a second time if the container
            // already holds one.
            if (!world.Inventories.ContainerHasItem(crate.EntityId, LaunchCard))
                world.Inventories.AddItem(crate.EntityId, LaunchCard, 1, -2,
                    true, ItemTransferReason.QuestStartingItem);

            Story.FillAlias(CrateAlias, crate.EntityId);

            // A living vertibot switches to hovering over the drop.
            if (vertibot != null && !vertibot.IsDead)
            {
                vertibot.UpdateComponent<RemoteServerActorBehaviorComponent>(item => item.BehaviorComponent.FlyState = Server76.Common.Common.FlyState.Hover);
            }

            Logging.Write(LogLevel.Debug, "Nuke_LaunchCardPatrol: launch card crate {0} dropped at {1}",
                crate.EntityId.ToHex(), at);
        }

        private Vector3? AliasPosition(uint aliasId)
        {
            // Returns null when the alias can't be filled or resolves to id 0 or uint.MaxValue,
            // and callers then fall back to computed offsets.
            if (!Story.TryFillAliasFromPlan(aliasId)) return null;
            uint id = Story.GetAliasEntityId(aliasId);
            return id != 0 && id != uint.MaxValue ? Story.ResolvePosition(id) : null;
        }

        // Spawns a flying NPC and sends it toward the flight marker.
        private Actor SpawnFlyer(uint npcForm, Vector3 position)
        {
            WorldStateService world = Story.World;

            NPC_ record = world.DataService.Get<NPC_>(npcForm);
            if (record == null) return null;

            // Both parse results are ignored, so a name with no matching member leaves that enum
            // at its zero value.
            System.Enum.TryParse("NPC_" + npcForm.ToHex(), out FormIndexLists.NPCs template);
            System.Enum.TryParse("RACE_" + record.Race.ToHex(), out FormIndexLists.RaceList race);

            NPCDefinition definition = new NPCDefinition
            {
                achrID = 0,
                position = position,
                Name = string.Empty,
                npc = template,
                templateNPC = FormIndexLists.NPCs.NPC_None,
                spawnlocationCell = WorldStateService.Appalachia,
                realCellID = WorldStateService.Appalachia,
                race = race,
                npcID = npcForm,
                oMods = null,
                rotation = Vector3.Zero,
                dialog = new System.Collections.Generic.List<ActorDialog>(),
                health = 500,
                resourceId = npcForm,
            };

            Actor actor = world.NPCDataHelper.BuildNPC(definition);
            if (actor == null) return null;

            actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item => item.BehaviorComponent.FlyState = Server76.Common.Common.FlyState.Fly);

            // Without the flight marker the flyer gets no move target.
            if (flightMarker != null) actor.AI.SetMoveToTarget(flightMarker.EntityId);

            return actor;
        }

        private void Cleanup()
        {
            WorldStateService world = Story.World;

            if (arrivalTimer != 0)
            {
                world.TimerService.Delete(arrivalTimer);
                arrivalTimer = 0;
            }

            foreach (Actor bird in escorts)
                if (!bird.IsDead) world.DespawnActor(bird);
            escorts.Clear();

            // The crate itself stays in the world.
            if (vertibot != null && !vertibot.IsDead) world.DespawnActor(vertibot);
            // Nulling the field means later death events no longer match the vertibot and cannot
            // trigger a drop.
            vertibot = null;

            if (flightMarker != null)
            {
                world.ObjectManager.RemoveObject(flightMarker.EntityId, flightMarker.ResourceId, flightMarker.ReferenceFormID);
                flightMarker = null;
            }
        }
    }
}
