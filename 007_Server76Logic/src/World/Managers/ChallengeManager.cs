/*
 * Turns gameplay events into challenge progress and challenge-pass score for each player, using
 * the world's CHAL records. SendChallenges rebuilds a player's list in this order: it drops stale
 * timed state, back-credits lifetime counters from saved actor data, picks daily, weekly and
 * lifetime challenges, registers them on the actor and streams the result as chunked large-data
 * messages. Event hooks feed RecordStat and RecordStatId. These filter the challenges for a stat
 * by liveness, completion and conditions, then bump counters. On completion they roll up parent
 * challenges, flush tracker components and add score through AddScore. Indexes over CHAL and COBJ
 * data are built lazily and shared by all players; per-player state lives in the actor's
 * ChallengeCounters and CompletedChallenges, which are locked around most reads and writes.
 */
using System.Collections;
using System.Linq.Expressions;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.Data.WebMessages.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using ChallengeData = Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataChallenges.ChallengeData;
using ConditionsStruct = Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct;

namespace Server76.Logic.World.Managers
{
    // Tracks player challenge progress (kills, quests, items, locations, crafting, photos, hacks...)
    // against the world's CHAL data and grants challenge-pass XP when challenges complete.
    // Daily and weekly rotations are re-sent once per UTC day (Tick); lifetime progress persists on the actor.
    public class ChallengeManager
    {
        /// <summary>
        /// World state whose DataService, ActorManager, ObjectManager, QueueService and
        /// StoryManager every path here relies on.
        /// </summary>
        private readonly WorldStateService world;
        
        /// <summary>
        /// Only challenges with this Worldtype enter the rotation pools, the lifetime pool, the
        /// per-stat index, the flat event lists and the parent list.
        /// </summary>
        private const int ChallengeWorldtypeAny = 0;
        /// <summary>
        /// Only daily and weekly challenges in this category are rotation candidates; the lifetime
        /// pool does not filter on category.
        /// </summary>
        private const int ChallengeCategoryScore = 8;
        /// <summary>
        /// Upper bounds per rotation; SelectRotation returns fewer when the shuffled pool has fewer
        /// challenges whose tracked stat the stat table knows.
        /// </summary>
        private const int DailyChallengeCount = 5;
        private const int WeeklyChallengeCount = 13;

        /// <summary>
        /// These names serve both as CHAL Trackedstatused values in the index queries and as
        /// RecordStat names, so they must match the stat table spelling or crediting silently does
        /// nothing.
        /// </summary>
        private const string ItemsAcquiredStat = "Items Acquired";
        private const string ItemsConsumedStat = "Items Consumed";
        private const string LocationsDiscoveredStat = "Locations Discovered";
        private const string QuestsCompletedStat = "Quests Completed";
        private const string CameraPictureTakenStat = "Camera Picture Taken";
        
        // Event-driven challenge index, built lazily on first use (DataService is ready by then).
        private Dictionary<uint, List<CHAL>> itemAcquireChallenges;
        private Dictionary<uint, List<CHAL>> itemConsumeChallenges;
        private Dictionary<uint, List<CHAL>> locationDiscoverChallenges;
        private Dictionary<uint, List<CHAL>> questCompleteChallenges;
        private Dictionary<uint, List<CHAL>> cameraPictureChallenges;
        /// <summary>
        /// Flat lists with no target key. Each holds the any-world challenges for one event stat
        /// that carry a matching ID, list or location condition, and SendChallenges registers them
        /// after the rotation picks.
        /// </summary>
        private List<CHAL> collectItemChallenges;
        private List<CHAL> consumeItemChallenges;
        private List<CHAL> discoverLocationChallenges;
        private List<CHAL> completeQuestChallenges;
        /// <summary>
        /// Challenges whose progress is the count of completed sub-challenges, or that have no
        /// tracked stat and no required count. They are recounted when one of their listed children
        /// completes.
        /// </summary>
        private List<CHAL> parentChallenges;

        // Large-data chunk size.
        private const int MaxLargeDataChunk = 8176;

        // Holotape/note program type meaning mini game.
        private const byte HolotapeProgramType = 2;

        // Bobblehead keyword, to tell bobbleheads from regular aid.
        private const uint BobbleheadKeyword = 0x135E6C;

        /// <summary>
        /// Keyword tested on kill targets to credit the giant-creature stat.
        /// </summary>
        private const uint ActorTypeHuge = 0x331AC4;
        private const uint ActorTypeNPC = 0x013794;
        
        /// <summary>
        /// Stat id to the challenges tracking that stat (any world type, no sub-challenge list),
        /// built on first lookup and shared by all players.
        /// </summary>
        private Dictionary<uint, List<CHAL>> challengesByStat;
        
        // Created object formid -> workshop recipe (COBJ) formid. Built lazily.
        private Dictionary<uint, uint> recipeByCreatedObject;

        // Day last checked (ChallengePeriods day); the periodic sweep runs once per UTC day.
        private int lastCheckedDay = ChallengePeriods.Day(DateTime.UtcNow);
        /// <summary>
        /// eventIndexLock guards the event index build; statIndexLock guards both the per-stat
        /// index and the recipe map.
        /// </summary>
        private readonly object eventIndexLock = new object();
        private readonly object statIndexLock = new object();
        /// <summary>
        /// Function/reason keys already logged by Unsupported, so each pair is written to the log
        /// only once.
        /// </summary>
        private readonly HashSet<string> loggedUnsupportedConditions = new HashSet<string>();

        public ChallengeManager(WorldStateService worldState)
        {
            Logging.Write(LogLevel.Info, "Challenge Service initializing... ");
            world = worldState;
        }

        // Periodic re-send: once per UTC day re-send challenges to every connected player whose rotation is stale.
        public void Tick()
        {
            // ChallengePeriods.Day yields a day number, so every Tick after the first one in a day
            // returns here without touching any actor.
            int day = ChallengePeriods.Day(DateTime.UtcNow);
            if (day == lastCheckedDay) return;
            // Set before the sweep, so an exception thrown while sweeping does not cause a retry
            // until the next day.
            lastCheckedDay = day;
            foreach (var actor in world.ActorManager.GetActors())
            {
                // Skips actors without a session and actors that are not their session's active
                // actor, because SendChallenges works on session.ActiveActor.
                if (actor?.IsSessionBound != true || actor.Session?.ActiveActor != actor) continue;
                EnsureCurrentRotation(actor);
            }
        }

        private void EnsureCurrentRotation(Actor actor)
        {
            // Only actors stamped by an earlier SendChallenges on a different day are refreshed;
            // an actor with no rotation day yet is left alone.
            if (actor.ChallengeRotationDay is int day && day != ChallengePeriods.Day(DateTime.UtcNow)) SendChallenges(actor.Session);
        }
        
        // Seeded shuffle over FormID order, so every player gets the same rotation for a period and it survives restarts.
        private static List<CHAL> SelectRotation(List<CHAL> pool, int seed, int count)
        {
            // Sorting by FormID first makes the shuffle input independent of query order, so one
            // seed yields one rotation.
            var ordered = pool.OrderBy(c => c.FormID).ToList();
            var random = new Random(seed);
            // Fisher-Yates from the end. With four entries and i = 3, j is drawn from 0..3 and the
            // two slots swap, then i steps down to 1.
            for (int i = ordered.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (ordered[i], ordered[j]) = (ordered[j], ordered[i]);
            }
            // Untrackable challenges are filtered out after the shuffle, so they still take part
            // in the draws. The count applies to trackable ones only: if the first two shuffled
            // entries are untrackable, five dailies are entries three to seven.
            return ordered.Where(chal => ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out _)).Take(count).ToList();
        }

