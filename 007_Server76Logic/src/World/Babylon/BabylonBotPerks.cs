/*
 * Evaluates a bot actor's equipped perk cards and perk-granting effects to adjust its combat
 * numbers, run regeneration and fire perk spells. EquippedPerks resolves each equipped card's rank
 * to a PERK record and adds perks carried by active magic effects; Entries and Abilities walk
 * those perks' entry-point and ability effects. Conditions on those effects go through
 * ConditionsPass, which asks ConditionValue for each value. Modify, Stat and the multiplier
 * helpers fold the results into a single float. Record lookups are cached per instance in
 * dictionaries that are never cleared.
 */
namespace Server76.Logic.World.Babylon;

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;

public sealed class BabylonBotPerks
{
    /// <summary>
    /// Inputs for condition checks; zero or null fields mean the item, opponent, effect, spell or
    /// reference is absent, and a null Aiming makes IsPlayerAiming fall back to the owner's AI
    /// state.
    /// </summary>
    internal readonly record struct Context(
        uint Item = 0,
        Actor? Opponent = null,
        uint MagicEffect = 0,
        uint Spell = 0,
        bool? Aiming = null,
        TesObject? Reference = null);

    /// <summary>
    /// Function codes listed here match by name the cases handled in ConditionValue; any other
    /// function resolves to null there, which makes its condition fail.
    /// </summary>
    internal static bool SupportsCondition(int function) => function is
        14 or // GetActorValue
        46 or // GetIsDead
        70 or // GetIsSex
        77 or // GetRandomPercent
        130 or // IsEssential
        185 or // IsInWater
        362 or // GetLinkedRef
        430 or // GetHealthPercent
        448 or // HasPerk
        454 or // GetTeamAlive
        501 or // HasMagicEffectKeyword
        560 or // HasKeyword
        568 or // IsSprinting
        580 or // IsPlayerBleedingOut
        682 or // IsEquipped
        693 or // GetReferenceHasKeyword
        773 or // IsPlayerAiming
        828 or // IsClientConnected
        854; // HasActiveMagicEffect

    private readonly Actor owner;
    private readonly ESMDataService data;
    /// <summary>
    /// Set while Trigger is applying spells so a nested Trigger call on the same bot returns at
    /// once.
    /// </summary>
    private bool triggering;
    /// <summary>
    /// Per card form, the perk for each rank, built once by EquippedPerks; an empty array marks a
    /// card with no usable record.
    /// </summary>
    private readonly Dictionary<uint, PERK[]> cards = new();
    private readonly Dictionary<uint, List<uint>> keywords = new();
    /// <summary>
    /// Stores null results too, so a form with no record is not fetched again.
    /// </summary>
    private readonly Dictionary<uint, MGEF?> effects = new();
    private readonly Dictionary<uint, SPEL?> spells = new();
    public BabylonBotPerks(Actor actor)
    {
        owner = actor;
        data = actor.worldState.DataService;
    }

    /// <summary>
    /// False when the owner has no card inventory; otherwise true only if some card with this form
    /// ID is in the Equipped state.
    /// </summary>
    public bool HasCard(uint card)
    {
        var cards = owner.BabylonPerkCardsInventory;
        return cards is not null && cards.Values.Any(c =>
            c.State == PerkCardState.Equipped && c.PerkCardFormID == card);
    }

    private MGEF? Effect(uint form)
    {
        if (!this.effects.TryGetValue(form, out var effect))
        this.effects[form] = effect = data.Get<MGEF>(form);
        return effect;
    }

    private SPEL? Spell(uint form)
    {
        if (!this.spells.TryGetValue(form, out var spell))
        this.spells[form] = spell = data.Get<SPEL>(form);
        return spell;
    }

    /// <summary>
    /// Form 0 means the context carries no item, effect or spell, so it matches nothing without a
    /// lookup; other forms have their raw keyword list cached on first use.
    /// </summary>
    private bool Keyword(uint form, uint keyword)
    {
        if (form == 0) return false;
        if (!this.keywords.TryGetValue(form, out var ids))
        this.keywords[form] = ids = data.GetRawKeywords(form);
        return ids.Contains(keyword);
    }

