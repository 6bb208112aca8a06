/*
 * All walks the condition list and groups OR-flagged entries, One turns each condition into a
 * number from the quest's stage data or the world callback, and Compare applies the operator
 * encoded in the condition's type byte.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using ConditionType = Server76.Common.Common.ConditionType;

namespace Server76.Logic.StoryTeller;

/// <summary>
/// Evaluates a quest's condition block against the quest's own stage state; every other
/// function is answered by the optional world callback.
/// </summary>
public static class QuestConditions
{
	/// <summary>
	/// Bit 1 of Type ORs an entry with the next, so a run of flagged entries plus the first
	/// unflagged one forms a group that passes if any member passes; for A(or) false and B true,
	/// the group passes. A null or empty list passes.
	/// </summary>
	public static bool All(IEnumerable<CTDA.ConditionsStruct> conditions,
		ushort currentStage, IReadOnlyCollection<ushort> stagesDone, bool running, bool completed,
		Func<CTDA.ConditionsStruct, float?> worldEval = null)
	{
		if (conditions is null) return true;
		var oredOK = false;
		var oredPresent = false;
		foreach (var c in conditions)
		{
			oredOK |= One(c, currentStage, stagesDone, running, completed, worldEval);
			oredPresent = (c.Type & 1) != 0;
			if (oredPresent) continue;
			if (!oredOK) return false;
			oredOK = false;
		}
		return !oredPresent || oredOK;
	}

	private static bool One(CTDA.ConditionsStruct c, ushort currentStage,
		IReadOnlyCollection<ushort> stagesDone, bool running, bool completed,
		Func<CTDA.ConditionsStruct, float?> worldEval)
	{
		float? left = (PapyrusFunctionIndex)c.Function switch
		{
			PapyrusFunctionIndex.GetStageDone => c.Paramone <= ushort.MaxValue && stagesDone.Contains((ushort)c.Paramone) ? 1 : 0,
			PapyrusFunctionIndex.GetStage => currentStage,
			PapyrusFunctionIndex.IsRunning => running ? 1 : 0,
			PapyrusFunctionIndex.GetQuestCompleted => completed ? 1 : 0,
			// Functions outside the quest's own state go to the caller; no answer passes.
			_ => worldEval?.Invoke(c),
		};
		if (left is null) return true;
		// The top three bits of Type pick the operator; for example, GetStageDone for stage 100
		// with 100 done yields 1, which passes EqualTo 1. An unknown operator passes.
		return Compare(left.Value, c.Comparisonvalue, (ConditionType)(c.Type & 0xE0));
	}

	private static bool Compare(float actual, float cmp, ConditionType op) => op switch
	{
		ConditionType.EqualTo => actual == cmp,
		ConditionType.NotEqualTo => actual != cmp,
		ConditionType.GreaterThan => actual > cmp,
		ConditionType.GreaterThanOrEqualTo => actual >= cmp,
		ConditionType.LessThan => actual < cmp,
		ConditionType.LessThanOrEqualTo => actual <= cmp,
		_ => true,
	};
}
