using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;
using System.Linq;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// The first hit moves the heart to ClosedCombat. Then it loops: OpenWaiting after 8–12 s,
/// OpenAttacking after 2–4 s more, and ClosedCombat after 4 s, so one loop takes 14–20 s. The loop
/// ends at Destroyed or when the heart spawns again.
/// </summary>
public class V94_1_StranglerHeartScript : VaultRaidScriptBase
{
    protected override string ScriptName => nameof(V94_1_StranglerHeartScript);
    /// <summary>
    /// Holds the ids of hearts whose cycle is running, each with its cycle's token. TryAdd ensures
    /// only the first hit starts a cycle.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, object> fighting = new();

    private const uint ClosedInitial = 0u;
    private const uint ClosedCombat = 1u;
    private const uint OpenWaiting = 2u;
    private const uint OpenAttacking = 3u;
    private const uint Destroyed = 4u;
    private const int DefeatedDestructionStage = 1;

    public override void OnObjectSpawn(TesObject tesObject)
    {
        if (tesObject is null)
        {
            return;
        }
        // Clearing the id on spawn stops the running cycle and lets a respawned heart start a fresh
        // cycle on its next hit.
        fighting.TryRemove(tesObject.EntityId, out _);
        SetState(tesObject, ClosedInitial);
    }

    public override void OnObjectHit(TesObject target, Actor attacker)
    {
        if (target is null || GetState(target) == Destroyed)
        {
            return;
        }
        // Runs on every hit, 0.1 s later, so defeat is checked even when a cycle is already
        // running.
        After(0.1, () => CheckDefeated(target, attacker));

        var cycle = new object();
        if (fighting.TryAdd(target.EntityId, cycle))
        {
            SetState(target, ClosedCombat, notifyClient: true);
            Cycle(target, attacker, cycle);
        }
    }

    private void Cycle(TesObject heart, Actor attacker, object cycle)
    {
        if (GetState(heart) == Destroyed || heart.Deleted)
        {
            return;
        }

        After(Random(8, 12), () =>
        {
            // Each delayed step re-checks Destroyed and its token, so a heart destroyed or
            // respawned mid-cycle gets no further state changes from this cycle.
            if (GetState(heart) == Destroyed || fighting.GetValueOrDefault(heart.EntityId) != cycle)
            {
                return;
            }
            SetState(heart, OpenWaiting, notifyClient: true);

            After(Random(2, 4), () =>
            {
                if (GetState(heart) == Destroyed || fighting.GetValueOrDefault(heart.EntityId) != cycle)
                {
                    return;
                }
                SetState(heart, OpenAttacking, notifyClient: true);

                After(4, () =>
                {
                    if (GetState(heart) == Destroyed || fighting.GetValueOrDefault(heart.EntityId) != cycle)
                    {
                        return;
                    }
                    SetState(heart, ClosedCombat, notifyClient: true);
                    Cycle(heart, attacker, cycle);
                });
            });
        });
    }
    
    private void CheckDefeated(TesObject heart, Actor attacker)
    {
        // The heart counts as defeated once DestructibleStage reaches 1. The Destroyed check makes
        // everything below run at most once per heart.
        if (GetState(heart) == Destroyed || heart.DestructibleStage < DefeatedDestructionStage)
        {
            return;
        }

        SetState(heart, Destroyed, notifyClient: true);
        fighting.TryRemove(heart.EntityId, out _);

        // A positive constant sets that stage on the quest in the V94_1 property, through the
        // attacker. A value of 0 or less forces defeat on every active V94_1 event quest instead.
        int questStage = GetIntProperty("CONST_StageToSetWhenDefeated", 0);
        if (questStage > 0)
        {
            SetQuestStage(attacker, GetObjectProperty("V94_1"), questStage);
        }
        else
        {
            foreach (V94_1 mq08Gn in worldStateService.QuestManager.ActiveEventQuests.Values.OfType<V94_1>())
            {
                mq08Gn.ForceDefeatStranglerHeart();
            }
        }

        Logging.Write(LogLevel.SCRIPT, $"V94_1_StranglerHeart {heart.EntityId.ToHex()} destroyed.");
    }

    private static double Random(double min, double max)
    {
        // The result is uniform in [min, max). For example, Random(8, 12) returns a value from 8
        // up to just under 12.
        return min + System.Random.Shared.NextDouble() * (max - min);
    }

    public V94_1_StranglerHeartScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
