// WARNING: This file is auto-generated.
using System;
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Small-fissure trigger with per-object cooldown and configurable spawn chance.
    /// </summary>
    public class SQ_FissureSpawnTriggerScript : ScriptBase
    {
        private readonly ConcurrentDictionary<uint, byte> coolingDown = new();

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject trigger)
        {
            if (actor?.Session is null || trigger is null) return;
            if (!coolingDown.TryAdd(trigger.EntityId, 0)) return;

            int chance = Math.Clamp(GetIntProperty("ChanceToSpawn", 0), 0, 100);
            bool spawnRoll = chance >= 100 || (chance > 0 && MersenneRandom.Random(0, 100) < chance);

            uint onSuccessKeyword = GetObjectProperty("SQ_SmallFissureSpawnerStart");

            if (spawnRoll && onSuccessKeyword != 0)
            {
                worldStateService.StoryManager?.InvokeScriptEvent(new StoryManagerEventData
                {
                    actor = actor,
                    keywordID = onSuccessKeyword,
                    locationId = trigger.LocationId != 0 ? trigger.LocationId : actor.LocationId,
                    objectRefID1 = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId
                }, onSuccessKeyword);
            }

            // Cooldown depends on whether a spawn was rolled.
            float cooldown = spawnRoll
                ? GetFloatProperty("TiggerCoolDownOnSuccessfulSpawn")
                : GetFloatProperty("TriggerCoolDown");

            if (cooldown <= 0f)
            {
                coolingDown.TryRemove(trigger.EntityId, out _);
                return;
            }

            uint triggerId = trigger.EntityId;
            worldStateService.TimerService.CreateTimer(cooldown,
                _ => coolingDown.TryRemove(triggerId, out byte timerDummy), repeat: false);
        }

        public override void Dispose() => coolingDown.Clear();

        #region Constructor
        public SQ_FissureSpawnTriggerScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
        #endregion
    }
}
