/*
 * Trigger script: when a player actor enters, it force-activates each nonzero LinkedRefs entry on
 * that player's session. DoOnce falls back to true when unset. While it is true, the static done
 * map lets each trigger entity fire only once per process.
 */
using System.Collections.Concurrent;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// lc177_ActivateShutterControlsOnLoad.psc: trigger volume that activates its
/// linked refs when a player walks in — once per trigger when DoOnce is set.
/// </summary>
public class LC177_ActivateShutterControlsOnLoad : AuthoredTriggerScriptBase
{
    private static readonly ConcurrentDictionary<uint, bool> done = new();

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (actor?.Session == null || actor.IsAI || tesObject == null) return;
        // The trigger id is recorded before any target is activated, so the trigger counts as done
        // even if LinkedRefs is empty.
        if (GetBooleanProperty(propertyName: "DoOnce", fallback: true) && !done.TryAdd(key: tesObject.EntityId, value: true))
            return;

        foreach (uint target in GetObjectArrayProperty(propertyName: "LinkedRefs").Where(
            predicate: x => x != 0))
            ActivateTarget(actor: actor, triggerRef: tesObject, linkedRef: target);
    }

    /// <summary>Force-activates the linked ref on behalf of the entering player.</summary>
    private void ActivateTarget(Actor actor, TesObject triggerRef, uint linkedRef)
    {
        TesObject target = ClientScriptCalls.Resolve(
            world: worldStateService, source: triggerRef, authoredRef: linkedRef);
        // If the authored ref does not resolve to a live object, the raw authored id is sent
        // instead.
        uint eid = target?.EntityId ?? linkedRef;
        // The trigger's entity id is passed as actorId, not the player's.
        worldStateService.StateActivators.ActivateRef(session: actor.Session, request: new Data.Snapshots.Messages.RequestActivateRefMsg
        {
            targetObjectEID = eid, forceActivation = true, choiceIndex = 0xFF
        }, actorId: triggerRef.EntityId);
    }

    public override void Init()
    {
    }

    public override void Dispose()
    {
    }

    public LC177_ActivateShutterControlsOnLoad(Logic.ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
