namespace Server76.Logic.WorldSpaceSim.Entities;

/// <summary>
/// What a sim entity is.
/// </summary>
public enum SimEntityKind : byte
{
  /// <summary>
  /// Byte-backed with implicit values 0 to 3, so append new kinds at the end.
  /// </summary>
  Actor,
  Sound,
  Projectile,
  Trigger,
}
