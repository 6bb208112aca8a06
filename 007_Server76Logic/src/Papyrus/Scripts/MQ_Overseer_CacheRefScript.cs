/*
 * When a player opens or activates an overseer cache, reads the container's "CacheQuest" property,
 * puts a matching holotape in the cache for that player if they carry none, and then starts the
 * cache quest unless it is already completed or active. Both Run and OnContainerOpening route to
 * OpenCache, which calls StockCacheForFirstOpen before the quest checks. The holotape is found by
 * ResolveHolotapeForCache. It strips a prefix from the quest's editor ID, splits the rest into a
 * code and words, and scores the overseer quest's holotape properties by shared words. It returns
 * a form ID only when exactly one property has the best score.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using static Server76.Logic.World.Managers.StoryManager;
using Newtonsoft.Json;

using System.Text.RegularExpressions;
using ESMProcessor = Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.Papyrus.Scripts
{
    // Creatures/MQ_Overseer_CacheRefScript.pex, 21
    public class MQ_Overseer_CacheRefScript : ScriptBase
    {
        /// <summary>
        /// Quest editor IDs must start with this, compared case-insensitively; the text after it is
        /// split into a cache code and cache words.
        /// </summary>
        private const string CacheQuestPrefix = "MQ_Overseer_CacheQuest_";
        /// <summary>
        /// Holotape property names must start with this; the rest, including the trailing
        /// "Holotape", is the suffix that is matched against the cache code and words.
        /// </summary>
        private const string HolotapePrefix = "MQ_Overseer_";

        public override void Init()
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            OpenCache(session, tesObject);
        }

        public override void OnContainerOpening(AccountSession session, TesObject container)
        {
            OpenCache(session, container);
        }

        /// <summary>
        /// Quits silently when there is no active actor, the property is zero, or the story tellers
        /// cannot resolve the quest.
        /// </summary>
        private void OpenCache(AccountSession session, TesObject? tesObject)
        {
            var actor = session?.ActiveActor;
            var cacheQuestFormId = GetObjectProperty("CacheQuest");
            if (actor == null
                || cacheQuestFormId == 0
                || !worldStateService.StoryTellers.TryResolveQuest(cacheQuestFormId, out var cacheQuest))
            {
                return;
            }

            // Prefers the raw ESM record and falls back to the data service; either may yield
            // null, which later steps tolerate.
            var cacheQuestData = worldStateService.ESM?.GetRawTyped<QUST>(cacheQuestFormId, "QUST")
                ?? worldStateService.DataService.Get<QUST>(cacheQuestFormId);
            // Stocking runs before the completed or active check, so a player who already finished
            // the quest still gets a missing tape.
            StockCacheForFirstOpen(actor, tesObject, cacheQuestData);
            if (actor.completedQuestIndexes.Contains((uint)cacheQuest)
                || worldStateService.StoryTellers.Get(actor.EntityId, cacheQuest)?.Active == true)
            {
                return;
            }

            // Stage choice: the first stage flagged StageCompletesQuestIfZeroUpdates, else the
            // lowest StageIndex, else 10. For example, unflagged stages 30 and 20 give 20; no
            // stage data gives 10.
            var stage = cacheQuestData?.Stages?.FirstOrDefault(stage =>
                stage.Flags.HasFlag(Server76.Common.Common.StageIndexFlags.StageCompletesQuestIfZeroUpdates))?.StageIndex
                ?? cacheQuestData?.Stages?.OrderBy(stage => stage.StageIndex).FirstOrDefault()?.StageIndex
                ?? 10;

            Logging.Write(
                LogLevel.Always,
                "MQ_Overseer_CacheRefScript: player {0} activated cache {1}; starting {2} at stage {3}",
                new object[] {
                    TypeHelpers.ToHex(actor.EntityId),
                    tesObject != null ? TypeHelpers.ToHex(tesObject.originalFormID) : null,
                    cacheQuest,
                    stage
                });

            // With no container, both reference IDs are sent as 0.
            worldStateService.StoryTellers.StartQuest(
                session,
                cacheQuest,
                stage,
                new StoryManagerEventData
                {
                    actor = actor,
                    subjectRefId = tesObject?.originalFormID ?? 0u,
                    objectRefID1 = tesObject?.EntityId ?? 0u
                });
        }

        /// <summary>
        /// Needs the actor, the container and the quest record; a missing one means nothing is
        /// added.
        /// </summary>
        private void StockCacheForFirstOpen(Actor actor, TesObject? cache, QUST? cacheQuest)
        {
            if (actor == null || cache == null || cacheQuest == null)
            {
                return;
            }

            // Loads the overseer quest with this fixed form ID, raw ESM first and then the data
            // service, as OpenCache does.
            var overseer = worldStateService.ESM?.GetRawTyped<QUST>(0x004E49D9, "QUST")
                ?? worldStateService.DataService.Get<QUST>(0x004E49D9);
            var holotapeFormId = ResolveHolotapeForCache(cacheQuest, overseer);
            // An unresolved tape (0), or the same item already in the actor's inventory, stops
            // stocking.
            if (holotapeFormId == 0 || actor.Inventory.GetItem(holotapeFormId) != null)
            {
                return;
            }

            // One copy is added to this container, keyed to this actor, rather than to the shared
            // container contents.
            worldStateService.Inventories.AddOwnerScopedContainerItem(cache.EntityId, actor, holotapeFormId, 1);
            Logging.Write(
                LogLevel.Always,
                "MQ_Overseer_CacheRefScript: stocked owner-scoped cache {0} with tape {1} for player {2}",
                [TypeHelpers.ToHex(cache.EntityId), TypeHelpers.ToHex(holotapeFormId), TypeHelpers.ToHex(actor.EntityId)]);
        }

        /// <summary>
        /// Trace: quest "MQ_Overseer_CacheQuest_X1_RedBarn" gives code "X1" and words {Red, Barn}.
        /// Property "MQ_Overseer_X1RedBarnHolotape" has suffix "X1RedBarnHolotape", which starts
        /// with "X1"; its words X, 1, Red, Barn, Holotape score 2, because only Red and Barn are
        /// cache words. Returns 0 on any mismatch or tie.
        /// </summary>
        public static uint ResolveHolotapeForCache(QUST? cacheQuest, QUST? overseer)
        {
            var cacheEditorId = (cacheQuest as ESMProcessor.TESForm)?.EditorId;
            if (string.IsNullOrWhiteSpace(cacheEditorId)
                || !cacheEditorId.StartsWith(CacheQuestPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            var cacheName = cacheEditorId[CacheQuestPrefix.Length..];
            var firstSeparator = cacheName.IndexOf('_');
            // Rejects a name with no underscore (-1), a leading underscore (0), or an underscore
            // as its last character, so both code and words are non-empty.
            if (firstSeparator <= 0 || firstSeparator == cacheName.Length - 1)
            {
                return 0;
            }

            var cacheCode = cacheName[..firstSeparator];
            // A case-insensitive set, so repeated words count once toward a score.
            var cacheWords = Words(cacheName[(firstSeparator + 1)..])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Only the first script whose name contains "MQ_OverseerPlayerScript" is searched. Its
            // Object properties with a nonzero form ID and a name of the form prefix…Holotape are
            // kept, then narrowed by a case-insensitive prefix match on the code. The name sort
            // only fixes the order; it does not settle ties.
            var matches = overseer?.Virtualmachineadapter?.Scripts?
                .FirstOrDefault(static script =>
                    script.Scriptname?.Contains(
                        "MQ_OverseerPlayerScript",
                        StringComparison.OrdinalIgnoreCase) == true)?.Properties?
                .Where(static property =>
                    property.Propertytype == VMADType.Object
                    && property.Data?.ObjectData?.FormID > 0
                    && property.Propertyname?.StartsWith(
                        HolotapePrefix,
                        StringComparison.OrdinalIgnoreCase) == true
                    && property.Propertyname.EndsWith(
                        "Holotape",
                        StringComparison.OrdinalIgnoreCase))
                .Select(property => new
                {
                    Property = property,
                    Suffix = property.Propertyname![HolotapePrefix.Length..]
                })
                .Where(item => item.Suffix.StartsWith(cacheCode, StringComparison.OrdinalIgnoreCase))
                .Select(item => new
                {
                    item.Property,
                    Score = Words(item.Suffix)
                        .Count(word => !string.Equals(word, "Holotape", StringComparison.OrdinalIgnoreCase)
                            && cacheWords.Contains(word))
                })
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.Property.Propertyname, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Null when the overseer quest, its script or its properties are missing.
            if (matches == null || matches.Count == 0)
            {
                return 0;
            }

            // If two candidates both score 1, for instance, the count is 2 and 0 is returned
            // instead of picking one.
            var bestScore = matches[0].Score;
            return matches.Count(item => item.Score == bestScore) == 1
                ? matches[0].Property.Data!.ObjectData!.FormID
                : 0;
        }

        /// <summary>
        /// Splits camel case into runs: capitals before a capitalized word, a digit or the end;
        /// optionally capitalized lowercase words; and digit runs. "HTTPServer2" gives HTTP,
        /// Server, 2. Underscores and other characters are dropped, and null gives nothing.
        /// </summary>
        private static IEnumerable<string> Words(string value)
        {
            return Regex.Matches(value ?? string.Empty, "[A-Z]+(?=[A-Z][a-z]|\\d|$)|[A-Z]?[a-z]+|\\d+")
                .Select(match => match.Value);
        }

        public override void Dispose()
        {
        }

        public MQ_Overseer_CacheRefScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
