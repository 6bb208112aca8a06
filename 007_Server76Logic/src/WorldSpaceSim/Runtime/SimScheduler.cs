using Server76.Logic.WorldSpaceSim.Entities;

namespace Server76.Logic.WorldSpaceSim.Runtime;

/// <summary>Decides WHICH agents get a perception refresh this tick. The point is adaptive
/// cost: near the nearest player everything thinks at full cadence; far away (or with no one
/// around) perception coarsens and then stops. This is what keeps thousands of agents in a city
/// cheap — the cost scales with people present, not agents defined.</summary>
public sealed class SimScheduler
{
    /// <summary>Anything closer than this to a player is "active" and gets perceived at the near cadence.</summary>
    public float NearDistance { get; set; } = 6000f;   // ~96 m
    public long NearPerceptionMs { get; set; } = 250;
    public long FarPerceptionMs { get; set; } = 1_000;

    /// <summary>Max milliseconds of pathfinding spent per tick across all agents (budget guard;
    /// excess agents hold their path one more tick).</summary>
    public double PathfindBudgetMs { get; set; } = 6.0;
    private double _pathfindSpentMs;

    /// <summary>How long this agent should go between perception refreshes.</summary>
    public long PerceptionIntervalMs(float nearestPlayerDist)
        => nearestPlayerDist <= NearDistance ? NearPerceptionMs : FarPerceptionMs;

    public bool DueForPerception(SimEntity agent, long timeMs, float nearestPlayerDist)
    {
        var p = agent?.Perception;
        if (p == null) return false;
        // Due once elapsed time reaches the interval exactly, so a player at exactly NearDistance
        // still gets the near cadence. E.g. computed at 1000 with a near player, the agent is due
        // again at 1250.
        return timeMs - p.ComputedAtMs >= PerceptionIntervalMs(nearestPlayerDist);
    }

    /// <summary>
    /// Call this at the start of every tick. Without it the budget stays spent and every later
    /// reservation fails.
    /// </summary>
    public void BeginTick() { _pathfindSpentMs = 0; }

    /// <returns>False when this tick's pathfind budget is spent — the agent should reuse its
    /// current path/avoidance rather than requesting a new one.</returns>
    public bool TryReservePathfind(double estCostMs = 1.0)
    {
        // The budget is checked before adding, so the last grant can overshoot: 5.5 spent plus a
        // 1.0 estimate gives 6.5, and only the next call is refused.
        if (_pathfindSpentMs >= PathfindBudgetMs) return false;
        _pathfindSpentMs += estCostMs;
        return true;
    }

    /// <summary>Far agents that need not stay active stop thinking.</summary>
    public bool ShouldIdle(float nearestPlayerDist, bool mustStayActive)
        => !mustStayActive && nearestPlayerDist > NearDistance;
}
