/*
 * Survival statistics with codes 21 through 29, running from PlayerKills to SurvivalScore.
 */
namespace Server76.Logic.World.Managers
{
  public enum SurvivalStat
  {
    PlayerKills = 21,
    EnemyKills = 22,
    TimeAlive = 23,
    XpGained = 24,
    EventsCompleted = 25,
    BountyCollected = 26,
    TimeWanted = 27,
    WorkshopsClaimed = 28,
    SurvivalScore = 29,
  }
}
