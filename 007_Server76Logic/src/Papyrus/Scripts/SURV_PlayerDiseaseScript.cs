/*
 * Decides on each landed hit whether a disease-carrying attacker infects a session-bound player,
 * taking its thresholds and tables from this script's VMAD properties and from globals. OnHit
 * filters the hit, picks the first DiseasedHitData row whose AggressorFilter is one of the
 * attacker's keywords, and rolls a percentage against Chance. On success it applies that row's
 * disease spell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class SURV_PlayerDiseaseScript(VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) :
    ScriptBase(esmData, worldStateService)
{
    public override void OnHit(Actor target, TesObject host, Actor attacker, uint sourceFormId, bool isMeleeHit,
        bool wasBlocked)
    {
        if (target is not { IsSessionBound: true, IsDead: false } || attacker == null || wasBlocked) return;
        var creature = GetObjectProperty("ActorTypeDiseaseCarrier");
        // The carrier form becomes a keyword string, so form 0x1234 is checked as 0x00001234. A
        // zero property skips the hit.
        if (creature == 0 || !attacker.HasKeyword($"0x{creature:X8}")) return;
        var level = worldStateService.DataService.Get<GLOB>(GetObjectProperty("SURV_DiseaseAllowed_PlayerLevel"));
        // If the level global is missing, the minimum level is 15.
        if (target.CombatLevel < (level?.Fltv ?? 15)) return;
        // Row order matters, because the first row whose filter matches wins.
        var hit = MatchingHit(Rows("DiseasedHitData"),
            SURV_DiseasedCreatureEffectScript.ActorKeywords(attacker, worldStateService));
        var disease = Creatures_DefaultCreatureVariantScript.Form(hit, "Disease");
        if (!target.CanContractDisease(disease)) return;
        var baseChance = worldStateService.DataService.Get<GLOB>(Creatures_DefaultCreatureVariantScript.Form(hit, "DiseaseChance"))?.Fltv ?? 0;
        var enduranceValue = Value(target, 708u);
        // Endurance is clamped to 1..15 before the lookup, so 0 uses the row for 1 and 20 uses the
        // row for 15. With no matching row the multiplier is 1.
        var enduranceMult = Rows("EnduraceDiseaseChanceMultData")?.FirstOrDefault(r => Number(r, "EnduranceValue") == Math.Clamp((int)enduranceValue, 1, 15));
        var resistance = Value(target, GetObjectProperty("SURV_DiseaseResistance"));
        if (MersenneRandom.Random(0f, 100f) < Chance(baseChance, enduranceMult == null ? 1f : Number(enduranceMult, "DiseaseChanceMult"), resistance))
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, disease, attacker, 1f);
    }

    /// <summary>
    /// Finds this class's script entry by name, ignoring case, then the named property's array. Any
    /// missing link gives null.
    /// </summary>
    private IEnumerable<ScriptpropertiesStruct>? Rows(string name) =>
        ESMData?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, nameof(SURV_PlayerDiseaseScript), StringComparison.OrdinalIgnoreCase))
        ?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray;

    internal static ScriptpropertiesStruct? MatchingHit(IEnumerable<ScriptpropertiesStruct>? rows, ISet<uint> keywords) =>
        rows?.FirstOrDefault(r => keywords.Contains(Creatures_DefaultCreatureVariantScript.Form(r, "AggressorFilter")));

    internal static float Chance(float chance, float enduranceMult, float resistance)
    {
        if (!float.IsFinite(chance) || !float.IsFinite(enduranceMult) || !float.IsFinite(resistance)) return 0;
        // With chance 10, multiplier 1.5 and resistance 20 the result is 10 × 1.5 × 0.8 = 12.
        // Resistance of 100 or more gives 0, and any NaN or infinite input gives 0.
        return Math.Clamp(chance * enduranceMult * Math.Max(0, 1 - resistance / 100), 0, 100);
    }

    private static float Number(ScriptpropertiesStruct? row, string name)
    {
        var p = row?.Properties?.FirstOrDefault(x => string.Equals(x.Propertyname, name, StringComparison.OrdinalIgnoreCase));
        // Int properties are read from Int32Data and widened to float, and other types from
        // FloatData. A missing row or property yields 0.
        return p?.Propertytype == VMADType.vtInt ? p.Data!.Int32Data : p?.Data?.FloatData ?? 0;
    }

    /// <summary>
    /// A zero form yields 0, and so does an actor value that is neither a float nor a short value.
    /// </summary>
    private static float Value(Actor actor, uint form) => form == 0 ? 0 : actor.GetActorValue(form) is Data.Snapshots.Components.BaseComponentTypes.FloatActorValue f ? f.Value :
        actor.GetActorValue(form) is Data.Snapshots.Components.BaseComponentTypes.ShortActorValue s ? s.Value : 0;

    public override void Dispose()
    {
    }
}
