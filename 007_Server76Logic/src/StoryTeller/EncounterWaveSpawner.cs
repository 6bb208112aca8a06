/*
 * Spawns groups of NPCs for quest waves or from explicit base form IDs. Spawn picks an encounter
 * record for the wave's keyword, decides how many actors to make and where, and hands each one to
 * SpawnActor; SpawnExplicit does the same for a caller-given list of bases. SpawnActor resolves
 * the base, falling back to a levelled list, places the actor on a ring around its anchor or in
 * the nearest robot pod, and builds it through the world's NPC helper. Failed spawns are dropped,
 * so the returned list can be shorter than the count asked for.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.StoryTeller;

public static class EncounterWaveSpawner
{
    private const uint ActorTypeRobot = 0x2CB73;
    private const float RobotPodSearchRadius = 3000f;

    public static List<Actor> Spawn(
        WorldStateService world,
        QuestWave wave,
        Vector3 center,
        uint location,
        IReadOnlyList<Vector3> points = null,
        bool stageRobotsInPods = true,
        int countOverride = 0)
    {
        var spawned = new List<Actor>();
        if (world == null || wave == null) return spawned;

        // Encounters whose EditorId contains "Boss" are kept for boss waves and dropped for normal
        // ones; if none match, every encounter is eligible, and the first in the chosen list is
        // used.
        var encounters = world.DangerRoom?.WavesForKeyword(wave.EncounterTypeKeyword);
        if (encounters == null || encounters.Count == 0) return spawned;
        var matches = encounters
            .Where(record => wave.BossWave == (record.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) ?? false))
            .ToList();
        var encounter = (matches.Count > 0 ? matches : encounters)[0];
        var definitions = encounter.Waveencounterdefinitions;
        if (definitions == null || definitions.Count == 0) return spawned;

        int count = countOverride > 0 ? countOverride : ActorCount(wave);
        // pointStart rotates where the sequence begins: with 3 points, start 2 and count 4, the
        // actors go to points 2, 0, 1, 2.
        int pointStart = points != null && points.Count > 0
            ? MersenneRandom.Random(0, points.Count)
            : 0;
        for (int i = 0; i < count; i++)
        {
            var spawnPoint = points != null && points.Count > 0
                ? points[(i + pointStart) % points.Count]
                : center;
            // Definitions also cycle by index. With spawn points each actor gets a tight 40 to 140
            // ring around its point; without them all actors share center with the wider default
            // 250 to 450 ring, separated by their index angle.
            var actor = points != null && points.Count > 0
                ? SpawnActor(world, definitions[i % definitions.Count].Spawnreference,
                    spawnPoint, location, i, 40f, 140f, stageRobotsInPods)
                : SpawnActor(world, definitions[i % definitions.Count].Spawnreference,
                    center, location, i, stageInPods: stageRobotsInPods);
            if (actor != null) spawned.Add(actor);
        }
        return spawned;
    }

    /// <summary>
    /// An override above zero wins; otherwise Difficulty is clamped to 1..5 and one is added,
    /// giving 2 to 6 actors (Difficulty 0 gives 2, 3 gives 4, 9 gives 6).
    /// </summary>
    internal static int ActorCount(QuestWave wave)
    {
        return wave.MaxWaveActorsOverride > 0
            ? wave.MaxWaveActorsOverride
            : Math.Clamp(wave.Difficulty, 1, 5) + 1;
    }

    public static List<Actor> SpawnExplicit(
        WorldStateService world, IEnumerable<uint> bases, Vector3 center,
        uint location, int count = 1, float radiusMin = 250f, float radiusMax = 450f)
    {
        var spawned = new List<Actor>();
        // Zero IDs are dropped before cycling; the Math.Max below makes a count of zero or less
        // still spawn one actor.
        var spawnBases = bases?.Where(value => value != 0).ToList();
        if (world == null || spawnBases == null || spawnBases.Count == 0) return spawned;

        for (int i = 0; i < Math.Max(1, count); i++)
        {
            var actor = SpawnActor(world, spawnBases[i % spawnBases.Count], center, location, i,
                radiusMin, radiusMax);
            if (actor != null) spawned.Add(actor);
        }
        return spawned;
    }

    private static Actor SpawnActor(
        WorldStateService world, uint baseFormId, Vector3 center,
        uint location, int index, float radiusMin = 250f,
        float radiusMax = 450f, bool stageInPods = true)
    {
        try
        {
            // A base with no direct NPC data is tried as a levelled list for this location; if
            // both lookups fail, the spawn is skipped.
            var npcBase = world.DataService.GetNPCBaseData(baseFormId)
                ?? world.NPCDataHelper.ProcessLevelledNPC(world.ESM?.GetRawLvln(baseFormId), location);
            if (npcBase == null) return null;
            // When stageInPods is set and the NPC is a robot, the nearest robot pod within
            // RobotPodSearchRadius of center is chosen; otherwise, or if none is found, robotPod
            // stays null.
            var robotPod = stageInPods && IsRobot(world, npcBase)
                ? world.ObjectManager
                    .FurnitureNear(center, location, RobotPodSearchRadius)
                    .Where(item => RobotPods.IsRobotPod(world.DataService.Get<FURN>(item.ReferenceFormID)))
                    .OrderBy(item => Vector3.DistanceSquared(item.Position, center))
                    .FirstOrDefault()
                : null;

            // Steps of π/3 put six consecutive indices 60 degrees apart, plus up to about 0.6
            // radians of jitter; index 6 returns to the first direction.
            double angle = index * Math.PI / 3 + MersenneRandom.Random(0, 60) * 0.01;
            radiusMin = Math.Max(0, radiusMin);
            // Keeps the range non-negative and ordered; for example, min 250, max 450 and a draw
            // of 5000 give a radius of 350.
            radiusMax = Math.Max(radiusMin, radiusMax);
            float radius = radiusMin + (float)(MersenneRandom.Random(0, 10000) / 10000d
                * (radiusMax - radiusMin));
            // A found pod replaces the ring position entirely; Z is always taken from center.
            Vector3 position = robotPod?.Position ?? new Vector3(
                center.X + (float)(Math.Cos(angle) * radius),
                center.Y + (float)(Math.Sin(angle) * radius),
                center.Z);

            // A failed parse leaves the enum at its default value; only the template has a
            // fallback, to the NPC's own entry.
            Enum.TryParse("RACE_" + npcBase.RaceID.ToHex(),
                out FormIDRemapper.FormIndexLists.RaceList racePick);
            Enum.TryParse("NPC_" + npcBase.FormID.ToHex(),
                out FormIDRemapper.FormIndexLists.NPCs npcPick);
            if (!Enum.TryParse("NPC_" + npcBase.DefaultTemplateID.ToHex(),
                    out FormIDRemapper.FormIndexLists.NPCs templatePick))
                templatePick = npcPick;

            var def = new NPCDefinition
            {
                achrID = 0,
                npcID = npcBase.FormID,
                npc = npcPick,
                templateNPC = templatePick,
                race = racePick,
                Name = string.IsNullOrEmpty(npcBase.FullName) ? npcBase.ShortName : npcBase.FullName,
                position = position,
                spawnlocationCell = location
            };

            var actor = world.NPCDataHelper.BuildNPC(def);
            if (actor != null && robotPod != null)
                world.CellManager.TryStageSpawnedRobotInPod(actor, robotPod);
            return actor;
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.DangerRoom,
                "Encounter wave spawn of 0x{0:X8} failed: {1}", baseFormId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Checks the robot keyword on the NPC first, then on its race.
    /// </summary>
    private static bool IsRobot(WorldStateService world, NPCBaseDataModel npcBase)
    {
        if (npcBase.Keywords?.Contains(ActorTypeRobot) ?? false) return true;
        var race = world.DataService.Get<RACE>(npcBase.RaceID);
        return race?.Keywordslist?.Keywords?.Contains(ActorTypeRobot) ?? false;
    }
}
