/*
 * Forwards the lifecycle events of a legendary magic effect to the effects manager. OnEffectStart
 * records the caster for each target and effect host, OnHit uses that record to drop hits from
 * other attackers, and OnEffectFinish removes the record and reports to the remembered caster.
 * Each path sends only when its own boolean property is set, and Send also needs a non-zero
 * ThisMagicEffect.
 */
using System.Collections.Concurrent;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Legendary Magic Effect Event Sender: wakes authored legendary-effect listeners on the owner and its actor/equipped-weapon hosts.
/// </summary>
public class LegendaryMagicEffectEventSenderScript : ScriptBase
{
    /// <summary>
    /// Static, so all instances share it; it maps a target EntityId and host ReferenceFormID pair
    /// to the caster's EntityId.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint Target, uint Effect), uint> casters = new();
    /// <summary>
    /// Event type codes passed to DispatchLegendaryMagicEffectEvent.
    /// </summary>
    private const int StartingEvent = 1;
    private const int FinishingEvent = 2;
    private const int HitEvent = 3;
    public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
    {
        if (target is null || caster is null)
            return;
        // Stored even when the start event is off, so hit filtering and the finish event still
        // work.
        casters[(target.EntityId, effectHost.ReferenceFormID)] = caster.EntityId;
        if (GetBooleanProperty("SendOnEffectStartEvent", false)) Send(target, caster, StartingEvent);
    }

    public override void OnHit(Actor target, TesObject effectHost, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        if (!GetBooleanProperty("SendOnHitEvent", false) || target is null || attacker is null)
            return;
        // A remembered different caster is authoritative: another person's poison/spell cannot inherit this owner's caster.
        if (casters.TryGetValue((target.EntityId, effectHost.ReferenceFormID), out uint expectedCaster) && expectedCaster != attacker.EntityId)
            return;
        // This is also reached when nothing was recorded for the pair, in which case any attacker
        // passes.
        Send(target, attacker, HitEvent);
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        // The entry is removed before the property is checked, so it is cleared even when no
        // finish event is sent.
        if (target is null || !casters.TryRemove((target.EntityId, effectHost.ReferenceFormID), out uint casterId) || !GetBooleanProperty("SendOnEffectStartFinish", false))
            return;
        // If the remembered caster id no longer resolves to an actor, no finish event goes out.
        Actor caster = worldStateService.ActorManager.GetActor(casterId);
        if (caster is not null)
            Send(target, caster, FinishingEvent);
    }

    private void Send(Actor target, Actor caster, int eventType)
    {
        uint magicEffect = GetObjectProperty("ThisMagicEffect");
        if (magicEffect == 0)
            return;
        worldStateService.EffectsManager.DispatchLegendaryMagicEffectEvent(caster, magicEffect, target, caster, eventType,
            GetObjectProperty("EventArg1"), GetObjectProperty("EventArg2"), GetObjectProperty("EventArg3"));
    }

    public override void Dispose() { }

    public LegendaryMagicEffectEventSenderScript(VMAD esmData, WorldStateService worldStateService)
    : base(esmData, worldStateService)
    {
    }
}
