/*
 * Each poll first drops a missing, disabled or deleted trigger, then applies the per-trigger
 * throttle. It then filters the AI actor list and kills each actor whose position falls inside the
 * trigger box.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

// Vault 94 atrium trigger: any living AI actor in the same location that is
// inside this object's trigger box is killed immediately. Polled
// (PollsOnUpdate), scanning at most once a second per trigger.
public class V94_3_AtriumEnemyKillTriggerScript : VaultRaidScriptBase
{
    /// <summary>
    /// Holds the last scan time per trigger EntityId. It is static, so all instances share it, and
    /// entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, DateTime> lastScan = new();

    protected override string ScriptName => "V94_3_AtriumEnemyKillTriggerScript";

    public override bool PollsOnUpdate => true;

    public V94_3_AtriumEnemyKillTriggerScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        if (tesObject == null || tesObject.Disabled || tesObject.Deleted)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        // Example: a scan stored at 10.0 s makes a poll at 10.6 s return (0.6 < 1), while a poll
        // at 11.0 s scans again.
        if (lastScan.TryGetValue(tesObject.EntityId, out DateTime last) && (now - last).TotalSeconds < 1)
        {
            return;
        }

        lastScan[tesObject.EntityId] = now;
        Server76.Common.Common.Box? box = null;
        foreach (World.Classes.Actor actor in worldStateService.ActorManager.GetAIActors())
        {
            if (actor == null ||
                actor.IsDead ||
                actor.IsSessionBound ||
                actor.LocationId != tesObject.LocationId)
            {
                continue;
            }

            // The box is built lazily, once per scan and only when an actor passes the filters;
            // with no candidates it is never computed.
            box ??= tesObject.GetTriggerBox();
            if (box.Contains(actor.Position))
            {
                actor.SetDead("V94_3_AtriumEnemyKillTrigger", false, true, false, false);
                Logging.Write(LogLevel.Diagnostic, "V94_3 atrium kill trigger {0}: killed {1}", tesObject.EntityId.ToHex(), actor.EntityId.ToHex());
            }
        }
    }
}
