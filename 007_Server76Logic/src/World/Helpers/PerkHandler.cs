/*
 * Resolves magic effects from potions and collectibles (ALCH), spells (SPEL), enchantments (ENCH)
 * and perks (PERK) against an actor on the server, and reverses them on removal. Each apply path
 * resolves an effect item's duration and magnitude, either directly or through a GLOB. It adjusts
 * the magnitude through perk entry points and rad mitigation, then sends health effects to
 * ApplyHealthOverTime and other actor-value effects to ApplyValueEffect. Finally it reports the
 * item through WorldStateService.ActiveEffect and AddInstantEffect. Perks carrying an ability
 * spell are tracked per actor in PerkAbilityItems, a map from spell ID to the effect-item indices
 * currently applied, guarded by locking that dictionary; RefreshPerkAbilityGates re-tests those
 * items as conditions change. Over-time effects tick on TimerService timers that stop once the
 * actor is dead or disabled.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.EFID;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common.Common;

namespace Server76.Logic.World.Helpers;

/// <summary>
/// Keeps no per-actor state of its own; ability tracking, strict gates and active effects live on
/// Actor, so one instance can serve any actor.
/// </summary>
public class PerkHandler
{
    /// <summary>
    /// Source of form lookups (DataService), timers, message queues, story conditions and
    /// active-effect bookkeeping used throughout.
    /// </summary>
    private readonly WorldStateService worldStateService;

    public PerkHandler(WorldStateService worldState)
    {
        worldStateService = worldState;
    }

    // Player base perks that are held back when the base perks are granted:
    //   PlayerTrapDisarmPerk                - a disarm would arrive as a plain trap activation
    //   FFZ10_Light_MothmanActivationPerk   - the activation fragment is not implemented
    private static readonly Dictionary<uint, string> UngrantedBasePerks = new()
    {
        { 0x004503A4, "PlayerTrapDisarmPerk: DISARM would arrive as a plain trap activation" },
        { 0x0038CD2D, "FFZ10_Light_MothmanActivationPerk: Commune fragment not implemented" }
    };

    /// <summary>
    /// Actor value compared against MGEF.Actorvalue to route an effect to the health path;
    /// RemoveSpellEffectItem never reverses effects on it.
    /// </summary>
    private const uint HealthActorValue = 724;
    /// <summary>
    /// Rads go through SetRads rather than SetActorValue, only their gain is mitigated, and
    /// RemoveSpellEffectItem skips reversing them.
    /// </summary>
    private const uint RadsActorValue = 737;
    /// <summary>
    /// Archetype that, together with an actor value of 0, also counts as a health effect in
    /// IsHealthEffect.
    /// </summary>
    private const int ArchetypeValueAndParts = 31;
    /// <summary>
    /// Delivery value that sends an enchantment effect to the attacker instead of the hit actor.
    /// </summary>
    private const int MgefDeliverySelf = 0;
    /// <summary>
    /// Form ID of the NPC_ record whose perk list GrantPlayerBasePerks grants.
    /// </summary>
    private const uint PlayerBaseNpc = 0x00000007;

    /// <summary>
    /// True when the effect targets HealthActorValue directly, or has the ArchetypeValueAndParts
    /// archetype with no actor value; a null MGEF yields false because both null-conditional
    /// comparisons fail.
    /// </summary>
    internal static bool IsHealthEffect(MGEF mgef)
    {
        return mgef?.Actorvalue == HealthActorValue
            || (mgef?.Archetype == ArchetypeValueAndParts && mgef.Actorvalue == 0); // EffectValue form
    }

    // Applied server-side (health over time + post-effects like limb healing) then mirrored to the caster.
    private void ApplyHealthOverTime(Actor actor, MGEF mgef, float magnitude, uint duration, Actor attacker)
    {
        // Zero or negative magnitudes and dead targets do nothing; the direction of the health
        // change comes from the Detrimental flag in ApplyHealthDelta, not from the sign.
        if (magnitude <= 0 || actor.IsDead) return;

        // Duration 0 is a single instant application with no timer.
        if (duration == 0)
        {
            ApplyHealthDelta(actor, mgef, magnitude, attacker);
            return;
        }

        // The first tick is applied right away, the rest once per second.
        ApplyHealthDelta(actor, mgef, magnitude, attacker);

        // One tick was already applied, so a duration of 5 leaves 4 timer ticks for 5 applications
        // in total; a duration of 1 ends here after its single tick.
        int remaining = (int)duration - 1;
        if (remaining <= 0)
            return;

        // The callback captures actor, effect, magnitude and attacker, and deletes its own timer
        // once the count runs out or the actor is dead or disabled, so a dead actor takes no
        // further ticks.
        worldStateService.TimerService.CreateTimer(1.0, (id) =>
        {
            if (actor.IsDead || actor.Disabled || remaining <= 0)
            {
                worldStateService.TimerService.Delete(id);
                return;
            }
            ApplyHealthDelta(actor, mgef, magnitude, attacker);
            if (--remaining <= 0)
                worldStateService.TimerService.Delete(id);
        });
    }

    /// <summary>
    /// Splits on the MGEF's Detrimental flag: detrimental effects damage the actor, all others
    /// restore health capped at base health.
    /// </summary>
    private void ApplyHealthDelta(Actor actor, MGEF mgef, float magnitude, Actor attacker)
    {
        if (mgef.Flags.HasFlag(MGEFFlags.Detrimental))
        {
            // Damage goes through the regular damage path, typed by the effect's resist value,
            // so resistances, god mode and death all apply.
            uint damageType =
                ArmorInfoManager.DamageTypeForResistAV(mgef.Resistvalue);
            // The attacker may be null, as it is for ALCH items, which apply health effects with
            // no attacker.
            actor.ApplyDamage(magnitude, attacker, 0, expectedHits: 1, damageType: damageType);
            Logging.Write(LogLevel.Information, "MGEF {0} health damage tick {1:0.#} (type {2}) on {3}",
                mgef.FormID.ToHex(), magnitude, damageType.ToHex(), actor.EntityId.ToHex());
            return;
        }

        var core = actor.GetComponent<ActorCoreSnapshotComponent>();
        // Without a core component or a positive base health there is nothing to cap against,
        // which also keeps the limb percentage below from dividing by zero.
        if (core == null || core.BaseHealth <= 0)
            return;
        float current = actor.GetCurrentHP();
        // Example: 80 current, 30 magnitude and 100 base health gives 100, not 110.
        float target = Math.Min(current + magnitude, core.BaseHealth);
        // The limb heal that follows is the magnitude as a share of base health, so 30 against 100
        // base heals limbs by 30 percent.
        actor.SetHealth(target, $"MGEF {mgef.FormID:X} restore");
        // Restoring health also mends limb damage, which SetHealth does not touch.
        actor.HealPlayerLimbs(magnitude / core.BaseHealth * 100f);
    }

    /// <summary>
    /// Changes the AVIF object in place by the magnitude, clamps it to the AVIF range, pushes the
    /// new value to the actor and returns that same object. addToActorValue reports whether the
    /// change went upward. RemoveSpellEffectItem passes a negated magnitude to undo an earlier
    /// call.
    /// </summary>
    private object ApplyMagnitudeToActorValue(Actor actor, ActorValue avif, MGEF getMagicEffectData, float magnitude,
        out bool addToActorValue)
    {
        addToActorValue = false;

        // A detrimental effect subtracts the magnitude; the AVIF damage-is-positive flag
        // inverts that direction.
        bool detrimental = avif.Flags.HasFlag(ActorValueFlags.DamageIsPositive)
            ^ getMagicEffectData.Flags.HasFlag(MGEFFlags.Detrimental);

        // Rad exposure goes through the actor's rads path.
        if (getMagicEffectData.Actorvalue == RadsActorValue)
        {
            // Example: an AVIF with DamageIsPositive and a Detrimental MGEF gives false for
            // detrimental, so rads rise by the magnitude and addToActorValue is true.
            addToActorValue = !detrimental;
            // Rads are floored at 0 but not clamped to the AVIF's range.
            actor.SetRads(Math.Max(0f, detrimental ? actor.currentRads - magnitude : actor.currentRads + magnitude));
        }
        else
        {
            // Other actor values are changed on the typed AVIF object itself, which is also the
            // return value.
            switch (avif.ComponentValueType)
            {
                case ActorValueComponentValueType.Float:
                    var modFloat = (FloatActorValue)avif;
                    if (detrimental)
                        modFloat.Value -= magnitude;
                    else
                    {
                        modFloat.Value += magnitude;
                        addToActorValue = true;
                    }

                    // Clamping happens after the change, so 95 plus 10 with a maximum of 100
                    // stores 100.
                    if (modFloat.Value < avif.MinValue)
                        modFloat.Value = avif.MinValue;
                    else if (modFloat.Value > avif.MaxValue)
                        modFloat.Value = avif.MaxValue;

                    // The float value travels in the float argument, with the short argument left
                    // 0.
                    actor.SetActorValue(getMagicEffectData.Actorvalue, modFloat.Value, false, 0, 0, 0, 0);

                    break;
                case ActorValueComponentValueType.Short:
                    var modShort = (ShortActorValue)avif;
                    // Short arithmetic runs in float and is truncated by the cast, so 5 minus 2.7
                    // stores 2.
                    if (detrimental)
                        modShort.Value = (short)(modShort.Value - magnitude);
                    else
                    {
                        modShort.Value = (short)(modShort.Value + magnitude);
                        addToActorValue = true;
                    }

                    if (modShort.Value < avif.MinValue)
                        modShort.Value = (short)avif.MinValue;
                    else if (modShort.Value > avif.MaxValue)
                        modShort.Value = (short)avif.MaxValue;

                    // Short values travel in the last argument, with the float argument left 0.
                    actor.SetActorValue(getMagicEffectData.Actorvalue, 0, false, 0, 0, 0, modShort.Value);

                    break;
                default:
                    avif = (ShortActorValue)avif;
                    break;
            }
        }

        return avif;
    }

    /// <summary>
    /// Applies a non-health actor-value effect once now, then, for qualifying durations, once more
    /// per second. Returns the changed AVIF, or null if the actor lacks this actor value. Callers
    /// hand it to ActiveEffect as AVIFModified only when revertOnExpiry is set.
    /// </summary>
    private object ApplyValueEffect(Actor actor, MGEF mgef, float magnitude, uint duration,
        out bool addToActorValue, out bool revertOnExpiry)
    {
        addToActorValue = revertOnExpiry = false;
        // Flagged effects revert when they expire instead of ticking.
        if (mgef.Flags.HasFlag(MGEFFlags.Hostile))
            revertOnExpiry = true;

        // Returning null here leaves addToActorValue false while revertOnExpiry may already be
        // true.
        var avif = actor.GetActorValue(mgef.Actorvalue);
        if (avif == null) return null;

        var valueRestoration = ApplyMagnitudeToActorValue(actor, avif, mgef, magnitude, out addToActorValue);

        // Non-constant effects with a duration of up to an hour keep applying once per second.
        bool overTime = duration > 1 && duration <= 3600
            && magnitude != 0 && mgef.Castingtype != 0;
        // Hostile-flagged effects never tick. Example: duration 10 with magnitude 2 applies 2 now
        // and 2 on each of 9 timer ticks, 20 in total. Durations of 1 or above 3600, zero
        // magnitude and Castingtype 0 apply once only.
        if (!revertOnExpiry && overTime && !actor.IsDead)
        {
            int remaining = (int)duration - 1;
            worldStateService.TimerService.CreateTimer(1.0, (id) =>
            {
                if (actor.IsDead || actor.Disabled || remaining <= 0)
                {
                    worldStateService.TimerService.Delete(id);
                    return;
                }

                // Re-read per tick; each tick stacks the magnitude again.
                var liveAv = actor.GetActorValue(mgef.Actorvalue);
                // A tick is skipped, but still counted, when the actor no longer has this actor
                // value.
                if (liveAv != null)
                    ApplyMagnitudeToActorValue(actor, liveAv, mgef, magnitude, out _);
                if (--remaining <= 0)
                    worldStateService.TimerService.Delete(id);
            });
        }

        return valueRestoration;
    }

    /// <summary>
    /// Returns the magnitude after the actor's ingestion or exposure mitigation, but only for
    /// positive rad gains; every other effect passes through unchanged.
    /// </summary>
    private float MitigateRadGain(Actor actor, MGEF mgef, float magnitude, bool ingestion)
    {
        if (magnitude <= 0 || mgef.Actorvalue != RadsActorValue)
            return magnitude;

        var avif = actor.GetActorValue(mgef.Actorvalue);
        if (avif == null)
            return magnitude;

        // Same direction rule as ApplyMagnitudeToActorValue, so mitigation covers exactly the
        // cases that raise rads there.
        bool detrimental = avif.Flags.HasFlag(ActorValueFlags.DamageIsPositive)
            ^ mgef.Flags.HasFlag(MGEFFlags.Detrimental);

        // Only rad gain is mitigated; reductions pass through.
        if (detrimental)
            return magnitude;

        // ingestion is true only on the ALCH path; spells and enchantments use exposure
        // mitigation.
        return ingestion ? actor.MitigateIngestionRads(magnitude) : actor.MitigateExposureRads(magnitude);
    }

    // Instant-effect wire sign: healing and detrimental-flagged effects (poison) go down
    // as negative add of abs(mag), constant-effect actor values as signed mag.
    private float SignedWireMagnitude(Actor actor, MGEF mgef, float magnitude)
    {
        // Zero magnitudes, and effects with no actor value that are not health effects, are sent
        // unsigned.
        if (magnitude == 0 || (mgef.Actorvalue == 0 && !IsHealthEffect(mgef)))
            return magnitude;

        bool detrimental;
        if (IsHealthEffect(mgef))
        {
            // Health effects use the Detrimental flag alone, so a 10-point poison goes out as -10.
            detrimental = mgef.Flags.HasFlag(MGEFFlags.Detrimental);
        }
        else
        {
            var avif = actor.GetActorValue(mgef.Actorvalue);
            // Without an AVIF the sign cannot be decided, so the magnitude goes out as it is.
            if (avif == null)
                return magnitude;
            // Same AVIF sign-flip as ApplyMagnitudeToActorValue.
            detrimental = avif.Flags.HasFlag(ActorValueFlags.DamageIsPositive)
                ^ mgef.Flags.HasFlag(MGEFFlags.Detrimental);
        }

        return detrimental ? -magnitude : magnitude;
    }

    /// <summary>
    /// Resolves a collectible's buff through the same path as a drink: the collectible's
    /// effect ALCH is applied. Returns true if an ALCH applied.
    /// </summary>
    public bool TryApplyCollectibleBuff(Actor actor, uint itemFormId, uint invItem = 0)
    {
        // A result of 0 means the item has no effect ALCH, so nothing is applied and false is
        // returned.
        var alch = worldStateService.DataService.GetCollectibleEffectAlch(itemFormId);
        if (alch == 0)
            return false;
        ApplyMagicEffectsFromALCH(actor, alch, invItem);
        return true;
    }

    /// <summary>
    /// Ingests an ALCH. It rolls for addiction, then walks the effect items, applying each one
    /// whose conditions pass and reporting it as both an active and an instant effect. invItem is
    /// passed through to AddInstantEffect.
    /// </summary>
    public void ApplyMagicEffectsFromALCH(Actor actor, uint alchID, uint invItem)
    {
        var alchemyForm = worldStateService.DataService.Get<ALCH>(alchID);
        // A missing form or effect block ends the call before the addiction roll.
        if (alchemyForm == null || alchemyForm.Effects == null)
            return;

        // Addiction is rolled at ingest against the item's addiction chance.
        int addictionRoll = MersenneRandom.Random(min: 0, max: 100);
        // The chance is scaled to the roll's range: a chance of 0.25 gives 25, so rolls of 25 or
        // below apply the addiction spell.
        if (alchemyForm.Effectdata.Addictionchance * 100f >= addictionRoll)
        {
            worldStateService.DataService.Get<SPEL>(alchemyForm.Effectdata.Addiction);
            if (ApplyMagicEffectsFromSPEL(actor, alchemyForm.Effectdata.Addiction))
            {
                // The addiction notice goes only to actors with a session, and only when the
                // addiction SPEL had effect items.
                if (actor.IsSessionBound)
                {
                    worldStateService.QueueService.Queue(actor.Session,
                        MessageTransformer.New<NotifyPlayerAddictionMsg>(item =>
                        {
                            item.AlchemyItemId = alchID;
                        }));
                }
            }
        }

        if (alchemyForm.Effects.Effects == null)
            return;

        // effectIndex also advances for skipped items, so it stays the item's position in the
        // ALCH's effect list, which ActiveEffect and AddInstantEffect receive.
        int effectIndex = 0;
        foreach (var ingestion in alchemyForm.Effects.Effects)
        {
            // Each effect item is gated by its own conditions.
            if (!EffectItemConditionsPass(actor, ingestion, passUnsupported: true, null))
            {
                effectIndex++;
                continue;
            }

            // Holds the AVIF returned by ApplyValueEffect for the ActiveEffect report.
            dynamic effectValueRestoration = null;
            bool applyMgefActorValue = false;
            bool revertActorValue = false;

            // Effect items whose MGEF cannot be loaded are skipped but keep their index.
            var getMagicEffectData = worldStateService.DataService.Get<MGEF>(ingestion.Baseeffect);
            if (getMagicEffectData != null)
            {
                // Attached scripts run here only for session-bound actors; DispatchEffectStart
                // below runs for any actor.
                if (getMagicEffectData.Virtualmachineadapter != null && actor.IsSessionBound)
                {
                    var babylonBotEffect = new TesObject(ingestion.Baseeffect, ingestion.Baseeffect,
                        PoolTypes.SPELL);
                    babylonBotEffect.InitVirtualMachine();
                    babylonBotEffect.RunScripts(actor.Session);
                }

                float effectMagnitude = 0;
                uint effectDuration = 0;

                // Possibly a reference, possibly the value
                if (ingestion.Duration != 0)
                {
                    // A nonzero Duration is first tried as a GLOB form ID. If that form exists,
                    // its float value is truncated to whole seconds (2.9 becomes 2); otherwise the
                    // field is the duration itself. Zero falls back to Effectdata.
                    var globDuration = worldStateService.DataService.Get<GLOB>(ingestion.Duration);
                    if (globDuration != null)
                        effectDuration = (uint)globDuration.Fltv;
                    else
                        effectDuration = ingestion.Duration;
                }
                else
                    effectDuration = ingestion.Effectdata.Duration;

                // Possibly a reference, possibly the value
                if (ingestion.Magnitude != 0)
                {
                    // Same lookup for the magnitude; a GLOB magnitude is also truncated through
                    // uint, so 7.5 becomes 7.
                    var globMagnitude = worldStateService.DataService.Get<GLOB>(ingestion.Magnitude);
                    if (globMagnitude != null)
                        effectMagnitude = (uint)globMagnitude.Fltv;
                    else
                        effectMagnitude = ingestion.Magnitude;
                }
                else
                    effectMagnitude = ingestion.Effectdata.Magnitude;

                // Perk entry points may modify the magnitude and duration.
                if (actor.AI?.Babylon != null)
                {
                    // The context carries the ALCH ID both as its first argument and as Spell.
                    var commune = new BabylonBotPerks.Context(alchID,
                        MagicEffect: ingestion.Baseeffect, Spell: alchID);
                    effectMagnitude = actor.AI.Babylon.Perks.Modify(
                        Papyrus.Enums.EntryPoints.SetMagnitude, effectMagnitude, commune);
                    // Clamping at 0 keeps a negative modified duration out of the uint cast; a
                    // duration of 0 then makes a health effect instant.
                    effectDuration = (uint)Math.Max(0,
                        actor.AI.Babylon.Perks.Modify(Papyrus.Enums.EntryPoints.SetDuration,
                            effectDuration, commune));
                }

                // Radiation gain is mitigated by the actor's resistances.
                effectMagnitude = MitigateRadGain(actor, getMagicEffectData, effectMagnitude, ingestion: true);

                // Health and actor-value handling are exclusive; an MGEF with neither changes
                // nothing here but is still reported below.
                if (IsHealthEffect(getMagicEffectData))
                {
                    ApplyHealthOverTime(actor, getMagicEffectData, effectMagnitude, effectDuration, null);
                }
                else if (getMagicEffectData.Actorvalue != 0)
                {
                    effectValueRestoration = ApplyValueEffect(actor, getMagicEffectData, effectMagnitude, effectDuration,
                        out applyMgefActorValue, out revertActorValue);
                }

                // The effect value is signed as it goes down the wire.
                float wire = SignedWireMagnitude(actor, getMagicEffectData, effectMagnitude);

                if (getMagicEffectData.Virtualmachineadapter != null)
                    new TesObject(ingestion.Baseeffect, ingestion.Baseeffect, PoolTypes.SPELL).DispatchEffectStart(actor, actor, effectMagnitude, effectDuration);

                // Caster and target are both the drinking actor. AVIFModified is sent only for
                // revert-on-expiry effects.
                worldStateService.ActiveEffect(ingestion.Baseeffect, alchID, actor.EntityId,
                    actor.EntityId, 0, magnitude: wire, duration: effectDuration,
                    effectitemindex: (uint)effectIndex, conditionstrue: true,
                    AVIFModified: revertActorValue ? effectValueRestoration : null, AddToActorValue: applyMgefActorValue);
                // Sent for every applied ALCH item regardless of session or casting type, unlike
                // the spell path.
                worldStateService.AddInstantEffect(actor, actor.EntityId, alchID, invItem, CastingSource.Instant, wire, (uint)effectIndex);
            }

            effectIndex++;
        }
    }
    
    /// <summary>
    /// Applies each effect item of a SPEL whose conditions pass, with an optional attacker,
    /// magnitude scale and elapsed seconds for resumed effects. Returns true when the spell has at
    /// least one effect item, even if every condition failed, and false when the form or its
    /// effects are missing.
    /// </summary>
    public bool ApplyMagicEffectsFromSPEL(Actor actor, uint spellID, Actor attacker = null,
        float magnitudeScale = 1f, uint elapsedSeconds = 0)
    {
        bool foundIt = false;
        var spellForm = worldStateService.DataService.Get<SPEL>(spellID);

        if (spellForm?.Effects?.Effects != null)
        {
            // Reload restore re-enters here; disease identity must survive it.
            if (actor.IsSessionBound && spellForm.EditorId?.StartsWith(
                    "SURV_Disease_", StringComparison.OrdinalIgnoreCase) == true)
                actor.RegisterDiseaseSpell(spellID, elapsedSeconds);

            int effectIndex = 0;
            foreach (var mgef in spellForm.Effects.Effects)
            {
                foundIt = true;

                // Conditions are tested with the attacker as caster, so a caster with perk logic
                // decides them.
                if (EffectItemConditionsPass(actor, mgef, passUnsupported: true, attacker))
                   ApplySpellEffectItem(actor, spellID, mgef, effectIndex, attacker, magnitudeScale, elapsedSeconds);

                effectIndex++;
            }

            // elapsedSeconds of 0 marks a fresh catch, so restored diseases are not counted again
            // in the challenge stat.
            if (elapsedSeconds == 0 && actor.IsSessionBound
                && spellForm.EditorId?.StartsWith("SURV_Disease_", StringComparison.OrdinalIgnoreCase) == true)
                worldStateService.ChallengeManager?.RecordStat(actor, "Diseases Caught", 1,
                    ChallengeTarget.Form(spellID));
        }

        return foundIt;
    }

    /// <summary>
    /// The method responsible for testing if this effect item (MGEF) should execute
    /// </summary>
    /// <param name="actor">The actor responsible for the executing the effect</param>
    /// <param name="effectItem">The effect item under data</param>
    /// <returns></returns>
    public bool EffectItemConditionsPass(Actor actor, EffectStruct effectItem, 
        bool passUnsupported = true, Actor caster = null)
    {
        // No actor, no effect item or no conditions means the item runs.
        if (actor == null || effectItem?.Conditions == null || effectItem.Conditions.Count == 0)
            return true;

        // The caster decides the conditions when it has perk logic; otherwise the actor does.
        var subject = caster != null && caster.AI?.Babylon != null ? caster : actor;
        if (subject.AI?.Babylon != null)
        {
            // Perk evaluation is used only when it supports every condition function; a single
            // unsupported function sends the whole list to the story manager. The context carries
            // the subject's equipped weapon form ID (0 without one) and, when a caster was given,
            // the actor.
            if (effectItem.Conditions.All(
                    condition => BabylonBotPerks.SupportsCondition(condition.Function)))
                return subject.AI.Babylon.Perks.Conditions(effectItem.Conditions, new BabylonBotPerks.Context(
                    subject.Inventory?.GetEquippedWeapon().Item2?.FormID ?? 0,
                    caster == null ? null : actor));
        }

        // passUnsupported is passed on only here; the perk-evaluation branch above does not use
        // it.
        return worldStateService.StoryManager.CheckConditions(effectItem.Conditions, new StoryManagerEventData()
        {
            actor = actor,
            targetActor = caster ?? actor,
        }, 0, 0, passUnsupported);
    }

    /// <summary>
    /// The method responsible for performing the act of "casting"/applying the spell to the actor that was passed in.
    /// </summary>
    /// <param name="actor">The actor responsible for the execution of the spell</param>
    /// <param name="spellID">The spell to execute</param>
    public void ApplySpellEffectItem(Actor actor, uint spellID, EffectStruct mgef, int effIndexSigned,
        Actor attacker = null, float magnitudeScale = 1f, uint elapsedSeconds = 0)
    {
        // Applies one spell effect item. It runs the item's scripts, resolves duration and
        // magnitude, then scales them. It applies health or actor-value changes unless god mode
        // blocks a detrimental effect, reports the effect, and grants any attached perk.
        int effectIndex = effIndexSigned;
        dynamic Magnitude_EffectValue = null;
        // Out order matters: ApplyValueEffect writes its add-to-value flag into avifModified and
        // its revert-on-expiry flag into addToActorValue, so ActiveEffect gets the same pair as on
        // the ALCH path.
        bool avifModified = false, addToActorValue = false;

        var getMagicEffectData = worldStateService.DataService.Get<MGEF>(mgef.Baseeffect);

        if (getMagicEffectData != null)
        {
            // Scripts run through the session for session-bound actors and against the actor
            // object otherwise.
            if (getMagicEffectData.Virtualmachineadapter != null && actor.IsSessionBound)
            {
                var babylonBotEffect = new TesObject(mgef.Baseeffect, mgef.Baseeffect, PoolTypes.SPELL);
                babylonBotEffect.InitVirtualMachine();
                babylonBotEffect.RunScripts(actor.Session);
            }
            else if (getMagicEffectData.Virtualmachineadapter != null && !actor.IsSessionBound)
            {
                var babylonBotEffect = new TesObject(mgef.Baseeffect, mgef.Baseeffect, PoolTypes.SPELL);
                babylonBotEffect.InitVirtualMachine();
                babylonBotEffect.RunScripts(actor);
            }

            float effectMagnitude = 0;
            uint effectDuration = 0;
            // Possibly a reference, possibly the value
            if (mgef.Duration != 0)
            {
                // Same GLOB-or-value rule and truncation as on the ALCH path.
                var globDuration = worldStateService.DataService.Get<GLOB>(mgef.Duration);
                if (globDuration != null)
                    effectDuration = (uint)globDuration.Fltv;
                else
                    effectDuration = mgef.Duration;
            }
            else
                effectDuration = mgef.Effectdata.Duration;

            // Possibly a reference, possibly the value
            if (mgef.Magnitude != 0)
            {
                var globMagnitude = worldStateService.DataService.Get<GLOB>(mgef.Magnitude);
                if (globMagnitude != null)
                    effectMagnitude = (uint)globMagnitude.Fltv;
                else
                    effectMagnitude = mgef.Magnitude;
            }
            else
                effectMagnitude = mgef.Effectdata.Magnitude;

            // Catch-up DOTs deliver the elapsed share of the aggregate so a sleep or a
            // fast-forward resolves the damage the window owes, once.
            if (magnitudeScale != 1f)
                effectMagnitude *= magnitudeScale;

            // Perk entry points of the caster (or the target) scale magnitude and duration.
            var babylon = (attacker ?? actor).AI?.Babylon;
            // Scaling happens before perk modifiers, so a magnitude of 40 at scale 0.25 enters
            // SetMagnitude as 10.
            if (babylon != null)
            {
                var context = new BabylonBotPerks.Context(0, MagicEffect: mgef.Baseeffect, Spell: spellID);
                effectMagnitude = babylon.Perks.Modify(Papyrus.Enums.EntryPoints.SetMagnitude,
                    effectMagnitude, context);
                // Clamping at 0 keeps a negative modified duration out of the uint cast.
                effectDuration = (uint)Math.Max(0, babylon.Perks.Modify(
                    Papyrus.Enums.EntryPoints.SetDuration, effectDuration, context));
            }

            // Exposure mitigation runs after perks, so it reduces the perk-modified gain.
            effectMagnitude = MitigateRadGain(actor, getMagicEffectData, effectMagnitude, ingestion: false);

            // "God Mode" blocks detrimental effects against the actor.
            if (!(actor.GodMode && getMagicEffectData.Flags.HasFlag(MGEFFlags.Detrimental)))
            {
                // Under god mode a detrimental item skips the server-side change, but it is still
                // reported and sent, and it can still grant its perk below.
                if (IsHealthEffect(getMagicEffectData))
                    ApplyHealthOverTime(actor, getMagicEffectData, effectMagnitude, effectDuration, attacker);
                else if (getMagicEffectData.Actorvalue != 0)
                {
                    Magnitude_EffectValue = ApplyValueEffect(actor, getMagicEffectData, effectMagnitude,
                        effectDuration, out avifModified, out addToActorValue);
                }
            }

            float wire = SignedWireMagnitude(actor, getMagicEffectData, effectMagnitude);
            if (getMagicEffectData.Virtualmachineadapter != null)
                new TesObject(mgef.Baseeffect, mgef.Baseeffect, PoolTypes.SPELL).DispatchEffectStart(actor, attacker ?? actor,
                    effectMagnitude, effectDuration);

            // elapsedSeconds is forwarded to ActiveEffect for resumed effects; caster and target
            // are both reported as the actor.
            worldStateService.ActiveEffect(mgef.Baseeffect, spellID, actor.EntityId,
                actor.EntityId, 0, magnitude: wire, duration: effectDuration,
                elapsed: elapsedSeconds, effectitemindex: (uint)effectIndex, conditionstrue: true,
                AVIFModified: addToActorValue ? Magnitude_EffectValue : null, AddToActorValue: avifModified);
            // Only non-constant effects are sent as instant effects.
            if (actor.IsSessionBound && getMagicEffectData.Castingtype != 0)
                worldStateService.AddInstantEffect(actor, actor.EntityId, spellID, uint.MaxValue, CastingSource.Instant, wire,
                    (uint)effectIndex);

            // Grants the MGEF's perk, whose ability spells can reach this method again.
            if (getMagicEffectData.Perktoapply != 0)
                ApplyPerk(actor, getMagicEffectData.Perktoapply);
        }
    }
    
    /// <summary>
    /// Applies an ENCH's effect items without perk entry-point modifiers. Returns true when the
    /// enchantment has effect items, whether or not any applied.
    /// </summary>
    public bool ApplyMagicEffectsFromENCH(Actor actor, uint enchID, Actor attacker = null)
    {
        bool foundIt = false;
        var enchantmentForm = worldStateService.DataService.Get<ENCH>(enchID);

        if (enchantmentForm != null && enchantmentForm.Effects != null)
            if (enchantmentForm.Effects.Effects != null)
            {
                int effectIndex = 0;

                foreach (var mgef in enchantmentForm.Effects.Effects)
                {
                    foundIt = true;

                    dynamic effectValueRestoration = null;
                    bool applyMgefActorValue = false;
                    bool revertActorValue = false;

                    // Self-delivered enchantment effects land on the attacker when there is one.
                    var getMagicEffectData = worldStateService.DataService.Get<MGEF>(mgef.Baseeffect);
                    // When the MGEF is missing, Delivery compares as null, so the hit actor stays
                    // the target and the item is skipped after its condition test.
                    Actor enchantTarget =
                        getMagicEffectData?.Delivery == MgefDeliverySelf && attacker != null
                            ? attacker
                            : actor;

                    // Enchantment effect items carry conditions too.
                    if (!EffectItemConditionsPass(enchantTarget, mgef, passUnsupported: true, caster: null))
                    {
                        effectIndex++;
                        continue;
                    }

                    if (getMagicEffectData != null)
                    {
                        if (getMagicEffectData.Virtualmachineadapter != null && enchantTarget.IsSessionBound)
                        {
                            var babylonBotEffect = new TesObject(mgef.Baseeffect, mgef.Baseeffect, PoolTypes.SPELL);
                            babylonBotEffect.InitVirtualMachine();
                            babylonBotEffect.RunScripts(enchantTarget.Session);
                        }

                        float effectMagnitude = 0;
                        uint effectDuration = 0;
                        // Possibly a reference, possibly the value
                        if (mgef.Duration != 0)
                        {
                            var globDuration = worldStateService.DataService.Get<GLOB>(mgef.Duration);
                            if (globDuration != null)
                                effectDuration = (uint)globDuration.Fltv;
                            else
                                effectDuration = mgef.Duration;
                        }
                        else
                            effectDuration = mgef.Effectdata.Duration;

                        // Possibly a reference, possibly the value
                        if (mgef.Magnitude != 0)
                        {
                            var globMagnitude = worldStateService.DataService.Get<GLOB>(mgef.Magnitude);
                            if (globMagnitude != null)
                                effectMagnitude = (uint)globMagnitude.Fltv;
                            else
                                effectMagnitude = mgef.Magnitude;
                        }
                        else
                            effectMagnitude = mgef.Effectdata.Magnitude;

                        // Enchantments use exposure mitigation, measured against whichever actor
                        // the effect lands on.
                        effectMagnitude = MitigateRadGain(enchantTarget, getMagicEffectData, effectMagnitude, ingestion: false);

                        // When the effect lands on the attacker itself, no attacker is passed, so
                        // the attacker is not the source of its own health change.
                        if (IsHealthEffect(getMagicEffectData))
                            ApplyHealthOverTime(enchantTarget, getMagicEffectData, effectMagnitude, effectDuration,
                                enchantTarget == attacker ? null : attacker);
                        else if (getMagicEffectData.Actorvalue != 0)
                        {
                            effectValueRestoration = ApplyValueEffect(enchantTarget, getMagicEffectData, effectMagnitude,
                                effectDuration, out applyMgefActorValue, out revertActorValue);
                        }

                        float wire = SignedWireMagnitude(enchantTarget, getMagicEffectData, effectMagnitude);
                        if (getMagicEffectData.Virtualmachineadapter != null)
                            new TesObject(mgef.Baseeffect, mgef.Baseeffect, PoolTypes.SPELL).DispatchEffectStart(enchantTarget, attacker ?? enchantTarget,
                                effectMagnitude, effectDuration);

                        // The ENCH ID is reported as the source, with the effective target as both
                        // caster and target.
                        worldStateService.ActiveEffect(mgef.Baseeffect, enchID, enchantTarget.EntityId,
                            enchantTarget.EntityId, 0, magnitude: wire, duration: effectDuration,
                            effectitemindex: (uint)effectIndex, conditionstrue: true,
                            AVIFModified: revertActorValue ? effectValueRestoration : null, AddToActorValue: applyMgefActorValue);
                        // Instant effects go only to session-bound targets; unlike the spell path,
                        // they are not limited by casting type.
                        if (enchantTarget.IsSessionBound)
                            worldStateService.AddInstantEffect(enchantTarget, enchantTarget.EntityId, enchID, uint.MaxValue, CastingSource.Instant, wire,
                                (uint)effectIndex);

                        if (getMagicEffectData.Perktoapply != 0)
                            ApplyPerk(enchantTarget, getMagicEffectData.Perktoapply);
                    }
                    effectIndex++;
                }
            }
        return foundIt;
    }

    public void ApplyPerk(Actor actor, uint perkID, bool applyPerkComponent = true, bool strictGates = false)
    {
        // add it no matter what
        var perkValue = worldStateService.DataService.GetPERKIndex(perkID, worldStateService.WorldType);
        
        actor.AddToPerkList(perkValue, applyPerkComponent); // send with ID to client
        
        var getPerk = worldStateService.DataService.Get<PERK>(perkID);
        if (getPerk != null)
        {
            if (getPerk.Perkeffects.Count > 0)
            {
                foreach (var perkEffect in getPerk.Perkeffects)
                {
                    switch (perkEffect.HeaderType)
                    {
                        case 1: // PRKE with an SPEL

                            ApplyPerkAbility(actor, perkEffect.Ability, strictGates);

                            break;

                        case 2:
                            break;
                    }
                }
            }
        }
    }

    // Grants the perks of the player base NPC, minus the held-back ones.
    public void GrantPlayerBasePerks(Actor actor)
    {
        if (actor == null) return;
        // A missing player NPC or perk list grants nothing and logs nothing.
        var npcPlayer = worldStateService.DataService.Get<NPC_>(PlayerBaseNpc);
        if (npcPlayer?.Perks == null) return;

        int granted = 0;
        foreach (var perkFormId in npcPlayer.Perks.Keys)
        {
            // Held-back perks are skipped and not counted, so the log shows granted and held-back
            // counts separately.
            if (UngrantedBasePerks.ContainsKey(perkFormId)) continue;
            // Base perks use strict gates, so their ability items fail on condition functions that
            // cannot be evaluated.
            ApplyPerk(actor, perkFormId, applyPerkComponent: true, strictGates: true);
            granted++;
        }
        Logging.Write(LogLevel.Information, "Granted {0} Player base perks to {1} ({2} held back)",
            granted, actor.EntityId.ToHex(), UngrantedBasePerks.Count);
    }

    /// <summary>
    /// Applies a perk's ability spell once per actor and records which effect-item indices were
    /// applied. The dictionary entry is claimed under the lock before any item is applied, so a
    /// second grant of the same spell, concurrent or later, returns at once.
    /// </summary>
    private void ApplyPerkAbility(Actor actor, uint spellId, bool strictGates = false)
    {
        var effects = worldStateService.DataService.Get<SPEL>(spellId)?.Effects?.Effects;
        if (actor == null || effects == null)
            return;

        // Re-grant from either delta direction produces the same item set.
        lock (actor.PerkAbilityItems)
        {
            if (actor.PerkAbilityItems.ContainsKey(spellId))
                return;
            // An empty placeholder set marks the spell as granted while its items are still being
            // applied.
            actor.PerkAbilityItems[spellId] = new HashSet<int>();
            if (strictGates)
                actor.StrictPerkAbilities.Add(spellId);
        }

        var open = new HashSet<int>();
        int index = 0;
        foreach (var effectItem in effects)
        {
            // With strict gates an unsupported condition fails the item; otherwise it passes.
            if (EffectItemConditionsPass(actor, effectItem, passUnsupported: !strictGates))
            {
                // No attacker is passed, so the actor's own perks modify its ability items.
                ApplySpellEffectItem(actor, spellId, effectItem, index);
                open.Add(index);
            }
            index++;
        }

        // Replaces the placeholder with the indices actually applied, e.g. {0, 2} when item 1
        // failed its conditions; RefreshPerkAbilityGates can open item 1 later.
        lock (actor.PerkAbilityItems)
            actor.PerkAbilityItems[spellId] = open;
    }

    /// <summary>
    /// Returns false when the spell was not granted through ApplyPerkAbility, letting RemovePerk
    /// fall back to plain spell removal. Only items recorded as applied are reversed.
    /// </summary>
    private bool RemovePerkAbility(Actor actor, uint spellId)
    {
        HashSet<int> open;
        lock (actor.PerkAbilityItems)
        {
            if (!actor.PerkAbilityItems.Remove(spellId, out open))
                return false;
            // The strict flag is cleared together with the tracking entry, so a later grant starts
            // fresh.
            actor.StrictPerkAbilities.Remove(spellId);
        }
        var effects = worldStateService.DataService.Get<SPEL>(spellId)?.Effects?.Effects;
        // The tracking entry is already gone even when the SPEL form is missing, and true is still
        // returned.
        if (effects == null)
            return true;
        int index = 0;
        foreach (var effectItem in effects)
        {
            if (open.Contains(index))
                RemoveSpellEffectItem(actor, effectItem, gateAware: true);
            index++;
        }
        return true;
    }

    /// <summary>
    /// Re-tests every granted ability SPEL's effect items and applies or reverses
    /// the items whose state changed. Callers invoke this after inventory and
    /// attribute changes that can flip a condition.
    /// </summary>
    public void RefreshPerkAbilityGates(Actor actor)
    {
        if (actor == null) return;
        List<KeyValuePair<uint, HashSet<int>>> granted;
        // Works on a copy of the entries so grants or removals during the loop do not change the
        // collection being walked; the index sets themselves are shared and changed under the
        // lock.
        lock (actor.PerkAbilityItems)
            granted = actor.PerkAbilityItems.ToList();
        foreach (var (spellId, open) in granted)
        {
            var effects = worldStateService.DataService.Get<SPEL>(spellId)?.Effects?.Effects;
            if (effects == null)
                continue;
            bool strict;
            lock (actor.PerkAbilityItems)
                strict = actor.StrictPerkAbilities.Contains(spellId);
            var states = new List<bool>();
            // All gate states are computed before any change, so applying or reversing one item
            // cannot alter a later item's test within this pass.
            foreach (var effectItem in effects)
                states.Add(EffectItemConditionsPass(actor, effectItem, passUnsupported: !strict));
            int index = 0;
            foreach (var effectItem in effects)
            {
                bool active;
                lock (actor.PerkAbilityItems)
                    active = open.Contains(index);
                // An item that passes but is not in the set is applied and added; one that fails
                // but is in the set is reversed and removed; items whose state matches are left
                // alone.
                if (states[index] && !active)
                {
                    ApplySpellEffectItem(actor, spellId, effectItem, index);
                    lock (actor.PerkAbilityItems)
                        open.Add(index);
                    Logging.Write(LogLevel.Information, "Perk ability {0} item {1} gate opened on {2}",
                        spellId.ToHex(), index, actor.EntityId.ToHex());
                }
                else if (!states[index] && active)
                {
                    // gateAware makes any perk attached to this MGEF come off with the same gate
                    // handling.
                    RemoveSpellEffectItem(actor, effectItem, gateAware: true);
                    lock (actor.PerkAbilityItems)
                        open.Remove(index);
                    Logging.Write(LogLevel.Information, "Perk ability {0} item {1} gate closed on {2}",
                        spellId.ToHex(), index, actor.EntityId.ToHex());
                }
                index++;
            }
        }
    }

    /// <summary>
    /// The method responsible for performing the act of reverting a perk for that actor
    /// </summary>
    /// <param name="actor">The actor responsible for the execution of the spell</param>
    /// <param name="perkID">The perk ID to execute</param>
    /// <param name="applyPerkComponent"></param>
    public void RemovePerk(Actor actor, uint perkID, bool applyPerkComponent = true, bool gateAware = false)
    {
        // The perk list entry is removed first, even when the PERK form cannot be loaded.
        var perkValue = worldStateService.DataService.GetPERKIndex(perkID, worldStateService.WorldType);
        actor.RemoveFromPerkList(perkValue, applyPerkComponent); // send with ID to client

        var getPerk = worldStateService.DataService.Get<PERK>(perkID);
        if (getPerk != null)
        {
            if (getPerk.Perkeffects != null && getPerk.Perkeffects.Count > 0)
            {
                foreach (var perkEffect in getPerk.Perkeffects)
                {
                    switch (perkEffect.HeaderType)
                    {
                        case 1: // PRKE with an SPEL
                            // Tracked abilities reverse only their applied items; untracked ones
                            // fall back to RemoveMagicEffectsFromSPEL with the caller's gateAware.
                            if (!RemovePerkAbility(actor, perkEffect.Ability))
                                RemoveMagicEffectsFromSPEL(actor, perkEffect.Ability, gateAware);
                            break;

                        case 2:
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reverses a SPEL's effect items; with gateAware, only items whose conditions pass now are
    /// reversed, tested with the default passUnsupported of true.
    /// </summary>
    public void RemoveMagicEffectsFromSPEL(Actor actor, uint spellID, bool gateAware = false)
    {
        var spellForm = worldStateService.DataService.Get<SPEL>(spellID);

        if (spellForm?.Effects?.Effects != null)
        {
            foreach (var mgef in spellForm.Effects.Effects)
                if (!gateAware || EffectItemConditionsPass(actor, mgef))
                    RemoveSpellEffectItem(actor, mgef, gateAware);
        }
    }

    /// <summary>
    /// Undoes one effect item: it reverses constant actor-value changes, expires the item's active
    /// effect and removes an attached perk.
    /// </summary>
    public void RemoveSpellEffectItem(Actor actor, EffectStruct mgef, bool gateAware = false)
    {
        var getMagicEffectData = worldStateService.DataService.Get<MGEF>(mgef.Baseeffect);

        if (getMagicEffectData != null)
        {
            // Same duration/magnitude resolution as apply: a magnitude the apply side
            // resolved through a GLOB must reverse by that resolved number.
            float effectMagnitude = 0;
            uint effectDuration = 0;

            if (mgef.Duration != 0)
            {
                var globDuration = worldStateService.DataService.Get<GLOB>(mgef.Duration);
                effectDuration = globDuration != null ? (uint)globDuration.Fltv : mgef.Duration;
            }
            else
                effectDuration = mgef.Effectdata.Duration;

            if (mgef.Magnitude != 0)
            {
                var globMagnitude = worldStateService.DataService.Get<GLOB>(mgef.Magnitude);
                effectMagnitude = globMagnitude != null ? (uint)globMagnitude.Fltv : mgef.Magnitude;
            }
            else
                effectMagnitude = mgef.Effectdata.Magnitude;

            // An effect still active reverses by the magnitude it was applied with, after its
            // scale and perk entry points; its active effect holds it with the wire sign.
            if (actor.ActiveActorEffects.TryGetValue(mgef.Baseeffect, out var applied) && applied.Snapshot != null)
                effectMagnitude = SignedWireMagnitude(actor, getMagicEffectData, applied.Snapshot.Magnitude);

            // Constant effects without revert-on-expiry changed the actor value at apply,
            // so they are reversed here.
            bool addToActorValue = getMagicEffectData.Flags.HasFlag(MGEFFlags.Hostile) && effectDuration != 0;
            // Only constant-cast (Castingtype 0) actor-value effects are reversed here, excluding
            // health, rads and Hostile effects with a duration. Example: a constant +5 is undone
            // by passing -5, which the same direction rule subtracts before clamping again.
            if (effectMagnitude != 0 && getMagicEffectData.Castingtype == 0 && !addToActorValue
                && getMagicEffectData.Actorvalue != 0
                && getMagicEffectData.Actorvalue != HealthActorValue
                && getMagicEffectData.Actorvalue != RadsActorValue)
            {
                var actorValue = actor.GetActorValue(getMagicEffectData.Actorvalue);
                if (actorValue != null)
                {
                    // Invert ApplyMagnitudeToActorValue by applying the negated magnitude.
                    ApplyMagnitudeToActorValue(actor, actorValue, getMagicEffectData,
                        -effectMagnitude, out _);
                    Logging.Write(LogLevel.Information,
                        "Reversed constant effect {0} (AV {1}, mag {2}) on {3}",
                        mgef.Baseeffect.ToHex(), getMagicEffectData.Actorvalue.ToHex(),
                        effectMagnitude, actor.EntityId.ToHex());
                }
            }

            // The active effect is expired whenever the MGEF form exists, whether or not an actor
            // value was reversed.
            worldStateService.EffectsManager.ExpireActiveEffect(actor, mgef.Baseeffect);

            // Removing the attached perk can recurse back through RemovePerk with the same
            // gateAware.
            if (getMagicEffectData.Perktoapply != 0)
                RemovePerk(actor, getMagicEffectData.Perktoapply, gateAware: gateAware);
        }
    }
}
