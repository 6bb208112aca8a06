/*
 * Runs player-to-player trading on the server, from invitation through offers and purchases to the
 * end of the trade. Invitations live in the invitee's PlayerCoreSnapshotComponent slots and each
 * has an expiry timer in inviteTimers. When the second player invites back, the trade opens and
 * the partner field is set on both sides. Offers are kept here per seller and checked against the
 * seller's inventory, and an accept moves the item and then the caps. Every trade event is queued
 * to both players, and a peer leaving the world tears down its invitations and trades.
 */
using System.Collections.Concurrent;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Mutates both actors' snapshot components and the inventory service; the offer table is guarded
/// by a lock and the timer map is a concurrent dictionary.
/// </summary>
public class TradeManager
{
    // The client's "no trade partner" / "no invitation" value.
    private const uint None = 0xFFFFFFFF;

    // How long an invitation may sit.
    private const double InviteTimeoutSeconds = 60.0;

    // The "I'm buying" emote played on an invite.
    private const uint EmoteImBuying = 0x688A;

    // The currency id caps are kept under.
    private const uint CapsCurrencyId = 0x0F;

    private readonly WorldStateService world;

    // Keyed (inviter, invitee): the id of the invitation's expiry timer.
    private readonly ConcurrentDictionary<(uint Inviter, uint Invitee), uint> inviteTimers = new();

    // What each vendor offers its trade partner, by item handle.
    private readonly Dictionary<uint, Dictionary<uint, Offer>> offers = new();

    /// <summary>
    /// The server's own record of one offer, used to check accepts instead of trusting what the
    /// buyer's client sends.
    /// </summary>
    private sealed class Offer
    {
        /// <summary>
        /// Units still for sale; each accept lowers it, and the offer is removed when it reaches
        /// zero.
        /// </summary>
        public uint Count;
        /// <summary>
        /// Caps per unit, so the cost of an accept is Price times the count taken.
        /// </summary>
        public uint Price;
        /// <summary>
        /// When false, the buyer must take exactly Count units at once.
        /// </summary>
        public bool Partial;
    }

    public TradeManager(WorldStateService world)
    {
        this.world = world;
        // A leaving peer's invitations and any open trade with it are cleared through this hook.
        world.ActorManager.PeerRemoved += (_, entityId) => ClearPlayer(entityId);
    }

    public void RequestBegin(AccountSession session, SecureTradingRequestPlayerTradeBegin msg)
    {
        var actor = session?.ActiveActor;
        // A player cannot invite themselves.
        if (actor == null || msg.DestId == actor.EntityId) return;

        if (!world.ActorManager.TryGetPeer(msg.DestId, out var partnerSession) || partnerSession.ActiveActor == null)
        {
            // Not a connected player: drop the request.
            Logging.Write(LogLevel.Information, "Trade: {0} asked to trade with {1}, who is not a connected player",
                actor.EntityId.ToHex(), msg.DestId.ToHex());
            return;
        }

        var invitee = partnerSession.ActiveActor;

        // Ignore an invite while either side has a partner.
        if (Partner(actor) != None || Partner(invitee) != None)
        {
            Logging.Write(LogLevel.Information, "Trade: {0} -> {1} refused, one of them is already trading",
                actor.EntityId.ToHex(), invitee.EntityId.ToHex());
            return;
        }

        // The other side asked first: accept that invitation.
        if (Invitations(actor).Contains(invitee.EntityId))
        {
            Start(invitee, actor);
            return;
        }

        // First-come first-serve on the invitee's eight slots.
        if (!AddInvitation(invitee, actor.EntityId))
        {
            Logging.Write(LogLevel.Information, "Trade: {0} has no free invitation slot", invitee.EntityId.ToHex());
            return;
        }

        var key = (actor.EntityId, invitee.EntityId);
        // The old timer is deleted first so a repeated invite resets the 60 second window instead
        // of leaving an earlier expiry to fire.
        if (inviteTimers.TryRemove(key, out var old))
            world.TimerService.Delete(old);
        // The timer callback captures the key, and ExpireInvite removes that key from the map when
        // it runs.
        inviteTimers[key] = world.TimerService.CreateTimer(
            InviteTimeoutSeconds, _ => ExpireInvite(key.Item1, key.Item2));

        // The "I'm buying" flourish -- it plays for everyone who sees the
        // inviter, so the invitee sees it too.
        world.PlayEmote(actor, EmoteImBuying, 0);

        Logging.Write(LogLevel.Information, "Trade: {0} invited {1}",
            actor.EntityId.ToHex(), invitee.EntityId.ToHex());
    }

