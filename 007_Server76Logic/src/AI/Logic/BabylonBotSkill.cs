using Server76.Common;

namespace Server76.Logic.AI.Logic;

/// <summary>
/// How well a Babylon bot fights.
/// </summary>
internal enum BotSkillTier
{
    /// <summary>
    /// Declaration order is the ranking: Strafes compares with Tier &gt;= Skilled, so Skilled and
    /// Expert must stay last.
    /// </summary>
    Novice,
    Average,
    Skilled,
    Expert,
}

/// <summary>
/// What playstyle a bot uses, which is a separate axis from how well it places shots.
/// </summary>
/// <remarks>
/// <see cref="Tuber"/> means teabagging and feinting around corners.
/// </remarks>
internal enum BotPersona
{
    Standard,
    Tuber,
}

/// <summary>
/// The combat profile a Babylon bot plays by.
/// </summary>
internal sealed record BabylonBotSkill(BotSkillTier Tier, BotPersona Persona)
{
    /// <summary>
    /// Given to a bot with no profile.
    /// </summary>
    internal static readonly BabylonBotSkill Default = new(BotSkillTier.Average, BotPersona.Standard);

    /// <summary>
    /// How wild the shots are, multiplied onto the weapon's spread model rather than
    /// replacing it, so that better weapons stay better.
    /// </summary>
    internal float SpreadMult => Tier switch
    {
        BotSkillTier.Novice => 1.15f,
        BotSkillTier.Average => 0.78f,
        BotSkillTier.Skilled => 0.60f,
        _ => 0.42f,
    };

    /// <summary>
    /// How close a bot gets to leading a moving target, from not at all to full
    /// prediction.
    /// </summary>
    internal float LeadSkill => Tier switch
    {
        BotSkillTier.Novice => 0.25f,
        BotSkillTier.Average => 0.60f,
        BotSkillTier.Skilled => 0.85f,
        _ => 1.00f,
    };

    /// <summary>
    /// How unreliable the decision of <i>whether</i> to shoot is.
    /// </summary>
    internal float JudgementNoise => Tier switch
    {
        BotSkillTier.Novice => 0.35f,
        BotSkillTier.Average => 0.22f,
        BotSkillTier.Skilled => 0.12f,
        _ => 0.06f,
    };

    /// <summary>
    /// The shortest time a bot will spend holding its sight on a target before firing.
    /// </summary>
    internal float ReactionSeconds => Tier switch
    {
        BotSkillTier.Novice => 0.8f,
        BotSkillTier.Average => 0.5f,
        BotSkillTier.Skilled => 0.3f,
        _ => 0.18f,
    };

    /// <summary>
    /// Error applied to the aim at a target.
    /// </summary>
    internal float AcquireError => Tier switch
    {
        BotSkillTier.Novice => 100f,
        BotSkillTier.Average => 64f,
        BotSkillTier.Skilled => 40f,
        _ => 24f,
    };

    /// <summary>
    /// Seconds after arriving at a position before the bot fires.
    /// </summary>
    internal float SettleSeconds => Tier switch
    {
        BotSkillTier.Novice => 1.8f,
        BotSkillTier.Average => 1.1f,
        BotSkillTier.Skilled => 0.7f,
        _ => 0.4f,
    };

    /// <summary>
    /// Aim turn rate.
    /// </summary>
    internal float TurnRate => Tier switch
    {
        BotSkillTier.Novice => 2.4f,
        BotSkillTier.Average => 3.6f,
        BotSkillTier.Skilled => 5.5f,
        _ => 9f,
    };

    /// <summary>
    /// Seconds after a shot during which the bot stays on its feet and holds what it had
    /// rather than walking on.
    /// </summary>
    internal float ShotPauseSeconds => Tier switch
    {
        BotSkillTier.Novice => 0.35f,
        BotSkillTier.Average => 0.18f,
        BotSkillTier.Skilled => 0.08f,
        _ => 0.03f,
    };

    /// <summary>
    /// Multiplier on <see cref="SpreadMult"/> while the bot is moving.
    /// </summary>
    internal float MovingSpreadMult => Tier switch
    {
        BotSkillTier.Novice => 1.4f,
        BotSkillTier.Average => 1.25f,
        BotSkillTier.Skilled => 1.12f,
        _ => 1.05f,
    };