        // One lifetime challenge per tracked stat: an incomplete one beats a completed one, then the lowest threshold wins.
        private List<CHAL> SelectLifetimePicks(Actor actor, List<CHAL> pool, int cap)
        {
            // Best candidate per stat id so far, with its resolved threshold and whether the actor
            // has already reached it.
            var byStat = new Dictionary<uint, (CHAL chal, uint threshold, bool completed)>();
            foreach (var chal in pool)
            {
                // Challenges whose tracked stat the stat table does not know are never picked
                // here.
                if (!ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out uint statId)) continue;
                uint threshold = ResolveThreshold(chal);
                // Completion is judged from the counter alone; membership in CompletedChallenges
                // is not consulted.
                bool completed = GetChallengeCount(actor, chal) >= threshold;
                // The candidate replaces the stored one if nothing is stored for the stat, if it
                // is open while the stored one is done, or if both match in completion and it has
                // the lower threshold. Thresholds 10 (done) and 50 (open) keep 50; thresholds 50
                // (open) and 25 (open) keep 25.
                if (!byStat.TryGetValue(statId, out var best)
                    || (!completed && best.completed)
                    || (completed == best.completed && threshold < best.threshold))
                    byStat[statId] = (chal, threshold, completed);
            }
            // Dictionary enumeration order decides which stats survive the cap; SendChallenges
            // passes int.MaxValue, so it cuts nothing there.
            return byStat.Values.Select(v => v.chal).Take(cap).ToList();
        }

        // A completed lifetime challenge, listed inactive and already complete.
        private static ChallengeData CompletedLifetimeEntry(CHAL chal) => new ChallengeData
        {
            formID = chal.FormID,
            ChallengeID = 0,
            Completed = true,
            AtomsReward = 0,
            ChallengeType = (byte)ChallengeFrequency.Lifetime,
            Active = false,
            ExpirationTime = 0,
            Threshold = uint.MaxValue
        };
        
        // First reward's atom GLOB -> its atom value.
        private uint ResolveAtomsReward(CHAL chal)
        {
            // Only the first reward is read; no rewards, or a zero global id, gives 0 atoms.
            var reward = chal.Rewards.FirstOrDefault();
            if (reward is null || reward.Unkownglobal == 0) return 0u;
            // The GLOB's float value is cast to uint; a missing GLOB gives 0.
            return world.DataService.Get<GLOB>(reward.Unkownglobal) is GLOB glob ? (uint)glob.Fltv : 0u;
        }

        /// <summary>
        /// Scorerewardamount is read as a GLOB form id, not as a literal amount, and the global's
        /// value is clamped at 0 before the cast.
        /// </summary>
        private uint ResolveScoreReward(CHAL chal)
        {
            uint reward = chal.Rewards.FirstOrDefault()?.Scorerewardamount ?? 0u;
            if (reward == 0u) return 0u;
            return world.DataService.Get<GLOB>(reward) is GLOB glob ? (uint)MathF.Max(0f, glob.Fltv) : 0u;
        }

        // Completion threshold: a fixed Requiredcount wins; otherwise the Requiredcount GLOB; without one, the number of sub-challenges.
        private uint ResolveThreshold(CHAL chal)
        {
            // Requiredcount 10 returns 10 without reading any global. With Requiredcount 0, no
            // count global and a four-entry sub-challenge list, the result is 4. With no list
            // either it is 0, a threshold that RecordStatId does not complete.
            if (chal.Requiredcount != 0) return chal.Requiredcount;
            if (chal.Requiredcountglobal == 0)
            {
                var children = GetSubChallengeIds(chal).ToList();
                return children.Count > 0 ? (uint)children.Count : 0u;
            }
            // A count global that does not resolve gives 0, the same non-completing threshold.
            return world.DataService.Get<GLOB>(chal.Requiredcountglobal) is GLOB glob ? (uint)glob.Fltv : 0u;
        }

        /// <summary>
        /// Remaining lifetime in seconds, measured from now, as sent in ExpirationTime.
        /// </summary>
        private ulong ResolveExpirationTime(CHAL chal)
        {
            var now = DateTime.UtcNow;
            return ((ChallengeFrequency)chal.Challengefrequency) switch
            {
                ChallengeFrequency.Daily => (ulong)(now.Date.AddDays(1) - now).TotalSeconds,
                ChallengeFrequency.Weekly => (ulong)(ChallengePeriods.NextWeekly(now) - now).TotalSeconds,
                _ => 0ul // Lifetime challenges never expire
            };
        }

        // Rebuilds the player's challenge list (daily rotation seeded by UTC day, weekly by week, lifetime picks),
        // registers tracked challenges on the actor and streams the ChallengeData list to the client.
        public void SendChallenges(AccountSession session)
        {
            // Declared outside the try so the code after the catch can read the built list.
            List<ChallengeData> challengeDataList = null;
            try
            {
            // Any exception inside this try, including one from a missing active actor, is logged
            // and the send is skipped.
            var actor = session.ActiveActor;
            var now = DateTime.UtcNow;

            // Stamped first so EnsureCurrentRotation treats the actor as current for today; a
            // later exception still leaves the stamp set.
            actor.ChallengeRotationDay = ChallengePeriods.Day(now);

            // Expire timed challenges first, so stale state is gone before registration.
            ExpireTimedChallenges(actor);

            // Back-credit progress from persisted actor state before registration reads it.
            BackCreditFromState(actor);

            // Rotation candidates are any-world, score-category challenges that are daily or
            // weekly.
            var pool = world.DataService
                .Query<CHAL>(c => c.Worldtype == ChallengeWorldtypeAny && c.Challengecategory == ChallengeCategoryScore
                                  && (c.Challengefrequency == (byte)ChallengeFrequency.Daily || c.Challengefrequency == (byte)ChallengeFrequency.Weekly))
                .ToList();
            // Lifetime candidates ignore category. SelectLifetimePicks reduces them to one per
            // tracked stat, uncapped, and reads counters that BackCreditFromState has just raised.
            var lifetimePool = SelectLifetimePicks(actor, world.DataService.Query<CHAL>(c => c.Worldtype == ChallengeWorldtypeAny && c.Challengefrequency == (byte)ChallengeFrequency.Lifetime).ToList(), int.MaxValue);
            Logging.Write(LogLevel.Debug, "SendChallenges: RawEsmReady={0} CHAL allRawIds={1} pool={2} lifetimePool={3}",
                world.ESM.RawEsmReady, world.ESM.GetRawFormIdsByType("CHAL").Count, pool.Count, lifetimePool.Count);

            // The day and week numbers seed the rotations, so all players share today's five
            // dailies and this week's thirteen weeklies.
            int rotationDay = ChallengePeriods.Day(now);
            int weeklyPeriod = ChallengePeriods.Week(now);
            var dailyPicks = SelectRotation(pool.Where(c => c.Challengefrequency == (byte)ChallengeFrequency.Daily).ToList(), rotationDay, DailyChallengeCount);
            var weeklyPicks = SelectRotation(pool.Where(c => c.Challengefrequency == (byte)ChallengeFrequency.Weekly).ToList(), weeklyPeriod, WeeklyChallengeCount);
            Logging.Write(LogLevel.Debug, "SendChallenges: dailyPicks={0} weeklyPicks={1}", dailyPicks.Count, weeklyPicks.Count);

            challengeDataList = new List<ChallengeData>();
            // Cleared before registration so slots from the previous rotation do not linger;
            // RegisterChallenge re-adds the current ones.
            actor.TrackedChallenges.Clear();
            
            // Registers one challenge (deduplicated by includedChallengeIds): tracked-stat challenges join
            // TrackedChallenges, progress goes to the tracker mirror and the entry is added to the wire list.
            var includedChallengeIds = new HashSet<uint>();
            // Captures actor, includedChallengeIds and challengeDataList; the call order below
            // decides which entry a FormID keeps, since the first registration wins.
            void RegisterChallenge(CHAL chal, bool wireAlways = true)
            {
                // A FormID already included returns here, so a daily that also appears in an event
                // list keeps its rotation entry.
                if (chal is null || !includedChallengeIds.Add(chal.FormID)) return;
                
                bool trackable = ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out uint statId);
                uint progressTarget = ResolveProgressTargetFormId(chal);
                var conditionTargets = ResolveConditionTargetFormIds(chal);
                uint atoms = ResolveAtomsReward(chal);
                uint score = ResolveScoreReward(chal);
                uint threshold = ResolveThreshold(chal);
                // Challenges without a known stat, such as parents, use the number of completed
                // sub-challenges as their progress.
                uint progress = trackable ? GetChallengeCount(actor, chal) : ComputeSubChallengeAmount(actor, chal);
                // && binds tighter than ||, so this reads (threshold != 0 && progress >=
                // threshold) || already completed. With threshold 0, only an earlier entry in
                // CompletedChallenges makes it complete.
                bool completed = threshold != 0 && progress >= threshold || actor.CompletedChallenges.Contains(chal.FormID);
                // Threshold 10 with a stored count of 3, but already in CompletedChallenges: the
                // progress sent and mirrored becomes 10.
                if (completed && progress < threshold) progress = threshold; // a completed state is finished even absent its count
                // Locked because other paths add to and remove from this set under the same lock.
                if (completed) lock (actor.CompletedChallenges) actor.CompletedChallenges.Add(chal.FormID);
                ulong expiration = ResolveExpirationTime(chal);
                
                byte chalType = (byte)chal.Challengefrequency;
                // Only stat-backed challenges get a TrackedChallengeSlot; others are mirrored as
                // tracker progress and sent on the wire.
                if (trackable)
                {
                    actor.TrackedChallenges.Add(new TrackedChallengeSlot
                    {
                        FormId = chal.FormID,
                        EditorId = chal.EditorId,
                        StatId = statId,
                        ProgressTargetFormId = progressTarget,
                        TargetFormIds = conditionTargets,
                        Threshold = threshold,
                        AtomsReward = atoms,
                        ScoreReward = score,
                        ChallengeType = chalType,
                        ExpirationTime = expiration
                    });
                    // Zero progress is not written to the tracker mirror.
                    if (progress > 0) actor.SetChallengeTrackerProgress(chal.FormID, progress);
                }
                else if (progress > 0)
                {
                    actor.SetChallengeTrackerProgress(chal.FormID, progress);
                }

                // With wireAlways false, a challenge that is neither completed nor started stays
                // registered on the actor but is left off the wire list.
                if (!wireAlways && !completed && progress == 0) return;

                // The atoms reward is truncated to ushort on the wire.
                challengeDataList.Add(new ChallengeData
                {
                    formID = chal.FormID,
                    ChallengeID = chal.FormID,
                    Completed = completed,
                    AtomsReward = (ushort)atoms,
                    ChallengeType = chalType,
                    Active = true,
                    ExpirationTime = expiration,
                    Threshold = threshold
                });
            }
            
            // Rotation picks first.
            foreach (var chal in dailyPicks.Concat(weeklyPicks)) RegisterChallenge(chal);
            
            // Event-indexed lifetime challenges (collect, consume, discover, complete quest) follow the rotation picks.
            foreach (var chal in GetCollectItemChallenges().Concat(GetConsumeItemChallenges()).Concat(GetDiscoverLocationChallenges()).Concat(GetCompleteQuestChallenges()))
                RegisterChallenge(chal);

            // Remaining lifetime picks: progress mirrored, completed ones listed as completed lifetime entries.
            foreach (var chal in lifetimePool)
                if (includedChallengeIds.Add(chal.FormID))
                {
                    // These lifetime picks get tracker progress and a wire entry but no
                    // TrackedChallengeSlot.
                    uint atoms = ResolveAtomsReward(chal);
                    uint threshold = ResolveThreshold(chal);
                    // Progress comes from the counter only; sub-challenge counting is not used for
                    // these picks.
                    uint progress = ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out _) ? GetChallengeCount(actor, chal) : 0u;
                    bool completed = threshold != 0 && progress >= threshold || actor.CompletedChallenges.Contains(chal.FormID);
                    if (completed && progress < threshold) progress = threshold;
                    if (completed) lock (actor.CompletedChallenges) actor.CompletedChallenges.Add(chal.FormID);
                    if (progress > 0) actor.SetChallengeTrackerProgress(chal.FormID, progress);

                    // Completed picks are sent as the inactive CompletedLifetimeEntry with
                    // Threshold uint.MaxValue; open ones carry their real threshold and no expiry.
                    challengeDataList.Add(completed ? CompletedLifetimeEntry(chal) : new ChallengeData
                    {
                        formID = chal.FormID,
                        ChallengeID = chal.FormID,
                        Completed = false,
                        AtomsReward = (ushort)atoms,
                        ChallengeType = (byte)chal.Challengefrequency,
                        Active = true,
                        ExpirationTime = 0,
                        Threshold = threshold
                    });
                }

            // Restore persisted lifetime counters into the tracker mirror.
            foreach (var chalCounter in actor.SnapshotChallengeCounters())
            {
                // Counters whose CHAL no longer resolves are skipped.
                var chal = world.DataService.Get<CHAL>(chalCounter.FormId);
                // Only nonzero lifetime counters are restored; timed counters are handled by
                // ExpireTimedChallenges and by registration.
                if (chal is null || chal.Challengefrequency != (byte)ChallengeFrequency.Lifetime || chalCounter.Amount == 0 || chalCounter.Period != 0 /* lifetime counters don't roll over */) continue;
                actor.SetChallengeTrackerProgress(chal.FormID, chalCounter.Amount);
            }

            // Lifetime challenges completed earlier always get an entry.
            List<uint> alreadyCompleted;
            // Copied under the lock so the loop can query DataService and add entries without
            // holding it.
            lock (actor.CompletedChallenges) alreadyCompleted = actor.CompletedChallenges.ToList();
            foreach (uint id in alreadyCompleted)
            {
                var chal = world.DataService.Get<CHAL>(id);
                if (chal is null || chal.Challengefrequency != (byte)ChallengeFrequency.Lifetime) continue;
                // This covers completed lifetime challenges that were not picked this time, such
                // as a lower-threshold one that SelectLifetimePicks replaced with a higher open
                // one.
                if (includedChallengeIds.Add(id)) challengeDataList.Add(CompletedLifetimeEntry(chal));
            }
            
            // Parent challenges roll up their Subchallengecompletionlist; those with untracked sub-challenges are skipped.
            foreach (var parent in GetParentChallenges())
            {
                // A parent with a sub-challenge list is skipped if any listed child's tracked stat
                // is not recognized by the stat table; parents without a list go straight to
                // registration.
                if (parent.Subchallengecompletionlist != 0 && GetSubChallengeIds(parent).Any(id => !ChallengeStatTable.TryGetStatId(world.DataService.Get<CHAL>(id)?.Trackedstatused, out _)))
                {
                    continue;
                }
                
                // Parents come last, after their children were registered and any completions were
                // added to CompletedChallenges, so ComputeSubChallengeAmount counts them.
                RegisterChallenge(parent, wireAlways: true);
            }
            }
            catch (Exception ex)
            {
                // An exception here skips the wire send entirely.
                Logging.Write(LogLevel.Warn, "SendChallenges failed: {0}", ex);
                // The list built so far is discarded; SentChallenges and the client keep whatever
                // they had before.
                return;
            }
            
            // Logging only; it resolves each entry's tracker slot on the actor.
            LogChallengeTrackerMappings(session.ActiveActor, challengeDataList);
            
            // Cache the per-challenge (threshold, type) the live progress path checks against.
            session.ActiveActor.SentChallenges = challengeDataList // The same challenge may appear more than once; keep the first entry.
                .GroupBy(c => c.formID)
                .ToDictionary(g => g.Key, g => (g.First().Threshold, g.First().ChallengeType));

            // syncTime 0 and the whole list go out as one large-data payload, split by
            // SendChallengeData.
            SendChallengeData(session, new LargeDataChallenges
            {
                syncTime = 0,
                challengeDataList = challengeDataList
            });
        }
        
        // Streams the challenge list in sequential <=8176-byte pieces. First piece is a
        // StartLargeDataTransferMsg, the rest are StreamLargeDataTransferMsg.
        private void SendChallengeData(AccountSession session, LargeDataChallenges data)
        {
            // The payload is serialized once; every piece is a slice of this array.
            byte[] serialized = SerializeLargeData(data);

            // The index == 0 clause makes an empty payload still send one Start message with a
            // zero-length packet. A 20000-byte payload goes out as 8176, 8176 and 3648 bytes at
            // offsets 0, 8176 and 16352.
            for (int offset = 0, index = 0; offset < serialized.Length || index == 0; index++)
            {
                int length = Math.Min(MaxLargeDataChunk, serialized.Length - offset);
                // Range slicing on an array creates a new array, so each queued lambda holds its
                // own piece.
                byte[] chunk = serialized[offset..(offset + length)];
                uint totalSize = (uint)serialized.Length;

                if (index == 0)
                {
                    // The first piece carries the total size in the Start message; BatchCount is 1
                    // regardless of how many pieces follow.
                    world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(m =>
                    {
                        m.TransferType = LargeDataTransferTypes.Challenges;
                        m.TotalSize = totalSize;
                        m.BatchCount = 1;
                        m.Packet = chunk;
                    }));
                }
                else
                {
                    // Later pieces carry only the transfer type and bytes, so their order in the
                    // queue is their order in the payload.
                    world.QueueService.Queue(session, MessageTransformer.New<StreamLargeDataTransferMsg>(m =>
                    {
                        m.TransferType = LargeDataTransferTypes.Challenges;
                        m.Packet = chunk;
                    }));
                }

                // Advanced after queueing; on an empty payload it stays 0 and the loop ends
                // because index is then 1.
                offset += length;
            }
        }
        
        // Wraps a LargeData* object in a StartLargeDataTransferMsg just to use its payload serializer;
        // only the resulting byte stream is chunked out.
        private static byte[] SerializeLargeData(LargeDataStreamBase data)
        {
            // The temporary message serves only to produce the payload bytes and is not queued.
            return MessageTransformer.New<StartLargeDataTransferMsg>(m => m.DataStream = data).GetDataStream();
        }

        // Logs each challenge entry's tracker slot and counts the entries without one.
        private static void LogChallengeTrackerMappings(Actor actor, List<ChallengeData> challenges)
        {
            // Number of entries without a tracker slot, reported as a single warning at the end.
            int unmapped = 0;
            foreach (var chal in challenges)
            {
                // Looked up by ChallengeID; completed lifetime entries carry 0 there, so their
                // lookup uses 0 rather than their FormID.
                if (!actor.TryResolveChallengeTrackerSlot(chal.ChallengeID, out ushort ordinal, out uint component, out int dataIndex))
                {
                    unmapped++;
                    continue;
                }
                Logging.Write(LogLevel.Info, "Challenge tracker slot: challenge {0} ordinal={1} component={2} dataIndex={3} completed={4} threshold={5}",
                    chal.ChallengeID.ToHex(), ordinal, component, dataIndex, chal.Completed, chal.Threshold);
            }
            if (unmapped > 0)
            {
                Logging.Write(LogLevel.Warn, "SendChallenges: {0}/{1} challenge entries had no PlayerPrivateChallengeComponent ordinal", unmapped, challenges.Count);
            }
        }
        
        // Modify stat from a challenge message: stat bump by id.
        public void ModifyStat(AccountSession session, ModifyStatChallengeMsg msg)
        {
            // Builds a log string of the per-target counts; the counts are not used for crediting.
            string targetCounts = "";
            int i = 0;
            foreach (uint t in msg.TargetCounts)
            {
                targetCounts += "Target " + i + ":" + t + ", ";
                ++i;
            }

            Logging.Write(LogLevel.Info,
                "ModifyStatChallengeMsg from {0} - Amount: {1}, StatID: {2}, TargetID: {3}, TargetFormID: {4}, UITargetCount: {5}, TargetCounts: {6} ",
                session.ActiveActor.EntityId.ToHex(), msg.Amount, msg.StatID, msg.TargetID, msg.TargetFormID, msg.uitargetCount, targetCounts);
            
            // A TargetID of 0 or all ones means no instance target, so the message's form id is
            // credited; otherwise TargetID is used as the target form.
            uint targetFormId = (msg.TargetID == 0 || msg.TargetID == uint.MaxValue) ? msg.TargetFormID : msg.TargetID;
            ChallengeTarget target = ChallengeTarget.Form(targetFormId);

            // Goes straight to RecordStatId with the client's stat id and skips the survival
            // leaderboard hook in RecordStat.
            RecordStatId(session.ActiveActor, msg.StatID, msg.Amount, target);
        }
        
        public void RequestBackCredit(AccountSession session, RequestBackCreditChallengesMsg msg)
        {
            // Only logs; back-credit runs inside SendChallenges through BackCreditFromState.
            Logging.Write(LogLevel.Info, "Backcredit req by {0} (no-op, component-driven)", session.ActiveActor.EntityId.ToHex());
        }

        // Event producers call the hooks below; most forward into RecordStat, the central tracked-stat credit path.
        public void OnItemAdded(uint actorEntityId, uint itemBaseFormId, int count)
        {
             // Non-positive counts and entity ids without a connected peer are ignored.
             if (count <= 0 || !world.ActorManager.TryGetPeer(actorEntityId, out var session)) return;

            ChallengeTarget target = ChallengeTarget.Form(itemBaseFormId);
            // Items Acquired and Bobbleheads Collected get the full count, while a holotape game
            // item adds 1 whatever the count.
            RecordStat(session.ActiveActor, ItemsAcquiredStat, (uint)count, target);
            if (world.DataService.GetRawKeywords(itemBaseFormId).Contains(BobbleheadKeyword)) RecordStat(session.ActiveActor, "Bobbleheads Collected", (uint)count, target);
            // A NOTE of the mini-game program type counts as one game played when acquired.
            if (world.DataService.Get<NOTE>(itemBaseFormId) is NOTE note && note.Type == HolotapeProgramType) RecordStat(session.ActiveActor, "Holotape Games Played", 1, target);
        }

        public void OnItemConsumed(uint actorEntityId, uint itemBaseFormId, int count)
        {
            // Zero or negative counts and unknown peers credit nothing.
            if (count > 0 && world.ActorManager.TryGetPeer(actorEntityId, out var session)) RecordStat(session.ActiveActor, ItemsConsumedStat, (uint)count, ChallengeTarget.Form(itemBaseFormId));
        }

        public void OnLocationDiscovered(uint actorEntityId, uint locationFormId)
        {
            if (world.ActorManager.TryGetPeer(actorEntityId, out var session)) RecordStat(session.ActiveActor, LocationsDiscoveredStat, 1, ChallengeTarget.Form(locationFormId));
        }

        public void OnQuestCompleted(uint actorEntityId, uint questFormId)
        {
            if (world.ActorManager.TryGetPeer(actorEntityId, out var session)) RecordStat(session.ActiveActor, QuestsCompletedStat, 1, ChallengeTarget.Form(questFormId));
        }

        public void OnCameraPicture(AccountSession session, CameraWeaponFireMsg msg)
        {
            // A null session, actor or message credits nothing.
            if (session?.ActiveActor is null || msg is null) return;

            // A null TargetIDs is replaced with an empty list so the loop below can enumerate it.
            // The first nonzero id that resolves to a live actor becomes the Photos Taken target;
            // with none, the target is null.
            ChallengeTarget target = (msg.TargetIDs ??= new List<uint>())
                .Where(id => id != 0)
                .Select(id => world.ActorManager.TryGetActor(id, out var actor) ? ChallengeTarget.Of(actor) : null)
                .FirstOrDefault(t => t is not null);
            RecordStat(session.ActiveActor, "Photos Taken", 1, target);

            // Distinct ids, so a subject listed twice credits Camera Picture Taken once. Actors
            // are matched as actors; other objects use their resource id, or their reference form
            // id when that is 0. Ids matching neither credit nothing.
            foreach (uint id in msg.TargetIDs.Distinct())
            {
                if (id == 0) continue;
                if (world.ActorManager.TryGetActor(id, out var actor)) RecordStat(session.ActiveActor, CameraPictureTakenStat, 1, ChallengeTarget.Of(actor));
                else if (world.ObjectManager.TryGet(id, out var obj)) RecordStat(session.ActiveActor, CameraPictureTakenStat, 1, ChallengeTarget.Form(obj.ResourceId != 0 ? obj.ResourceId : obj.ReferenceFormID));
            }
        }

        /// <summary>
        /// Completes a challenge outside stat tracking. Returns false for a missing actor, id 0, an
        /// unknown CHAL or a challenge already completed.
        /// </summary>
        public bool CompleteDirectChallenge(AccountSession session, uint challengeFormId)
        {
            if (session?.ActiveActor is null || challengeFormId == 0) return false;
            var chal = world.DataService.Get<CHAL>(challengeFormId);
            if (chal is null) return false;

            var actor = session.ActiveActor;
            // Expiring first lets a daily or weekly completed in a past period be completed again
            // now.
            ExpireTimedChallenges(actor);
            bool unlocked;
            // The check and the add share one lock, so only one of two concurrent calls reaches
            // the unlock.
            lock (actor.CompletedChallenges) { if (actor.CompletedChallenges.Contains(challengeFormId)) return false; unlocked = actor.CompletedChallenges.Add(challengeFormId); }
            if (!unlocked) return false;

            uint threshold = ResolveThreshold(chal);
            // The counter and the tracker are set to the threshold, or to 1 when the threshold is
            // 0, so progress reads as full.
            SetChallengeCount(actor, chal, threshold == 0 ? 1u : threshold);
            actor.SetChallengeTrackerProgress(challengeFormId, threshold == 0 ? 1u : threshold);
            Logging.Write(LogLevel.Debug, "Direct challenge {0} ({1}) completed for {2}", chal.FormID.ToHex(), chal.EditorId, actor.EntityId.ToHex());
            OnChallengeUnlocked(session, chal);
            return true;
        }

        private void OnChallengeUnlocked(AccountSession session, CHAL chal)
        {
            // Ordering below: story notification, parent roll-up (which may re-enter this method
            // for parents that complete), one tracker flush for the challenge and its parents,
            // then the score reward.
            Logging.Write(LogLevel.Debug, "Player {0} unlocked challenge {1} ({2})", session.ActiveActor.EntityId.ToHex(), chal.FormID.ToHex(), chal.EditorId);
            world.StoryTellers?.NotifyChallengeCompleted(session.ActiveActor, chal.FormID);

            // The challenge itself is flushed with its parents in one pass.
            var refreshedChallenges = new List<uint> { chal.FormID };
            // AddRange enumerates the lazy roll-up here, so every parent update finishes before
            // the flush.
            refreshedChallenges.AddRange(UpdateParentChallengeProgress(session, chal.FormID));
            FlushChallengeTrackerComponents(session, refreshedChallenges);
            SendChallengePassXpIncrement(session, chal);
        }

        /// <summary>
        /// Lazy iterator: nothing runs until it is enumerated, as OnChallengeUnlocked does through
        /// AddRange.
        /// </summary>
        private IEnumerable<uint> UpdateParentChallengeProgress(AccountSession session, uint childFormId)
        {
            if (session?.ActiveActor is not { } actor)
            {
                yield break;
            }

            foreach (var parent in GetParentChallenges())
            {
                // A parent is touched only when the child is on its sub-challenge list.
                var subChallenges = GetSubChallengeIds(parent).ToList();
                if (!subChallenges.Contains(childFormId))
                {
                    continue;
                }

                // Recounted from scratch as completed children: 3 of 5 children done gives 3, and
                // the counter is overwritten rather than incremented.
                uint progress = ComputeSubChallengeAmount(actor, parent);
                SetChallengeCount(actor, parent, progress);
                actor.SetChallengeTrackerProgress(parent.FormID, progress);
                uint threshold = ResolveThreshold(parent);
                if (threshold != 0 && progress >= threshold)
                {
                    bool justCompleted;
                    // Add returns true only the first time, so a parent is unlocked and rewarded
                    // once; the recursive OnChallengeUnlocked then rolls up its own parents.
                    lock (actor.CompletedChallenges) justCompleted = actor.CompletedChallenges.Add(parent.FormID);
                    if (justCompleted) OnChallengeUnlocked(session, parent);
                }

                Logging.Write(LogLevel.Debug, "Parent challenge progress updated {0} ({1}) for {2}: child {3}, progress {4}/{5}",
                    parent.FormID.ToHex(), parent.EditorId, actor.EntityId.ToHex(), childFormId.ToHex(), progress, threshold);
                // Every matching parent is yielded, completed or not, so its tracker component
                // gets flushed.
                yield return parent.FormID;
            }
        }

        /// <summary>
        /// Maps challenge ids to their tracker components and queues each distinct component once,
        /// however many challenges share it.
        /// </summary>
        private void FlushChallengeTrackerComponents(AccountSession session, IEnumerable<uint> challengeFormIds)
        {
            if (session?.ActiveActor is not { } actor) return;

            var dirtyComponentIds = new HashSet<uint>();
            foreach (uint challengeFormId in challengeFormIds)
            {
                // Challenges without a tracker slot are skipped without logging.
                if (!actor.TryResolveChallengeTrackerSlot(challengeFormId, out _, out uint componentId, out _))
                {
                    continue;
                }
                dirtyComponentIds.Add(componentId);
            }

            foreach (uint componentId in dirtyComponentIds)
            {
                var component = actor.GetComponent<PlayerPrivateChallengeComponent>(componentId);
                // A component id the actor cannot resolve is skipped.
                if (component is null)
                {
                    continue;
                }

                actor.FlagComponent<PlayerPrivateChallengeComponent>(componentId);
                world.QueueService.Queue(session, component);
                Logging.Write(LogLevel.Debug, "Challenge tracker flush component={0} for {1}",
                    componentId, actor.EntityId.ToHex());
            }
        }

        // Challenge unlock reward: challenge-pass XP.
        private void SendChallengePassXpIncrement(AccountSession session, CHAL chal)
        {
            // A challenge whose score reward resolves to 0 adds nothing, since AddScore returns
            // early on zero.
            AddScore(session, ResolveScoreReward(chal), chal.EditorId);
        }

        // Adds challenge pass XP to the season progress and tells the client.
        public void AddScore(AccountSession session, uint delta, string source = "addscore")
        {
            // Needs an account and an active actor; a zero delta does nothing.
            if (delta == 0 || session?.AccountInfo is null || session.ActiveActor is null) return;

            uint level;
            uint rankLocalXp;
            int seasonNumber;
            SeasonProgress progress;
            int previouslyUnlocked;
            // The read-modify-save of the season row and the message build run under
            // SeasonTransferState.Sync.
            lock (SeasonTransferState.Sync)
            {
                // The season number is read once, so the row, the message and the log all use the
                // same season.
                seasonNumber = Settings.Instance.SeasonNumber;
                // GetSeasonProgress returns an existing row or makes a new one.
                progress = GetSeasonProgress(session.AccountInfo.Id, seasonNumber)!;
                // Rewards unlocked before this change; compared below to find rewards this delta
                // newly unlocks.
                previouslyUnlocked = SeasonRewardCatalog.UnlockedRewardCount(progress);
                // Replaced by the delta actually applied; 0 means nothing changed, so nothing is
                // saved or sent.
                delta = SeasonRewardCatalog.AddScore(progress, delta);
                if (delta == 0) return;
                SaveSeasonProgress(progress);
                rankLocalXp = Seasons.RankLocalXp(progress);
                level = (uint)Seasons.ReportedLevel(progress);
                // The client gets the applied delta, the reported level and the XP within the
                // current rank.
                world.QueueService.Queue(session, MessageTransformer.New<ChallengePassXPIncrementedMsg>(item =>
                {
                    item.Delta = delta;
                    item.Level = level;
                    item.XP = rankLocalXp;
                    item.Season = GetSeasonId(seasonNumber);
                    // No currency rewards are sent with the increment.
                    item.CurrencyRewards = [];
                    item.EntitlementRewards = Seasons.NewlyClaimableRewards(
                        progress,
                        previouslyUnlocked);
                }));
                // Logs the running total XP next to the rank figures.
                Logging.Write(LogLevel.Debug, "Challenge pass XP for {0}: source={1} delta={2} rank={3} rankXp={4} totalXp={5} season={6}",
                    session.ActiveActor.EntityId.ToHex(), source, delta, level, rankLocalXp, progress.LevelXp, GetSeasonId(seasonNumber));
            }
        }

        /// <summary>
        /// Without a PlayerDataService the row is a transient object with only account and season
        /// set. Otherwise a missing row is created at level 1 with 0 XP and added before it is
        /// returned.
        /// </summary>
        private static SeasonProgress GetSeasonProgress(uint accountId, int seasonNumber)
        {
            var mgr = ServiceHost.GetService<PlayerDataService>();
            if (mgr is null) return new SeasonProgress { AccountId = accountId, SeasonNumber = seasonNumber };
            var row = mgr.QueryOne<SeasonProgress>(x => x.AccountId == accountId && x.SeasonNumber == seasonNumber);
            if (row is not null) return row;
            row = new SeasonProgress { AccountId = accountId, SeasonNumber = seasonNumber, Level = 1, LevelXp = 0, ClaimedRewards = "" };
            mgr.Add(row);
            return row;
        }

        /// <summary>
        /// Without the service the update is skipped without notice.
        /// </summary>
        private static void SaveSeasonProgress(SeasonProgress row) =>
            ServiceHost.GetService<PlayerDataService>()?.Update(row);

        /// <summary>
        /// Seasons 10 and 1 have their own ids; every other number maps to season02ace.
        /// </summary>
        private static string GetSeasonId(int seasonNumber) => seasonNumber switch
        {
            10 => "season10pitt",
            1 => "season01",
            _ => "season02ace"
        };

        /// <summary>
        /// Every GetIsID and IsInList row must compare true for the form; other functions are
        /// ignored, so a challenge with none of these rows matches any form. Rows are ANDed, with
        /// no OR grouping.
        /// </summary>
        private bool ConditionsMatchTargetForm(CHAL chal, uint targetFormId)
        {
            foreach (var condition in EnumerateConditions(chal))
            {
                float? left = (PapyrusFunctionIndex)condition.Function switch
                {
                    PapyrusFunctionIndex.GetIsID => condition.Paramone == targetFormId ? 1f : 0f,
                    PapyrusFunctionIndex.IsInList => IsFormInList(targetFormId, condition.Paramone) ? 1f : 0f,
                    _ => null
                };
                // The row's value is 1 or 0 and is compared with its Comparisonvalue using the
                // row's operator.
                if (left is not null && !Compare(left.Value, condition.Comparisonvalue, (ConditionType)condition.Type)) return false;
            }

            return true;
        }

        /// <summary>
        /// A missing list or a list without form ids gives false.
        /// </summary>
        private bool IsFormInList(uint formId, uint formListId) =>
            world.DataService.Get<FLST>(formListId)?.Formids is { } formIds && formIds.Contains(formId);

        /// <summary>
        /// Targets A and B with stat totals 4 and 6 give 10. With no targets, the single progress
        /// target form is read.
        /// </summary>
        private static uint ComputeChallengeAmount(Actor actor, uint statId, List<uint> targetFormIds, uint progressTargetFormId)
        {
            // Sum the stat over every condition target form.
            if (targetFormIds is { Count: > 0 })
            {
                uint combined = 0;
                foreach (uint formId in targetFormIds) combined += actor.GetChallengeStatAmount(statId, formId);
                return combined;
            }

            return actor.GetChallengeStatAmount(statId, progressTargetFormId);
        }

        /// <summary>
        /// Counts children that are done: in CompletedChallenges, or stat-backed with a nonzero
        /// threshold already reached. Ids without a CHAL record do not count.
        /// </summary>
        private uint ComputeSubChallengeAmount(Actor actor, CHAL parent)
        {
            uint amount = 0;
            foreach (uint subChallengeId in GetSubChallengeIds(parent))
            {
                var sub = world.DataService.Get<CHAL>(subChallengeId);
                if (sub is null) continue;

                if (actor.CompletedChallenges.Contains(subChallengeId))
                {
                    amount++;
                    continue;
                }

                if (ChallengeStatTable.TryGetStatId(sub.Trackedstatused, out uint statId) && ResolveThreshold(sub) is uint subThreshold && subThreshold != 0 && GetChallengeCount(actor, sub) >= subThreshold)
                {
                    amount++;
                }
            }

            return amount;
        }

        /// <summary>
        /// Forms the stat is summed over: GetIsID and GetInCurrentLocFormList parameters directly,
        /// plus every member of an IsInList list, without duplicates or zeros, in condition-row
        /// order.
        /// </summary>
        private List<uint> ResolveConditionTargetFormIds(CHAL chal)
        {
            var targetFormIds = new List<uint>();
            foreach (var condition in EnumerateConditions(chal))
            {
                if (condition.Function == (uint)PapyrusFunctionIndex.GetIsID && condition.Paramone != 0)
                {
                    if (!targetFormIds.Contains(condition.Paramone)) targetFormIds.Add(condition.Paramone);
                }
                else if (condition.Function == (uint)PapyrusFunctionIndex.GetInCurrentLocFormList && condition.Paramone != 0)
                {
                    if (!targetFormIds.Contains(condition.Paramone)) targetFormIds.Add(condition.Paramone);
                }
                else if (condition.Function == (uint)PapyrusFunctionIndex.IsInList && condition.Paramone != 0)
                {
                    var flst = world.DataService.Get<FLST>(condition.Paramone);
                    if (flst?.Formids is not null)
                    {
                        foreach (var formId in flst.Formids)
                        {
                            if (formId != 0 && !targetFormIds.Contains(formId)) targetFormIds.Add(formId);
                        }
                    }
                }
            }

            return targetFormIds;
        }

        /// <summary>
        /// First nonzero GetIsID or GetInCurrentLocFormList parameter in condition order, or 0;
        /// ComputeChallengeAmount falls back to it when there are no condition targets.
        /// </summary>
        private static uint ResolveProgressTargetFormId(CHAL chal)
        {
            foreach (var condition in EnumerateConditions(chal))
            {
                if (condition.Function == (uint)PapyrusFunctionIndex.GetIsID || condition.Function == (uint)PapyrusFunctionIndex.GetInCurrentLocFormList)
                {
                    if (condition.Paramone != 0) return condition.Paramone;
                }
            }

            return 0;
        }

        /// <summary>
        /// Maps ConditionType to a float comparison. Unlisted operators compare true, unlike
        /// CompareConditionRow, where an unknown operator fails.
        /// </summary>
        private static bool Compare(float actual, float cmp, ConditionType op)
        {
            return op switch
            {
                ConditionType.EqualTo or ConditionType.EqualToFlags => actual == cmp,
                ConditionType.NotEqualTo => actual != cmp,
                ConditionType.GreaterThan => actual > cmp,
                ConditionType.GreaterThanOrEqualTo or ConditionType.GreaterThanOrEqualToFlags => actual >= cmp,
                ConditionType.LessThan or ConditionType.LessThanFlags => actual < cmp,
                ConditionType.LessThanOrEqualTo or ConditionType.LessThanOrEqualToFlags => actual <= cmp,
                _ => true
            };
        }

        /// <summary>
        /// Challenge-level rows come first, then each reward's rows in reward order;
        /// ChallengeConditionsPass uses this flat order for its OR grouping.
        /// </summary>
        private static IEnumerable<ConditionsStruct> EnumerateConditions(CHAL chal)
        {
            foreach (var condition in chal.Conditions)
            {
                yield return condition;
            }

            foreach (var reward in chal.Rewards)
            {
                foreach (var condition in reward.Conditions)
                {
                    yield return condition;
                }
            }
        }

        /// <summary>
        /// Lazy: the FLST is fetched every time the sequence is enumerated. Zero ids are dropped,
        /// and a missing list yields nothing.
        /// </summary>
        private IEnumerable<uint> GetSubChallengeIds(CHAL chal)
        {
            if (chal.Subchallengecompletionlist == 0) yield break;
            var list = world.DataService.Get<FLST>(chal.Subchallengecompletionlist);
            if (list?.Formids is null) yield break;
            foreach (uint id in list.Formids)
            {
                if (id != 0) yield return id;
            }
        }

        // Per-target event indexes, built lazily from DataService.
        private List<CHAL> GetItemAcquireChallenges(uint itemBaseFormId)
        {
            // These keyed getters return null when no challenge targets the form, unlike the list
            // getters below, which return an empty list.
            EnsureEventIndex();
            return itemAcquireChallenges.TryGetValue(itemBaseFormId, out var be) ? be : null;
        }

        private List<CHAL> GetItemConsumeChallenges(uint itemBaseFormId)
        {
            EnsureEventIndex();
            return itemConsumeChallenges.TryGetValue(itemBaseFormId, out var be) ? be : null;
        }

        private List<CHAL> GetLocationDiscoverChallenges(uint locationFormId)
        {
            EnsureEventIndex();
            return locationDiscoverChallenges.TryGetValue(locationFormId, out var be) ? be : null;
        }

        private List<CHAL> GetQuestCompleteChallenges(uint questFormId)
        {
            EnsureEventIndex();
            return questCompleteChallenges.TryGetValue(questFormId, out var be) ? be : null;
        }

        private List<CHAL> GetCameraPictureChallenges(uint targetFormId)
        {
            EnsureEventIndex();
            return cameraPictureChallenges.TryGetValue(targetFormId, out var be) ? be : null;
        }

        /// <summary>
        /// Each getter makes sure the index exists, then returns an empty list if the field is
        /// still null.
        /// </summary>
        private List<CHAL> GetCollectItemChallenges() { EnsureEventIndex(); return collectItemChallenges ?? []; }
        private List<CHAL> GetConsumeItemChallenges() { EnsureEventIndex(); return consumeItemChallenges ?? []; }
        private List<CHAL> GetDiscoverLocationChallenges() { EnsureEventIndex(); return discoverLocationChallenges ?? []; }
        private List<CHAL> GetCompleteQuestChallenges() { EnsureEventIndex(); return completeQuestChallenges ?? []; }
        private List<CHAL> GetParentChallenges() { EnsureEventIndex(); return parentChallenges ?? []; }

        /// <summary>
        /// Double-checked build. itemAcquireChallenges acts as the ready flag, so it is assigned
        /// last, after the other fields.
        /// </summary>
        private void EnsureEventIndex()
        {
            // Fast path without the lock once the index is built.
            if (itemAcquireChallenges != null) return;
            lock (eventIndexLock)
            {
                // Second check inside the lock, so only the first caller builds.
                if (itemAcquireChallenges != null) return;
                var acquire = new Dictionary<uint, List<CHAL>>();
                var consume = new Dictionary<uint, List<CHAL>>();
                var discover = new Dictionary<uint, List<CHAL>>();
                var quest = new Dictionary<uint, List<CHAL>>();
                var camera = new Dictionary<uint, List<CHAL>>();
                var collectAllItems = new List<CHAL>();
                var consumeAll = new List<CHAL>();
                var discoverAll = new List<CHAL>();
                var completeAll = new List<CHAL>();
                var parents = new List<CHAL>();
                // On an exception, the partly filled collections are still published, so the build
                // is not retried.
                try
                {
                    // The four queries filter by tracked stat name only; the world type is checked
                    // later, and only for the flat lists.
                    var acquireChallenges = world.DataService.Query<CHAL>(c => c.Trackedstatused == ItemsAcquiredStat).ToList();
                    var consumeChallenges = world.DataService.Query<CHAL>(c => c.Trackedstatused == ItemsConsumedStat).ToList();
                    var locationChallenges = world.DataService.Query<CHAL>(c => c.Trackedstatused == LocationsDiscoveredStat).ToList();
                    var questChallenges = world.DataService.Query<CHAL>(c => c.Trackedstatused == QuestsCompletedStat).ToList();
                    // Acquire, consume, quest and camera indexes are keyed by GetIsID form and by
                    // every IsInList member; the discover index is keyed by the location
                    // parameter.
                    IndexGetIsIdChallenges(acquire, acquireChallenges);
                    IndexGetIsIdChallenges(consume, consumeChallenges);
                    IndexLocationChallenges(discover, locationChallenges);
                    IndexGetIsIdChallenges(quest, questChallenges);
                    // Camera challenges are indexed by target but kept out of the flat lists.
                    IndexGetIsIdChallenges(camera, world.DataService.Query<CHAL>(c => c.Trackedstatused == CameraPictureTakenStat));
                    // The flat lists keep any-world challenges with at least one ID or list
                    // condition; location challenges need a GetInCurrentLocFormList row instead.
                    foreach (var chal in acquireChallenges)
                        if (chal.Worldtype == ChallengeWorldtypeAny && EnumerateConditions(chal).Any(cd => cd.Function == (uint)PapyrusFunctionIndex.GetIsID || cd.Function == (uint)PapyrusFunctionIndex.IsInList)) collectAllItems.Add(chal);
                    foreach (var chal in consumeChallenges)
                        if (chal.Worldtype == ChallengeWorldtypeAny && EnumerateConditions(chal).Any(cd => cd.Function == (uint)PapyrusFunctionIndex.GetIsID || cd.Function == (uint)PapyrusFunctionIndex.IsInList)) consumeAll.Add(chal);
                    foreach (var chal in locationChallenges)
                        if (chal.Worldtype == ChallengeWorldtypeAny && EnumerateConditions(chal).Any(cd => cd.Function == (uint)PapyrusFunctionIndex.GetInCurrentLocFormList)) discoverAll.Add(chal);
                    foreach (var chal in questChallenges)
                        if (chal.Worldtype == ChallengeWorldtypeAny && EnumerateConditions(chal).Any(cd => cd.Function == (uint)PapyrusFunctionIndex.GetIsID || cd.Function == (uint)PapyrusFunctionIndex.IsInList)) completeAll.Add(chal);
                    // Parents are any-world challenges with a sub-challenge list, or challenges
                    // with a blank tracked stat and no required count or count global.
                    parents = world.DataService
                        .Query<CHAL>(c => c.Worldtype == ChallengeWorldtypeAny
                                          && (c.Subchallengecompletionlist != 0 || (string.IsNullOrWhiteSpace(c.Trackedstatused) && c.Requiredcount == 0 && c.Requiredcountglobal == 0)))
                        .ToList();
                    Logging.Write(LogLevel.Debug, "ChallengeManager: indexed {0} pickup targets, {1} consume targets, {2} location targets, {3} quest targets, {4} camera targets, {5} collect-item challenges, {6} consume-item challenges, {7} discover-location challenges, {8} complete-quest challenges, {9} parent(bucket) challenges",
                        acquire.Count, consume.Count, discover.Count, quest.Count, camera.Count, collectAllItems.Count, consumeAll.Count, discoverAll.Count, completeAll.Count, parents.Count);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warn, "ChallengeManager event index build failed: {0}", ex);
                }
                // Publish under the lock once everything is built.
                collectItemChallenges = collectAllItems; consumeItemChallenges = consumeAll; discoverLocationChallenges = discoverAll; completeQuestChallenges = completeAll; parentChallenges = parents;
                // Assigned last because it is the flag tested outside the lock.
                itemAcquireChallenges = acquire; itemConsumeChallenges = consume; locationDiscoverChallenges = discover; questCompleteChallenges = quest; cameraPictureChallenges = camera;
            }
        }

        /// <summary>
        /// IsInList members are indexed one by one, so a challenge on a ten-form list appears under
        /// ten keys.
        /// </summary>
        private void IndexGetIsIdChallenges(Dictionary<uint, List<CHAL>> index, IEnumerable<CHAL> challenges)
        {
            foreach (var chal in challenges)
            {
                foreach (var condition in EnumerateConditions(chal))
                {
                    if (condition.Function == (uint)PapyrusFunctionIndex.GetIsID && condition.Paramone != 0)
                    {
                        AddIndexedChallenge(index, condition.Paramone, chal);
                    }
                    else if (condition.Function == (uint)PapyrusFunctionIndex.IsInList && condition.Paramone != 0)
                    {
                        var flst = world.DataService.Get<FLST>(condition.Paramone);
                        if (flst?.Formids is not null)
                        {
                            foreach (uint formId in flst.Formids)
                            {
                                AddIndexedChallenge(index, formId, chal);
                            }
                        }
                    }
                }
            }
        }

        private static void IndexLocationChallenges(Dictionary<uint, List<CHAL>> index, IEnumerable<CHAL> challenges)
        {
            foreach (var chal in challenges)
            {
                foreach (var condition in EnumerateConditions(chal))
                {
                    // Only the location parameter is a key here; other row types on location
                    // challenges are not indexed.
                    if (condition.Function == (uint)PapyrusFunctionIndex.GetInCurrentLocFormList && condition.Paramone != 0)
                    {
                        AddIndexedChallenge(index, condition.Paramone, chal);
                    }
                }
            }
        }

        /// <summary>
        /// Target 0 is ignored, and a challenge already listed under a key is not added again, so
        /// two rows naming one form still give a single entry.
        /// </summary>
        private static void AddIndexedChallenge(Dictionary<uint, List<CHAL>> index, uint targetFormId, CHAL chal)
        {
            if (targetFormId == 0) return;
            if (!index.TryGetValue(targetFormId, out var list)) index[targetFormId] = list = [];
            if (!list.Contains(chal)) list.Add(chal);
        }
        
        public void RecordStat(Actor player, string statName, uint amount = 1, ChallengeTarget target = null)
        {
            // The leaderboard sees every stat name; only names the stat table resolves go on to
            // challenge crediting.
            world.SurvivalLeaderboard?.OnStat(player, statName, amount, target);
            if (ChallengeStatTable.TryGetStatId(statName, out uint statId)) RecordStatId(player, statId, amount, target);
        }

        // Kill crediting: players count as player kills only; otherwise the total, every kill stat whose keyword
        // the victim carries, and the giant-creature stat.
        public void OnActorKilled(Actor killer, Actor victim)
        {
            // Needs a session-bound killer; self-kills and null victims count nothing.
            if (killer?.IsSessionBound != true || victim is null || victim == killer) return;
            ChallengeTarget target = ChallengeTarget.Of(victim);
            // A session-bound victim is a player.
            if (victim.IsSessionBound) { RecordStat(killer, "Players Killed", 1, target); return; } // PVP never feeds creature stats.
            RecordStat(killer, "Total Enemies Killed", 1, target);
            // Every KillStats entry whose keyword the victim carries is credited, so one kill can
            // count toward several stats.
            foreach (var (stat, keyword) in KillStats) if (TargetHasKeyword(target, keyword)) RecordStat(killer, stat, 1, target);
            if (TargetHasKeyword(target, ActorTypeHuge)) RecordStat(killer, "Giant Creatures Killed", 1, target);
        }

        // Crafting: the created form's signature decides the subtype - weapons and armor get their own stats.
        public void OnItemCrafted(Actor player, uint createdFormId)
        {
            // Both general crafting stats are credited before the subtype is decided.
            ChallengeTarget target = ChallengeTarget.Form(createdFormId);
            RecordStat(player, "Item Crafted", 1, target);
            RecordStat(player, "Items Crafted or Scrapped", 1, target);
            // A null signature lookup credits neither subtype stat.
            switch (world.DataService.GetSignatureByFormID(createdFormId)?.Signature)
            {
                case WorldSpaceSignature.Armor: RecordStat(player, "Armors Crafted", 1, target); break;
                case WorldSpaceSignature.Weapon: RecordStat(player, "Weapons Crafted", 1, target); break;
            }
        }

        public void OnWorkshopObjectPlaced(Actor player, uint placedBaseFormId)
        {
            // 0 means no recipe in the map produces this base form.
            uint recipe = ResolveWorkshopRecipe(placedBaseFormId);

            RecordStat(player, "Workshop Objects Crafted", 1, ChallengeTarget.Form(recipe != 0 ? recipe : placedBaseFormId)); // target form: the recipe, base as fallback
            // This stat is credited against the placed base form, not the recipe.
            RecordStat(player, "Items Crafted or Scrapped", 1, ChallengeTarget.Form(placedBaseFormId));
        }

        // Scrapping: the item counts as scrapped, and each produced component adds its amount to Components Added.
        public void OnItemScrapped(Actor player, uint itemFormId, uint count = 1, IEnumerable<(uint componentFormId, uint makes)> components = null)
        {
            // A count of 0 is raised to 1 for both item stats.
            ChallengeTarget target = ChallengeTarget.Form(itemFormId);
            RecordStat(player, "Items Scrapped", Math.Max(1u, count), target);
            RecordStat(player, "Items Crafted or Scrapped", Math.Max(1u, count), target);
            // A null sequence means no components; zero ids and zero amounts are skipped.
            foreach (var (componentFormId, makes) in components ?? Enumerable.Empty<(uint, uint)>())
                if (componentFormId != 0 && makes > 0) RecordStat(player, "Components Added", makes, ChallengeTarget.Form(componentFormId));
        }

        // Terminal hacking success: the overall count plus the band for the terminal's lock level.
        public void OnTerminalHacked(Actor player, uint terminalBaseFormId, LockLevel level)
        {
            ChallengeTarget target = ChallengeTarget.Form(terminalBaseFormId);
            RecordStat(player, "Computers Hacked", 1, target);
            // Lock levels outside these four bands credit only the overall stat.
            string band = level switch
            {
                LockLevel.Easy => "Easy Computers Hacked",
                LockLevel.Average => "Average Computers Hacked",
                LockLevel.Hard => "Hard Computers Hacked",
                LockLevel.VeryHard => "Very Hard Computers Hacked",
                _ => null
            };
            if (band != null) RecordStat(player, band, 1, target);
        }

        /// <summary>
        /// Only COBJ records with a nonzero created object and at least one category enter the map;
        /// TryAdd keeps the first recipe seen for each created object.
        /// </summary>
        private uint ResolveWorkshopRecipe(uint createdFormId)
        {
            if (recipeByCreatedObject == null)
            {
                lock (statIndexLock)
                {
                    if (recipeByCreatedObject == null)
                    {
                        var map = new Dictionary<uint, uint>();
                        foreach (var cobj in world.DataService.GetAll<COBJ>())
                            if (cobj.Createdobject != 0 && cobj.Category is { Count: > 0 }) map.TryAdd(cobj.Createdobject, cobj.FormID);
                        recipeByCreatedObject = map;
                    }
                }
            }
            // Forms without a recipe give 0.
            return recipeByCreatedObject.TryGetValue(createdFormId, out uint recipe) ? recipe : 0;
        }

        // Delta into one tracked stat. Challenge conditions are matched against the event target here.
        private void RecordStatId(Actor player, uint statId, uint amount, ChallengeTarget target)
        {
            // Events for actors that are not their session's active actor are dropped, as in Tick.
            if (amount == 0 || player?.IsSessionBound != true || player.Session?.ActiveActor != player) return;
            // Refreshes a stale rotation first, so IsChallengeLive checks today's SentChallenges
            // and not yesterday's.
            EnsureCurrentRotation(player);
            var session = player.Session;
            var flush = new List<uint>();
            var newlyCompleted = new List<CHAL>();

            // A challenge counts this event only if it is live, not completed for its current
            // period and its conditions pass against the target.
            foreach (var chal in GetChallengesForStat(statId))
            {
                
                if (!IsChallengeLive(player, chal)
                    || IsChallengeCompleted(player, chal)
                    || !ChallengeConditionsPass(chal, player, target)) continue;

                // The counter saturates at uint.MaxValue, and the new value is mirrored to the
                // tracker.
                uint count = AddChallengeCount(player, chal, amount);
                player.SetChallengeTrackerProgress(chal.FormID, count);

                // Threshold 0 never completes; the count is still tracked.
                uint threshold = ResolveThreshold(chal);

                bool justCompleted = false;
                // Add returns false if another path already completed it, so the unlock fires
                // once.
                if (threshold != 0 && count >= threshold) lock (player.CompletedChallenges) justCompleted = player.CompletedChallenges.Add(chal.FormID);
                // Newly completed challenges are flushed by OnChallengeUnlocked, so only the rest
                // go into this flush list.
                if (justCompleted) newlyCompleted.Add(chal);
                else flush.Add(chal.FormID);
                Logging.Write(LogLevel.Info, "Challenge {0} ({1}) for {2}: {3}/{4}{5}", chal.FormID.ToHex(), chal.EditorId, player.EntityId.ToHex(), count, threshold, justCompleted ? " (COMPLETED)" : "");
            }

            // The actor's stat total is updated even when no challenge matched the event.
            player.RecordStatTotal(statId, target?.FormId ?? 0, amount);
            // Progress-only changes are flushed before any unlock runs.
            if (flush.Count > 0) FlushChallengeTrackerComponents(session, flush);
            // Unlocks run after the flush, and Challenges Completed is recorded only after all
            // unlocks; that nested RecordStat can itself complete challenges tracking that stat.
            foreach (var chal in newlyCompleted) OnChallengeUnlocked(session, chal);
            foreach (var chal in newlyCompleted) RecordStat(player, "Challenges Completed", 1, ChallengeTarget.Form(chal.FormID));
        }
        
        /// <summary>
        /// Challenges with a sub-challenge list are left out, so parents progress only through
        /// roll-up.
        /// </summary>
        private List<CHAL> GetChallengesForStat(uint statId)
        {
            if (challengesByStat == null)
            {
                lock (statIndexLock)
                {
                    if (challengesByStat == null)
                    {
                        var map = new Dictionary<uint, List<CHAL>>();
                        foreach (var chal in world.DataService.Query<CHAL>(c => c.Worldtype == ChallengeWorldtypeAny))
                            if (chal.Subchallengecompletionlist == 0 && ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out uint s)) (map.TryGetValue(s, out var l) ? l : map[s] = l = []).Add(chal);
                        challengesByStat = map;
                    }
                }
            }
            // An unknown stat gives a new empty list.
            return challengesByStat.TryGetValue(statId, out var list) ? list : [];
        }

        // Dailies/weeklies progress only while currently sent; lifetime challenges always progress.
        private static bool IsChallengeLive(Actor player, CHAL chal)
            => chal.Challengefrequency == (byte)ChallengeFrequency.Lifetime || player.SentChallenges.ContainsKey(chal.FormID);

        /// <summary>
        /// A daily or weekly counts as completed only while its counter belongs to the current
        /// period. A completion left over from an older period reads as not completed even before
        /// ExpireTimedChallenges removes it.
        /// </summary>
        private bool IsChallengeCompleted(Actor player, CHAL chal)
        {
            // The lock covers only the membership test.
            lock (player.CompletedChallenges) if (!player.CompletedChallenges.Contains(chal.FormID)) return false;

            if (chal.Challengefrequency == (byte)ChallengeFrequency.Lifetime) return true; // lifetime completions are sticky
            lock (player.ChallengeCounters) return player.ChallengeCounters.TryGetValue(chal.FormID, out var counter) && counter.Period == CurrentPeriod(chal);
        }

        private static int CurrentPeriod(CHAL chal) => ChallengePeriods.Current(chal.Challengefrequency, DateTime.UtcNow);

        // A counter from a past period reads as 0. A lifetime challenge without a counter is seeded from the actor's stat totals.
        internal uint GetChallengeCount(Actor player, CHAL chal)
        {
            int period = CurrentPeriod(chal);
            lock (player.ChallengeCounters)
                if (player.ChallengeCounters.TryGetValue(chal.FormID, out var counter)) return counter.Period == period ? counter.Amount : 0;
            // With no counter yet, a lifetime stat challenge is seeded from the actor's totals: 12
            // earlier kills of a targeted form make a new lifetime kill challenge start at 12. A
            // total of 0 stores nothing.
            if (chal.Challengefrequency == (byte)ChallengeFrequency.Lifetime && ChallengeStatTable.TryGetStatId(chal.Trackedstatused, out uint statId)
                && ComputeChallengeAmount(player, statId, ResolveConditionTargetFormIds(chal), ResolveProgressTargetFormId(chal)) is uint total && total > 0)
            {
                lock (player.ChallengeCounters)
                    player.ChallengeCounters[chal.FormID] = new ChallengeCounter { FormId = chal.FormID, Amount = total, Period = 0 };
                return total;
            }
            return 0;
        }

        private uint AddChallengeCount(Actor player, CHAL chal, uint amount)
        {
            // Summed in 64 bits then clamped: 4294967290 + 10 gives 4294967295 instead of
            // wrapping.
            uint count = (uint)Math.Min(uint.MaxValue, (ulong)GetChallengeCount(player, chal) + amount);
            SetChallengeCount(player, chal, count);
            return count;
        }

        /// <summary>
        /// Overwrites the counter and stamps it with the challenge's current period.
        /// </summary>
        private static void SetChallengeCount(Actor player, CHAL chal, uint value)
        {
            lock (player.ChallengeCounters)
                player.ChallengeCounters[chal.FormID] = new ChallengeCounter { FormId = chal.FormID, Amount = value, Period = CurrentPeriod(chal) };
        }

        // Drops daily/weekly counters and completions from past periods and clears their tracker progress.
        private void ExpireTimedChallenges(Actor player)
        {
            // Ids are collected into a list first, because the dictionary cannot be changed while
            // its values are enumerated.
            lock (player.ChallengeCounters)
                foreach (uint id in player.ChallengeCounters.Values
                    .Where(c => world.DataService.Get<CHAL>(c.FormId) is CHAL chal && (ChallengeFrequency)chal.Challengefrequency is ChallengeFrequency.Daily or ChallengeFrequency.Weekly && c.Period != CurrentPeriod(chal))
                    .Select(c => c.FormId).ToList())
                {
                    player.ChallengeCounters.Remove(id);
                    // Tracker progress is zeroed for each dropped counter.
                    player.SetChallengeTrackerProgress(id, 0);
                }

            // A timed completion is kept only while the challenge still has a current-period
            // counter; lifetime completions and ids that DataService cannot resolve stay.
            lock (player.CompletedChallenges) player.CompletedChallenges.RemoveWhere(id =>
            {
                if (world.DataService.Get<CHAL>(id) is not CHAL chal || (ChallengeFrequency)chal.Challengefrequency is not (ChallengeFrequency.Daily or ChallengeFrequency.Weekly) || HasCurrentCounter(player, chal)) return false;
                player.SetChallengeTrackerProgress(id, 0);
                return true;
            });
        }

        private static bool HasCurrentCounter(Actor player, CHAL chal)
        {
            lock (player.ChallengeCounters)
                return player.ChallengeCounters.TryGetValue(chal.FormID, out var counter) && counter.Period == CurrentPeriod(chal);
        }
        
        // Back-credit of progress persisted on the actor (level ups, completed quests, known recipes, played
        // time, map markers) into the lifetime challenge counters.
        private void BackCreditFromState(Actor player)
        {
            // Only session-bound actors are back-credited.
            if (player?.IsSessionBound != true) return;

            // new ChallengeTarget[1] holds one null target, so Level Up challenges whose
            // conditions pass without a target are raised to 1 at most (perEvent false).
            BackCredit(player, "Level Up", new ChallengeTarget[1], perEvent: false);

            // Quest indexes below 1 are skipped, and indexes the data service cannot map, by
            // throwing or by returning 0, are dropped.
            var completedQuests = (player.completedQuestIndexes ?? []).Distinct().Where(index => index >= 1).Select(index =>
            {
                try { return world.DataService.GetQUSTForm(index); } catch { return 0u; }
            }).Where(id => id != 0);
            BackCredit(player, QuestsCompletedStat, completedQuests.Select(ChallengeTarget.Form), perEvent: true);

            // Recipe indexes that map to form 0 are dropped.
            var knownRecipes = (player.known_COBJ_Recipes ?? []).Distinct().Select(index => world.DataService.GetCOBJForm(index)).Where(id => id != 0);
            BackCredit(player, "Recipes Learned", knownRecipes.Select(ChallengeTarget.Form), perEvent: true);

            // Whole hours, rounded down: 9000 seconds gives 2.
            uint hours = (uint)Math.Min(uint.MaxValue, player.PlayedSeconds / 3600d);
            if (hours > 0 && ChallengeStatTable.TryGetStatId("Hours Played", out uint playedStatId))
                foreach (var chal in GetChallengesForStat(playedStatId))
                    if (chal.Challengefrequency == (byte)ChallengeFrequency.Lifetime && !IsChallengeCompleted(player, chal) && hours > GetChallengeCount(player, chal) && ChallengeConditionsPass(chal, player, null))
                    {
                        SetChallengeCount(player, chal, hours);
                        uint threshold = ResolveThreshold(chal);
                        if (threshold != 0 && hours >= threshold) lock (player.CompletedChallenges) player.CompletedChallenges.Add(chal.FormID);
                    }

            // Only markers whose flag is ReachableRemovable count as discovered.
            var discoveredLocations = (player.MapMarkers ?? []).Where(kv => kv.Value == MapMarkerFlags.ReachableRemovable)
                .Select(kv => kv.Key);
            BackCredit(player, LocationsDiscoveredStat, discoveredLocations.Select(ChallengeTarget.Form), perEvent: true);
        }

        // Raises lifetime counters to the number of matching targets (no wire send - completions surface through the challenge list).
        private void BackCredit(Actor player, string statName, IEnumerable<ChallengeTarget> targets, bool perEvent = true)
        {
            // An unknown stat or an empty target list does nothing.
            if (!ChallengeStatTable.TryGetStatId(statName, out uint statId)) return;

            // Materialized once, because the lazy query would otherwise run again for each
            // challenge.
            var targetList = targets.ToList();
            if (targetList.Count == 0) return;

            foreach (var chal in GetChallengesForStat(statId))
            {
                if (chal.Challengefrequency != (byte)ChallengeFrequency.Lifetime || IsChallengeCompleted(player, chal)) continue;

                // Counts the targets that pass the challenge's conditions: 40 completed quests of
                // which 7 satisfy an IsInList row give 7.
                uint count = (uint)targetList.Count(t => ChallengeConditionsPass(chal, player, t));
                if (!perEvent) count = Math.Min(count, 1u);
                // Counters are only raised, so live progress above the back-credit count is kept.
                if (count <= GetChallengeCount(player, chal)) continue;

                SetChallengeCount(player, chal, count);
                uint threshold = ResolveThreshold(chal);
                // Completion is recorded silently; rewards and roll-up do not run here.
                if (threshold != 0 && count >= threshold) lock (player.CompletedChallenges) player.CompletedChallenges.Add(chal.FormID);

                Logging.Write(LogLevel.Info, "Challenge back-credit {0} ({1}) for {2}: {3}/{4}", chal.FormID.ToHex(), chal.EditorId, player.EntityId.ToHex(), count, threshold);
            }
        }

        // Conditions against the event target; rows with the OR flag join the following row's group.
        private bool ChallengeConditionsPass(CHAL chal, Actor player, ChallengeTarget target)
        {
            // A challenge with no rows passes every target.
            var rows = EnumerateConditions(chal).ToList();
            if (rows.Count == 0) return true;
            // pass is the AND over groups; group is the OR within the group being built.
            bool pass = true, group = false;
            
            for (int i = 0; i < rows.Count; ++i)
            {
                group |= EvaluateChallengeRow(rows[i], player, target);

                // Bit 0 of Type is the OR flag. An OR row that is the last row still closes its
                // group.
                if ((rows[i].Type & 1) != 0 && i < rows.Count - 1) continue;
                
                // Rows A (OR), B and C give (A or B) and C.
                pass &= group;
                group = false;
            }
            
            return pass;
        }

        /// <summary>
        /// A nonzero Runon means the row is judged on the event target; zero means on the player.
        /// </summary>
        private bool EvaluateChallengeRow(ConditionsStruct row, Actor player, ChallengeTarget target)
        {
            var function = (PapyrusFunctionIndex)row.Function;
            bool vsTarget = row.Runon != 0;
            // Crafted-count rows test whether the target form is a COBJ whose categories contain
            // the parameter; crafted-recipe rows test the target id itself. Both are handled
            // whatever Runon says.
            float? left = function switch
            {
                PapyrusFunctionIndex.GetItemCraftedCount => target is null ? 0f : world.DataService.Get<COBJ>(target.FormId)?.Category?.Contains(row.Paramone) ?? false ? 1f : 0f,
                PapyrusFunctionIndex.GetIsCraftedRecipe => target is null ? 0f : target.FormId == row.Paramone ? 1f : 0f,
                _ => vsTarget ? TargetConditionValue(function, row, target) : null
            };
            // A value from the switch is compared using the row's own operator and comparison
            // value.
            if (left is not null) return CompareConditionRow(left.Value, row);

            // HasSpell on the player reads the active mutations: 1 if the spell is active, else 0.
            if (!vsTarget && function == PapyrusFunctionIndex.HasSpell)
                return CompareConditionRow(player.ActiveMutations.Contains(row.Paramone) ? 1f : 0f, row);
            // Counts the active mutations whose keywords include the parameter.
            if (!vsTarget && function == PapyrusFunctionIndex.GetSpellCountWithKeyword)
                return CompareConditionRow(player.ActiveMutations.Count(spell => world.DataService.GetRawKeywords(spell).Contains(row.Paramone)), row);
            // Target rows that no local case could value need an actor target; otherwise the row
            // fails through Unsupported.
            if (vsTarget && target?.Actor is null) return Unsupported(function, "target is not an actor");

            // Everything else goes through the story manager's condition check as a single row.
            var single = new ConditionsStruct
            {
                Type = row.Type & ~1,
                Comparisonvalue = row.Comparisonvalue,
                Function = row.Function,
                Paramone = row.Paramone,
                Paramtwo = row.Paramtwo,
                Paramthree = row.Paramthree,
                Runon = vsTarget ? 1 : 0,
                Comparisonglobal = row.Comparisonglobal,
                TypeValue = row.TypeValue,
                ParamoneString = row.ParamoneString,
                ParamtwoString = row.ParamtwoString
            };
            // The copy above clears the OR bit, so the story manager judges the row alone, since
            // ChallengeConditionsPass already does the grouping. Player rows also carry the
            // current challenge location when one is set.
            var eventData = new StoryManagerEventData { actor = player, targetActor = vsTarget ? target.Actor : null };
            if (!vsTarget && player.CurrentChallengeLocation != 0) eventData.locationId = player.CurrentChallengeLocation;
            // The story manager reports unsupported functions through the out flag; such rows
            // fail.
            bool passed = world.StoryManager.CheckConditions(new List<ConditionsStruct> { single }, eventData, out bool unsupported, 0, 0, false, 0);
            if (unsupported) return Unsupported(function, vsTarget ? "target" : "subject");
            return passed;
        }

        // Target-side value of a condition row, or null when the row is not evaluated against the target here.
        private float? TargetConditionValue(PapyrusFunctionIndex function, ConditionsStruct row, ChallengeTarget target)
        {
            switch (function)
            {
                case PapyrusFunctionIndex.GetIsID:
                    // Matches the target's own form and, for actors, the base NPC, race and
                    // original form.
                    return target is not null && TargetForms(target).Contains(row.Paramone) ? 1f : 0f;
                case PapyrusFunctionIndex.IsInList:
                    var formIds = world.DataService.Get<FLST>(row.Paramone)?.Formids;
                    // True when any of the target's forms is a member of the list; a missing list
                    // gives 0.
                    return target is not null && formIds is not null && TargetForms(target).Any(formIds.Contains) ? 1f : 0f;
                case PapyrusFunctionIndex.HasKeyword:
                    return TargetHasKeyword(target, row.Paramone) ? 1f : 0f;
                case PapyrusFunctionIndex.GetIsRace:
                    // Actor targets compare their race; form-only targets compare the form itself.
                    if (target?.Actor is not null) return target.Actor.Race.GetFormID() == row.Paramone ? 1f : 0f;
                    return target is not null && target.FormId == row.Paramone ? 1f : 0f;
                case PapyrusFunctionIndex.GetInCurrentLocFormList:
                    // For actor targets this returns null, leaving the row to the story manager
                    // with the actor.
                    if (target?.Actor is not null) return null;
                    // A form-only target, such as a discovered location, matches when the wanted
                    // location is that form or one of its parents.
                    return target is not null && LocationChainContains(target.FormId, row.Paramone) ? 1f : 0f;
                default:
                    return null;
            }
        }

        // Rows that cannot be evaluated fail; the reason is logged once per function and reason.
        private bool Unsupported(PapyrusFunctionIndex function, string why)
        {
            string key = $"{function}/{why}";
            // A repeated key returns false at once without logging.
            lock (loggedUnsupportedConditions) if (!loggedUnsupportedConditions.Add(key)) return false;
            Logging.Write(LogLevel.Debug, "Challenge condition {0} not evaluable ({1}) - rows using it fail", function, why);
            return false;
        }

        // Formids a challenge condition can compare for a target: its own plus, for actors, the base NPC, race and original formid.
        private static IEnumerable<uint> TargetForms(ChallengeTarget target)
        {
            // A target form id of 0 is left out.
            if (target.FormId != 0) yield return target.FormId;
            if (target.Actor is not null)
            {
                yield return target.Actor.baseNPCType.GetFormID();
                yield return target.Actor.Race.GetFormID();
                if (target.Actor.originalFormID != 0) yield return target.Actor.originalFormID;
            }
        }

        // Actors: their own keywords, then the base NPC's and the race's; other targets: the form's raw keywords.
        private bool TargetHasKeyword(ChallengeTarget target, uint keyword)
        {
            if (target is null) return false;
            if (target.Actor is not null)
            {
                // The actor keyword test takes 0x plus eight upper-case hex digits, so 255 becomes
                // 0x000000FF.
                if (target.Actor.HasKeyword("0x" + keyword.ToString("X8"))) return true;
                return world.DataService.GetRawKeywords(target.Actor.baseNPCType.GetFormID()).Contains(keyword)
                    || world.DataService.GetRawKeywords(target.Actor.Race.GetFormID()).Contains(keyword);
            }
            // Non-actor targets use the raw keywords of their form.
            return world.DataService.GetRawKeywords(target.FormId).Contains(keyword);
        }

        // Walks the location's parent chain (depth-limited, so parent loops end).
        private bool LocationChainContains(uint locationId, uint wanted)
        {
            // Up to 16 links are checked, starting with the location itself; a missing LCTN or a
            // zero parent ends the walk.
            for (int depth = 0; locationId != 0 && depth < 16; ++depth, locationId = world.DataService.Get<LCTN>(locationId)?.Parentlocation ?? 0)
                if (locationId == wanted) return true;
            return false;
        }
        
        // Comparison operator in the top three bits of Type; bit 4 means compare against a global's value.
        private bool CompareConditionRow(float actual, ConditionsStruct row)
        {
            float cmp = row.Comparisonvalue;
            // A Type with bit value 4 set takes the global id from Comparisonglobal, else
            // TypeValue, else the raw bits of Comparisonvalue read as a uint. A missing GLOB falls
            // back to the literal Comparisonvalue.
            if ((row.Type & 4) != 0)
            {
                uint global = row.Comparisonglobal != 0 ? row.Comparisonglobal : row.TypeValue != 0 ? row.TypeValue : BitConverter.ToUInt32(BitConverter.GetBytes(row.Comparisonvalue), 0);
                cmp = world.DataService.Get<GLOB>(global)?.Fltv ?? row.Comparisonvalue;
            }
            // Operator values 0xC0 and 0xE0 fail the row. A Type of 0x64 with Comparisonglobal set
            // compares actual >= that global's value.
            return (row.Type & 0xE0) switch
            {
                0x00 => actual == cmp,
                0x20 => actual != cmp,
                0x40 => actual > cmp,
                0x60 => actual >= cmp,
                0x80 => actual < cmp,
                0xA0 => actual <= cmp,
                _ => false
            };
        }

        /// <summary>
        /// Stat names paired with keyword form ids for OnActorKilled; a name the stat table does
        /// not know credits nothing.
        /// </summary>
        private static readonly (string stat, uint keyword)[] KillStats =
        [
            ("Total Creatures Killed", 79765u), ("Total Robots Killed", 183155u), ("Total Animals Killed", 79768u),
            ("Total Insects Killed", 165484u), ("Total Cryptids Killed", 3349186u), ("Alien Killed", 3349176u), ("Angler Killed", 3349179u),
            ("Assaultrons Destroyed", 3349184u), ("Beavers Killed", 1138395u), ("Brahmin Slaughtered", 5152789u), ("Behemoths Killed", 1373861u),
            ("Bloodbugs Killed", 1293771u), ("Canines Killed", 137936u), ("Chickens Killed", 277910u), ("Deathclaws Killed", 202666u),
            ("Eyebots Destroyed", 3349173u), ("Feral Ghouls Killed", 439538u), ("Flatwoods Monsters Killed", 2860416u), ("Fog Crawlers Killed", 5152790u),
            ("Foxes Killed", 5202157u), ("Glowing Ones Killed", 1547360u), ("Grafton Monsters Killed", 1293777u), ("Liberators Destroyed", 5152791u),
            ("Mirelurks Killed", 183153u), ("Mothmen Killed", 2860411u), ("Mr. Handys Destroyed", 5152792u), ("Mole Miners Killed", 3349190u),
            ("Molerats Killed", 183152u), ("Mutated Wolves Killed", 1298277u), ("Opossoms Killed", 5202153u), ("Protectrons Destroyed", 5152793u),
            ("Rabbits Killed", 3349183u), ("Rad Ants Killed", 1298288u), ("Rad Roaches Killed", 1298445u), ("Rad Scorpions Killed", 407262u),
            ("Rad Stags Slaughtered", 593493u), ("Scorched Killed", 379649u), ("Scorchbeasts Killed", 1298522u), ("Sentry Bots Destroyed", 5152794u),
            ("Scorchbeast Queens Killed", 2124390u), ("Snallygasters Killed", 1298459u), ("Squirrels Killed", 5202144u), ("Stingwings Killed", 1298492u),
            ("Super Mutants Killed", 448438u), ("Ticks Killed", 1298520u), ("Toads Killed", 5202150u), ("Turrets Destroyed", 732147u),
            ("Vertibots Destroyed", 5152795u), ("Wendigo Killed", 1207977u), ("Yao Guais Killed", 736643u)
        ];
    }
}
