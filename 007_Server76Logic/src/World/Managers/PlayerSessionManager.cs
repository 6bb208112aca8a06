/*
 * Drives a player's join sequence on the world server and keeps every player's private
 * map-position lists current. ArchiveRequest answers the client's archive challenge, and
 * ArchiveResponse fixes the start position and calls SendInitialConnect. That method queues
 * settings, client info, quests, perks and components, and registers a timer callback that
 * exchanges appearance and inventory with other peers once the actor's loading state leaves None.
 * LoadingScreenWaitStateChanged then answers each loading stage the client reports. Tick and
 * ClientConnected rebuild the private position components. All shared state lives on
 * WorldStateService; this class keeps only a refresh timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.ModSupport;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Every service is reached through the forwarding properties below, which read the world on
    /// each access, so a manager replaced on WorldStateService is used from the next call on.
    /// </summary>
    public class PlayerSessionManager
    {
        private readonly WorldStateService world;
        /// <summary>
        /// Time gathered since the last private-position refresh, in whatever unit Tick's deltaTime
        /// uses; Tick compares it with 0.5 and keeps only the remainder after each refresh.
        /// </summary>
        private double privatePositionRefreshElapsed;
        /// <summary>
        /// Number of entries one PlayerPrivatePositionListSnapshotComponent carries; total capacity
        /// is this times the number of component ids registered for type 158, so three ids hold 27
        /// players.
        /// </summary>
        private const int MaxPrivatePositionsPerComponent = 9;

        private ESMDataService DataService => this.world.DataService;
        private NetworkQueueManager QueueService => this.world.QueueService;
        private InventorySystem Inventories => this.world.Inventories;
        private ActorManager ActorManager => this.world.ActorManager;
        private CellManager CellManager => this.world.CellManager;
        private ObjectManager ObjectManager => this.world.ObjectManager;
        private QuestManager QuestManager => this.world.QuestManager;
        private ChallengeManager ChallengeManager => this.world.ChallengeManager;
        private EventQuestManager EventQuestManager => this.world.EventQuestManager;
        private WeatherManager WeatherManager => this.world.WeatherManager;
        private StoryManager StoryManager => this.world.StoryManager;
        private BabylonManager BabylonManager => this.world.BabylonManager;
        private TimerManager TimerService => this.world.TimerService;
        private LobbyService LobbyService => this.world.LobbyService;
        private PipBoy PipBoyController => this.world.PipBoyController;
        private PerkCardHandler perkCardHandler => this.world.perkCardHandler;
        private GlobalSettings GlobalValues => this.world.GlobalValues;
        private Logic.ModSupport.ModManager Mods => this.world.Mods;
        private WorldTypes WorldType => this.world.WorldType;
        private uint Timestamp => this.world.Timestamp;
        private float Hour => this.world.Hour;
        private float GameTimeScale => this.world.GameTimeScale;
        /// <summary>
        /// Id of the open worldspace; the code compares location ids against it to choose exterior
        /// versus interior handling and to decide whether a live position can go on the map.
        /// </summary>
        private static uint Appalachia => WorldStateService.Appalachia;

        /// <summary>
        /// Only stores the world reference; nothing is read from it until a method runs.
        /// </summary>
        public PlayerSessionManager(WorldStateService worldStateService)
        {
            world = worldStateService;
        }

        /// <summary>
        /// Called as the client moves through its loading screen; each case queues the data the
        /// client asks for at that stage, so the queued messages follow the client's own order of
        /// stages.
        /// </summary>
        public void LoadingScreenWaitStateChanged(AccountSession session, LoadingScreenWaitStates loadingScreenWaitState)
        {
            switch (loadingScreenWaitState)
                {
                    case LoadingScreenWaitStates.WillRequestAppearance:
                        QueueService.Queue(session, session.ActiveActor.GetCharacterCustomize());
                        break;

                    case LoadingScreenWaitStates.WillRequestInventory:
                        // The actor's own inventory is sent only if no full sync has gone out for
                        // its entity id; the stash has its own guard inside SendStashSyncOnLoad.
                        if (!Inventories.HasSentFullSyncFor(session.ActiveActor.EntityId))
                        {
                            QueueService.Queue(session, Inventories.GetSync(session.ActiveActor));
                        }
                        SendStashSyncOnLoad(session);
                        break;

                    case LoadingScreenWaitStates.WillRequestCellAttach:
                        // Interior start: the area-loaded notice is queued from the callback, so
                        // the client hears of it only after the interior cell has loaded. Exterior
                        // start: cells around the grid cell of InitialPosition are streamed first
                        // and the notice is queued at once.
                        if (session.ActiveActor.InitialLocationId != Appalachia)
                            CellManager.LoadInteriorThen(session.ActiveActor.InitialLocationId, () => QueueService.Queue(session, MessageTransformer.New<TransportingNotifyClientAreaLoadedMsg>()));
                        else
                        {
                            var cellGrid = session.ActiveActor.InitialPosition.ToCell();
                            CellManager.StreamExteriorCellsAround(session.ActiveActor, cellGrid);

                            QueueService.Queue(session, MessageTransformer.New<TransportingNotifyClientAreaLoadedMsg>());
                        }
                        break;

                    case LoadingScreenWaitStates.WillRequestWeather:
                        WeatherManager.FlagWeather(session);
                        break;

                    case LoadingScreenWaitStates.WillRequestAttach:
                        QueueService.Queue(session, MessageTransformer.New<TransportingNotifyClientTransportPositionFinalizedMsg>());
                        break;

                    case LoadingScreenWaitStates.WillRequestFadeIn:
                        // Fade-in is where a pending instanced-cell position is applied, just
                        // before the player becomes visible.
                        AdoptPendingInstance(session.ActiveActor);
                        break;

                    case LoadingScreenWaitStates.LoadingCompleted:
                        // Vault access is refreshed only when a match exists; the loading-complete
                        // time is kept in UTC, and any elevator arrival that was waiting on the
                        // load is finished here.
                        if (BabylonManager?.Match is { } babylonMatch)
                            babylonMatch.RefreshVault51Access(session);
                        session.ActiveActor.LoadingCompleteSince = DateTime.UtcNow;
                        world.StateActivators.CompletePendingElevatorArrival(session.ActiveActor);
                        break;

                    // These stages need no server response and are ignored on purpose; only values
                    // outside the enum reach the default branch, which logs the raw number.
                    case LoadingScreenWaitStates.None:
                    case LoadingScreenWaitStates.WillRequestValid:
                    case LoadingScreenWaitStates.WillRequestSkeletonVariablesPackage:
                    case LoadingScreenWaitStates.WillRequestCellTransfer:
                    case LoadingScreenWaitStates.WillRequestCameraAttach:
                        break;

                    default:
                        Logging.Write(LogLevel.Error, "Client is in unknown load state {0}", (uint)loadingScreenWaitState);
                        break;
                }
        }

        /// <summary>
        /// Sends the stash contents once per load. The stash id comes from the core component and
        /// is 0 when the actor or component is missing; 0 or a stash the inventory system already
        /// reports as fully synced ends the call. It is reached both from the WillRequestInventory
        /// stage and from SendInitialConnect's deferred callback.
        /// </summary>
        public void SendStashSyncOnLoad(AccountSession session)
        {
            uint stashId = session.ActiveActor?.GetComponent<PlayerCoreSnapshotComponent>()?.StashContainerID ?? 0u;
            if (stashId == 0u || Inventories.HasSentFullSyncFor(stashId)) return;

            (bool searched, List<InventoryItemNetworkData> items) = Inventories.GetItemsFor(stashId, 1, session.ActiveActor);
            // Seed the incremental baseline, so the first delta after the stash opens doesn't rebroadcast the same full sync.
            int seedSig = InventorySystem.ComputeContainerSyncSignature(searched, items);
            session.LastInventorySyncSignatures[stashId] = seedSig;
            Logging.Write(LogLevel.Debug,
                "Stash sync at load: container {0}, {1} items, searched {2}, seed sig {3:X8}",
                stashId.ToHex(), items.Count, searched, seedSig);
            // The signature stored above and this full sync are built from the same state, so the
            // next incremental comparison starts from what the client was just sent.
            QueueService.Queue(session, Inventories.GetSync(session.ActiveActor, true));
        }

        /// <summary>
        /// Applies a position stored for an instanced cell entry. Null actors are ignored, and any
        /// id outside the inclusive range 0xFC000000–0xFC7FFFFF, including 0, does nothing.
        /// </summary>
        public void AdoptPendingInstance(Actor actor)
        {
            if (actor is null) return;

            uint instanceId = actor.PendingInstanceId;
            // Only ids in the instanced cell range are adopted.
            if (instanceId < 0xFC000000u || instanceId > 0xFC7FFFFFu) return;

            // Only the Z component of the rotation comes from PendingInstanceRotation; X and Y are
            // set to 0, and the instance id is passed as the location.
            actor.SetPosition(actor.PendingInstancePosition, new Vector3(0f, 0f, actor.PendingInstanceRotation), instanceId);
            Logging.Write(LogLevel.Debug, "Instanced cell entry: adopted instance {0} pos {1} for peer {2}",
                instanceId.ToHex(), actor.PendingInstancePosition, actor.EntityId.ToHex());

            // Clear so it doesn't re-apply.
            actor.PendingInstanceId = 0u;
        }

        /// <summary>
        /// Sends the whole initial burst for a newly arrived character. Runs from ArchiveResponse
        /// after the start position is settled. Component throttling is turned on first and only
        /// turned off inside the deferred callback registered below, so component updates stay
        /// throttled until the client has begun its loading stages.
        /// </summary>
        public void SendInitialConnect(AccountSession session)
        {
            session.ActiveActor.ThrottleComponents(true);

            QueueService.Queue(session, GlobalValues.GetPacket());

            QueueService.Queue(session, GetSharedINISettings());

            Logging.Write(LogLevel.Debug, "Sending initial character to session {0}, entity {1}", session.SessionId, session.ActiveActor.EntityId.ToHex());

            QuestManager.SendDailyQuests(session);
            ChallengeManager.SendChallenges(session);

            // GetInitialClientInfo may change InitialPosition, InitialLocationId and
            // InitialRotation, and may start char-gen quests, so it must run before anything that
            // reads those fields.
            QueueService.Queue(session, GetInitialClientInfo(session.ActiveActor, WorldType));
            QueueService.Queue(session, session.ActiveActor.GetCharacterCustomize());

            // These instant effects are skipped in the quick-play hall; the first two calls pass
            // the entity id before the form ids and the next two after them.
            if (WorldType != WorldTypes.QUICKPLAY_HALL)
            {
                world.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 0x32CB39, 0x32CB40, CastingSource.FROM_WORLD_SCRIPT, 10);
                world.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 0x32CB2E, 0x32CB40, CastingSource.FROM_WORLD_SCRIPT, 0);
                world.AddInstantEffect(session.ActiveActor, 0x32CB39, 0x32CB40, session.ActiveActor.EntityId, CastingSource.FROM_WORLD_SCRIPT, 0);
                world.AddInstantEffect(session.ActiveActor, 0x32CB2E, 0x32CB40, session.ActiveActor.EntityId, CastingSource.FROM_WORLD_SCRIPT, 0);
                world.AddInstantEffect(session.ActiveActor, session.ActiveActor.EntityId, 0x5CFCAF, 0xFFFFFFFF, CastingSource.FROM_WORLD_SCRIPT, 0);
            }

            // The event is raised only when a mod manager exists and has a handler for
            // "playerReady"; a null Mods yields false through the ?? and skips it.
            if (Mods?.Events.HasHandlers("playerReady") ?? false)
            {
                Mods.Events.Raise("playerReady", new PlayerReadyEvent(session));
            }

            QueueService.Queue(session, session.ActiveActor.GetClearInventoryPerkCardChanges());

            // Map markers are not sent in the quick-play hall; radio data is sent only once the
            // character has left char gen.
            if (WorldType != WorldTypes.QUICKPLAY_HALL)
            {
                QueueService.Queue(session, session.ActiveActor.GetMapMarkers());
            }

            if (session.ActiveActor.IsInCharGen is false)
            {
                PipBoyController.AddRadioDataToPipboy(session);
            }

            // Perk cards are set before their effects are applied, and legendary perks are synced
            // last; the camera is then reset to first person.
            perkCardHandler.SetPerkCards(session);
            perkCardHandler.ApplyLegendaryPerkEffects(session.ActiveActor);
            perkCardHandler.ApplyPerkCardEffects(session);
            perkCardHandler.SyncLegendaryPerks(session);
            this.Sync3rdPersonCameraState(session, false);

            // The predicate deletes its own timer and returns false once the session disconnects,
            // so the action never runs for a gone client. Otherwise it is true when the actor is
            // null or its loading state is anything but None, and the action rechecks for a null
            // actor before using it.
            TimerService.InvokeOnTrue(
                (id) => {
                    if (session.IsDisconnected)
                    {
                        TimerService.Delete(id);
                        return false;
                    }

                    Actor actor = session.ActiveActor;
                    return actor == null || actor.LoadingScreenWaitState != LoadingScreenWaitStates.None;
                },
                () => {
                    if (session.ActiveActor == null) return;

                    session.ActiveActor.ThrottleComponents(false);

                    // The regular sync is built even when a full sync was already sent, because
                    // the same message is also forwarded to every other peer below.
                    var searched = Inventories.HasSentFullSyncFor(session.ActiveActor.EntityId);
                    var regular = Inventories.GetSync(session.ActiveActor, getStash: false, skipNotification: true);
                    if (searched is false)
                    {
                        QueueService.Queue(session, regular);
                    }

                    SendStashSyncOnLoad(session);

                    // True when at least one other peer has an active actor; the loop repeats the
                    // same filter, so this only skips the loop when the joiner is alone.
                    var allPeers = ActorManager.GetPeers().Any(item => item.ActiveActor != null && item.ActiveActor.EntityId != session.ActiveActor.EntityId);

                    if (allPeers)
                    {
                        foreach (var peer in ActorManager.GetPeers())
                        {
                            if (peer.ActiveActor != null && peer.ActiveActor.EntityId != session.ActiveActor.EntityId)
                            {
                                // Two-way exchange: the joiner receives each other peer's
                                // appearance and inventory, and that peer receives the joiner's
                                // appearance and the regular sync built above.
                                QueueService.Queue(session, peer.ActiveActor.GetCharacterCustomize());
                                QueueService.Queue(session, Inventories.GetSync(peer.ActiveActor));

                                QueueService.Queue(peer, session.ActiveActor.GetCharacterCustomize());
                                QueueService.Queue(peer, regular);
                            }
                        }
                    }

                    // Camp markers are looked up by the joiner's entity id and queued only to the
                    // joiner.
                    foreach (var campMarker in ObjectManager.ActiveCampMarkers(session.ActiveActor.EntityId))
                        QueueService.Queue(session, campMarker);

                    // Workshop display syncs of every other player go to the joiner; here the
                    // actors are compared by reference rather than by entity id.
                    foreach (var peer in ActorManager.GetPeers())
                    {
                        if (peer.ActiveActor == null || peer.ActiveActor == session.ActiveActor) continue;
                        foreach (var display in world.WorkshopNetManager.DisplaySyncsFor(peer.ActiveActor))
                            QueueService.Queue(session, display);
                    }
                }
            );

            // Unlike the deferred block, this runs at once: the transport flag is cleared and the
            // reason reset to Ok on the public part of the core component.
            Logging.Write(LogLevel.Debug, "Setting transport to false for entity {0}", session.ActiveActor.EntityId.ToHex());

            session.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.Transporting = false;
                item.TransportReason = ActivationResult.Ok;
            }, isPrivate: false);

            QueueService.Queue(session, session.ActiveActor.GetCharacterCustomize());

            EventQuestManager.FindActiveEventsForNewPlayer(session);

            LobbyService.AddSocialData(session);

            world.SetupPlayerDeathListener(session.ActiveActor); 

            foreach (var item in session.ActiveActor.GetSyncLearnedRecipes())
            {
                QueueService.Queue(session, item);
            }

            QueueService.Queue(session, session.ActiveActor.GetSyncBooksRead());

            // Rebuilds script quests from the in-progress quest indexes. Each index maps to a QUST
            // form, whose editor id names a quest class; an editor id starting with neither a
            // letter nor '_' gets a leading underscore, so "12Abc" is looked up as "_12Abc".
            if (session.ActiveActor.IsInCharGen is false)
            {
                foreach (var questIndex in session.ActiveActor.inProgressQuestIndexes)
                {
                    var questId = DataService.GetQUSTForm(questIndex);
                    if (DataService.Get<QUST>(questId) is { } quest)
                    {
                        var questClassName = quest.EditorId;
                        if (!string.IsNullOrEmpty(questClassName) && !char.IsLetter(questClassName[0]) && questClassName[0] != '_')
                        {
                            questClassName = "_" + questClassName;
                        }

                        // The first class whose simple name matches is used; no match, or a class
                        // deriving from StoryTellerQuestBase, leaves that quest unrestored here.
                        var type = this.QuestManager.questClasses.Where(c => c.Name == questClassName).FirstOrDefault();

                        if (type != null && !typeof(StoryTellerQuestBase).IsAssignableFrom(type))
                        {
                            // The instance gets its index and an empty event, is stored through
                            // the quest manager, and only then is the session joined to it.
                            var questInstance = TypeHelpers.GetInstance<QuestBase>(type);
                            questInstance.QuestIndex = (FormIDRemapper.FormIndexLists.Quests)questIndex;
                            questInstance.Init(new StoryManagerEventData());
                            this.QuestManager.CreateInstanceAndStoreQuest(session, questInstance);
                            questInstance.ActorJoinQuest(session);
                        }
                    }
                }
            }

            // SendStashSyncOnLoad reads StashContainerID from this component, so a stash sync that
            // runs before this update sees whatever id the component held then and stops early on
            // 0.
            session.ActiveActor.EnableComponent<PlayerCoreSnapshotComponent>();

            session.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.StashContainerID = session.ActiveActor.StashID;
                item.StashCarryWeightLimit = 1200f;

                item.OwnedCurrency = Inventories.GetCurrencies(session.ActiveActor.EntityId, true);
            });

            Inventories.SendCurrencySync(session.ActiveActor);
            
            // The tagged components are copied to a list before the message is built; nothing is
            // sent when the set is null or empty, and the count is narrowed to ushort.
            var tagged = session.ActiveActor.SearchComponents?.ToList();
            if (tagged != null && tagged.Count > 0)
            {
                world.QueueService.Queue(session, MessageTransformer.New<SyncTaggedForSearchComponentsMsg>(item =>
                {
                    item.SyncedComponents = tagged;
                    item.SyncedComponentCount = (ushort)tagged.Count;
                }));
            }

            if (session.ActiveActor.IsInCharGen is false)
            {
                // IsRestoringQuests stays true until the 10-unit timer fires, covering the quest
                // resumption below.
                session.IsRestoringQuests = true;
                TimerService.CreateTimer(10, _ => session.IsRestoringQuests = false);

                // A null pending list counts as empty. Each saved quest is resumed in its own try
                // block, so one failure is logged and the rest still run; resumedCount counts only
                // non-null results. The list is then replaced with an empty one, so a later
                // connect does not resume the same quests again.
                var pending = session.ActiveActor.PendingQuestStates ?? new List<SaveStateQuestModel>();
                int resumedCount = 0;
                foreach (var savedQuest in pending.ToList())
                {
                    try
                    {
                        var resumed = world.StoryTellers.ResumeQuest(session, savedQuest);
                        if (resumed != null) resumedCount++;
                    }
                    catch (Exception ex)
                    {
                        Logging.Write(LogLevel.Error, "PlayerSessionManager: resuming quest 0x{0:X8} failed: {1}", savedQuest.QuestFormId, ex);
                    }
                }
                session.ActiveActor.PendingQuestStates = new List<SaveStateQuestModel>();
                if (pending.Count > 0)
                    Logging.Write(LogLevel.Success, "PlayerSessionManager: resumed {0}/{1} saved quest(s) for 0x{2:X8}",
                        resumedCount, pending.Count, session.ActiveActor.EntityId);

                // Dialogue controllers start after the saved quests have been resumed, and the
                // main-quest checks below run only outside char gen.
                world.StoryTellers.StartEnabledDialogueControllers(session);

                EN01_MQ_Bunker.EnsureSuccessor(world, session.ActiveActor);
                EN02_MQ_Us.EnsureSuccessor(world, session.ActiveActor);
                EN05_MQ_Officer.EnsureSuccessor(world, session.ActiveActor);
                EN05_Basic.EnsureCompletedValue(session.ActiveActor);
                EN07_MQ_Death.EnsureCompletedValue(session.ActiveActor);
            }

            // Fired for every joining actor, after quests and components are set up.
            StoryManager.PlayerConnectEvent.Invoke(new StoryManagerEventData { actor = session.ActiveActor, Value1 = 1 });

            world.BroadcastGameTime();
            Logging.Write(LogLevel.Debug, "Setting world hour to {0}", world.GameHourOfDay);

            // Each other player with a placed quick camp has its location sent to the joiner as an
            // add, never a removal.
            foreach (var peer in world.ActorManager.GetPeers())
            {
                var whenCamper = peer?.ActiveActor;
                if (whenCamper is not null && whenCamper.EntityId != session.ActiveActor.EntityId && whenCamper.QuickCampPlaced)
                {
                    world.QueueService.Queue(session, MessageTransformer.New<UpdateQuickCampLocationMsg>(item =>
                    {
                        item.QuickCampOwnerRefID = whenCamper.EntityId;
                        item.QuickCampPosition = whenCamper.QuickCampPosition;
                        item.bRemoveQuickCamp = false;
                    }));
                }
            }

            // Only Nuclear Winter and quick-play hall worlds place the player in the match lobby;
            // BabylonManager.Match is used without a null check on this path.
            switch (WorldType)
            {
                case WorldTypes.NUCLEAR_WINTER:
                case WorldTypes.QUICKPLAY_HALL:
                    BabylonManager.Match.JoinBabylonLobby(session);
                    break;
            }

            Inventories.CheckIfUnarmed(session.ActiveActor.EntityId);
        }

        /// <summary>
        /// Builds the server-config block the client reads as INI settings. Keys are "name:section"
        /// (a few have no section) with a typed value; all values are fixed except three: survival
        /// display and console menu are true only in SURVIVAL worlds, and the scoreboard is true in
        /// SURVIVAL or QUICKPLAY_HALL. The block goes out as a large-data transfer of type
        /// WORLD_SERVER_CONFIG.
        /// </summary>
        private StartLargeDataTransferMsg GetSharedINISettings()
        {
            var sharedIni = new LargeDataSyncSharedIniSettings();

            sharedIni.Add("bEnableClientRealtimeMetricsCollection:Client", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(false));
            sharedIni.Add("uPRTEmergencyThreshold1:PRT", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(290));
            sharedIni.Add("uPRTEmergencyThreshold0:PRT", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(576));
            sharedIni.Add("bPreventWallSnapToBottomOfObjects:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("uMaxReservedStackSizeForAddItem:Inventory", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(1000));
            sharedIni.Add("bUseEmergencyCeiling:PRT", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("uWorkshopNumObjectsInSphereToAllow:Shared", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(75));
            sharedIni.Add("fQuickCampDefaultRadiusBuffer:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(2150));
            sharedIni.Add("fBondedTimeRequirement:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(300));
            sharedIni.Add("bWorkshopStoreAndScrapToStashCreatedObjectsOnly:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("fPVPDamageFactorSetting:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(1));
            sharedIni.Add("bAllowLegendaryGeneratorItemTransfers:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(false));
            sharedIni.Add("bPlayerStorageContainer_Scrap:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("fWorkshopRadiusOfSpherePlacementCheck:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(128));
            sharedIni.Add("bDisableWorkshopRecipeRequestsOnPlacementPreviewChange:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bEnableScrapToBuildCompanions:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bEnableLegendaryPerks:Perks", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("uPvPDamageCap:Shared", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(110));
            sharedIni.Add("bPlayerStorageContainerSystem:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("fQuickCampDefaultRadius:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(350));
            sharedIni.Add("uDeferredWeightCalcTimeMS:Client", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(1000));
            sharedIni.Add("bCollapseQuestMarkersOnDoors:Client", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("uPRTEmergencyCeiling0:PRT", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(512));
            sharedIni.Add("bDisplayModsLearnedCounter:Interface", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bIsPVPSlapDamageZero:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bPlayerStorageContainerTranferTo_Scrap:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("fLegendaryItemSellMult", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(1));
            sharedIni.Add("fPVPWeaponExtraMultSetting:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(0.25f));
            sharedIni.Add("bAllowMultipleModsToSameAttachParent:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("fNuclearWinterXpMultiplier:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(1));
            sharedIni.Add("bAllowWallSnapToBottomOfObjectsInBlueprints:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("fLegendaryItemBuyMult", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(0.75f));
            sharedIni.Add("uCellInstanceTeammateBootingGracePeriod:General", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(5000));
            sharedIni.Add("fNormalizationScale:General", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(1));
            sharedIni.Add("uWorkshopSnapPointRefLimit:Shared", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(50));
            sharedIni.Add("uPRTEmergencyCeiling1:PRT", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(1024));
            sharedIni.Add("bAllowPlayerTransferToDeadActors:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(false));
            sharedIni.Add("bEnableNormalization:General", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bPreventTransfersToWorkshopContainers:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(false));
            sharedIni.Add("bAllowPublicTeams:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bForceEnableNormalization:Debug", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(false));
            sharedIni.Add("bClearPlayerCriticalStageWhileAlive:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("fClientExplosionMaxRadius:Client", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(250f));
            sharedIni.Add("fClientExplosionCullRadius:Client", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(256f));
            sharedIni.Add("bEnableDeferredWeightCalc:Client", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(false));
            sharedIni.Add("fSurvivalXpMultiplier:Shared", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(1.2f));
            sharedIni.Add("bNetPredictKill:Network", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(false));
            sharedIni.Add("fNetPredictKillMinOverkillDmg:Network", LargeDataSyncSharedIniSettings.SettingType.Float, new LargeDataSyncSharedIniSettings.SettingFloatVal(-10));
            sharedIni.Add("bEnableDailyOps:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bBulletAutoAimUsesLOSLayer:Combat", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bPlayerStorageContainerTranferFrom_Scrap:Shared", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(true));
            sharedIni.Add("bEnableSurvivalSettings:Display", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(WorldType == WorldTypes.SURVIVAL));
            sharedIni.Add("bEnableConsoleMenuDuringSurvival", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(WorldType == WorldTypes.SURVIVAL));
            sharedIni.Add("bShowQuickplayScoreboard:QuickPlay", LargeDataSyncSharedIniSettings.SettingType.Bool, new LargeDataSyncSharedIniSettings.SettingBoolVal(WorldType == WorldTypes.SURVIVAL || WorldType == WorldTypes.QUICKPLAY_HALL));
            sharedIni.Add("uDailyChallengeRefreshOffsetSeconds", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(0));
            sharedIni.Add("uWeeklyChallengeRefreshOffsetSeconds", LargeDataSyncSharedIniSettings.SettingType.UInt, new LargeDataSyncSharedIniSettings.SettingUIntVal(0));

            return MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.WORLD_SERVER_CONFIG;
                item.DataStream = sharedIni;
            });
        }

        /// <summary>
        /// Builds the first client-info message and, as side effects, sets the actor's start
        /// fields. SendInitialConnect passes the world's type; the default parameter applies only
        /// to other callers.
        /// </summary>
        public BaseGameNetworkMessage GetInitialClientInfo(Actor actor, WorldTypes worldType = WorldTypes.FALLOUT_SURVIVAL)
        {
            uint qpkeyword = 0u;
            byte visitorType = 0;
            Logging.Write(LogLevel.Debug, "Worldtype {0} selected", worldType.ToString());

            // For a character in char gen, the quests listed in the form list named by this
            // default-object form are started; if either lookup fails, none start.
            if (actor.IsInCharGen)
            {
                // Get welcome Quests
                var charStartQuests = DataService.Get<DFOB>(5443248u);
                if (charStartQuests != null && DataService.Get<FLST>(charStartQuests.Object) is FLST questList)
                {
                    foreach (var questID in questList.Formids)
                    {
                        this.StoryManager.StartQuestPlayer(questID, actor.Session, new StoryManagerEventData());
                        
                    }
                }
            }

            // In the quick-play hall one of nine fixed entry points is chosen at random, with a
            // fixed location id, keyword and visitor type 4; elsewhere keyword and visitor type
            // stay 0.
            if (worldType == WorldTypes.QUICKPLAY_HALL)
            {
                List<Vector3> entryPointList = new()
                {
                    new Vector3(899.2001f, 7.1333337f, 2878.5715f),
                    new Vector3(698.00006f, 1236.6001f, 2659.4287f),
                    new Vector3(3036.2668f, 3418.867f, 2876.5715f),
                    new Vector3(188.20001f, 337.80002f, 2876.5715f),
                    new Vector3(513.4667f, 3155.5334f, 2620.5715f),
                    new Vector3(221.06668f, 157.93333f, 2876.5715f),
                    new Vector3(23.733335f, 3348.3335f, 2620.5715f),
                    new Vector3(464.8667f, 3098.2002f, 2633.286f),
                    new Vector3(440.73337f, 1382.8f, 2633.286f)
                };
                var randomPosition = TypeHelpers.Random(entryPointList);
                qpkeyword = 0x3C40A8;
                visitorType = 4;
                actor.InitialPosition = randomPosition;
                actor.InitialLocationId = 0x2B802Du;
            }

            // Characters outside char gen always get a heading of 3.1415935, close to π, replacing
            // any stored rotation.
            if (actor.IsInCharGen is false)
            {
                actor.InitialRotation = 3.1415935f;
            }

            // When the settings override the start location (not in the quick-play hall), the id
            // is parsed with uint.Parse, which throws on a non-numeric value. The position comes
            // from the first matching reference found in that cell; if none is found, the location
            // changes but the previous position is kept.
            if (Settings.Instance.OverrideStartLocation && worldType != WorldTypes.QUICKPLAY_HALL)
            {
                actor.InitialLocationId = uint.Parse(Settings.Instance.StartLocation);
                var worldModel = DataService.QuerySpecificObjectsByCell(actor.InitialLocationId, 0x32).FirstOrDefault();
                var formId = 0u;
                if (worldModel != null)
                {
                    formId = worldModel.FormID;
                    if (DataService.Get<REFR>(formId) is REFR refr)
                    {
                        actor.InitialPosition = refr.Position.ToVector3();
                    }
                }
            }

            // Every field is read from the actor after the adjustments above, and the server hour
            // and timestamp come from the world at the moment of the call.
            var message = MessageTransformer.New<InitialClientInfoMsg>(item =>
            {
                item.InCharGen = actor.IsInCharGen;
                item.Heading = actor.InitialRotation;
                item.LocationId = actor.InitialLocationId;
                item.NewCharacter = actor.IsNewCharacter;
                item.PeerNumber = actor.Session.PeerIndex;
                item.PlayerCharacterId = actor.EntityId;
                item.ServerHour = this.Hour;
                item.ServerTime = this.Timestamp;
                item.VisitorType = visitorType;
                item.WorldType = worldType;
                item.QuickplayKeyword = qpkeyword;
                item.Position = actor.InitialPosition;
                item.MessageFlag = 0x42;
            });

            Logging.Write(LogLevel.Trace, "Initial client message - {0}", message.ToString());
            return message;
        }

        /// <summary>
        /// Builds one challenge archive per requested archive stat, each with a single chunk at
        /// offset 0 of 0x400000 bytes (4 MiB). The reply flag is the request's flag with bit 0
        /// cleared, so 0x43 becomes 0x42.
        /// </summary>
        private ArchiveValidationChallengeMsg CreateArchiveValidationChallengeMessage(ArchiveValidationChallengeRequestMsg requestMsg)
        {
            var challengeMsg = MessageTransformer.New<ArchiveValidationChallengeMsg>();
            foreach (var archiveChallenge in requestMsg.ArchiveStats)
            {
                challengeMsg.Archives.Add(new ArchiveValidationChallengeMsg.Archive
                {
                    Chunks = new()
                    {
                        new ArchiveValidationChallengeMsg.ChunkData
                        {
                            Offset = 0u,
                            Size = 0x400000u
                        }
                    }
                });
            }
            challengeMsg.MessageFlag = (byte)(requestMsg.MessageFlag & 0xFE);
            return challengeMsg;
        }

        public void ArchiveRequest(AccountSession session, ArchiveValidationChallengeRequestMsg msg)
        {
            QueueService.Queue(session, CreateArchiveValidationChallengeMessage(msg));
        }

        /// <summary>
        /// The client's challenge answer is what starts the join: char-gen characters are marked
        /// new, other characters with a zero start position get a fixed point in Appalachia, and
        /// then SendInitialConnect runs. Any exception from the whole sequence is caught and
        /// logged, so the handler itself never throws.
        /// </summary>
        public void ArchiveResponse(AccountSession session, ArchiveValidationChallengeResponseMsg msg)
        {
            try
            {
                Actor actor = session.ActiveActor;
                if (actor.IsInCharGen)
                {
                    actor.IsNewCharacter = true;
                }
                else if (actor.InitialPosition == Vector3.Zero)
                {
                    actor.InitialPosition = new Vector3(-4751.73f, -1709f, 17705.85f);
                    actor.InitialLocationId = Appalachia;
                }

                SendInitialConnect(session);
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Error on actor send: {0}", ex);
            }
        }

        /// <summary>
        /// A new connection changes every player's list of other players, so all lists are rebuilt
        /// at once rather than waiting for the next Tick.
        /// </summary>
        public void ClientConnected(AccountSession session)
        {
            this.RefreshPlayerPrivatePositionsForAll();
        }

        /// <summary>
        /// Refreshes at most once per call: with 0.4 gathered and a delta of 0.3 the total is 0.7,
        /// lists are rebuilt and 0.2 is carried over; a delta of 1.2 also gives one refresh and
        /// carries 0.2.
        /// </summary>
        public void Tick(double deltaTime)
        {
                this.privatePositionRefreshElapsed += deltaTime;
                if (this.privatePositionRefreshElapsed < 0.5d)
                {
                    return;
                }

                this.privatePositionRefreshElapsed %= 0.5d;
                this.RefreshPlayerPrivatePositionsForAll();
        }

        /// <summary>
        /// Lists are built only for connected peers whose actor is not AI; the null-conditional
        /// makes a null peer or actor compare unequal to false and be skipped.
        /// </summary>
        public void RefreshPlayerPrivatePositionsForAll()
        {
            foreach (AccountSession peer in this.ActorManager.GetPeers())
            {
                if (peer?.ActiveActor?.IsAI == false && !peer.IsDisconnected)
                {
                    this.RefreshPlayerPrivatePositions(peer);
                }
            }
        }

        /// <summary>
        /// Writes the owner's list of other players' map positions into the owner's type-158
        /// components. Entries are sorted by entity id, so a given player stays in the same slot
        /// while the set is unchanged, then split nine per component in ascending component-id
        /// order. A null owner or actor does nothing.
        /// </summary>
        public void RefreshPlayerPrivatePositions(AccountSession owner)
        {
            if (owner?.ActiveActor is null)
            {
                return;
            }

            Actor viewer = owner.ActiveActor;
            Actor watched = null;
            // A dead player in the quick-play hall who is spectating someone (target not
            // uint.MaxValue) gets that actor as watched, which widens the filter below.
            if (this.world.WorldType == WorldTypes.QUICKPLAY_HALL && viewer.IsInBabylonDead)
            {
                QuickPlaySpectatorComponent spectatorComponent = viewer.GetComponent<QuickPlaySpectatorComponent>();
                if (spectatorComponent != null && spectatorComponent.SpectatorData_Target != uint.MaxValue)
                {
                    watched = this.ActorManager.GetActor(spectatorComponent.SpectatorData_Target);
                }
            }

            List<PlayerPrivatePositionListSnapshotComponent.PlayerPrivatePosition> entries = this.ActorManager.GetPeers()
                .Where(peer =>
                {
                    // Leaves out missing, disconnected, disabled or removal-flagged actors and the
                    // viewer; AI actors are not excluded here.
                    if (peer?.ActiveActor is null || peer.IsDisconnected || peer.ActiveActor.Disabled || peer.ActiveActor.FlaggedForRemoval || peer.ActiveActor.EntityId == viewer.EntityId)
                    {
                        return false;
                    }

                    // In the quick-play hall a viewer with a real team (not 0 or uint.MaxValue)
                    // sees teammates only. Otherwise a spectating viewer sees the watched actor
                    // and that actor's real teammates. Example: viewer team 0 watching W on team 5
                    // sees W and team-5 players, not team 3. Other world types show everyone.
                    if (this.world.WorldType == WorldTypes.QUICKPLAY_HALL)
                    {
                        uint visitorTeam = viewer.TeamId;
                        if (visitorTeam == 0u || visitorTeam == uint.MaxValue || viewer.TeamId != peer.ActiveActor.TeamId)
                        {
                            if (watched == null)
                            {
                                return false;
                            }

                            if (watched == peer.ActiveActor)
                            {
                                return true;
                            }

                            uint watchedTeam = watched.TeamId;
                            return watchedTeam != 0u && watchedTeam != uint.MaxValue && watched.TeamId == peer.ActiveActor.TeamId;
                        }
                    }

                    return true;
                })
                .OrderBy(peer => peer.ActiveActor.EntityId)
                .Select(peer => this.CreatePlayerPrivatePosition(owner, peer))
                .Where(entry => entry != null)
                .ToList();

            // Ids are sorted so chunk i always lands in the i-th smallest id; entries beyond
            // count×9 are dropped after an error log.
            List<uint> componentIds = ComponentTransformer.GetComponentIdsFor(158u);
            componentIds.Sort();
            int componentCapacity = componentIds.Count * MaxPrivatePositionsPerComponent;
            if (entries.Count > componentCapacity)
            {
                Logging.Write(LogLevel.Error,
                    "Private position list needs {0} entries but component ids {1}-{2} only hold {3}; dropping the overflow",
                    entries.Count, componentIds.First(), componentIds.Last(), componentCapacity);
                entries.RemoveRange(componentCapacity, entries.Count - componentCapacity);
            }

            for (int i = 0; i < componentIds.Count; i++)
            {
                var chunk = entries.Skip(i * MaxPrivatePositionsPerComponent).Take(MaxPrivatePositionsPerComponent).ToList();
                // An empty chunk is written only when the component still holds entries, clearing
                // stale players. Example: 11 entries over two ids give 9 and 2; if the list drops
                // to 5, the second id is cleared, and later empty passes skip it.
                if (chunk.Count == 0)
                {
                    var existing = owner.ActiveActor.GetComponent<PlayerPrivatePositionListSnapshotComponent>(componentIds[i]);
                    if (existing is null || existing.PlayerPrivatePositions.Count == 0)
                    {
                        continue;
                    }
                }

                owner.ActiveActor.UpdateComponent<PlayerPrivatePositionListSnapshotComponent>(componentIds[i], item =>
                {
                    item.PlayerPrivatePositions = chunk;
                });
            }
        }

        /// <summary>
        /// Builds one map entry for subject as seen by owner. The map position is the live position
        /// when the subject is in Appalachia and it is not NaN, else LastAppalachiaPosition, which
        /// may be null.
        /// </summary>
        private PlayerPrivatePositionListSnapshotComponent.PlayerPrivatePosition CreatePlayerPrivatePosition(
            AccountSession owner,
            AccountSession subject)
        {
            Actor subjectActor = subject.ActiveActor;
            PlayerCoreSnapshotComponent coreComponent = subjectActor.GetComponent<PlayerCoreSnapshotComponent>();
            Vector3? mapPosition = subjectActor.LocationId == Appalachia && !TypeHelpers.IsNan(subjectActor.Position) ? subjectActor.Position : subjectActor.LastAppalachiaPosition;

            // AI actors in the quick-play hall use the server-side motion component's cell and
            // cell-space offset converted to world space, when both it and the actor are in
            // Appalachia and the result is not NaN.
            if (subjectActor.IsAI && this.world.WorldType == WorldTypes.QUICKPLAY_HALL &&
                subjectActor.LocationId == Appalachia &&
                subjectActor.GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent is ActorMotionComponent systemMotion &&
                systemMotion.LocationId == Appalachia)
            {
                Vector3 systemServerPos = CellSpaceHelper.ToWorldSpace(systemMotion.Cell, systemMotion.CellSpace);
                if (!TypeHelpers.IsNan(systemServerPos))
                {
                    mapPosition = systemServerPos;
                }
            }

            // Without a map position the entry is marked invalid and hidden with zero coordinates.
            // Wanted is set when the total bounty is above 0, level is at least 1 (1 when the
            // player session is null), and corpse data and rank are always empty.
            bool hasMapPosition = mapPosition.HasValue;

            return new PlayerPrivatePositionListSnapshotComponent.PlayerPrivatePosition
            {
                ID = subjectActor.EntityId,
                PositionValid = hasMapPosition,
                HidePosition = !hasMapPosition,
                NormalizedMapCoords = hasMapPosition ? MapCoordFromPosition(mapPosition.Value) : Vector2.Zero,
                Wanted = BountyManager.TotalBounty(coreComponent) > 0,
                Bounty = (uint)BountyManager.TotalBounty(coreComponent),
                Hostile = owner.ActiveActor.EntityId != subjectActor.EntityId && subjectActor.InCombat(owner.PeerIndex),
                Level = (uint)Math.Max(1, subject.PlayerSession?.Level ?? 1),
                CorpsePositionValid = false,
                NormalizedCorpseMapCoords = Vector2.Zero,
                WorldRank = 0,
            };
        }

        /// <summary>
        /// Maps world X and Y linearly onto 0..1 and clamps outside values. X runs from -208896 to
        /// 208896, so X = 0 gives 0.5. Y runs from 208896 down to -188416, so larger Y gives a
        /// smaller value; Y = 0 gives 208896 / 397312 ≈ 0.526.
        /// </summary>
        private static Vector2 MapCoordFromPosition(Vector3 position)
        {
            const float mapWorldMinX = -208896f;
            const float mapWorldMinY = 208896f;
            const float mapWorldMaxX = 208896f;
            const float mapWorldMaxY = -188416f;

            return new Vector2(
                Math.Clamp((position.X - mapWorldMinX) / (mapWorldMaxX - mapWorldMinX), 0f, 1f),
                Math.Clamp((position.Y - mapWorldMinY) / (mapWorldMaxY - mapWorldMinY), 0f, 1f));
        }

        /// <summary>
        /// Queues the camera-state message for this session only; SendInitialConnect calls it with
        /// false during the join.
        /// </summary>
        public void Sync3rdPersonCameraState(AccountSession session, bool in3rdPerson)
        {
            Logging.Write(LogLevel.Debug, "Syncing 3rd person camera state");
            var message = MessageTransformer.New<Sync3rdPersonCameraStateMsg>(item =>
            {
                item.bIn3rdPersonCamera = in3rdPerson;
            });
            QueueService.Queue(session, message);
        }

        /// <summary>
        /// Only logs the reported load time; nothing is stored or sent back.
        /// </summary>
        public void LoadingScreenTime(AccountSession session, LoadingScreenTimeMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Load screen time for {0}, {1}", session.ActiveActor.EntityId.ToHex(), msg.serverTimeMS);
        }
    }
}
