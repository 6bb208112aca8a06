/*
 * Base class for signs that display a count. Subclasses supply CountNow. Run limits recounting per
 * sign, clamps the result, and pushes it to clients as synced script variables only when it
 * differs from the last stored count.
 */
using System;
using System.Collections.Concurrent;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Shared shape for flip-card counters. The recount runs on a timer
/// and the client only hears about changes.
/// </summary>
public abstract class FlipCardSignCounterBase : ScriptBase
{
    private const double RecountMs = 10_000;

    /// <summary>
    /// Static and keyed by sign entity id, so all subclasses share one table. NextAt is the
    /// timestamp from which the next recount is allowed.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, (int Count, double NextAt)> boards = new();

    public override bool PollsOnUpdate => true;

    protected FlipCardSignCounterBase(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    protected abstract int CountNow(TesObject sign);

    public override void Run(TesObject tesObject)
    {
        if (tesObject == null || tesObject.Deleted)
            return;

        double now = worldStateService.Timestamp;
        bool known = boards.TryGetValue(tesObject.EntityId, out var board);
        if (known && now < board.NextAt)
            return;

        int count = Math.Clamp(CountNow(tesObject), 0, 999);
        // Stored before the comparison, so an unchanged count still moves NextAt forward by
        // RecountMs; for example, a recount at 1000 sets NextAt to 11000. The board variable keeps
        // the old tuple, because tuples are copied.
        boards[tesObject.EntityId] = (count, now + RecountMs);

        if (known && board.Count == count)
            return;

        // The first synced variable carries the count and the second is always 0. A sign seen for
        // the first time always sends.
        ClientScriptCalls.SetSyncedVariables(worldStateService, tesObject,
            ClientScriptCalls.IntVar(count),
            ClientScriptCalls.IntVar(0));
    }
}
