using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using ConditionsStruct = Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct;
using WorldSpaceSignature = Server76.Common.Common.WorldSpaceSignature;

namespace Server76.Logic.World.Helpers;

// Computes an item's weight: the base item weight, adjusted by the weight modifiers of each attached mod,
// with the actor's BeneficialPerk category-reduction rules applied on top.
public sealed class ItemWeightCalculator
{
    /// <summary>
    /// The perk whose effects hold the category weight-reduction rules.
    /// </summary>
    private const uint BeneficialPerk = 0x0018ADAD; // STAT BeneficialPerk
    private const int ItemWeightEntryPoint = 158; // the entry point that carries the weight reduction rules
    private const int MultiplyOnePlusAvMult = 14; // the "multiply 1 + {AV}" function the rules ride in
    private const int FunctionHasKeyword = 560; // HasKeyword
    private const int FunctionIsJunkItem = 864; // IsJunkItem
    private const float MaxReductionAv = 90f; // no category reduction goes above this, however the mods sum
    private const int ArmorFormSignature = 0x4F4D5241; // "ARMO"
    private const int WeaponFormSignature = 0x50414557; // "WEAP"

    private readonly WorldStateService world;

    public ItemWeightCalculator(WorldStateService world) => this.world = world;

    private List<WeightRule> rules; // the BeneficialPerk category-reduction rules, decoded once
    private HashSet<uint> reductionAvs; // the Action Values those rules reduce
    private readonly ConcurrentDictionary<uint, int[]> rulesForForm = new(); // only the rules this form qualifies under
    private readonly ConcurrentDictionary<uint, ModWeight> modWeights = new();
    private readonly ConcurrentDictionary<uint, CurveTable> curves = new();
    private readonly object rulesLock = new();

    private List<WeightRule> Rules()
    {
        // Rules and reductionAvs are filled together under this lock, and reductionAvs stays null
        // until the first call.
        lock (rulesLock)
        {
            if (rules != null)
            {
                return rules;
            }

            PERK perk = world.DataService.Get<PERK>(BeneficialPerk);
            // A rule whose float parameter is zero falls back to -0.01, so each point of its
            // action value cuts 1%: 30 points give 1 + 30 * -0.01 = 0.7. A missing perk leaves an
            // empty rule list, so nothing is reduced.
            rules = perk?.Perkeffects
                        ?.Where(e => e.HeaderType == 2 && e.Entrypoint == ItemWeightEntryPoint &&
                                     e.EntrypointFunction == MultiplyOnePlusAvMult && e.FunctionparametersActorvalue != 0)
                        .Select(e => new WeightRule(
                            e.FunctionparametersActorvalue,
                            e.FunctionparametersFloat != 0 ? e.FunctionparametersFloat : -0.01f,
                            e.PerkconditionsConditions?.ToList() ?? new()))
                        .ToList()
                ?? new();
            reductionAvs = rules.Select(r => r.ActorValue).ToHashSet();
            Logging.Write(LogLevel.DEBUG, "Item weight: {0} category reduction rules from STAT_BeneficialPerk", rules.Count);
            return rules;
        }
    }

    // The rules a form qualifies under, by index. Their conditions only test the form's keywords and
    // whether it is junk, so the answer is cached per form.
    private int[] RulesFor(uint form) => rulesForForm.GetOrAdd(form, f =>
    {
        // GetOrAdd may run this factory more than once for the same form when calls overlap. Each
        // run computes the same indexes, so either result serves.
        List<WeightRule> r = Rules();
        List<uint> keywords = world.DataService.GetRawKeywords(f);

        List<int> qualify = new();
        for (int i = 0; i < r.Count; i++)
        {
            if (ConditionsPass(r[i].Conditions, keywords, f))
            {
                qualify.Add(i);
            }
        }

        return qualify.ToArray();
    });

