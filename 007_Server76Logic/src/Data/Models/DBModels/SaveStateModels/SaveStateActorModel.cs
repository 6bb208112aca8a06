/*
 * Defines the saved shape of a character: a large property bag of stats, inventories, CAMP data,
 * quests, vendors, challenges, mod values and leaderboard data. Most members default to empty
 * collections, so a new instance is ready to fill. BabylonSaveStateActorModel carries a smaller
 * subset of the same members. BlueprintSaveData converts to and from the network type
 * LargeDataSendBlueprint, storing vectors as separate floats. SurvivalLeaderboardStats adds
 * behaviour: a lock-guarded ledger whose updating operations first roll the weekly table to the
 * caller's week number and then change counters.
 */
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
namespace Server76.Logic.Data.Models.DBModels.SaveStateModels
{
    /// <summary>
    /// Position, Rotation, Name and the members set to null below start as null; every other
    /// collection starts empty.
    /// </summary>
    public class SaveStateActorModel
    {
        public uint AccountId { get; set; }
        public uint PlayerId { get; set; }
        public float[] Position { get; set; }
        public float[] Rotation { get; set; }
        public uint LocationId { get; set; }
        public Dictionary<uint, uint> Currencies { get; set; } = [];
        public float Health { get; set; }
        public float BaseHealth { get; set; }
        public int Level { get; set; }
        public int XP { get; set; }
        public int OverseerRank { get; set; }
        /// <summary>
        /// Five elements on a new instance, but the setter accepts an array of any length.
        /// </summary>
        public uint[] TutorialFlags { get; set; } = new uint[5];
        public float TempHealth { get; set; }
        public float PermHealth { get; set; }
        public string Name { get; set; }
        public bool InPowerArmor { get; set; }
        public uint PowerArmorSetKeyword { get; set; }
        public float PowerArmorBattery { get; set; }
        public uint PowerArmorPaint { get; set; }

        public Dictionary<uint, uint> Components { get; set; } = [];
        public List<SaveStateActorInventoryModel> Inventory { get; set; } = [];
        public CharacterCustomizationNetworkData CharGen { get; set; } = new();
        public List<SaveStateActorInventoryModel> Stash { get; set; } = [];
        public bool CampPlaced { get; set; } = false;
        /// <summary>
        /// Null by default, as are the rotation and quick-camp arrays below, so readers need a null
        /// check.
        /// </summary>
        public float[] CampCenterPosition { get; set; } = null;
        public float[] CampRotation { get; set; } = null;
        public bool QuickCampPlaced { get; set; } = false;
        public float[] QuickCampCenterPosition { get; set; } = null;
        public float[] QuickCampRotation { get; set; } = null;
        public List<SaveStateActorInventoryModel> ScrapBox { get; set; } = [];
        public Dictionary<uint, uint> ScrapBoxComponents { get; set; } = [];
        public List<uint> ActiveMutations { get; set; } = [];
        public Dictionary<uint, uint> ActiveDiseases { get; set; } = [];
        public List<uint> LearnedRecipes { get; set; } = [];
        public double PlayedSeconds { get; set; } = 0.0;
        public List<string> MtxPurchaseReceipts { get; set; } = [];
        public List<DateTime> LunchboxExpirationsUtc { get; set; } = [];
        public List<uint> ReadBooks { get; set; } = [];
        public ushort PerkCardLevelUpRewards { get; set; } = 0;
        public Dictionary<ushort, PerkCard> PerkCardsInventory { get; set; } = [];
        public Dictionary<uint, LegendaryPerkCard> LegendaryPerkCards { get; set; } = new();
        public int BountyCaps { get; set; } = 0;
        public int PlayerPlacedBountyCaps { get; set; } = 0;

        public Dictionary<ushort, PerkCard> BabylonPerkCardsInventory { get; set; } = [];

        public Dictionary<uint, float> NonComponentActorValues { get; set; } = [];
        public Dictionary<uint, float> ComponentActorValues { get; set; } = [];

