using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// Candy Grabbed AV (0x5215BF). A kill awards 3-5 candy by default; the
/// killer's weapon keywords can select a different range from the table.
/// </summary>
internal static class CB02_Candy
{
    /// <summary>Candy Grabbed AV form ID.</summary>
    public const uint CandyGrabbedAV = 5379519;
    /// <summary>Halloween Candy leveled list form ID.</summary>
    public const uint HalloweenCandy = 5351932;

    // Candy range per weapon keyword; the first match wins.
    private static readonly (uint Keyword, int Min, int Max)[] WeaponTable =
    {
        (0x4A0A5, 7, 10),
        (0x4A0A4, 5, 7),
        (0x5240E, 3, 5),
        (0x4A0A6, 2, 4),
        (0x33A7C8, 2, 4),
        (0x4A0A2, 1, 3),
        (0x10C415, 1, 3),
        (0x3CFD78, 1, 3),
        (0x22575D, 1, 2),
        (0x22575E, 1, 2),
    };

    // Reward sound tiers: light 8942, medium 8943, heavy 8944.
    private const FormIndexLists.SoundDescriptors SndLight  = (FormIndexLists.SoundDescriptors)8942;
    private const FormIndexLists.SoundDescriptors SndMedium = (FormIndexLists.SoundDescriptors)8943;
    private const FormIndexLists.SoundDescriptors SndHeavy  = (FormIndexLists.SoundDescriptors)8944;

    /// <summary>
    /// Awards candy for a kill in the vanilla 3-5 baseline. Returns the
    /// killer's new candy total.
    /// </summary>
    public static float AwardCandyForKill(WorldStateService world, Actor killer, int bonus = 0)
    {
        // A null killer gets nothing: no value is set, no sound plays, and 0 is returned.
        if (killer is null)
        {
            return 0f;
        }

        // A negative bonus is ignored. For example, a roll of 4 with bonus 2 gives delta 6, and
        // with bonus -2 gives 4.
        var delta = RollCandy(world, killer) + Math.Max(0, bonus);
        var total = ToFloat(killer.GetActorValue(CandyGrabbedAV)) + delta;
        // The short value is clamped to 0..32767, and the flag is true only for a positive total.
        killer.SetActorValue(CandyGrabbedAV, total, total > 0f, 0f, 0f, 0, (short)Math.Clamp(total, 0f, short.MaxValue));

        // Actors without a session get the candy but no sound.
        if (killer.Session is not null)
        {
            // Sound tiers by delta: 7+ is heavy, 4-6 is medium, below 4 is light. The default 3-5
            // roll gives light or medium.
            var sound = delta >= 7 ? SndHeavy : delta >= 4 ? SndMedium : SndLight;
            world.TestSoundMsg(killer.Session, sound);
        }

        return total;
    }

    /// <summary>Reads the Candy Grabbed AV as a float (0 if unset).</summary>
    public static float CandyOf(Actor actor) => actor is null ? 0f : ToFloat(actor.GetActorValue(CandyGrabbedAV));

    /// <summary>
    /// Normalises float/short/bool values returned by
    /// <c>Actor.GetActorValue</c> into a float for comparison and arithmetic.
    /// </summary>
    private static float ToFloat(Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.ActorValue? av) => av switch
    {
        Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.FloatActorValue f => f.Value,
        Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.ShortActorValue s => s.Value,
        Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.BoolActorValue b => b.Value ? 1f : 0f,
        _ => 0f,
    };

    /// <summary>Rolls a candy amount, keying off the killer's equipped weapon.</summary>
    private static int RollCandy(WorldStateService world, Actor killer)
    {
        var min = 3;
        var max = 5;

        uint weaponId = 0;
        // Any exception while reading the equipped weapon falls back to the default 3-5 range.
        try
        {
            weaponId = killer.Inventory?.GetEquippedWeapon().Item2?.FormID ?? 0u;
        }
        catch
        {
            weaponId = 0;
        }

        if (weaponId != 0
            && world.DataService.Get<Server76.Logic.ESM.Signatures.WEAP>(weaponId)?.Keywordslist?.Keywords is { } keywords)
        {
            // Table order sets priority. A weapon with several listed keywords takes the earliest
            // range.
            foreach (var (keyword, wmin, wmax) in WeaponTable)
            {
                if (keywords.Contains(keyword))
                {
                    min = wmin;
                    max = wmax;
                    break;
                }
            }
        }

        // The upper bound is exclusive, so max + 1 makes max reachable. The default gives 3, 4 or
        // 5.
        return MersenneRandom.Random(min, max + 1);
    }
}
