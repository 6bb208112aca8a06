using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;

namespace Server76.Logic.World.Managers;

/// <summary>
/// One character's competition row for the Survival scoreboards. The
/// account BUID is kept so the Friends scope can match the
/// relationship service's BUID graph.
/// Stats is the per-life counter set plus the weekly-best table.
/// </summary>
public sealed class SurvivalLeaderboardEntry
{
	public uint CharacterId { get; set; }
	/// <summary>
	/// Guid.Empty never places a row in a Friends pool, even when the friend set contains
	/// Guid.Empty.
	/// </summary>
	public Guid AccountBuid { get; set; }
	public string Name { get; set; } = null!;
	public DateTime LastDeathUtc { get; set; }
	public SurvivalLeaderboardStats Stats { get; set; } = new();
}

/// <summary>
/// Pure aggregation for the Survival scoreboard feed:
/// 9-category x 4-scope rankings with competition ranking (equal
/// values share a rank). No IO, no DB - the caller supplies the
/// survival-world rows and the friend BUIDs.
/// </summary>
public static class SurvivalLeaderboard
{
	// StatValueType wire values (unknown = 20 per the client enum).
	public const int StatTypeInvalid = 20;
	// The client's only wired world type.
	public const int WorldTypeSurvival = 2;

	// scope filter wire values.
	public const int PoolWorld = 0;
	public const int PoolFriends = 1;
	public const int LevelCurrentLife = 0;
	public const int LevelWeeklyBest = 1;

	// value kind of counters.
	private const int ValueInteger = 0;
	private const int ValueTime = 1;
	private const int ValueCaps = 2;

	// (stat, text, valueType) per category: SurvivalScore,
	// TimeAlive, PlayerKills, EnemyKills, XPGained, EventsCompleted,
	// WorkshopsClaimed, BountyCollected, TimeWanted.
	internal static readonly (SurvivalStat Stat, string Text, int ValueType)[] Categories =
	[
		(SurvivalStat.SurvivalScore, "SurvivalScore", ValueInteger),
		(SurvivalStat.TimeAlive, "TimeAlive", ValueTime),
		(SurvivalStat.PlayerKills, "PlayerKills", ValueInteger),
		(SurvivalStat.EnemyKills, "EnemyKills", ValueInteger),
		(SurvivalStat.XpGained, "XpGained", ValueInteger),
		(SurvivalStat.EventsCompleted, "EventsCompleted", ValueInteger),
		(SurvivalStat.WorkshopsClaimed, "WorkshopsClaimed", ValueInteger),
		(SurvivalStat.BountyCollected, "BountyCollected", ValueCaps),
		(SurvivalStat.TimeWanted, "TimeWanted", ValueTime),
	];

	// (text, scope, rankingPoolType, statLevelType): current life,
	// this season, friends-current, friends-this-season.
	internal static readonly (string Text, string Scope, int Pool, int Level)[] Scopes =
	[
		("$PlayerScoreboardScopeCurrentLife", "$PlayerScoreboardScopeWorld", PoolWorld, LevelCurrentLife),
		("$PlayerScoreboardScopeSeason", "$PlayerScoreboardScopeWorld", PoolWorld, LevelWeeklyBest),
		("$PlayerScoreboardScopeCurrentLife", "$PlayerScoreboardScopeFriends", PoolFriends, LevelCurrentLife),
		("$PlayerScoreboardScopeSeason", "$PlayerScoreboardScopeFriends", PoolFriends, LevelWeeklyBest),
	];

	/// <summary>The per-(category, scope) board key the client requests.</summary>
	public static string BoardKey(SurvivalStat stat, int pool, int level) =>
		$"{(int)stat}_{pool}_{level}";

	/// <summary>
	/// Rank is 1-based for ranked rows. Rank 0 appears only in the placeholder local row that
	/// BuildFeed writes.
	/// </summary>
	public readonly record struct Row(string Name, long Value, int Rank, uint CharacterId);

	/// <summary>
	/// Ranks a pool for one (stat, level): CURRENT = the live-life
	/// counter, WEEKLY = this stats week's bucket. Sorted by value
	/// desc, then name/characterId for a stable order; ties share
	/// the rank of the row above (competition ranking). Rows without
	/// a display name are skipped.
	/// </summary>
	public static List<Row> Rank(
		IEnumerable<SurvivalLeaderboardEntry> pool, SurvivalStat stat, int level, int week)
	{
		// Rows that are null or have no name are dropped, and null Stats scores 0. Any level other
		// than LevelWeeklyBest reads the current-life counter. The name and CharacterId tie-breaks
		// give equal values a fixed order between calls.
		List<(SurvivalLeaderboardEntry Entry, long Value)> scored = pool
			.Where(e => e != null && !string.IsNullOrEmpty(e.Name))
			.Select(e => (Entry: e,
				Value: level == LevelWeeklyBest
					? e.Stats?.Best((int)stat, week) ?? 0L
					: e.Stats?.Current((int)stat) ?? 0L))
			.OrderByDescending(x => x.Value)
			.ThenBy(x => x.Entry.Name, StringComparer.OrdinalIgnoreCase)
			.ThenBy(x => x.Entry.CharacterId)
			.ToList();
		List<Row> rows = new(scored.Count);
		for (int i = 0; i < scored.Count; i++)
		{
			// Copying the rank of the previous row carries a shared rank down a run of ties. For
			// example, values 50, 50, 50, 30 get ranks 1, 1, 1, 4.
			int rank = i > 0 && scored[i].Value == scored[i - 1].Value
				? rows[i - 1].Rank
				: i + 1;
			rows.Add(new Row(scored[i].Entry.Name, scored[i].Value, rank,
				scored[i].Entry.CharacterId));
		}
		return rows;
	}

