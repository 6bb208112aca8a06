/*
 * Builds fixed store responses entirely from literal values, with no input and no state read at
 * run time. One method returns a single-item catalog priced in a virtual currency. The other
 * returns the product list sold for real money. Each call constructs a fresh object graph, so a
 * caller that changes what it receives does not affect later calls. The metadata constant is the
 * only shared member, and the catalog method uses it directly. Many values are repeated across
 * nesting levels, so changing an id, name or amount in one place usually means changing its twin
 * too.
 */
using System.Collections.Generic;
using Server76.Logic.Data.WebMessages.Models.Mtx;
using Server76.Logic.Data.WebMessages.Models.Mtx.Commerce;

namespace Server76.Logic.Data.WebMessages.Managers;

/// <summary>
/// Static MTX / Nuka-Market seed data.
///
/// The seeds are pure data definitions — there is intentionally no logic here
/// beyond building each response object.
/// </summary>
public static partial class MtxSeedData
{
	/// <summary>Catalog metadata URL returned alongside the catalog-957 seed.</summary>
	public const string CatalogMetadata =
		"https://titlestorage.bethesda.net/public/957a9cef-bd8d-480d-8595-2305b6d19555/pc/3/522A3259ADE8B756E6D67402E2235DD784D5518C3F9E2964A433F16391E34508/8adbc9c2f82df159ecbdbd2deda7b31e";

	/// <summary>
	/// Catalog id 957. Its only item is the "Bad Luck" horseshoe tattoo,
	/// priced at 200 Atoms, which unlocks a tattoo on your character.
	/// </summary>
	public static CatalogItemListResponse Catalog957()
	{
		// TotalCount is set by hand to 1 and has to track the number of entries in Items; adding a
		// second item without raising it would leave the count and the list disagreeing. CatalogId
		// 957 and CatalogScope "prod" appear both here at the top level and again inside the item,
		// and the two copies are kept equal. Bundles is an empty list rather than null, so the
		// field always carries a value.
		return new CatalogItemListResponse
		{
			TotalCount = 1,
			Metadata   = CatalogMetadata,
			Items      = new List<CatalogItem>
			{
				new()
				{
					// Sku and Image are empty strings rather than null, so they carry a blank
					// value instead of no value. The Description text is repeated word for word in
					// LocalizedData under the "en" key, and Name matches the Longname entry. An
					// edit to one copy needs the same edit in the other, or the item's plain and
					// localized text will differ.
					Status            = "PUBLISHED",
					Sku               = "",
					Name              = "Bad Luck Horseshoe Tattoo",
					Image             = "",
					CatalogItemId     = 212267,
					CatalogId         = 957,
					CatalogScope      = "prod",
					Description       = "Down on your luck? Show it off with this unique Bad Luck Horseshoe Tattoo.\r\n\r\n- UNLOCKS A TATTOO OPTION. -",
					Prices            = new List<CatalogItemPrice>
					{
						new()
						{
							// Amount and OriginalAmount are both 200, so there is no gap between
							// the current and the original price. Tag is the string "false", not a
							// boolean. CurrencyId, CurrencyName and CurrencyExternalId all
							// describe the same single currency, and this is the item's only price
							// entry.
							CurrencyName    = "Project76 Atoms",
							PriceId         = 252433,
							CurrencyId      = 6,
							CurrencyType    = "VIRTUAL",
							Amount          = 200,
							Tag             = "false",
							OriginalAmount  = 200,
							CurrencyExternalId = "project76_atoms",
						},
					},
					LocalizedData = new LocalizedData
					{
						Shortname   = new Dictionary<string, string> { ["en"] = "Bad Luck" },
						Description = new Dictionary<string, string> { ["en"] = "Down on your luck? Show it off with this unique Bad Luck Horseshoe Tattoo.\r\n\r\n- UNLOCKS A TATTOO OPTION. -" },
						Longname    = new Dictionary<string, string> { ["en"] = "Bad Luck Horseshoe Tattoo" },
					},
					CatalogItemExternalId = "p76-bnet-prod-35cfbcf31dad41aa89f7ee8950ae725d",
					Categories            = new List<CatalogCategory>
					{
						new() { Id = 20, Name = "Tattoo" },
						new() { Id = 38, Name = "Fallout4" },
					},
					Fulfillments          = new List<CatalogFulfillment>
					{
						new()
						{
							// DeliverableId holds the same number as Details.Id, once as a string
							// and once as an integer, so both must change together. Quantity 1,
							// together with Consumable and Stackable set to false, describes a
							// single unit of a non-consumable, non-stackable item. FulfillmentId
							// and the Details.Name external id are separate values from the item's
							// own CatalogItemExternalId.
							DeliverableId = "229949",
							Details       = new CatalogFulfillmentDetails
							{
								Status       = "A",
								Consumable   = false,
								InGameId     = "004FB1DA",
								Name         = "p76-bnet-prod-5b7e0e01a0a449afbeaa4436ebf50913",
								Stackable    = false,
								CategoryName = "In-game Item",
								Id           = 229949,
							},
							FulfillmentId = 264045,
							Type          = "ENTITLEMENT_BY_ID",
							Quantity      = 1,
						},
					},
				},
			},
			Bundles            = new List<object>(),
			CatalogId          = 957,
			CatalogScope       = "prod",
			CatalogExternalId  = "p76-bnet-prod-maincat",
			CatalogStatus      = "PUBLISHED",
			GlobalWallet       = false,
		};
	}

