namespace Server76.Logic.NetworkHandling;

/// <summary>
/// Values follow declaration order, so Off is zero.
/// </summary>
public enum ThrottleType
{
	   Off,
	   Fixed,
	   Absolute,
	   Both
}
