/*
 * Stored player character row, found through the indexed AccountId. It holds the name, region and
 * timestamps, plus Overseer and level progress. PlayerSession copies most of these fields.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class Player
{
    [PrimaryKey]
    [AutoIncrement]
    public uint Id { get; set; }
    /// <summary>
    /// Indexed so that characters can be looked up by account.
    /// </summary>
    [Index]
    public uint AccountId { get; set; }

    #region Login
    public string Name { get; set; }
    public long Created { get; set; }
    public long Updated { get; set; }
    public int Region { get; set; }
    #endregion

    #region Character info
    public int OverseerRank { get; set; }
    public int OverseerExperience { get; set; }
    public int OverseerProgressionVersion { get; set; }
    public int OverseerUnopenedPacks { get; set; }
    public int Level { get; set; }
    public int ExperiencePoints { get; set; }
    public bool IsComplete { get; set; }
    /// <summary>
    /// The only character field that PlayerSession does not copy.
    /// </summary>
    public string CharGen { get; set; }
    #endregion

}
