/*
 * Decides, at most once per actor, whether a non-player creature becomes a legendary one. Run
 * filters out unsuitable actors, builds the actor's keyword list, checks eligibility and a
 * disallowed-keyword form list, then rolls a chance scaled by a per-region multiplier read from
 * this script's VMAD properties. On success it hands the actor to EpicCreaturesScript.Convert with
 * a random star count. The object-only Run overload forwards to the actor overload whenever the
 * object is an Actor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;

namespace Server76.Logic.Papyrus.Scripts;

public class EpicCreatureEffectScript : ScriptBase
{
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (actor == null || actor.IsSessionBound || actor.IsDead || actor.Essential)
        {
            return;
        }

        var core = actor.GetComponent<Data.Snapshots.Components.ActorCoreSnapshotComponent>();
        // EpicEffectRolled stops a second roll. It is set before the remaining checks, so an actor
        // that fails any later check never gets another chance.
        if (core == null || core.EpicRank > 0 || actor.EpicEffectRolled)
        {
            return;
        }

        actor.EpicEffectRolled = true;

        // The base NPC's keywords are merged with those of the leveled-creature keyword form when
        // one exists. Both the eligibility test and the disallowed list use this combined list.
        var keywords = worldStateService.DataService.GetRawKeywords(
            actor.baseNPCType.GetFormID()).ToList();
        var creature = core.ExtraData_LeveledCreatures;
        if (creature != null)
        {
            keywords.AddRange(
                worldStateService.DataService.GetRawKeywords(
                    creature.KeywordsCreature.GetFormID()));
        }

        if (!Spawners.IsEpicEligible(keywords,
                Spawners.IsEpicHostile(core.HostileState != 0,
                    actor.AI?.AggressionLevel ?? AIDT_Aggression.Neutral),
                core.IsProtected, core.IsPlayerProtected, core.IsEssential))
        {
            return;
        }

        // A property value of 0 means no disallowed list is set, and the check is skipped. A
        // missing FLST or a null form list also lets the actor through.
        uint _disallow = GetObjectProperty("EpicCreatureDisallowedKeywords");
        if (_disallow != 0 && worldStateService.DataService
                .Get<FLST>(_disallow)?.Formids?.Any(keywords.Contains) == true)
        {
            return;
        }

        var _regionRows = ESMData?.Scripts
            ?.FirstOrDefault(s => string.Equals(s.Scriptname,
                "EpicCreatureEffectScript", StringComparison.OrdinalIgnoreCase))
            ?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname,
                "RegionChanceMultData", StringComparison.OrdinalIgnoreCase))
            ?.Data?.ScriptArray;
        // With no rows, no matching row, or region 0, the multiplier is 1.
        float _multiplier = RegionMultiplier(_regionRows,
            worldStateService.CellManager.InRegion(actor));

        // The actor converts only when the random value drawn between 0 and 100 is below
        // Spawners.EpicChance for its combat level and region multiplier.
        if (MersenneRandom.Random(0f, 100f) >= Spawners.EpicChance(actor.CombatLevel, _multiplier))
        {
            return;
        }

        EpicCreaturesScript.Convert(actor, worldStateService,
            Spawners.EpicStars(MersenneRandom.Random(0, 100)));
    }

    // Decode of a VMAD ScriptArray property whose struct elements each contain
    // members named "RegionWithChanceMult" (object) and "ChanceMult" (float).
    internal static float RegionMultiplier(
        IEnumerable<VMAD.ScriptpropertiesStruct> rows, uint region)
    {
        foreach (var row in rows ?? Array.Empty<VMAD.ScriptpropertiesStruct>())
        {
            var members = row?.Properties;
            uint entryRegion = members?.FirstOrDefault(p => string.Equals(
                    p.Propertyname, "RegionWithChanceMult",
                    StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID ?? 0;
            // The first row whose region matches wins, and a matching row with no ChanceMult
            // member still yields 1. Region 0 never matches, even when a row's own region is also
            // 0.
            if (region != 0 && entryRegion == region)
            {
                return members?.FirstOrDefault(p => string.Equals(
                        p.Propertyname, "ChanceMult",
                        StringComparison.OrdinalIgnoreCase))
                    ?.Data?.FloatData ?? 1f;
            }
        }
        return 1f;
    }

    public override void Run(TesObject tesObject)
    {
        if (tesObject is Actor actor)
        {
            Run(actor, tesObject);
        }
    }

    public override void Dispose()
    {
    }

    public EpicCreatureEffectScript(
        Server76.Logic.ESM.SubSignatures.VMAD esmData,
        WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
