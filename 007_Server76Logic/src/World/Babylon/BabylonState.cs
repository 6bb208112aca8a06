/*
 * Holds the per-match state of the Babylon mode and the rules around it: match statistics,
 * grouping of players into sides for deciding a winner, the shrinking storm circle, and persistent
 * overseer rank, experience and card-pack progression. GetCircle blends between consecutive storm
 * circle definitions using the elapsed match time and the storm contraction window.
 * OverseerProgression moves rank, experience and pack counts between save models, the player
 * session and the active actor. Awarding experience and consuming packs share one lock, so those
 * two updates never interleave.
 */
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using Server76.Logic.World.Structs;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Babylon;

public class BabylonMatchStats
{
    public bool ResultsAwarded { get; set; }

    public uint SecondsAlive { get; set; }
    public uint PlayerDowns { get; set; }
    public uint PlayerKills { get; set; }
    public uint MatchPlace { get; set; }
    public uint NormalAIKills { get; set; }
    public uint EliteAIKills { get; set; }
    public uint NukeLaunches { get; set; }
    public uint KilledByPlayer { get; set; }
    public uint SpectatingPlayer { get; set; }
    public uint TeamID { get; set; }
    public uint SpectatingViewers { get; set; }
    public bool IsConnected { get; set; }
}

public class BabylonSpawnedObjectData
{
    public uint formid { get; set; }
    public uint basetype { get; set; }
    public uint alchtype { get; set; }
    public uint displaymsg { get; set; }
    public uint mgefid { get; set; }
    public uint spelid { get; set; }
    public uint magnitude { get; set; }
    public uint duration { get; set; }
}

internal readonly record struct BabylonSide(bool IsTeam, uint Id)
{
    /// <summary>
    /// Team ids of 0 or uint.MaxValue count as no team, so the entity becomes a side of its own
    /// keyed by its entity id; any other team id puts all its members into one shared side.
    /// </summary>
    public static BabylonSide For(uint entityId, uint teamId) => teamId is 0 or uint.MaxValue
        ? new BabylonSide(false, entityId)
        : new BabylonSide(true, teamId);

    /// <summary>
    /// A winner exists only when exactly one side survives; zero or several surviving sides return
    /// false with a default winner.
    /// </summary>
    public static bool TryGetWinner(HashSet<BabylonSide> survivingSides, out BabylonSide winner)
    {
        if (survivingSides.Count != 1)
        {
            winner = default;
            return false;
        }

        winner = survivingSides.Single();
        return true;
    }
}

/// <summary>
/// Mutable state for one Babylon match: lobby map voting, storm timing, announcement flags,
/// hazards, eliminations and the living player lists.
/// </summary>
public class BabylonState
{

    internal uint NextNukeWeatherSlot { get; set; }
    internal Dictionary<uint, BabylonNukeZone> NukeZones { get; } = [];
    internal double NukeRadiationSeconds { get; set; }
    internal double StormHazardSeconds { get; set; }
    internal Dictionary<uint, Actor> NukeFalloutActors { get; } = [];
    internal Dictionary<uint, BabylonStormHazardTrack> StormHazardActors { get; } = [];
    internal Actor? ExtraCrispy { get; set; }
    internal double ExtraCrispySeconds { get; set; }
    internal Dictionary<uint, (uint crateFormId, bool done)> DeathCrates { get; } = [];
    internal Dictionary<uint, BabylonSide> MatchSides { get; } = [];
    internal Dictionary<uint, uint> Eliminators { get; } = [];
    internal Dictionary<uint, uint> EliminatedAt { get; } = [];
    internal ConcurrentDictionary<uint, TesObject> SupplyCrates { get; } = [];
    internal ConcurrentDictionary<uint, TesObject> Pickups { get; } = [];
    public List<uint>? DefaultBabylonPerkCards { get; set; }
    public List<uint> BabylonMaps { get; set; } = [];
    public List<uint> BabylonMapKeywords { get; set; } = [];
    public List<PerkCard> BabylonPerkCards { get; set; } = [];
    public TimeSpan elapsedtime { get; set; } = TimeSpan.FromSeconds(0);
    /// <summary>
    /// GetCircle reads this as one-based into stormCircles.
    /// </summary>
    public int CircleID { get; set; } = Settings.Instance.NWStartCircle;
    /// <summary>
    /// Sums the living human sessions and the living AI actors.
    /// </summary>
    public uint PlayerCount => (uint)(alivePeers.Count + aliveAIPlayers.Count);
    public int lastStormDamageSecond { get; set; } = -1;
    public uint SelectedMap { get; set; }
    public int map0votes { get; set; }
    public int map1votes { get; set; }
    public uint map0 { get; set; }
    public uint map0Keyword { get; set; }
    public uint map1 { get; set; }
    public uint map1Keyword { get; set; }
    public bool lobbyEnabled { get; set; }
    public uint StormContractStart { get; set; }
    public uint StormContractStop { get; set; }
    public bool StormNextPosSet { get; set; }
    public bool StormMoving { get; set; }