        public Dictionary<ulong, int> DailyReputationClaims { get; set; } = [];

        /// <summary>
        /// Nullable, so an unset value (null) is kept apart from an explicit false.
        /// </summary>
        public bool? IsPacifist { get; set; } = null;

        public Dictionary<uint, Server76.Common.Common.MapMarkerFlags> MapMarkers { get; set; } = new();

        public Dictionary<uint, bool> DiscoveredRegions { get; set; } = new();
        public Dictionary<uint, bool> ClearedLocations { get; set; } = new();

        public List<CAMPObjectData> CampObjects { get; set; } = new();
        public List<CAMPWireData> CampWires { get; set; } = new();
        public List<uint> SearchComponents { get; set; } = new();

        public Dictionary<uint, uint> StoredObjects { get; set; } = new();

        /// <summary>
        /// Holds the network blueprint type directly; BlueprintData below holds the flattened form
        /// that BlueprintSaveData.From produces.
        /// </summary>
        public List<LargeDataSendBlueprint> Blueprints { get; set; } = new();

        public List<BlueprintSaveData> BlueprintData { get; set; } = new();

        public List<uint> CompletedQuestIndexes { get; set; } = new();

        public List<uint> InProgressQuestIndexes { get; set; } = new();

        public List<SaveStateQuestModel> QuestStates { get; set; } = new();

        public Dictionary<uint, Vendor> Vendors { get; set; } = new();

        public Dictionary<uint, VendorSpending> VendorSpending { get; set; } = new();

        public List<ChallengeStatProgress> ChallengeProgress { get; set; } = new();

        public List<ChallengeStatProgress> StatTotals { get; set; } = new();

        public List<uint> CompletedChallenges { get; set; } = new();

        public List<ChallengeCounter> ChallengeCounters { get; set; } = new();

        public List<ModStateEntry> Mods { get; set; } = new();

        /// <summary>
        /// Null by default, unlike the collection members above.
        /// </summary>
        public SurvivalLeaderboardStats SurvivalLeaderboard { get; set; } = null;
    }

    /// <summary>
    /// Values are stored as object, so their runtime type depends on whatever code fills or reads
    /// the dictionary.
    /// </summary>
    public class ModStateEntry
    {
        public string Mod { get; set; }
        public Dictionary<string, object> Values { get; set; } = new();
    }

    public class ChallengeCounter
    {
        public uint FormId { get; set; }
        public uint Amount { get; set; }
        public int Period { get; set; }
    }

    public class ChallengeStatProgress
    {
        public uint StatID { get; set; }
        public uint Amount { get; set; }
        public uint TargetID { get; set; }
        public uint TargetFormID { get; set; }
        public List<uint> TargetCounts { get; set; } = new();
    }

    /// <summary>
    /// Smaller counterpart of SaveStateActorModel, with only ids, currencies, paint, health, rank,
    /// XP, actor values, inventory, Babylon perk cards and blueprints.
    /// </summary>
    public class BabylonSaveStateActorModel
    {
        public uint AccountId { get; set; }
        public uint PlayerId { get; set; }
        public Dictionary<uint, uint> Currencies { get; set; } = [];
        public uint PowerArmorPaint { get; set; }
        public float Health { get; set; }
        public int OverseerRank { get; set; }
        public int XP { get; set; }
        public Dictionary<uint, float> NonComponentActorValues { get; set; } = [];
        public Dictionary<uint, float> ComponentActorValues { get; set; } = [];
        public List<SaveStateActorInventoryModel> Inventory { get; set; } = [];
        public Dictionary<ushort, PerkCard> BabylonPerkCardsInventory { get; set; } = [];

        public List<LargeDataSendBlueprint> Blueprints { get; set; } = new();
    }

