/*
 * Handles an actor's perk cards on the server: equipping, combining, scrapping and sharing cards,
 * rolling and opening card packs, level-up rewards, legendary cards paid for in perk coins,
 * SPECIAL point changes, and a command that equips the Hacker cards. Client requests arrive as
 * network messages. Most handlers change the actor's card dictionaries and attach or detach the
 * perk that the card's rank selects through PerkHandler. They then send the whole card inventory
 * back with SetPerkCards or, for legendary cards, one LegendaryPerkCardRequest per card. Babylon
 * worlds keep separate card and pack collections and save them after a sync. Other world types use
 * PerkCardsInventory and PerkCardPacks. The pack form and the legendary card list are cached on
 * the instance after their first successful lookup.
 */
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Generic;

namespace Server76.Logic.World.Helpers
{
    public class PerkCardHandler
    {
        private readonly WorldStateService worldStateService;

        public PerkCardHandler(WorldStateService worldState) => worldStateService = worldState;

        /// <summary>
        /// The client's switch for ignoring perk card requirements. The server checks no card
        /// requirements of its own, so the request is only logged.
        /// </summary>
        public void TogglePerkCardReqs(AccountSession session, BaseGameNetworkMessage message)
        {
            // Any other message type is ignored without logging.
            if (message is not TogglePerkCardReqsMsg msg) return;
            Logging.Write(LogLevel.Debug, "Perk card requirements {0} requested by {1}",
                msg.m_ignoreReqs ? "ignored" : "enforced",
                session?.ActiveActor != null ? TypeHelpers.ToHex(session.ActiveActor.EntityId) : "no actor");
        }

        /// <summary>
        /// Maps the client's SPECIAL index (0 to 6) to the actor value the SPECIAL handlers change.
        /// An index outside this table makes SPECIALLevelUp and SpecialRespec return without
        /// changing anything.
        /// </summary>
        private readonly Dictionary<byte, uint> SPECIALLookup = new Dictionary<byte, uint>
        {
            [0] = 0x2C2,    // 706 - Strength
            [1] = 0x2C3,    // 707 - Perception
            [2] = 0x2C4,    // 708 - Endurance
            [3] = 0x2C5,    // 709 - Charisma
            [4] = 0x2C6,    // 710 - Intelligence
            [5] = 0x2C7,    // 711 - Agility
            [6] = 0x2C8     // 712 - Luck
        };

        // The three Adventure Hacker cards, in hack-tier order.
        internal static readonly uint[] HackingCards = new uint[] { 0x287C5C, 0x356A1C, 0x356A1D };

        /// <summary>
        /// A DFOB form whose Object field names the pack PPAK, read by GetAdventurePackFormId.
        /// </summary>
        private const uint AdventurePackRewardDefaultObject = 4004619; // TEMP_PerkPackReward_DO
        /// <summary>
        /// Cache for the resolved pack form. 0 means not resolved yet, so the lookup runs again on
        /// each call until it succeeds.
        /// </summary>
        private uint adventurePackFormId = 0;

        /// <summary>
        /// Currency charged for legendary rank-ups and slot changes, and paid out when non-Babylon
        /// cards are scrapped.
        /// </summary>
        private const uint PerkCoinCurrency = 5951814;  // perk coin currency

        /// <summary>
        /// DFOB form pointing to the curve whose Y values are the levels at which legendary slots
        /// unlock.
        /// </summary>
        private const uint LegendaryPerkSlotCurveDefaultObject = 5990305;
        /// <summary>
        /// DFOB form pointing to the curve that maps a legendary card's current rank (X) to its
        /// rank-up cost (Y).
        /// </summary>
        private const uint LegendaryPerkRankUpCurveDefaultObject = 6058410;
        /// <summary>
        /// Charged for unslotting a legendary card, and also for slotting into a slot another card
        /// already holds.
        /// </summary>
        internal const uint LegendaryPerkUnequipCost = 1;

        /// <summary>
        /// Validates the tier, makes the inventory hold exactly `tier` equipped Hacker cards, and
        /// then brings the actor's perks in line. The first `tier` cards get their rank-1 perk and
        /// the rest lose it. Example: tier 2 applies the perks of cards 0 and 1 and removes the
        /// perk of card 2 if the actor has it. The inventory is then resent in full.
        /// </summary>
        public string SetHackingTier(AccountSession session, int tier)
        {
            // The valid range is 0 to HackingCards.Length inclusive, so 0 unequips all three cards
            // and 3 equips all of them.
            if (tier < 0 || tier > HackingCards.Length)
                return $"Hacking tier must be a whole number from 0 to {HackingCards.Length}.";
            if (worldStateService.WorldType == WorldTypes.Babylon)
                return "sethacking equips Adventure Hacker cards; use it in an Adventure world.";

            var actor = session.ActiveActor;
            // All three records are loaded before anything changes, so a missing record aborts the
            // command with the inventory and perks untouched.
            var cards = HackingCards.Select(form => worldStateService.DataService.Get<PCRD>(form)).ToArray();
            if (cards.Any(record => record?.Perks == null || record.Perks.Count == 0))
                return "Cannot equip Hacker cards: a required PCRD record is missing.";

            // These indexes are only used when ConfigureHackingCards has to create a missing card.
            var indexes = HackingCards.Select(form => worldStateService.DataService.GetPCRDIndex(form)).ToArray();
            ConfigureHackingCards(actor.PerkCardsInventory, indexes, tier);
            for (var i = 0; i < cards.Length; i++)
            {
                var perk = RankEntry(cards[i], PerkCardRank.Rank1);
                // Uses the female perk only for a female actor whose entry has a nonzero female
                // perk; otherwise the male perk. ApplyPerkCards uses the same rule.
                var perkFormId = actor.CharGen.IsFemale && perk.Femaleperk != 0 ? perk.Femaleperk : perk.Maleperk;
                var perkIndex = worldStateService.DataService.GetPERKIndex(perkFormId, worldStateService.WorldType);
                // Membership in ActorPerkIndexes shows the perk is already on the actor. Checking
                // it prevents applying the perk twice or removing a perk that is absent.
                var permanent = actor.ActorPerkIndexes.Contains(perkIndex);
                if (i < tier && !permanent)
                    worldStateService.PerkHandler.ApplyPerk(actor, perkFormId, false);
                else if (i >= tier && permanent)
                    worldStateService.PerkHandler.RemovePerk(actor, perkFormId, false);
            }
            // Stores the chosen tier in this actor value alongside the equipped cards.
            actor.SetActorValue(3500564, tier);
            actor.ApplyPerks();
            // Leaves openedPackDataChanged false so no pack reveal is sent with this sync.
            SetPerkCards(session, openedPackDataChanged: false);
            return $"Hacking tier set to {tier}; {tier} Hacker card(s) equipped and synchronized. Close and reopen the terminal.";
        }

