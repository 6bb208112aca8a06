/*
 * Records season scoreboard rewards as stored claims and derives owned entitlements, an atom
 * balance and pending item deliveries from them. Claims rebuilds claim rows from each account's
 * season 1 and 2 progress, then returns every stored claim for the account. The entitlement,
 * balance and delivery methods all go through Claims, so each call re-syncs claims first.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Server76.Logic.Data.Models;
using Server76.Logic.MultiNode;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Data.WebMessages.Managers;

public sealed class SeasonDeliveryPayload
{
    public Dictionary<uint, int> Items { get; set; } = [];
    public Dictionary<uint, int> Currencies { get; set; } = [];
    /// <summary>
    /// Accepts two JSON shapes: an object with an "Items" key is read whole, while anything else is
    /// taken as a bare item map with no currencies, so {"5":2} becomes Items {5:2}.
    /// </summary>
    public static SeasonDeliveryPayload Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty("Items", out _)
            ? JsonSerializer.Deserialize<SeasonDeliveryPayload>(json)!
            : new() { Items = JsonSerializer.Deserialize<Dictionary<uint, int>>(json)! };
    }
}

public static class SeasonRewardService
{
    public static SeasonRewardClaim CreateClaim(uint accountId, int season, int rank, int unlockedRank, uint playerId = 0)
    {
        // Rank must lie in 1..min(unlockedRank, 99); rank 3 with unlockedRank 2 throws, as does
        // account 0.
        if (accountId == 0 || rank < 1 || rank > unlockedRank || rank > 99)
            throw new InvalidOperationException("This scoreboard reward is not unlocked.");
        var definition = SeasonRewardCatalog.Get(season, rank);
        return new()
        {
            Id = $"season:{accountId}:{season}:{rank}", AccountId = accountId, SeasonNumber = season, Rank = rank,
            PlayerId = playerId, ClaimedUtc = DateTime.UtcNow, Atoms = definition.Atoms,
            EntitlementsJson = JsonSerializer.Serialize(definition.Entitlements),
            GrantsJson = JsonSerializer.Serialize(new SeasonDeliveryPayload { Items = definition.Items, Currencies = definition.Currencies })
        };
    }

    public static SeasonRewardClaim Claim(PlayerDataService db, uint accountId, int season, int rank, int unlockedRank, uint playerId = 0)
    {
        // Lookup and insert run inside one scope, so concurrent callers cannot both add the same
        // id.
        using var _ = SeasonTransferState.Sync.EnterScope();
        var claim = CreateClaim(accountId, season, rank, unlockedRank, playerId);
        // A repeat claim returns the stored row, keeping its first ClaimedUtc.
        if (db.QueryOne<SeasonRewardClaim>(c => c.Id == claim.Id) is { } existing) return existing;
        db.Add(claim);
        return claim;
    }

    public static IReadOnlyList<SeasonRewardClaim> Claims(uint accountId)
    {
        var database = ServiceHost.GetService<PlayerDataService>(false, true);
        if (database is null || accountId == 0) return Array.Empty<SeasonRewardClaim>();
        using var _ = SeasonTransferState.Sync.EnterScope();
        foreach (var progress in database.Query<SeasonProgress>(p => p.AccountId == accountId))
        {
            if (progress.SeasonNumber is not (1 or 2)) continue;
            // ClaimedRewards is a comma list of ranks; null reads as empty, and unparsable or
            // out-of-range entries are skipped.
            foreach (var part in (progress.ClaimedRewards ?? "").Split(','))
                if (int.TryParse(part, out int rank) && rank >= 1 &&
                    rank <= SeasonRewardCatalog.UnlockedRewardCount(progress) && rank <= 99)
                    Claim(database, accountId, progress.SeasonNumber, rank,
                        SeasonRewardCatalog.UnlockedRewardCount(progress));
        }
        return database.Query<SeasonRewardClaim>(c => c.AccountId == accountId);
    }

    public static HashSet<uint> OwnedEntitlements(uint accountId) => Claims(accountId)
        .SelectMany(c => JsonSerializer.Deserialize<uint[]>(c.EntitlementsJson) ?? [])
        .ToHashSet();
    public static bool Owns(uint accountId, uint formId) => OwnedEntitlements(accountId).Contains(formId);
    /// <summary>
    /// Starts from 76,000 and adds every claim's atoms.
    /// </summary>
    public static long AtomBalance(uint accountId) => 76_000 + Claims(accountId).Sum(c => c.Atoms);

    public static void EnsureDeliveries(uint accountId)
    {
        foreach (var claim in Claims(accountId))
        {
            var grant = SeasonDeliveryPayload.Parse(claim.GrantsJson);
            // Claims with neither items nor currencies queue nothing.
            if (grant.Items.Count > 0 || grant.Currencies.Count > 0)
                MtxConsumables.QueueSavedGrant(accountId, claim.Id, claim.GrantsJson, claim.PlayerId);
        }
    }
}