    /// <summary>
    /// True if an equipped card or active effect yields this perk, or if the owner's own perk index
    /// list holds the perk's index for the current world type.
    /// </summary>
    internal bool HasPerk(uint form)
    {
        return this.EquippedPerks().Any(p => p.FormID == form)
            || owner.ActorPerkIndexes?.Contains(data.GetPERKIndex(form, owner.worldState.WorldType)) == true;
    }

    /// <summary>
    /// Each condition's upper bits (Type &gt;&gt; 5) pick the comparison and bit 0 joins it to the
    /// next one with OR. result collects a run of OR-joined conditions; when a condition without
    /// the OR bit ends a run, a failed run returns false and a passed one resets result. Example:
    /// A(OR) fails, B passes gives result true at B, so evaluation continues; A alone failing
    /// without OR returns false at once. An empty or null list returns true, and a null or
    /// non-finite value counts as a failed comparison.
    /// </summary>
    internal static bool ConditionsPass(IEnumerable<ConditionsStruct>? conditions, Func<ConditionsStruct, float?> resolve)
    {
        var result = false;
        var prior = false;
        foreach (var condition in conditions ?? [])
        {
            var value = resolve(condition);
            var pass = value is { } v && float.IsFinite(v) && (condition.Type >> 5) switch
            {
                0 => v == condition.Comparisonvalue,
                1 => v != condition.Comparisonvalue,
                2 => v > condition.Comparisonvalue,
                3 => v >= condition.Comparisonvalue,
                4 => v < condition.Comparisonvalue,
                5 => v <= condition.Comparisonvalue,
                _ => false,
            };
            result |= pass;
            prior = (condition.Type & 1) != 0;
            if (!prior && !result) return false;
            if (!prior) result = false;
        }
        // A list whose last condition still has the OR bit set ends mid-run, so that run's result
        // decides.
        return !prior || result;
    }

    internal bool Conditions(IEnumerable<ConditionsStruct>? conditions, Context context = default)
        => ConditionsPass(conditions, c => this.ConditionValue(c, context));