    public void RequestEnd(AccountSession session, SecureTradingRequestPlayerTradeEnd msg)
    {
        var actor = session?.ActiveActor;
        if (actor == null) return;

        // In a trade: close it, whoever decided to.
        if (Partner(actor) != None)
        {
            // Either side can end the trade, and End resets and notifies both.
            End(actor.EntityId, Partner(actor));
            return;
        }

        // A cancelled invitation clears the slot and its timer.
        var otherId = msg.OtherId;
        // This actor invited other: clear this actor from other's slots and cancel the timer keyed
        // (actor, other).
        if (world.ActorManager.TryGetPeer(otherId, out var other) && other.ActiveActor != null &&
            RemoveInvitation(other.ActiveActor, actor.EntityId))
        {
            CancelTimer(actor.EntityId, otherId);
        }
        // Other invited this actor: clear other from this actor's slots and cancel the timer keyed
        // (other, actor).
        if (RemoveInvitation(actor, otherId))
            CancelTimer(otherId, actor.EntityId);
    }

    public void RequestCreateOffer(AccountSession session, SecureTradingRequestPlayerTradeCreateOffer msg)
    {
        // The caller is the seller here; TryGetTrade fills self first, so the out order names the
        // roles.
        if (!TryGetTrade(session, out var seller, out var buyer)) return;

        // A vendor offers to a specific buyer; the only buyer is the trade
        // partner. Zero means the trade itself, which is the same thing here.
        if (msg.BuyerId != 0 && msg.BuyerId != buyer.EntityId)
        {
            Logging.Write(LogLevel.Information, "Trade: {0} offered to {1}, but is trading with {2}",
                seller.EntityId.ToHex(), msg.BuyerId.ToHex(), buyer.EntityId.ToHex());
            return;
        }

        // Validate against what the seller really holds, not what the
        // message claims: both come from the client.
        var item = SellerItem(seller, msg.ItemServerId);
        // The count must be at least one and at most what the seller holds, and equipped items
        // cannot be offered.
        if (item == null || item.IsEquipped || msg.ItemCount == 0 || msg.ItemCount > item.Count)
        {
            Logging.Write(LogLevel.Information, "Trade: {0} cannot offer {1} x{2} (has {3}{4})",
                seller.EntityId.ToHex(), msg.ItemServerId.ToString("X"), msg.ItemCount,
                item?.Count ?? 0, item?.IsEquipped == true ? ", equipped" : "");
            return;
        }

        lock (offers)
        {
            if (!offers.TryGetValue(seller.EntityId, out var byItem))
                offers[seller.EntityId] = byItem = new Dictionary<uint, Offer>();
            // A second offer for the same handle replaces the first one.
            byItem[msg.ItemServerId] = new Offer
                { Count = msg.ItemCount, Price = msg.CapsValue, Partial = msg.PartialOffer };
        }

        // Offer events are sent to both parties.
        SendToBoth(seller, buyer, () => MessageTransformer.New<SecureTradingPlayerTradeCreateOffer>(item =>
        {
            item.VendorId = seller.EntityId;
            item.ItemServerId = msg.ItemServerId;
            item.ItemCount = msg.ItemCount;
            item.CapsValue = msg.CapsValue;
            item.PartialOffer = msg.PartialOffer;
        }));

        Logging.Write(LogLevel.Information, "Trade: {0} offers item {1} x{2} at {3} caps each to {4}",
            seller.EntityId.ToHex(), msg.ItemServerId.ToString("X"), msg.ItemCount, msg.CapsValue,
            buyer.EntityId.ToHex());
    }

    public void RequestDeleteOffer(AccountSession session, SecureTradingRequestPlayerTradeDeleteOffer msg)
    {
        if (!TryGetTrade(session, out var seller, out var buyer)) return;

        RemoveOffer(seller, buyer, msg.ItemServerId);
    }

