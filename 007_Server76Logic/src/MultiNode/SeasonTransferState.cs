/*
 * Moves an account's season progress and reward-claim rows between nodes through
 * PlayerDataService. Capture reads each progress row with its claim rows into plain records. Apply
 * validates the whole envelope first. It then optionally deletes seasons missing from the
 * envelope, adds missing claim rows, and replaces or merges each progress row. Every public method
 * enters the shared Sync lock.
 */
namespace Server76.Logic.MultiNode;

using Server76.Logic.Data.Models;
using Server76.Logic.Services.ServiceClasses;

/// <summary>
/// Season progress and reward claims carried between nodes.
/// </summary>
public sealed record TransferredSeason(
    int SeasonNumber,
    int Level,
    long LevelXp,
    string ClaimedRewards,
    IReadOnlyList<SeasonRewardClaim>? Claims = null);

public static class SeasonTransferState
{
    /// <summary>Serializes reads and writes of the shared account progress rows.</summary>
    public static readonly System.Threading.Lock Sync = new();

    public static IReadOnlyList<TransferredSeason> Capture(PlayerDataService data, uint accountId)
    {
        using var _ = Sync.EnterScope();
        // ToArray runs inside the lock scope, so the lazy per-season claim queries also run under
        // Sync; a season with no claims carries null Claims.
        return data.Query<SeasonProgress>(p => p.AccountId == accountId)
            .Select(p =>
            {
                var claims = data.Query<SeasonRewardClaim>(c =>
                    c.AccountId == accountId && c.SeasonNumber == p.SeasonNumber);
                return new TransferredSeason(p.SeasonNumber, p.Level, p.LevelXp, p.ClaimedRewards,
                    claims.Count == 0 ? null : claims);
            })
            .ToArray();
    }

    public static void Apply(PlayerDataService data, uint accountId,
        IReadOnlyList<TransferredSeason>? seasons, bool replace)
    {
        using var _ = Sync.EnterScope();
        if (seasons is null)
            return;
        // Accepts at most 1000 non-null seasons with unique numbers of at least 1, level 0 to 100
        // and non-negative XP.
        if (seasons.Count > 1000 || seasons.Any(s => s is null || s.SeasonNumber < 1
            || s.Level is < 0 or > 100 || s.LevelXp < 0) || seasons.Select(s => s.SeasonNumber).Distinct().Count() != seasons.Count)
        {
            throw new InvalidDataException("Invalid transferred season progress.");
        }

        // Validate every indexed field before either season or claim rows are written.
        foreach (var season in seasons)
        {
            // The parsed result is discarded here; the call only makes malformed claim text throw
            // before any write.
            ParseClaims(season.ClaimedRewards);
            ValidateClaimRows(accountId, season.Claims);
            // For example a season at Level 10 carrying a claim row with Rank 12, or a claim row
            // for another season, is rejected.
            if (season.Claims?.Any(c => c.SeasonNumber != season.SeasonNumber || c.Rank > season.Level) == true)
            {
                throw new InvalidDataException(
                    "Transferred scoreboard claims exceed the earned season rank.");
            }
        }

        // Read before the deletions; deleted rows stay in this list, but their season numbers are
        // absent from seasons, so the lookup below never finds them.
        var existing = data.Query<SeasonProgress>(p => p.AccountId == accountId);
        if (replace)
        {
            // Any progress row for a season absent from this envelope is stale.
            foreach (var stale in existing.Where(p => !seasons.Any(
                         s => s.SeasonNumber == p.SeasonNumber)))
            {
                data.Delete(stale);
            }
        }

        foreach (var season in seasons)
        {
            // Claim rows are only added, in both modes, and never removed.
            ApplyClaimRows(data, accountId, season.Claims);

            // SingleOrDefault throws if the account already has two rows for the same season.
            var progress = existing.SingleOrDefault(p => p.SeasonNumber == season.SeasonNumber)
                           ?? new SeasonProgress { AccountId = accountId, SeasonNumber = season.SeasonNumber };
            var claims = ParseClaims(season.ClaimedRewards);
            // When merging, level and XP are maximised separately: existing Level 5/XP 900 plus
            // incoming Level 7/XP 100 gives Level 7/XP 900.
            if (!replace)
                claims.UnionWith(ParseClaims(progress.ClaimedRewards));
            progress.Level = replace ? season.Level : Math.Max(progress.Level, season.Level);
            progress.LevelXp = replace ? season.LevelXp : Math.Max(progress.LevelXp, season.LevelXp);
            // Stored as ascending numbers, e.g. {3, 1} becomes "1,3".
            progress.ClaimedRewards = string.Join(",", claims.Order());
            data.Add(progress);
        }
    }

    /// <summary>
    /// Adds transferred claim rows that do not already exist.
    /// </summary>
    public static void ApplyClaimRows(PlayerDataService data, uint accountId,
        IReadOnlyList<SeasonRewardClaim>? claims)
    {
        // All rows are validated before any is added; a row whose Id already exists is left as it
        // is.
        if (claims is null)
            return;
        using var _ = Sync.EnterScope();
        ValidateClaimRows(accountId, claims);
        foreach (var claim in claims)
        {
            var existing = data.QueryOne<SeasonRewardClaim>(c => c.Id == claim.Id);
            if (existing is null)
                data.Add(claim);
        }
    }

    static void ValidateClaimRows(uint accountId, IReadOnlyList<SeasonRewardClaim>? claims)
    {
        if (claims is null)
            return;
        foreach (var claim in claims)
        {
            // Only seasons 1 and 2 and ranks 1 to 100 pass, and the Id must match, e.g. account
            // 42, season 2, rank 7 needs "season:42:2:7".
            if (claim is null || claim.AccountId != accountId ||
                claim.SeasonNumber is not (1 or 2) ||
                claim.Rank is < 1 or > 100 ||
                claim.Id != $"season:{accountId}:{claim.SeasonNumber}:{claim.Rank}")
            {
                throw new InvalidDataException(
                    "Transferred scoreboard claim has invalid ownership.");
            }
        }
    }

    static HashSet<int> ParseClaims(string? csv)
    {
        // Null or empty text gives an empty set; text over 4096 characters is rejected; empty
        // entries are dropped and duplicates collapse, so "3,,1,3" yields {1, 3}.
        var result = new HashSet<int>();
        if ((csv?.Length ?? 0) > 4096)
            throw new InvalidDataException("Invalid season reward claims.");
        foreach (var part in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, out var rank) || rank is < 1 or > 100)
                throw new InvalidDataException("Invalid season reward claims.");
            result.Add(rank);
        }
        return result;
    }
}
