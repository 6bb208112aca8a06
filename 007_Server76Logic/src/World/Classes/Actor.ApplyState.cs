/*
 * Rebuilds a player actor from a saved state model. ApplyState applies stats, overseer progression
 * and health first, then creates the stash and scrap containers, then restores inventory, power
 * armor, currencies, challenges, camps, blueprints and quests in that order. The world type
 * decides what is restored: Babylon worlds force base health and skip saved inventory, survival
 * state, camps and quests. The saved state object is changed in place while it is applied, for
 * example defaulted locations, health and levels and clamped XP. IsValidItem and
 * CreateStashAndScrapContainers are helpers that the inventory step depends on.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Classes;

public partial class Actor : TesObject
{
    /// <summary>
    /// Returns at once for a disabled actor, so nothing at all is restored, not even the receipts.
    /// session takes precedence over the actor's own Session for mod values and overseer
    /// progression lookup.
    /// </summary>
    public void ApplyState(AccountSession session, SaveStateActorModel state, bool babylon = false)
    {
        if (Disabled) return;

        MtxPurchaseReceipts = state.MtxPurchaseReceipts ?? [];
        LunchboxExpirationsUtc = state.LunchboxExpirationsUtc ?? [];

        Logging.Write(LogLevel.Trace, "Applying stored store to entity {0}", EntityId.ToHex());
        var current = session ?? Session;

        current?.ModValues.LoadFrom(state.Mods);

        // The saved location only becomes the spawn point outside Babylon and when no
        // start-location override is set; a saved LocationId of 0 is rewritten to Appalachia
        // before use.
        if (worldState.WorldType != WorldTypes.Babylon && !Settings.Instance.OverrideStartLocation)
        {
            if (state.LocationId == 0)
                state.LocationId = WorldStateService.Appalachia;
            InitialLocationId = state.LocationId;
            InitialPosition = state.Position.ToVector3();
            InitialRotation = state.Rotation.ToVector3().Z;
        }
        // A zero base health is treated as unset and becomes 150, but Babylon then replaces both
        // base and current health with NuclearWinterPlayerBaseHealth regardless.
        if (state.BaseHealth == 0)
            state.BaseHealth = 150f;
        if (worldState.WorldType == WorldTypes.Babylon)
        {
            state.BaseHealth = NuclearWinterPlayerBaseHealth;
            state.Health = NuclearWinterPlayerBaseHealth;
        }

        state.Level = NormalizePlayerLevel(state.Level);

        // Overseer rank comes from the progression store, not the save file, and overwrites
        // state.OverseerRank before it is copied to the session and actor values below.
        var progression = OverseerProgression.Get(current.AccountInfo.Id, current.PlayerSession.Id);
        state.OverseerRank = progression.Rank;
        Session.PlayerSession.OverseerExperience = (int)progression.Experience;
        Session.PlayerSession.OverseerUnopenedPacks = progression.UnopenedPacks;
        Session.PlayerSession.OverseerProgressionVersion = 1;

        // Negative XP is clamped to 0 before GetSavedExperiencePoints reads the state.
        if (state.XP < 0)
            state.XP = 0;
        nonComponentActorValues = state.NonComponentActorValues ?? [];
        // Vault mission actor values are stripped from the loaded map so they do not carry over
        // from a saved state.
        SessionOnlyActivities.RemoveVaultMissionActorValues(nonComponentActorValues);
        DailyReputationClaims = state.DailyReputationClaims ?? [];
        var experiencePoints = GetSavedExperiencePoints(state);
        Session.PlayerSession.Level = state.Level;
        Session.PlayerSession.ExperiencePoints = experiencePoints;
        Session.PlayerSession.OverseerRank = state.OverseerRank;
        SetExperiencePoints(experiencePoints);
        // These three calls publish level, overseer rank and overseer experience; for the first
        // the float value is 0 and the level is passed only as the trailing short.
        SetActorValue(812, 0f, false, 0, 0, 0, (short)state.Level);
        SetActorValue(5232201, state.OverseerRank, false, 0, 0, 0, (short)state.OverseerRank);
        SetActorValue(4178421, Session.PlayerSession.OverseerExperience, false, 0, 0, 0, 0);
        UpdateComponent<ActorCoreSnapshotComponent>(item =>
        {
            item.BaseHealth = state.BaseHealth;
            item.Name = state.Name;
        });
        SetHealth(state.Health, "SaveState");
        SetTempHealthModifier(state.TempHealth);
        SetPermHealthModifier(state.PermHealth);
        if (worldState.WorldType != WorldTypes.Babylon)
        {
            ApplySavedSurvivalState(state);
        }
        if (worldState.WorldType != WorldTypes.Babylon && state.ComponentActorValues != null)
        {
            // Rads go through SetRads; every other value is also passed as a short clamped to the
            // short range, so a saved 40000 becomes 32767 there while the float keeps 40000.
            foreach (var (k, v) in state.ComponentActorValues)
            {
                if (k == RadsActorValue)
                {
                    SetRads(v);
                }
                else
                {
                    SetActorValue(k, v, false, 0, 0, 0, (short)Math.Clamp(v, -32768f, 32767f));
                }
            }
        }
        // Recomputed once health and all saved actor values are in place.
        RefreshCarryWeight();

        Logging.Write(LogLevel.Trace, "Adding stored items to entity {0}, amount {1}", EntityId.ToHex(),
            state.Inventory.Count);

        // Ensure Stash and Scrap boxes exist early because later operations (blueprints, inventory adds) may reference them
        CreateStashAndScrapContainers();

        EnableComponent<PlayerCoreSnapshotComponent>();

        // The actor inventory is emptied first so the rows below land in an empty inventory
        // instead of adding to whatever it held.
        worldState.Inventories.GetInventory(EntityId).Clear();
        if (worldState.WorldType != WorldTypes.Babylon)
        {
            // Shared across all rows and passed by ref, so SanitizeSavedEquipFlag can take into
            // account what earlier rows already restored as equipped.
            var hasEquippedRestoredWeapon = false;
            var hasEquippedRestoredArmor = false;

            foreach (var item in state.Inventory)
            {
                uint formID = 0;

                // Rows for form 138043 skip IsValidItem and are always added as a count of 1,
                // flagged as default and equipped.
                if (item.ItemFormID == 138043)
                {
                    formID = worldState.Inventories.AddItem(Session.ActiveActor, item.ItemFormID, 1, item.QuickKeyIndex,
                        item.SupressFanfare, item.ITEM_TRANSFER_REASON,
                        true, item.SkipExtraDisplayCustomNameSync, item.GetExtraDataList(), true,
                        false, false, false, false, false);
                    // A zero form ID means the add produced no item, so nothing is recorded for
                    // the pre-power-armor outfit; the list is created on first use.
                    if (item.WornBeforePowerArmor && formID != 0)
                        (PrePowerArmorOutfit ??= []).Add(formID);
                }
                else if (IsValidItem(item))
                {
                    var restoredEquip = SanitizeSavedEquipFlag(item.ItemFormID, item.IsEquipped,
                        ref hasEquippedRestoredWeapon, ref hasEquippedRestoredArmor);
                    // Stack counts are clamped by ContainerInventoryState.ClampStackCount before
                    // the cast to int.
                    formID = worldState.Inventories.AddItem(Session.ActiveActor, item.ItemFormID,
                        (int)ContainerInventoryState.ClampStackCount(item.Count), item.QuickKeyIndex,
                        item.SupressFanfare, item.ITEM_TRANSFER_REASON, item.IsDefaultItem,
                        item.SkipExtraDisplayCustomNameSync, item.GetExtraDataList(), restoredEquip,
                        item.ShowHUDDamage, item.PlaySound, item.IsEquipStateLocked, item.InstancedItem,
                        item.IsInDisplayCase);
                    if (item.WornBeforePowerArmor && formID != 0)
                        (PrePowerArmorOutfit ??= []).Add(formID);
                }
                else
                    Logging.Write(LogLevel.Error, "Invalid item during load for actor {0}, item {1}", EntityId.ToHex(),
                        ObjectToString.ToString(item, null, "", 0, false));
            }

            // The paint must be set before the power armor manager runs so its restore calls can
            // read it.
            PowerArmorPaint = state.PowerArmorPaint;

            // Restore power armor state. Must run after the normal body inventory is
            // restored and before stash/caps.
            worldState.PowerArmor.OnPlayerLoaded(this);
            // When the player was in power armor the set is rebuilt from the saved keyword and
            // battery; otherwise any outfit recorded above is put back on.
            if (state.InPowerArmor)
                worldState.PowerArmor.RestorePowerArmorOnLogin(
                    this, state.PowerArmorSetKeyword, state.PowerArmorBattery);
            else if (PrePowerArmorOutfit != null)
                worldState.PowerArmor.RestorePrePowerArmorOutfit(this);

            // Stash only exists after adding stash container, though we MUST add stash container before inventory
            foreach (var item in state.Stash)
            {
                // Stash rows are never equipped and are not checked with IsValidItem.
                worldState.Inventories.AddItem(StashID, item.ItemFormID,
                    (int)item.Count, item.QuickKeyIndex, item.SupressFanfare, item.ITEM_TRANSFER_REASON,
                    item.IsDefaultItem,
                    item.SkipExtraDisplayCustomNameSync, item.GetExtraDataList(),
                    false, item.ShowHUDDamage, item.PlaySound,
                    item.IsEquipStateLocked, item.InstancedItem, item.IsInDisplayCase);
            }
            // The scrap box is filled only when CreateStashAndScrapContainers has produced an ID.
            if (ScrapBoxID != 0 && state.ScrapBox != null)
            {
                foreach (var item in state.ScrapBox)
                    worldState.Inventories.AddItem(ScrapBoxID, item.ItemFormID,
                        (int)item.Count, item.QuickKeyIndex, item.SupressFanfare, item.ITEM_TRANSFER_REASON,
                        item.IsDefaultItem,
                        item.SkipExtraDisplayCustomNameSync, item.GetExtraDataList(), false,
                        item.ShowHUDDamage, item.PlaySound,
                        item.IsEquipStateLocked, item.InstancedItem, item.IsInDisplayCase);
            }
        }
        // Unlike the item rows this runs in every world type. With a positive amount and a CMPO
        // record whose Mnam is non-zero, the amount becomes that many items of the Mnam form: key
        // K, value 5 and Mnam M add 5 of M with reason Scrapped. Otherwise the raw component count
        // is added under K.
        if (ScrapBoxID != 0 && state.ScrapBoxComponents != null)
        {
            foreach (var item in state.ScrapBoxComponents)
            {
                var finished = item.Value > 0
                    ? worldState.DataService.Get<CMPO>(item.Key)?.Mnam ?? 0
                    : 0;
                if (finished != 0)
                {
                    // The checked cast throws OverflowException for an amount above int.MaxValue
                    // instead of wrapping to a negative count.
                    worldState.Inventories.AddItem(ScrapBoxID, finished, checked((int)item.Value), -2,
                        true, ItemTransferReason.Scrapped, false, false, null, false, true,
                        false, false, false, false);
                    continue;
                }

                worldState.Inventories.AddComponent(ScrapBoxID, item.Key, item.Value);
            }
        }

        // Normalisation runs after every scrap row and component is in, and is skipped when no
        // workshop net manager exists.
        if (ScrapBoxID != 0)
            worldState.WorkshopNetManager?.NormalizeScrapBox(ScrapBoxID);

        if (state.Currencies != null)
        {
            Logging.Write(LogLevel.Trace, "Adding stored currencies to entity {0}, amount of currencies {1}",
                EntityId.ToHex(), state.Currencies.Count);
            foreach (var currency in state.Currencies)
                worldState.Inventories.AddCurrency(EntityId, currency.Key, currency.Value);
        }

        if (state.Components != null)
        {
            foreach (var kvp in state.Components)
                worldState.Inventories.AddComponent(EntityId, kvp.Key, kvp.Value);
        }

        // OwnedCurrency is read here, after the currencies were added, so the snapshot reflects
        // them; bounty values below zero are stored as 0 before the wanted state is synced.
        UpdateComponent<PlayerCoreSnapshotComponent>(item =>
        {
            item.StashContainerID = StashID;
            item.StashCarryWeightLimit = 12000;
            item.OwnedCurrency = worldState.Inventories.GetCurrencies(EntityId, true);
            ApplySavedTutorialFlags(item, state.TutorialFlags);
            item.BountyCaps = Math.Max(0, state.BountyCaps);
            item.PlayerPlacedBountyCaps = Math.Max(0, state.PlayerPlacedBountyCaps);
            BountyManager.SyncWantedState(item);

            // The saved pacifist flag is only reapplied in the Wasteland world.
            if (state.IsPacifist.HasValue && worldState.WorldType == WorldTypes.Wasteland)
                item.IsPacifist = state.IsPacifist.Value;
        });

        Logging.Write(LogLevel.Trace, "Setting chargen face for entity {0}", EntityId.ToHex());
        CharGen = state.CharGen;
        // Female is derived from the restored character generation data rather than stored
        // separately.
        Female = CharGen.IsFemale;

        known_COBJ_Recipes = state.LearnedRecipes;
        ReadBooks = (state.ReadBooks ?? []).ToHashSet();
        challengeProgress = new Dictionary<ulong, ChallengeStatProgress>();
        // The stat ID is migrated before the key is built, so a legacy entry and a current one for
        // the same target merge; per key the largest Amount wins, e.g. amounts 3 then 7 keep 7,
        // and 7 then 3 also keep 7.
        foreach (var progress in state.ChallengeProgress ?? [])
        {
            // Redirect stat IDs recorded before vanilla no-op triggers gained gameplay trackers.
            progress.StatID = ChallengeStatTable.MigrateLegacyStatId(progress.StatID);

            var key = ChallengeKey(progress.StatID, progress.TargetFormID);
            if (!challengeProgress.TryGetValue(key, out var existing) || existing.Amount < progress.Amount)
                challengeProgress[key] = progress;
        }
        CompletedChallenges = (state.CompletedChallenges ?? []).ToHashSet();
        // Stat totals follow the same highest-Amount-per-key rule, while challenge counters keep
        // the last entry for each FormId.
        statTotals = (state.StatTotals ?? []).GroupBy(p => ChallengeKey(p.StatID, p.TargetFormID)).ToDictionary(
            g => g.Key, g => g.OrderByDescending(p => p.Amount).First());
        ChallengeCounters = (state.ChallengeCounters ?? []).GroupBy(c => c.FormId)
            .ToDictionary(g => g.Key, g => g.Last());
        PlayedSeconds = Math.Max(0, state.PlayedSeconds);
        SurvivalLeaderboard = state.SurvivalLeaderboard;
        // Equips form 138043 once the whole inventory has been restored.
        worldState.Inventories.Equip(EntityId, true, 138043, false, false);

        MapMarkers = state.MapMarkers;
        DiscoveredRegions = state.DiscoveredRegions;
        ClearedLocations = state.ClearedLocations ?? [];
        PerkCardsInventory = state.PerkCardsInventory;
        LegendaryPerkCards = state.LegendaryPerkCards ?? [];
        // Level-up rewards are only written when positive, so a zero save leaves the component
        // value as it was.
        if (state.PerkCardLevelUpRewards > 0)
            UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                item.PerkCardLevelUpRewards = state.PerkCardLevelUpRewards);
        // A new list is built so later edits do not alter the state's list.
        SearchComponents = state.SearchComponents != null ? new List<uint>(state.SearchComponents) : [];
        VendorSpending = state.VendorSpending ?? [];

        // Camp data is taken only for a placed camp outside Babylon; otherwise the actor's
        // existing camp fields stay as they are.
        if (state.CampPlaced && worldState.WorldType != WorldTypes.Babylon)
        {
            CampPlaced = state.CampPlaced;
            CampPosition = state.CampCenterPosition.ToVector3();
            CampRotation = state.CampRotation.ToVector3();
            CAMPObjects = state.CampObjects;
            CAMPWires = state.CampWires ?? [];
            StoredCampObjects = state.StoredObjects;
            vendors = state.Vendors ?? [];
        }

        if (state.QuickCampPlaced && worldState.WorldType != WorldTypes.Babylon)
        {
            QuickCampPlaced = state.QuickCampPlaced;
            QuickCampPosition = state.QuickCampCenterPosition.ToVector3();
            QuickCampRotation = state.QuickCampRotation.ToVector3();
        }

        // A camp outside the playable area is moved to the actor's current position with zero
        // rotation; the quick camp below gets the same treatment.
        if (CampPlaced && !CampPosition.IsCellSafe())
        {
            Logging.Write(LogLevel.Error, "Camp position for {0} outside playable boundaries? {1}", EntityId.ToHex(), CampPosition);
            CampPosition = Position;
            CampRotation = Vector3.Zero;
        }

        if (QuickCampPlaced && !QuickCampPosition.IsCellSafe())
        {
            Logging.Write(LogLevel.Error, "QuickCampPlaced position for {0} outside playable boundaries? {1}", EntityId.ToHex(), QuickCampPosition);
            QuickCampPosition = Position;
            QuickCampRotation = Vector3.Zero;
        }

        // Only BlueprintData is converted. When it yields nothing but legacy Blueprints exist,
        // those are dropped and logged rather than restored.
        Blueprints = state.BlueprintData?
            .Select(saved => saved.ToLargeData())
            .ToList() ?? [];
        if (Blueprints.Count == 0 && state.Blueprints?.Count > 0)
            Logging.Write(LogLevel.Error,
                "Dropped {0} legacy blueprint(s) for {1}: their piece positions were never saved.",
                state.Blueprints.Count, Name);

        if (worldState.WorldType != WorldTypes.Babylon)
        {
            // Each completed quest index is replayed as a quest event; in-progress indexes and
            // pending quest states drop anything that is session-only.
            completedQuestIndexes = state.CompletedQuestIndexes;
            foreach (var index in completedQuestIndexes)
                worldState.QuestManager.TESQuestEventEvent(session, (Quests)index);
            inProgressQuestIndexes = (state.InProgressQuestIndexes ?? [])
                .Where(index => !SessionOnlyActivities.IsIndex(worldState, index))
                .ToList();
            PendingQuestStates = (state.QuestStates ?? [])
                .Where(saved => !SessionOnlyActivities.IsForm(worldState, saved.QuestFormId))
                .ToList();

            if (session != null)
            {
                // IsRestoringQuests is raised for the given session and cleared by a timer created
                // with a delay of 60; without a session no flag is set.
                session.IsRestoringQuests = true;
                worldState.TimerService.CreateTimer(60, _ => session.IsRestoringQuests = false);
            }
        }
    }

    /// <summary>
    /// Rejects a zero form ID, any form whose raw signature is one of the levelled list types, and
    /// any form for which the data service knows no signature or cannot resolve it under that
    /// signature.
    /// </summary>
    private bool IsValidItem(SaveStateActorInventoryModel item)
    {
        if (item.ItemFormID == 0) return false;

        // LVLI/LVLN/LVSP entries are loot templates. They are never valid actor inventory rows.
        var rawForm = worldState.ESM?.GetRawForm(item.ItemFormID);
        var rawSig = rawForm?.Signature;
        if (rawSig == "LVLI" || rawSig == "LVLN" || rawSig == "LVSP") return false;

        var sigByFormItem = worldState.DataService.GetSignatureByFormID(item.ItemFormID);
        if (sigByFormItem is null) return false;

        if (worldState.DataService.GetSignature(item.ItemFormID, sigByFormItem.Signature) is null) return false;

        return true;
    }

    /// <summary>
    /// Does nothing once StashID is set, so repeat calls keep the same containers. Otherwise it
    /// takes two entity IDs from the pool, creates both containers owned by this actor and spawns
    /// them in Appalachia with default position and rotation.
    /// </summary>
    private void CreateStashAndScrapContainers()
    {
        if (StashID != 0) return;

        StashID = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
        worldState.Inventories.CreateContainer(StashID, true, this);

        // Spawn the stash CONT explicitly with the authored transform (0,0,0).
        worldState.ObjectManager.CreateAndSpawnObject(StashID, 14, 0, 1f, default, default, WorldStateService.Appalachia, 1, 0, 0,
            false, false, EntityId, false, 0, 0, true, 0, EntityId);

        ScrapBoxID = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
        worldState.Inventories.CreateContainer(ScrapBoxID, true, this);

        worldState.ObjectManager.CreateAndSpawnObject(ScrapBoxID, 5672861, 0, 1f, default, default, WorldStateService.Appalachia, 1, 0, 0,
            false, false, EntityId, false, 0, 0, true, 0, EntityId);

        // The scrap box is registered as the actor's only ordered storage entry, with storage type
        // 1.
        UpdateComponent<ExtraPlayerStorage_SnapshotComponent>(item =>
        {
            item.ExtraExists = true;
            item.Data = new ExtraDataPlayerStorage
            {
                OrderedStorageTypes = [1],
                OrderedStorageIds = [ScrapBoxID]
            };
        });

        Logging.Write(LogLevel.Trace, "Assigned Stash {0}, Scrap {1} to Actor {2}", StashID.ToHex(),
            ScrapBoxID.ToHex(), EntityId.ToHex());
    }

}