    public void RequestAcceptOffer(AccountSession session, SecureTradingRequestPlayerTradeAcceptOffer msg)
    {
        // The caller is the buyer here, so the out parameters come in the opposite order from the
        // offer methods.
        if (!TryGetTrade(session, out var buyer, out var seller)) return;
        if (msg.VendingMachineID != seller.EntityId)
        {
            Logging.Write(LogLevel.Information, "Trade: {0} accepted an offer from {1}, but is trading with {2}",
                buyer.EntityId.ToHex(), msg.VendingMachineID.ToHex(), seller.EntityId.ToHex());
            return;
        }

        var handle = msg.ItemServerId;
        var count = msg.ItemCount;

        Offer offer;
        lock (offers)
        {
            offers.TryGetValue(seller.EntityId, out var byItem);
            offer = byItem != null && byItem.TryGetValue(handle, out var o) ? o : null;
        }

        // Example: a non-partial offer of 5 accepts only a count of 5, while a partial offer of 5
        // accepts any count from 1 to 5.
        if (offer == null || count == 0 || count > offer.Count || (!offer.Partial && count != offer.Count))
        {
            Logging.Write(LogLevel.Information, "Trade: {0} cannot take {1} x{2} from {3} (offer {4})",
                buyer.EntityId.ToHex(), handle.ToString("X"), count, seller.EntityId.ToHex(),
                offer != null ? $"x{offer.Count}{(offer.Partial ? " partial" : "")}" : "missing");
            AcceptFail(buyer, TradeFailReason.INVALID_OFFER);
            return;
        }

        // Revalidate against the seller's inventory: the offer was made
        // minutes ago and the item may have been dropped since.
        var item = SellerItem(seller, handle);
        // Both checks matter: the offer may pass while the item has since been equipped, dropped
        // or partly used up.
        if (item == null || item.IsEquipped || item.Count < count)
        {
            Logging.Write(LogLevel.Information, "Trade: {0}'s offered item {1} is no longer available",
                seller.EntityId.ToHex(), handle.ToString("X"));
            RemoveOffer(seller, buyer, handle);
            AcceptFail(buyer, TradeFailReason.INVALID_OFFER);
            return;
        }

        // Worked case: a price of 300 and a count of 4 give a cost of 1200; the product of two
        // uints always fits in a ulong.
        var cost = (ulong)offer.Price * count;
        // The cap at int.MaxValue keeps the casts to int below from wrapping, because ModifyCaps
        // takes a signed change.
        if (cost > int.MaxValue || Caps(buyer) < cost)
        {
            AcceptFail(buyer, TradeFailReason.INSUFFICIENT_CAPS);
            return;
        }

        // The item moves before any caps change, so a failed transfer leaves both balances as they
        // were.
        if (!world.Inventories.TransferItem(seller.EntityId, buyer.EntityId, handle, count, false))
        {
            Logging.Write(LogLevel.Error, "Trade: moving item {0} x{1} from {2} to {3} failed",
                handle.ToString("X"), count, seller.EntityId.ToHex(), buyer.EntityId.ToHex());
            AcceptFail(buyer, TradeFailReason.INVALID_OFFER);
            return;
        }

        if (cost > 0)
        {
            // Both caps entries are created first, so the ModifyCaps calls below always have an
            // existing entry to change.
            EnsureCapsEntry(buyer);
            EnsureCapsEntry(seller);
            world.Inventories.GetInventory(buyer.EntityId).ModifyCaps(buyer.Session, -(int)cost);
            world.Inventories.GetInventory(seller.EntityId).ModifyCaps(seller.Session, (int)cost);
        }

        lock (offers)
        {
            // A partial purchase leaves the rest of the offer open; for example, taking 2 of 5
            // leaves 3.
            offer.Count -= count;
            if (offer.Count == 0 && offers.TryGetValue(seller.EntityId, out var emptied))
                emptied.Remove(handle);
        }

        // Only the accept is sent; there is no follow-up delete offer.
        SendToBoth(seller, buyer, () => MessageTransformer.New<SecureTradingPlayerTradeAcceptOffer>(item =>
        {
            item.VendingMachineID = seller.EntityId;
            item.ItemServerId = handle;
            item.ItemCount = count;
            // CapsValue repeats the client's figure; the charge made above comes from the stored
            // price.
            item.CapsValue = msg.CapsValue;
        }));

        // Both inventories are sent out before the saves are requested, so each client sees the
        // result of the sale.
        world.Inventories.FlushTo(seller);
        world.Inventories.FlushTo(buyer);
        world.RequestPlayerSave(seller, "trade sale", 2.0);
        world.RequestPlayerSave(buyer, "trade purchase", 2.0);

        Logging.Write(LogLevel.Debug, "Trade: {0} bought item {1} x{2} from {3} for {4} caps (client said {5})",
            buyer.EntityId.ToHex(), handle.ToString("X"), count, seller.EntityId.ToHex(), cost, msg.CapsValue);
    }

