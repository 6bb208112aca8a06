using System;

namespace Server76.Logic.WorldSpaceSim.Entities;

/// <summary>
/// Physical properties of a simulated agent: body size, speeds and movement abilities.
/// </summary>
public readonly struct AgentProfile
{
	public readonly float Height;
	public readonly float Radius;
	public readonly float WalkSpeed;
	public readonly float RunSpeed;
	public readonly float JumpUp;
	public readonly bool CanFly;
	public readonly bool CanSwim;
	public readonly bool CanOpenDoors;
	public readonly bool IsLarge;

	public AgentProfile(float height, float radius, float walkSpeed, float runSpeed, float jumpUp = 0f,
		bool canFly = false, bool canSwim = false, bool canOpenDoors = false, bool isLarge = false)
	{
		Height = height;
		Radius = radius;
		WalkSpeed = walkSpeed;
		RunSpeed = runSpeed;
		JumpUp = jumpUp;
		CanFly = canFly;
		CanSwim = canSwim;
		CanOpenDoors = canOpenDoors;
		IsLarge = isLarge;
	}

	/// <summary>
	/// Example: scale 0 clamps to 0.1, so Biped height 128 becomes 12.8 while speeds stay 110/320.
	/// </summary>
	public AgentProfile Scaled(float scale)
	{
		// height/radius/jump scale uniformly, speeds stay; the scale is clamped to at least 0.1.
		float s = MathF.Max(0.1f, scale);
		return new AgentProfile(Height * s, Radius * s, WalkSpeed, RunSpeed, JumpUp * s, CanFly, CanSwim, CanOpenDoors, IsLarge);
	}
	/// <summary>
	/// Defaults used by AgentProfileResolver when bounds or speeds are unusable.
	/// </summary>
	public static AgentProfile Biped { get; } = new AgentProfile(128f, 24f, 110f, 320f, 128f, canOpenDoors: true);
}
