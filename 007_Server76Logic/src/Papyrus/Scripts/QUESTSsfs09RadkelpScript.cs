/*
 * Keeps radkelp pickups spawned at quest marker positions and regrows them after a delay. Refill
 * is called with the current runtime. It first drops entries whose object is gone and schedules
 * that marker to regrow at runtime plus the quest's RespawnRate. Then, while gathering is open, it
 * spawns the quest item on free markers in random order until MaxRadkelp objects are tracked.
 * Growing exposes the tracked objects, and Clear, also run by Dispose, deletes them and forgets
 * every timer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class QUESTSsfs09RadkelpScript : ScriptBase
{
    /// <summary>
    /// Marker form ID mapped to the object spawned on it, so each marker holds at most one growth.
    /// </summary>
    private readonly Dictionary<uint, TesObject> growing = [];
    /// <summary>
    /// Marker form ID mapped to the runtime before which that marker may not spawn again; entries
    /// stay after regrowth until Clear.
    /// </summary>
    private readonly Dictionary<uint, float> regrowAt = [];

    public IEnumerable<TesObject> Growing => growing.Values;

    public void Refill(IParadiseHost host, questssfs09habitatquestscript quest, IReadOnlyList<uint> markers, float runtime)
    {
        // An entry counts as picked or lost when its object is null, flagged Deleted, or no longer
        // found by entity ID in the object manager; ToList copies the keys so the dictionary can
        // be changed inside the loop.
        foreach (var key in growing.Where(pair => pair.Value == null || pair.Value.Deleted
                 || worldStateService.ObjectManager[pair.Value.EntityId] == null).Select(pair => pair.Key).ToList())
        {
            growing.Remove(key);
            // With runtime 100 and RespawnRate 30, the marker stays skipped while runtime is below
            // 130, because the check below skips it only when regrowAt exceeds runtime.
            regrowAt[key] = runtime + quest.RespawnRate;
        }
        var item = quest.RadkelpItem;
        // Cleanup above still runs when gathering is closed or no item is set, so timers keep
        // starting for picked growths.
        if (!host.GatheringOpen || item == 0) return;
        // The random sort key changes which markers stay empty between calls once the cap is
        // reached.
        foreach (var marker in markers.OrderBy(_ => MersenneRandom.Random(0, 1000)))
        {
            if (growing.Count >= quest.MaxRadkelp) return;
            if (growing.ContainsKey(marker) || regrowAt.GetValueOrDefault(marker) > runtime) continue;
            var refr = worldStateService.DataService.Get<REFR>(marker);
            var position = refr?.Position.ToVector3();
            // A marker with no REFR record gets no object and no timer, so it is tried again on
            // the next call.
            if (position == null) continue;
            var pool = worldStateService.GetPoolId(PoolTypes.ENTITY);
            var growth = worldStateService.ObjectManager.CreateAndSpawnObject(
                pool, item, item, 1f, default, position.Value, host.Location, 1, questIndex: host.QuestIndex);
            if (growth == null) continue;
            // Marks the spawned object as a quest item before it is tracked.
            growth.IsQuestItem = true;
            growing[marker] = growth;
        }
    }

    public void Clear()
    {
        foreach (var growth in growing.Values.Where(k => k != null && !k.Deleted)) growth.Delete();
        growing.Clear();
        regrowAt.Clear();
    }

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject) { }

    public override void Run(TesObject tesObject) { }

    public override void Run(Actor actor, TesObject tesObject) { }

    public override void Dispose() => Clear();

    public QUESTSsfs09RadkelpScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