    public void RequestRejectOffer(AccountSession session, SecureTradingRequestPlayerTradeRejectOffer msg)
    {
        // Reject, request-item and cancel-request-item only relay the event to both sides and
        // change no server state.
        if (!TryGetTrade(session, out var buyer, out var seller)) return;
        // The message must name the current partner as vendor; otherwise it is dropped without a
        // reply.
        if (msg.VendorId != seller.EntityId) return;

        SendToBoth(seller, buyer, () => MessageTransformer.New<SecureTradingPlayerTradeRejectOffer>(item =>
        {
            item.VendorId = seller.EntityId;
            item.ItemServerId = msg.ItemServerId;
            item.RejectReason = msg.RejectReason;
        }));
    }

    public void RequestItem(AccountSession session, SecureTradingRequestPlayerTradeRequestItem msg)
    {
        if (!TryGetTrade(session, out var buyer, out var seller)) return;
        if (msg.VendorId != seller.EntityId) return;

        SendToBoth(seller, buyer, () => MessageTransformer.New<SecureTradingPlayerTradeRequestItem>(item =>
        {
            item.VendorId = seller.EntityId;
            item.ItemServerId = msg.ItemServerId;
        }));
    }

    public void RequestCancelRequestItem(AccountSession session, SecureTradingRequestPlayerTradeCancelRequestItem msg)
    {
        if (!TryGetTrade(session, out var buyer, out var seller)) return;
        if (msg.VendorId != seller.EntityId) return;

        SendToBoth(seller, buyer, () => MessageTransformer.New<SecureTradingPlayerTradeCancelRequestItem>(item =>
        {
            item.VendorId = seller.EntityId;
            item.ItemServerId = msg.ItemServerId;
        }));
    }

    public void RequestSyncOffers(AccountSession session, SecureTradingRequestPlayerTradeSyncOffers msg)
    {
        // The whole offer table for this seller is replaced, so any offer missing from the sync is
        // gone.
        if (!TryGetTrade(session, out var seller, out var buyer)) return;

        // Keep only what the seller can actually trade: half-entered offers
        // for items they no longer hold must not show up on the other screen.
        var valid = new List<TradeOfferEntry>();
        var byItem = new Dictionary<uint, Offer>();
        foreach (var entry in msg.Offers)
        {
            var item = SellerItem(seller, entry.ItemServerId);
            if (item == null || item.IsEquipped || entry.ItemCount == 0 || entry.ItemCount > item.Count) continue;
            // For a repeated handle the first entry wins. Example: A x2 (holding 5), equipped B x1
            // and A x3 keep only A x2, so 1 of 3 is synced.
            if (byItem.ContainsKey(entry.ItemServerId)) continue;

            byItem[entry.ItemServerId] = new Offer
                { Count = entry.ItemCount, Price = entry.CapsValue, Partial = entry.PartialOffer };
            valid.Add(new TradeOfferEntry
            {
                VendorId = seller.EntityId,
                ItemServerId = entry.ItemServerId,
                ItemCount = entry.ItemCount,
                CapsValue = entry.CapsValue,
                PartialOffer = entry.PartialOffer,
            });
        }

        // The new table is built outside the lock and swapped in with one assignment.
        lock (offers)
            offers[seller.EntityId] = byItem;

        SendToBoth(seller, buyer, () => MessageTransformer.New<SecureTradingPlayerTradeSyncOffers>(item =>
        {
            item.SourceId = seller.EntityId;
            item.Offers = valid;
        }));

        Logging.Write(LogLevel.Debug, "Trade: {0} synced {1} of {2} offers",
            seller.EntityId.ToHex(), valid.Count, msg.Offers.Count);
    }

    private void Start(Actor inviter, Actor accepter)
    {
        // Both slots clear, both timers gone.
        RemoveInvitation(accepter, inviter.EntityId);
        RemoveInvitation(inviter, accepter.EntityId);
        CancelTimer(inviter.EntityId, accepter.EntityId);
        CancelTimer(accepter.EntityId, inviter.EntityId);
        // Offers left over from earlier trades must not carry into this one.
        ClearOffers(inviter.EntityId);
        ClearOffers(accepter.EntityId);

        // The partner fields must point at each other, because TryGetTrade checks both directions.
        inviter.UpdateComponent<PlayerCoreSnapshotComponent>(item => item.TradePartnerEntityId = accepter.EntityId);
        accepter.UpdateComponent<PlayerCoreSnapshotComponent>(item => item.TradePartnerEntityId = inviter.EntityId);

        // Each side is told about its partner.
        foreach ((Actor self, Actor other) in new[] { (inviter, accepter), (accepter, inviter) })
        {
            world.QueueService.Queue(self.Session, MessageTransformer.New<SecureTradingPlayerTradeBegin>(item =>
            {
                item.DestId = other.EntityId;
                item.SourceId = self.EntityId;
                // Both players receive IsMutualTrade set to true.
                item.IsMutualTrade = true;
            }));
        }

        Logging.Write(LogLevel.Information, "Trade: {0} accepted {1}'s invite, trade open",
            accepter.EntityId.ToHex(), inviter.EntityId.ToHex());
    }