    /// <summary>
    /// Whether the bot moves laterally while shooting rather than holding still.
    /// </summary>
    internal bool Strafes => Tier >= BotSkillTier.Skilled || Persona == BotPersona.Tuber;

    /// <summary>
    /// Whether the bot teabags and feints around corners.
    /// </summary>
    internal bool IsTuber => Persona == BotPersona.Tuber;

    /// <summary>
    /// The cooldown between combat jumps, <c>(Minimum, Maximum)</c> seconds.
    /// </summary>
    internal (float Minimum, float Maximum) CombatJumpCooldown => IsTuber ? (0.45f, 1.2f) : (2f, 4f);

    /// <summary>
    /// Persona only shows for tubers, e.g. "Skilled tuber"; a standard bot prints just its tier.
    /// </summary>
    public override string ToString() => IsTuber ? $"{Tier} tuber" : Tier.ToString();

    /// <summary>
    /// Deals out a mix of tiers for a match, not an independent roll per bot.
    /// </summary>
    internal static List<BabylonBotSkill> Roster(int count, Func<int, int>? random = null)
    {
        // An injected delegate must return a value from 0 up to but not including max, because
        // Order uses its result as a list index.
        random ??= static max => MersenneRandom.Random(0, max);

        // A zero or negative count gives an empty roster rather than an error.
        if (count <= 0)
        {
            return [];
        }

        // Any roster of two or more gets at least one expert, and six or more at least two. For 25
        // bots: round(2.0) gives 2 experts, round(3.75) gives 4 skilled, round(9.25) gives 9
        // average, leaving 10 novices.
        var experts = count >= 6 ? Math.Max(2, (int)MathF.Round(count * 0.08f)) : count >= 2 ? 1 : 0;
        // The Min caps keep experts, skilled and average within count, so the novice count passed
        // to Repeat is never negative.
        var skilled = Math.Min(count - experts, (int)MathF.Round(count * 0.15f));

        var average = Math.Min(count - experts - skilled, (int)MathF.Round(count * 0.37f));

        // Tiers are laid out best first, so the indices here are grouped by tier until the final
        // shuffle.
        var tiers = Enumerable
            .Repeat(BotSkillTier.Expert, experts)
            .Concat(Enumerable.Repeat(BotSkillTier.Skilled, skilled))
            .Concat(Enumerable.Repeat(BotSkillTier.Average, average))
            .Concat(Enumerable.Repeat(BotSkillTier.Novice, count - experts - skilled - average))
            .ToList();

        // For 10 or more bots there are at least 3 tubers, e.g. 25 gives max(3, round(2.0)) = 3.
        // From 3 to 9 bots there is exactly one, and below 3 there are none.
        var tuberCount = count >= 10 ? Math.Max(3, (int)MathF.Round(count * 0.08f)) : count >= 3 ? 1 : 0;

        // Tubers are taken from average and skilled bots first, then novices, then experts,
        // each group shuffled.
        var tunerSlots = Order(
                Enumerable.Range(0, count)
                    .Where(i => tiers[i] is BotSkillTier.Average or BotSkillTier.Skilled), random)
            .Concat(Order(Enumerable.Range(0, count).Where(i => tiers[i] == BotSkillTier.Novice), random))
            .Concat(Order(Enumerable.Range(0, count).Where(i => tiers[i] == BotSkillTier.Expert), random))
            .Take(tuberCount)
            .ToHashSet();

        // ...then shuffled, so who is a top tier is not decided by position in the roster.
        return Order(tiers.Select((tier, i) => new BabylonBotSkill(tier, tunerSlots.Contains(i) ? BotPersona.Tuber : BotPersona.Standard)), random).ToList();
    }

    /// <summary>
    /// Fisher-Yates shuffle over a copy, so the source sequence is left untouched.
    /// </summary>
    private static IEnumerable<T> Order<T>(IEnumerable<T> items, Func<int, int> random)
    {
        var unordered = items.ToList();

        for (var i = unordered.Count - 1; i > 0; i--)
        {
            // j falls in 0..i, so an element may stay where it is, which keeps every permutation
            // possible.
            var j = random(i + 1);
            (unordered[i], unordered[j]) = (unordered[j], unordered[i]);
        }

        return unordered;
    }
}
