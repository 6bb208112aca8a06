using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// DefaultEMSBossTriggerScript: when a player enters the trigger, a boss encounter wave is spawned at the
/// trigger's linked reference (or at the trigger itself) through EncounterWaveSpawner. The spawned actors
/// are kept always active, and the trigger re-arms only after a cooldown.
/// </summary>
public class DefaultEMSBossTriggerScript : AuthoredTriggerScriptBase
{
    /// <summary>Encounter type keyword form id used for the boss wave.</summary>
    private const uint LocEncMainCurrent = 1234361u;

    /// <summary>Re-trigger cooldown: the room re-arms after 30 minutes so repeated entries won't stack bosses.</summary>
    private const uint CooldownMs = 1800000u;

    /// <summary>
    /// Static, so the cooldown is kept per trigger entity across all script instances and outlives
    /// any single instance.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, uint> lastFired = new();

    public DefaultEMSBossTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnTriggerEnter(Actor actor, TesObject trigger)
    {
        // Only session-bound, non-AI actors start the boss wave.
        if (actor?.Session == null || actor.IsAI || trigger == null)
            return;

        uint now = worldStateService.Timestamp;
        // Unsigned subtraction keeps the gap correct if Timestamp wraps past uint.MaxValue.
        if (lastFired.TryGetValue(trigger.EntityId, out uint last) && now - last < CooldownMs)
            return;
        // Stamped before spawning, so a spawn that yields no actors still starts the cooldown.
        lastFired[trigger.EntityId] = now;

        TesObject? refr = ClientScriptCalls.Resolve(worldStateService, trigger, ClientScriptCalls.LinkedRef(worldStateService, trigger));
        // Falls back to the Appalachia location when the actor has none.
        uint location = actor.LocationId != 0 ? actor.LocationId : WorldStateService.Appalachia;
        Vector3 pos = refr?.Position ?? trigger.Position;
        // Snaps the spawn point to ground height when WorldSim is available. Otherwise the
        // unadjusted position is used.
        pos = worldStateService.WorldSim?.SetHeight(pos, location) ?? pos;

        QuestWave wave = new()
        {
            Id = $"DefaultEMSBossTrigger {trigger.EntityId:X8}",
            EncounterTypeKeyword = LocEncMainCurrent,
            BossWave = true,
            Difficulty = 3
        };
        List<Actor> spawned = EncounterWaveSpawner.Spawn(worldStateService, wave, pos, location, null, true);
        foreach (Actor boss in spawned)
            boss.AI?.SetAlwaysActive(true);

        Logging.Write(LogLevel.Story, "DefaultEMSBossTrigger {0}: spawned {1} boss encounter actor(s)", TypeHelpers.ToHex(trigger.EntityId), spawned.Count);
    }

    public override void Init()
    {
        // No load-time state to set up.
    }

    public override void Dispose()
    {
    }
}
