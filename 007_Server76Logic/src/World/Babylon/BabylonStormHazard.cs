/*
 * Measures how far a position lies beyond the storm edge and evaluates condition lists against
 * that level, grouping conditions with AND and OR.
 */
using System.Numerics;
using Server76.Common.Common;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Babylon;

internal static class BabylonStormHazard
{
	internal const uint Spell = 4109998;
	internal const uint StormLevelAV = 4013731;
	internal const float WallDepth = 18432f;
	private const int GetValueFunction = 14;

	/// <summary>
	/// Inside the circle the level is negative (distance minus radius). Outside, it rises linearly
	/// to 100 across WallDepth: 9216 beyond the edge gives 50.
	/// </summary>
	internal static float StormLevel(Vector2 center, float radius, Vector2 position)
	{
		float d = Vector2.Distance(center, position);
		if (d < radius)
			return d - radius;

		return MathF.Min((d - radius) / WallDepth, 1f) * 100f;
	}

	internal static bool IsStormLevelCondition(ConditionsStruct c) =>
		c.Function == GetValueFunction && c.Paramone == StormLevelAV && (c.Type & 4) == 0;

	/// <summary>
	/// The type's upper bits select the operator; unknown codes pass.
	/// </summary>
	internal static bool Compare(float value, ConditionsStruct c) => (c.Type >> 5) switch
	{
		0 => value == c.Comparisonvalue,
		1 => value != c.Comparisonvalue,
		2 => value > c.Comparisonvalue,
		3 => value >= c.Comparisonvalue,
		4 => value < c.Comparisonvalue,
		5 => value <= c.Comparisonvalue,
		_ => true,
	};

	/// <summary>
	/// Conditions with type bit 1 are OR-ed into a group that the next plain condition closes; the
	/// group passes if any member or that condition holds. The results are AND-ed, and a trailing
	/// group must pass on its own.
	/// </summary>
	internal static bool GatePasses(IReadOnlyList<ConditionsStruct>? conditions, Func<ConditionsStruct, bool> evaluate)
	{
		if (conditions is null || conditions.Count == 0)
			return true;

		bool result = true;
		bool pending = false;
		bool grouped = false;
		foreach (ConditionsStruct condition in conditions)
		{
			bool value = evaluate(condition);
			if ((condition.Type & 1) != 0)
			{
				pending |= value;
				grouped = true;
				continue;
			}

			result &= grouped ? pending || value : value;
			pending = false;
			grouped = false;
		}
		if (grouped)
			result &= pending;
		return result;
	}
}

internal sealed class BabylonStormHazardTrack(Actor actor)
{
	internal Actor Actor { get; } = actor;
	internal HashSet<int> Items { get; } = [];
}