    /// <summary>
    /// The subject is the override if given; otherwise the opponent when the condition runs on
    /// target (Runon 1) and one exists, else the owner.
    /// </summary>
    private float? ConditionValue(ConditionsStruct c, Context context, Actor? subjectOverride = null)
    {
        var subject = subjectOverride ?? (c.Runon == 1 && context.Opponent != null ? context.Opponent : owner);
        var index = (PapyrusFunctionIndex)(uint)c.Function;
        switch (index)
        {
            case PapyrusFunctionIndex.GetActorValue:
                // One actor value is read from currentRads instead of display values; any other
                // value missing from the display set counts as 0.
                return c.Paramone == 737
                    ? subject.currentRads
                    : subject.TryGetDisplayValue(c.Paramone, out var value)
                        ? value
                        : 0f;
            case PapyrusFunctionIndex.GetIsDead:
                return subject.IsDead ? 1f : 0f;
            case PapyrusFunctionIndex.IsEssential:
                return subject.Essential || subject.GetComponent<ActorCoreSnapshotComponent>()?.IsEssential == true ? 1f : 0f;

            case PapyrusFunctionIndex.GetIsSex:
                return subject.Female == (c.Paramone != 0) ? 1f : 0f;
            case PapyrusFunctionIndex.GetRandomPercent:
                return MersenneRandom.Random(0f, 100f);
            case PapyrusFunctionIndex.IsInWater:
                return subject.IsInWater ? 1f : 0f;
            case PapyrusFunctionIndex.GetLinkedRef:
            {
                // Uses the reference's original form ID and falls back to its entity ID; with
                // neither, the check is 0.
                var form = context.Reference?.originalFormID ?? 0;
                if (form == 0) form = context.Reference?.EntityId ?? 0;
                return form != 0 && data.Get<REFR>(form)?.Linkedreferences?.ContainsKey(c.Paramone) == true ? 1f : 0f;
            }
            case PapyrusFunctionIndex.GetHealthPercent:
            {
                var core = subject.GetComponent<ActorCoreSnapshotComponent>();
                // Returns a 0 to 1 fraction, not a percent: BaseHealth 250 with Health[2] at -100
                // gives 150 / 250 = 0.6. A missing core or a base of 0 or less reads as full
                // health (1).
                return core is { BaseHealth: > 0 }
                    ? Math.Clamp((core.BaseHealth + core.Health[2]) / core.BaseHealth, 0f, 1f)
                    : 1f;
            }
            case PapyrusFunctionIndex.HasPerk:
                // An override other than the owner is checked through that actor's own Babylon
                // perk set when it has one, else through its perk index list.
                return (subjectOverride is null || subjectOverride == owner)
                    ? HasPerk(c.Paramone) ? 1f : 0f
                    : subjectOverride.AI?.Babylon?.Perks.HasPerk(c.Paramone)
                        ?? subjectOverride.ActorPerkIndexes?.Contains(data.GetPERKIndex(c.Paramone, owner.worldState.WorldType)) == true ? 1f : 0f;
            case PapyrusFunctionIndex.GetTeamAlive:
            {
                var team = subject.TeamId;
                // Team 0 and uint.MaxValue mean no team and give 0; otherwise counts living,
                // non-Babylon-dead peer actors on the subject's team, excluding the subject.
                return team is 0 or uint.MaxValue ? 0
                    : owner.worldState.ActorManager.GetPeerActors().Count(a =>
                        a != subject && a.TeamId == subject.TeamId && !a.IsDead && !a.IsInBabylonDead);
            }
            case PapyrusFunctionIndex.HasMagicEffectKeyword:
            case PapyrusFunctionIndex.GetReferenceHasKeyword:
                // Passes when either the context's magic effect or its spell carries the keyword.
                return Keyword(context.MagicEffect, c.Paramone) || Keyword(context.Spell, c.Paramone) ? 1 : 0;
            case PapyrusFunctionIndex.HasKeyword:
                return Keyword(context.Item, c.Paramone) ? 1 : 0;
            case PapyrusFunctionIndex.IsSprinting:
                return (subject.GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent.IsSprinting ?? false) ? 1 : 0;
            case PapyrusFunctionIndex.IsPlayerBleedingOut:
                return subject.IsBleedingOut ? 1 : 0;
            case PapyrusFunctionIndex.IsEquipped:
            {
                // This one parameter is answered by the power armor check instead of a keyword
                // search of equipped items.
                if (c.Paramone == 317601)
                    return subject.IsInPowerArmor() ? 1 : 0;
                var inventory = subject.Inventory;
                return inventory?.GetAllItems().Any(i => i.IsEquipped && Keyword(i.ItemFormID, c.Paramone)) == true
                    ? 1 : 0;
            }
            case PapyrusFunctionIndex.IsPlayerAiming:
                return (context.Aiming ?? (owner.AI?.Babylon?.IsAiming == true)) ? 1 : 0;
            case PapyrusFunctionIndex.IsClientConnected:
                // Looks at the context opponent regardless of the condition's subject; with no
                // opponent the result is 0.
                return context.Opponent?.IsSessionBound == true ? 1 : 0;
            case PapyrusFunctionIndex.HasActiveMagicEffect:
                return subject.ActiveActorEffects?.ContainsKey(c.Paramone) == true ? 1 : 0;
            default:
                return null;
        }
    }

    /// <summary>
    /// Lazily yields entry-point effects (HeaderType 2) of every equipped perk that match the entry
    /// and pass their conditions; callers that act on results materialize it first.
    /// </summary>
    internal IEnumerable<PRKE> Entries(EntryPoints entry, Context context)
    {
        foreach (var perk in this.EquippedPerks())
            foreach (var e in perk.Perkeffects.Where(e =>
                         e.HeaderType == 2 && e.Entrypoint == (int)entry))
            {
                // This perk's entries are left out for melee and unarmed damage, while its other
                // entry points still apply.
                if (perk.FormID == 4693342
                    && (entry == EntryPoints.mod_melee_damage ||
                        entry == EntryPoints.mod_unarmed_damage)) continue;
                if (!this.EntryConditions(e, context)) continue;
                yield return e;
            }
    }