	/// <summary>
	/// The JSON scoreboard feed the client consumes.
	/// <paramref name="friendBuids"/> null means the relationship
	/// service is unavailable: the friends boards then hold only the
	/// viewer instead of the world pool.
	/// </summary>
	public static string BuildFeed(
		IReadOnlyCollection<SurvivalLeaderboardEntry> entries,
		uint viewerCharacterId,
		ISet<Guid>? friendBuids,
		long stamp,
		int week,
		int top = 10,
		bool enabled = true)
	{
		using MemoryStream ms = new();
		// The writer must be disposed, which flushes it, before ms.ToArray below. Otherwise the
		// buffered JSON would be missing from the returned string.
		using (Utf8JsonWriter w = new(ms, WriterOptions))
		{
			w.WriteStartObject();
			w.WriteNumber("stamp", stamp);
			w.WriteBoolean("enabled", enabled);
			w.WriteNumber("worldType", WorldTypeSurvival);
			w.WriteStartObject("worldRankFilter");
			w.WriteNumber("statType", 29);
			w.WriteString("text", "$PlayerStatSurvivalScore");
			w.WriteEndObject();

			w.WriteStartArray("statFilters");
			foreach ((SurvivalStat stat, string text, int valueType) in Categories)
			{
				w.WriteStartObject();
				w.WriteNumber("statType", (int)stat);
				w.WriteString("text", "$PlayerStat" + text);
				w.WriteString("tooltip", "$PlayerStat" + text + "Tooltip");
				w.WriteNumber("valueType", valueType);
				w.WriteEndObject();
			}
			w.WriteEndArray();

			w.WriteStartArray("scopeFilters");
			foreach ((string text, string scope, int pool, int level) in Scopes)
			{
				w.WriteStartObject();
				w.WriteString("text", text);
				w.WriteString("scope", scope);
				w.WriteNumber("rankingPoolType", pool);
				w.WriteNumber("statLevelType", level);
				w.WriteEndObject();
			}
			w.WriteEndArray();

			// This is null when the viewer has no entry. The placeholder row then gets an empty
			// name.
			SurvivalLeaderboardEntry? viewer = entries.FirstOrDefault(
				e => e.CharacterId == viewerCharacterId);
			// The viewer is always part of the friends pool. If friendBuids is null, the pool
			// holds only the viewer.
			List<SurvivalLeaderboardEntry> friendPool = entries
				.Where(e => e.CharacterId == viewerCharacterId
					|| (friendBuids != null && e.AccountBuid != Guid.Empty
						&& friendBuids.Contains(e.AccountBuid)))
				.ToList();

			w.WriteStartObject("boards");
			foreach ((SurvivalStat stat, _, _) in Categories)
			{
				foreach ((_, _, int pool, int level) in Scopes)
				{
					IReadOnlyCollection<SurvivalLeaderboardEntry> universe =
						pool != PoolFriends ? entries : friendPool;
					// Each of the 9 x 4 boards re-sorts its whole pool. The cost grows with pool
					// size times 36.
					List<Row> ranked = Rank(universe, stat, level, week);
					w.WriteStartObject(BoardKey(stat, pool, level));
					w.WriteStartArray("entries");
					// A top of zero or less writes an empty entries array, but the local cell is
					// still written.
					foreach (Row row in ranked.Take(top))
					{
						WriteRow(w, row);
					}
					w.WriteEndArray();
					// The local cell is always written: it carries the
					// viewer's rank on this board when they have a row,
					// else rank 0 = the "not ranked" placeholder.
					w.WritePropertyName("local");
					// The search covers the full ranking and not only the top rows. A viewer below
					// the cutoff therefore still gets their real rank.
					int viewerIndex = ranked.FindIndex(r => r.CharacterId == viewerCharacterId);
					if (viewerIndex >= 0)
					{
						WriteRow(w, ranked[viewerIndex]);
					}
					else
					{
						// The viewer has no row here, because they are missing from the pool or
						// have no name. The cell then holds value 0 and rank 0.
						WriteRow(w, new Row(viewer?.Name ?? string.Empty, 0L, 0, viewerCharacterId));
					}
					w.WriteEndObject();
				}
			}
			w.WriteEndObject();
			w.WriteEndObject();
		}
		return Encoding.UTF8.GetString(ms.ToArray());
	}

	/// <summary>Compact reply for a disabled scoreboard feed.</summary>
	public static string DisabledFeed(long stamp) =>
		$"{{\"stamp\":{stamp},\"enabled\":false}}";

	private static void WriteRow(Utf8JsonWriter w, Row row)
	{
		w.WriteStartObject();
		w.WriteString("playerName", row.Name ?? string.Empty);
		w.WriteNumber("value", row.Value);
		w.WriteNumber("rank", row.Rank);
		// The icon path is always written as empty.
		w.WriteString("iconPath", string.Empty);
		w.WriteEndObject();
	}

	// The unsafe-relaxed encoder keeps display strings from being
	// needlessly escaped.
	private static readonly JsonWriterOptions WriterOptions = new()
	{
		Indented = false,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};
}