    /// <summary>
    /// Storage form of a blueprint, with positions held as plain floats; From and ToLargeData
    /// convert to and from the network type.
    /// </summary>
    public class BlueprintSaveData
    {
        public ulong Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsCamp { get; set; }
        public bool IsHidden { get; set; }
        public uint DecorateBudgetCost { get; set; }
        public List<BlueprintPieceData> Pieces { get; set; } = new();
        public List<BlueprintLinkData> Links { get; set; } = new();

        /// <summary>
        /// A null source name becomes empty, but null Blueprints or EndPoints lists make Select
        /// throw ArgumentNullException.
        /// </summary>
        public static BlueprintSaveData From(LargeDataSendBlueprint blueprint)
        {
            // Pieces come from blueprint.Blueprints and links from blueprint.EndPoints; the
            // source's count fields are not stored.
            return new BlueprintSaveData
            {
                Id = blueprint.id,
                Name = blueprint.name ?? string.Empty,
                IsCamp = blueprint.isCamp,
                IsHidden = blueprint.isHidden,
                DecorateBudgetCost = blueprint.decorateBudgetCost,
                Pieces = blueprint.Blueprints.Select(piece => new BlueprintPieceData
                {
                    ObjectFormID = piece.ObjectFormID,
                    X = piece.pos.X,
                    Y = piece.pos.Y,
                    Z = piece.pos.Z,
                    ZRotation = piece.zRot,
                    LockLevel = piece.LOCK_LEVEL,
                    AppliedModFormID = piece.AppliedModFormID
                }).ToList(),
                Links = blueprint.EndPoints.Select(link => new BlueprintLinkData
                {
                    LinkType0 = link.firstEndPoint.LinkType,
                    X0 = link.firstEndPoint.Position.X,
                    Y0 = link.firstEndPoint.Position.Y,
                    Z0 = link.firstEndPoint.Position.Z,
                    LinkType1 = link.secondEndPoint.LinkType,
                    X1 = link.secondEndPoint.Position.X,
                    Y1 = link.secondEndPoint.Position.Y,
                    Z1 = link.secondEndPoint.Position.Z
                }).ToList()
            };
        }

        /// <summary>
        /// BlueprintCount and EndPointCount are rebuilt from the list sizes, so after a round trip
        /// through From the counts always match the lists.
        /// </summary>
        public LargeDataSendBlueprint ToLargeData()
        {
            return new LargeDataSendBlueprint
            {
                id = Id,
                name = Name ?? string.Empty,
                isCamp = IsCamp,
                isHidden = IsHidden,
                decorateBudgetCost = DecorateBudgetCost,
                BlueprintCount = (uint)Pieces.Count,
                Blueprints = Pieces.Select(piece => new LargeDataSendBlueprint.BlueprintData
                {
                    ObjectFormID = piece.ObjectFormID,
                    pos = new System.Numerics.Vector3(piece.X, piece.Y, piece.Z),
                    zRot = piece.ZRotation,
                    LOCK_LEVEL = piece.LockLevel,
                    AppliedModFormID = piece.AppliedModFormID
                }).ToList(),
                EndPointCount = (uint)Links.Count,
                EndPoints = Links.Select(link => new LargeDataSendBlueprint.LinkEndPoints
                {
                    firstEndPoint = new LargeDataSendBlueprint.EndPoint
                    {
                        LinkType = link.LinkType0,
                        Position = new System.Numerics.Vector3(link.X0, link.Y0, link.Z0)
                    },
                    secondEndPoint = new LargeDataSendBlueprint.EndPoint
                    {
                        LinkType = link.LinkType1,
                        Position = new System.Numerics.Vector3(link.X1, link.Y1, link.Z1)
                    }
                }).ToList()
            };
        }
    }

    public class BlueprintPieceData
    {
        public uint ObjectFormID { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float ZRotation { get; set; }
        public byte LockLevel { get; set; }
        public uint AppliedModFormID { get; set; }
    }