	/// <summary>
	/// The commerce product list. It shows up in the Nuka-Market as the four
	/// Atom bundles, priced in EUR.
	/// </summary>
	public static CommerceCatalogResponse CommerceCatalog()
	{
		// Products are listed in the order 500, 1000, 4000, 2000, and the list is returned in
		// exactly that order with no sorting. Each product has the same shape: one top-level
		// English description with a Long text, one sub-item with eleven locale descriptions, one
		// EUR price, two images and an empty subscription. StoreAvailable is the integer 1 rather
		// than a boolean.
		return new CommerceCatalogResponse
		{
			Items = new List<CommerceProduct>
			{
				#region TEST_ATOMS_500
				new()
				{
					// StartDate is a long. Across the four products its values decrease from the
					// first entry to the last, so list order and StartDate order agree. Giftable
					// is a string value, "nonGiftable", rather than a flag.
					StartDate    = 1559939293597,
					Id           = "TEST_ATOMS_500",
					Giftable     = "nonGiftable",
					Descriptions = new List<CommerceDescription>
					{
						new() { Locale = "en", Short = "Fallout 76: 500 Atoms", Name = "Fallout 76: 500 Atoms", Long = "Fallout 76: 500 Atoms" },
					},
					Items = new List<CommerceSubItem>
					{
						new()
						{
							Id = "TEST_ATOMS_500",
							ClassificationType = "inGameItem",
							Descriptions = new List<CommerceDescription>
							{
								new() { Locale = "en",    Short = "Fallout 76: 500 toms",  Name = "Fallout 76: 500 toms"  },
								new() { Locale = "de",    Short = "Fallout 76: 500 Atome", Name = "Fallout 76: 500 Atome" },
								new() { Locale = "es",    Short = "Fallout 76: 500 tomos", Name = "Fallout 76: 500 tomos" },
								new() { Locale = "es_mx", Short = "Fallout 76: 500 tomos", Name = "Fallout 76: 500 tomos" },
								new() { Locale = "fr",    Short = "Fallout\u00A076: 500\u00A0Atomes", Name = "Fallout\u00A076: 500\u00A0Atomes" },
								new() { Locale = "it",    Short = "Fallout 76: 500 atomi", Name = "Fallout 76: 500 atomi" },
								new() { Locale = "ko",    Short = "Fallout 76: 500 at",    Name = "Fallout 76: 500 at"    },
								new() { Locale = "pl",    Short = "Fallout 76: 500 atom",  Name = "Fallout 76: 500 atom"  },
								new() { Locale = "pt_br", Short = "Fallout 76: 500 atomos", Name = "Fallout 76: 500 atomos" },
								new() { Locale = "ru",    Short = "Fallout 76: 500 at",    Name = "Fallout 76: 500 at"    },
								new() { Locale = "zh_cn", Short = "Fallout 76： 500at",     Name = "Fallout 76： 500at"     },
							},
						},
					},
					Prices = new List<CommercePrice>
					{
						new()
						{
							// Amount is the price in hundredths of the currency unit, and
							// DecimalAmount is the same price as a decimal: 499 / 100 = 4.99. The
							// price Id joins the product Id, the ISO code "EUR" and a GUID. Price
							// and PriceOriginal are identical, and Symbol repeats the ISO code
							// instead of a currency sign.
							Id                = "TEST_ATOMS_500EURfc4ba328-6f76-4bd2-a9ae-175d50fa2632",
							Price             = new CommerceMoney { Type = "real", Amount = 499L, DecimalAmount = 4.99, IsoCode = "EUR", Symbol = "EUR" },
							PriceOriginal     = new CommerceMoney { Type = "real", Amount = 499L, DecimalAmount = 4.99, IsoCode = "EUR", Symbol = "EUR" },
						},
					},
					Images = new List<CommerceImage>
					{
						new() { Archetype = "image", Label = "1", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/JuKWa38c1b107cce4313d421c3c1b984.png", AttachedFiles = null, Descriptions = null },
						new() { Archetype = "image", Label = "2", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/aiUGa3864b107cce17850afeadd79f4a.png", AttachedFiles = null, Descriptions = null },
					},
					Subscription = new CommerceSubscription(),
				},
				#endregion

				#region TEST_ATOMS_1000
				new()
				{
					StartDate    = 1559939293362,
					Id           = "TEST_ATOMS_1000",
					Giftable     = "nonGiftable",
					Descriptions = new List<CommerceDescription>
					{
						new() { Locale = "en", Short = "Fallout 76:  1000 (+100 Bonus) Atoms", Name = "Fallout 76:  1000 (+100 Bonus) Atoms", Long = "Fallout 76:  1000 (+100 Bonus) Atoms" },
					},
					Items = new List<CommerceSubItem>
					{
						new()
						{
							// The German and Italian entries write the amount as "1.000", using a
							// dot as the thousands separator, and the French ones group digits
							// with a non-breaking space. These are display strings only; nothing
							// in this code reads the quantity back out of them.
							Id = "TEST_ATOMS_1000",
							ClassificationType = "inGameItem",
							Descriptions = new List<CommerceDescription>
							{
								new() { Locale = "en",    Short = "Fallout 76:  1000 (+100 Bonus) Atoms", Name = "Fallout 76:  1000 (+100 Bonus) Atoms" },
								new() { Locale = "de",    Short = "Fallout 76:  1.000 (+100 als Bonus) Atome", Name = "Fallout 76:  1.000 (+100 als Bonus) Atome" },
								new() { Locale = "es",    Short = "Fallout 76:  1000 a (+100 extra)",  Name = "Fallout 76:  1000 a (+100 extra)"  },
								new() { Locale = "es_mx", Short = "Fallout 76:  1000 a (+100 extra)",  Name = "Fallout 76:  1000 a (+100 extra)"  },
								new() { Locale = "fr",    Short = "Fallout\u00A076 - 1\u00A0000\u00A0Atomes (+100\u00A0Atomes bonus)", Name = "Fallout\u00A076 - 1\u00A0000\u00A0Atomes (+100\u00A0Atomes bonus)" },
								new() { Locale = "it",    Short = "Fallout 76:  1.000 atomi (+100 bonus)", Name = "Fallout 76:  1.000 atomi (+100 bonus)" },
								new() { Locale = "ko",    Short = "Fallout 76:  1000(+100 a) a",        Name = "Fallout 76:  1000(+100 a) a"       },
								new() { Locale = "pl",    Short = "Fallout 76:  1000 (+100 bonusowych) a", Name = "Fallout 76:  1000 (+100 bonusowych) a" },
								new() { Locale = "pt_br", Short = "Fallout 76:  1.000  (+100 de )",     Name = "Fallout 76:  1.000  (+100 de )"    },
								new() { Locale = "ru",    Short = "Fallout 76 — 1000  (+100 a)",        Name = "Fallout 76 — 1000  (+100 a)"       },
								new() { Locale = "zh_cn", Short = "Fallout 76：1000（+100a）a",          Name = "Fallout 76：1000（+100a）a"         },
							},
						},
					},
					Prices = new List<CommercePrice>
					{
						new()
						{
							// 999 / 100 = 9.99, so Amount and DecimalAmount agree. A price change
							// has to update both fields in both Price and PriceOriginal, which
							// makes four values in all. The price Id has to keep its
							// "TEST_ATOMS_1000EUR" prefix to follow the same pattern as the other
							// products.
							Id            = "TEST_ATOMS_1000EURd996ee84-b0ea-41dd-b07a-0f240f83f462",
							Price         = new CommerceMoney { Type = "real", Amount = 999L, DecimalAmount = 9.99, IsoCode = "EUR", Symbol = "EUR" },
							PriceOriginal = new CommerceMoney { Type = "real", Amount = 999L, DecimalAmount = 9.99, IsoCode = "EUR", Symbol = "EUR" },
						},
					},
					Images = new List<CommerceImage>
					{
						new() { Archetype = "image", Label = "1", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/fCcga0b508107cddfeaba108ae5ca822.png", AttachedFiles = null, Descriptions = null },
						new() { Archetype = "image", Label = "2", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/Dot2a0c03e107cdd2d0cbcb41f279e4f.png", AttachedFiles = null, Descriptions = null },
					},
					Subscription = new CommerceSubscription(),
				},
				#endregion

				#region TEST_ATOMS_4000
				new()
				{
					StartDate    = 1559939293131,
					Id           = "TEST_ATOMS_4000",
					Giftable     = "nonGiftable",
					Descriptions = new List<CommerceDescription>
					{
						new() { Locale = "en", Short = "Fallout 76: 4000 (+1000 Bonus) Atoms", Name = "Fallout 76: 4000 (+1000 Bonus) Atoms", Long = "Fallout 76: 4000 (+1000 Bonus) Atoms" },
					},
					Items = new List<CommerceSubItem>
					{
						new()
						{
							// This product sits third in the list even though its amount is the
							// largest. Anything that walks Items in sequence meets it before the
							// 2000 product, because the list position alone decides the order. The
							// top-level and sub-item English names are the same text.
							Id = "TEST_ATOMS_4000",
							ClassificationType = "inGameItem",
							Descriptions = new List<CommerceDescription>
							{
								new() { Locale = "en",    Short = "Fallout 76: 4000 (+1000 Bonus) Atoms", Name = "Fallout 76: 4000 (+1000 Bonus) Atoms" },
								new() { Locale = "de",    Short = "Fallout 76: 4000 (+1.000 als Bonus) Atome", Name = "Fallout 76: 4000 (+1.000 als Bonus) Atome" },
								new() { Locale = "es",    Short = "Fallout 76: 4000 a (+1000 extra)",   Name = "Fallout 76: 4000 a (+1000 extra)"   },
								new() { Locale = "es_mx", Short = "Fallout 76:  4000 a (+1000 extra)",   Name = "Fallout 76:  4000 a (+1000 extra)"  },
								new() { Locale = "fr",    Short = "Fallout\u00A076: 4\u00A0000\u00A0Atomes (+1\u00A0000\u00A0Atomes bonus)", Name = "Fallout\u00A076: 4\u00A0000\u00A0Atomes (+1\u00A0000\u00A0Atomes bonus)" },
								new() { Locale = "it",    Short = "Fallout 76: 4.000 atomi (+1.000 bonus)", Name = "Fallout 76: 4.000 atomi (+1.000 bonus)" },
								new() { Locale = "ko",    Short = "Fallout 76: 4000(+1000 a) a",         Name = "Fallout 76: 4000(+1000 a) a"        },
								new() { Locale = "pl",    Short = "Fallout 76: 4000 (+1000 bonusowych) a", Name = "Fallout 76: 4000 (+1000 bonusowych) a" },
								new() { Locale = "pt_br", Short = "Fallout 76: 4.000 a (+1.000 de a)",   Name = "Fallout 76: 4.000 a (+1.000 de a)"  },
								new() { Locale = "ru",    Short = "Fallout 76: 4000 a (+1000 a)",        Name = "Fallout 76: 4000 a (+1000 a)"      },
								new() { Locale = "zh_cn", Short = "Fallout 76： 4000（+1000a）a",          Name = "Fallout 76： 4000（+1000a）a"       },
							},
						},
					},
					Prices = new List<CommercePrice>
					{
						new()
						{
							// 3999 / 100 = 39.99. The two image entries that follow set
							// AttachedFiles and Descriptions to null explicitly. Their URIs start
							// with "//", a scheme-relative form that takes its scheme from
							// wherever it is resolved.
							Id            = "TEST_ATOMS_4000EUR5d17f623-cf68-4ee4-8224-495c71a8429f",
							Price         = new CommerceMoney { Type = "real", Amount = 3999L, DecimalAmount = 39.99, IsoCode = "EUR", Symbol = "EUR" },
							PriceOriginal = new CommerceMoney { Type = "real", Amount = 3999L, DecimalAmount = 39.99, IsoCode = "EUR", Symbol = "EUR" },
						},
					},
					Images = new List<CommerceImage>
					{
						new() { Archetype = "image", Label = "1", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/J7bB9fcec8107cdd5fc4dbc0be0f4efa.png", AttachedFiles = null, Descriptions = null },
						new() { Archetype = "image", Label = "2", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/VuuG9fd878107cdd554ca862cd415b86.png", AttachedFiles = null, Descriptions = null },
					},
					Subscription = new CommerceSubscription(),
				},
				#endregion

				#region TEST_ATOMS_2000
				new()
				{
					StartDate    = 1559939292900,
					Id           = "TEST_ATOMS_2000",
					Giftable     = "nonGiftable",
					Descriptions = new List<CommerceDescription>
					{
						new() { Locale = "en", Short = "Fallout 76:  2000 (+400 Bonus) Atoms", Name = "Fallout 76:  2000 (+400 Bonus) Atoms", Long = "Fallout 76:  2000 (+400 Bonus) Atoms" },
					},
					Items = new List<CommerceSubItem>
					{
						new()
						{
							// Last product in the list. Like the other three, it ends with
							// Subscription set to a new, empty CommerceSubscription rather than
							// null, so every product carries that field.
							Id = "TEST_ATOMS_2000",
							ClassificationType = "inGameItem",
							Descriptions = new List<CommerceDescription>
							{
								new() { Locale = "en",    Short = "Fallout 76:  2000 (+400 Bonus) Atoms", Name = "Fallout 76:  2000 (+400 Bonus) Atoms" },
								new() { Locale = "de",    Short = "Fallout 76:  2.000 (+400 als Bonus) Atome", Name = "Fallout 76:  2.000 (+400 als Bonus) Atome" },
								new() { Locale = "es",    Short = "Fallout 76:  2000  (+400 extra)",     Name = "Fallout 76:  2000  (+400 extra)"    },
								new() { Locale = "es_mx", Short = "Fallout 76:  2000  (+400 extra)",     Name = "Fallout 76:  2000  (+400 extra)"    },
								new() { Locale = "fr",    Short = "Fallout\u00A076: 2\u00A0000\u00A0Atomes (+400\u00A0Atomes bonus)", Name = "Fallout\u00A076: 2\u00A0000\u00A0Atomes (+400\u00A0Atomes bonus)" },
								new() { Locale = "it",    Short = "Fallout 76:  2.000 atomi (+400 bonus)", Name = "Fallout 76:  2.000 atomi (+400 bonus)" },
								new() { Locale = "ko",    Short = "Fallout 76: 2000(+400 ) ",            Name = "Fallout 76: 2000(+400 ) "           },
								new() { Locale = "pl",    Short = "Fallout 76: 2000 (+400 bonusowych) ", Name = "Fallout 76: 2000 (+400 bonusowych) " },
								new() { Locale = "pt_br", Short = "Fallout 76:  2.000  (+400 de )",      Name = "Fallout 76:  2.000  (+400 de )"      },
								new() { Locale = "ru",    Short = "Fallout 76: 2000  (+400 )",           Name = "Fallout 76: 2000  (+400 )"           },
								new() { Locale = "zh_cn", Short = "Fallout 76: 2000（+400）",             Name = "Fallout 76: 2000（+400）"             },
							},
						},
					},
					Prices = new List<CommercePrice>
					{
						new()
						{
							// 1999 / 100 = 19.99. Across the four products the amounts in
							// hundredths are 499, 999, 3999 and 1999, in list order rather than in
							// ascending order.
							Id            = "TEST_ATOMS_2000EUR8802add7-f95e-43e0-9657-96c35fc2d8c3",
							Price         = new CommerceMoney { Type = "real", Amount = 1999L, DecimalAmount = 19.99, IsoCode = "EUR", Symbol = "EUR" },
							PriceOriginal = new CommerceMoney { Type = "real", Amount = 1999L, DecimalAmount = 19.99, IsoCode = "EUR", Symbol = "EUR" },
						},
					},
					Images = new List<CommerceImage>
					{
						new() { Archetype = "image", Label = "1", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/sJte9ee603107cdd482d7d944a5735aa.png", AttachedFiles = null, Descriptions = null },
						new() { Archetype = "image", Label = "2", Uri = "//cdn.fatfoogoo.com/live.pok/images/zenimax.com/phnM9ef1c6107cdd484bff02cbe91773.png", AttachedFiles = null, Descriptions = null },
					},
					Subscription = new CommerceSubscription(),
				},
				#endregion
			},
			StoreAvailable = 1,
		};
	}
}
