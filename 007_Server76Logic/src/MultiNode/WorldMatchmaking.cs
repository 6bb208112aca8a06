using Server76.Logic.Common;

namespace Server76.Logic.MultiNode;

public static partial class WorldMatchmaking
{
    /// <summary>The playlist types a world of this type answers: its own.</summary>
    public static IReadOnlyList<WorldTypes> Playlists(WorldTypes worldType) => [worldType];
}