        /// <summary>
        /// For each Hacker card, picks one copy (the equipped copy first, otherwise the first copy
        /// found) and creates a rank-1 copy under a new handle if the card is needed and absent. It
        /// then marks that copy Equipped when the card's position is below the tier, and marks
        /// every other copy Inventory. Example: with tier 1 and an equipped copy of the second
        /// card, the first card is created or equipped, and the second is moved to Inventory and
        /// unshared.
        /// </summary>
        internal static void ConfigureHackingCards(Dictionary<ushort, PerkCard> inventory, uint[] indexes, int tier)
        {
            // Both checks throw before the inventory is touched, so bad arguments leave it
            // unchanged.
            if (tier < 0 || tier > HackingCards.Length) throw new ArgumentOutOfRangeException(nameof(tier));
            if (indexes == null || indexes.Length != HackingCards.Length)
                throw new ArgumentException("All three Hacker card indices are required.", nameof(indexes));

            // Counts the cards that must be created, so the handle check below can reject the call
            // before any card is added.
            var missing = HackingCards.Take(tier).Count(form => !inventory.Values.Any(card => card.PerkCardFormID == form));
            // The next handle is one past the largest key, or 1 for an empty inventory. It is an
            // int here, so the check below can see values past ushort.MaxValue. Example: a largest
            // key of 65534 with 2 cards missing gives 65535 + 2 - 1 = 65536, so the method throws.
            var nextHandle = inventory.Count == 0 ? 1 : inventory.Keys.Max() + 1;
            if (missing > 0 && nextHandle + missing - 1 > ushort.MaxValue)
                throw new InvalidOperationException("No free perk-card handles remain.");

            for (var index = 0; index < HackingCards.Length; index++)
            {
                var matches = inventory.Values.Where(card => card.PerkCardFormID == HackingCards[index]).ToList();
                // Preferring the equipped copy keeps the card the player already had slotted
                // rather than swapping it for another copy.
                var card = matches.FirstOrDefault(card => card.State == PerkCardState.Equipped) ?? matches.FirstOrDefault();
                if (card == null && index < tier)
                {
                    card = new PerkCard { PerkCardFormID = HackingCards[index], PerkCardIndex = indexes[index], Rank = PerkCardRank.Rank1 };
                    // The post-increment gives each card created in this loop its own consecutive
                    // handle. The earlier range check keeps the ushort cast in range.
                    inventory.Add((ushort)nextHandle++, card);
                    // Adding the new card to matches lets the loop below set its state along with
                    // the existing copies.
                    matches.Add(card);
                }
                foreach (var match in matches)
                {
                    match.State = index < tier && ReferenceEquals(match, card) ? PerkCardState.Equipped : PerkCardState.Inventory;
                    // Only an equipped card may stay shared, so every copy that ends up in
                    // Inventory loses the flag.
                    if (match.State != PerkCardState.Equipped) match.Shared = false;
                }
            }
        }

        // PCRD.Perks is indexed by rank; records with fewer entries use the last available one.
        internal static ESM.Signatures.PCRD.PerksStruct RankEntry(ESM.Signatures.PCRD card, PerkCardRank rank)
        {
            // Returns null when the record or its perk list is missing. Callers that compare
            // entries against this result then match nothing.
            if (card?.Perks == null || card.Perks.Count == 0) return null;
            // Clamps the rank to the last entry. Example: a record with 2 perk entries, asked for
            // a rank whose value is 2, returns entry 1.
            return card.Perks[Math.Min((int)rank, card.Perks.Count - 1)];
        }

        /// <summary>
        /// Returns one past the highest existing handle, so freed handles in gaps are not reused.
        /// Example: keys {1, 4} give 5, and an empty or null inventory gives 1.
        /// </summary>
        public static ushort NextPerkCardHandle(Dictionary<ushort, PerkCard> inventory)
            => (ushort)(inventory == null || inventory.Count == 0 ? 1 : inventory.Keys.Max() + 1);

        // Resolves the pack form from its default object once and caches it.
        public uint GetAdventurePackFormId()
        {
            // A zero result is not cached, so a failed lookup is retried and logged again on the
            // next call.
            if (adventurePackFormId != 0) return adventurePackFormId;

            var rewardDO = worldStateService.DataService.Get<DFOB>(AdventurePackRewardDefaultObject);
            // A missing DFOB record and a record whose Object is 0 both leave the form at 0.
            adventurePackFormId = rewardDO?.Object ?? 0;

            if (adventurePackFormId == 0)
                Logging.Write(LogLevel.Error, "TEMP_PerkPackReward_DO (DFOB {0}) did not resolve to a PPAK — perk card packs unavailable",
                    TypeHelpers.ToHex(AdventurePackRewardDefaultObject));
            return adventurePackFormId;
        }

        // Whether the current level-up ticket is a perk-pack reward: every second level from 4 to 10, then every fifth.
        public static bool ShouldGrantLevelUpPack(int level)
        {
            // Example: levels 4, 6, 8 and 10 return true and level 5 returns false. Above 10,
            // levels 15 and 20 return true and level 12 returns false.
            if (level < 4) return false;
            return level <= 10 ? level % 2 == 0 : level % 5 == 0;
        }

        // Hands the player a copy of the perk card pack.
        public void GrantLevelUpPack(AccountSession session)
        {
            // Grants nothing, silently, when the pack form could not be resolved or the session
            // has no active actor.
            var packFormId = GetAdventurePackFormId();
            if (packFormId == 0 || session?.ActiveActor == null) return;

            // Adds one pack to the actor's item inventory with the quest-reward transfer reason.
            // The pack is opened later through RequestOpenPerkCardPack.
            worldStateService.Inventories.AddItem(session.ActiveActor.EntityId, packFormId, 1, -2, true, ItemTransferReason.Quest_GiveReward,
                false, false, null, false, true, false, false, false, false);
            Logging.Write(LogLevel.Debug, "Granted perk card pack {0} to {1} (level {2})",
                TypeHelpers.ToHex(packFormId), TypeHelpers.ToHex(session.ActiveActor.EntityId), session.PlayerSession.Level);
        }

        // A curve missing from the curve cache makes rarity rolls fall back to Common.
        private CurveTable GetCurve(uint curvFormId)
        {
            // A form id of 0 returns null without logging. GetCurveFromDefaultObject passes 0
            // through to here only when its DFOB is missing.
            if (curvFormId == 0) return null;
            var curve = worldStateService.FetchCurveTable(curvFormId);
            // A cached table counts only if its point list is loaded.
            if (curve?.curve != null) return curve;

            var curveRecord = worldStateService.DataService.Get<CURV>(curvFormId);
            // Only used in the log message, to name the file the missing curve would come from.
            // The JSON path is preferred over the curve path.
            var curvePath = curveRecord?.Jsonfilepath ?? curveRecord?.Curvefilepath;
            Logging.Write(LogLevel.Error, "Perk pack curve {0} ({1}) is not in the curve cache - rarity rolls fall back to Common.",
                TypeHelpers.ToHex(curvFormId), curvePath ?? "no file");
            return null;
        }

