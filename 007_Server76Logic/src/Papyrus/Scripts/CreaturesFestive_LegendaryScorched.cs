using System;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Rolls the legendary rank of a festive creature when the effect starts: the
/// `FestiveScorchedChanceForTwoStarLegendary` and `...ForThreeStarLegendary` globals are
/// checked against a fresh roll, and the actor is converted through EpicCreaturesScript.Convert.
/// </summary>
public class CreaturesFestive_LegendaryScorched(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnEffectStart(Actor actor, TesObject host, Actor caster, float magnitude, uint duration)
    {
        // A missing global reads as 0, which turns that rank off.
        float two = worldStateService.DataService.Get<GLOB>(GetObjectProperty("FestiveScorchedChanceForTwoStarLegendary"))?.Fltv ?? 0f;
        float three = worldStateService.DataService.Get<GLOB>(GetObjectProperty("FestiveScorchedChanceForThreeStarLegendary"))?.Fltv ?? 0f;
        EpicCreaturesScript.Convert(actor, worldStateService, SelectRank(MersenneRandom.Random(0f, 1f), two, three));
    }

    /// <summary>One roll against the two chances: 3 stars, 2 stars, else 1.</summary>
    internal static int SelectRank(float roll, float two, float three) => Rank(roll * 100f, two * 100f, three * 100f);

    /// <summary>
    /// Works in percent: three-star takes [0, three) and two-star the band above it. Example: two
    /// 0.3 and three 0.1 become 30 and 10, so roll 0.25 gives 25 and rank 2.
    /// </summary>
    internal static int Rank(float roll, float two, float three)
    {
        three = float.IsFinite(three) ? Math.Clamp(three, 0f, 100f) : 0f;   // NaN comparisons are all false —
        two = float.IsFinite(two) ? Math.Clamp(two, 0f, 100f - three) : 0f; // a broken glob must degrade, not promote
        // With three at 80 and two at 50, two is cut to 20, so the bands stay within 100.
        if (roll < three)
            return 3;
        if (roll < three + two)
            return 2;
        return 1;
    }

    public override void Dispose() { }
}
