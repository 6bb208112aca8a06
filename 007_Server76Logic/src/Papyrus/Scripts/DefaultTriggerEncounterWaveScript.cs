/*
 * Spawns an encounter wave when a player-side actor steps into the trigger's footprint, then
 * disarms the trigger until an optional timer re-arms it. OnTriggerEnter reads the keyword, boss
 * flag and difficulty from the script properties and builds a QuestWave. It hands the wave to
 * EncounterWaveSpawner at the trigger position, snapped to ground height, and keeps every spawned
 * actor's AI always active.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.StoryTeller;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultTriggerEncounterWaveScript : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public DefaultTriggerEncounterWaveScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // AI actors do nothing, and neither does a trigger already disarmed by an earlier spawn.
        if (actor == null || actor.IsAI || !tesObject.CanActivate)
            return;

        uint encounterTypeKeyword = GetObjectProperty("EncounterTypeKeyword");
        if (encounterTypeKeyword == 0)
            return;

        // A LocationId of 0 falls back to the Appalachia location.
        uint locationId = actor.LocationId != 0 ? actor.LocationId : WorldStateService.Appalachia;
        // Without a WorldSim, the raw trigger position is used with no height adjustment.
        Vector3 position = worldStateService.WorldSim?.SetHeight(tesObject.Position, locationId, false) ?? tesObject.Position;
        // For keyword 0x0012AB34 the Id is "DefaultTriggerEncounterWave 0x0012AB34". Missing
        // properties give a non-boss wave at difficulty 2.
        QuestWave wave = new()
        {
            Id = $"DefaultTriggerEncounterWave 0x{encounterTypeKeyword:X8}",
            EncounterTypeKeyword = encounterTypeKeyword,
            BossWave = GetBooleanProperty("BossWave", false),
            Difficulty = GetIntProperty("Difficulty", 2),
        };

        List<Actor> spawned = EncounterWaveSpawner.Spawn(worldStateService, wave, position, locationId, null, true, 0);
        foreach (Actor spawnedActor in spawned)
            spawnedActor.AI?.SetAlwaysActive(true);

        // When ResetTimeSeconds is zero or less no timer is made, so the trigger stays disarmed
        // from here on.
        tesObject.CanActivate = false;
        float resetSeconds = GetFloatProperty("ResetTimeSeconds");
        if (resetSeconds > 0)
        {
            worldStateService.TimerService.CreateTimer(resetSeconds, _ => tesObject.CanActivate = true, false, true, resetSeconds >= 300f, 0);
        }

        Logging.Write(LogLevel.Debug, "DefaultTriggerEncounterWaveScript: {0} spawned {1} from wave 0x{2:X8}", TypeHelpers.ToHex(tesObject.EntityId), spawned.Count, encounterTypeKeyword);
    }

    public override void Dispose()
    {
    }
}
