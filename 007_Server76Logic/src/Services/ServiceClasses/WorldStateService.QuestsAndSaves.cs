/*
 * Starts the world's scripted quests and background systems once at setup, turns random-encounter
 * trigger references into spawned and tracked objects, restarts the player-death tutorial quest on
 * each player death, and debounces player saves requested by gameplay events. SetupQuests runs a
 * fixed sequence: for each named quest class it creates an instance, registers most of them in
 * QuestManager.ActivePrivateQuests under a fixed key, and calls Init. It then fires global-value
 * events, starts public events, holidays, instance swaps and a game-time timer, and ends by
 * calling SetupRandomEncounterTriggers. Save requests go from RequestPlayerSave into the shared
 * pendingPlayerSaves and lastPlayerSave maps, which ScheduleRequestedSave reads and clears from a
 * timer before it calls SaveAllPlayers for that one actor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.QuestsContainer;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Services.ServiceClasses;

public partial class WorldStateService : ServiceBase
{
    /// <summary>
    /// Every quest block follows the same pattern: it matches a class in questClasses by exact name
    /// and takes the first match with FirstOrDefault. A missing class skips that quest without any
    /// error. If several classes share a name, only the first in questClasses order is started.
    /// </summary>
    private void SetupQuests()
    {
        /*** Quests ***/

        // Super Mutant Merchant
        var contactSuperMerchantQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "GQ_SuperMutantMerchant");
        var contactSuperMerchantQuestType = contactSuperMerchantQuestTypeCandidates.FirstOrDefault();
        if (contactSuperMerchantQuestType != null)
        {
            // The merchant and train-car quests are only initialised and are not added to
            // ActivePrivateQuests, so a lookup by key there will not find them.
            var questInstance = TypeHelpers.GetInstance<QuestBase>(contactSuperMerchantQuestType);
            questInstance.Init(new StoryManagerEventData());
        }

        // Train Car
        var SMTrainCarQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "_76QASmoke");
        var SMTrainCarQuestType = SMTrainCarQuestTypeCandidates.FirstOrDefault();
        if (SMTrainCarQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(SMTrainCarQuestType);
            questInstance.Init(new StoryManagerEventData());
        }

        // Radio Quest
        var contactRadioQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "RS01_Contact_RadioQuest");
        var contactRadioQuestType = contactRadioQuestTypeCandidates.FirstOrDefault();
        if (contactRadioQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(contactRadioQuestType);

            // TryAdd leaves an existing entry under this key untouched and returns false, but Init
            // still runs on the new instance. Registering before Init means the instance can
            // already be found by key while it initialises.
            QuestManager.ActivePrivateQuests.TryAdd(120230U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Region Manager
        var regionManagerQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "SQ_RegionManager");
        var regionManagerQuestType = regionManagerQuestTypeCandidates.FirstOrDefault();
        if (regionManagerQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(regionManagerQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(081262U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Hunter/Hunted
        var contactHunterHuntedQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "GQ_HunterHuntedMasterQuest");
        var contactHunterHuntedQuestType = contactHunterHuntedQuestTypeCandidates.FirstOrDefault();
        if (contactHunterHuntedQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(contactHunterHuntedQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(003876324U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Weak Radio
        var RDRRadioWeakQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "RDR_Radio_Weak");
        var RDRRadioWeakQuestType = RDRRadioWeakQuestTypeCandidates.FirstOrDefault();
        if (RDRRadioWeakQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(RDRRadioWeakQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(201058U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Boosted Radio
        var RDRRadioBoostedQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "RDR_Radio_Boosted");
        var RDRRadioBoostedQuestType = RDRRadioBoostedQuestTypeCandidates.FirstOrDefault();
        if (RDRRadioBoostedQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(RDRRadioBoostedQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(201049U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // ColorBox/TheWorkShop
        var CB_MasterQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "CB_Master");
        var CB_MasterQuestType = CB_MasterQuestTypeCandidates.FirstOrDefault();
        if (CB_MasterQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(CB_MasterQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(3353052U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }
        // Runs whether or not the CB_Master class was found.
        QuestManager.EnableVendingMachines();

        // Mole Miner
        var MoleMinerQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "Master_LGV01_MoleMiner");
        var MoleMinerQuestType = MoleMinerQuestTypeCandidates.FirstOrDefault();
        if (MoleMinerQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(MoleMinerQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(4189285U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // MSiloStartup
        var MSiloStartupTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "MSiloStartup");
        var MSiloStartupType = MSiloStartupTypeCandidates.FirstOrDefault();
        if (MSiloStartupType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(MSiloStartupType);

            QuestManager.ActivePrivateQuests.TryAdd(5307886U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // SQ_RadioAppalachia
        var SQ_RadioAppalachiaTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "SQ_RadioAppalachia");
        var SQ_RadioAppalachiaType = SQ_RadioAppalachiaTypeCandidates.FirstOrDefault();
        if (SQ_RadioAppalachiaType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(SQ_RadioAppalachiaType);

            QuestManager.ActivePrivateQuests.TryAdd(1657012U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        var SQ_RadioClassicalTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "SQ_RadioClassical");
        var SQ_RadioClassicalType = SQ_RadioClassicalTypeCandidates.FirstOrDefault();
        if (SQ_RadioClassicalType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(SQ_RadioClassicalType);

            QuestManager.ActivePrivateQuests.TryAdd(3775529U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Drop Government Duplicator
        var govDropTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "GQ_DropGovtMaster");
        var govDropType = govDropTypeCandidates.FirstOrDefault();
        if (govDropType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(govDropType);

            QuestManager.ActivePrivateQuests.TryAdd(0065511U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        var GQ_WanderingBossQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "GQ_WanderingBoss");
        var GQ_WanderingBossType = GQ_WanderingBossQuestTypeCandidates.FirstOrDefault();
        if (GQ_WanderingBossType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(GQ_WanderingBossType);

            QuestManager.ActivePrivateQuests.TryAdd(1685810U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Raider Boss
        var RaiderBossQuestTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "RB_Master");
        var RaiderBossQuestType = RaiderBossQuestTypeCandidates.FirstOrDefault();
        if (RaiderBossQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(RaiderBossQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(5109536U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Fissure Sites
        var FissureSitesTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "EN07_FissureSites");
        var FissureSitesQuestType = FissureSitesTypeCandidates.FirstOrDefault();
        if (FissureSitesQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(FissureSitesQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(2953062U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Nuke Codes
        var NukeCodesTypeCandidates = QuestManager.questClasses.Where(c => c.Name == "Nuke_Codes");
        var NukeCodesQuestType = NukeCodesTypeCandidates.FirstOrDefault();
        if (NukeCodesQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(NukeCodesQuestType);

            QuestManager.ActivePrivateQuests.TryAdd(4040263U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Master EN06
        var MasterEN06TypeCandidates = QuestManager.questClasses.Where(c => c.Name == "EN06_Master");
        var MasterEN06QuestType = MasterEN06TypeCandidates.FirstOrDefault();
        if (MasterEN06QuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(MasterEN06QuestType);

            // Unlike the other blocks, this key comes from EventQuestsContainer instead of a
            // literal.
            QuestManager.ActivePrivateQuests.TryAdd(EventQuestsContainer.EN06_Master.FormId, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Vault 63
        var Vault63TypeCandidates = QuestManager.questClasses.Where(c => c.Name == "V63");
        var Vault63QuestType = Vault63TypeCandidates.FirstOrDefault();
        if (Vault63QuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(Vault63QuestType);

            QuestManager.ActivePrivateQuests.TryAdd(3293612U, questInstance);
            questInstance.Init(new StoryManagerEventData());
        }

        // Fires once with empty event data, then the loop below fires once more for each
        // overridden global, passing its form id in objectRefID2.
        StoryManager.InvokeLCPGlobalValueEvent(true, new StoryManagerEventData());

        // Apply any LCP-overridden global values — these reference non-Fallout76.esm forms
        // and must be broadcast to update clients display state.
        foreach (var formId in GlobalValues.GetOverriddenGlobalFormIds())
        {
            StoryManager.InvokeLCPGlobalValueEvent(true, new StoryManagerEventData { objectRefID2 = formId });
        }

        // Public events start only after all the private quests above have been initialised.
        PublicEvents.Start();

        StoryTellers.ApplyGlobalEnableLinks();
        // The enable links are applied once for everything before this handler is attached. After
        // that, only changes to VaultDwellersPickedUp reapply them, limited to the one id passed.
        // Each call to SetupQuests attaches one more handler.
        GlobalValues.ValueChanged += global =>
        {
            if (global == Globals.VaultDwellersPickedUp)
            {
                StoryTellers.ApplyGlobalEnableLinks(0x1D5305);
            }
        };

        Holidays.Apply();
        InstanceSwaps.Start();

        // Broadcast game time to all clients every minute
        TimerService.CreateTimer(60, (_) =>
        {
            // BroadcastGameTime is called from the timer callback, so it runs on the timer
            // service's schedule rather than inline here.
            BroadcastGameTime();
        }, true);

        // Enable Vault94 and Vault96 raid storytellers in Vegas mode
        if (Server76.Logic.Common.Settings.Instance.ServerMode == WorldTypes.Vegas)
        {
            // Both raid flags are read only when the settings' ServerMode is Vegas, and each one
            // starts its storyteller quest through the forced path with no event data.
            if (Server76.Logic.Common.Settings.Instance.EnableVault94Raids)
                StoryManager.StartEventQuestForced(59290U, null);

            if (Server76.Logic.Common.Settings.Instance.EnableVault96Raids)
                StoryManager.StartEventQuestForced(4323331U, null);
        }

        // This check uses the service's own WorldType, not the settings' ServerMode used just
        // above; the two values are read separately.
        if (WorldType == WorldTypes.Vegas)
        {
            TW009.KeepRunning(this);
        }

        // Public quest system - start default server quest and quest storytellers
        StoryTellers.StartServerOwnedQuest(Quests.FoundersBarrenOutpostQuest, 0);
        // The founders outpost quest is started at index 0 before the other enabled server quests.
        StoryTellers.StartEnabledServerQuests();

        // Trigger setup runs last, after every quest and storyteller has started.
        SetupRandomEncounterTriggers();
    }

    /// <summary>
    /// For each trigger reference, the per-reference REFR override from DataService is preferred
    /// for resource id, scale, rotation and position, and the raw ESM reference supplies any value
    /// the override lacks. If ESM is null, every base yields an empty sequence and the log reports
    /// 0 triggers.
    /// </summary>
    private void SetupRandomEncounterTriggers()
    {
        int count = 0;
        int boundsCount = 0;
        foreach (var triggerBase in RandomEncounterTriggerBases)
        {
            // The ?. and ?? pair turns a null ESM into an empty loop rather than an exception.
            foreach (var reference in ESM?.GetRawReferencesByBase(triggerBase) ?? Enumerable.Empty<TESObjectREFR>())
            {
                try
                {
                    // Look up resourceId from the REFR override, falling back to the form's resource
                    uint resourceId = DataService.Get<REFR>(reference.FormId)?.ResourceId ?? DataService.GetResourceIDByFormID(reference.FormId);

                    // Scale takes the override's value, or the reference's if there is no
                    // override. Any result of 0 or below becomes 1f. For example, an override
                    // scale of 0 gives 1, and a missing override with a reference scale of 0.8
                    // gives 0.8. Rotation and position use the override only when it exists and
                    // its field is non-null.
                    var trigger = ObjectManager.CreateAndSpawnObject(
                        reference.FormId,
                        resourceId,
                        triggerBase,
                        (DataService.Get<REFR>(reference.FormId)?.Scale ?? reference.Scale) is var scale && scale > 0 ? scale : 1f,
                        DataService.Get<REFR>(reference.FormId) is { } cellTriggerRot && cellTriggerRot.Rotation is not null ? TypeHelpers.ToVector3(cellTriggerRot.Rotation) : reference.RotationDegrees,
                        DataService.Get<REFR>(reference.FormId) is { } cellTriggerPos && cellTriggerPos.Position is not null ? TypeHelpers.ToVector3(cellTriggerPos.Position) : reference.Position,
                        Appalachia);

                    // A null result is skipped without being counted.
                    if (trigger is null)
                        continue;

                    trigger.EnsureBoundsAndTriggerRegistered();
                    count++;
                    // count includes triggers whose Bounds are still default after registration,
                    // and boundsCount counts only those. With 10 spawned triggers and 3 of them
                    // still at default, the log reads "Tracked 10 … (3 without bounds)".
                    if (trigger.Bounds == default)
                        boundsCount++;
                }
                catch (Exception ex)
                {
                    // A failure on one reference is logged with its form id and base, and the loop
                    // continues with the next reference.
                    Logging.Write(LogLevel.Error, "RE trigger 0x{0:X8} (base 0x{1:X8}) failed to track: {2}", reference.FormId, triggerBase, ex.Message);
                }
            }
        }
        foreach (var triggerBase in RandomEncounterTriggerBases)
        {
            var trigger = ESM?.GetRawReferencesByBase(triggerBase)?.FirstOrDefault();
            if (trigger is not null)
            {
                _ = ESM.GetRawRefsLinkingTo(trigger.FormId).FirstOrDefault();
                break;
            }
        }

        Logging.Write(LogLevel.Info, "Tracked {0} random-encounter trigger volume(s) ({1} without bounds).", count, boundsCount);
    }

    internal void SetupPlayerDeathListener(Actor actor)
    {
        // Hooks StartPlayerDeathQuest to player deaths through EventService.
        EventService.SubscribePlayerDeath(StartPlayerDeathQuest);
    }

    /// <summary>
    /// A new quest instance is built on each death, mainly to read its QuestIndex. If the actor
    /// already holds an instance at that index, the session exits and rejoins the existing quest,
    /// which restarts it for that player. Otherwise the new instance is stored for the session,
    /// initialised and joined, in that order.
    /// </summary>
    private void StartPlayerDeathQuest(Actor actor, Actor attacker)
    {
        var playerDeathQuestTypeCandidates = QuestManager.questClasses
            .Where(c => c.Name == "Tutorial_PlayerDeath");

        var playerDeathQuestType = playerDeathQuestTypeCandidates.FirstOrDefault();
        if (playerDeathQuestType != null)
        {
            var questInstance = TypeHelpers.GetInstance<QuestBase>(playerDeathQuestType);
            if (actor.QuestInstances.TryGetValue(questInstance.QuestIndex, out var existingInstance))
            {
                existingInstance.Quest.ActorExitQuest(actor.Session);
                existingInstance.Quest.ActorJoinQuest(actor.Session);
            }
            else
            {
                QuestManager.CreateInstanceAndStoreQuest(actor.Session, questInstance);
                questInstance.Init(new StoryManagerEventData());
                questInstance.ActorJoinQuest(actor.Session);
            }
        }
    }

    public void NotifyShutdown(bool immediate, int timeRemaining)
    {
        // Every connected peer is disconnected with the reason "shutdown" before the mod global
        // state is saved. Mods?. skips that save when Mods is null.
        foreach (AccountSession iSession in ActorManager.GetPeers())
        {
            iSession.Disconnect(true, "shutdown");
        }
        Mods?.SaveGlobalState(true);
    }


    /// <summary>
    /// Wraps significant game events (loadouts, perk changes, SPECIAL level-up, inventory,
    /// crafting, etc.) to schedule a player save shortly after.
    /// </summary>
    private void SubscribeProgressSaves()
    {
        // Each line pairs a message type with a short label and a number. Related messages share a
        // label; four of them use "build".
        this.SavePlayerOnMessage<CommitLoadoutMsg>("loadout", 10);
        this.SavePlayerOnMessage<WorkbenchNetRequestCreateConstructibleObjectMessage>("craft", 5);
        this.SavePlayerOnMessage<WorkbenchNetRequestScrapItemMessage>("scrap", 5);
        this.SavePlayerOnMessage<WorkshopNetworkPlaceItemMessage>("build", 5);
        this.SavePlayerOnMessage<WorkshopNetworkPlacePackinMessage>("build", 5);
        this.SavePlayerOnMessage<WorkshopNetworkReplaceItemMessage>("build", 5);
        this.SavePlayerOnMessage<WorkshopNetworkScrapItemMessage>("camp scrap", 5);
        this.SavePlayerOnMessage<WorkshopNetworkStoreItemMessage>("camp store", 5);
        this.SavePlayerOnMessage<BlueprintsCreateBlueprintMessage>("blueprint", 2);
        this.SavePlayerOnMessage<BlueprintsDeleteBlueprintMessage>("blueprint", 2);
        this.SavePlayerOnMessage<BlueprintsPlaceBlueprintMessage>("build", 5);
        this.SavePlayerOnMessage<RequestSPECIALLevelUp>("SPECIAL", 2);
        this.SavePlayerOnMessage<RequestPerkCardChangesMsg>("perk cards", 2);
        this.SavePlayerOnMessage<RequestPerkCardRewardMsg>("perk card reward", 2);
        this.SavePlayerOnMessage<RequestOpenPerkCardPackMsg>("perk pack", 2);
        this.SavePlayerOnMessage<LegendaryPerkCardRequest>("legendary perk", 2);
        this.SavePlayerOnMessage<ReadBookEventMessage>("book read", 2);
        this.SavePlayerOnMessage<RequestSetTutorialViewedMsg>("tutorial", 10);
        this.SavePlayerOnMessage<FastTravelRequestFastTravelToMapMarkerMsg>("fast travel", 5);
    }

    /// <summary>
    /// Requests are dropped for a null actor or session, for AI actors and in NuclearWinter worlds.
    /// Only the first request for an actor schedules a timer. Later requests while one is pending
    /// only merge their label into the stored reason.
    /// </summary>
    public void RequestPlayerSave(Actor actor, string reason, double delaySeconds = 2.0)
    {
        if (actor?.Session is null || actor.IsAI || WorldType == WorldTypes.NuclearWinter)
            return;

        uint actorId = actor.EntityId;
        if (!pendingPlayerSaves.TryAdd(actorId, reason))
        {
            // A label is appended with ", " unless the stored text already contains it as a
            // substring or is longer than 200 characters. For example, "craft" plus "scrap" gives
            // "craft, scrap", and a later "craft" leaves that unchanged. If the stored text is
            // "camp scrap", a new "scrap" is not added because it is already contained.
            pendingPlayerSaves.AddOrUpdate(actorId, reason,
                (_, existing) => existing.Contains(reason) || existing.Length > 200 ? existing : existing + ", " + reason);
            return;
        }

        // Coalesce with the last save to avoid spikes on rapid event bursts.
        if (lastPlayerSave.TryGetValue(actorId, out var lastSave))
            delaySeconds = Math.Max(delaySeconds, 5.0 - (DateTime.UtcNow - lastSave).TotalSeconds);

        // The delay is raised so that saves come at least 5 seconds apart, and the result is never
        // below 0.5. If the last save was 1.5 s ago, a requested 2 becomes max(2, 3.5) = 3.5. If
        // it was 10 s ago, the 2 stays as it is. A request of 0 with no earlier save becomes 0.5.
        ScheduleRequestedSave(actor, Math.Max(0.5, delaySeconds), 0);
    }

    /// <summary>
    /// Runs a one-shot timer (false). If the session's active actor is no longer this actor, the
    /// pending entry is dropped without saving. A dead or still-loading actor is retried every 2
    /// seconds while attempt is below MaxDeferredSaveRetries. After that the code falls through to
    /// SaveAllPlayers, which itself returns without saving in those states.
    /// </summary>
    private void ScheduleRequestedSave(Actor actor, double delaySeconds, int attempt)
    {
        TimerService.CreateTimer(delaySeconds, (timerId) =>
        {
            uint actorId = actor.EntityId;
            try
            {
                if (!ReferenceEquals(actor.Session?.ActiveActor, actor))
                {
                    pendingPlayerSaves.TryRemove(actorId, out _);
                    return;
                }

                if (actor.IsDead || actor.LoadingScreenWaitState != LoadingScreenWaitStates.SCRIPTS_SETUP)
                {
                    if (attempt < MaxDeferredSaveRetries)
                    {
                        ScheduleRequestedSave(actor, 2.0, attempt + 1);
                        return;
                    }
                }

                // Removing the entry returns the merged reason for the log and lets the next
                // RequestPlayerSave schedule a fresh timer. The time is stamped before saving, so
                // the 5-second spacing counts from this moment.
                pendingPlayerSaves.TryRemove(actorId, out string reason);
                lastPlayerSave[actorId] = DateTime.UtcNow;
                Logging.Write(LogLevel.Verbose, "Event save for player 0x{0:X8} ({1})", actorId, reason);
                // Event saves pass announce as false, so they show no HUD message, and they are
                // blocked in NuclearWinter.
                SaveAllPlayers(actor, false, false);
            }
            catch (Exception ex)
            {
                // Clearing the entry on failure keeps later requests able to schedule a new save.
                pendingPlayerSaves.TryRemove(actorId, out _);
                Logging.Write(LogLevel.Error, "Error during event save for 0x{0:X8}: {1}", actorId, ex);
            }
        }, false);
    }

    /// <summary>
    /// Saves one actor when one is given, and otherwise every peer. NuclearWinter worlds are
    /// skipped unless permitInNuclearWinter is set.
    /// </summary>
    public void SaveAllPlayers(
        Actor actor = null,
        bool permitInNuclearWinter = false,
        bool announce = true)
    {
        if (WorldType == WorldTypes.NuclearWinter && !permitInNuclearWinter)
            return;

        try
        {
            if (actor != null)
            {
                // A single actor is saved only if its session is bound, the actor is alive and it
                // has reached SCRIPTS_SETUP; otherwise the call returns without saving or
                // announcing.
                if (!actor.IsSessionBound || actor.IsDead || actor.LoadingScreenWaitState != LoadingScreenWaitStates.SCRIPTS_SETUP)
                    return;

                string actorName = actor.GetComponent<ActorCoreSnapshotComponent>().Name;
                Logging.Write(LogLevel.Verbose, "Saving account {0} for session {1}", actorName, actor.Session.AccountInfo.Id);

                SaveService.SavePlayer(actor.Session);

                if (announce)
                {
                    ShowHUDMessage(actor.Session, 1302U);
                }

            }
            else
            {
                // With no peers connected, nothing is logged or saved.
                if (ActorManager.PeerCount == 0)
                    return;

                Logging.Write(LogLevel.Verbose, "Saving all players..");

                foreach (AccountSession session in ActorManager.GetPeers())
                {
                    // Each session has its own try block, so one failed save is logged and the
                    // remaining sessions are still saved.
                    try
                    {
                        // Dead or still-loading actors are skipped in this pass; they are picked
                        // up by a later save.
                        if (session.ActiveActor.IsDead || session.ActiveActor.LoadingScreenWaitState != LoadingScreenWaitStates.SCRIPTS_SETUP)
                            continue;

                        string actorName = session.ActiveActor.GetComponent<ActorCoreSnapshotComponent>().Name;
                        Logging.Write(LogLevel.Verbose, "Saving account {0} for session {1}", actorName, session.AccountInfo.Id);

                        SaveService.SavePlayer(session);

                        if (announce)
                        {
                            ShowHUDMessage(session, 1302U);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Write(LogLevel.Error, "Error during actor save {0}", ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The outer catch covers the single-actor path and any failure while listing peers.
            Logging.Write(LogLevel.Error, "Error during saveplayers - {0}", ex);
        }
    }

    public uint GetPoolId(PoolTypes poolType)
    {
        // Hands out a free id for the given pool from PoolService.
        return PoolService.GetFreeID(poolType);
    }
}