    /// <summary>
    /// ConditionsPass resolves the conditions once each, in order, so the counter pairs each
    /// condition with its tab by position. Tab 2 checks the opponent, tab 0 the owner, and any
    /// other tab falls back to ConditionValue's run-on rule; a missing tab counts as 0.
    /// </summary>
    internal bool EntryConditions(PRKE entry, Context context)
    {
        var index = 0;
        return ConditionsPass(entry.PerkconditionsConditions, condition =>
        {
            var tab = index < entry.ConditionTabs.Count ? entry.ConditionTabs[index] : (sbyte)0;
            index++;
            var subject = tab == 2 ? context.Opponent
                : tab == 0 ? owner : null;
            return this.ConditionValue(condition, context, subject);
        });
    }

    /// <summary>
    /// Combines the running value, the effect's float parameter p and an actor value. Example with
    /// value 10, p 0.5, av 20: code 5 gives 10 + 20 * 0.5 = 20, and code 14 gives 10 * (1 + 10) =
    /// 110. Unknown codes leave the value unchanged.
    /// </summary>
    internal static float ApplyFunction(float value, PRKE effect, float av)
    {
        var p = effect.FunctionparametersFloat;
        return effect.EntrypointFunction switch
        {
            1 => p,
            2 => value + p,
            3 => value * p,
            5 => value + av * p,
            12 => av * p,
            13 => value * av * p,
            14 => value * (1 + av * p),
            _ => value
        };
    }

    internal float Modify(EntryPoints entry, float value, Context context = default, bool includeStats = true)
    {
        // With no equipped card at all, the value is returned untouched, including the stats perk
        // step below.
        if (this.owner.BabylonPerkCardsInventory is null || !this.owner.BabylonPerkCardsInventory.Values.Any(c => c.State == PerkCardState.Equipped)) return value;
        foreach (var e in this.Entries(entry, context))
            value = ApplyFunction(value, e, this.Stat(e.FunctionparametersActorvalue, context));
        // After the card perks, this fixed perk's matching entries are applied too unless
        // includeStats is false; a non-finite total is returned as 0.
        if (includeStats && data.Get<PERK>(1617325) is { } statPerk)
            foreach (var e in statPerk.Perkeffects.Where(e => e.HeaderType == 2
                         && e.Entrypoint == (int)entry))
                if (this.EntryConditions(e, context))
                    value = ApplyFunction(value, e, this.Stat(e.FunctionparametersActorvalue, context));
        return float.IsFinite(value) ? value : 0;
    }

    /// <summary>
    /// Form 0 means no actor value and gives 0. The owner's live display value wins when present;
    /// the sum of matching ability magnitudes is used only when it is absent.
    /// </summary>
    internal float Stat(uint av, Context context = default)
    {
        if (av == 0) return 0;
        var stat = this.Abilities(context).Where(e => e.MGEF.Actorvalue == av).Sum(e => e.Magnitude);

        return this.owner.TryGetDisplayValue(av, out var live) ? live : stat;
    }

    /// <summary>
    /// Floored at 0; because Stat returns the display value whenever there is one, a positive
    /// result comes only from the ability sum.
    /// </summary>
    internal float ExtraResistance(uint damageType)
    {
        var av = ArmorInfoManager.ResistActorValueForDamageType(damageType);
        this.owner.TryGetDisplayValue(av, out var shown);
        return MathF.Max(0, this.Stat(av) - shown);
    }

    /// <summary>
    /// Ability effects whose editor ID names a weapon class add their magnitude as a percent when
    /// the weapon's keywords fit that class; the first matching name in the chain decides. Example:
    /// 20 and 10 percent on a 50 damage hit give 50 * 1.3 = 65, which then goes through the
    /// outgoing damage entries without the stats perk.
    /// </summary>
    internal float OutgoingDamage(float damage, uint weapon, Actor? target, bool explosive)
    {
        var context = new Context { Item = weapon, Opponent = target };
        var percent = 0f;
        foreach (var (_, mgef, magnitude) in this.Abilities(context))
        {
            var editor = mgef.EditorId ?? "";
            var auto = this.Keyword(weapon, 303266);
            if (editor.Contains("DmgRiflesAuto") ? this.Keyword(weapon, 303265) && auto
                : editor.Contains("DmgRiflesNonAuto") ? this.Keyword(weapon, 303265) && !auto && !this.Keyword(weapon, 2253908)
                : editor.Contains("DmgHeavyGuns") ? this.Keyword(weapon, 303267)
                : editor.Contains("DmgShotguns") ? this.Keyword(weapon, 2253908)
                : editor.Contains("DmgPistolsNonAuto") ? this.Keyword(weapon, 303264) && !auto
                : editor.Contains("DmgMelee1H") ? this.Keyword(weapon, 303268)
                : editor.Contains("DmgMelee2H") ? this.Keyword(weapon, 303269)
                : editor.Contains("DmgExplosives") && explosive)
                percent += magnitude;
        }
        damage *= 1 + percent / 100;
        return this.Modify(EntryPoints.mod_outgoing_damage, damage, context, false);
    }