    /// <summary>
    /// Suffix 0 holds the first endpoint and suffix 1 the second, which is how From and ToLargeData
    /// map them.
    /// </summary>
    public class BlueprintLinkData
    {
        public uint LinkType0 { get; set; }
        public float X0 { get; set; }
        public float Y0 { get; set; }
        public float Z0 { get; set; }
        public uint LinkType1 { get; set; }
        public float X1 { get; set; }
        public float Y1 { get; set; }
        public float Z1 { get; set; }
    }

    public class CAMPWireData
    {
        public uint Endpoint0 { get; set; }
        public uint Endpoint1 { get; set; }
        public uint ConnectType0 { get; set; }
        public uint ConnectType1 { get; set; }
        public float positionX { get; set; }
        public float positionY { get; set; }
        public float positionZ { get; set; }
        public float rotationZ { get; set; }
    }

    public class CAMPObjectData
    {
        public uint Id { get; set; }
        public uint BaseObjectID { get; set; }
        public float positionX { get; set; }
        public float positionY { get; set; }
        public float positionZ { get; set; }
        public float rotationX { get; set; }
        public float rotationY { get; set; }
        public float rotationZ { get; set; }
        public uint LocationID { get; set; }
        public float Scale { get; set; }
        public bool isPowered { get; set; }
        public Server76.Common.Common.LockLevel LockLevel { get; set; }

    }

    public class SaveStateQuestModel
    {
        public uint QuestFormId { get; set; }
        public ushort CurrentStage { get; set; }
        public List<ushort> StagesDone { get; set; } = new();
        public Dictionary<short, ushort> Objectives { get; set; } = new();
        public List<uint> PlayedScenes { get; set; } = new();
    }

    /// <summary>
    ///     Per-character survival leaderboard stat ledger (one counter per stat
    ///     index) plus the weekly-best table and the timed-life clock.
    /// </summary>
    public sealed class SurvivalLeaderboardStats
    {
        /// <summary>Guards every dictionary/scalar access.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        private readonly object gate = new();

        /// <summary>Stat index → counter for the current life.</summary>
        public Dictionary<int, long> CurrentLife { get; set; } = [];

        /// <summary>Week number the <see cref="WeeklyBest"/> table belongs to.</summary>
        public int Week { get; set; }

        /// <summary>Stat index → peak counter within <see cref="Week"/>.</summary>
        public Dictionary<int, long> WeeklyBest { get; set; } = [];

        /// <summary>Wall-clock start of the current life (timed modes).</summary>
        public DateTime LifeStartedUtc { get; set; }

        /// <summary>Current life counter for a stat (0 when never bumped).</summary>
        public long Current(int stat)
        {
            // A null table, which the public setter allows, also yields 0.
            lock (this.gate)
                return this.CurrentLife != null && this.CurrentLife.TryGetValue(stat, out var value) ? value : 0;
        }

        /// <summary>Peak counter for a stat within <paramref name="week"/> (0 on a mismatch).</summary>
        public long Best(int stat, int week)
        {
            // Peaks count only for their own week: once the table has rolled to week 11, asking
            // for week 10 returns 0.
            lock (this.gate)
                return this.Week == week && this.WeeklyBest != null && this.WeeklyBest.TryGetValue(stat, out var value) ? value : 0;
        }

        /// <summary>
        ///     Adds <paramref name="amount"/> to the current-life counter and folds
        ///     the new total into the weekly best (rolling the table first when
        ///     <paramref name="week"/> changed). Returns the new current total.
        /// </summary>
        public long Add(int stat, long amount, int week)
        {
            // Zero or negative amounts change nothing, not even the week roll; they only report
            // the current total.
            if (amount <= 0)
                return this.Current(stat);
            lock (this.gate)
            {
                // Rolling first makes a new week's table start from this life's totals before the
                // addition is folded in.
                this.RollWeekLocked(week);
                // The setters can leave either table null, so both are recreated before use.
                this.CurrentLife ??= [];
                this.WeeklyBest ??= [];

                // Example: current 5, amount 3 and weekly best 6 give next 8, which replaces the
                // best; with a best of 10, the best stays 10.
                long next = this.CurrentLife.TryGetValue(stat, out var value) ? value + amount : amount;
                this.CurrentLife[stat] = next;
                if (!this.WeeklyBest.TryGetValue(stat, out var best) || best < next)
                    this.WeeklyBest[stat] = next;
                return next;
            }
        }