        /// <summary>
        /// Rolls one card for each entry in the pack's roll-chance list and returns each card twice
        /// over: as a new rank-1 PerkCard in Inventory state, and as the pack-reveal entry sent to
        /// the client. The method does not change the actor's inventory, and the caller assigns
        /// handles. The list is empty when the pack record or either of its lists cannot be loaded,
        /// and it can be shorter than the roll list when a table yields no candidate.
        /// </summary>
        public List<(PerkCard card, PerkCardNetworkData.BGSPackCardData packCard)> OpenAdventurePack(AccountSession session)
        {
            var result = new List<(PerkCard card, PerkCardNetworkData.BGSPackCardData packCard)>();
            var actor = session.ActiveActor;

            var packFormId = GetAdventurePackFormId();
            var packRecord = worldStateService.DataService.Get<PPAK>(packFormId);
            // Both lists stay null when the pack record is missing, so the single check below
            // covers that case too.
            var rollChances = packRecord == null ? null : worldStateService.DataService.Get<FLST>(packRecord.Rollchances);
            var rarityTables = packRecord == null ? null : worldStateService.DataService.Get<FLST>(packRecord.Raritytables);
            if (rollChances?.Formids == null || rollChances.Formids.Count == 0 ||
                rarityTables?.Formids == null || rarityTables.Formids.Count == 0)
            {
                Logging.Write(LogLevel.Error, "PPAK {0} missing roll chances or rarity tables — cannot open pack", TypeHelpers.ToHex(packFormId));
                return result;
            }

            // Each rarity table becomes a list of PCRD form ids. A missing FLST becomes an empty
            // list instead of being dropped, so list positions still line up with the curve's
            // table indexes.
            var tierLists = rarityTables.Formids.Select(f => worldStateService.DataService.Get<FLST>(f)?.Formids ?? new List<uint>()).ToList();

            var player = Actor.NormalizePlayerLevel(session.PlayerSession.Level);
            var cardLevelOffset = GetCurve(packRecord.Leveloffsets);

            // The highest card level allowed is the player's level plus the offset curve's value
            // at that level, truncated to int. With no curve the offset is 0. Example: level 20
            // with a curve point of 5 allows cards up to level 25.
            var maxCardLevel = player + (int)(cardLevelOffset?.GetCurvePointForLevel(player) ?? 0);
            // Taken once before rolling, so cards drawn earlier in this pack do not count as
            // owned. The notDrawn filter below handles those.
            var owned = new HashSet<uint>(actor.PerkCardsInventory.Values.Select(c => c.PerkCardFormID));

            // Each roll-chance entry is itself a curve form, read as cumulative thresholds indexed
            // by table.
            foreach (var archetype in rollChances.Formids)
            {
                var archetypeCurve = GetCurve(archetype);
                // When the archetype curve is unavailable, the top table is used.
                var tier = tierLists.Count - 1;  // no curve → top table
                if (archetypeCurve != null)
                {
                    // Picks the first table whose threshold at X = i is above the roll. Example:
                    // thresholds 0.6, 0.9 and 1.0 with a roll of 0.75 select table 1. If no
                    // threshold is above the roll, the default top table stays.
                    var roll = MersenneRandom.RandomDouble();
                    for (var i = 0; i < tierLists.Count; i++)
                    {
                        if (roll < archetypeCurve.GetCurvePointForLevel(i)) { tier = i; break; }
                    }
                }

                // Form ids whose PCRD record cannot be loaded are dropped.
                var candidates = tierLists[tier]
                    .Select(f => worldStateService.DataService.Get<PCRD>(f))
                    .Where(c => c != null)
                    .ToList();

                // Prefer cards the player's level allows, then cards not yet owned,
                // then cards not already drawn from this pack.
                var eligible = candidates.Where(c => c.Data?.Minlevel <= maxCardLevel).ToList();
                // Each filter is applied only if it leaves at least one card, so every preference
                // gives way rather than emptying the pool. A card with no Data fails the level
                // comparison and is left out whenever some card passes.
                if (eligible.Count > 0) candidates = eligible;

                var needsRank = candidates.Where(c => !owned.Contains(c.FormID)).ToList();
                if (needsRank.Count > 0) candidates = needsRank;

                var notDrawn = candidates.Where(c => !result.Any(r => r.card.PerkCardFormID == c.FormID)).ToList();
                if (notDrawn.Count > 0) candidates = notDrawn;

                // Happens only when the chosen table has no loadable record. No card is produced
                // for this roll.
                if (candidates.Count == 0)
                    continue;

                // Picks one of the remaining candidates by index using MersenneRandom.
                var card = candidates[MersenneRandom.Random(0, candidates.Count)];
                var index = worldStateService.DataService.GetPCRDIndex(card.FormID);
                // Both halves carry the same PCRD index, so the revealed card and the inventory
                // card refer to the same record.
                result.Add((new PerkCard
                {
                    PerkCardFormID = card.FormID,
                    PerkCardIndex = index,
                    Rank = PerkCardRank.Rank1,
                    Foil = false,
                    Shared = false,
                    State = PerkCardState.Inventory
                }, new PerkCardNetworkData.BGSPackCardData
                {
                    PerkCardIndex = index,
                    Rank = 0,
                    Foil = false,
                    DuplicateOverseerXP = 0,
                    OverseerTickets = 0
                }));
                Logging.Write(LogLevel.Debug, "Pack roll for {0}: table {1}, card {2} <{3}>",
                    TypeHelpers.ToHex(actor.EntityId), tier, TypeHelpers.ToHex(card.FormID), card.EditorId);
            }

            return result;
        }

        /// <summary>
        /// Applies to the session's active actor with the perk-component flag at its default of
        /// true.
        /// </summary>
        public void ApplyPerkCards(AccountSession session, uint perkcard, PerkCardRank cardRank) => ApplyPerkCards(session.ActiveActor, perkcard, cardRank);