    /// <summary>
    /// Magnitudes are summed as percents: 10 and 15 give 1.25. The 0.1 floor stops large negatives
    /// from reaching zero or below.
    /// </summary>
    internal float MovementMultiplier(uint weapon) =>
        MathF.Max(0.1f, 1 + this.Abilities(new Context { Item = weapon }).Where(e =>
            e.MGEF.EditorId == "AbPerkFortifyMoveSpeedEffect").Sum(e => e.Magnitude) / 100);

    /// <summary>
    /// Unlike movement, these magnitudes are added directly without dividing by 100.
    /// </summary>
    internal float ReloadMultiplier(uint weapon) =>
        MathF.Max(0.1f, 1 + this.Abilities(new Context { Item = weapon }).Where(e =>
            e.MGEF.EditorId == "AbPerkFortifyReloadSpeedMult").Sum(e => e.Magnitude));

    /// <summary>
    /// Takes the largest matching magnitude rather than a sum, and 1 when none match.
    /// </summary>
    internal float MeleeSpeedMultiplier(uint weapon) =>
        MathF.Max(0.1f, this.Abilities(new Context { Item = weapon }).Where(e =>
            e.MGEF.EditorId == "AbPerkFortifyMeleeSpeedEffect").Select(e => e.Magnitude).DefaultIfEmpty(1).Max());

    internal float ExplosionRadiusMultiplier(uint weapon) =>
        MathF.Max(0, 1 + this.Abilities(new Context { Item = weapon }).Where(e =>
            e.MGEF.EditorId == "AbPerkFortifyExplosionRadius").Sum(e => e.Magnitude) / 100);

    /// <summary>
    /// Starts from 1 and runs the range entry points, including the stats perk.
    /// </summary>
    internal float RangeMultiplier(uint weapon) =>
        MathF.Max(0.1f, this.Modify(EntryPoints.weapon_range_multiplier, 1, new Context { Item = weapon }));

    /// <summary>
    /// Regeneration runs only for a living, enabled, non-bleeding owner that has this effect active
    /// and a positive rate value. The ceiling shrinks with radiation when that option is on:
    /// BaseHealth 200 and 250 rads give 150. With rate 2 over 0.5 s the gain is 200 * 2 * 0.01 *
    /// 0.5 = 2 HP, capped at the ceiling.
    /// </summary>
    internal void Tick(float seconds)
    {
        if (seconds <= 0 || owner.Disabled || owner.IsDead || owner.IsBleedingOut) return;
        if (owner.ActiveActorEffects?.ContainsKey(5365361) != true
            || !owner.TryGetDisplayValue(727, out var emtRate) || emtRate <= 0) return;
        var core = owner.GetComponent<ActorCoreSnapshotComponent>();
        if (core is not { BaseHealth: > 0 }) return;
        var ceiling = owner.UsesRadiationHealthCeiling
            ? core.BaseHealth * MathF.Max(0, 1 - owner.currentRads / 1000)
            : core.BaseHealth;
        var current = owner.GetCurrentHP();
        if (current >= ceiling) return;
        owner.SetHealth(MathF.Min(ceiling,
            current + core.BaseHealth * emtRate * 0.01f * seconds),
            "EMT regeneration");
    }

    internal void Trigger(EntryPoints entry, Actor? target, uint weapon = 0)
    {
        if (triggering || target == null)
            return;
        triggering = true;
        try
        {
            // Entries are copied to an array first, because applying spells can change the active
            // effects that EquippedPerks reads while the lazy sequence is still open.
            foreach (var e in this.Entries(entry, new Context { Item = weapon, Opponent = target }).ToArray())
                if (e.FunctionparametersSpell != 0)
                    owner.worldState.PerkHandler.ApplyMagicEffectsFromSPEL(
                        target, e.FunctionparametersSpell, owner);
        }
        finally
        {
            triggering = false;
        }
    }

