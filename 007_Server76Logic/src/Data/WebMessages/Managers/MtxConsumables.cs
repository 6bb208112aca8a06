/*
 * Keeps a per-account queue of purchased consumable grants in the player data store and later puts
 * them into a character's inventory and currencies. ResolveGrants turns a catalog item's
 * consumable fulfillments into a map from inventory form id to count. Queue stores that map as
 * JSON under a fresh receipt and then tries live delivery through DeliverIfInWorld, which calls
 * DeliverOnJoin. DeliverPurchases claims unassigned rows for the character, grants them, and
 * records each receipt so a row is never granted twice to the same receipt set. Every method that
 * reads or writes the queue rows holds the static Gate lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.WebMessages.Models.Mtx;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Data.WebMessages.Managers
{
    public static class MtxConsumables
    {
        /// <summary>
        /// Process-wide lock serializing every query, add and update of MtxConsumablePurchase rows
        /// in this class, so claiming and duplicate checks are not interleaved.
        /// </summary>
        static readonly object Gate = new();

        /// <summary>
        /// Only fulfillments whose Details.Consumable is true count; a null Details is skipped.
        /// Each one's hex InGameId is mapped through resolveConsumable, and counts for the same
        /// inventory form are summed. For example, quantities 2 and 3 resolving to one form give a
        /// single entry of 5. An item with no consumable fulfillments yields an empty map.
        /// </summary>
        public static Dictionary<uint, int> ResolveGrants(CatalogItem item,
            Func<uint, uint> resolveConsumable)
        {
            var grants = new Dictionary<uint, int>();
            foreach (var fulfillment in item.Fulfillments.Where(f =>
                f.Details?.Consumable == true))
            {
                // InGameId is parsed as hex with the invariant culture, so "1A" becomes 26, and a
                // "0x" prefix fails. A zero or negative quantity also fails, and the exception
                // abandons the whole item, so no partial map is returned.
                if (!uint.TryParse(fulfillment.Details.InGameId,
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var formId)
                    || fulfillment.Quantity <= 0)
                {
                    throw new InvalidOperationException(
                        "Invalid consumable fulfillment.");
                }

                // The resolver returns 0 for a form with no inventory counterpart, which is
                // treated as an error instead of being dropped.
                var inventoryForm = resolveConsumable(formId);
                if (inventoryForm == 0)
                {
                    throw new InvalidOperationException(
                        "Consumable entitlement has no inventory item.");
                }

                // checked makes a summed count that exceeds int.MaxValue throw OverflowException
                // instead of wrapping negative.
                grants[inventoryForm] = checked(grants.GetValueOrDefault(inventoryForm)
                    + fulfillment.Quantity);
            }
            return grants;
        }

        public static void Queue(AccountSession session, CatalogItem item)
        {
            var esm = ServiceHost.GetService<ESMDataService>();
            // The catalog form is looked up as a COEN record and its Linkedobject is the inventory
            // form; a missing record yields 0, which ResolveGrants rejects.
            var grants = ResolveGrants(item, id =>
                esm.Get<COEN>(id)?.Linkedobject ?? 0);
            if (grants.Count == 0) return;
            lock (Gate)
            {
                var players = ServiceHost.GetService<PlayerDataService>();
                // PlayerId is not set here, leaving the row unclaimed until DeliverPurchases or
                // CaptureForCharacter assigns a character. The "N" format gives a 32-digit receipt
                // with no hyphens.
                players.Add(new MtxConsumablePurchase
                {
                    AccountId = session.AccountInfo.Id,
                    Receipt = Guid.NewGuid().ToString("N"),
                    GrantsJson = JsonSerializer.Serialize(grants)
                });
            }
            // Called after Gate is released; DeliverOnJoin takes Gate again itself.
            DeliverIfInWorld(session);
        }

        /// <summary>Deliver any purchase queued for the account's active character.</summary>
        public static void DeliverIfInWorld(AccountSession session)
        {
            var world = ServiceHost.GetService<WorldStateService>(false, true);
            var actor = session?.ActiveActor;
            // In any of these states the purchase simply stays queued for a later DeliverOnJoin.
            if (world == null || world.WorldType == WorldTypes.Atomic
                || actor == null || actor.IsInCharGen || session.IsDisconnected) return;
            try
            {
                // The growth of the receipt set is the number of purchases just granted; the
                // player is saved and logged only when it grew.
                var before = actor.MtxPurchaseReceipts.Count;
                DeliverOnJoin(session, true);
                if (actor.MtxPurchaseReceipts.Count != before)
                {
                    world.SaveService.SavePlayer(session);
                    Logging.Write(LogLevel.Info,
                        "MTX live delivery: {0} purchase(s) granted to player {1}",
                        actor.MtxPurchaseReceipts.Count - before, session.PlayerSession.Id);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the purchase call still succeeds.
                Logging.Write(LogLevel.Error,
                    "MTX live delivery deferred: {0}", ex);
            }
        }

        /// <summary>Deliver not-yet-seen purchases after account/character load.</summary>
        public static void DeliverOnJoin(AccountSession session, bool notify = false)
        {
            var actor = session.ActiveActor;
            // EnsureDeliveries runs before the locks are taken.
            if (actor == null || actor.IsInCharGen) return;
            SeasonRewardService.EnsureDeliveries(session.AccountInfo.Id);
            var db = ServiceHost.GetService<PlayerDataService>();
            // Gate is taken before the actor's MtxPurchaseSync; keeping this order everywhere both
            // are held prevents lock-order deadlocks.
            lock (Gate)
            {
            lock (actor.MtxPurchaseSync)
            {
            DeliverPurchases(
                db.Query<MtxConsumablePurchase>(p =>
                    p.AccountId == session.AccountInfo.Id),
                session.PlayerSession.Id, actor.MtxPurchaseReceipts,
                p => db.Update(p),
                (form, count) => actor.Inventory.AddItem(form, false, -2, !notify, false,
                    ItemTransferReason.Script, null, count, false, notify),
                (currency, amount) => ServiceHost.GetService<WorldStateService>().Inventories
                    .AddCurrency(actor.EntityId, currency, (uint)amount));
            }
            }
        }

        /// <summary>
        /// Delivers through callbacks so it can run without live services. Rows claimed by another
        /// player, or whose receipt is already in receipts, are skipped. An unclaimed row is
        /// claimed and saved before items and currencies are added, and its receipt is recorded
        /// only after both. For example, a row with PlayerId 0 delivered to player 7 becomes
        /// PlayerId 7, while a row with PlayerId 9 is skipped for player 7. The first invalid row
        /// throws, and rows earlier in the loop stay granted.
        /// </summary>
        public static void DeliverPurchases(IEnumerable<MtxConsumablePurchase> purchases,
            uint playerId, ICollection<string> receipts,
            Action<MtxConsumablePurchase> saveClaim, Action<uint, int> addItem,
            Action<uint, int> addCurrency = null)
        {
            foreach (var purchase in purchases)
            {
                if (purchase.PlayerId != 0 && purchase.PlayerId != playerId) continue;
                if (receipts.Contains(purchase.Receipt)) continue;
                var payload = SeasonDeliveryPayload.Parse(
                    purchase.GrantsJson);
                var grants = payload.Items;
                // A saved grant must have non-null item and currency maps, at least one entry
                // between them, no zero key or non-positive amount, and a currency callback if it
                // carries currencies.
                if (grants == null || payload.Currencies == null
                    || (grants.Count == 0
                            && payload.Currencies.Count == 0)
                    || grants.Concat(payload.Currencies)
                        .Any(g => g.Key == 0 || g.Value <= 0)
                    || (payload.Currencies.Count != 0 && addCurrency == null))
                {
                    throw new InvalidOperationException(
                        "Invalid saved consumable grant.");
                }
                if (purchase.PlayerId == 0)
                {
                    purchase.PlayerId = playerId;
                    saveClaim(purchase);
                }
                foreach (var grant in grants) addItem(grant.Key, grant.Value);
                foreach (var grant in payload.Currencies) addCurrency(grant.Key, grant.Value);
                receipts.Add(purchase.Receipt);
            }
        }

        /// <summary>Consumable purchases are character inventory state. Take the
        /// account's unclaimed queue to the character that received them.</summary>
        public static IReadOnlyList<MtxConsumablePurchase> CaptureForCharacter(
            uint accountId, uint playerId)
        {
            // Assigns every unclaimed row of the account to playerId, then returns all rows owned
            // by that player, including ones claimed earlier. ToArray takes the snapshot while
            // Gate is still held.
            SeasonRewardService.EnsureDeliveries(accountId);
            lock (Gate)
            {
            var db = ServiceHost.GetService<PlayerDataService>();
            var all = db.Query<MtxConsumablePurchase>(p => p.AccountId == accountId);
            foreach (var purchase in all.Where(p => p.PlayerId == 0))
            {
                purchase.PlayerId = playerId;
                db.Update(purchase);
            }
            return all.Where(p => p.PlayerId == playerId).ToArray();
            }
        }

        /// <summary>Queue a reward generated from the account's saved state
        /// for the character the next time its inventory list is rebuilt.</summary>
        public static void QueueSavedGrant(uint accountId,
            string receipt, string grantsJson, uint playerId = 0)
        {
            // Idempotent on the account and receipt pair: an existing row is left unchanged even
            // if grantsJson differs. The default PlayerId of 0 leaves the row unclaimed.
            lock (Gate)
            {
            var db = ServiceHost.GetService<PlayerDataService>();
            if (db.QueryOne<MtxConsumablePurchase>(p =>
                p.AccountId == accountId && p.Receipt == receipt) != null) return;
            db.Add(new MtxConsumablePurchase {
                AccountId = accountId, PlayerId = playerId,
                Receipt = receipt, GrantsJson = grantsJson });
            }
        }

        /// <summary>Recipient side of a cross-game transfer: persist the signed
        /// export transaction as the character's unclaimed purchase queue.</summary>
        public static void InstallTransferred(uint accountId, uint playerId,
            IReadOnlyList<MtxConsumablePurchase> rows)
        {
            // A null list installs nothing. Each row must belong to the given account and
            // character, or the call throws with earlier rows already added.
            if (rows == null) return;
            var db = ServiceHost.GetService<PlayerDataService>();
            lock (Gate)
            {
            foreach (var row in rows)
            {
                if (row.AccountId != accountId || row.PlayerId != playerId)
                    throw new InvalidOperationException(
                        "Transferred purchase belongs to another character.");
                // The duplicate check matches the receipt alone, across all accounts, and only the
                // four identifying fields are copied into the new row.
                if (db.QueryOne<MtxConsumablePurchase>(
                    p => p.Receipt == row.Receipt) == null)
                    db.Add(new MtxConsumablePurchase {
                        AccountId = accountId, PlayerId = playerId,
                        Receipt = row.Receipt, GrantsJson = row.GrantsJson });
            }
            }
        }

        /// <summary>
        /// Builds a new catalog item on each call with one consumable fulfillment of quantity 1, so
        /// ResolveGrants yields a single entry of count 1 when the resolver maps its form. The
        /// price is 100 of currency id 6.
        /// </summary>
        public static CatalogItem LunchboxOffer() => new()
        {
            Status = "PUBLISHED", Sku = "", Image = "", CatalogId = 957,
            CatalogItemId = 9000001, CatalogItemExternalId =
                "p76-bnet-prod-76000000000000000000000000000001",
            Name = "Lunchbox", Description =
                "A lunchbox for the next Adventure character to join a world.",
            LocalizedData = new() {
                Shortname = new() { ["en"] = "Lunchbox" },
                Longname = new() { ["en"] = "Lunchbox" },
                Description = new() { ["en"] = "A lunchbox for the next Adventure character to join a world." }},
            Prices = new() { new CatalogItemPrice { CurrencyName = "Project76 Atoms",
                CurrencyId = 6, CurrencyType = "VIRTUAL", CurrencyExternalId = "project76_atoms",
                PriceId = 9000001, Amount = 100, OriginalAmount = 100, Tag = "false" } },
            Categories = new() { new CatalogCategory { Id = 47, Name = "Consumable" } },
            Fulfillments = new() { new CatalogFulfillment { DeliverableId = "9000001",
                FulfillmentId = 9000001, Repeatable = 1, Quantity = 1,
                Type = "ENTITLEMENT_BY_ID", Details = new() { Status = "A",
                Consumable = true, Stackable = true, InGameId = "005AD5B0",
                Id = 9000001, CategoryName = "In-game Item",
                Name = "p76-bnet-prod-76000000000000000000000000000002" } } } };
    }
}
