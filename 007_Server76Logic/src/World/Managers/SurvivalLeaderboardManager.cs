/*
 * Keeps per-character survival stats for a leaderboard world and sends each connected player a
 * leaderboard feed. Stat events, bounty payouts and deaths go through Add, which uses Ensure to
 * create or reconcile the character's in-memory entry. Tick turns frame time into whole seconds
 * alive and wanted, pushes feeds over chat, and periodically writes the index to a JSON file. The
 * gate lock guards the entries, time carries and version counter. The index loads lazily on first
 * use, and saves are skipped until that load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.WebMessages.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Feeds and maintains the in-game survival leaderboard: a server-authoritative index
/// served from memory. Stats ride the character save; the index is rebuilt from those
/// stats and snapshotted to World/SurvivalLeaderboard.json.
/// </summary>
public sealed class SurvivalLeaderboardManager
{
    /// <summary>
    /// Share of the victim's survival score credited to a session-bound killer: a victim holding
    /// 1000 gives the killer floor(1000 × 0.25) = 250.
    /// </summary>
    public const double KillerScoreStealFraction = 0.25;

    /// <summary>
    /// How often Tick checks for pushes; while a significant change is pending, every check can
    /// push.
    /// </summary>
    private const double SignificantPushSeconds = 1.0;
    /// <summary>
    /// Minimum gap between pushes to a session when only time stats changed.
    /// </summary>
    private const double TimePushSeconds = 15.0;
    /// <summary>
    /// Interval between index saves, also used as the delay before retrying a failed load.
    /// </summary>
    private const double IndexSaveSeconds = 60.0;
    private const double FriendCacheSeconds = 30;
    /// <summary>
    /// UTF-8 byte cap for one feed; BuildFeedFor shrinks the top list until the feed fits.
    /// </summary>
    private const int MaxFrameBytes = 60000;

    private readonly WorldStateService world;
    private readonly object gate = new();
    /// <summary>
    /// Keyed by player session id, the same id used as CharacterId.
    /// </summary>
    private readonly Dictionary<uint, SurvivalLeaderboardEntry> entries = new();
    /// <summary>
    /// Fractional seconds not yet credited, per character; removed on death so a new life starts
    /// with no leftover.
    /// </summary>
    private readonly Dictionary<uint, (double Time, double Wanted)> timeCarry = new();
    /// <summary>
    /// Actors already merged with the current index; Ensure takes its fast path for these.
    /// </summary>
    private readonly ConditionalWeakTable<Actor, object> reconciled = new();
    /// <summary>
    /// Per-session push bookkeeping, held weakly so it lives only as long as the session object.
    /// </summary>
    private readonly ConditionalWeakTable<AccountSession, PushState> pushes = new();
    private readonly Dictionary<Guid, (DateTime At, HashSet<Guid> Buids)> friendCache = new();
    private bool loaded;
    private DateTime loadRetryUtc;
    /// <summary>
    /// Set by any change except time accrual; cleared after a push pass that sent at least one
    /// feed.
    /// </summary>
    private bool significant;
    private bool indexDirty;
    /// <summary>
    /// Bumped on every change; sessions whose stored Version differs are candidates for a push.
    /// </summary>
    private long version = 1;
    private double sincePushCheck, sinceIndexSave;

    private sealed class PushState
    {
        public Stream Socket;
        public long Version;
        public DateTime At;
    }

    public SurvivalLeaderboardManager(WorldStateService world)
    {
        this.world = world;
        // With no event service, deaths never reach OnPlayerDeath.
        world.EventService?.SubscribePlayerDeath(OnPlayerDeath);
    }

    private bool Active => world.WorldType == WorldTypes.SurvivalLeaderboard;
    private static int Week => ChallengePeriods.Week(DateTime.UtcNow);

    private static string IndexPath => Path.Combine(Settings.Instance.ServerDataPath ?? ".", "World", "SurvivalLeaderboard.json");

    // ── Feed points ──

    public void OnStat(Actor player, string statName, uint amount, ChallengeTarget target)
    {
        if (!Active || amount == 0 || player?.IsSessionBound != true)
            return;

        switch (statName)
        {
            case "Players Killed":
                Add(player, SurvivalStat.PlayerKills, amount);
                break;
            case "Total Enemies Killed":
                Add(player, SurvivalStat.EnemyKills, amount);
                break;
            case "Workshops Claimed":
                Add(player, SurvivalStat.WorkshopsClaimed, amount);
                break;
            case "Experience Gained":
                Add(player, SurvivalStat.XpGained, amount);
                // Experience counts twice, as XpGained and as SurvivalScore, the stat that deaths
                // share with killers.
                Add(player, SurvivalStat.SurvivalScore, amount);
                break;
            case "Quests Completed":
                // Only quests whose record has the Event or WorldEvent type count; a null target
                // or a missing record counts nothing.
                QUST quest = target != null ? world.DataService.Get<QUST>(target.FormId) : null;
                if (quest?.General?.QuestType is Server76.Logic.ESM.Signatures.QuestType.Event or Server76.Logic.ESM.Signatures.QuestType.WorldEvent)
                    Add(player, SurvivalStat.EventsCompleted, amount);
                break;
        }
    }

    public void OnBountyCollected(Actor hunter, int caps)
    {
        if (!Active || caps <= 0)
            return;
        // A hunter without a bound session gets no entry from Ensure, so nothing is added.
        Add(hunter, SurvivalStat.BountyCollected, caps);
    }

    private void OnPlayerDeath(Actor victim, Actor killer)
    {
        if (!Active || victim?.IsSessionBound != true)
            return;
        SurvivalLeaderboardEntry e = Ensure(victim);
        if (e == null)
            return;

        // Read before EndLife runs below, so the killer's share is based on the victim's score
        // before the life ends.
        long score = e.Stats.Current((int)SurvivalStat.SurvivalScore);
        // Self-kills, null killers, unbound killers and zero scores credit nothing.
        if (killer != null && !ReferenceEquals(killer, victim) && killer.IsSessionBound && score > 0)
            Add(killer, SurvivalStat.SurvivalScore, (long)Math.Floor(score * KillerScoreStealFraction));

        DateTime now = DateTime.UtcNow;
        lock (gate)
        {
            e.Stats.EndLife(now, Week);
            e.LastDeathUtc = now;
            timeCarry.Remove(e.CharacterId);
            MarkChanged(isSignificant: true);
        }
        // A death saves the index at once rather than waiting for the periodic save.
        SaveIndex();
    }

    private void Add(Actor player, SurvivalStat stat, long amount)
    {
        SurvivalLeaderboardEntry e = Ensure(player);
        if (e == null || amount <= 0)
            return;
        e.Stats.Add((int)stat, amount, Week);
        lock (gate)
            MarkChanged(isSignificant: stat != SurvivalStat.TimeAlive && stat != SurvivalStat.TimeWanted);
    }

    private void MarkChanged(bool isSignificant)
    {
        version++;
        indexDirty = true;
        significant |= isSignificant;
    }

    // ── Entry lifecycle ──

    /// <summary>
    /// The connected player's leaderboard entry, reconciled with its live stats record:
    /// the index entry and the save-state record share the same stats object (a login's
    /// fresh record merges the index's best values). Null when unbound.
    /// </summary>
    private SurvivalLeaderboardEntry Ensure(Actor actor)
    {
        AccountSession session = actor?.Session;
        uint id = session?.PlayerSession?.Id ?? 0;
        if (id == 0)
            return null;

        lock (gate)
        {
            EnsureLoaded();
            // Once an actor is reconciled and its entry is still indexed, the entry is returned
            // without merging again.
            if (reconciled.TryGetValue(actor, out _) && entries.TryGetValue(id, out SurvivalLeaderboardEntry fast))
                return fast;

            // An actor with no stats record starts a fresh one whose life begins now.
            SurvivalLeaderboardStats stats = actor.SurvivalLeaderboard
                                          ?? (actor.SurvivalLeaderboard = new SurvivalLeaderboardStats
                                             { LifeStartedUtc = DateTime.UtcNow, Week = Week });
            entries.TryGetValue(id, out SurvivalLeaderboardEntry indexEntry);
            // Merging happens only when the index holds a different stats object, such as one
            // loaded from the file.
            if (indexEntry != null && !ReferenceEquals(indexEntry.Stats, stats))
            {
                if (indexEntry.LastDeathUtc > stats.LifeStartedUtc)
                    stats.EndLife(indexEntry.LastDeathUtc, Week); // the life its death ended never got to
                stats.MergeBest(indexEntry.Stats, Week);
            }
            // Brings the record up to the current week after any merge.
            stats.RollWeek(Week);

            // Same reference as actor.SurvivalLeaderboard: save-state saves persist it.
            var entry = new SurvivalLeaderboardEntry
            {
                CharacterId = id,
                AccountBuid = session.AccountInfo?.MasterUidAndBuid ?? Guid.Empty,
                Name        = actor.Name,
                LastDeathUtc = indexEntry?.LastDeathUtc ?? default,
                Stats        = stats
            };
            // Replaces the index entry so the index and the actor share one stats object; the name
            // is refreshed from the actor.
            entries[id] = entry;
            reconciled.AddOrUpdate(actor, entry);
            // Each reconciliation counts as significant, so a player who has just joined appears
            // in feeds at the next check.
            MarkChanged(isSignificant: true);
            return entry;
        }
    }

    private void EnsureLoaded()
    {
        // After a failed load, further attempts wait until loadRetryUtc.
        if (loaded || DateTime.UtcNow < loadRetryUtc)
            return;
        // Set before reading; cleared again when the file can't be read, so the load is retried
        // after IndexSaveSeconds and saves wait until it succeeds.
        loaded = true;
        try
        {
            // A missing file leaves loaded set, with only the in-memory entries.
            if (!File.Exists(IndexPath))
                return;
            // Null entries, zero ids and entries without stats are skipped; a loaded entry
            // replaces any in-memory entry with the same id.
            foreach (SurvivalLeaderboardEntry e in Json.Deserialize<List<SurvivalLeaderboardEntry>>(File.ReadAllText(IndexPath)) ?? new())
                if (e != null && e.CharacterId != 0 && e.Stats != null)
                    entries[e.CharacterId] = e;
            // Live actors reconcile again against the loaded entries.
            reconciled.Clear();
            Logging.Write(LogLevel.Gameplay, "Survival leaderboard: {0} characters loaded", entries.Count);
        }
        catch (Exception ex)
        {
            loaded = false;
            loadRetryUtc = DateTime.UtcNow.AddSeconds(IndexSaveSeconds);
            Logging.Write(LogLevel.Error, "Survival leaderboard index unreadable ({0}); will retry", ex.Message);
        }
    }

    private void SaveIndex()
    {
        List<SurvivalLeaderboardEntry> snapshot;
        lock (gate)
        {
            // Skipping saves until the load succeeds keeps an unreadable file from being
            // overwritten by a partial index.
            if (!loaded)
                return;
            // Copy stats objects so serialization can't race live updates.
            snapshot = entries.Values.Select(e => new SurvivalLeaderboardEntry
            {
                CharacterId = e.CharacterId, AccountBuid = e.AccountBuid, Name = e.Name,
                LastDeathUtc = e.LastDeathUtc, Stats = e.Stats.Snapshot()
            }).ToList();
            indexDirty = false;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IndexPath));
            // The snapshot is written to a temp file and then moved over the index, so the index
            // file is replaced whole.
            string tmp = IndexPath + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(snapshot));
            File.Move(tmp, IndexPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "Survival leaderboard index save failed: {0}", ex.Message);
        }
    }

    // ── Ticking: TimeAlive accrual + feed pushes ──

    public void Tick(float deltaTime)
    {
        if (!Active)
            return;

        IReadOnlyList<AccountSession> peers = world.ActorManager.GetPeers();
        foreach (AccountSession session in peers)
        {
            Actor actor = session?.ActiveActor;
            // Dead actors accrue no time.
            if (actor == null || actor.IsDead)
                continue; // paused on the death screen
            SurvivalLeaderboardEntry entry = Ensure(actor);
            if (entry == null)
                continue;
            // With no bounty manager, nobody counts as wanted.
            bool wanted = world.BountyManager?.IsWanted(actor) ?? false;
            long t, w;
            lock (gate)
            {
                timeCarry.TryGetValue(entry.CharacterId, out (double Time, double Wanted) c);
                c.Time += deltaTime;
                if (wanted) c.Wanted += deltaTime;
                // Only whole seconds are credited: a carry of 0.7 plus a delta of 0.5 gives 1.2,
                // so t = 1 and 0.2 carries over.
                t = (long)c.Time;   c.Time -= t;
                w = (long)c.Wanted; c.Wanted -= w;
                timeCarry[entry.CharacterId] = c;
            }
            if (t > 0) Add(actor, SurvivalStat.TimeAlive, t);
            if (w > 0) Add(actor, SurvivalStat.TimeWanted, w);
        }

        sincePushCheck += deltaTime;
        if (sincePushCheck >= SignificantPushSeconds)
        {
            // Resetting to zero drops any overshoot, so checks run at least one second apart.
            sincePushCheck = 0;
            PushFeeds(peers);
        }

        sinceIndexSave += deltaTime;
        if (sinceIndexSave >= IndexSaveSeconds)
        {
            sinceIndexSave = 0;
            // The timer restarts even when nothing was saved.
            if (indexDirty)
                SaveIndex();
        }
    }

    private void PushFeeds(IReadOnlyList<AccountSession> peers)
    {
        ChatService chat = ServiceHost.GetService<ChatService>(throwIfMissing: false, log: true);
        // Without a chat service nothing is pushed, and the significant flag stays set.
        if (chat == null)
            return;
        DateTime now = DateTime.UtcNow;
        bool pushedAny = false;
        foreach (AccountSession session in peers)
        {
            Stream socket = session?.ChatSocket;
            // Sessions without a chat socket, a nonzero id or an active actor are skipped.
            if (socket == null || session.PlayerSession?.Id is not { } viewer || viewer == 0 || session.ActiveActor == null)
                continue;

            PushState s = pushes.GetOrCreateValue(session);
            // A different socket means the chat connection was reopened, so the session gets a
            // feed even if the version is unchanged.
            bool reopened = !ReferenceEquals(s.Socket, socket);
            // Due when the version moved and either a significant change is pending or 15 seconds
            // have passed since this session's last push. Time-only changes after a push at 0 s
            // wait for the first check at or past 15 s.
            bool due = s.Version != version && (significant || (now - s.At).TotalSeconds >= TimePushSeconds);
            if (!reopened && !due)
                continue;

            string feed = BuildFeedFor(session, viewer);
            // A null feed leaves the push state unchanged, so the next check tries again.
            if (feed == null)
                continue;
            chat.SendScoreboardFeed(session, feed);
            s.Socket = socket;
            s.Version = version;
            s.At = now;
            pushedAny = true;
        }
        // The flag is cleared only when something was sent, so a pass that reached nobody keeps it
        // for the next check.
        if (pushedAny)
            significant = false;
    }

    // ── Feed building ──

    /// <summary>
    /// The targeted frame for one session, degrading top-10 → top-5 → top-3 until it
    /// fits the chat frame cap. Null if even the top-3 frame doesn't fit.
    /// </summary>
    internal string BuildFeedFor(AccountSession session, uint viewer)
    {
        List<SurvivalLeaderboardEntry> snapshot;
        long v;
        lock (gate)
        {
            // Entries and version are captured together under the lock, so the feed carries the
            // version it was built from.
            snapshot = entries.Values.ToList();
            v = version;
        }
        HashSet<Guid> friends = FriendsOf(session.AccountInfo?.MasterUidAndBuid ?? Guid.Empty);
        // Tries 10, then 5, then 3; if 10 is too large but 5 fits, the top-5 feed is returned.
        foreach (int top in new[] { 10, 5, 3 })
        {
            string feed = SurvivalLeaderboard.BuildFeed(snapshot, viewer, friends, v, Week, top, true);
            if (System.Text.Encoding.UTF8.GetByteCount(feed) <= MaxFrameBytes)
                return feed;
        }
        Logging.Write(LogLevel.Error, "Survival leaderboard feed exceeds the chat frame cap even at top 3");
        return null;
    }

    /// <summary>
    /// The viewer's friends as account buids — the buid-keyed friend-list files, cached
    /// 30 s so frequent refreshes don't re-read those files.
    /// </summary>
    private HashSet<Guid> FriendsOf(Guid owner)
    {
        // An empty owner gets an empty set without any file access.
        if (owner == Guid.Empty)
            return new HashSet<Guid>();
        // A cache hit returns the cached set object itself.
        lock (friendCache)
            if (friendCache.TryGetValue(owner, out var c) && (DateTime.UtcNow - c.At).TotalSeconds < FriendCacheSeconds)
                return c.Buids;

        var result = new HashSet<Guid>();
        try
        {
            string file = Path.Combine(Settings.Instance.ServerDataPath ?? ".", "World", owner.ToString(), "FriendList", "friendlist.json");
            if (File.Exists(file))
            {
                foreach (FriendData f in Json.Deserialize<List<FriendData>>(File.ReadAllText(file)) ?? new())
                    if (!f.blocked && Guid.TryParse(f.buid, out Guid buid))
                        result.Add(buid);
            }
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Warning, "Survival leaderboard: friend list for {0} unreadable: {1}", owner, ex.Message);
        }
        // Failed reads are cached too, so an unreadable list is not read again for 30 seconds.
        lock (friendCache)
            friendCache[owner] = (DateTime.UtcNow, result);
        return result;
    }
}
