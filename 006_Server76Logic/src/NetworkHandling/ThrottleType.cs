namespace Server76.Logic.NetworkHandling;

/// <summary>
/// Values follow declaration order, so Off is zero.
/// </summary>
public enum ThrottleType
{
	   Off,
	   Fixed,
	   Absolute,
	   Both,

	   // Other spellings callers use for no throttling (a client at full speed).
	   None = Off,
	   Normal = Off,
	   HighSpeed = Off,
	   Realtime = Off,
}