    // And-terms, with Or-flagged terms folded into the next And-term.
    private bool ConditionsPass(List<ConditionsStruct> conditions, List<uint> keywords, uint form)
    {
        // No conditions means the rule applies to every form.
        if (conditions == null || conditions.Count == 0)
        {
            return true;
        }

        // Or-flagged terms gather into a group that folds into the next And-term, so [A or, B or,
        // C] passes when A, B or C passes. A group with no closing And-term is folded into the
        // result at the end.
        bool result = true, orValue = false, inGroup = false;
        foreach (ConditionsStruct c in conditions)
        {
            // Functions other than HasKeyword and IsJunkItem yield NaN, which never compares true,
            // so such a term can pass only through its Or-group.
            bool check = Compare(c, ItemFunctionValue(c, keywords, form));
            if ((c.Type & 1) != 0) // That's the "Or" flag
            {
                orValue |= check;
                inGroup = true;
                continue;
            }

            if (inGroup)
            {
                check |= orValue;
                orValue = inGroup = false;
            }

            result &= check;
        }

        if (inGroup)
        {
            result &= orValue;
        }

        return result;
    }

    private float ItemFunctionValue(ConditionsStruct c, List<uint> keywords, uint form) => c.Function switch
    {
        FunctionHasKeyword => keywords.Contains(c.Paramone) ? 1f : 0f,
        FunctionIsJunkItem => IsJunk(form) ? 1f : 0f,
        _ => float.NaN
    };

    // The comparison nibble of the condition type.
    private static bool Compare(ConditionsStruct c, float value)
    {
        if (float.IsNaN(value))
        {
            return false;
        }

        float threshold = c.Comparisonvalue;
        // The operator is read from the bits above bit 4, and codes 6 and 7 never pass.
        return (c.Type >> 5) switch
        {
            0 => value == threshold,
            1 => value != threshold,
            2 => value > threshold,
            3 => value >= threshold,
            4 => value < threshold,
            5 => value <= threshold,
            _ => false
        };
    }

    private bool IsJunk(uint form)
    {
        // Only MISC forms can be junk, and only when they list at least one component.
        if (world.DataService.GetSignatureByFormID(form)?.Signature != WorldSpaceSignature.MISC)
        {
            return false;
        }

        List<MISC.ComponenetStruct> components = world.DataService.Get<MISC>(form)?.Components;
        return components != null && components.Count > 0;
    }

    private ModWeight ModWeightOf(uint omodId) => modWeights.GetOrAdd(omodId, ReadModWeight);

    // A value a curve table supplies in place of its fallback, indexed by level.
    private float CurveValue(uint curveId, int level, float fallback)
    {
        if (curveId == 0)
        {
            return fallback;
        }

        // Each curve table is fetched once per id. A null fetch is cached too and keeps returning
        // the fallback.
        CurveTable curve = curves.GetOrAdd(curveId, id => world.FetchCurveTable(id));
        if (curve?.curve == null || curve.curve.Count <= 0)
        {
            return fallback;
        }

        // Levels below 1 are read as level 1.
        return (float)curve.GetInterpolatedPointForLevel(Math.Max(1, level));
    }

    // Every enabled mod on an item instance that has a weight effect, with the instance's level
    private IEnumerable<(ModWeight mods, int level)> ModsOf(InventoryItemNetworkData item)
    {
        // Only the first object-instance entry is read, and an item without one has no mod
        // effects.
        ExtraDataObjectInstance instance = item.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault();
        if (instance?.ModList == null)
        {
            yield break;
        }

        foreach (ExtraDataObjectInstance.ItemMods mod in instance.ModList)
        {
            if (mod == null || mod.ModData_Disabled)
            {
                continue;
            }

            // A wire index that maps to no mod form gives 0 and is skipped.
            uint omod = world.DataService.GetOModFormByWireIndex(mod.index);
            if (omod == 0)
            {
                continue;
            }

            ModWeight weights = ModWeightOf(omod);
            // Mods that only add to action values count as not empty, so ReductionValues still
            // sees them.
            if (!weights.Empty)
            {
                yield return (weights, instance.ItemInstanceLevel);
            }
        }
    }

