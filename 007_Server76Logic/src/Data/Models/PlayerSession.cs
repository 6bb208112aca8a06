/*
 * Session view of a Player that holds its login and character fields but not AccountId or CharGen.
 * It can be built from a Player or by Newtonsoft.Json. When built from a Player, the Overseer
 * rank, experience and pack counts are kept only when the progression version is 1.
 */
using Newtonsoft.Json;
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models;

[PlayerDBOnly]
public class PlayerSession
{
    [PrimaryKey]
    [AutoIncrement]
    public uint Id { get; set; }

    #region Login
    public string Name { get; set; }
    public long Created { get; set; }
    public long Updated { get; set; }
    public int Region { get; set; }
    #endregion

    #region Character Data
    public int OverseerRank { get; set; }
    public int OverseerExperience { get; set; }
    public int OverseerProgressionVersion { get; set; }
    public int OverseerUnopenedPacks { get; set; }
    public int Level { get; set; }
    public int ExperiencePoints { get; set; }
    public bool IsComplete { get; set; }
    #endregion

    /// <summary>
    /// Marks the empty constructor as the one Newtonsoft.Json uses, so it never has to bind to the
    /// Player-based overload.
    /// </summary>
    [JsonConstructor]
    public PlayerSession()
    {

    }

    /// <summary>
    /// Copies the Player's fields one by one; the Id is reused, so the session shares the player's
    /// Id.
    /// </summary>
    public PlayerSession(Player newPlayer)
    {
        Created = newPlayer.Created;
        Id = newPlayer.Id;
        IsComplete = newPlayer.IsComplete;
        Level = newPlayer.Level;
        ExperiencePoints = newPlayer.ExperiencePoints;
        Name = newPlayer.Name;
        OverseerProgressionVersion = newPlayer.OverseerProgressionVersion;
        // Reads the version assigned just above, so it must stay after that line. For example,
        // version 0 with rank 5 gives an OverseerRank of 0, while version 1 keeps 5.
        OverseerRank = OverseerProgressionVersion==1 ? newPlayer.OverseerRank : 0;
        OverseerExperience = OverseerProgressionVersion==1 ? newPlayer.OverseerExperience : 0;
        OverseerUnopenedPacks = OverseerProgressionVersion==1 ? newPlayer.OverseerUnopenedPacks : 0;
        Region = newPlayer.Region;
        Updated = newPlayer.Updated;
    }
}