    /// <summary>
    /// Revive uses the rad exposure entry point with the revivee as opponent; one spell is cast on
    /// the owner and every other spell on the revivee.
    /// </summary>
    internal void OnRevive(Actor revivee)
    {
        foreach (var e in this.Entries(EntryPoints.rad_exposure_mod, new Context { Opponent = revivee }).ToArray())
            if (e.FunctionparametersSpell != 0)
                owner.worldState.PerkHandler.ApplyMagicEffectsFromSPEL(
                    e.FunctionparametersSpell == 3708649 ? owner : revivee,
                    e.FunctionparametersSpell,
                    owner);
    }

    /// <summary>
    /// A female owner gets the rank's female perk when one is set; otherwise the male perk is used.
    /// </summary>
    private PERK? PerkForRank(PCRD.PerksStruct rank)
        => data.Get<PERK>(owner.Female && rank.Femaleperk != 0 ? rank.Femaleperk : rank.Maleperk);

    /// <summary>Every currently equipped card's actual perk.</summary>
    internal IEnumerable<PERK> EquippedPerks()
    {
        // Holds perks already yielded so an active effect does not add a perk a card has already
        // given.
        var seen = new HashSet<uint>();
        // Only the first equipped card of each form ID counts, so duplicate cards give their perk
        // once.
        var owned = owner.BabylonPerkCardsInventory?.Values
            .Where(c => c.State == PerkCardState.Equipped)
            .GroupBy(c => c.PerkCardFormID)
            .Select(g => g.First()) ?? Enumerable.Empty<PerkCard>();
        foreach (var card in owned)
        {
            if (!cards.TryGetValue(card.PerkCardFormID, out var ranks))
            {
                var record = data.Get<PCRD>(card.PerkCardFormID);
                cards[card.PerkCardFormID] = ranks = record?.Perks?.Select(this.PerkForRank).ToArray() ?? [];
            }
            if (ranks.Length == 0) continue;
            // The rank is clamped into the rank list: with 3 ranks, rank 5 uses index 2 and a
            // negative rank uses index 0.
            var target = ranks[Math.Clamp((int)card.Rank, 0, ranks.Length - 1)];
            if (target is null) continue;
            seen.Add(target.FormID);
            yield return target;
        }
        // Active magic effects can also grant a perk through Perktoapply; zero, repeats and
        // missing records are skipped.
        foreach (var effectForm in owner.ActiveActorEffects?.Keys ?? Enumerable.Empty<uint>())
        {
            if (Effect(effectForm) is not { } mgef) continue;
            uint raw = mgef.Perktoapply;
            if (raw == 0 || !seen.Add(raw)) continue;
            if (data.Get<PERK>(raw) is { } sourcePerk) yield return sourcePerk;
        }
    }

    /// <summary>
    /// Walks ability effects (HeaderType 1) of every equipped perk, expands each into its spell's
    /// effects and keeps those whose conditions pass and whose base effect exists.
    /// </summary>
    internal IEnumerable<(EFID.EffectStruct Effect, MGEF MGEF, float Magnitude)> Abilities(Context context = default)
    {
        foreach (var card in this.EquippedPerks())
            foreach (var perk in card.Perkeffects.Where(e => e.HeaderType == 1))
            foreach (var effect in this.Spell(perk.Ability)?.Effects?.Effects ?? [])
            {
                if (!this.Conditions(effect.Conditions, context)) continue;
                if (this.Effect(effect.Baseeffect) is not { } mgef) continue;
                // A nonzero Magnitude field is looked up as a global and its float used, or the
                // field's own number if there is no such global; a zero field falls back to the
                // effect data's magnitude, else 0.
                var magnitude = effect.Magnitude != 0
                    ? data.Get<GLOB>(effect.Magnitude)?.Fltv ?? effect.Magnitude
                    : effect.Effectdata?.Magnitude ?? 0;
                yield return (effect, mgef, magnitude);
            }
    }
}
