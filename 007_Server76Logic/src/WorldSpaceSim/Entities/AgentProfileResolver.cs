using Server76.Logic.ESM;
using Server76.Logic.World.Classes;
using System;

namespace Server76.Logic.WorldSpaceSim.Entities;

/// <summary>
/// Derives an <see cref="AgentProfile"/> from bounds (height/width/depth) and locomotion (walk/run) metrics —
/// no per-creature hardcoding.
/// </summary>
public static class AgentProfileResolver
{
	/// <summary>Minimum standing height — below this the bounds box is a collider stub, not a body. The biped
	/// bounds are the fallback.</summary>
	private const float MinStandHeight = 48f;

	/// <summary>Radius from the larger horizontal half-extent; below 4u the biped radius is used.</summary>
	public static AgentProfile FromMetrics(
		float boundsHeight, float boundsWidth, float boundsDepth,
		float walkSpeed, float runSpeed,
		float scale, bool canFly, bool canSwim, bool canOpenDoors, bool isLarge,
		float jumpUp = 0f)
	{
		// Heights below 48 fall back to the biped's 128.
		float height = boundsHeight >= MinStandHeight ? boundsHeight : AgentProfile.Biped.Height;
		// Example: width 60, depth -80 gives radius 40.
		float radius = 0.5f * MathF.Max(MathF.Abs(boundsWidth), MathF.Abs(boundsDepth));
		radius = radius >= 4f ? radius : AgentProfile.Biped.Radius;
		float walk = walkSpeed > 0 ? walkSpeed : AgentProfile.Biped.WalkSpeed;
		// Run is at least three times walk. Example: walk 110, run 200 gives 330.
		float run = MathF.Max(runSpeed, walk * 3f);
		// Scaling comes last, so fallback values scale too.
		return new AgentProfile(height, radius, walk, run, jumpUp, canFly, canSwim, canOpenDoors, isLarge).Scaled(scale);
	}

}
