/*
 * Resolves an egg cluster when a session activates it. Each cluster gets a single spawn attempt
 * per process. If a chance roll succeeds and the ESM properties name a defender and at least one
 * marker, the defender is resolved into NPC data. A marker is then picked at random to place it,
 * and the NPC is built there through NPCDataHelper. Any missing data stops the attempt quietly,
 * except for a defender whose form or race has no entry in the form index lists, which is logged
 * as a warning.
 */
using System.Numerics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using System;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EggClusterContainerScript : ScriptBase
    {
        /// <summary>
        /// A process-wide set of cluster EntityIds that have already been handled. Only the keys
        /// matter; the byte values carry nothing.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, byte> resolvedClusters = new();

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // TryAdd marks the cluster before the roll. A failed roll or missing data therefore
            // still counts as resolved, and the cluster is never retried.
            if (tesObject == null || !resolvedClusters.TryAdd(tesObject.EntityId, 0))
                return;

            float spawnChance = GetFloatProperty("SpawnChance", 1f);
            // SpawnChance defaults to 1. With 0.3, a roll of 0.5 exceeds it and nothing spawns,
            // while a roll of 0.2 continues.
            if (spawnChance <= 0f || MersenneRandom.Random(0f, 1f) > spawnChance)
                return;

            uint eggDefenderId = GetObjectProperty("EggDefender");
            IReadOnlyList<uint> markers = GetObjectArrayProperty("EggClusterMarkers");
            // Both a defender and at least one marker are required.
            if (eggDefenderId == 0 || markers.Count == 0)
                return;

            LVLN levelledNpc = worldStateService.DataService.Get<LVLN>(eggDefenderId);
            // A levelled NPC list is resolved for the cluster's location. Any other id is looked
            // up directly as base NPC data.
            NPCBaseDataModel npcData = levelledNpc == null
                ? worldStateService.DataService.GetNPCBaseData(eggDefenderId)
                : worldStateService.NPCDataHelper.ProcessLevelledNPC(levelledNpc, tesObject.LocationId);
            if (npcData == null)
                return;

            uint markerId = markers[MersenneRandom.Random(0, markers.Count)];
            TesObject marker = worldStateService.ObjectManager.GetByOriginalFormId(markerId, tesObject.LocationId);
            // The position comes from the live marker object in this location, then the REFR
            // record's stored position, then the cluster's own position. Rotation is zero unless a
            // live marker is found.
            Vector3 position = marker?.Position ?? (worldStateService.DataService.Get<REFR>(markerId)?.Position.ToVector3() ?? tesObject.Position);
            Vector3 rotation = marker?.Rotation ?? Vector3.Zero;
            // The enum member names are built from the hex form ids. If either name is not
            // defined, the defender is not spawned.
            if (!Enum.TryParse($"NPC_{npcData.FormID.ToHex()}", out FormIndexLists.NPCs npcIndex) || !Enum.TryParse($"RACE_{npcData.RaceID.ToHex()}", out FormIndexLists.RaceList raceIndex))
            {
                Logging.Write(LogLevel.Warning, "Egg cluster {0} could not resolve defender {1}", tesObject.EntityId.ToHex(), npcData.FormID.ToHex());
                return;
            }
            // The resolved NPC serves as both npc and templateNPC. The cluster's location is used
            // for both the spawn cell and the real cell, and health starts at the base value.
            var definition = new NPCDefinition
            {
                achrID = 0,
                position = position,
                rotation = rotation,
                Name = npcData.FullName,
                npc = npcIndex,
                templateNPC = npcIndex,
                spawnlocationCell = tesObject.LocationId,
                realCellID = tesObject.LocationId,
                race = raceIndex,
                npcID = npcData.FormID,
                resourceId = npcData.FormID,
                oMods = null,
                dialog = new List<ActorDialog>(),
                health = npcData.BaseHealth
            };
            worldStateService.NPCDataHelper.BuildNPC(definition, true, false);
            Logging.Write(LogLevel.Debug, "Egg cluster {0} spawned {1} at marker {2}", tesObject.EntityId.ToHex(), npcData.FormID.ToHex(), markerId.ToHex());
        }
        public EggClusterContainerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