    /// <summary>
    /// The current circle is CircleID-1 and the target is CircleID, each clamped to the list.
    /// CircleID 3 blends stormCircles[2] into stormCircles[3], and an id past the end holds at the
    /// last circle.
    /// </summary>
    public StormCircle GetCircle()
    {
        var lastIndex = BabylonConstants.stormCircles.Count - 1;
        var current = BabylonConstants.stormCircles[Math.Clamp(CircleID - 1, 0, lastIndex)];
        var next = BabylonConstants.stormCircles[Math.Clamp(CircleID, 0, lastIndex)];
        double elapsed = elapsedtime.TotalMilliseconds;

        // Progress t is the fraction of the StormContractStart..StormContractStop window already
        // elapsed, in the same milliseconds as elapsedtime. An empty or inverted window snaps
        // straight to the next circle.
        double duration = (double)StormContractStop - StormContractStart;
        float t = duration > 0
            ? (float)Math.Clamp((elapsed - StormContractStart) / duration, 0, 1)
            : 1f;

        // Eases linear progress with a logistic curve that is rescaled so its ends still meet. At
        // t=0 the curve gives 1/(1+e^3)≈0.0474, and 0.0474*1.1047914-0.0523957≈0. At t=0.5 the
        // value stays 0.5, and t=1 gives ≈0.9526, which maps to ≈1. The circle therefore moves
        // slowly at the edges and fastest midway.
        if (t > 0 && t < 1)
        {
            const float k = 6f;
            float rawSigmoid = 1f / (1f + MathF.Exp(3f - k * t));
            t = rawSigmoid * 1.1047914f - 0.0523957f;
        }

        if (WorldCircle != null)
        {
            // The first circle starts from the world circle's center instead of its own, so the
            // first contraction slides out from the world center.
            Vector2 startCenter = current.CircleId == 1
                ? WorldCircle.Center
                : current.Center;

            float radius = Lerp(current.Radius, next.Radius, t);
            Vector2 center = Vector2.Lerp(startCenter, next.Center, t);
            // Milliseconds left until the contraction ends, floored at zero once it is over.
            uint safeTime = (uint)Math.Max(StormContractStop - elapsed, 0);

            return new StormCircle(center,radius)
            {
                CircleId = CircleID,
                ConstrictTime = current.ConstrictTime, 
                SafeTime = safeTime
            };
        }

        // Without a world circle there is no geometry to place the storm, so a zero-sized circle
        // carries only the id and constrict time.
        return new StormCircle(new Vector2(0,0),0)
        {
            CircleId = CircleID, 
            ConstrictTime = current.ConstrictTime,
            SafeTime = 0
        };
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    public Circle? WorldCircle { get; set; }

    public bool sendclock {get; set;}
    public uint stagestate {get; set;}
    public bool roundstarted {get; set;}
    public bool announce60 { get; set; }
    public bool announce30 { get; set; }
    public bool announcemap { get; set; }
    public bool announcespawn { get; set; }
    public bool showspawnmap {get; set;}
    public bool stormproxwarning {get; set;}
    public bool stormstartmsg {get; set;}
    public bool stormstopmsg {get; set;}
    /// <summary>
    /// The countdown starts at 120 seconds and paused.
    /// </summary>
    public TimeSpan timer {get; set;} = TimeSpan.FromSeconds(120);
    public bool timerpaused {get; set;} = true;
    public bool played10dialog {get; set;}
    public bool played2dialog {get; set;}
    public uint ShutdownTime {get; set;} = uint.MaxValue;
    public bool PlayersInArena {get; set;}
    public double lastNotification {get; set;}
    public bool playStormzoneDialog60Sec { get; set; }
    public HashSet<int> SpawnedCreatureWaves { get; } = new();
    public float objectSpawnRadius {get; set;} = 65296;
    public ConcurrentDictionary<uint, SpawnPickerLocation> spawnPickerLocations { get; set; } = [];
    public List<AccountSession> peers { get; set; } = [];
    public List<AccountSession> alivePeers { get; set; } = [];
    public List<Actor> aliveAIPlayers { get; set; } = [];
    
    public bool SentPlayersToWorld { get; internal set; }
}

/// <summary>
/// Keeps overseer rank, experience and unopened packs, stored as actor values and currencies.
/// </summary>
public static class OverseerProgression
{
    public const uint RankActorValue = 5_232_201, ExperienceActorValue = 4_178_421;
    public const uint PackCurrency = 4_180_915, BeginnerPackCurrency = 5_476_205;
    public const uint GoldPackCurrency = 4_180_916, TicketCurrency = 5_602_082;
    private static readonly object Gate = new();
    /// <summary>
    /// Maps an overseer rank to the entitlement it unlocks; CanUse searches it by value.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, uint> Rewards = new Dictionary<int, uint>{{1,4290439u},{2,4176719u},{3,4290456u},{4,4176736u},{5,4290449u},{6,4176737u},{7,4176738u},{8,4176715u},{9,4290453u},{10,4290446u},{11,5488845u},{12,4290443u},{13,5488844u},{14,4176713u},{15,5488839u},{16,4290448u},{18,4176720u},{20,4290458u},{21,5488846u},{22,4176721u},{24,4290445u},{25,5488847u},{26,4176722u},{28,4290454u},{29,5488843u},{30,4285993u},{32,4290444u},{33,5488848u},{34,4285994u},{36,4290451u},{37,5488849u},{38,4285995u},{40,4290447u},{41,5488850u},{42,4285996u},{44,5488842u},{45,4285997u},{46,5488851u},{48,4176710u},{50,4290437u},{53,4290450u},{54,5488852u},{57,4290440u},{60,5488841u},{61,4290455u},{65,4290459u},{69,4290441u},{73,4290436u},{77,4290442u},{81,4290460u},{85,4290457u},{89,4290438u},{93,4290452u},{97,4290461u},{100,5488840u}};
    public sealed record Progress(int Rank, long Experience, int UnopenedPacks);
    /// <summary>
    /// Total experience needed to reach a rank: the sum of ceil(baseXp*(1+growth)^i) for each level
    /// below it, with rank clamped to 0..200. With the defaults, rank 1 needs 1000 and rank 2 needs
    /// 1000+1040=2040. Rank 3 adds ceil(1081.6)=1082, for 3122.
    /// </summary>
    public static long Threshold(int rank, float baseXp = 1_000, float growth = .04f) { long total = 0; for (int i = 0; i < Math.Clamp(rank, 0, 200); i++) total += (long)Math.Ceiling(baseXp * Math.Pow(1d + growth, i)); return total; }
    /// <summary>
    /// Climbs while the next rank's threshold is met, so 2039 experience gives rank 1 and 2040
    /// gives rank 2. The result is capped at 200, and each step recomputes its threshold from
    /// scratch.
    /// </summary>
    public static int RankFor(long experience, float baseXp = 1_000, float growth = .04f) { int rank = 0; while (rank < 200 && experience >= Threshold(rank + 1, baseXp, growth)) rank++; return rank; }
    public static Progress Get(uint account, uint player) => Read(ServiceHost.GetService<SaveStateService>()?.LoadBabylonState(account, player));
    /// <summary>
    /// A null save yields empty progress. Stored experience wins, and the rank is derived from it
    /// using the default curve. Otherwise the saved rank is clamped and experience is set to that
    /// rank's threshold. Packs come only from the regular pack currency.
    /// </summary>
    public static Progress Read(Server76.Logic.Data.Models.DBModels.SaveStateModels.BabylonSaveStateActorModel? state)
    { if (state is null) return new(0,0,0); var v = state.NonComponentActorValues; uint currency; int packs = state.Currencies is not null && state.Currencies.TryGetValue(PackCurrency, out currency) ? (int)currency : 0; if (v is not null && v.TryGetValue(ExperienceActorValue, out var experience)) { var xp = (long)Math.Max(0, experience); return new(RankFor(xp), xp, packs); } int rank = Math.Clamp(state.OverseerRank, 0, 200); return new(rank, Threshold(rank), packs); }
    /// <summary>
    /// Copies the session's rank, experience and unopened packs into the save model, creating the
    /// value and currency maps when absent. It does nothing without both a model and a player
    /// session.
    /// </summary>
    public static void Write(Server76.Logic.Data.Models.DBModels.SaveStateModels.BabylonSaveStateActorModel? state, Server76.Logic.NetworkHandling.AccountSession? session) { var p = session?.PlayerSession; if (state is null || p is null) return; state.OverseerRank = p.OverseerRank; state.NonComponentActorValues ??= []; state.NonComponentActorValues[RankActorValue] = p.OverseerRank; state.NonComponentActorValues[ExperienceActorValue] = p.OverseerExperience; state.Currencies ??= []; state.Currencies[PackCurrency] = (uint)Math.Max(0, p.OverseerUnopenedPacks); }
    /// <summary>
    /// An entitlement absent from Rewards yields the default key 0 and is always allowed. Otherwise
    /// the account needs a session whose rank is at least the required rank.
    /// </summary>
    public static bool CanUse(uint account, uint entitlement) { var required = Rewards.FirstOrDefault(pair => pair.Value == entitlement).Key; if (required == 0) return true; var session = ServiceHost.GetService<AccountService>()?.GetSessionById(account); return session?.PlayerSession is not null && session.PlayerSession.OverseerRank >= required; }
    /// <summary>
    /// The actor's displayed experience overrides the session value. The xp is then added and
    /// capped at int.MaxValue, because Apply stores it as int. One pack is granted per rank gained,
    /// and only non-AI actors are saved afterwards.
    /// </summary>
    public static Progress Award(Server76.Logic.NetworkHandling.AccountSession session, uint xp, float baseXp, float growth) { lock (Gate) { var p = session.PlayerSession; var oldRank = p.OverseerRank; var experience = (long)p.OverseerExperience; if (session.ActiveActor?.TryGetDisplayValue(ExperienceActorValue, out var actorXp) == true) experience = (long)Math.Max(0, actorXp); experience = Math.Min(int.MaxValue, experience + xp); var rank = RankFor(experience, baseXp, growth); var progress = new Progress(rank, experience, p.OverseerUnopenedPacks + Math.Max(0, rank - oldRank)); Apply(session, progress); if (session.ActiveActor is not null && !session.ActiveActor.IsAI) session.ActiveActor.worldState.SaveService?.SaveBabylonState(session); return progress; } }
    /// <summary>
    /// Writes progress to the session, then to the active actor: the rank and experience actor
    /// values and the data component. The pack currency is shifted by its difference from the
    /// current balance, so it ends equal to UnopenedPacks.
    /// </summary>
    public static void Apply(Server76.Logic.NetworkHandling.AccountSession session, Progress progress) { var p = session.PlayerSession; p.OverseerRank = progress.Rank; p.OverseerExperience = (int)progress.Experience; p.OverseerUnopenedPacks = progress.UnopenedPacks; p.OverseerProgressionVersion = 1; if (session.ActiveActor is Actor a) { a.SetActorValue(RankActorValue, progress.Rank, false, 0f, 0f, 0f, (short)progress.Rank); a.SetActorValue(ExperienceActorValue, progress.Experience, false); a.UpdateComponent<Server76.Logic.Data.Snapshots.Components.QuickPlayBabylonDataComponent>(c => c.OverseerRank = (uint)progress.Rank); if (a.Inventory is not null) { a.worldState.Inventories.GetCurrencies(a.EntityId).TryGetValue(PackCurrency, out var current); a.Inventory.ModifyCurrency(session, PackCurrency, progress.UnopenedPacks - (int)current); } a.worldState.BabylonManager?.Match?.RefreshVault51Access(session); } }
    /// <summary>
    /// Pulls the actor's displayed experience back into the player session and recomputes rank from
    /// the game settings, so a later Write persists the actor's figures.
    /// </summary>
    public static void SaveActorValues(Server76.Logic.NetworkHandling.AccountSession session) { if (session?.ActiveActor is null || session.PlayerSession is null || session.ActiveActor.IsAI) return; if (session.ActiveActor.TryGetDisplayValue(ExperienceActorValue, out var experience)) { var data = session.ActiveActor.worldState.DataService; session.PlayerSession.OverseerExperience = (int)Math.Clamp((double)experience, 0, int.MaxValue); session.PlayerSession.OverseerRank = RankFor(session.PlayerSession.OverseerExperience, data.GetGameSettingFloat("fBabylonXPBase", 1000f), data.GetGameSettingFloat("fBabylonXPGrowth", 0.04f)); } }
    /// <summary>
    /// Picks the first currency with a positive balance, in the order beginner, regular, gold; 0
    /// means no pack is left.
    /// </summary>
    internal static uint NextPackCurrency(System.Collections.Generic.IReadOnlyDictionary<uint, uint> balances) => balances.GetValueOrDefault(BeginnerPackCurrency) > 0 ? BeginnerPackCurrency : balances.GetValueOrDefault(PackCurrency) > 0 ? PackCurrency : balances.GetValueOrDefault(GoldPackCurrency) > 0 ? GoldPackCurrency : 0u;
    /// <summary>
    /// Only the regular pack currency is mirrored into OverseerUnopenedPacks after spending one.
    /// </summary>
    public static bool ConsumePack(Server76.Logic.NetworkHandling.AccountSession session) { lock (Gate) { var inventory = session.ActiveActor.Inventory; var currency = NextPackCurrency(inventory.Currencies); if (currency == 0) return false; inventory.ModifyCurrency(session, currency, -1); if (currency == PackCurrency) session.PlayerSession.OverseerUnopenedPacks = (int)inventory.Currencies[currency]; return true; } }
}

/// <summary>
/// A circle carrying the storm phase id and its timings, as built by GetCircle.
/// </summary>
public class StormCircle : Circle
{
    public int CircleId { get; set; }
    public uint SafeTime { get; set; }
    public uint ConstrictTime { get; set; }

    public StormCircle(Vector2 center, float radius) : base(center, radius)
    {
    }
}
