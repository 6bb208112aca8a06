namespace Server76.Logic.WorldSpaceSim.Events;

/// <summary>
/// What the sim is telling the host happened. The host decides what each
/// one actually does in the world.
/// </summary>
public enum SimEventKind : byte
{
  /// <summary>A noise some actor may have heard.</summary>
  Noise,
  /// <summary>An actor the sim has killed. The host owns the real death and respawn.</summary>
  Death,
  /// <summary>An actor's alert state changed.</summary>
  Alert,
  /// <summary>An actor lost health that the host did not inflict.</summary>
  Damage,
  /// <summary>A sim-owned door changed state.</summary>
  DoorState,
}