        /// <summary>
        /// Outside Babylon, only the perk entry RankEntry picks for the card's rank is applied. In
        /// Babylon, the first entry with a nonzero perk form is applied whatever the rank. Either
        /// way, at most one perk is applied per call, and an unknown card does nothing.
        /// RemovePerkCards follows the same selection, so the same rank must be passed to it to
        /// detach the perk this attached.
        /// </summary>
        public void ApplyPerkCards(Actor actor, uint perkcard, PerkCardRank cardRank = PerkCardRank.Rank1, bool applyperkcomponent = true)
        {
            var record = worldStateService.DataService.Get<PCRD>(perkcard);
            if (record != null && record.Perks != null)
            {
                foreach (var perk in record.Perks)
                {
                    uint perkFormId = 0;
                    if (worldStateService.WorldType != WorldTypes.Babylon)
                    {
                        // Compares entries against the one RankEntry picks, so only that rank's
                        // entry passes.
                        if (perk != RankEntry(record, cardRank)) continue;
                        perkFormId = actor.CharGen.IsFemale && perk.Femaleperk != 0 ? perk.Femaleperk : perk.Maleperk;
                    }
                    else
                    {
                        if (actor.CharGen.IsFemale && perk.Femaleperk != 0)
                            perkFormId = perk.Femaleperk;
                        else
                            perkFormId = perk.Maleperk;
                    }

                    if (perkFormId != 0)
                    {
                        worldStateService.PerkHandler.ApplyPerk(actor, perkFormId, applyperkcomponent);
                        // Stopping after the first perk means one card contributes one perk.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Removes from the session's active actor with the perk-component flag at its default of
        /// true.
        /// </summary>
        public void RemovePerkCards(AccountSession session, uint perkcard, PerkCardRank cardRank) => RemovePerkCards(session.ActiveActor, perkcard, cardRank);

        /// <summary>
        /// Mirrors ApplyPerkCards entry for entry. Removing with a different rank than the one
        /// applied targets a different perk entry.
        /// </summary>
        public void RemovePerkCards(Actor actor, uint perkcard, PerkCardRank cardRank = PerkCardRank.Rank1, bool applyperkcomponent = true)
        {
            var record = worldStateService.DataService.Get<PCRD>(perkcard);
            if (record == null || record.Perks == null) return;

            foreach (var perk in record.Perks)
            {
                uint perkFormId = 0;
                if (worldStateService.WorldType != WorldTypes.Babylon)
                {
                    // Only the entry for the given rank is considered.
                    if (perk != RankEntry(record, cardRank)) continue;
                    perkFormId = actor.CharGen.IsFemale && perk.Femaleperk != 0 ? perk.Femaleperk : perk.Maleperk;
                }
                else
                {
                    if (actor.CharGen.IsFemale && perk.Femaleperk != 0)
                        perkFormId = perk.Femaleperk;
                    else
                        perkFormId = perk.Maleperk;
                }

                if (perkFormId != 0)
                {
                    worldStateService.PerkHandler.RemovePerk(actor, perkFormId, applyperkcomponent);
                    // Removes at most one perk per call, matching ApplyPerkCards.
                    return;
                }
            }
        }

        // Applies the perks of every equipped card.
        public void ApplyPerkCardEffects(AccountSession session)
        {
            // Reapplies the perks of equipped cards from the inventory belonging to the world
            // type. Each perk is applied with the component flag off, and ApplyPerks runs once at
            // the end. Legendary cards are handled separately by ApplyLegendaryPerkEffects.
            if (worldStateService.WorldType == WorldTypes.Babylon)
            {
                foreach (var card in session.ActiveActor.BabylonPerkCardsInventory)
                    if (card.Value.State == PerkCardState.Equipped)
                        worldStateService.perkCardHandler.ApplyPerkCards(session.ActiveActor, card.Value.PerkCardFormID, card.Value.Rank, false);
                session.ActiveActor.ApplyPerks();
                return;
            }
            foreach (var card in session.ActiveActor.PerkCardsInventory)
            {
                if (card.Value.State == PerkCardState.Equipped)
                {
                    worldStateService.perkCardHandler.ApplyPerkCards(session.ActiveActor, card.Value.PerkCardFormID, card.Value.Rank, false);
                }
            }
            session.ActiveActor.ApplyPerks();
        }

        /// <summary>
        /// Sends the entire card inventory and the actor's pack list to the client in one
        /// PerkCardChanges large-data transfer. clearInventory defaults to true, so the client
        /// replaces what it holds. openedPackDataChanged tells the client whether the pack list is
        /// a fresh reveal. In Babylon worlds the state is saved afterwards.
        /// </summary>
        public void SetPerkCards(AccountSession session, bool clearInventory = true, bool openedPackDataChanged = false)
        {
            var actor = session.ActiveActor;
            Dictionary<ushort, PerkCard> PerkCardsInventory = new Dictionary<ushort, PerkCard>();
            List<PerkCardNetworkData.BGSPackCardData> PerkCardPacks = new List<PerkCardNetworkData.BGSPackCardData>();

            // Chooses which inventory and pack list to serialize. The locals refer to the actor's
            // own collections, not copies made here.
            if (worldStateService.WorldType == WorldTypes.Babylon)
            {
                PerkCardsInventory = session.ActiveActor.BabylonPerkCardsInventory; // this world type has its own inventory
                PerkCardPacks = session.ActiveActor.BabylonPerkCardPacks;
            }
            else
            {
                PerkCardsInventory = session.ActiveActor.PerkCardsInventory;
                PerkCardPacks = session.ActiveActor.PerkCardPacks;
            }

            var PerkCards = new List<PerkCardNetworkData.PerkCardNetworkDataInventoryItem>();
            // Each entry carries its dictionary key as the handle the client uses in later
            // requests.
            foreach (var card in PerkCardsInventory)
            {
                PerkCards.Add(new PerkCardNetworkData.PerkCardNetworkDataInventoryItem
                {
                    PerkCardState = (byte)card.Value.State,
                    Foil = card.Value.Foil,
                    Handle = card.Key,
                    PerkCardIndex = card.Value.PerkCardIndex,
                    Rank = (byte)card.Value.Rank
                });
            }

            // The message is built through MessageTransformer and handed to the queue for this
            // session.
            worldStateService.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.PerkCardChanges;
                item.DataStream = new LargeDataPerkCardChanges
                {
                    Data = new PerkCardNetworkData
                    {
                        ClearInventory = clearInventory,
                        InventoryCount = (ushort)PerkCards.Count(),
                        InventoryList = PerkCards,
                        SharedPerkCardHandle = PerkCardsInventory.Where(b => b.Value.Shared).FirstOrDefault().Key,
                        OpenedCardPackData = PerkCardPacks,
                        OpenedCardPackDataChanged = openedPackDataChanged,
                        OpenedCardPackDataCount = (ushort)PerkCardPacks.Count(),
                    }
                };
            }));

            // Only Babylon state is saved here; other world types are not saved by this method.
            if (worldStateService.WorldType == WorldTypes.Babylon)
                worldStateService.SaveService.SaveBabylonState(session);


        }

        // Cached list of the shipping legendary cards.
        private List<PCRD> legendaryCards;

        public IReadOnlyList<PCRD> GetLegendaryPerkCards()
        {
            if (legendaryCards != null) return legendaryCards;

            // Ordering by FormID makes the list, and so the order of SyncLegendaryPerks messages,
            // the same on every call.
            legendaryCards = DataService.GetAll<PCRD>()
                .Where(IsShippingLegendaryCard)
                .OrderBy(card => card.FormID)
                .ToList();
            Logging.Write(LogLevel.Info, "Legendary perks: {0} cards ({1})",
                legendaryCards.Count, string.Join(", ", legendaryCards.Select(card => card.EditorId)));
            return legendaryCards;
        }

        /// <summary>
        /// A card qualifies if its lowest flag bit is set, it has at least one perk entry, and its
        /// EditorId does not start with "zzz" in any case. A null EditorId is treated as empty, so
        /// it passes the name check.
        /// </summary>
        internal static bool IsShippingLegendaryCard(PCRD card)
            => card != null && (card.Flags & 1) != 0 && card.Perks?.Count > 0 &&
               !(card.EditorId ?? "").StartsWith("zzz", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A linear scan of the cached list.
        /// </summary>
        public bool IsLegendaryPerkCard(uint formId) => GetLegendaryPerkCards().Any(card => card.FormID == formId);

        /// <summary>
        /// Fallback unlock levels, one per slot, used when the slot curve is unavailable or empty.
        /// </summary>
        private static readonly int[] DefaultLegendarySlotLevels = { 50, 75, 100, 150, 200, 300 };
        /// <summary>
        /// Fallback costs indexed by current rank. Ranks beyond the table pay the last entry.
        /// </summary>
        private static readonly uint[] DefaultLegendaryRankUpCosts = { 50u, 100u, 150u };

        // Each slot unlocks at a level from the slot curve, or from the default levels without one.
        public int GetLegendarySlotCount(int level)
        {
            // Curve points are sorted by X and their Y values are used as unlock levels. Example
            // with the defaults: level 120 reaches 50, 75 and 100, so it has 3 slots. Level 49 has
            // none.
            var slotCurve = GetCurveFromDefaultObject(LegendaryPerkSlotCurveDefaultObject);
            var unlockLevels = slotCurve?.curve?.Count > 0
                ? slotCurve.curve.OrderBy(point => point.X).Select(point => (int)point.Y).ToArray()
                : DefaultLegendarySlotLevels;
            return CountUnlockedSlots(unlockLevels, level);
        }

        /// <summary>
        /// Counts the levels at or below the player's level. The list does not need to be sorted.
        /// </summary>
        internal static int CountUnlockedSlots(IEnumerable<int> unlockLevels, int level) => unlockLevels.Count(required => level >= required);

        // Rank-up cost from the rank-up curve, or from the default costs without one.
        public uint GetLegendaryRankUpCost(int currentRank)
        {
            // Looks for the curve point whose X, truncated to int, equals the current rank.
            var curve = GetCurveFromDefaultObject(LegendaryPerkRankUpCurveDefaultObject)
                ?.curve?.FirstOrDefault(point => (int)point.X == currentRank);
            // A negative Y gives a cost of 0, and fractions are truncated.
            if (curve != null) return (uint)Math.Max(0f, curve.Y);
            // Example with the defaults: rank 1 costs 100, and rank 5 or rank -1 costs the last
            // entry, 150.
            return currentRank < 0 || currentRank >= DefaultLegendaryRankUpCosts.Length
                ? DefaultLegendaryRankUpCosts[^1] : DefaultLegendaryRankUpCosts[currentRank];
        }

        private CurveTable GetCurveFromDefaultObject(uint defaultObject)
        {
            // A missing DFOB or an Object of 0 returns null; otherwise GetCurve resolves the form
            // and logs if the curve is not cached.
            var curveForm = DataService.Get<DFOB>(defaultObject)?.Object ?? 0;
            return curveForm == 0 ? null : GetCurve(curveForm);
        }

        // Re-sends every legendary card with its saved rank/slot.
        public void SyncLegendaryPerks(AccountSession session)
        {
            // Updates the slot count first, so cards in slots that are no longer unlocked are
            // unslotted before the list goes out. Then sends every legendary card, with rank 0 and
            // slot 0 for cards the actor has no saved state for. The method does not apply perks.
            var actor = session?.ActiveActor;
            if (actor == null || WorldType == WorldTypes.Babylon) return;
            UpdateLegendarySlotCount(session);

            foreach (var card in GetLegendaryPerkCards())
            {
                actor.LegendaryPerkCards.TryGetValue(card.FormID, out var state);
                SendLegendaryPerkCard(session, card.FormID, state != null ? state.Rank : (byte)0, state != null ? state.Slot : (byte)0);
            }
        }

        // Updates the unlocked slot count; cards in slots that are no longer unlocked are unslotted.
        public bool UpdateLegendarySlotCount(AccountSession session)
        {
            var actor = session?.ActiveActor;
            if (actor == null || WorldType == WorldTypes.Babylon) return false;
            // The count is capped at 255 so it fits the byte field of the component.
            var slots = Math.Min(byte.MaxValue, GetLegendarySlotCount(Actor.NormalizePlayerLevel(session.PlayerSession.Level)));

            var grew = false;
            // grew is true only when the new count is greater than the count stored in the
            // component.
            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item => { grew = slots > item.LegendaryPerkCardSlotCount; item.LegendaryPerkCardSlotCount = (byte)slots; });
            // Slot numbers start at 1 and 0 means unslotted, so a card is out of range when its
            // slot exceeds the count. Example: a drop from 3 slots to 2 unslots the card in slot
            // 3.
            foreach (var state in actor.LegendaryPerkCards.Values.Where(state => state.Slot > slots).ToList())
            {
                // Detaches the perk at the card's saved rank, matching the rank it was applied
                // with.
                RemovePerkCards(actor, state.PerkCardFormID, (PerkCardRank)state.Rank);
                state.Slot = 0;
                SendLegendaryPerkCard(session, state.PerkCardFormID, state.Rank, 0);
            }
            return grew;
        }

        // Applies the perks of slotted legendary cards.
        public void ApplyLegendaryPerkEffects(Actor actor)
        {
            // Applies perks only for slotted cards that are still in the legendary list, with the
            // component flag off. The method does not call ApplyPerks itself.
            if (actor == null || WorldType == WorldTypes.Babylon) return;
            foreach (var state in actor.LegendaryPerkCards.Values.Where(s => s.Slot > 0))
                if (IsLegendaryPerkCard(state.PerkCardFormID))
                    ApplyPerkCards(actor, state.PerkCardFormID, (PerkCardRank)state.Rank, false);
        }

        // Sends a legendary card's rank and slot (slot 0 when unslotted) to the client.
        private void SendLegendaryPerkCard(AccountSession session, uint cardFormId, byte rank, byte slot)
        {
            // The client identifies cards by PCRD index, so that index goes into the message's
            // PerkCardFormID field.
            var index = DataService.GetPCRDIndex(cardFormId);
            QueueService.Queue(session, MessageTransformer.New<LegendaryPerkCardRequest>(
                item => { item.Rank = rank; item.PerkCardFormID = index; item.EquipIndex = slot; }));
        }

        // Client request: rank up and slot changes are paid in perk coins and checked on the
        // server; a rejected request resends the card's current state.
        public void RequestLegendaryPerkCard(AccountSession session, LegendaryPerkCardRequest msg)
        {
            // Resolves the card, then lets ResolveLegendaryRequest decide the outcome from current
            // state, coins, unlocked slots and any card occupying the target slot. After that it
            // charges the cost, unslots a displaced card, moves the perk to the new rank or slot,
            // stores the state and echoes the result to the client.
            var actor = session?.ActiveActor;
            if (actor == null || WorldType == WorldTypes.Babylon) return;
            var legendaryCards = GetLegendaryPerkCards();
            // The client sends a PCRD index. An index out of range becomes form 0, which matches
            // no legendary card.
            var cardFormId = SafePCRDForm(msg.PerkCardFormID);
            var card = legendaryCards.FirstOrDefault(c => c.FormID == cardFormId);
            Logging.Write(LogLevel.Debug, "Legendary perk request from {0}: card {1} <{2}> rank {3} slot {4}",
                TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(cardFormId), card?.EditorId, msg.Rank, msg.EquipIndex);
            if (card == null)
            {
                Logging.Write(LogLevel.Error, "Legendary perk request for non-legendary card index {0}", msg.PerkCardFormID);
                // This rejection returns without sending any card state back.
                return;
            }
            if (!actor.LegendaryPerkCards.TryGetValue(cardFormId, out var state))
                state = new LegendaryPerkCard { PerkCardFormID = cardFormId };

            var inventory = Inventories.GetInventory(actor.EntityId, false);
            var coins = 0u;
            // Coins stay 0 when the actor has no currency dictionary or no perk-coin entry, which
            // fails any paid request.
            Inventories.GetCurrencies(actor.EntityId, true)?.TryGetValue(PerkCoinCurrency, out coins);
            var slotCount = GetLegendarySlotCount(Actor.NormalizePlayerLevel(session.PlayerSession.Level));
            // Another card that already holds the requested slot. Requesting slot 0 never finds
            // one, because unslotted cards are skipped.
            var occupant = actor.LegendaryPerkCards.Values.FirstOrDefault(other => other.PerkCardFormID != cardFormId && other.Slot != 0 && other.Slot == msg.EquipIndex);
            // The top rank is the last perk entry's index; the shipping-card filter guarantees at
            // least one entry.
            var result = ResolveLegendaryRequest(state, msg.Rank, msg.EquipIndex, card.Perks.Count - 1, slotCount, coins,
                GetLegendaryRankUpCost(state.Rank), occupant);
            if (result.Error != null)
            {
                Logging.Write(LogLevel.Debug, "Rejecting legendary perk request for {0}: {1}", TypeHelpers.ToHex(actor.EntityId), result.Error);
                // Resending the unchanged state makes the client undo its local change.
                SendLegendaryPerkCard(session, cardFormId, state.Rank, state.Slot);
                return;
            }
            // The cost is taken as a negative currency change.
            if (result.Cost > 0) inventory?.ModifyCurrency(session, PerkCoinCurrency, -(int)result.Cost);
            if (result.Displaced != null)
            {
                // The displaced card's perk is removed at its own rank before it loses its slot.
                RemovePerkCards(actor, result.Displaced.PerkCardFormID, (PerkCardRank)result.Displaced.Rank);
                result.Displaced.Slot = 0;
                SendLegendaryPerkCard(session, result.Displaced.PerkCardFormID, result.Displaced.Rank, 0);
            }
            // Detach the perk before a rank change would strand the old PERK on the actor.
            if (state.Slot != 0) RemovePerkCards(actor, cardFormId, (PerkCardRank)state.Rank);
            state.Rank = result.Rank;
            state.Slot = result.Slot;
            // Reattaches at the new rank, or at the same rank in a new slot. A card that was just
            // unslotted gets nothing.
            if (state.Slot != 0) ApplyPerkCards(actor, cardFormId, (PerkCardRank)state.Rank);
            // Stores the state, which adds it for a card that had no saved state before.
            actor.LegendaryPerkCards[cardFormId] = state;
            // One ApplyPerks commits the removals and applications above.
            actor.ApplyPerks();
            SendLegendaryPerkCard(session, cardFormId, state.Rank, state.Slot);
            if (result.RankedUp) ChallengeManager?.RecordStat(actor, "Perk Cards Ranked", 1, ChallengeTarget.Form(cardFormId));
            if (result.Slotted) ChallengeManager?.RecordStat(actor, "Perks Equipped", 1, ChallengeTarget.Form(cardFormId));
        }

        private uint SafePCRDForm(uint index)
        {
            // An index out of range maps to form 0 instead of throwing to the message handler.
            try { return DataService.GetPCRDForm(index); }
            catch (ArgumentOutOfRangeException) { return 0; }
        }

        // Outcome of a legendary card request: one rank up (exactly current+1, at the rank-up
        // cost) OR one slot change (unslotting and replacing a slotted card cost a coin).
        internal sealed class LegendaryRequestOutcome
        {
            /// <summary>
            /// Null on success; otherwise the reason for the rejection, used only for logging.
            /// </summary>
            public string Error;
            /// <summary>
            /// The card's resulting rank and slot. Both start at the current values and stay there
            /// on failure.
            /// </summary>
            public byte Rank, Slot;
            public uint Cost;
            public bool RankedUp, Slotted;
            /// <summary>
            /// The card that held the target slot, which the caller must unslot.
            /// </summary>
            public LegendaryPerkCard Displaced;
        }

        /// <summary>
        /// Pure decision with no side effects; the caller applies the outcome. A rank change takes
        /// precedence, and the requested slot is ignored when the ranks differ. Example: rank 0
        /// with 60 coins and a cost of 50, asked for rank 1, gives Rank 1 and Cost 50. Asked for
        /// rank 2 instead, it fails.
        /// </summary>
        internal static LegendaryRequestOutcome ResolveLegendaryRequest(LegendaryPerkCard state,
            byte requestedRank, byte requestedSlot, int maxRank, int slotCount, uint perkCoins,
            uint rankUpCost, LegendaryPerkCard occupant)
        {
            var result = new LegendaryRequestOutcome { Rank = state.Rank, Slot = state.Slot };
            if (requestedRank != state.Rank)
            {
                if (requestedRank != state.Rank + 1) return Fail(result, $"rank {requestedRank} is not current rank {state.Rank} + 1");
                // maxRank is the top index, so a card at rank maxRank cannot rank up further.
                if (state.Rank >= maxRank) return Fail(result, $"already at top rank {state.Rank}");
                if (perkCoins < rankUpCost) return Fail(result, $"rank up costs {rankUpCost} perk coins, has {perkCoins}");
                result.Rank = requestedRank;
                result.Cost = rankUpCost;
                result.RankedUp = true;
                return result;
            }
            // Same rank and same slot is a successful no-op with Cost 0.
            if (requestedSlot == state.Slot) return result;
            if (requestedSlot == 0)
            {
                if (perkCoins < LegendaryPerkUnequipCost) return Fail(result, $"unslotting costs {LegendaryPerkUnequipCost} perk coins, has {perkCoins}");
                result.Slot = 0;
                result.Cost = LegendaryPerkUnequipCost;
                return result;
            }
            // Slots are numbered from 1, so slot n is open when n is no more than the unlocked
            // count.
            if (requestedSlot > slotCount) return Fail(result, $"slot {requestedSlot} is locked ({slotCount} unlocked)");
            // Taking an occupied slot costs the unequip fee, and the occupant is unslotted rather
            // than swapped into this card's old slot.
            var cost = occupant != null ? LegendaryPerkUnequipCost : 0u;
            if (perkCoins < cost) return Fail(result, $"replacing the slotted card costs {cost} perk coins, has {perkCoins}");
            result.Slot = requestedSlot;
            result.Cost = cost;
            result.Displaced = occupant;
            // Slotted counts only a move from unslotted to a slot; moving between slots does not
            // count.
            result.Slotted = state.Slot == 0;
            return result;
        }

        /// <summary>
        /// Rank and Slot keep the current values, so the caller can resend them to restore the
        /// client's state.
        /// </summary>
        private static LegendaryRequestOutcome Fail(LegendaryRequestOutcome result, string error)
        {
            result.Error = error;
            return result;
        }

        // Convenience properties
        private ESMDataService DataService => worldStateService.DataService;
        /// <summary>
        /// Shortcuts to the services held by worldStateService, read on each use.
        /// </summary>
        private NetworkQueueManager QueueService => worldStateService.QueueService;
        private InventorySystem Inventories => worldStateService.Inventories;
        private ObjectManager ObjectManager => worldStateService.ObjectManager;
        private ActorManager ActorManager => worldStateService.ActorManager;
        private QuestManager QuestManager => worldStateService.QuestManager;
        private ChallengeManager ChallengeManager => worldStateService.ChallengeManager;
        private PerkHandler PerkHandler => worldStateService.PerkHandler;
        private ESMService ESM => worldStateService.ESM;
        private WorldTypes WorldType => worldStateService.WorldType;
        private SaveStateService SaveService => worldStateService.SaveService;
        /// <summary>
        /// Resolves to this instance, so calls made through it run on the same handler.
        /// </summary>
        private PerkCardHandler perkCardHandler => this;


        /// <summary>
        /// Processes one change batch in a fixed order: combines first, then equip states for every
        /// card that was not combined, then scraps. It then sends the full inventory with
        /// ClearInventory set. Combined cards skip the equip pass, so the state they had during the
        /// combine stays. A scrapped card has its perk removed before its coins are paid.
        /// </summary>
        public void RequestPerkCardChanges(AccountSession session, RequestPerkCardChangesMsg msg)
        {
            Logging.Write(LogLevel.Debug, $"Request perk card changes {msg.ToString()}");
            // These initial allocations are replaced by the actor's own collections just below.
            Dictionary<ushort, PerkCard> PerkCardsInventory = new Dictionary<ushort, PerkCard>();
            List<PerkCardNetworkData.BGSPackCardData> PerkCardPacks = new List<PerkCardNetworkData.BGSPackCardData>();

            if (WorldType == WorldTypes.Babylon)
            {
                PerkCardsInventory = session.ActiveActor.BabylonPerkCardsInventory; // this world type has its own inventory
                PerkCardPacks = session.ActiveActor.BabylonPerkCardPacks;
            }
            else
            {
                PerkCardsInventory = session.ActiveActor.PerkCardsInventory;
                PerkCardPacks = session.ActiveActor.PerkCardPacks;
            }

            var combinedCardHandles = CombinePerkCards(session, PerkCardsInventory, msg.PerkCardToCombine);

            foreach (var card in PerkCardsInventory)
            {
                // Handles that were just ranked up keep the equip state CombinePerkCards left them
                // in.
                if (combinedCardHandles.Contains(card.Key)) continue;

                var oldState = card.Value.State == PerkCardState.Equipped;
                // The message lists every card that should be equipped. Any card not listed goes
                // to Inventory.
                var newState = msg.PerkCardList.Contains(card.Key);
                card.Value.State = newState ? PerkCardState.Equipped : PerkCardState.Inventory;

                // Perks change only on a transition, so cards that were already equipped are not
                // applied again.
                if (newState && !oldState)
                {
                    // Equip
                    perkCardHandler.ApplyPerkCards(session, card.Value.PerkCardFormID, card.Value.Rank);
                    ChallengeManager?.RecordStat(session.ActiveActor, "Perks Equipped", 1, ChallengeTarget.Form(card.Value.PerkCardFormID));
                }
                else if (!newState && oldState)
                {
                    // Unequip
                    perkCardHandler.RemovePerkCards(session, card.Value.PerkCardFormID, card.Value.Rank);
                }

                Logging.Write(LogLevel.Debug, $"Actor {TypeHelpers.ToHex(session.ActiveActor.EntityId)} Perk Card Inventory - Handle:{card.Key}, CardForm:{card.Value.PerkCardFormID.ToString()},State:{card.Value.State},Rank:{card.Value.Rank},Shared:{card.Value.Shared}");
            }
            
            foreach (var cardHandle in msg.PerkCardToScrap)
            {
                // Handles not in the inventory, including ones removed by an earlier combine, are
                // skipped.
                if (PerkCardsInventory.ContainsKey(cardHandle) == false) continue;

                // The removed card stays in the local variable, so its perk can still be detached
                // below.
                PerkCardsInventory.Remove(cardHandle, out var card);

                Logging.Write(LogLevel.Debug, $"Removing Perk Card {TypeHelpers.ToHex(session.ActiveActor.EntityId)} from {card.PerkCardFormID.ToString()}");
                if (card.State == PerkCardState.Equipped)
                    perkCardHandler.RemovePerkCards(session, card.PerkCardFormID, card.Rank);

                if (WorldType != WorldTypes.Babylon)
                {
                    // Example: scrapping a Rank2 card pays 4 coins. Ranks outside these three pay
                    // nothing.
                    switch (card.Rank)
                    {
                        case PerkCardRank.Rank1:
                            Inventories.AddCurrency(session.ActiveActor.EntityId, PerkCoinCurrency, 2);
                            break;
                        case PerkCardRank.Rank2:
                            Inventories.AddCurrency(session.ActiveActor.EntityId, PerkCoinCurrency, 4);
                            break;
                        case PerkCardRank.Rank3:
                            Inventories.AddCurrency(session.ActiveActor.EntityId, PerkCoinCurrency, 6);
                            break;
                    }
                }
                else
                {
                    // This world type pays out its own currency.
                    Inventories.AddCurrency(session.ActiveActor.EntityId, 5602082, 50);
                }

            }

            // Builds the same snapshot SetPerkCards would send.
            var PerkCards = new List<PerkCardNetworkData.PerkCardNetworkDataInventoryItem>();
            foreach (var card in PerkCardsInventory)
            {
                PerkCards.Add(new PerkCardNetworkData.PerkCardNetworkDataInventoryItem
                {
                    PerkCardState = (byte)card.Value.State,
                    Foil = card.Value.Foil,
                    Handle = card.Key,
                    PerkCardIndex = card.Value.PerkCardIndex,
                    Rank = (byte)card.Value.Rank
                });
            }

            QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.PerkCardChanges;
                item.DataStream = new LargeDataPerkCardChanges
                {
                    Data = new PerkCardNetworkData
                    {
                        ClearInventory = true,
                        InventoryCount = (ushort)PerkCards.Count(),
                        InventoryList = PerkCards,
                        SharedPerkCardHandle = PerkCardsInventory.Where(b => b.Value.Shared).FirstOrDefault().Key,
                        OpenedCardPackData = PerkCardPacks,
                        OpenedCardPackDataChanged = false,
                        OpenedCardPackDataCount = (ushort)PerkCardPacks.Count(),
                    }
                };
            }));

