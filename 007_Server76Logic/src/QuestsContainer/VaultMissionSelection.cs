namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Selection modes for the shared vault mission pick.
/// </summary>
public static class VaultMissionSelection
{
    /// <summary>The weekly rotation.</summary>
    public const int WeeklyRotation = 0;
    /// <summary>A fresh random pick, no weekly gate.</summary>
    public const int Random = -1;
}
