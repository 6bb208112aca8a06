// ReSharper disable ConvertIfStatementToSwitchStatement

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common.Common;
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using Server76.Logic.World.Babylon;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        private const uint ExperienceActorValue = 713;

        /// <summary>
        /// FallDamageSafeDropDistance and FallDamageUnitsPerDamage are both in world units, the
        /// same units as Position and SwimmingSubmersionDepth.
        /// </summary>
        private const float FallDamageSafeDropDistance = 768.0f;
        private const float FallDamageUnitsPerDamage = 12.0f;
        private const uint FallingDamageModActorValue = 762941;

        private const uint ReducedFallDamageActorValue = 1119204;
        private const uint LegendaryLessFallDamageActorValue = 2039288;

        private const string BlockXPFromInfiniteRespawnEnemiesKeyword = "0x0051B044";
        private uint interiorRespawnTimerId;

        public bool CampObjectsLoaded = false;

        /// <summary>
        /// Current radiation total. GetRadsPercentage reads it against LethalRads. SetHealth also
        /// reads it to lower the health ceiling when UsesRadiationHealthCeiling is set.
        /// </summary>
        public float currentRads = 0;

        // ---------- Corpse → Loot Bag ----------
        // Dead NPCs turn into a lootable loot bag after this delay.
        const float CorpseToLootBagSeconds = 30.0f;

        const float AimTurnRate = 12.566371f;        // result of "2.0f * PI * 2.0f"

        /// <summary>
        /// Copy of the owner's TeamId taken in SetOwner. IsOnOwnerSide reads it, on this actor and
        /// on the other actor, only when the owner root can no longer be found through
        /// ActorManager.
        /// </summary>
        private uint ownerTeamIdAtDeploy;

        const float AimSnapEpsilon = 0.01f;

        const float DeathAnimationSettleSeconds = 3.0f;
        const float DefaultEssentialDeathSeconds = 20.0f;
        const float DefaultBleedoutHealthFraction = 0.15f;
        const float PvpSlapDamageMod = 0.05f;

        /// <summary>
        /// Combat perks for a session-bound actor in a Challenge world. The CombatPerks getter
        /// creates it on first read and caches it, so every later read returns the same instance.
        /// </summary>
        private BabylonBotPerks humanCombatPerks;

        private double oneSecondUpdateTickForPlayers = 0;
        private double hostilityRefreshTick = 0;
        // Highest melee sequence id already applied; clients re-send the same id every damage frame.
        private byte lastMeleeSequeceId = 0;

        private uint[] reservedPredictedEntityIds;

        private const uint MaxBleedOutTimeSeconds = 30;   // base BleedOutTime (ActorValues)

        private uint lastInstanceMotionLog = 0;

        // Fall-damage tracking
        private bool trackingFall = false;
        private float fallPeakZ = 0;

        // Rads actor value id.
        public const uint RadsActorValue = 737;
        /// <summary>
        /// Rads level that fills the meter and pushes the SetHealth ceiling down to its floor. At
        /// 1000 or more rads the ceiling is 1 health.
        /// </summary>
        internal const float LethalRads = 1000f;

        public const float NuclearWinterPlayerBaseHealth = 250f;

        const float DeathAlertRadius = 2560f;
        const float DamageAlertRadius = 1536f;

        private const uint ActorTypeRobotKeyword = 183155;

        // Reviving a downed player consumes one medical stimpak.
        private const uint ReviveItemFormId = 145206;

        private uint bleedOutTimerId;
        private string bleedOutReason;
        private Actor downedBy;
        private uint bleedoutExpireAtMs;
        private Actor activeReviver;
        private uint reviveHoldTimerId;
        private bool bleedoutGrantedInvulnerability;
        private int bleedoutSerial;
        /// <summary>
        /// While the life state is downed, SetHealth refuses every write unless this flag is set.
        /// Code that must change a downed actor's health sets it around that call.
        /// </summary>
        private bool writingDownedHealth;
        private const float BleedoutTimeMs = 30000f;
        private const float BleedoutHealthPoolPoints = 250f;

        public const uint ChallengeTrackerBaseComponentId = 255;
        public const int ChallengeTrackerComponentCount = 61;
        public const int ChallengeTrackerEntriesPerComponent = 63;
        /// <summary>
        /// Equals ChallengeTrackerComponentCount × ChallengeTrackerEntriesPerComponent (61 × 63 =
        /// 3843). Keep the three values in step if one changes.
        /// </summary>
        public const int ChallengeTrackerMaxSlots = 3843;

        private const float HostilityRefreshSeconds = 2f;
        private const float HostilityRefreshRange = 8192f;

        public const int DefaultDiscoveryExperience = 20;
        private const float DefaultDiscoveryRadius = 1000f;
        private const float DiscoveryCheckStride = 256f;

        private const uint ActionBlockAnticipate = 103374;
        private const uint ActionBlockHit = 80628;
        private const float BlockDamageReduction = 0.7f;

        private Dictionary<uint, float> cachedArmorResists;
        private uint cachedArmorResistsAt;

        private const float MeleeVictimResolveRange = 256.0f;


        private const uint AquaboyPerkFormID = 931577;
        private const uint AquagirlPerkFormID = 955475;

        private const uint RadResistExposureAV = 746;
        private const uint RadResistIngestionAV = 745;
        private const uint StatResistRadIngestionAV = 4423665;
        private const uint PowerArmorRadResistMultAV = 2112058;

        private uint swimContactSpell;

        private const uint ParasitesDiseaseSpell = 1125997;
        private const uint ParasitesDiseaseEffect = 2640222;
        private const uint DiseasePreventionInWaterKeyword = 3158061;
        private const uint DiseaseGainedInWaterMessage = 2929721;
        private const float SwimDiseaseRollIntervalSeconds = 30f;
        private const int DiseaseMinPlayerLevel = 4;
        private const float DiseaseImmunitySeconds = 2700f;
        private const uint EnduranceActorValue = 708;
        private const uint DirtyWaterContactSpell = 147227;
        private const uint ToxicWaterContactSpell = 2090659;
        private const uint SwampForestLocation = 17889;
        /// <summary>
        /// These two depths drive IsSwimming and IsUnderWater. A submersion of 120 counts as
        /// swimming but not underwater, and anything below 108 is neither.
        /// </summary>
        const float SwimmingSubmersionDepth = 108f;
        const float UnderWaterSubmersionDepth = 144f;

        private const uint FusionCoreItemForm = 483300;
        private const uint PowerArmorBatteryActorValue = 860;
        private const float PowerArmorBatteryFull = 100f;
        private float powerArmorBattery;

        private const uint ActionPointsActorValue = 725;
        private const uint ActionPointsRateActorValue = 728;
        private const uint CarryWeightActorValue = 732;
        private const float ActionPointsBaseFallback = 60f;
        private const float ActionPointsPerAgilityFallback = 10f;
        private const float ActionPointRestoreRateFallback = 4f;
        private const float ActionPointSprintDrainPerSecond = 20f;
        private const float ActionPointOverEncumberedDrainPerSecond = 15f;
        private const float ActionPointRegenDelaySeconds = 1f;
        private const float ActionPointSendInterval = 0.25f;
        private float maxActionPoints;
        private float actionPointRegenDelayRemaining;
        private float actionPointSendTimer;
        private bool actionPointOverEncumbered;

        private const uint StarchedGenes01PerkFormID = 3767472;
        private const uint StarchedGenes02PerkFormID = 3767473;
        private const float MutationRollMult = 0.2f;
        private const float MutationRollExponent = 1.5f;
        private const float MutationRollMaxPossible = 100f;
        private const float MutationThreatRollCooldownSeconds = 20f;
        private const float MutationGainedCooldownSeconds = 3600f;
        private const float MutationGateRecheckIntervalSeconds = 5f;
        private float mutationGateRecheckSeconds;

        private const uint HungerActorValue = 116198;
        private const uint ThirstActorValue = 116200;
        private const uint FatigueActorValue = 847;
        private const uint DiseaseResistanceActorValue = 5199359;
        private const uint ActionPointsRateMultActorValue = 857;
        private const uint HungerAbilitySpell = 157761;
        private const uint ThirstAbilitySpell = 347635;
        private const uint HungerEffectForm = 157763;
        private const uint ThirstEffectForm = 1263601;
        private const float SustenanceDyingDrainPerSecond = 0.25f;
        private const uint StarvationDamageMessage = 15060;
        private const uint DehydrationDamageMessage = 15061;
        private static float[] hungerThresholds;
        private static float[] thirstThresholds;
        private float hungerCarry;
        private float thirstCarry;

        private Dictionary<LimbType, float> playerLimbHealth;

        private const float AimJitterBase = 22f;       // degrees, at 60m
        private const float AimJitterPerUnit = 0.05f;  // degrees per world unit
        private const float AimJitterMax = 240f;
        private const float MuzzleShoulderFraction = 0.82f;
        private const float MuzzleForwardClearance = 24f;
        internal const float StructureReachSlack = 160f;
        private const float FireSoundNearRange = 4096f;
        private const float FireSoundFarRange = 16384f;
        private static int nextFireSoundId;

        internal const float MeleeVerticalReach = 224f;
        private const float MinAttackAnimSeconds = 0.8f;
        private const uint ActionRightAttackDefault = 77829;
        private const uint ActionRightRelease = 78932;
        private const uint ActorTypeNPC = 1276239;
        public const float BaseCarryWeight = 150f;
        public const float CarryWeightPerStrength = 5f;
        private uint nextHitReactTime;
        private const uint AVIF_HackingTier = 3500564;
        private const uint AVIF_LockpickingTier = 3328823;

        public bool GodMode { get; set; }

        /// <summary>
        /// Separates actors with an account session from NPCs. SetHealth, CombatPerks,
        /// IsPassiveGhostTo and PublishRotation all branch on it.
        /// </summary>
        public bool IsSessionBound => Session != null;
        public bool IsInBabylon { get; set; }
        public bool IsInBabylonDead { get; set; }
        public bool IsInBabylonAlive { get; set; }

        public bool IsBabylonRoundEndedForPlayer { get; set; }

        public bool BabylonSentToArena { get; set; }

        public bool IsInCharGen { get; set; }
        public bool IsNewCharacter { get; set; }
        public bool IsInSurvival { get; set; }
        public bool IsAI { get; set; }

        public bool NWDefaultsSent { get; set; }

        public bool DataError { get; set; }

        public AINode AI { get; set; }

        public float LastDelta { get; set; }

        public uint PowerArmorId { get; set; }

        /// <summary>The player's visible non-PA body outfit captured when the
        /// suit activates.</summary>
        internal HashSet<uint> PrePowerArmorOutfit { get; set; }

        internal uint ScorchedVariantFormId { get; set; }

        public uint PowerArmorSetKeyword { get; set; }

        /// <summary>The PA frame's authored paint keyword, so the
        /// frame's original coloration can be restored after fusion core removal.</summary>
        public uint PowerArmorPaint { get; set; }

        internal PowerArmorFrameAbilities FrameAbilities { get; set; }

        /// <summary>Pending interior entry: where the spawn door exits to.</summary>
        public uint PendingInstanceId { get; set; }
        public Vector3 PendingInstancePosition { get; set; }
        public float PendingInstanceRotation { get; set; }

        public uint PendingElevatorArrivalDoorId { get; set; }
        public uint PendingElevatorArrivalTriggerId { get; set; }
        public uint PendingElevatorArrivalLocationId { get; set; }

        public Dictionary<uint, MapMarkerFlags> MapMarkers { get; set; }

        public uint CampId {
            get;
            internal set;
        }

        public bool CampPlaced { get; set; }

        public Vector3 CampPosition { get; set; }
        public Vector3 CampRotation { get; set; }

        public uint QuickCampId {
            get;
            internal set;
        }

        public bool QuickCampPlaced { get; set; }
        public Vector3 QuickCampPosition { get; set; }

        public Vector3 QuickCampRotation { get; set; }

        public uint inWorkShopID { get; set; }

        public AccountSession? Session { get; set; }

        public Dictionary<Quests, QuestInstance> QuestInstances { get; set; }

        /// <summary>
        /// A null assignment is replaced with a new empty customization object. Female is re-synced
        /// from it on every set, so Female follows the last assigned data.
        /// </summary>
        public CharacterCustomizationNetworkData CharGen {
            get => charGen;
            set {
                charGen = value ?? new CharacterCustomizationNetworkData();
                Female = charGen.IsFemale;
            }
        }

        /// <summary>
        /// Not cached: each read looks the inventory up in world state by this actor's EntityId.
        /// </summary>
        public ContainerInventoryState Inventory {
            get { return worldState.Inventories.GetInventory(EntityId); }
        }

        public uint StashID { get; set; }
        public uint ScrapBoxID { get; set; }

        public uint TeamId { get; set; }

        /// <summary>Master entity of this actor's team: the player itself, or the
        /// root of a player-deployed actor. 0U → ungrouped, not teamable.</summary>
        public uint OwnerEntityId { get; private set; }

        /// <summary>
        /// Passing null ungroups the actor (OwnerEntityId 0) and clears the team copy. The owner's
        /// TeamId is copied now, so later team changes only show up through the live lookup in
        /// IsOnOwnerSide.
        /// </summary>
        public void SetOwner(Actor? owner) {
            OwnerEntityId = owner?.EntityId ?? 0U;
            ownerTeamIdAtDeploy = owner?.TeamId ?? 0U;
        }

        /// <summary>
        /// Both 0 and uint.MaxValue mean "no team". Two actors whose owners both have team 0 are
        /// therefore not treated as allies.
        /// </summary>
        private static bool IsRealTeam(uint teamId) => teamId is not 0U and not uint.MaxValue;

        /// <summary>True when both actors are under the same owner root, or when
        /// their owner roots share a real team.</summary>
        public bool IsOnOwnerSide(Actor actor) {
            // An ungrouped actor is never on anyone's owner side, not even when compared with
            // itself.
            if (OwnerEntityId == 0U || actor == null) return false;
            // The other actor's root is its owner, or the actor itself when it has no owner. A
            // player compared with its own deployed actor matches here without any team check.
            uint sourceRoot = actor.OwnerEntityId != 0U ? actor.OwnerEntityId : actor.EntityId;
            if (sourceRoot == OwnerEntityId) return true;

            // The owner-root actor may already have been removed. Use its live
            // TeamId while it exists, otherwise the copy taken at deploy time.
            Actor ownerRoot = worldState?.ActorManager?.GetActor(OwnerEntityId);
            // Prefers the owner's live TeamId. If the owner has left the world, the value copied
            // at deploy time is used instead, so deployed actors keep siding with the team their
            // owner had when they were placed.
            uint ownerTeam = ownerRoot != null ? ownerRoot.TeamId : ownerTeamIdAtDeploy;
            if (!IsRealTeam(ownerTeam)) return false;
            uint sourceTeam;
            // Resolves the other side's team the same way: live owner first, then that actor's
            // deploy-time copy. An unowned actor uses its own TeamId.
            if (actor.OwnerEntityId != 0U) {
                Actor sourceOwner = worldState?.ActorManager?.GetActor(actor.OwnerEntityId);
                sourceTeam = sourceOwner != null ? sourceOwner.TeamId : actor.ownerTeamIdAtDeploy;
            } else sourceTeam = actor.TeamId;
            return sourceTeam == ownerTeam;
        }
        public Actor? LastAttacker { get; set; }

        public uint DroppedLootBagId { get; set; }

        /// <summary>
        /// Id of the corpse loot bag this actor leaves on death. 0 = none.
        /// </summary>
        public uint DeathLootBagId { get; set; }

        /// <summary>Equipped weapon at death.</summary>
        public uint DeathEquippedWeaponFormId { get; set; }

        /// <summary>Extra data of the equipped weapon at death.</summary>
        public List<ExtraDataBase>? DeathEquippedWeaponExtra { get; set; }

        public uint TargetMarker { get; set; }

        public LoadingScreenWaitStates LastWaitState { get; internal set; }
        public uint LocationIdPriorToDailyOp { get; set; }
        public Vector3 PositionPriorToDailyOp { get; set; }
        public ClientStates TransportState { get; set; }

        public uint LootBagTimerId { get; set; }

        public ActiveUIEvents uiEvents { get; set; }

        public uint RandomDialogTopic { get; set; }

        public bool ActorDataSent { get; set; }

        public uint? LastModuleScanId { get; set; }

        /// <summary>This actor's combat perks: a Babylon bot's own, or for a player
        /// in a challenge world a lazily created set.</summary>
        internal BabylonBotPerks? CombatPerks {
            get {
                var perks = AI?.Babylon?.Perks;
                if (perks != null) return perks;
                if (IsSessionBound && worldState?.WorldType == WorldTypes.Challenge)
                    return humanCombatPerks ?? (humanCombatPerks = new BabylonBotPerks(this));
                return null;
            }
        }

        /// <summary>The level a Babylon bot's weapon samples.</summary>
        internal int WeaponDamageLevel =>
            AI?.Babylon == null ? CombatLevel
                                : WeaponInfoManager.ResolveDamageLevel(CombatLevel,
                                       worldState.WorldType == WorldTypes.Challenge);

        /// <summary>Spawn level for authored actors.</summary>
        internal static int ResolveNpcLevel(int playerLevel, short authoredLevel, bool pcLevelMult,
            ushort minLevel, ushort maxLevel) {
            // With pcLevelMult the authored level is a per-mille multiplier of the player level,
            // with a minimum player level of 1 and a minimum multiplier of 0. For example, player
            // level 20 and authored 1500 give round(20 × 1500 / 1000) = 30. Otherwise the authored
            // level is used directly.
            int level = pcLevelMult
                ? (int)MathF.Round(Math.Max(1, playerLevel) * Math.Max(0, (int)authoredLevel) / 1000f)
                : authoredLevel;
            // The floor is at least 1, and maxLevel 0 means no ceiling. The ceiling is raised to
            // the floor so Math.Clamp never receives min > max. With min 10 and max 5, every spawn
            // is level 10; with min 0 and max 0, a computed level of 0 becomes 1.
            int floor = Math.Max(1, (int)minLevel);
            int ceiling = maxLevel == 0 ? int.MaxValue : Math.Max(floor, maxLevel);
            return Math.Clamp(level, floor, ceiling);
        }

        public float LastMsgTick { get; set; }

        public ulong LastCampMove { get; set; }

        public bool FlaggedForRemoval { get; internal set; }

        public uint LastSend { get; internal set; }

        /// <summary>
        /// Set when this NPC rolled an epic spawn.
        /// </summary>
        public bool IsEpicBoss { get; set; }

        /// <summary>Memoizes the epic visual roll so it is not re-rolled each tick.</summary>
        internal bool EpicEffectRolled { get; set; }

        internal bool DiseaseEffectRolled { get; set; }

        internal bool GlowingLootGranted { get; set; }

        /// <summary>True once this actor's death has paid out kill credit.</summary>
        public bool NuclearWinterKillCredited { get; set; }

        public uint LastHitTime { get; private set; }
        public bool IsDead { get; private set; }

        public Func<Actor, bool> IgnoreDamageFrom { get; set; }

        public int Detected { get; private set; }

        public uint CreationTime { get; private set; }

        public bool Female { get; set; }

        public bool Sleeping { get; set; }

        public NpcDialogueQuestState DialogueQuest { get; set; }

        public List<uint> QuestAliasPackages { get; set; } = [];

        public List<uint> SpawnPackages { get; set; } = [];

        /// <summary>Owning quest. 0 = none.</summary>
        public uint OwningQuestFormId { get; set; }

        public ushort OwningQuestStage { get; set; }

        public Func<uint, uint>? PackageAliasResolver { get; set; }

        public Func<uint, bool?>? PackageStageDoneResolver { get; set; }



        public bool Essential { get; internal set; }

        public bool IsGhost { get; internal set; }

        /// <summary>
        /// True only for an NPC judged against a session-bound actor. The NPC must be essential
        /// (own flag or snapshot) and ghosted (own flag, or snapshot Ghost while not BurrowHidden).
        /// An AI relation override toward that actor that marks it an ally cancels the result.
        /// </summary>
        public bool IsPassiveGhostTo(Actor actor) {
            if (actor?.IsSessionBound != true || IsSessionBound) return false;
            var snap = GetComponent<ActorCoreSnapshotComponent>();
            if (!Essential && snap?.IsEssential != true) return false;
            if (!IsGhost && (snap == null || !snap.Ghost || snap.BurrowHidden)) return false;
            return !(AI != null && AI.TryGetRelationOverride(actor.EntityId, out bool ally) && ally);
        }

        public bool IsInWater { get; set; }
        public float WaterSubmersion { get; private set; }
        /// <summary>
        /// IsUnderWater implies IsSwimming, because its depth threshold is higher and both require
        /// IsInWater.
        /// </summary>
        public bool IsSwimming => IsInWater && WaterSubmersion >= SwimmingSubmersionDepth;
        public bool IsUnderWater => IsInWater && WaterSubmersion >= UnderWaterSubmersionDepth;
        public uint CurrentWaterContactSpell { get; private set; }

        /// <summary>
        /// Returns 0 when no loadout is stored for the slot keyword, when the entitlement record is
        /// not found, or when it has no loadout reference.
        /// </summary>
        public uint GetLoadoutReference(uint slotKeyword)
            => !loadouts.TryGetValue(slotKeyword, out var l) ? 0U :
               worldState.DataService.Get<ENTM>(l.EntitlementID)?.Entitlementloadoutreference ?? 0U;

        public uint UnarmedWeapon { get; set; }

        /// <summary>
        /// Live states from persistent storytellers come first. Pending saved states are added only
        /// when no live state has the same QuestFormId and the quest is not session-only, so live
        /// progress wins over stale pending data. If StoryTellers is null, the whole chain yields
        /// an empty list.
        /// </summary>
        private List<SaveStateQuestModel> CaptureQuestStates() {
            var states = worldState.StoryTellers?.ActiveStoryTellersFor(EntityId)
                .Where(teller => teller.Persistent)
                .Select(teller => teller.CaptureState())
                .ToList() ?? [];
            foreach (var pending in PendingQuestStates ?? [])
                if (!states.Any(state => state.QuestFormId == pending.QuestFormId) &&
                    !SessionOnlyActivities.IsForm(worldState, pending.QuestFormId))
                    states.Add(pending);
            return states;
        }

        /// <summary>
        /// A null index list yields an empty list. Session-only activity indexes are dropped so
        /// they are not captured with the rest.
        /// </summary>
        private List<uint> CaptureInProgressQuestIndexes() =>
            (inProgressQuestIndexes ?? [])
                .Where(index => !SessionOnlyActivities.IsIndex(worldState, index))
                .ToList();

        internal int? ChallengeRotationDay { get; set; }

        /// <summary>
        /// Totals are keyed by stat and target together and summed in ulong, then capped at
        /// uint.MaxValue instead of wrapping. For example, 4,294,967,290 + 10 stores 4,294,967,295.
        /// The entry is replaced with a new object under the same lock that SnapshotStatTotals
        /// takes.
        /// </summary>
        internal void RecordStatTotal(uint statId, uint targetFormId, uint amount) {
            lock (statTotals) {
                ulong key = ChallengeKey(statId, targetFormId);
                uint current = statTotals.TryGetValue(key, out var progress) ? progress.Amount : 0;
                statTotals[key] = new ChallengeStatProgress {
                    StatID = statId,
                    TargetFormID = targetFormId,
                    Amount = (uint)Math.Min(uint.MaxValue, (ulong)current + amount),
                };
            }
        }

        /// <summary>
        /// Copies the values into a new list while holding the lock, so callers can enumerate the
        /// result while RecordStatTotal keeps writing.
        /// </summary>
        private List<ChallengeStatProgress> SnapshotStatTotals() {
            lock (statTotals) {
                return statTotals.Values.ToList();
            }
        }

        public bool MysteriousStrangerPerkActive { get; set; }
        public bool MysteriousSaviorPerkActive { get; set; }

        public uint InDialogueWithActor { get; set; }
        public bool HasTalkedToPC { get; set; }

        public uint OverrideVoiceType { get; set; }

        public bool StaleConnection { get; internal set; }
        public bool FastTravelling { get; internal set; }

        /// <summary>
        /// A null argument keeps the existing list. If both the argument and the existing list are
        /// null, an empty list is stored, so neither property is left null after this call.
        /// </summary>
        public void SetActionData(List<string> actionStrings, List<List<string>> actionParameters) {
            ActionStrings = actionStrings ?? ActionStrings ?? new List<string>();
            ActionParameters = actionParameters ?? ActionParameters ?? new List<List<string>>();
        }

        /// <summary>
        /// No snapshot reads as 100%. A non-finite or non-positive base reads as 0%. Otherwise
        /// current is BaseHealth + Health[2]: for example, base 200 and modifier -50 give 150,
        /// which is 75%. Anything above base shows 100.
        /// </summary>
        public byte GetHealthPercentage() {
            var snap = GetComponent<ActorCoreSnapshotComponent>();
            if (snap == null) return 100;
            if (!float.IsFinite(snap.BaseHealth) || snap.BaseHealth <= 0f) return 0;
            float current = snap.BaseHealth + snap.Health[2];
            if (!float.IsFinite(current)) return 0;
            return (byte)Math.Clamp(current / snap.BaseHealth * 100.0f, 0, 100);
        }

        public byte GetRadsPercentage() => RadsPercentOfLethal(currentRads);

        /// <summary>Meter fill = currentRads / LethalRads —
        /// 800 shows 80% of the meter, 1,000 the full meter.</summary>
        internal static byte RadsPercentOfLethal(float rads) =>
            !float.IsFinite(rads) ? (byte)0 :
            (byte)Math.Clamp(rads / LethalRads * 100.0f, 0, 100);

        /// <summary>
        /// Subtracts the absolute value of the total modifier from BaseHealth: base 200 with
        /// Health[2] = -50 returns 150. Health[0] and Health[1] are not read.
        /// </summary>
        public float GetCurrentHP() {
            var snap = GetComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>();
            return snap.BaseHealth - Math.Abs(snap.Health[2]); // return current health after modifiers
        }

        /// <summary>
        /// Returns true only when this call killed the actor (the IsDead result after SetDead). A
        /// successful health write, a refused downed write, a null snapshot and a caught exception
        /// all return false.
        /// </summary>
        public bool SetHealth(float value, string reason) {
            Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent? snapshot = null;
            try {
                snapshot = GetComponent<ActorCoreSnapshotComponent>();
                if (snapshot != null && IsDownedLifeState(snapshot.ActorLifeState) && !writingDownedHealth) return false;
                if (snapshot != null) {
                    // Sustained rads move the health ceiling (AV Health, not BaseHealth).
                    if (UsesRadiationHealthCeiling && currentRads > 0f && value > 0f && snapshot.BaseHealth > 0f)
                        value = MathF.Min(value, MathF.Max(1f, snapshot.BaseHealth * (1f - currentRads / LethalRads)));
                    // A zero base, or a non-positive value while the actor is Alive, goes to
                    // SetDead instead of writing health. A non-positive value in any other life
                    // state falls through and is stored.
                    if (snapshot.BaseHealth == 0 || (value <= 0 && snapshot.ActorLifeState == ActorLifeState.Alive)) {
                        SetDead(reason, false);
                        return IsDead;
                    }
                    // Health is stored as the total modifier relative to base, with the permanent
                    // and temporary slots cleared. Base 200 and value 150 store Health[2] = -50.
                    // The lambda also captures the updated component into snapshot.
                    UpdateComponent<ActorCoreSnapshotComponent>(item => {
                        item.BaseHealth = item.BaseHealth;
                        item.Health[0] = 0; // HealthModifer Perm
                        item.Health[1] = 0; // HealthModifer Temp
                        item.Health[2] = value - item.BaseHealth; // Total Modifier
                        snapshot = item;
                        Server76.Logic.Common.Logging.Write(LogLevel.Info,
                            "Entity {0}, Health at {1}, HealthModifier {2}, TempModifier {3}, Base {4}",
                            Server76.Common.TypeHelpers.ToHex(EntityId), GetCurrentHP(), item.Health[0], item.Health[1],
                            item.BaseHealth);
                    });
                    // Runs after the core component is updated, so GetCurrentHP here reads the new
                    // value. Incrementing NetworkHealthCounter gives the client a changed counter
                    // with each health write.
                    if (IsSessionBound) {
                        UpdateComponent<PlayerCoreSnapshotComponent>(item =>
                            item.HealthPreviewValue = GetCurrentHP());
                        UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                            item.NetworkHealthCounter++);
                    }
                } else {
                    Server76.Logic.Common.Logging.Write(LogLevel.Warning, "Null Snapshot SetHealth on Actor {0}",
                        Server76.Common.TypeHelpers.ToHex(EntityId));
                }
            } catch (Exception e) {
                Server76.Logic.Common.Logging.Write(LogLevel.Warning, "Error during SetHealth on Actor {0}, Error {1}",
                    Server76.Common.TypeHelpers.ToHex(EntityId), e);
            }

            return false;
        }

        /// <summary>
        /// Zero, negative and NaN values are ignored. Otherwise all three modifiers are reset, so
        /// the actor ends at full health at the new maximum: setting 300 makes GetCurrentHP return
        /// 300.
        /// </summary>
        public void SetMaxHealth(float value, string reason) {
            if (value <= 0 || float.IsNaN(value)) return;
            Server76.Logic.Common.Logging.Write(LogLevel.Info, "Entity {0} max health set to {1} ({2})",
                Server76.Common.TypeHelpers.ToHex(EntityId), value, reason);
            UpdateComponent<ActorCoreSnapshotComponent>(item => {
                item.BaseHealth = value;
                item.Health[0] = 0; // HealthModifer Perm
                item.Health[1] = 0; // HealthModifer Temp
                item.Health[2] = 0; // Total Modifier
            });
        }

        /// <summary>
        /// Sets only the temporary slot. GetCurrentHP and GetHealthPercentage read only Health[2],
        /// so this alone does not change what they return.
        /// </summary>
        public void SetTempHealthModifier(float value)
        => UpdateComponent<ActorCoreSnapshotComponent>(item => item.Health[1] = value);

        /// <summary>
        /// Sets only the permanent slot, with the same limit: Health[2] is not recomputed here.
        /// </summary>
        public void SetPermHealthModifier(float value)
        => UpdateComponent<ActorCoreSnapshotComponent>(item => item.Health[0] = value);

        /// <summary>
        /// Both positions go through ToVector2 before the circle test. The default radius of 0
        /// gives a zero-size circle.
        /// </summary>
        public bool InRadius(Actor target, float radius = 0) => new Circle(Position.ToVector2(), radius).PointWithinCircle(target.Position.ToVector2());

        /// <summary>
        /// Re-sends the current position, rotation and location through SetPosition with the motion
        /// component's movement type. A session-bound actor, or an AI whose walker has a goal,
        /// counts as moving and reuses the network sequence number; otherwise the sequence is sent
        /// as Idle.
        /// </summary>
        internal void PublishRotation() {
            bool moving = IsSessionBound || AI?.Walker.HasGoal == true;
            ActorMotionComponent network = GetComponent<RemoteServerActorMotionComponent>().MotionComponent;
            SetPosition(Position, Rotation, LocationId, false, moving,
                1f, false, network.MovementTypeFormID, moving ? (MotionSequence)network.SequenceNumber : MotionSequence.Idle, false);
        }
    }
}
