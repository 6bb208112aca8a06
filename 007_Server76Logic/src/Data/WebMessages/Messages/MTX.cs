/*
 * Exposes the HTTP routes for the in-game store, wallet, catalog and title storage, each turning a
 * request into an HTTPResponsePacket. Catalog, meta and title-config bodies come from the shared
 * MTXManager service, while status, wallet and entitlement replies are built inline as JSON with a
 * platform envelope. A consumable purchase runs in order: read the request body, draw a
 * transaction id from a process-wide counter, resolve the catalog item, queue it for the session,
 * and reply with that id. A fulfillment push to the buyer follows on a delayed background
 * continuation.
 */
#nullable disable

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.Data.WebMessages.Models;
using Server76.Logic.Data.WebMessages.Models.Mtx;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.ModSupport;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using static Server76.Logic.Common.Logging;

namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// Route handlers are instance methods found through their Route attributes; the only shared
    /// state is the static transaction counter at the end of the class.
    /// </summary>
    internal class MTX
    {
        /// <summary>Delay before the fulfillment notification of a purchase is pushed.</summary>
        private const int PurchaseFulfillmentDelayMs = 500;
        /// <summary>VCCS purchase notification system id and the PURCHASE_FULFILLMENT message id.</summary>
        private const ushort VccsNotificationSystem = 14301;
        private const ushort VccsPurchaseFulfillmentMessage = 10001;

        /// <summary>
        /// Resolved from ServiceHost on every access, so each handler uses whatever MTXManager
        /// instance is registered at call time.
        /// </summary>
        private static MTXManager Mtx => ServiceHost.GetService<MTXManager>();

        [Route("/store/subscription", "get")]
        public Routing.HTTPResponsePacket GetMTXStoreSubscription(Routing.HTTPRequestPacket request)
        {
            var headers = new Dictionary<string, string>();

            // Whole seconds since the Unix epoch in UTC, truncated to int and sent as the x-epoch
            // header.
            var epoch = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            headers.Add("x-epoch", epoch.ToString());

            Logging.Write(LogLevel.Info, "MTX Entitlements Store Items");

            // The reply carries only the shared empty OK body plus the x-epoch header.
            var response = WebRoutingService.EmptyOkResponse;

            return new Routing.HTTPResponsePacket
            {
                Response = response,
                Headers = headers
            };
        }

        [Route("/mtx/meta", "get")]
        public Routing.HTTPResponsePacket GetMTXMetaRequest(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX Meta request");
            return new Routing.HTTPResponsePacket
            {
                Response = Mtx.SerializeMeta()
            };
        }

        /// <summary>
        /// Answers slot 1 with a fixed descriptor; only DownloadUrl depends on the running host,
        /// through the loopback asset base.
        /// </summary>
        [Route("/titlestorage/v1/products/my-product/platforms/pc/slots/1/branches/prodpc", "get")]
        public Routing.HTTPResponsePacket GetTitleStorageRequest(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX Title storage request");

            var td = new TitleStorageDescriptor()
            {
                Slot = 1,
                Status = 1,//status published
                LastUpdated = "Wed Oct 23 14:11:30 2019",
                Ctime = 1571839887,
                DownloadUrl = NetworkHelper.GetLoopbackAssetBase() + "/titlestorage/config",
                Filename = "public/myfallout/pc/1/prodpc01/251ee168d403c59e953aa91e508239f5",
                UploadId = 9268,
                Branch = "prodpc01",
                VersionId = "nD3qf3khSt66O6vLmNwPtRFQ1lv59MO5",
                Size = 2112,
                Utime = 1571839890
            };

            return new Routing.HTTPResponsePacket
            {
                Response = MTXManager.SerializeTitleStorage(td)
            };
        }

        [Route("/starcore/status", "get")]
        public Routing.HTTPResponsePacket StarcoreStatus(Routing.HTTPRequestPacket request)
        {
            var headers = new Dictionary<string, string>();

            var epoch = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            headers.Add("x-epoch", epoch.ToString());

            // The status is always reported as ok, whatever the state of the other services.
            var response = Json.Serialize(new
            {
                platform = new
                {
                    message = new
                    {
                        status = "ok"
                    }
                }
            });
            return new Routing.HTTPResponsePacket
            {
                Response = response,
                Headers = headers
            };
        }

        [Route("/vccs/catalog/catalog/contents", "get")]
        public Routing.HTTPResponsePacket CatalogContent(Routing.HTTPRequestPacket request)
        {
            // Indexes the parameters directly, so catalog_id has to be in the query string.
            var id = request.Parameters["catalog_id"];

            return new Routing.HTTPResponsePacket
            {
                Response = Mtx.SerializeCatalogContents(id)
            };
        }

        [Route("/vccs/catalog/v6/catalog-item/list", "get")]
        public Routing.HTTPResponsePacket GetMTXListRequest(Routing.HTTPRequestPacket request)
        {
            // A missing or non-numeric start_row falls back to 1, so "abc" or no parameter reads
            // from row 1, and "25" reads from row 25.
            int startRow = int.TryParse(request.Parameters.GetValueOrDefault("start_row"), out var parsedStartRow) ? parsedStartRow : 1;
            Logging.Write(LogLevel.Info, "MTX VCS List Request from row {0}", startRow);

            return new Routing.HTTPResponsePacket
            {
                Response = Mtx.SerializeCatalogPage(startRow)
            };
        }

        [Route("/vccs/wallet/balance", "get")]
        public Routing.HTTPResponsePacket GetWallet(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX Wallet balance request received");

            var headers = new Dictionary<string, string>();

            var epoch = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            headers.Add("x-epoch", epoch.ToString());

            const string status = "success";
            const int timestamp = 2000, walletId = 50, walletType = 6;
            // Null when the header is absent, the token has no session, or the session has no
            // account info; in all those cases the balance below is read for account 0.
            uint? accountId = ServiceHost.GetService<AccountService>()
                .GetSessionByToken(request.Headers.GetValueOrDefault("X-Session-Token"))?.AccountInfo?.Id;

            // The local constants fill code, total_spent and currency_id; only balance is computed
            // per request, from SeasonRewardService.
            string response = Json.Serialize(new
            {
                platform = new
                {
                    message = status,
                    code = timestamp,
                    response = new
                    {
                        total_spent = walletId,
                        currency_id = walletType,
                        balance = SeasonRewardService.AtomBalance(accountId ?? 0),
                        currency_external_id = "project76_atoms"
                    }
                }
            });

            return new Routing.HTTPResponsePacket
            {
                Response = response,
                Headers = headers
            };
        }

        [Route("/mtx-store/catalog", "get")]
        public Routing.HTTPResponsePacket GrabCatalogRequest(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX Store catalog");

            var headers = new Dictionary<string, string>();

            var epoch = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            headers.Add("x-epoch", epoch.ToString());

            return new Routing.HTTPResponsePacket
            {
                Response = Mtx.SerializeCommerceCatalog(),
                Headers = headers
            };
        }

        /// <summary>
        /// Replies with success and an empty response object without reading the body; consumable
        /// purchases go through /vccs/mtx/purchase instead.
        /// </summary>
        [Route("/mtx-store/purchase", "post")]
        public Routing.HTTPResponsePacket PurchaseRequest(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX Purchase request");

            var response = Json.Serialize(new
            {
                platform = new
                {
                    message = "success",
                    code = 2000,
                    response = new { }
                }
            });

            return new Routing.HTTPResponsePacket
            {
                Response = response
            };
        }

        [Route("/mtx-store/sso/store", "get")]
        public Routing.HTTPResponsePacket GetMTXEntitlementURL(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX GetSSO (GetURL)");
            // The returned URL points back at this server's /store/subscription route, built from
            // the request origin, so the client is redirected here and not to an outside host.
            var response = Json.Serialize(new
            {
                platform = new
                {
                    message = "success",
                    code = 2000,
                    response = new
                    {
                        url = NetworkHelper.GetAccessableURI(request.Origin, true) + "/store/subscription?authCode=Server76"
                    }
                }
            });

            return new Routing.HTTPResponsePacket
            {
                Response = response
            };
        }

        [Route("/titlestorage/v1/products/my-product/platforms/pc/slots/2/branches/prodpc", "get")]
        public Routing.HTTPResponsePacket GetTitleStorageRequest2(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX Get Title Storage");

            // Slot 2's descriptor includes a checksum and a DownloadUrl that is served by
            // GetTitleStorageRequest2File below.
            var td = new TitleStorageDescriptor()
            {
                Slot = 2,
                Status = 1,
                LastUpdated = "Tue Nov 12 18:22:26 2019",
                Ctime = 1583582945,
                Checksum = "4a65eaa5f9c4bee102768e42da8ee60d98a6a93483c58d0ffaba3992c7c86a75",
                DownloadUrl = NetworkHelper.GetLoopbackAssetBase() + "/titlestorage2/config/title.json",
                Filename = "title.json",
                Branch = "prodpc01",
                VersionId = "Z4mGUUHXBsulhQs7.Zufd4Xu02guH8uV",
                Size = 85,
                Utime = 1583582946
            };

            return new Routing.HTTPResponsePacket
            {
                Response = MTXManager.SerializeTitleStorage(td)
            };
        }

        [Route("/titlestorage2/config/title.json", "get")]
        public Routing.HTTPResponsePacket GetTitleStorageRequest2File(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX Store Title Request");

            // MTXManager supplies the title.json body advertised by the slot 2 descriptor.
            return new Routing.HTTPResponsePacket
            {
                Response = Mtx.SerializeTitleConfig()
            };
        }

        [Route("/vccs/fulfillment/update_first_party_entitlements", "post")]
        public Routing.HTTPResponsePacket GetPartyEntitlements(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "MTX 1st party entitlements");

            // Replies with success and an empty response object without reading the request body.
            var response = Json.Serialize(new
            {
                platform = new
                {
                    message = "success",
                    code = 2000,
                    response = new { }
                }
            });
            return new Routing.HTTPResponsePacket
            {
                Response = response
            };
        }

        /// <summary>Processes a consumable (ATX) purchase. The body carries price_id, catalog_item_external_id and
        /// catalog_external_id; the purchase is queued before the handler returns, the response echoes the
        /// transaction id, and a fulfillment notification is pushed to the buyer after a short delay.</summary>
        [Route("/vccs/mtx/purchase", "post")]
        public Routing.HTTPResponsePacket PurchaseItem(Routing.HTTPRequestPacket request)
        {
            // The pattern match skips the session lookup when the header is missing, leaving
            // session null so the request fails below.
            var session = request.Headers.GetValueOrDefault("X-Session-Token") is { } purchaseToken
                ? ServiceHost.GetService<AccountService>().GetSessionByToken(purchaseToken) : null;
            string catalogItemExternalId = null;
            string catalogExternalId = null;
            long? priceId = null;
            try
            {
                // An empty body is parsed as "{}", so it yields no fields instead of throwing.
                using var doc = JsonDocument.Parse(string.IsNullOrEmpty(request.Body) ? "{}" : request.Body);
                // price_id counts only as a JSON number that fits in a long; a quoted "123" or a
                // fractional value leaves priceId null.
                if (doc.RootElement.TryGetProperty("price_id", out var priceEl) &&
                    priceEl.ValueKind == JsonValueKind.Number && priceEl.TryGetInt64(out var parsedPriceId))
                    priceId = parsedPriceId;
                if (doc.RootElement.TryGetProperty("catalog_item_external_id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    catalogItemExternalId = idEl.GetString();
                if (doc.RootElement.TryGetProperty("catalog_external_id", out var catalogEl) && catalogEl.ValueKind == JsonValueKind.String)
                    catalogExternalId = catalogEl.GetString();
            }
            catch (JsonException ex)
            {
                Write(LogLevel.Error, "Purchase ATX Item: unreadable body ({0})", ex.Message);
            }
            // Interlocked gives concurrent purchases distinct, increasing ids; the id is drawn
            // before validation, so a rejected purchase also uses up one.
            long transactionId = System.Threading.Interlocked.Increment(ref lastTransactionId);
            // The lookup takes both the external id and the price id, so either one can identify
            // the item.
            var item = Mtx.FindPurchaseItem(catalogItemExternalId, priceId);
            // Both a known session and a resolved catalog item are needed before anything is
            // queued or pushed.
            if (session == null || item == null)
                return new Routing.HTTPResponsePacket
                {
                    Response = WebRoutingService.EmptyFailResponse
                };

            // A purchase may be keyed by price id, so the item id is taken from the catalog item.
            catalogItemExternalId = item.CatalogItemExternalId;

            // Used when the body gives no catalog_external_id; it appears only in the fulfillment
            // push.
            catalogExternalId ??= "p76-bnet-prod-maincat";
            try
            {
                // Queueing comes before the success reply, so a failure to save returns the fail
                // response and no fulfillment is pushed.
                MtxConsumables.Queue(session, item);
            }
            catch (Exception ex)
            {
                // The exception is logged whole, stack trace included, and not rethrown.
                Write(LogLevel.Error, "MTX consumable purchase could not be saved: {0}", ex);
                return new Routing.HTTPResponsePacket
                {
                    Response = WebRoutingService.EmptyFailResponse
                };
            }
            Write(LogLevel.Info, "Purchase ATX Item {0} ({1}) for account {2}: transaction {3}",
                catalogItemExternalId, item?.Name ?? "not in catalog", session?.AccountInfo?.Id, transactionId);
            // After the fulfillment delay, push a PURCHASE_FULFILLMENT notification to the purchasing account.
            if (session != null && item != null)
            {
                // These locals, together with item and transactionId, are captured by the
                // continuation so the push uses the values of this request.
                var pushToken = session;
                var pushCatalog = catalogExternalId;
                // The discarded task is not awaited; the response returns at once and the push
                // runs on the thread pool after PurchaseFulfillmentDelayMs.
                _ = System.Threading.Tasks.Task.Delay(PurchaseFulfillmentDelayMs).ContinueWith(_ =>
                    PushPurchaseFulfillment(pushToken, item, pushCatalog, transactionId));
            }
            // The transaction id is sent as a string, and entitlement_mappings is always an empty
            // array.
            var response = Json.Serialize(new
            {
                platform = new
                {
                    message = "success",
                    code = 2000,
                    response = new
                    {
                        mtx_transaction_id = transactionId.ToString(),
                        entitlement_mappings = Array.Empty<object>()
                    }
                }
            });
            return new Routing.HTTPResponsePacket { Response = response };
        }

        /// <summary>Sends the purchase fulfillment event as a pushy notification of system 14301
        /// (PURCHASE_FULFILLMENT) to the purchasing account.</summary>
        private static void PushPurchaseFulfillment(AccountSession session, CatalogItem item, string catalogExternalId, long transactionId)
        {
            // One timestamp in Unix seconds is taken up front and shared as mtime by every
            // fulfillment entry in this event.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string data = Json.Serialize(new
            {
                catalog_id = item.CatalogId,
                catalog_item_id = item.CatalogItemId,
                request_id = transactionId,
                platform = "BNET",
                catalog_item_external_id = item.CatalogItemExternalId,
                catalog_external_id = catalogExternalId ?? "",
                buid = session.AccountInfo.MasterUidAndBuid.ToString(),
                fulfillments = item.Fulfillments.Select(f =>
                {
                    // A dictionary instead of an anonymous type lets currency_external_id be added
                    // only for entries that have one. display_priority is parsed from the value's
                    // string form: 5 or "5" gives 5, while null or a non-numeric value gives 0.
                    var fields = new Dictionary<string, object>
                    {
                        ["type"] = f.Type,
                        ["id"] = f.FulfillmentId,
                        ["deliverable_id"] = f.DeliverableId ?? "",
                        ["repeatable"] = f.Repeatable,
                        ["quantity"] = f.Quantity,
                        ["status"] = "SUCCESS",
                        ["mtime"] = now,
                        ["display_priority"] = long.TryParse(f.DisplayPriority?.ToString(), out var dp) ? dp : 0L,
                    };
                    // Entries without Details or without a currency id leave the key out entirely
                    // rather than sending null.
                    if (f.Details?.CurrencyExternalId != null)
                        fields["currency_external_id"] = f.Details.CurrencyExternalId;
                    return fields;
                })
            });
            // Sent to the session that made the purchase, tagged "purchase-fulfillment", with the
            // serialized event as the payload.
            ServiceHost.GetService<HTTPService>().SendPushyNotification(session, VccsNotificationSystem, VccsPurchaseFulfillmentMessage, data, "purchase-fulfillment");
            Write(LogLevel.Warning, "Purchase fulfillment for transaction {0} ({1}) pushed to account {2}",
                transactionId, item.Name, session.AccountInfo.Id);
        }

        [Route("/vccs/catalog/bundle/list", "get")]
        public Routing.HTTPResponsePacket GetBundlesList(Routing.HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Info, "Get ATX Bundles");
            // Indexes the header collection directly, so the session token header has to be
            // present; the session looked up next is not used in the reply.
            var token = request.Headers["X-Session-Token"];
            ServiceHost.GetService<AccountService>().GetSessionByToken(token);

            var response = Json.Serialize(new
            {
                platform = new
                {
                    message = "success",
                    code = 2000,
                    response = new
                    {
                        bundles = new[]
                        {
                            new
                            {
                                // The reply always lists a single bundle whose item and catalog_id
                                // are both "1", whatever session or catalog is asked for.
                                bundle = new
                                {
                                    item = "1",
                                    catalog_id = "1"
                                }
                            }
                        }
                    }
                }
            });

            return new Routing.HTTPResponsePacket
            {
                Response = response
            };
        }

        /// <summary>
        /// Builds the message-of-the-day JSON from Settings.Instance.MOTD; every image URL goes
        /// through EnsureHttpsPort, and the music fields are empty strings.
        /// </summary>
        private static string GetCMSInnerContent()
        {
            var inner = new CMSInnerContent()
            {
                PreLogin = Settings.Instance.MOTD.PreLoginText,
                MainMenu = Settings.Instance.MOTD.MainLoginText,
                ImageUrl = NetworkHelper.EnsureHttpsPort(Settings.Instance.MOTD.ImageURL),
                randomize = false,
                main_menu_mus = "",
                atomic_shop_mus = "",
                notifications = new List<CMSInnerNotification>(),
                ZeusPurchasePcgpUrl = "ms-windows-store://pdp/?productID=CFQ7TTC0LMC9",
                ZeusPurchaseXb1Url = "ms-windows-store://pdp/?productID=CFQ7TTC0L4DR",
                zeus_notifications = new List<CMSInnerZeusNotification>(),
            };

            // Each configured notification is written twice with the same text and images, once to
            // notifications and once to zeus_notifications, each list with its own fixed guid.
            foreach (var notification in Settings.Instance.MOTD.Notifications)
            {
                inner.notifications.Add(new CMSInnerNotification()
                {
                    LargeImageUrl = NetworkHelper.EnsureHttpsPort(notification.LargeImageURL),
                    SmallImageUrl = NetworkHelper.EnsureHttpsPort(notification.SmallImageURL),
                    goto_fp_page = false,
                    header = notification.HeaderText,
                    SubHeader = notification.SubHeaderText,
                    footer = notification.FooterText,
                    body = notification.BodyText,
                    MoreInfoUrl = notification.MoreInfoURL,
                    AtxId = "", // Not needed
                    guid = "59793c88-6d79-4623-bc57-cdb79560b3c1" // Not needed
                });

                // This is for the Bethesda.net application which now handles news as well.
                inner.zeus_notifications.Add(new CMSInnerZeusNotification()
                {
                    LargeImageUrl = NetworkHelper.EnsureHttpsPort(notification.LargeImageURL),
                    SmallImageUrl = NetworkHelper.EnsureHttpsPort(notification.SmallImageURL),
                    goto_fp_page = false,
                    header = notification.HeaderText,
                    SubHeader = notification.SubHeaderText,
                    footer = notification.FooterText,
                    body = notification.BodyText,
                    MoreInfoUrl = notification.MoreInfoURL,
                    AtxId = "", // Not needed
                    guid = "02b8d69c-ba6e-40d6-840b-46eff83dc62d" // Not needed
                });
            }

            // Properties are serialized with the names and casing declared on CMSInnerContent and
            // the notification types.
            return Json.Serialize(inner);
        }
        /// <summary>
        /// Seeded once from the Unix time in milliseconds when the class is first used; if the seed
        /// is N, the first purchase gets N + 1, and the counter only increases while the process
        /// runs.
        /// </summary>
        private static long lastTransactionId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
