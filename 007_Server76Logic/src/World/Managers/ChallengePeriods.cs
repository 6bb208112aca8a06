using System;

namespace Server76.Logic.World.Managers;

// Calendar day/week indexing for daily and weekly challenges. Weeks start on Monday. UTC regardless of where the server runs.
internal static class ChallengePeriods
{
    // Days since the Unix epoch.
    internal static int Day(DateTime utcNow) => (int)(utcNow.Date - DateTime.UnixEpoch).TotalDays;
    // Weeks since the epoch, each one starting on a Monday.
    internal static int Week(DateTime utcNow) => (Day(utcNow) + 3) / 7;
    /// <summary>
    /// Any other frequency shares the single period 0.
    /// </summary>
    internal static int Current(int frequency, DateTime utcNow) => (ChallengeFrequency)frequency switch
    {
        ChallengeFrequency.Daily => Day(utcNow),
        ChallengeFrequency.Weekly => Week(utcNow),
        _ => 0
    };
    /// <summary>
    /// Next Monday midnight; from a Monday it is seven days on, and a Wednesday adds 5.
    /// </summary>
    internal static DateTime NextWeekly(DateTime utcNow) => utcNow.Date.AddDays(7 - ((int)utcNow.DayOfWeek + 6) % 7);
}
