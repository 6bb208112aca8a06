/*
 * Serves the season manifest and per-account season progression over HTTP routes. SeasonManifest
 * builds one entry per rank from 1 to Ranks. Each entry takes its reward from a settings override
 * first, then from SeasonRewardCatalog. Where the mod plugin is loaded, its claim form is remapped
 * to the client's runtime id, and its icon comes from a lazily built ENTM/CPRD image cache. The
 * progression routes resolve the account from the request token and load or create its
 * SeasonProgress, merging in claims already recorded by SeasonRewardService. They then report it,
 * step it one rank up or record a claim, and always answer with the same progression JSON.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// Season emulation: serves the season manifest with its rank rewards and keeps
    /// per-account rank progression and reward claims.
    /// </summary>
    internal class Seasons
    {
        #region Constants

        /// <summary>Number of ranks supported by our reward file.</summary>
        private const int Ranks = 99;

        /// <summary>Form id of the season's rank-up entitlement.</summary>
        private const string RankUpEntitlement = "005ADE65";

        /// <summary>Season 1 (TheLegendaryRun) scoreboard board-art glob.</summary>
        private const string BoardArtSeason1 = "005B0329";

        /// <summary>Season 2 (Armor Ace) scoreboard board-art glob.</summary>
        private const string BoardArtSeason2 = "005D22B0";

        /// <summary>Reward display form.</summary>
        private const string RewardDisplayForm = "005E4B67";

        #endregion

        private const int EntitlementTypeAccount = 0;

        #region Endpoints

        /// <summary>The season id, texts, board art and default icon of a season.</summary>
        private readonly struct SeasonInfo(string id, string name, string desc, string board, string icon)
        {
            /// <summary>
            /// Id fills the manifest's id and season_id, and the progression response's season_id
            /// and mid.
            /// </summary>
            public readonly string Id = id;
            public readonly string Name = name;
            public readonly string Description = desc;
            /// <summary>
            /// Sent as the manifest's assets_form_id.
            /// </summary>
            public readonly string BoardGlob = board;
            /// <summary>
            /// Used for any rank whose reward form has no cached image.
            /// </summary>
            public readonly string Icon = icon;
        }

        /// <summary>
        /// ProfileClient is checked before SeasonNumber. Only SeasonNumber 1 selects the
        /// first-season entry; every other value falls through to the Season 2 entry, which shares
        /// its board art and icon with the profile-client entry.
        /// </summary>
        private static SeasonInfo GetSeason()
        {
            // Profile client gets The Pitt (Season 10) manifest
            if (Settings.Instance.ProfileClient)
            {
                return new SeasonInfo("season10pitt", "The Pitt", "Season 10",
                    BoardArtSeason2, "SCORE_S2_Apparel_Outfit_RedViper.dds");
            }

            // Use server season number setting
            if (Settings.Instance.SeasonNumber == 1)
            {
                return new SeasonInfo("season01", "The Legendary Run", "Season 1",
                    BoardArtSeason1, "SCORE_S1_Photomode_Frame_Adventure.dds");
            }

            // Default to Season 2
            return new SeasonInfo("season02ace", "Armor Ace", "Season 2",
                BoardArtSeason2, "SCORE_S2_Apparel_Outfit_RedViper.dds");
        }

        /// <summary>
        /// The season manifest the game downloads.
        /// </summary>
        [Route("/gateway/bps/pub/seasons/manifests", "get")]
        public HTTPResponsePacket SeasonManifest(HTTPRequestPacket request)
        {
            // One timestamp feeds both the begin/end window and server_time, so they agree within
            // a response.
            int epoch = GetSecondsSinceEpoch();
            var season = GetSeason();
            var rewards = new List<object>();
            var categories = new List<object>();
            var currencies = new List<object>();
            var tierPoints = new List<object>();
            // Without an ESMService, modPlugin is null and clientOrder stays empty, so every rank
            // keeps its catalog display form.
            var server = ServiceHost.GetService<ESMService>(false, true);
            var modPlugin = server?.GetRuntimePluginOrder().FirstOrDefault(p => p.Name == "Server76Mods.esm");
            var clientOrder = modPlugin != null ? ScoreboardDisplayForms.ClientOrder(Settings.Instance.GameDirectory) : Array.Empty<string>();
            for (int rank = 1; rank <= Ranks; rank++)
            {
                // The definition id is the rank number itself. The claimable list ("rank-hex") and
                // NewlyClaimableRewards both assume this rank-to-id identity.
                int rewardDefinitionId = rank;
                var reward = ResolveReward(rank);
                string rewardName = reward.Name;
                // Read from the catalog even when ResolveReward used a settings override, so the
                // display form and qualifying entitlements stay catalog-driven.
                var configured = SeasonRewardCatalog.Get(Settings.Instance.SeasonNumber, rank);
                // X8 gives eight upper-case hex digits, for example 0x1A2B becomes "00001A2B".
                string canonical = configured.DisplayFormId.ToString("X8");

                // For season 2, rank 7 this asks for editor id "S76_Scoreboard_S2_Rank007" among
                // CPRD records. It yields 0 when the service or the record is missing.
                uint epic = ServiceHost.GetService<ESMService>(false, true)
                    ?.GetRawFormIdByEditorId($"S76_Scoreboard_S{Settings.Instance.SeasonNumber}_Rank{rank:000}", "CPRD") ?? 0;
                // Map the rank's claim form to the runtime id the running client assigned.
                if ((rank == 1 || configured.Entitlements.Length != 0) && epic != 0)
                {
                    // Remapping needs the plugin header's master list, so a plugin without a
                    // header keeps the catalog id.
                    var header = modPlugin?.Header;
                    if (header != null)
                    {
                        // A result of 0 means no runtime id could be derived, and canonical keeps
                        // its catalog value.
                        var runtime = ScoreboardDisplayForms.RuntimeId(epic, header.Masters, modPlugin!.Name, clientOrder);
                        if (runtime != 0)
                        {
                            canonical = runtime.ToString("X8");
                        }
                    }
                }

                // Configured entitlements win. Otherwise the resolved reward form alone qualifies,
                // so an unlock always lists at least one entitlement.
                string[] qualifying = configured.Entitlements.Length > 0
                    ? configured.Entitlements.Select(f => f.ToString("X8")).ToArray()
                    : new[] { reward.FormId };

                string icon = GetRewardImage(reward.FormId, season.Icon);
                // Perk rewards appear only in unlocks, as a currency with no entitlements. Every
                // other type also gets a reward_definitions category entry.
                if (reward.Type == SeasonRewardType.Perk)
                {
                    rewards.Add(new
                    {
                        id = rewardName,
                        level = rank,
                        icon = icon,
                        delta = 1,
                        type = 7,
                        free = true,
                        premium = false,
                        friendly_name = $"Rank {rank} Reward",
                        assets_form_id = canonical,
                        fo1_assets_form_id = canonical,
                        reference_id = rewardDefinitionId,
                        reference_name = rewardName,
                        fo1_exclusive = false,
                        entitlements = Array.Empty<object>(),
                        currencies = new object[]
                        {
                            new
                            {
                                // The currency carries the resolved reward form, not the remapped
                                // display form used by the unlock itself.
                                id = rewardName,
                                reference_name = rewardName,
                                quantity = reward.Quantity,
                                assets_form_id = reward.FormId,
                                fo1_exclusive = false
                            }
                        }
                    });
                }
                else
                {
                    // A category's id and reference_id are both the rank; fo1_assets_form_id is
                    // left empty here, unlike the unlock.
                    categories.Add(new
                    {
                        id = rewardDefinitionId,
                        icon = icon,
                        type = 0,
                        delta = 1,
                        free = true,
                        premium = false,
                        friendly_name = $"Rank {rank} Reward",
                        assets_form_id = canonical,
                        reference_id = rewardDefinitionId,
                        fo1_exclusive = false,
                        reference_name = rewardName,
                        fo1_assets_form_id = ""
                    });

                    // Each qualifying form becomes one entitlement entry sharing the reward's
                    // name, rank id and quantity.
                    rewards.Add(new
                    {
                        id = rewardName,
                        level = rank,
                        icon = icon,
                        delta = 1,
                        type = 7,
                        free = true,
                        premium = false,
                        friendly_name = $"Rank {rank} Reward",
                        assets_form_id = canonical,
                        fo1_assets_form_id = canonical,
                        reference_id = rewardDefinitionId,
                        reference_name = rewardName,
                        fo1_exclusive = false,
                        entitlements = qualifying.Select((form, index) => new
                        {
                            id = rewardName,
                            assets_form_id = form,
                            reference_id = rewardDefinitionId,
                            quantity = reward.Quantity,
                            fo1_exclusive = false
                        }).ToArray(),
                        currencies = Array.Empty<object>()
                    });
                }

                // Curve entries are zero-based. Rank 1 produces level 0 with the score needed to
                // reach rank 2, so the loop writes levels 0 to 98.
                tierPoints.Add(new
                {
                    level = rank - 1,
                    delta = SeasonRewardCatalog.ScoreToNextRank(rank)
                });
            }

            // Closes the curve at level 99 with delta 0, giving 100 entries in total.
            tierPoints.Add(new { level = Ranks, delta = 0 });

            var manifest = new[]
            {
                new
                {
                    // The window is rebuilt from the current time on each request, so the season
                    // started 5000 seconds ago and ends 999999 seconds from now.
                    begin = epoch - 5000,
                    end = epoch + 999999,
                    manifest = new
                    {
                        id = season.Id,
                        season_id = season.Id,
                        name = season.Name,
                        description = season.Description,
                        level_entitlement_id = 1,
                        level_entitlement_assets_form_id = RankUpEntitlement,
                        assets_form_id = season.BoardGlob,
                        reward_definitions = new { entitlements = categories, currencies = currencies },
                        unlocks = rewards,
                        xp_curve = tierPoints,
                        locale = "en"
                    }
                }
            };

            // A dictionary is used because "num-manifests" contains a hyphen and cannot be an
            // anonymous-type property name.
            string body = Json.Serialize(new Dictionary<string, object>
            {
                ["manifests"] = manifest,
                ["num-manifests"] = manifest.Length,
                ["server_time"] = epoch
            });

            return new HTTPResponsePacket { Response = body };
        }

        #endregion

        #region Progression API

        /// <summary>
        /// The reported rank: one below the stored level, clamped to 0..Ranks.
        /// </summary>
        internal static int ReportedLevel(SeasonProgress prog) => Math.Clamp(prog.Level - 1, 0, Ranks);

        /// <summary>
        /// The xp earned within the current rank; 0 past the last rank.
        /// </summary>
        internal static uint RankLocalXp(SeasonProgress prog)
        {
            // Level is clamped to 1..100. Level 100, one past the last rank, has no next rank and
            // reports 0.
            int level = Math.Clamp(prog.Level, 1, Ranks + 1);
            if (level > Ranks)
                return 0;
            // Example: if ScoreBeforeRank(3) were 200 and LevelXp 250, the result is 50. Max keeps
            // xp below the rank's threshold at 0 instead of a negative cast to uint.
            return (uint)Math.Max(0, prog.LevelXp - SeasonRewardCatalog.ScoreBeforeRank(level));
        }

        /// <summary>
        /// The rewards unlocked since the given count that are neither claimed nor perks.
        /// </summary>
        internal static List<EntitlementReward> NewlyClaimableRewards(SeasonProgress progress, int previouslyUnlocked)
        {
            // Example: previouslyUnlocked 3 and unlocked 5 yield ranks 4 and 5, minus claimed ones
            // and perks. Max avoids a negative count, which Enumerable.Range would reject if the
            // unlocked count dropped.
            int unlocked = SeasonRewardCatalog.UnlockedRewardCount(progress);
            var claimed = ParseClaimed(progress.ClaimedRewards);
            return Enumerable.Range(previouslyUnlocked + 1, Math.Max(0, unlocked - previouslyUnlocked))
                .Where(rank => !claimed.Contains(rank) && ResolveReward(rank).Type != SeasonRewardType.Perk)
                .Select(rank => new EntitlementReward
                {
                    LevelIndex = (uint)rank,
                    EntitlementID = (uint)rank
                })
                .ToList();
        }

        /// <summary>
        /// Reports the account's progression, or dispatches rank-up and claim requests.
        /// </summary>
        [Route("/gateway/bps/pub/seasons/progression", "get")]
        public HTTPResponsePacket SeasonProgression(HTTPRequestPacket request)
        {
            // Requests without a resolvable account fail before any dispatch or progress creation.
            if (ResolveAccountId(request) == 0)
                return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);

            // GET requests to the level or claim-reward paths act like the POST routes. The level
            // path is tested first.
            string url = request.Url ?? "";
            if (url.Contains("/progression/level"))
                return RankUp(request);
            if (url.Contains("/progression/claim-reward"))
                return ClaimReward(request);

            return BuildProgressionResponse(request);
        }

        [Route("/gateway/bps/pub/seasons/progression/level", "post")]
        public HTTPResponsePacket SeasonRankUp(HTTPRequestPacket request) => RankUp(request);

        [Route("/gateway/bps/pub/seasons/progression/claim-reward", "post")]
        public HTTPResponsePacket SeasonClaimReward(HTTPRequestPacket request) => ClaimReward(request);

        private HTTPResponsePacket RankUp(HTTPRequestPacket request)
        {
            uint accountId = ResolveAccountId(request);
            if (accountId == 0)
                return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);

            // Both scopes are disposed at method end by using, so the read, increment and save
            // happen inside them.
            using var ownership = MultiNode.SessionOwnership.EnterLocalMutation(accountId);
            using var transferScope = MultiNode.SeasonTransferState.Sync.EnterScope();
            var prog = GetProgress(accountId, Settings.Instance.SeasonNumber);

            // Step one rank up, keeping the xp earned within the current rank.
            if (prog.Level <= Ranks)
            {
                // Example: at Level 3 with 50 local xp, Level becomes 4 and LevelXp becomes
                // ScoreBeforeRank(4)+50, so progress within a rank carries over.
                long localXp = RankLocalXp(prog);
                prog.Level++;
                prog.LevelXp = SeasonRewardCatalog.ScoreBeforeRank(prog.Level) + localXp;
                SaveProgress(prog);
                Logging.Write(LogLevel.Message, "Season: account {0} unlocked rank {1}", accountId, prog.Level);
            }

            // At the cap (Level above Ranks) nothing changes, but the current progression is still
            // returned.
            return BuildProgressionResponse(request, prog);
        }

        private HTTPResponsePacket ClaimReward(HTTPRequestPacket request)
        {
            uint accountId = ResolveAccountId(request);
            if (accountId == 0)
                return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);

            using var transferScope = MultiNode.SeasonTransferState.Sync.EnterScope();
            var prog = GetProgress(accountId, Settings.Instance.SeasonNumber);

            // A missing or unparsable rank comes back as -1 and fails the range check below.
            int rank = ParseClaimRank(request);
            // Only ranks from 1 up to the unlocked count can be claimed.
            if (accountId != 0 && rank >= 1 && rank <= SeasonRewardCatalog.UnlockedRewardCount(prog))
            {
                var claimed = ParseClaimed(prog.ClaimedRewards);
                // Add returns false for an already claimed rank, so a repeat claim grants nothing
                // and just returns the progression.
                if (claimed.Add(rank))
                {
                    // Uses the same token that ResolveAccountId accepted. A session without a
                    // player session passes id 0 to Claim.
                    var session = ServiceHost.GetService<AccountService>(true, false).GetSessionByToken(SeasonRequestAuth.Token(request.Headers));
                    SeasonRewardService.Claim(ServiceHost.GetService<PlayerDataService>(true, false), accountId, Settings.Instance.SeasonNumber, rank, SeasonRewardCatalog.UnlockedRewardCount(prog), session.PlayerSession?.Id ?? 0);
                    // Stored sorted, for example {5, 2} becomes "2,5".
                    prog.ClaimedRewards = string.Join(",", claimed.OrderBy(r => r));
                    SaveProgress(prog);
                    // Runs after the save so that deliveries see the updated progress.
                    SeasonRewardService.EnsureDeliveries(accountId);
                    MtxConsumables.DeliverIfInWorld(session);
                    Logging.Write(LogLevel.Message, "Season: account {0} claimed rank {1}", accountId, rank);
                }
            }

            return BuildProgressionResponse(request, prog);
        }

        /// <summary>
        /// When no progress is passed in, it is loaded for the request's account. level_xp and
        /// level are written both at the top level and inside progression.
        /// </summary>
        private HTTPResponsePacket BuildProgressionResponse(HTTPRequestPacket request, SeasonProgress? prog = null)
        {
            int epoch = GetSecondsSinceEpoch();
            var season = GetSeason();
            if (prog == null)
                prog = GetProgress(ResolveAccountId(request), Settings.Instance.SeasonNumber);

            // The unlocked count bounds the claimable list, while reported is the stored level
            // minus one.
            int unlocked = SeasonRewardCatalog.UnlockedRewardCount(prog);
            int reported = ReportedLevel(prog);
            long rankLocalXp = RankLocalXp(prog);

            string body = Json.Serialize(new
            {
                season_id = season.Id,
                level_xp = rankLocalXp,
                claimable_rewards = BuildClaimableRewards(unlocked, prog.ClaimedRewards),
                mapping_id = 0,
                error_code = 0,
                server_time = epoch,
                mid = season.Id,
                progression = new { character_id = "1", world_type = 0, level = reported, level_xp = rankLocalXp },
                character_id = "1",
                world_type = 0,
                level = reported
            });

            return new HTTPResponsePacket { Response = body };
        }

        /// <summary>
        /// Returns 0 for a missing token, a missing AccountService, an unknown session or a session
        /// without AccountInfo. Callers treat 0 as "no account".
        /// </summary>
        private static uint ResolveAccountId(HTTPRequestPacket request)
        {
            string? token = SeasonRequestAuth.Token(request.Headers);
            if (!string.IsNullOrEmpty(token) && ServiceHost.GetService<AccountService>(false, true)?.GetSessionByToken(token) is { AccountInfo: { } info })
                return info.Id;

            // No account found for the request.
            return 0;
        }

        /// <summary>
        /// Without PlayerDataService this returns an unsaved record with only its ids set, skipping
        /// normalization and claim merging.
        /// </summary>
        private static SeasonProgress GetProgress(uint accountId, int seasonNumber)
        {
            using var transferScope = MultiNode.SeasonTransferState.Sync.EnterScope();
            var service = ServiceHost.GetService<PlayerDataService>(false, true);
            if (service == null)
                return new SeasonProgress { AccountId = accountId, SeasonNumber = seasonNumber };

            var prog = service.QueryOne<SeasonProgress>(x => x.AccountId == accountId && x.SeasonNumber == seasonNumber);
            if (prog == null)
            {
                // A first visit creates and stores rank 1 with no xp and no claims.
                prog = new SeasonProgress { AccountId = accountId, SeasonNumber = seasonNumber, Level = 1, LevelXp = 0, ClaimedRewards = "" };
                service.Add(prog);
            }

            SeasonRewardCatalog.NormalizeProgress(prog);
            var claimed = ParseClaimed(prog.ClaimedRewards);
            // Claims recorded by SeasonRewardService for this season are merged in, so the CSV
            // never lists fewer ranks than the service holds.
            foreach (var claim in SeasonRewardService.Claims(accountId).Where(c => c.SeasonNumber == seasonNumber))
                claimed.Add(claim.Rank);
            prog.ClaimedRewards = string.Join(",", claimed.OrderBy(r => r));
            // Every load writes the normalized, merged record back.
            service.Update(prog);
            return prog;
        }

        /// <summary>
        /// Without PlayerDataService the save is silently skipped.
        /// </summary>
        private static void SaveProgress(SeasonProgress prog) => ServiceHost.GetService<PlayerDataService>(false, true)?.Update(prog);

        /// <summary>
        /// Tolerant parse: " 3, x,5,," gives {3, 5}; blank or null input gives an empty set.
        /// </summary>
        private static HashSet<int> ParseClaimed(string? csv)
        {
            var set = new HashSet<int>();
            if (!string.IsNullOrWhiteSpace(csv))
                foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(part.Trim(), out int v))
                        set.Add(v);
            return set;
        }

        /// <summary>
        /// The claimed rank, read from the reward_id parameter or from the body.
        /// </summary>
        private static int ParseClaimRank(HTTPRequestPacket request)
        {
            string? value = null;

            // The reward_id query parameter takes precedence over the body.
            if (request.Parameters != null)
                request.Parameters.TryGetValue("reward_id", out value);

            if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(request.Body))
            {
                // Matches both "reward_id": "12" and "reward_id": 12, since the opening quote is
                // optional.
                var match = System.Text.RegularExpressions.Regex.Match(request.Body, @"""reward_id""\s*:\s*""?([0-9]+)");
                if (match.Success)
                    value = match.Groups[1].Value;
            }

            if (string.IsNullOrEmpty(value))
                return -1;

            // Only leading digits count, so a claimable id such as "4-00000004" yields rank 4.
            // Overflowing digits fail TryParse and give -1.
            var lead = System.Text.RegularExpressions.Regex.Match(value, @"^\d+");
            return lead.Success && int.TryParse(lead.Value, out int rank) ? rank : -1;
        }

        #endregion

        #region Server-configurable rewards & per-form render overrides

        private readonly struct ResolvedReward(SeasonRewardType type, string formId, string name, int quantity)
        {
            public readonly SeasonRewardType Type = type;
            public readonly string FormId = formId;
            public readonly string Name = name;
            public readonly int Quantity = quantity;
        }

        /// <summary>
        /// The reward of a rank: a per-season/rank override from Settings.SeasonRewards,
        /// else the catalog's reward for the rank.
        /// </summary>
        private static ResolvedReward ResolveReward(int rank)
        {
            // Find returns the first entry for the rank, with SeasonNumber 0 matching any season,
            // so list order decides between a wildcard and a season-specific entry.
            var overrides = Settings.Instance?.SeasonRewards;
            if (overrides != null)
            {
                var entry = overrides.Find(r => r.Rank == rank &&
                    (r.SeasonNumber == 0 || r.SeasonNumber == Settings.Instance.SeasonNumber));
                // If that first match has a blank FormId, the catalog is used even when a later
                // entry has a form.
                if (entry != null && !string.IsNullOrWhiteSpace(entry.FormId))
                {
                    // Defaults: name "SCORE_Rank_12" for rank 12, and quantity 1 for zero or
                    // negative values.
                    string name = string.IsNullOrWhiteSpace(entry.Name) ? $"SCORE_Rank_{rank}" : entry.Name!;
                    int quantity = entry.Quantity <= 0 ? 1 : entry.Quantity;
                    return new ResolvedReward(entry.Type, NormalizeFormId(entry.FormId), name, quantity);
                }
            }

            var reward = SeasonRewardCatalog.Get(Settings.Instance.SeasonNumber, rank);
            // Catalog rewards are always Item type with quantity 1.
            return new ResolvedReward(SeasonRewardType.Item, reward.PrimaryFormId.ToString("X8"), reward.Name, 1);
        }

        /// <summary>The reward form's icon (ENTM preview image or CPRD DNAM). Falls back to the given constant.</summary>
        private static string GetRewardImage(string formId, string fallback)
        {
            var cache = EnsureIconCache();
            if (cache != null)
            {
                var fid = NormalizeFormId(formId);
                // Unparsable ids, uncached forms and blank images all fall back.
                if (uint.TryParse(fid, NumberStyles.HexNumber, null, out uint form)
                    && cache.TryGetValue(form, out string? img)
                    && !string.IsNullOrWhiteSpace(img))
                    return img;
            }
            return fallback;
        }

        /// <summary>Returns true if this form is a CPRD claim definition (vs an item).</summary>
        private static bool IsCprd(string formId)
        {
            EnsureIconCache();
            var fid = NormalizeFormId(formId);
            return uint.TryParse(fid, NumberStyles.HexNumber, null, out uint form) && cprdForms != null && cprdForms.Contains(form);
        }

        /// <summary>
        /// Built once and kept for the process lifetime. It stays null while ESMDataService is
        /// unavailable, so each call retries until the service appears.
        /// </summary>
        private static Dictionary<uint, string>? iconCache;
        private static HashSet<uint>? cprdForms;

        private static Dictionary<uint, string>? EnsureIconCache()
        {
            if (iconCache != null) return iconCache;
            var db = ServiceHost.GetService<ESMDataService>(false, true);
            if (db == null) return null;
            var map = new Dictionary<uint, string>();
            var cprds = new HashSet<uint>();
            foreach (var e in db.Query<ENTM>(x => x.Signature == "ENTM"))
                if (!string.IsNullOrWhiteSpace(e.Storefrontpreviewimage))
                    map[e.FormID] = e.Storefrontpreviewimage!;
            // CPRD images are written after ENTM ones, so a CPRD DNAM replaces an ENTM preview for
            // the same form id.
            foreach (var c in db.Query<CPRD>(x => x.Signature == "CPRD"))
            {
                cprds.Add(c.FormID);
                if (!string.IsNullOrWhiteSpace(c.Dnam))
                    map[c.FormID] = c.Dnam!;
            }
            // cprdForms is assigned before iconCache, so a non-null iconCache means the CPRD set
            // is also filled.
            cprdForms = cprds;
            iconCache = map;
            return iconCache;
        }

        private static string NormalizeFormId(string formId)
        {
            string v = formId.Trim();
            // The prefix is stripped because HexNumber parsing does not accept "0x".
            if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                v = v.Substring(2);
            // "0x1a2b" becomes "00001A2B". Non-hex input is returned trimmed but otherwise
            // unchanged.
            return uint.TryParse(v, NumberStyles.HexNumber, null, out uint form)
                ? form.ToString("X8")
                : v;
        }

        #endregion

        /// <summary>
        /// Example: level 3 with claimed "2" gives ["1-00000001", "3-00000003"], the rank followed
        /// by its eight-digit hex form.
        /// </summary>
        private static List<string> BuildClaimableRewards(int level, string? claimedCsv)
        {
            var claimed = ParseClaimed(claimedCsv);
            var list = new List<string>();
            for (int rank = 1; rank <= level; rank++)
                if (!claimed.Contains(rank))
                    list.Add($"{rank}-{rank:X8}");
            return list;
        }

        /// <summary>
        /// Whole seconds since the Unix epoch, truncated to int.
        /// </summary>
        private static int GetSecondsSinceEpoch() => (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
    }
}
