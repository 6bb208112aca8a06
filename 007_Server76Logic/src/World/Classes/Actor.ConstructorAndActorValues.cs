/*
 * Builds a player or AI actor and reads and writes its actor values. The constructor sets the
 * identity fields, decides player versus AI from whether a session was given, sets which snapshot
 * components are private, disabled or not echoed to their owner, and seeds region discovery.
 * GetActorValue resolves a form ID through ActorValueComponentLists to one of four snapshot
 * component arrays. Any value not in those arrays is kept as a float in nonComponentActorValues,
 * created on first read from the ESM AVIF default or 0. UpdateActorValue writes back along the
 * same route, and SetActorValue by editor ID resolves a form index and forwards to the overload
 * that takes one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common.FormTypes;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Models.ESMModels;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using static Server76.Logic.QuestsContainer._76CharGenMasterQuest;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        /// <summary>
        /// The base is built as an ENTITY pool actor with the same session. An entity ID of 0 is
        /// logged with its caller and returns at once, so none of the setup below runs: collections
        /// keep their initialisers, Name stays "Unknown" and IsAI keeps its default.
        /// </summary>
        public Actor(uint entityID, uint resourceId, AccountSession session = null) : base(entityID, resourceId, PoolTypes.ENTITY, null, isActor: true, session:session)
        {
            if (entityID == 0)
            {
                Logging.Write(LogLevel.Error,
                    $"WARNING - Adding entityId 0 to ObjRefrNetwork collection from {StackTrace.WhoCalled()}");
                return;
            }

            PauseComponents(false);

            EntityId = entityID;
            ResourceId = resourceId;
            MapMarkers = new Dictionary<uint, MapMarkerFlags>();
            QuestInstances = new Dictionary<Quests, QuestInstance>();
            // IsAI must be set before SetComponentPrivacy, because that method reads it to add the
            // player-only settings. A null session means an AI actor.
            IsAI = session == null;
            SetComponentPrivacy();

            // For players the Name property takes the account display name, while the Name in the
            // core snapshot component is set to an empty string.
            if (session != null)
            {
                Session = session;
                Name = session.AccountInfo.DisplayName;
                UpdateComponent<ActorCoreSnapshotComponent>(item => item.Name = string.Empty);
            }

            CreationTime = worldState.Timestamp;
            // Every discoverable region starts as false here. TryAdd leaves an existing entry
            // unchanged, so a region listed twice is added once.
            foreach (uint locNum in WeatherManager.DiscoverableRegions)
                DiscoveredRegions.TryAdd(locNum, false);
        }

        /// <summary>
        /// Marks per-actor snapshot components as private. Some calls pass a second argument of
        /// false and others rely on the default. The component set depends on IsAI and on the world
        /// type, so it must run after IsAI is assigned.
        /// </summary>
        private void SetComponentPrivacy()
        {
            SetPrivateComponent<PlayerPrivateQuestComponent>(true, false);
            SetPrivateComponent<PlayerPrivateCoreSnapshotComponent>(true, false);
            SetPrivateComponent<ActorValuesSnapshotComponentRepOne>(true, false);
            SetPrivateComponent<LowPriorityActorValuesSnapshotComponentRepOne>(true, false);
            SetPrivateComponent<PlayerPrivatePositionListSnapshotComponent>(true, false);
            SetPrivateComponent<PlayerPrivateStatsComponent>(true, false);

            // Only players get the challenge component as private and stop self-sending the three
            // RemoteServerActor components.
            if(IsAI == false)
            {
                SetPrivateComponent<PlayerPrivateChallengeComponent>(true, false);
                DisableSelfSend<RemoteServerActorMotionComponent>(true);
                DisableSelfSend<RemoteServerActorBehaviorComponent>(true);
                DisableSelfSend<RemoteServerActorProjectileComponent>(true);
            }
                
            SetPrivateComponent<ClientRealtimeMetricsComponent>(true);

            SetPrivateComponent<ClientAuthBehaviorComponent>(true);
            SetPrivateComponent<ClientAuthPlayerMotionComponent>(true);
            SetPrivateComponent<ClientAuthProjectileComponent>(true);
            SetPrivateComponent<ClientPlayerCoreSnapshotComponent>(true);
            
            // In a QuickPlayNetworking world the QuickPlay view, Babylon and spectator components
            // are private. In any other world type those components, plus the public
            // QuickPlayBabylonDataComponent, are disabled.
            if (worldState.WorldType == WorldTypes.QuickPlayNetworking)
            {
                SetPrivateComponent<QuickPlayPlayerViewDataComponent>(true);
                SetPrivateComponent<QuickPlayPrivateBabylonDataComponent>(true, false);
                SetPrivateComponent<QuickPlaySpectatorComponent>(true, false);
            }
            else
            {
                DisableComponent<QuickPlayPlayerViewDataComponent>();
                DisableComponent<QuickPlayPrivateBabylonDataComponent>();
                DisableComponent<QuickPlayBabylonDataComponent>();
                DisableComponent<QuickPlaySpectatorComponent>();
            }

            // ActorCombatSnapshot is disabled for every actor, whatever the world type or IsAI.
            DisableComponent<ActorCombatSnapshot>();
        }

        #region Variables

        public uint KilledBy { get; set; } = 0xFFFFFFFF;

        internal InteriorRespawnCheckpoint InteriorRespawn { get; } = new();

        public HashSet<string> KeywordCollection { get; set; } = new HashSet<string>();

        public List<Faction> Factions { get; set; } = new List<Faction>();
        public BabylonMatchStats BabylonStats { get; set; } = new BabylonMatchStats();
        public ChargenPipboy charGenlocationData { get; set; } = new();

        internal byte PowerArmorBeacon { get; set; } = 0xFF;
        internal Dictionary<uint, HashSet<int>> PerkAbilityItems { get; } = new();
        
        internal HashSet<uint> StrictPerkAbilities { get; } = new();
        public Dictionary<ushort, PerkCard> PerkCardsInventory { get; set; } = new();
        public Dictionary<ushort, PerkCard> BabylonPerkCardsInventory { get; set; } = new();
        public Dictionary<uint, LegendaryPerkCard> LegendaryPerkCards { get; set; } = new();
        public List<PerkCardNetworkData.BGSPackCardData> PerkCardPacks { get; set; } = new();
        public List<PerkCardNetworkData.BGSPackCardData> BabylonPerkCardPacks { get; set; } = new();
        public Dictionary<uint, CustomMarkerChangeMsg> CustomMarkers { get; set; } = new();
        public LoadingScreenWaitStates LoadingScreenWaitState { get; set; } = LoadingScreenWaitStates.INITIATED;
        public DateTime LoadingCompleteSince { get; set; } = DateTime.MinValue;

        public List<CAMPObjectData> CAMPObjects { get; set; } = new List<CAMPObjectData>();
        public List<CAMPWireData> CAMPWires { get; set; } = new List<CAMPWireData>();
        public Dictionary<uint, uint> StoredCampObjects { get; set; } = new Dictionary<uint, uint>();
        public List<LargeDataSendBlueprint> Blueprints { get; set; } = new List<LargeDataSendBlueprint>();
        public List<uint> QuickCampObjects { get; set; } = new List<uint>();


        public Vector3 LastPositionSinceDiscoveryCheck { get; set; } = Vector3.Zero; // at login default to 0,0,0
        /// <summary>
        /// Keys are seeded by the constructor from WeatherManager.DiscoverableRegions, each with
        /// false.
        /// </summary>
        public Dictionary<uint, bool> DiscoveredRegions { get; set; } = new Dictionary<uint, bool>();
        public Dictionary<uint, bool> ClearedLocations { get; set; } = new Dictionary<uint, bool>();

        CharacterCustomizationNetworkData charGen = new CharacterCustomizationNetworkData();

        #endregion

        #region Helpers

        public ConcurrentDictionary<uint, ActiveEffect> ActiveActorEffects { get; set; } = new();

        public List<uint> SearchComponents { get; set; } = new List<uint>();

        public long LastClientFirePoint { get; set; } = -1;

        #endregion

        public int CombatLevel { get; set; } = 1;
        public int EpicHeals { get; set; } = 1;
        public string Name { get; set; } = "Unknown";

        public NPCs baseNPCType { get; set; } = NPCs.Player;
        public RaceList Race { get; set; } = RaceList.Human;
        
        public int Weight { get; set; } = 100;

        public Dictionary<AINodeActions, List<uint>> Dialogs { get; set; } = [];
        public ConcurrentDictionary<uint, uint> RuntimeLinkedRefs { get; } = new();

        /// <summary>
        /// Holds a detection byte and a Sneak_Mode for each uint key, in a concurrent dictionary so
        /// it can be read and written from more than one thread.
        /// </summary>
        readonly ConcurrentDictionary<uint, (byte detection, Sneak_Mode sneakMode)> sneakDetectionSources = new();

        public List<uint> known_COBJ_Recipes { get; set; } = new List<uint>();
        public HashSet<uint> ReadBooks { get; set; } = new HashSet<uint>();
        public Dictionary<uint, float> nonComponentActorValues { get; set; } = new ();
        public List<uint> ActorPerkIndexes { get; set; } = new List<uint>();
        public Dictionary<uint, Loadout> loadouts { get; set; } = new();
        public Dictionary<uint, AddRadioStationMessage.RadioStation> radioTransmitters { get; set; }  =  new Dictionary<uint, AddRadioStationMessage.RadioStation>();
        public List<uint> completedQuestIndexes { get; set; } = new List<uint>();
        public Dictionary<ulong, int> DailyReputationClaims { get; set; } = new();
        public List<uint> inProgressQuestIndexes { get; set; } = new List<uint>();
        
        public List<SaveStateQuestModel> PendingQuestStates { get; set; } = new();

        public Dictionary<uint, Vendor> vendors { get; set; } = new();
        public Dictionary<uint, VendorSpending> VendorSpending { get; set; } = new();

        public HashSet<uint> VendorItemsSeen { get; } = new();

        public Dictionary<ulong, ChallengeStatProgress> challengeProgress { get; set; } = new();
        public HashSet<uint> CompletedChallenges { get; set; } = new();
        public Dictionary<uint, ChallengeCounter> ChallengeCounters { get; set; } = new();
        Dictionary<ulong, ChallengeStatProgress> statTotals = new();
        public List<TrackedChallengeSlot> TrackedChallenges { get; set; } = new();
        public Dictionary<uint, (uint formId, byte initialState)> SentChallenges { get; set; } = new();
        private float bleedoutPausedRemainingMs = -1f;

        public List<string> MtxPurchaseReceipts { get; private set; } = new();
        public object MtxPurchaseSync { get; } = new object();
        
        public List<DateTime> LunchboxExpirationsUtc { get; private set; } = new();

        private float swimDiseaseExposureSeconds = -1f;
        private DateTime parasitesImmuneUntil = DateTime.MinValue;
        private readonly Dictionary<uint, DateTime> activeDiseases = new();
        private readonly Dictionary<uint, DateTime> diseaseImmunityUntil = new();
        private DateTime allDiseaseImmunityUntil = DateTime.MinValue;
        private float actionPoints = -1f;
        private readonly Dictionary<uint, HashSet<int>> mutationEffectGates = new();
        private int appliedHungerStage = -1;
        private int appliedThirstStage = -1;
        private int lastSentActionPoints = int.MinValue;
        private readonly HashSet<uint> activeMutations = new();
        private DateTime nextMutationRollAllowed = DateTime.MinValue;

        private readonly HashSet<LimbType> playerCrippledLimbs = new();
                            
        #region Named Actor Values

        /// <summary>
        /// Returns null when the actor is disabled. A form ID that maps to a component list returns
        /// the ActorValue object held in that component's ActorVals array. Any other ID is served
        /// from nonComponentActorValues as a new FloatActorValue, so changing the returned object
        /// does not change the stored float. Write changes through UpdateActorValue.
        /// </summary>
        public ActorValue GetActorValue(uint formId)
        {
            if (this.Disabled)
                return null;

            int listType = ActorValueComponentLists.GetComponentTypeFromActorValue(formId);
            int listIndex = ActorValueComponentLists.GetActorValueIndexFromList(formId);
            // Both lookups must succeed. If either returns -1, for example a known type with index
            // -1, the method skips the component switch and uses the dictionary path below.
            if (listType != -1 && listIndex != -1)
            {
                switch ((ComponentType)listType)
                {
                    case ComponentType.Actor_Values_Snapshot_ComponentRepAll:
                        return GetComponent<ActorValuesSnapshotComponentRepAll>().ActorVals[listIndex];
                    case ComponentType.Actor_Values_Snapshot_ComponentRepOne:
                        return GetComponent<ActorValuesSnapshotComponentRepOne>().ActorVals[listIndex];
                    case ComponentType.LowPriorityActorValuesSnapshotComponentRepAll:
                        return GetComponent<LowPriorityActorValuesSnapshotComponentRepAll>().ActorVals[listIndex];
                    case ComponentType.LowPriorityActorValuesSnapshotComponentRepOne:
                        return GetComponent<LowPriorityActorValuesSnapshotComponentRepOne>().ActorVals[listIndex];
                    // A list type that matches none of the four components logs an error and
                    // returns null. It does not fall back to nonComponentActorValues.
                    default:
                        Logging.Write(LogLevel.Error, $"AVIF Get - {formId.ToString()} does not exist, Comp type {listType}, List index {listIndex} on entity {EntityId.ToHex()} (Name: {GetComponent<ActorCoreSnapshotComponent>()?.Name})");
                        return null;
                }
            }
            // A value created on an earlier read is returned here and only logged at Debug level.
            if (nonComponentActorValues.TryGetValue(formId, out var nonComponentAv))
            {
                Logging.Write(LogLevel.Debug, $"AVIF Get - {formId.ToHex()} non component Actor Value returned for actor {EntityId.ToHex()}");
                return new FloatActorValue { FormID = formId, Value = nonComponentAv };
            }
                
            // This is the first read of a value outside the component lists, so its default comes
            // from the ESM AVIF record.
            var keyInfo = worldState.DataService.Get<AVIF>(formId);
            if (keyInfo == null)
            {
                // With no AVIF record the value is stored as 0, and the error is logged. Later
                // reads find the entry above and no longer log an error.
                nonComponentActorValues.TryAdd(formId, 0);
                Logging.Write(LogLevel.Error, $"AVIF {formId.ToHex()} not found in ESM for entity {EntityId.ToHex()}, defaulting to 0");
                return new FloatActorValue { FormID = formId, Value = nonComponentActorValues[formId] };
            }
            
            // TryAdd only runs because the key was missing, so the value read back is normally the
            // AVIF default just stored.
            nonComponentActorValues.TryAdd(formId, keyInfo.Defaultvalue);
            Logging.Write(LogLevel.Debug, $"Creating non component AVIF {formId.ToString()} for entity {EntityId.ToHex()} (Value: {nonComponentActorValues[formId]})");
            return new FloatActorValue { FormID = formId, Value = nonComponentActorValues[formId] };
        }
                
        /// <summary>
        /// The write-back route for GetActorValue. The form ID is mapped to a component and index
        /// in the same way. Unlike the getter, this method does not test either lookup for -1, so
        /// routing depends on the switch alone.
        /// </summary>
        private void UpdateActorValue(ActorValue av)
        {
            // A disabled actor logs the value and returns without writing anything.
            if (this.Disabled)
            {
                Logging.Write(LogLevel.Error, $"Can't update AVIF {ObjectToString.ToString(av)} for {EntityId.ToHex()}, is disabled");
                return;
            }

            int listType = ActorValueComponentLists.GetComponentTypeFromActorValue(av.FormID);
            int listIndex = ActorValueComponentLists.GetActorValueIndexFromList(av.FormID);
            switch ((ComponentType)listType)
                {
                    case ComponentType.Actor_Values_Snapshot_ComponentRepAll:
                        // The lambda stores the passed ActorValue object itself in the component
                        // array, at the captured listIndex.
                        UpdateComponent<ActorValuesSnapshotComponentRepAll>(item => item.ActorVals[listIndex] = av);
                        break;
                    case ComponentType.Actor_Values_Snapshot_ComponentRepOne:
                        UpdateComponent<ActorValuesSnapshotComponentRepOne>(item => item.ActorVals[listIndex] = av);
                        break;
                    case ComponentType.LowPriorityActorValuesSnapshotComponentRepAll:
                        UpdateComponent<LowPriorityActorValuesSnapshotComponentRepAll>(item => item.ActorVals[listIndex] = av);
                        break;
                    case ComponentType.LowPriorityActorValuesSnapshotComponentRepOne:
                        UpdateComponent<LowPriorityActorValuesSnapshotComponentRepOne>(item => item.ActorVals[listIndex] = av);
                        break;
                        default:
                        // Values outside the four component lists are kept in
                        // nonComponentActorValues as a float. A bool becomes 1 or 0 and a short is
                        // widened. Any other type gives its DefaultValue.
                        var newVal = av switch
                        {
                            FloatActorValue f => f.Value,
                            ShortActorValue s => s.Value,
                            BoolActorValue b => b.Value ? 1f : 0f,
                            _ => av.DefaultValue,
                        };
                            // The indexer adds the key or overwrites it, so a write works even if
                            // the value was never read. GetActorValue uses TryAdd and never
                            // overwrites.
                            nonComponentActorValues[av.FormID] = newVal;
                        break;
                }
        }

        /// <summary>
        /// Does nothing for a disabled actor.
        /// </summary>
        public void SetActorValue(string editorID, float floatVal = 0, bool boolVal = false, float permVal = 0, float tempVal = 0, float damageVal = 0, short shortVal = 0)
        {
            if (this.Disabled)
                return;
            // Matches the editor ID without regard to case by lowercasing both sides. With no
            // match, FirstOrDefault returns a default pair whose Key is 0. That is why the check
            // below treats only keys above 0 as found, so a list entry with key 0 can never be set
            // by name.
            var formIndex = ActorValues.actorValueList.Where(item => item.Value.EditorID.ToLower() == editorID.ToLower()).FirstOrDefault().Key;
            if (formIndex > 0)
            {
                Logging.Write(LogLevel.Warn, $"Setting AV for entity {EntityId.ToHex()}, editorId {editorID} to value {floatVal}");
                // The bool and short passed on are both derived from floatVal. For example, 2.7
                // gives true and (short)2, because the cast truncates toward zero. A value of -0.5
                // gives false and 0. Each successful set is logged at Warn level.
                SetActorValue(formIndex, floatVal, floatVal > 0, permVal, tempVal, damageVal, (short)floatVal);
            }
        }
        #endregion
    }
}