            if (WorldType == WorldTypes.Babylon)
            {
                // PerkCardsInventory already refers to the actor's dictionary, so this assigns the
                // same object back. Babylon state is then saved.
                session.ActiveActor.BabylonPerkCardsInventory = PerkCardsInventory;
                SaveService.SaveBabylonState(session);
            }
            else
            {
                session.ActiveActor.PerkCardsInventory = PerkCardsInventory;
            }
        }

        // Merges pairs of the same card: the result is the higher rank + 1, capped at the
        // card's top rank. Returns the handles of the cards that were ranked up.
        private HashSet<ushort> CombinePerkCards(AccountSession session, Dictionary<ushort, PerkCard> inventory,
            List<Tuple<ushort, ushort>> combines)
        {
            var combined = new HashSet<ushort>();
            foreach (var combine in combines)
            {
                var (combinerHandle, combinedHandle) = (combine.Item1, combine.Item2);
                if (combinerHandle == combinedHandle || !inventory.TryGetValue(combinerHandle, out var combiner) || !inventory.TryGetValue(combinedHandle, out var combinedCard))
                {
                    Logging.Write(LogLevel.Debug, "Rejecting perk card combine for {0}: bad handles {1}/{2}",
                        TypeHelpers.ToHex(session.ActiveActor.EntityId), combinerHandle, combinedHandle);
                    continue;
                }
                if (combiner.PerkCardFormID != combinedCard.PerkCardFormID)
                {
                    Logging.Write(LogLevel.Debug, "Rejecting perk card combine for {0}: {1:X8} and {2:X8} are different cards",
                        TypeHelpers.ToHex(session.ActiveActor.EntityId), combiner.PerkCardFormID, combinedCard.PerkCardFormID);
                    continue;
                }
                var card = DataService.Get<PCRD>(combiner.PerkCardFormID);
                // Falls back to a top rank of 2 when the record or its perk list is missing.
                var maxRank = card?.Perks?.Count > 0 ? card.Perks.Count - 1 : 2;

                var newRank = Math.Max((int)combiner.Rank, (int)combinedCard.Rank) + 1;
                if ((int)combiner.Rank >= maxRank || (int)combinedCard.Rank >= maxRank || newRank > maxRank)
                {
                    Logging.Write(LogLevel.Debug, "Rejecting perk card combine for {0}: card {1:X8} ranks {2}+{3} exceed top rank {4}",
                        TypeHelpers.ToHex(session.ActiveActor.EntityId), combiner.PerkCardFormID,
                        (int)combiner.Rank + 1, (int)combinedCard.Rank + 1, maxRank + 1);
                    continue;
                }
                inventory.Remove(combinedHandle);
                // The consumed card's perk is detached at its own rank before it disappears.
                if (combinedCard.State == PerkCardState.Equipped) perkCardHandler.RemovePerkCards(session, combinedCard.PerkCardFormID, combinedCard.Rank);
                if (combinedCard.Shared) combiner.Shared = true;       // share flag survives the merge
                // The combiner's old perk must be removed before its rank changes. Removing
                // afterwards would select the new rank's entry and leave the old perk on the
                // actor.
                if (combiner.State == PerkCardState.Equipped) perkCardHandler.RemovePerkCards(session, combiner.PerkCardFormID, combiner.Rank);
                combiner.Rank = (PerkCardRank)newRank;
                combiner.Foil |= combinedCard.Foil;                    // the stacked copy's foil survives
                // Reattaches at the new rank only if the combiner is equipped.
                if (combiner.State == PerkCardState.Equipped) perkCardHandler.ApplyPerkCards(session, combiner.PerkCardFormID, combiner.Rank);
                combined.Add(combinerHandle);
                var cardTarget = ChallengeTarget.Form(combiner.PerkCardFormID);
                ChallengeManager?.RecordStat(session.ActiveActor, "Perk Cards Ranked", 1, cardTarget);
                // Counts a max-rank event when the new rank reaches the top index.
                if (newRank >= maxRank)
                    ChallengeManager?.RecordStat(session.ActiveActor, "Perks Max Ranked", 1, cardTarget);
            }
            return combined;
        }

        /// <summary>
        /// Clears the share flag on every card and then sets it on the requested handle. An unknown
        /// handle leaves no card shared. The inventory is resent either way.
        /// </summary>
        public void RequestSharePerkCard(AccountSession session, RequestSharePerkCardMsg msg)
        {
            Logging.Write(LogLevel.Debug, $" RequestSharePerkCardMsg {msg.ToString()}");

            foreach (var card in session.ActiveActor.PerkCardsInventory.Values)
                card.Shared = false;

            if (session.ActiveActor.PerkCardsInventory.TryGetValue(msg.perkCardToShare, out var selected))
                selected.Shared = true;

            perkCardHandler.SetPerkCards(session);
        }

        public void ForceGetPerkCardChangesFromServer(AccountSession session, ForceGetPerkCardChangesFromServerMsg msg)
        {
            // Resends the full inventory without changing anything.
            perkCardHandler.SetPerkCards(session);
        }

        /// <summary>
        /// Not available in Babylon worlds. Without a pack in the item inventory, the request is
        /// answered with a plain resync. One pack is removed before rolling.
        /// </summary>
        public void RequestOpenPerkCardPack(AccountSession session, RequestOpenPerkCardPackMsg msg)
        {
            if (WorldType == WorldTypes.Babylon) return;
            var actor = session.ActiveActor;
            var packFormId = perkCardHandler.GetAdventurePackFormId();
            var inventory = Inventories.GetInventory(actor.EntityId, false);
            if (packFormId == 0 || inventory == null || !inventory.HasItem(packFormId))
            {
                Logging.Write(LogLevel.Debug, "Actor {0} requested pack open without an unopened pack", TypeHelpers.ToHex(actor.EntityId));
                perkCardHandler.SetPerkCards(session);
                return;
            }
            Inventories.RemoveSome(actor.EntityId, packFormId, 1, false);

            var rolled = perkCardHandler.OpenAdventurePack(session);

            // Send the opened pack's cards, then clear them again
            actor.PerkCardPacks.AddRange(rolled.Select(r => r.packCard));
            perkCardHandler.SetPerkCards(session, openedPackDataChanged: true);
            // Clearing the list keeps the next sync from sending the reveal again.
            actor.PerkCardPacks.Clear();

            foreach (var card in rolled)
                actor.PerkCardsInventory.TryAdd(NextPerkCardHandle(actor.PerkCardsInventory), card.card);

            // Syncs the new cards into the inventory.
            perkCardHandler.SetPerkCards(session);
        }

        /// <summary>
        /// Adds a rank-1 card of the requested form only if the PCRD record exists and the
        /// component has a pending level-up reward, which it consumes. A form id of 0, or a
        /// rejection, just resends the inventory.
        /// </summary>
        public void RequestPerkCardRewards(AccountSession session, RequestPerkCardRewardMsg msg)
        {
            Logging.Write(LogLevel.Debug, $"RequestPerkCardRewardMsg {msg.ToString()}");
            var actor = session.ActiveActor;
            if (msg.perkCardFormID != 0)
            {
                var record = DataService.Get<PCRD>(msg.perkCardFormID);
                var rewardPending = false;
                if (record != null)
                {
                    actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                    {
                        if (item.PerkCardLevelUpRewards > 0)
                        {
                            item.PerkCardLevelUpRewards--;
                            // rewardPending is set only inside the component update, when a reward
                            // was taken.
                            rewardPending = true;
                        }
                    });
                }

                if (rewardPending)
                {
                    // Babylon worlds receive the card in their own inventory.
                    var inventory = WorldType == WorldTypes.Babylon ? actor.BabylonPerkCardsInventory : actor.PerkCardsInventory;
                    inventory.TryAdd(NextPerkCardHandle(inventory), new PerkCard
                    {
                        Foil = false,
                        Rank = PerkCardRank.Rank1,
                        PerkCardFormID = msg.perkCardFormID,
                        PerkCardIndex = DataService.GetPCRDIndex(msg.perkCardFormID),
                        Shared = false,
                        State = PerkCardState.Inventory
                    });
                }
                else
                {
                    Logging.Write(LogLevel.Debug, "Rejecting perk card reward for {0}: card {1} unknown or no reward pending",
                        TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(msg.perkCardFormID));
                }
            }

            perkCardHandler.SetPerkCards(session);
        }

        public void SPECIALLevelUp(AccountSession session, RequestSPECIALLevelUp msg)
        {
            Logging.Write(LogLevel.Debug, "Actor {0} requests SPECIAL levelup {1}", TypeHelpers.ToHex(session.ActiveActor.EntityId), msg.SPECIAL);

            // An index not in SPECIALLookup is ignored.
            if (SPECIALLookup.TryGetValue(msg.SPECIAL, out var actorvalue) == false)
                return;

            // Raises the stat by 1, capped at 15. Example: 15 stays 15. The same value is also
            // passed cast to short.
            var newvalue = Math.Min(session.ActiveActor.GetSPECIAL((SPECIAL)actorvalue) + 1f, 15f);
            session.ActiveActor.SetActorValue(actorvalue, newvalue, false, 0f, 0f, 0f, (short)newvalue);
            // Only the actor value mapped from index 0 refreshes carry weight.
            if (actorvalue == 706) session.ActiveActor.RefreshCarryWeight();
        }

        public void SpecialRespec(AccountSession session, RequestSPECIALPointRespec msg)
        {
            Logging.Write(LogLevel.Debug, "Player {2} Special Respec - Special to Add {0}, Special to Deduct {1}",
                msg.SPECIALToAdd, msg.SPECIALToDeduct, TypeHelpers.ToHex(session.ActiveActor.EntityId));

            // Both indexes must be known, the stat being raised must be below 15, and the stat
            // being lowered must be above 1. Otherwise the request is dropped.
            if (!SPECIALLookup.TryGetValue(msg.SPECIALToAdd, out var SPECIALValueToAdd) || !SPECIALLookup.TryGetValue(msg.SPECIALToDeduct, out var SPECIALValueToDeduct)
                || session.ActiveActor.GetSPECIAL((SPECIAL)SPECIALValueToAdd) >= 15f || session.ActiveActor.GetSPECIAL((SPECIAL)SPECIALValueToDeduct) <= 1f)
                return;

            {
                // The raise runs first, so when both indexes name the same stat, the lowering
                // below reads the raised value and the stat ends where it started.
                var newvalue = Math.Min(session.ActiveActor.GetSPECIAL((SPECIAL)SPECIALValueToAdd) + 1f, 15f);
                session.ActiveActor.SetActorValue(SPECIALValueToAdd, newvalue, false, 0f, 0f, 0f, (short)newvalue);
            }

            {
                // Lowers by 1 with a floor of 1, which the check above already guarantees.
                var newvalue = Math.Max(session.ActiveActor.GetSPECIAL((SPECIAL)SPECIALValueToDeduct) - 1f, 1f);
                session.ActiveActor.SetActorValue(SPECIALValueToDeduct, newvalue, false, 0f, 0f, 0f, (short)newvalue);
            }

            // Carry weight is refreshed if either side touches the actor value mapped from index
            // 0.
            if (SPECIALValueToAdd == 706 || SPECIALValueToDeduct == 706) session.ActiveActor.RefreshCarryWeight();
        }
    }
}
