using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Models.Mtx
{
    /// <summary>One page of the item catalogue.</summary>
    public class CatalogItemListResponse
    {
        public int TotalCount { get; set; }
        public string Metadata { get; set; }
        public List<CatalogItem> Items { get; set; } = new();
        public List<object> Bundles { get; set; }
        public int CatalogId { get; set; }
        public string CatalogScope { get; set; }
        public string CatalogExternalId { get; set; }
        public string CatalogStatus { get; set; }
        public bool GlobalWallet { get; set; }
    }

    public class CatalogItem
    {
        public string Status { get; set; }
        public string Sku { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public long CatalogItemId { get; set; }
        public int CatalogId { get; set; }
        public string CatalogScope { get; set; }
        public string Description { get; set; }
        public List<CatalogItemPrice> Prices { get; set; } = new();
        public LocalizedData LocalizedData { get; set; }
        public string CatalogItemExternalId { get; set; }
        public List<CatalogCategory> Categories { get; set; } = new();
        public List<CatalogFulfillment> Fulfillments { get; set; } = new();
    }

    public class CatalogItemPrice
    {
        public string CurrencyName { get; set; }
        public long PriceId { get; set; }
        public int CurrencyId { get; set; }
        public string CurrencyType { get; set; }
        public long Amount { get; set; }
        public string Tag { get; set; }
        public long OriginalAmount { get; set; }
        public string CurrencyExternalId { get; set; }
    }

    /// <summary>Texts by language code.</summary>
    public class LocalizedData
    {
        public Dictionary<string, string> Shortname { get; set; }
        public Dictionary<string, string> Description { get; set; }
        public Dictionary<string, string> Longname { get; set; }
    }

    public class CatalogCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class CatalogFulfillment
    {
        public string DeliverableId { get; set; }
        public CatalogFulfillmentDetails Details { get; set; }
        public long FulfillmentId { get; set; }
        public string Type { get; set; }
        public int Quantity { get; set; }
        public int Repeatable { get; set; }
        /// <summary>Numeric text; none is seeded.</summary>
        public string DisplayPriority { get; set; }
    }

    public class CatalogFulfillmentDetails
    {
        public string Status { get; set; }
        public bool Consumable { get; set; }
        public string InGameId { get; set; }
        public string Name { get; set; }
        public bool Stackable { get; set; }
        public string CategoryName { get; set; }
        public long Id { get; set; }
        /// <summary>Set on currency deliverables only.</summary>
        public string CurrencyExternalId { get; set; }
    }

    /// <summary>Store meta answer: the store's filters (none are seeded).</summary>
    public class MtxMeta
    {
        public List<object> Filters { get; set; } = new();
    }

    public class TitleStorageConfig
    {
        public int CatalogId { get; set; }
        public string CatalogExternalId { get; set; }
    }

    /// <summary>Describes one title-storage slot and where its file is downloaded.</summary>
    public class TitleStorageDescriptor
    {
        public int Slot { get; set; }
        public int Status { get; set; }
        public string LastUpdated { get; set; }
        public long Ctime { get; set; }
        public string Checksum { get; set; }
        public string DownloadUrl { get; set; }
        public string Filename { get; set; }
        public int UploadId { get; set; }
        public string Branch { get; set; }
        public string VersionId { get; set; }
        public long Size { get; set; }
        public long Utime { get; set; }
    }
}

namespace Server76.Logic.Data.WebMessages.Models.Mtx.Commerce
{
    /// <summary>The commerce (real-money) product list (camelCase on the wire).</summary>
    public class CommerceCatalogResponse
    {
        public List<CommerceProduct> Items { get; set; } = new();
        public int StoreAvailable { get; set; }
    }

    public class CommerceProduct
    {
        public long StartDate { get; set; }
        public string Id { get; set; }
        public string Giftable { get; set; }
        public List<CommerceDescription> Descriptions { get; set; }
        public List<CommerceSubItem> Items { get; set; }
        public List<CommercePrice> Prices { get; set; }
        public List<CommerceImage> Images { get; set; }
        public CommerceSubscription Subscription { get; set; }
    }

    public class CommerceDescription
    {
        public string Locale { get; set; }
        public string Short { get; set; }
        public string Name { get; set; }
        public string Long { get; set; }
    }

    public class CommerceSubItem
    {
        public string Id { get; set; }
        public string ClassificationType { get; set; }
        public List<CommerceDescription> Descriptions { get; set; }
    }

    public class CommercePrice
    {
        public string Id { get; set; }
        public CommerceMoney Price { get; set; }
        public CommerceMoney PriceOriginal { get; set; }
    }

    public class CommerceMoney
    {
        public string Type { get; set; }
        /// <summary>In cents.</summary>
        public long Amount { get; set; }
        public double DecimalAmount { get; set; }
        public string IsoCode { get; set; }
        public string Symbol { get; set; }
    }

    public class CommerceImage
    {
        public string Archetype { get; set; }
        public string Label { get; set; }
        public string Uri { get; set; }
        public List<object> AttachedFiles { get; set; }
        public List<CommerceDescription> Descriptions { get; set; }
    }

    /// <summary>No product is a subscription; this serializes as an empty object.</summary>
    public class CommerceSubscription
    {
    }
}

namespace Server76.Logic.Data.WebMessages.Models.Platform
{
    /// <summary>The platform answer wrapper: {"platform": {"message", "code", "response"}}.</summary>
    public class PlatformEnvelope
    {
        public PlatformResult Platform { get; set; }

        public static PlatformEnvelope Ok(object response) =>
            new() { Platform = new PlatformResult { Message = "success", Code = 2000, Response = response } };
    }

    public class PlatformResult
    {
        public string Message { get; set; }
        public int Code { get; set; }
        public object Response { get; set; }
    }
}