    // One instance's weight: its base weight (or the weight a mod sets), scaled by the summed mod
    // multipliers, plus the summed mod additions
    public float InstanceWeight(InventoryItemNetworkData item)
    {
        float weight = world.DataService.GetItemWeight(item.ItemFormID);
        float mul = 0f, add = 0f;
        foreach ((ModWeight mods, int level) in ModsOf(item))
        {
            // A later Set overrides an earlier one, and it replaces the base weight before the
            // multipliers apply.
            if (mods.Set is { } set)
            {
                weight = set;
            }

            // Multipliers add rather than compound. Base 10 with mods of +0.25 and -0.5 and an
            // addition of 2 gives 10 * (1 - 0.25) + 2 = 9.5.
            mul += CurveValue(mods.MulCurve, level, mods.Mul);
            add += CurveValue(mods.AddCurve, level, mods.Add);
        }

        // A negative result clamps to 0
        return MathF.Max(0f, weight * (1f + mul) + add);
    }

    // The category reductions an actor carries: the current value of each reduction action value, plus what
    // the mods of its equipped items add to them, clamped to the cap.
    public Dictionary<uint, float> ReductionValues(Actor actor)
    {
        // reductionAvs is null until Rules() has run once.
        Rules(); // makes sure the reduction action values are known
        Dictionary<uint, float> reductions = new();
        foreach (uint av in reductionAvs)
        {
            // An action value the actor does not carry starts at 0.
            reductions[av] = actor.TryGetDisplayValue(av, out float carried) ? carried : 0f;
        }

        foreach (InventoryItemNetworkData item in actor.Inventory?.GetAllItems() ?? new())
        {
            if (!item.IsEquipped || item.Count == 0)
            {
                continue;
            }

            foreach ((ModWeight mods, int level) in ModsOf(item))
            {
                foreach ((uint av, float amount, uint curve) in mods.AvAdds)
                {
                    // Only action values that some rule reduces are tracked, and additions to
                    // other action values are dropped.
                    if (reductions.ContainsKey(av))
                    {
                        reductions[av] += CurveValue(curve, level, amount);
                    }
                }
            }
        }

        // The keys are copied first because the loop writes back into the same dictionary.
        foreach (uint av in reductions.Keys.ToList())
        {
            reductions[av] = Math.Clamp(reductions[av], 0f, MaxReductionAv);
        }

        return reductions;
    }

    // The multiplier of the reductions that apply to the item - each matched rule multiplies by
    // (1 + reduction * its Mult), floored at 0, in the order the rules carry in BeneficialPerk
    public float ReductionMultiplier(uint form, Dictionary<uint, float> reductions)
    {
        List<WeightRule> rules = Rules();
        float multiplier = 1f;
        foreach (int i in RulesFor(form))
        {
            // A rule whose action value is absent, zero or negative leaves the multiplier
            // unchanged.
            if (reductions.TryGetValue(rules[i].ActorValue, out float carried) && carried > 0f)
            {
                // Each factor is floored at 0, so a matched rule can zero the weight but never
                // make it negative. With 30 and 50 carried at -0.01, the stack weighs 0.7 * 0.5 =
                // 0.35 of its mod-adjusted weight.
                multiplier *= MathF.Max(0f, 1f + carried * rules[i].Mult);
            }
        }

        return multiplier;
    }

    // One stack's weight for an actor's reductions: the instance's mod-adjusted weight, times its count,
    // times the item's category reductions
    public float StackWeight(InventoryItemNetworkData item, Dictionary<uint, float> reductions) =>
        InstanceWeight(item) * item.Count * ReductionMultiplier(item.ItemFormID, reductions);

