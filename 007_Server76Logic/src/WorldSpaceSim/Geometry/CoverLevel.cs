namespace Server76.Logic.WorldSpaceSim.Geometry;

/// <summary>
/// How much of a target is protected at a body yaw, as one the unit
/// decisions branch on.
/// </summary>
public enum CoverLevel : byte
{
  /// <summary>Below the game's `Cover25` floor.</summary>
  None,
  /// <summary>`Cover25`: the near corner only.</summary>
  Quarter,
  /// <summary>`Cover50`: behind the edge.</summary>
  Half,
  /// <summary>`Cover75`: behind the edge with slack to spare.</summary>
  ThreeQuarter,
}