    /// <summary>
    /// Takes ids rather than actors because End also runs when one side has already left.
    /// </summary>
    private void End(uint a, uint b)
    {
        ClearOffers(a);
        ClearOffers(b);

        foreach (var id in new[] { a, b })
        {
            if (!world.ActorManager.TryGetPeer(id, out var peer) || peer.ActiveActor == null) continue;
            var actor = peer.ActiveActor;
            // Only an actor still holding a partner is reset and notified, so no player gets a
            // second TradeEnd.
            if (Partner(actor) == None) continue;

            actor.UpdateComponent<PlayerCoreSnapshotComponent>(item => item.TradePartnerEntityId = None);
            world.QueueService.Queue(peer, MessageTransformer.New<SecureTradingPlayerTradeEnd>(_ => { }));
        }

        Logging.Write(LogLevel.Information, "Trade: ended between {0} and {1}", a.ToHex(), b.ToHex());
    }

    // An invitation timed out: the invitee's slot clears and both sides
    // hear about it.
    private void ExpireInvite(uint inviter, uint invitee)
    {
        // The map entry is dropped even when the invitee is gone, so no stale timer id is left
        // behind.
        inviteTimers.TryRemove((inviter, invitee), out _);

        if (!world.ActorManager.TryGetPeer(invitee, out var inviteeSession) || inviteeSession.ActiveActor == null)
            return;
        // If the slot was already cleared by a cancel or by the trade opening, nobody is told
        // about a timeout.
        if (!RemoveInvitation(inviteeSession.ActiveActor, inviter))
            return;

        foreach (var id in new[] { inviter, invitee })
        {
            if (!world.ActorManager.TryGetPeer(id, out var peer)) continue;
            world.QueueService.Queue(peer, MessageTransformer.New<SecureTradingPlayerTradeInviteTimeout>(item =>
            {
                item.DestId = invitee;
                item.SourceId = inviter;
            }));
        }

        Logging.Write(LogLevel.Information, "Trade: {0}'s invite to {1} expired", inviter.ToHex(), invitee.ToHex());
    }

    // A trader leaving the world: the other side hears the trade is over, and
    // any of their invitations are dead.
    private void ClearPlayer(uint entityId)
    {
        // Enumerating a ConcurrentDictionary while CancelTimer removes entries from it does not
        // throw.
        foreach (var key in inviteTimers.Keys)
        {
            if (key.Item1 != entityId && key.Item2 != entityId) continue;
            CancelTimer(key.Item1, key.Item2);
            // Only where the leaving player is the inviter is the other player's slot cleared; as
            // invitee, only the timer is cancelled.
            if (key.Item1 == entityId && world.ActorManager.TryGetPeer(key.Item2, out var other) &&
                other.ActiveActor != null)
            {
                RemoveInvitation(other.ActiveActor, entityId);
            }
        }

        // Every peer whose partner is the leaving id has its trade ended.
        foreach (var peer in world.ActorManager.GetPeers())
        {
            if (peer?.ActiveActor == null || Partner(peer.ActiveActor) != entityId) continue;
            End(peer.ActiveActor.EntityId, entityId);
        }
    }

    private void CancelTimer(uint inviter, uint invitee)
    {
        // Does nothing when no timer exists for that pair.
        if (inviteTimers.TryRemove((inviter, invitee), out var timerId))
            world.TimerService.Delete(timerId);
    }

    private static uint Partner(Actor actor) =>
        actor.GetComponent<PlayerCoreSnapshotComponent>()?.TradePartnerEntityId ?? None;

    private bool TryGetTrade(AccountSession session, out Actor self, out Actor partner)
    {
        partner = null;
        self = session?.ActiveActor;
        if (self == null) return false;

        var partnerId = Partner(self);
        // A one-sided pairing, where the partner no longer points back, counts as no trade.
        if (partnerId == None || !world.ActorManager.TryGetPeer(partnerId, out var peer) ||
            peer.ActiveActor == null || Partner(peer.ActiveActor) != self.EntityId)
        {
            Logging.Write(LogLevel.Information, "Trade: {0} sent a trade request with no open trade",
                self.EntityId.ToHex());
            return false;
        }

        partner = peer.ActiveActor;
        return true;
    }

