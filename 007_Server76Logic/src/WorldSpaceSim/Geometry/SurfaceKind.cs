namespace Server76.Logic.WorldSpaceSim.Geometry;

/// <summary>
/// What a traced surface was reached through. A clear ray reports
/// <see cref="Unknown"/> and nothing should read that as terrain.
/// </summary>
public enum SurfaceKind : byte
{
  /// <summary>
  /// Unknown is 0, so a default SurfaceKind looks the same as a clear ray and must not be read as a
  /// hit.
  /// </summary>
  Unknown,
  Model,
  Terrain,
  Door,
  Water,

  /// <summary>A foliage instance, kept apart so a host can pass shots through it.</summary>
  Foliage,

  /// <summary>A tree, kept apart so a host can pass shots through it.</summary>
  Tree,
}
