/*
 * Stored season reward. CreateClaim sets its string Id to season, account, season number and rank,
 * so each account has one row per season and rank.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class SeasonRewardClaim
{
    [PrimaryKey] public string Id { get; set; }
    [Index] public uint AccountId { get; set; }
    public int SeasonNumber { get; set; }
    public int Rank { get; set; }
    public uint PlayerId { get; set; }
    public string EntitlementsJson { get; set; }
    public string GrantsJson { get; set; }
    public int Atoms { get; set; }
    public DateTime ClaimedUtc { get; set; }
}
