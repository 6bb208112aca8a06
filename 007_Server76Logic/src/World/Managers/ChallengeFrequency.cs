namespace Server76.Logic.World.Managers;

/// <summary>
/// How often a challenge (CHAL.Challengefrequency) resets. Daily and weekly challenges are the
/// rotating pool, lifetime ones never reset; QuestManager's score-challenge pick reads the same
/// numbers (0 or 1 for the pool, 2 for lifetime).
/// </summary>
public enum ChallengeFrequency
{
    Daily = 0,
    Weekly = 1,
    Lifetime = 2,
}