        /// <summary>Rolls the weekly-best table to <paramref name="week"/> when it changed (the current life carries into the new week).</summary>
        public void RollWeek(int week)
        {
            lock (this.gate)
                this.RollWeekLocked(week);
        }

        /// <summary>
        /// The caller must hold gate. Any different week number, earlier or later, rolls the table,
        /// so passing an old week also replaces the current best.
        /// </summary>
        private void RollWeekLocked(int week)
        {
            if (this.Week == week)
                return;
            // Example: a week-10 table with best {1: 20} and life {1: 4}, rolled to 11, leaves
            // best {1: 4}.
            this.Week = week;
            // The life carries into the new week, so its peak carries too.
            this.WeeklyBest = new Dictionary<int, long>(this.CurrentLife ?? []);
        }

        /// <summary>Starts a fresh current life.</summary>
        public void EndLife(DateTime nowUtc, int week)
        {
            lock (this.gate)
            {
                // Rolling before clearing puts the ending life's counters into a new week's table;
                // within the same week, Add has already folded them into the best.
                this.RollWeekLocked(week);
                this.CurrentLife = [];
                this.LifeStartedUtc = nowUtc;
            }
        }

        /// <summary>
        ///     Folds another ledger in taking the HIGHER weekly best per stat.
        ///     A ledger rolled to another week contributes nothing.
        /// </summary>
        public void MergeBest(SurvivalLeaderboardStats other, int week)
        {
            // A ledger is not merged into itself, and the other lock is taken only inside Snapshot
            // before this gate, so the two locks are never held together.
            if (other == null || ReferenceEquals(other, this))
                return;
            SurvivalLeaderboardStats copy = other.Snapshot();
            lock (this.gate)
            {
                this.RollWeekLocked(week);
                // This ledger is still rolled to week even when the other ledger contributes
                // nothing.
                if (copy.Week != week || copy.WeeklyBest == null)
                    return;
                this.WeeklyBest ??= [];
                foreach ((int stat, long peak) in copy.WeeklyBest)
                {
                    // Example: this best {1: 5, 2: 9} merged with other {1: 7, 3: 2} gives {1: 7,
                    // 2: 9, 3: 2}.
                    if (!this.WeeklyBest.TryGetValue(stat, out var cur) || cur < peak)
                        this.WeeklyBest[stat] = peak;
                }
            }
        }

        /// <summary>Deep copy taken under the lock.</summary>
        public SurvivalLeaderboardStats Snapshot()
        {
            // Both dictionaries are copied, so the snapshot can be read or changed without the
            // lock; it gets its own gate.
            lock (this.gate)
                return new SurvivalLeaderboardStats
                {
                    Week = this.Week,
                    LifeStartedUtc = this.LifeStartedUtc,
                    CurrentLife = new Dictionary<int, long>(this.CurrentLife ?? []),
                    WeeklyBest = new Dictionary<int, long>(this.WeeklyBest ?? [])
                };
        }

        /// <summary>True when nothing was ever counted (every value zero or table absent).</summary>
        public bool IsEmpty
        {
            get
            {
                // Null and empty tables count as empty, as do tables holding only zeros; Add
                // itself only adds positive amounts.
                lock (this.gate)
                    return (this.CurrentLife == null || this.CurrentLife.Values.All(v => v == 0))
                        && (this.WeeklyBest == null || this.WeeklyBest.Values.All(v => v == 0));
            }
        }
    }
}