    // The seller's own copy of the item.
    private InventoryItemNetworkData SellerItem(Actor seller, uint handle)
    {
        var item = world.Inventories.GetInventory(seller.EntityId)?.GetItem(handle);
        // An item is returned only when its SerializeID equals the handle asked for; a missing
        // inventory or item gives null.
        return item is { SerializeID: var id } && id == handle ? item : null;
    }

    private void SendToBoth(Actor a, Actor b, Func<BaseGameNetworkMessage> make)
    {
        // make runs once per queue, so the two sessions never share a message object.
        world.QueueService.Queue(a.Session, make());
        world.QueueService.Queue(b.Session, make());
    }

    private void RemoveOffer(Actor seller, Actor buyer, uint handle)
    {
        lock (offers)
        {
            // An unknown offer ends here without sending a delete to either side.
            if (!offers.TryGetValue(seller.EntityId, out var byItem) || !byItem.Remove(handle))
                return;
        }

        // The messages are queued after the lock is released.
        SendToBoth(seller, buyer, () => MessageTransformer.New<SecureTradingPlayerTradeDeleteOffer>(item =>
        {
            item.VendorId = seller.EntityId;
            item.ItemServerId = handle;
        }));
        Logging.Write(LogLevel.Information, "Trade: {0}'s offer of item {1} withdrawn",
            seller.EntityId.ToHex(), handle.ToString("X"));
    }

    private void AcceptFail(Actor buyer, TradeFailReason reason)
    {
        // Only the buyer learns of the failure.
        world.QueueService.Queue(buyer.Session, MessageTransformer.New<SecureTradingPlayerTradeAcceptFail>(item =>
        {
            item.FAIL_TYPE = reason;
            item.BuyerId = buyer.EntityId;
        }));
        Logging.Write(LogLevel.Information, "Trade: accept failed for {0} ({1})", buyer.EntityId.ToHex(), reason);
    }

    private ulong Caps(Actor actor)
    {
        // A player with no caps entry counts as holding zero caps.
        return world.Inventories.GetCurrencies(actor.EntityId).TryGetValue(CapsCurrencyId, out var caps)
            ? caps
            : 0;
    }

    // Make sure a caps entry exists before caps are changed.
    private void EnsureCapsEntry(Actor actor)
    {
        // The zero entry is added only when the entry is absent, so an existing balance is never
        // reset.
        if (!world.Inventories.GetCurrencies(actor.EntityId).ContainsKey(CapsCurrencyId))
            world.Inventories.AddCurrency(actor.EntityId, CapsCurrencyId, 0);
    }

    private void ClearOffers(uint sellerId)
    {
        lock (offers)
            offers.Remove(sellerId);
    }

    // The eight invitation slots, None-padded.
    private static uint[] Invitations(Actor invitee) =>
        invitee.GetComponent<PlayerCoreSnapshotComponent>()?.TradeInvitationPlayerEntityIds ?? [];

    private static bool AddInvitation(Actor invitee, uint inviter)
    {
        var slots = Invitations(invitee);
        // A duplicate counts as success so the caller still restarts the timer.
        if (slots.Contains(inviter)) return true;

        // The first None marks the first free slot, and -1 means all eight are taken.
        var slot = Array.IndexOf(slots, None);
        if (slot < 0) return false;

        invitee.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            // The array is cloned so the component receives a new array and the one read earlier
            // is not changed in place.
            var copy = (uint[])item.TradeInvitationPlayerEntityIds.Clone();
            copy[slot] = inviter;
            item.TradeInvitationPlayerEntityIds = copy;
        });
        return true;
    }

    private static bool RemoveInvitation(Actor invitee, uint inviter)
    {
        if (!Invitations(invitee).Contains(inviter)) return false;

        invitee.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            // Removes the inviter and every None, then pads to eight, which moves later entries
            // forward: [A, B, None, C, None…] without B becomes [A, C, None…].
            var remaining = item.TradeInvitationPlayerEntityIds.Where(id => id != inviter && id != None).ToList();
            while (remaining.Count < 8) remaining.Add(None);
            item.TradeInvitationPlayerEntityIds = remaining.ToArray();
        });
        return true;
    }
}
