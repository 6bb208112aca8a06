/*
 * Duel message kinds numbered from 1; zero, the default value, has no named member.
 */
namespace Server76.Logic.Data.Snapshots.Messages
{
    public enum ActiveDuelMessageType : uint
    {
        Challenging = 1,
        Requesting  = 2,
        Accepting   = 3,
        Ending      = 4,
        Scoring     = 5,
        BountyReward= 6,
        Revenge     = 7
    }
}
