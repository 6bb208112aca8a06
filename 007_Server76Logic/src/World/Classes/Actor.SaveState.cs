/*
 * Saves and restores a player actor's persistent state. GetSaveState takes the MtxPurchaseSync
 * lock and builds a SaveStateActorModel from several sources: the actor's snapshot components, its
 * main, stash and scrap-box inventories, its actor values, its camp workshop objects and wires,
 * and its quest and challenge trackers. GetBabylonSaveState builds a separate, smaller Babylon
 * model around a freshly built default inventory. ApplyBabylonState calls GetBabylonSaveState to
 * re-add those default items after clearing the live inventory. Experience points are kept in step
 * between the session and an actor value, and GetMapMarkers packs the known map markers into a
 * large-data transfer message.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Classes;

public partial class Actor : TesObject
{
    /// <summary>
    /// Decides whether an item's saved "equipped" flag may stay while a save is loaded. The two ref
    /// flags are shared across every call for one load, so at most one thrown weapon and one
    /// non-thrown weapon keep their flag, while armor always keeps it. For example, with two saved
    /// equipped guns, the first call sets gunEquipped and returns true, and the second call returns
    /// false.
    /// </summary>
    private bool SanitizeSavedEquipFlag(uint formId, bool savedEquipped, ref bool gunEquipped, ref bool thrownEquipped)
    {
        if (!savedEquipped)
            return false;

        // An unknown form gives a null signature, which matches neither ARMO nor WEAP, so the flag
        // is cleared and logged.
        var sig = worldState.DataService.GetSignatureByFormID(formId)?.Signature;
        if (sig == WorldSpaceSignature.ARMO)
            return true;

        if (sig != WorldSpaceSignature.WEAP)
        {
            Logging.Write(LogLevel.DEBUG, "Sanitized saved equip flag on non-equippable {0} ({1}) for {2}",
                formId.ToHex(), sig, EntityId.ToHex());
            return false;
        }

        // When weapon info is missing, IsThrown yields null rather than true, so the weapon is
        // counted against the non-thrown slot.
        if (worldState.WeaponInfo.GetWeapon(formId)?.IsThrown() == true)
        {
            if (thrownEquipped)
            {
                Logging.Write(LogLevel.DEBUG, "Sanitized saved equip flag on extra thrown weapon {0} for {1}",
                    formId.ToHex(), EntityId.ToHex());
                return false;
            }

            thrownEquipped = true;
            return true;
        }

        if (gunEquipped)
        {
            Logging.Write(LogLevel.DEBUG, "Sanitized saved equip flag on extra weapon {0} for {1}",
                formId.ToHex(), EntityId.ToHex());
            return false;
        }

        gunEquipped = true;
        return true;
    }

    /// <summary>
    /// Keeps the actor's current currencies, overwriting only the reward currencies that the stored
    /// state carries. It then clears the inventory, writes the currencies back and re-adds the
    /// default items.
    /// </summary>
    public void ApplyBabylonState(AccountSession session, BabylonSaveStateActorModel state)
    {
        Logging.Write(LogLevel.DEBUG, "Applying stored Babylon state to entity {0}", EntityId.ToHex());
        // A paint value of zero in the stored state leaves the actor's current paint unchanged.
        if (state.PowerArmorPaint != 0)
            PowerArmorPaint = state.PowerArmorPaint;

        // The currencies are captured here, before the inventory is cleared, so they can be
        // written back with AddCurrency afterwards.
        Dictionary<uint, uint> babylonCurrencies = worldState.Inventories.GetCurrencies(EntityId);
        foreach (var rewardCurrency in BabylonRewardCurrencies)
        {
            // A null Currencies dictionary in the state means no reward currency is overwritten.
            if (state.Currencies != null && state.Currencies.TryGetValue(rewardCurrency, out var amount))
                babylonCurrencies[rewardCurrency] = amount;
        }

        worldState.Inventories.GetInventory(EntityId).Clear();
        foreach (var currency in babylonCurrencies)
        {
            worldState.Inventories.AddCurrency(EntityId, currency.Key, currency.Value);
        }

        UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            item.OwnedCurrency = babylonCurrencies;
        });
        // Items are not loaded from the stored state's Inventory. They come from the defaults
        // built by GetBabylonSaveState and are added with defaultItem set.
        BabylonSaveStateActorModel defaultState = GetBabylonSaveState();
        Logging.Write(LogLevel.DEBUG, "Adding default items to entity {0}, amount {1}", EntityId.ToHex(), state.Inventory.Count);
        foreach (var item in defaultState.Inventory)
        {
            worldState.Inventories.AddItem(EntityId, item.ItemFormID, (int)item.Count, item.QuickKeyIndex, item.SupressFanfare, item.ITEM_TRANSFER_REASON, defaultItem: true, skipCustomName: item.SkipExtraDisplayCustomNameSync, item.GetExtraDataList());
        }

        // With no saved Babylon perk cards, the starting set is read from the game data. The
        // source is the BabylonStartingPerkCardsList property of CharGenQuestScript on the
        // char-gen router quest, and it resolves to a form list.
        if (state.BabylonPerkCardsInventory == null)
        {
            var startingCardsFormId = worldState.DataService.Get<QUST>(QuestsContainer.CharGenStageRouter.QuestId).Virtualmachineadapter.Scripts.Where(item => item.Scriptname == "CharGenQuestScript").FirstOrDefault().Properties.Where(item => item.Propertyname == "BabylonStartingPerkCardsList").FirstOrDefault().Data.ObjectData.FormID;
            var startingCards = worldState.DataService.Get<FLST>(startingCardsFormId);
            // If that form list is not found, BabylonPerkCardsInventory is left as it was.
            if (startingCards != null)
            {
                // Card keys run from 1 in list order. A three-entry list gives keys 1, 2 and 3,
                // each a rank 1, non-foil, unshared, equipped card.
                ushort cardId = 1;
                BabylonPerkCardsInventory = [];
                foreach (var item in startingCards.Formids)
                {
                    BabylonPerkCardsInventory.TryAdd(cardId++, new PerkCard()
                    {
                        PerkCardIndex = worldState.DataService.GetPCRDIndex(item),
                        PerkCardFormID = item,
                        Rank = PerkCardRank.Rank1,
                        Foil = false,
                        Shared = false,
                        State = PerkCardState.Equipped
                    });
                }
            }
        }
        else
        {
            BabylonPerkCardsInventory = state.BabylonPerkCardsInventory;
        }
    }

    /// <summary>
    /// Holding MtxPurchaseSync keeps any other code that takes the same lock from running while the
    /// snapshot, including the copy of MtxPurchaseReceipts, is taken.
    /// </summary>
    public SaveStateActorModel GetSaveState()
    {
        lock (MtxPurchaseSync)
        {
            return GetSaveStateCore();
        }
    }

    private SaveStateActorModel GetSaveStateCore()
    {
        // A disabled actor yields null even though the return type is non-nullable, so callers
        // must check for it.
        if (Disabled)
            return null!;
        var playerComponent = GetComponent<PlayerCoreSnapshotComponent>();
        var actorComponent = GetComponent<ActorCoreSnapshotComponent>();
        var inventory = Inventory.GetAllItems();
        var stashInventory = worldState.Inventories.GetInventory(this.StashID).GetAllItems();
        // A ScrapBoxID of 0 means the actor has no scrap box, and a scrap-box inventory that
        // cannot be found is also saved as empty.
        var scrapBoxInventory = ScrapBoxID == 0
            ? []
            : worldState.Inventories.GetInventory(ScrapBoxID)?.GetAllItems() ?? [];
        int experiencePoints = GetCurrentExperiencePoints();
        // Works on a copy so the live actor values are untouched. XP is removed because it is
        // saved in its own XP field, and vault-mission values are stripped because they last only
        // for the session.
        var savedNonComponentActorValues = new Dictionary<uint, float>(nonComponentActorValues ?? []);
        savedNonComponentActorValues.Remove(ExperienceActorValue);
        Server76.Logic.StoryTeller.SessionOnlyActivities.RemoveVaultMissionActorValues(savedNonComponentActorValues);
        var componentActorValues = new Dictionary<uint, float>();
        // Component actor values are saved by their display value. Rads are then forced from
        // currentRads, whatever the display value was.
        foreach (var actorValue in PersistedComponentActorValues)
        {
            if (TryGetDisplayValue(actorValue, out var value))
                componentActorValues[actorValue] = value;
        }
        componentActorValues[RadsActorValue] = currentRads;
        var inArmor = IsInPowerArmor();
        // Frame-ability deltas are subtracted so the save holds base values without the frame
        // bonus. A display value of 120 with a delta of 20 is saved as 100. A key found in neither
        // dictionary is ignored.
        if (FrameAbilities != null)
            foreach (var (key, delta) in FrameAbilities.AvDeltas)
            {
                if (componentActorValues.ContainsKey(key))
                    componentActorValues[key] -= delta;
                else if (savedNonComponentActorValues.ContainsKey(key))
                    savedNonComponentActorValues[key] -= delta;
            }
        // The level is clamped into 1..32767 before it is saved.
        var accountLevel = NormalizePlayerLevel(Session.PlayerSession.Level);
        var campObjects = new List<CAMPObjectData>();
        // Each camp object keeps its transform, location, scale, power and lock level. An object
        // without a TESObjectREFR core component is saved as unpowered with lock level Novice.
        if (worldState.WorkshopNetManager.Workshops.ContainsKey(CampId))
        {
            foreach (var campObj in worldState.WorkshopNetManager.Workshops[CampId].objects)
            {
                campObjects.Add(new CAMPObjectData()
                {
                    BaseObjectID = campObj.objectData.ReferenceFormID,
                    positionX = campObj.objectData.Position.X,
                    positionY = campObj.objectData.Position.Y,
                    positionZ = campObj.objectData.Position.Z,
                    rotationX = campObj.objectData.Rotation.X,
                    rotationY = campObj.objectData.Rotation.Y,
                    rotationZ = campObj.objectData.Rotation.Z,
                    LocationID = campObj.objectData.LocationId,
                    Scale = campObj.objectData.Scale,
                    isPowered = campObj.objectData.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.Powered ?? false,
                    LockLevel = campObj.objectData.GetComponent<TESObjectREFRCoreSnapshotComponent>()?.LockLevel ?? LockLevel.Novice,
                    Id = campObj.objectData.EntityId
                });
            }
        }
        var campWires = new List<CAMPWireData>();
        if (worldState.WorkshopNetManager.Workshops.TryGetValue(CampId, out var workshop))
        {
            // Only save wires whose both endpoints are still on the same Workshop's object list.
            var liveEndpoints = workshop.objects.Select(o => o.objectID).ToHashSet();
            // The wires are iterated over a copied list rather than the workshop's own collection.
            foreach (var campWire in workshop.wires.ToList())
            {
                if (!liveEndpoints.Contains(campWire.Endpoint0) || !liveEndpoints.Contains(campWire.Endpoint1))
                    continue;
                campWires.Add(new CAMPWireData()
                {
                    Endpoint0 = campWire.Endpoint0,
                    Endpoint1 = campWire.Endpoint1,
                    ConnectType0 = campWire.ConnectType0,
                    ConnectType1 = campWire.ConnectType1,
                    positionX = campWire.Position.X,
                    positionY = campWire.Position.Y,
                    positionZ = campWire.Position.Z,
                    rotationZ = campWire.ZRotation
                });
            }
        }
        // A LocationId of 0 is saved as Appalachia. Health is Health[2] plus BaseHealth,
        // PermHealth is Health[0] and TempHealth is Health[1]. TutorialFlags fall back to five
        // zero words. Power armor keyword and battery are saved as 0 when the actor is not in
        // armor. Several collections, such as receipts, lunchbox expirations, read books and
        // reputation claims, are copied, while others, such as the perk card inventories and map
        // markers, are stored as the same references.
        var result = new SaveStateActorModel
        {
            AccountId = Session.AccountInfo.Id,
            PlayerId = Session.PlayerSession.Id,
            Name = actorComponent.Name,
            Position = TypeHelpers.ToFloat(Position),
            Rotation = TypeHelpers.ToFloat(Rotation),
            LocationId = LocationId == 0 ? WorldStateService.Appalachia : LocationId,
            Health = actorComponent.Health[2] + actorComponent.BaseHealth,
            BaseHealth = actorComponent.BaseHealth,
            OverseerRank = Session.PlayerSession.OverseerRank,
            Level = accountLevel,
            XP = experiencePoints,
            Inventory = [.. inventory.Select(item =>
            {
                // An item is marked WornBeforePowerArmor when its SerializeID appears in
                // PrePowerArmorOutfit. A null outfit marks nothing.
                return new SaveStateActorInventoryModel(item)
                {
                    WornBeforePowerArmor = PrePowerArmorOutfit?.Contains(item.SerializeID) ?? false
                };
            })],
            CharGen = CharGen,
            Currencies = worldState.Inventories.GetCurrencies(EntityId),
            TutorialFlags = playerComponent?.TutorialFlagsA?.ToArray() ?? new uint[5],
            BountyCaps = playerComponent?.BountyCaps ?? 0,
            PlayerPlacedBountyCaps = playerComponent?.PlayerPlacedBountyCaps ?? 0,
            IsPacifist = playerComponent?.IsPacifist,
            Components = worldState.Inventories.GetComponents(EntityId),
            Stash = [.. stashInventory.Select(item =>
            {
                // Stash items are saved without the power armor outfit flag.
                return new SaveStateActorInventoryModel(item);
            })],
            ScrapBox = [.. scrapBoxInventory.Select(item =>
            {
                return new SaveStateActorInventoryModel(item);
            })],
            ScrapBoxComponents = ScrapBoxID != 0
                ? worldState.Inventories.GetComponents(ScrapBoxID)
                : new(),
            ActiveMutations = GetActiveMutationsForSave(),
            ActiveDiseases = GetActiveDiseasesForSave(),
            InPowerArmor = inArmor,
            PowerArmorPaint = PowerArmorPaint,
            PowerArmorSetKeyword = inArmor ? PowerArmorSetKeyword : 0u,
            PowerArmorBattery = inArmor ? PowerArmorBattery : 0,
            LearnedRecipes = this.known_COBJ_Recipes,
            MtxPurchaseReceipts = [.. MtxPurchaseReceipts],
            LunchboxExpirationsUtc = [.. LunchboxExpirationsUtc],
            ReadBooks = ReadBooks.ToList(),
            PerkCardsInventory = PerkCardsInventory,
            LegendaryPerkCards = LegendaryPerkCards,
            BabylonPerkCardsInventory = BabylonPerkCardsInventory,
            MapMarkers = this.MapMarkers,
            DiscoveredRegions = this.DiscoveredRegions,
            ClearedLocations = this.ClearedLocations,
            NonComponentActorValues = savedNonComponentActorValues,
            ComponentActorValues = componentActorValues,
            DailyReputationClaims = new Dictionary<ulong, int>(DailyReputationClaims),
            PermHealth = actorComponent.Health[0],
            TempHealth = actorComponent.Health[1],
            CampPlaced = CampPlaced,
            CampCenterPosition = TypeHelpers.ToFloat(CampPosition),
            CampRotation = TypeHelpers.ToFloat(CampRotation),
            CampObjects = campObjects,
            CampWires = campWires,
            SearchComponents = SearchComponents.ToList(),
            QuickCampRotation = TypeHelpers.ToFloat(QuickCampRotation),
            QuickCampPlaced = QuickCampPlaced,
            QuickCampCenterPosition = TypeHelpers.ToFloat(QuickCampPosition),
            CompletedQuestIndexes = completedQuestIndexes,
            InProgressQuestIndexes = CaptureInProgressQuestIndexes(),
            QuestStates = CaptureQuestStates(),
            BlueprintData = [.. Blueprints.Select(BlueprintSaveData.From)],
            StoredObjects = StoredCampObjects,
            Vendors = vendors,
            VendorSpending = VendorSpending,
            ChallengeProgress = [.. challengeProgress.Values],
            StatTotals = SnapshotStatTotals(),
            CompletedChallenges = SnapshotCompletedChallenges(),
            ChallengeCounters = SnapshotChallengeCounters(),
            PlayedSeconds = PlayedSeconds,
            SurvivalLeaderboard = SurvivalLeaderboard?.Snapshot(),
            PerkCardLevelUpRewards = GetComponent<PlayerPrivateCoreSnapshotComponent>()?.PerkCardLevelUpRewards ?? 0,
            Mods = Session?.ModValues.ToEntries() ?? new List<ModStateEntry>(),
        };

        return result;
    }

    /// <summary>
    /// Prefers a positive XP field. Otherwise it falls back to the experience actor value when that
    /// value is positive and fits in an int, and it returns 0 in every other case. For example, XP
    /// 0 with an actor value of 1500.0 returns 1500.
    /// </summary>
    private static int GetSavedExperiencePoints(SaveStateActorModel state)
    {
        if (state.XP > 0)
            return state.XP;

        if (state.NonComponentActorValues != null
            && state.NonComponentActorValues.TryGetValue(ExperienceActorValue, out var actorValueXp)
            && actorValueXp > 0
            && actorValueXp <= int.MaxValue)
        {
            return (int)actorValueXp;
        }

        return 0;
    }

    /// <summary>
    /// The live actor value wins and is truncated, with negatives raised to 0. The session's
    /// ExperiencePoints is used only when the actor value cannot be read.
    /// </summary>
    private int GetCurrentExperiencePoints()
    {
        if (TryGetDisplayValue(ExperienceActorValue, out var actorValueXp))
            return Math.Max(0, (int)actorValueXp);

        return Math.Max(0, Session?.PlayerSession?.ExperiencePoints ?? 0);
    }

    /// <summary>
    /// Negative input is stored as 0. Both the session field and the actor value are written, so
    /// GetCurrentExperiencePoints returns the same number whichever source it reads.
    /// </summary>
    public void SetExperiencePoints(int experiencePoints)
    {
        experiencePoints = Math.Max(0, experiencePoints);
        if (Session?.PlayerSession != null)
            Session.PlayerSession.ExperiencePoints = experiencePoints;

        SetActorValue(ExperienceActorValue, experiencePoints);
    }

    /// <summary>
    /// An input of 0 becomes 1, and 40000 becomes 32767, the largest short.
    /// </summary>
    public static int NormalizePlayerLevel(int level)
    {
        return Math.Clamp(level, 1, short.MaxValue);
    }

    /// <summary>
    /// Builds the inventory in a new ContainerInventoryState rather than the actor's live
    /// inventory, so the default items appear only in the returned model. Reward currencies that
    /// the actor lacks are saved as 0, and OverseerProgression.Write then adds its data to the
    /// model.
    /// </summary>
    public BabylonSaveStateActorModel GetBabylonSaveState()
    {
        ContainerInventoryState containerInventoryState = new(worldState, this.EntityId, false, 0);
        // The first default item is added with a single object-instance extra data entry holding a
        // fixed durability roll and one mod.
        containerInventoryState.AddItem(3658401u, isDefaultItem: true, -1, supressFanfare: true, skipExtraDisplayCustomName: false, ItemTransferReason.Active,
        [
            new ExtraDataObjectInstance()
            {
                ExtraDataType = ExtraData.ObjectInstance,
                ItemInstanceLevel = 0,
                DurabilityRoll = 0.49652f,
                ModList = [new ExtraDataObjectInstance.ItemMods() { index = 6639 }]
            }
        ]);
        containerInventoryState.AddItem(138043u, isDefaultItem: true, -1, supressFanfare: true, skipExtraDisplayCustomName: false, ItemTransferReason.Active);
        List<InventoryItemNetworkData> allItems = containerInventoryState.GetAllItems();
        BabylonSaveStateActorModel result = new()
        {
            PowerArmorPaint = PowerArmorPaint,
            AccountId = Session.AccountInfo.Id,
            PlayerId = Session.PlayerSession.Id,
            Health = GetComponent<ActorCoreSnapshotComponent>().Health[2] + GetComponent<ActorCoreSnapshotComponent>().BaseHealth,
            OverseerRank = Session.PlayerSession.OverseerRank,
            Inventory = [.. allItems.Select(item =>
            {
                return new SaveStateActorInventoryModel(item);
            })],
            BabylonPerkCardsInventory = BabylonPerkCardsInventory,
            Blueprints = Blueprints
        };
        // Only the reward currencies are copied into the model, each through GetValueOrDefault.
        var currencies = worldState.Inventories.GetCurrencies(EntityId, true);
        foreach (var rewardCurrency in BabylonRewardCurrencies)
            result.Currencies[rewardCurrency] = currencies.GetValueOrDefault(rewardCurrency);
        OverseerProgression.Write(result, Session);
        return result;
    }

    /// <summary>
    /// Returns null for a disabled actor. Otherwise each map marker's form ID is sent together with
    /// its value cast to a byte of flags.
    /// </summary>
    public BaseGameNetworkMessage GetMapMarkers()
    {
        if (Disabled)
            return null;
        return MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = Server76.Logic.Data.Snapshots.Structs.LargeDataTransferTypes.MapMarkerData;
            item.DataStream = new LargeDataMapMarkerData()
            {
                MapMarkerFlagList = [.. MapMarkers.Select(item => new Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataMapMarkerData.MapMarkerFlags
                {
                    FormID = item.Key,
                    Flags = (byte)item.Value,
                })]
            };
        });
    }
}
