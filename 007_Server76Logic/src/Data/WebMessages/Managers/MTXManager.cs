/*
 * Builds and serves the microtransaction catalog, commerce catalog, metadata, OpenID
 * configuration, key set and title-storage settings as JSON strings for clients. Init fills the
 * shared item list and loads each payload from seed data, so it must run before any Serialize
 * method. Items can then be added, looked up for purchases or removed at runtime. The paged and
 * catalog-contents outputs pass through a host rewrite that points remote asset origins at the
 * local asset base.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Models.Auth;
using Server76.Logic.Data.WebMessages.Models.Mtx;
using Server76.Logic.Data.WebMessages.Models.Mtx.Commerce;
using Server76.Logic.Data.WebMessages.Models.Platform;
using Server76.Logic.Services;

namespace Server76.Logic.Data.WebMessages.Managers;

/// <summary>
/// Bundles the MTX meta, catalog, commerce, auth and title-storage payloads served to clients.
/// </summary>
public sealed class MTXManager : ServiceBase
{
    /// <summary>
    /// Rows served per catalog page request.
    /// </summary>
    private const int CatalogPageSize = 100;

    /// <summary>
    /// Single mutable source of catalog rows, read by paging, purchase lookup and the "957"
    /// catalog; an item added or removed here changes what every later request returns.
    /// </summary>
    private readonly List<CatalogItem> catalogItems = new();
    private string catalogMetadata;
    /// <summary>
    /// Holds its Items and TotalCount from Init; TotalCount is refreshed on each "957" request
    /// because rows can change after startup.
    /// </summary>
    private CatalogItemListResponse catalog957;
    private CommerceCatalogResponse commerceCatalog;

    public MtxMeta Meta { get; private set; }
    public OpenIdConfiguration OpenIdConfig { get; private set; }
    public JsonWebKeySet Jwks { get; private set; }
    public TitleStorageConfig TitleConfig { get; private set; }

    public IReadOnlyList<CatalogItem> CatalogItems => catalogItems;

    /// <summary>
    /// Remote asset origins that are rewritten to the local asset base.
    /// </summary>
    private static readonly string[] AssetHosts =
    {
        "//cdn.fatfoogoo.com",
        "https://api.bethesda.net",
        "https://titlestorage.bethesda.net"
    };

    private static readonly JsonSerializerOptions SnakeCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Same as SnakeCase but drops null-valued properties, used for the OpenID configuration and
    /// key set.
    /// </summary>
    private static readonly JsonSerializerOptions SnakeCaseNoNulls = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public override void Init()
    {
        // Rows must be in place before catalog957 is built below, or its TotalCount would be zero.
        catalogItems.AddRange(MtxSeedData.CatalogItems());
        catalogItems.Add(MtxConsumables.LunchboxOffer());

        catalogMetadata = "https://titlestorage.bethesda.net/public/957a9cef-bd8d-480d-8595-2305b6d19555/pc/3/522A3259ADE8B756E6D67402E2235DD784D5518C3F9E2964A433F16391E34508/8adbc9c2f82df159ecbdbd2deda7b31e";
        catalog957 = MtxSeedData.Catalog957();
        catalog957.Items = catalogItems;
        catalog957.TotalCount = catalogItems.Count;
        catalog957.Metadata = catalogMetadata;

        commerceCatalog = MtxSeedData.CommerceCatalog();

        Meta = MtxSeedData.Meta();
        OpenIdConfig = MtxSeedData.OpenIdConfig();
        Jwks = MtxSeedData.Jwks();
        TitleConfig = MtxSeedData.TitleConfig();

        Logging.Write(LogLevel.Info,
            "MTXManager loaded: {0} catalog items, {1} meta filters, catalog957={2}, commerce products={3}",
            catalogItems.Count,
            Meta?.Filters?.Count ?? 0,
            catalog957?.Items?.Count ?? 0,
            commerceCatalog?.Items?.Count ?? 0);
    }

    /// <summary>Add an item to the catalog advertised to clients.</summary>
    public void AddCatalogItem(CatalogItem item)
    {
        // Null is silently ignored; duplicates are not checked, so the same row can appear twice.
        if (item != null)
            catalogItems.Add(item);
    }

    /// <summary>Resolve one catalog row for a player purchase (external id and/or premium price id).</summary>
    public CatalogItem FindPurchaseItem(string externalId, long? priceId)
    {
        // With neither filter given, every row would match, so there is nothing to resolve.
        if (string.IsNullOrEmpty(externalId) && priceId == null)
            return null;

        // Take(2) is enough to tell one match from an ambiguous one. With a null externalId and
        // priceId 5 shared by two rows, the result is null.
        var matches = catalogItems.Where(i =>
            (string.IsNullOrEmpty(externalId) || i.CatalogItemExternalId == externalId) &&
            (priceId == null || i.Prices.Any(p => p.PriceId == priceId.Value))).Take(2).ToList();
        // Zero or several matches both return null, so callers cannot tell "not found" from
        // "ambiguous".
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>Remove a catalog row (sold out / admin).</summary>
    public bool RemoveCatalogItem(long catalogItemId) =>
        catalogItems.RemoveAll(i => i.CatalogItemId == catalogItemId) > 0;

    /// <summary>
    /// Snake_case catalog list page. startRow is 1-based inclusive.
    /// </summary>
    public string SerializeCatalogPage(int startRow)
    {
        // startRow 1 skips nothing and startRow 101 returns rows 101 to 200. Zero or negative
        // values clamp to the first row. A start past the end yields an empty Items list while
        // TotalCount still reports the full count.
        var slice = catalogItems.Skip(System.Math.Max(0, startRow - 1)).Take(CatalogPageSize).ToList();
        var list = new CatalogItemListResponse
        {
            TotalCount = catalogItems.Count,
            Metadata = catalogMetadata,
            Items = slice
        };
        return RewriteAssetHosts(JsonSerializer.Serialize(PlatformEnvelope.Ok(list), SnakeCase));
    }

    /// <summary>
    /// Catalog "957" as a snake_case item list; any other id gets the camelCase commerce catalog.
    /// </summary>
    public string SerializeCatalogContents(string catalogId)
    {
        // Keeps the advertised count in step with runtime additions and removals before
        // serializing.
        if (catalogId == "957")
            catalog957.TotalCount = catalogItems.Count;

        return RewriteAssetHosts(catalogId == "957"
            ? JsonSerializer.Serialize(PlatformEnvelope.Ok(catalog957), SnakeCase)
            : JsonSerializer.Serialize(PlatformEnvelope.Ok(commerceCatalog), CamelCase));
    }

    /// <summary>
    /// Commerce catalog wrapped in the platform envelope.
    /// </summary>
    public string SerializeCommerceCatalog()
        => JsonSerializer.Serialize(PlatformEnvelope.Ok(commerceCatalog), CamelCase);

    public string SerializeMeta()
        => JsonSerializer.Serialize(Meta, SnakeCase);

    public string SerializeOpenIdConfig()
        => JsonSerializer.Serialize(OpenIdConfig, SnakeCaseNoNulls);

    public string SerializeJwks()
        => JsonSerializer.Serialize(Jwks, SnakeCaseNoNulls);

    public string SerializeTitleConfig()
        => JsonSerializer.Serialize(TitleConfig, SnakeCase);

    public static string SerializeTitleStorage(TitleStorageDescriptor descriptor)
        => JsonSerializer.Serialize(PlatformEnvelope.Ok(descriptor), SnakeCase);

    /// <summary>
    /// Plain substring replacement over the whole JSON text, so any occurrence of a listed origin
    /// is replaced, not only those in URL fields.
    /// </summary>
    private static string RewriteAssetHosts(string json)
    {
        if (string.IsNullOrEmpty(json))
            return json;

        // Fetched once per call, then applied to each origin in turn.
        var loopback = NetworkHelper.GetLoopbackAssetBase();
        foreach (var host in AssetHosts)
            json = json.Replace(host, loopback);

        return json;
    }
}
