/*
 * Per-account progress for one season number: XP, a level starting at 1, and claimed ranks as
 * comma-separated text.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class SeasonProgress
{
    [PrimaryKey, AutoIncrement] public uint Id { get; set; }
    [Index] public uint AccountId { get; set; }
    public int SeasonNumber { get; set; }
    public long LevelXp { get; set; }
    public int Level { get; set; } = 1;
    public string ClaimedRewards { get; set; } = "";
}
