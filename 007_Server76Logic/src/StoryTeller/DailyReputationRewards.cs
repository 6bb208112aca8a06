using System;
using System.Collections.Generic;

namespace Server76.Logic.StoryTeller;

public static class DailyReputationRewards
{
	public readonly record struct Reward(uint ActorValue, uint AmountGlobal);

	public const uint Crater = 0x0055C5BF;
	public const uint Foundation = 0x0055C5C0;

	public static ulong ClaimKey(uint quest, ushort stage) => ((ulong)quest << 16) | stage;

	public static int ResetDay(DateTime utcNow) => (int)(utcNow.Date - DateTime.UnixEpoch).TotalDays;

	/// <summary>
	/// The rewards owed today: stages 200 and 300 count as done once reached, every other
	/// stage once it has been claimed since the last daily reset.
	/// </summary>
	public static IEnumerable<Reward> ForDay(uint quest, ushort stage,
		Func<ushort, bool> hasStage, IReadOnlyDictionary<ulong, int> claims, DateTime utcNow)
		=> ForStage(quest, stage, s => s switch
		{
			200 or 300 => hasStage(s),
			_ => claims.TryGetValue(ClaimKey(quest, s), out int day) && day >= ResetDay(utcNow),
		});

	/// <summary>
	/// The rewards this stage owes right now; none once the stage is already done.
	/// </summary>
	public static IEnumerable<Reward> ForStage(uint quest, ushort stage, Func<ushort, bool> done)
	{
		if (done(stage)) yield break;
		switch (quest)
		{
			case 0x0054A71A when stage == 9990 && !done(9998): yield return new(Foundation, 0x59C24A); break;
			case 0x0054A71A when stage == 9992 && !done(9998): yield return new(Foundation, 0x3FB9F6); break;
			case 0x0054DCF9 or 0x0054FA50 when stage == 9000: yield return new(Crater, 0x59C24B); break;
			case 0x00548761 when stage is 900 or 950 && !done(900) && !done(950):
				if (done(200)) yield return new(Foundation, stage == 900 ? 0x3FB9F5u : 0x3FB9F4u);
				else if (done(300)) yield return new(Crater, stage == 900 ? 0x3FB9F5u : 0x3FB9F4u);
				break;
		}
	}

	public static float Apply(float current, float amount) =>
		Math.Clamp(current + amount, -3000f, 13000f);
}