    // How one mod changes the weight of the item it is attached to: a set, multiplier or addition on the
    // weight properties, and what it adds to the action values the category reductions read.
    private ModWeight ReadModWeight(uint omodId)
    {
        ModWeight mods = new();
        OMOD.OmodData omod = world.DataService.Get<OMOD>(omodId)?.Data;
        if (omod?.Properties == null)
        {
            return mods;
        }

        // Only armour and weapon mods are read. For other form types both flags stay false and the
        // ModWeight stays empty.
        bool armour = (int)omod.FormTypeSig == ArmorFormSignature, weapon = (int)omod.FormTypeSig == WeaponFormSignature;
        foreach (OMOD.OmodProperty p in omod.Properties)
        {
            bool weight = armour && p.ArmorProperty == OMOD.ArmorProperties.Weight ||
                          weapon && p.WeaponProperty == OMOD.WeaponProperties.Weight;
            bool weightMultiplier = armour && p.ArmorProperty == OMOD.ArmorProperties.WeightMultiplier ||
                                    weapon && p.WeaponProperty == OMOD.WeaponProperties.WeightMultiplier;

            if (armour && p.ArmorProperty == OMOD.ArmorProperties.ActorValues ||
                weapon && p.WeaponProperty == OMOD.WeaponProperties.ActorValues)
            {
                // An action-value addition is recorded for ReductionValues and skips the weight
                // handling below.
                if ((p.ValueType == OMOD.OmodValueType.FormIdInt || p.ValueType == OMOD.OmodValueType.FormIdFloat) &&
                    (OMOD.OmodFunctionTypeNumeric)p.FunctionType == OMOD.OmodFunctionTypeNumeric.Add)
                {
                    mods.AvAdds.Add((p.Value1FormID, (float)p.Value2, p.CurveTable));
                    continue;
                }
            }

            if (!weight && !weightMultiplier)
            {
                continue;
            }

            // Weight values must be plain numbers, and form-ID value types are ignored here.
            if (p.ValueType != OMOD.OmodValueType.Int && p.ValueType != OMOD.OmodValueType.Float)
            {
                continue;
            }

            // Function types other than Set, MulAdd and Add are ignored.
            switch ((OMOD.OmodFunctionTypeNumeric)p.FunctionType)
            {
                case OMOD.OmodFunctionTypeNumeric.Set:
                    if (weight)
                    {
                        mods.Set = (float)p.Value1;
                    }
                    else
                    {
                        // Setting a multiplier becomes its offset from 1 so it sums with the
                        // others, and a set of 0.8 contributes -0.2.
                        mods.Mul += (float)p.Value1 - 1f;
                    }

                    break;
                case OMOD.OmodFunctionTypeNumeric.MulAdd:
                    // Value1 goes to the multiplier, and Value2 goes to the addition for the
                    // weight property only. A later curve replaces an earlier one.
                    mods.Mul += (float)p.Value1;
                    if (p.CurveTable != 0)
                    {
                        mods.MulCurve = p.CurveTable;
                    }

                    if (weight)
                    {
                        mods.Add += (float)p.Value2;
                    }

                    break;
                case OMOD.OmodFunctionTypeNumeric.Add:
                    if (weight)
                    {
                        mods.Add += (float)p.Value1;
                        if (p.CurveTable != 0)
                        {
                            mods.AddCurve = p.CurveTable;
                        }
                    }
                    else
                    {
                        // Adding to a weight multiplier adds straight to the summed multiplier.
                        mods.Mul += (float)p.Value1;
                    }

                    break;
            }
        }

        return mods;
    }

    private sealed record WeightRule(uint ActorValue, float Mult, List<ConditionsStruct> Conditions);

    private sealed class ModWeight
    {
        public float? Set;
        public float Mul;
        public float Add;
        public uint MulCurve;
        public uint AddCurve;

        public bool Empty => !Set.HasValue && Mul == 0f && Add == 0f && MulCurve == 0 && AddCurve == 0 && AvAdds.Count == 0;

        public List<(uint av, float amount, uint curve)> AvAdds = new();
    }
}
