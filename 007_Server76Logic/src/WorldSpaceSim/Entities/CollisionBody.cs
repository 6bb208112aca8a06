using System.Numerics;

namespace Server76.Logic.WorldSpaceSim.Entities;

/// <summary>
/// Projectile physics carrier: radius, velocity, gravity, fuse, bounce count and restitution.
/// </summary>
public sealed class CollisionBody
{
	public float Radius { get; internal set; }
	public Vector3 Velocity { get; internal set; }
	public float Gravity { get; internal set; }
	public float Fuse { get; internal set; }
	public int Bounces { get; internal set; }
	/// <summary>
	/// Defaults to 0.4; every other field starts at zero.
	/// </summary>
	public float Restitution { get; internal set; } = 0.4f;
}
