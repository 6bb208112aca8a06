/*
 * Spawns the Purveyor NPC into each Rusty Pick location that currently holds a player, including
 * instanced copies of that cell. On each tick it walks the connected peers and checks whether a
 * player's location is The Rusty Pick or an instance parented to it. It spawns a Purveyor there
 * unless one recorded for that location still exists and is alive. The entity id of each spawned
 * Purveyor is kept per location across ticks, so a dead or vanished Purveyor is replaced on a
 * later tick. The join, objective and stage hooks do nothing.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.Cells;
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;

using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Common.FormIDRemapper.FormIndexLists.QuestStageList;


namespace Server76.Logic.QuestsContainer
{
    public class Master_LGV01_MoleMiner : QuestBase
    {
        // The Purveyor NPC base form
        private const uint PurveyorNpc = 0x003F878E;

        private static readonly Vector3 MarkerPos = new Vector3(
            139.3775f, -638.6346f, -139.6769f);

        // The Rusty Pick interior cell
        private const uint RustyPickCell = 0x0010FE68;

        /// <summary>
        /// Maps a location id to the entity id of the Purveyor spawned there. An entry is
        /// overwritten on respawn and is never removed.
        /// </summary>
        private readonly Dictionary<uint, uint> spawnedByLocation = new();

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = Quests.QUST_003FEC65_MASTER_LGV01_MOLEMINER;

            base.Init(eventData);

            Logging.Write(LogLevel.FULLDEBUG, "Server creating instance of QUST_003FEC65 <Master_LGV01_MoleMiner> (Purveyor)");
        }

        // Spawns the Purveyor in each Rusty Pick location that holds a player
        // and has no living Purveyor spawned by this quest.
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            // Sessions that are null or have no active actor are skipped, as are players outside
            // The Rusty Pick.
            foreach (AccountSession session in WorldState.ActorManager.GetPeers())
            {
                Actor actor = session?.ActiveActor;

                if (actor == null || !IsInRustyPick(actor.LocationId))
                {
                    continue;
                }

                // A stale entry, whose entity is gone, is not an Actor or is dead, falls through
                // so a new Purveyor is spawned.
                if (spawnedByLocation.TryGetValue(actor.LocationId, out uint purveyorId) &&
                    WorldState.ObjectManager[purveyorId] is Actor existing && !existing.IsDead)
                {
                    continue;
                }

                Actor purveyor = SpawnPurveyor(actor.LocationId);

                if (purveyor == null)
                {
                    continue;
                }

                // The id is recorded only after a successful spawn, so a failed spawn is tried
                // again on the next tick for the same location.
                spawnedByLocation[actor.LocationId] = purveyor.EntityId;

                Logging.Write(LogLevel.INFO,
                    $"Master_LGV01: Purveyor Murmrgh spawned at The Rusty Pick (location 0x{actor.LocationId:X8}) for {TypeHelpers.ToHex(actor.EntityId)}.");
            }
        }

        // True in The Rusty Pick itself or in an instanced cell whose parent
        // is The Rusty Pick.
        private bool IsInRustyPick(uint locationId)
        {
            // Zero and uint.MaxValue are treated as having no location.
            if (locationId == 0 || locationId == uint.MaxValue)
            {
                return false;
            }

            // An instance id such as 0xFC003ABC is looked up below under the key 0xFC000000, and
            // it matches only if that instance's parent cell is The Rusty Pick.
            if (locationId == RustyPickCell)
            {
                return true;
            }

            // Instanced cell ids lie in 0xFC000000-0xFC7FFFFF; the instance
            // is looked up with the low 14 bits of the id cleared.
            return locationId >= 0xFC000000u && locationId <= 0xFC7FFFFFu &&
                   WorldState.CellManager.instancedCells.TryGetValue(locationId & 0xFFFFC000u, out InstancedCell cell) &&
                   cell.ParentCell == RustyPickCell;
        }

        private Actor SpawnPurveyor(uint locationId)
        {
            try
            {
                NPCBaseDataModel data = WorldState.DataService.GetNPCBaseData(PurveyorNpc);

                if (data == null)
                {
                    Logging.Write(LogLevel.ERROR, $"Master_LGV01: Purveyor NPC base 0x{PurveyorNpc:X8} missing.");

                    return null;
                }

                // If parsing fails, race and npcBase keep their enum defaults; the result is not
                // checked.
                Enum.TryParse("RACE_" + TypeHelpers.ToHex(data.RaceID), out RaceList race);
                Enum.TryParse("NPC_" + TypeHelpers.ToHex(PurveyorNpc), out NPCs npcBase);

                // When the template id has no matching NPCs member, the Purveyor's own base is
                // used as its template.
                if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(data.DefaultTemplateID), out NPCs templateBase))
                {
                    templateBase = npcBase;
                }

                // Places the Purveyor at the fixed MarkerPos inside the given location; health
                // falls back to 1000 when the base data gives none.
                NPCDefinition definition = new()
                {
                    achrID = 0,
                    npcID = PurveyorNpc,
                    npc = npcBase,
                    templateNPC = templateBase,
                    race = race,
                    Name = string.IsNullOrEmpty(data.FullName) ? data.ShortName : data.FullName,
                    position = MarkerPos,
                    rotation = Vector3.Zero,
                    spawnlocationCell = locationId,
                    realCellID = locationId,
                    dialog = new List<ActorDialog>(),
                    health = data.BaseHealth > 0 ? data.BaseHealth : 1000f,
                    resourceId = PurveyorNpc
                };

                // A null result from the build is returned as is, which makes Tick skip that
                // location for this tick.
                Actor purveyor = WorldState.NPCDataHelper.BuildNPC(definition, false, false);

                purveyor?.AI?.SetAlwaysActive(true);

                return purveyor;
            }
            catch (Exception e)
            {
                // Any exception during the lookup or the build is logged and treated as a failed
                // spawn.
                Logging.Write(LogLevel.ERROR, $"Master_LGV01: failed to spawn the Purveyor: {e.Message}");

                return null;
            }
        }

        /// <summary>
        /// Players do not join the quest, and it has no objectives or stages; only Tick drives it.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session) { }

        public override void QuestObjectives(QuestObjects objects, Actor actor) { }

        public override void QuestStages(QuestObjects objects, Actor actor) { }

        public override Quests GetQuestIndex()
        {
            return QuestIndex;
        }

        public override uint GetQuestFormID()
        {
            return QuestFormID;
        }
    }
}
