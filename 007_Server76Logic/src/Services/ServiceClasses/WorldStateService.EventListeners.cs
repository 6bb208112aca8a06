/*
 * Routes the client message and component types this world-state service handles to their handlers
 * by registering lambdas with EventService. Each lambda receives the sending session and the
 * incoming object. Most cast the object to the subscribed type and forward it, or one field of it,
 * to a manager such as Inventories, Combat, WorkshopNetManager, Trade or perkCardHandler, or to a
 * method of this partial class. A few handlers act inline: logout sends a connection-closed notice
 * and then disconnects, and the core snapshot handler updates the active actor and reports
 * wait-state changes. The Babylon match messages get handlers only if BabylonManager is set when
 * registration runs.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using System;
using System.Linq;

namespace Server76.Logic.Services.ServiceClasses
{
	public partial class WorldStateService : ServiceBase
	{
		/// <summary>
		/// Registers handlers with EventService and dispatches nothing itself; each lambda runs
		/// later, when an object of its type arrives for a session. The Babylon group is decided by
		/// BabylonManager at the moment this method runs, so BabylonManager must already be
		/// assigned before the call for those messages to get handlers.
		/// </summary>
		private void SetupEventListeners()
		{
			// Logged at Trace before the first subscription, so trace output marks where
			// registration begins.
			Logging.Write(LogLevel.Trace, "Setting up Msg/Component event listeners");
			// Handles a client's disconnect request inline instead of through a manager. The
			// message body is not read. The closed notice goes out first and the disconnect
			// follows, with 11 and 3 passed as they stand.
			EventService.Subscribe<DisconnectClientRequestMessage>((session, msg) =>
			{
				// This mimics LogoutDisconnectResponse version 0
				session.SendConnectionClosed(11, 3);
				// Disconnect gets false and the reason text "logout"; this is the only handler in
				// this method that calls Disconnect directly.
				session.Disconnect(false, "logout");
			});
			// Most subscriptions below follow this pattern. The type argument selects which
			// incoming objects reach the lambda, and the lambda casts msg back to that same type
			// before forwarding. The cast must name the subscribed type, or dispatch would throw
			// InvalidCastException.
			EventService.Subscribe<PMSModuleMsg>((session, msg) => { PMSModule(session, (PMSModuleMsg)msg); });
			EventService.Subscribe<LoadedModulesMsg>((session, msg) => { LoadedModule(session, (LoadedModulesMsg)msg); });
			// Loading-screen timing is passed whole to PlayerSession, which also receives the
			// archive challenge messages and the camera-state flag below.
			EventService.Subscribe<LoadingScreenTimeMsg>((session, msg) => { PlayerSession.LoadingScreenTime(session, (LoadingScreenTimeMsg)msg); });
			// ResetAFK takes only the session. The message contents are ignored, so its arrival
			// alone triggers the call.
			EventService.Subscribe<ResetPlayerAFKTimerMsg>((session, msg) => { ResetAFK(session); });
			EventService.Subscribe<PlayerActivatedExplosionTimerMsg>((session, msg) => { this.PlayerActivatedExplosion(session, (PlayerActivatedExplosionTimerMsg)msg); });
			EventService.Subscribe<idNetNetworkDiagnostics>((session, msg) => { this.idNetNetworkDiagnostic(session, (idNetNetworkDiagnostics)msg); ; });
			// Handle responses to challenge responses
			EventService.Subscribe<ArchiveValidationChallengeRequestMsg>((session, msg) => {PlayerSession.ArchiveRequest(session, (ArchiveValidationChallengeRequestMsg)msg); });
			// The request and response challenge messages go to two separate PlayerSession
			// methods, and the incoming type alone decides which one runs.
			EventService.Subscribe<ArchiveValidationChallengeResponseMsg>((session, msg) => { PlayerSession.ArchiveResponse(session, (ArchiveValidationChallengeResponseMsg)msg); });
			// Handle request for client to change a stat
			EventService.Subscribe<ModifyStatChallengeMsg>((session, msg) => { ChallengeManager.ModifyStat(session, (ModifyStatChallengeMsg)msg); });
			EventService.Subscribe<RequestBackCreditChallengesMsg>((session, msg) => { ChallengeManager.RequestBackCredit(session, (RequestBackCreditChallengesMsg)msg); });
			// Only the m_command field is forwarded; ConsoleCommand never sees the rest of the
			// message.
			EventService.Subscribe<RequestConsoleCommandMsg>((session, msg) => { ConsoleCommand(session, ((RequestConsoleCommandMsg)msg).m_command); });
			EventService.Subscribe<DebugSetServerConsoleTarget>((session, msg) => {
				// GetService runs on every such message instead of being cached at setup, with the
				// flags true and false passed as they stand. Because of the null-conditional call
				// below, nothing happens when no ChatService is returned.
				var chat = ServiceHost.GetService<ChatService>(true, false);
				// This may or may not be a player's spawned actor.... chat service will figure that out.
				chat?.SetConsoleTarget(session, ((DebugSetServerConsoleTarget)msg).m_TargetID);
			});
			// Passed as a method group instead of a lambda. TogglePerkCardReqs must therefore
			// match the (session, msg) handler signature itself, and it receives msg without the
			// cast the other subscriptions apply.
			EventService.Subscribe<TogglePerkCardReqsMsg>(perkCardHandler.TogglePerkCardReqs);
			// Favorite items have two entry points on Inventories: setting here and clearing a few
			// lines further down.
			EventService.Subscribe<RequestSetFavoriteItemsMsg>((session, msg) => { Inventories.SetFavoriteItem(session, (RequestSetFavoriteItemsMsg)msg); });
			EventService.Subscribe<AvatarChangedMsg>((session, msg) => { AvatarChanged(session, (AvatarChangedMsg)msg); });
			// Only the bIn3rdPersonCamera flag is forwarded, not the message.
			EventService.Subscribe<Sync3rdPersonCameraStateMsg>((session, msg) => { PlayerSession.Sync3rdPersonCameraState(session, ((Sync3rdPersonCameraStateMsg)msg).bIn3rdPersonCamera); });
			EventService.Subscribe<PlayerLobbyMembershipChangedMsg>((session, msg) => { LobbyUpdate(session, (PlayerLobbyMembershipChangedMsg)msg); });
			// The payload is unwrapped from the ScriptRMIMsg field before Script runs; the outer
			// message is not passed on.
			EventService.Subscribe<ScriptRMIMsgToServer>((session, msg) => { this.Script(session, ((ScriptRMIMsgToServer)msg).ScriptRMIMsg); });

			EventService.Subscribe<RequestExitFurnitureDirectOnServerMsg>((session, msg) => { ExitFurniture(session, (RequestExitFurnitureDirectOnServerMsg)msg); });
			EventService.Subscribe<RequestPlaceMapWaypointOnServerMsg>((session, msg) => { PlaceWayPoint(session, (RequestPlaceMapWaypointOnServerMsg)msg); });
			// Bounty placement goes to BountyManager, while the neighbouring furniture and
			// waypoint requests stay in this class.
			EventService.Subscribe<RequestPlaceBountyMsg>((session, msg) => { BountyManager.PlacePlayerBounty(session, (RequestPlaceBountyMsg)msg); });

			EventService.Subscribe<RequestTextReplacementDataMsg>((session, msg) => { RequestTextReplacementDataMsgResponse(session, (RequestTextReplacementDataMsg)msg); });
			EventService.Subscribe<RequestSetTutorialViewedMsg>((session, msg) => { SetTutorialViewed(session, (RequestSetTutorialViewedMsg)msg); });
			EventService.Subscribe<PlayerEmoteUIEventToServer>((session, msg) => { PlayerEmoteUIEvent(session, (PlayerEmoteUIEventToServer)msg); });
			// RequestVATSOpen is spelled the same as both the message type and the handler method.
			// The cast resolves to the type and the call resolves to this class's method.
			EventService.Subscribe<RequestVATSOpen>((session, msg) => { RequestVATSOpen(session, (RequestVATSOpen)msg); });
			EventService.Subscribe<RequestClearFavoriteItemsMsg>((session, msg) => { Inventories.ClearFavoriteItems(session, (RequestClearFavoriteItemsMsg)msg); });
			EventService.Subscribe<RequestHavokImpulses>((session, msg) => { HavokImpulses(session, (RequestHavokImpulses)msg); });
			// ReadBookEvent gets null as its third argument on this client path.
			EventService.Subscribe<ReadBookEventMessage>((session, msg) => { ReadBookEvent(session, (ReadBookEventMessage)msg,null); });

			// Activation has three entry points here: EvaluateActivateRef on ActivateManager,
			// ActivateRef on StateActivators with a literal 0 as its third argument, and
			// RequestButtonPress back on ActivateManager.
			EventService.Subscribe<EvaluatePlayerActivationMsg>((session, msg) => { ActivateManager.EvaluateActivateRef(session, (EvaluatePlayerActivationMsg)msg); });
			EventService.Subscribe<RequestActivateRefMsg>((session, msg) => { StateActivators.ActivateRef(session, (RequestActivateRefMsg)msg, 0); });
			EventService.Subscribe<RequestButtonPressOnServer>((session, msg) => { ActivateManager.RequestButtonPress(session, (RequestButtonPressOnServer)msg); });


			// Both revive handlers pass msg without a cast, so OnReviveHoldStarted and
			// OnReviveCompleted take the object as delivered and read what they need themselves.
			EventService.Subscribe<BabylonRequestReviveTarget>((session, msg) => { this.OnReviveHoldStarted(session, msg); });
			EventService.Subscribe<ReviveTargetMsg>((session, msg) => { this.OnReviveCompleted(session, msg); });
			// Calls AbandonRevive on the session's active actor. When ActiveActor is null, the
			// null-conditional operator skips the call and the message has no effect.
			EventService.Subscribe<ExitReviveMsg>((session, msg) => { session.ActiveActor?.AbandonRevive(); });

			// Workshop, workbench and blueprint messages all route to WorkshopNetManager.
			// WorkbenchNetRequestScrapItemMessage here and WorkshopNetworkScrapItemMessage below
			// are distinct types, and each reaches its own method.
			EventService.Subscribe<WorkbenchNetRequestScrapItemMessage>((session, msg) => { WorkshopNetManager.ScrapItem(session, (WorkbenchNetRequestScrapItemMessage)msg); });
			EventService.Subscribe<WorkshopNetwork_RequestPermissionsForWorkbenchMsg>((session, msg) => { WorkshopNetManager.WorkshopNetwork_RequestPermissionsForWorkbench(session, (WorkshopNetwork_RequestPermissionsForWorkbenchMsg)msg); });
			EventService.Subscribe<WorkshopNetworkRequestRecipeConditionsMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkRequestRecipeConditions(session, (WorkshopNetworkRequestRecipeConditionsMessage)msg); });
			EventService.Subscribe<WorkbenchNetRequestRenameItemMsg>((session, msg) => { WorkshopNetManager.RenameItem(session, (WorkbenchNetRequestRenameItemMsg)msg); });
			EventService.Subscribe<WorkbenchNetRequestCreateConstructibleObjectMessage>((session, msg) => { WorkshopNetManager.CreateConstructible(session, (WorkbenchNetRequestCreateConstructibleObjectMessage)msg); });
			EventService.Subscribe<WorkshopNetworkWorkshopModeMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkWorkshopMode(session, (WorkshopNetworkWorkshopModeMessage)msg); });
			EventService.Subscribe<WorkshopNetworkContestWorkshopMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkContestWorkshop(session, (WorkshopNetworkContestWorkshopMessage)msg); });
			EventService.Subscribe<WorkshopNetworkReserveItemMessageCancel>((session, msg) => { WorkshopNetManager.ReserveItemMessageCancel(session, (WorkshopNetworkReserveItemMessageCancel)msg); });
			// PlaceItem receives a literal true for every client-sent placement message.
			EventService.Subscribe<WorkshopNetworkPlaceItemMessage>((session, msg) => { WorkshopNetManager.PlaceItem(session, (WorkshopNetworkPlaceItemMessage)msg, true); });
			EventService.Subscribe<WorkshopNetworkPlacePackinMessage>((session, msg) => { WorkshopNetManager.PlacePackin(session, (WorkshopNetworkPlacePackinMessage)msg); });
			EventService.Subscribe<WorkshopNetworkReserveItemMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkReserveItem(session, (WorkshopNetworkReserveItemMessage)msg); });
			EventService.Subscribe<RequestToggleTagForSearchMsg>((session, msg) => { WorkshopNetManager.SearchFor(session, (RequestToggleTagForSearchMsg)msg); });
			EventService.Subscribe<WorkshopNetworkEditItemMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkEditItem(session, (WorkshopNetworkEditItemMessage)msg); });
			EventService.Subscribe<WorkshopNetworkScrapItemMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkScrapItem(session, (WorkshopNetworkScrapItemMessage)msg); });
			// StoreItem is called with a literal false on this path.
			EventService.Subscribe<WorkshopNetworkStoreItemMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkStoreItem(session, (WorkshopNetworkStoreItemMessage)msg, false); });
			EventService.Subscribe<WorkshopNetworkNewWireMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkNewWire(session, (WorkshopNetworkNewWireMessage)msg); });
			EventService.Subscribe<WorkshopNetworkReconnectWireMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkReconnectWire(session, (WorkshopNetworkReconnectWireMessage)msg); });
			EventService.Subscribe<WorkshopNetworkReplaceItemMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkReplaceItem(session, (WorkshopNetworkReplaceItemMessage)msg); });
			EventService.Subscribe<WorkshopNetworkLockItemMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkLockItem(session, (WorkshopNetworkLockItemMessage)msg); });
			EventService.Subscribe<WorkshopNetworkEditItemInPlaceMessage>((session, msg) => { WorkshopNetManager.WorkshopNetworkEditItemInPlace(session, (WorkshopNetworkEditItemInPlaceMessage)msg); });
			// Blueprint create, delete and place also go to WorkshopNetManager, one method each.
			EventService.Subscribe<BlueprintsCreateBlueprintMessage>((session, msg) => { WorkshopNetManager.BlueprintsCreateBlueprint(session, (BlueprintsCreateBlueprintMessage)msg); });
			EventService.Subscribe<BlueprintsDeleteBlueprintMessage>((session, msg) => { WorkshopNetManager.BlueprintsDeleteBlueprint(session, (BlueprintsDeleteBlueprintMessage)msg); });
			EventService.Subscribe<BlueprintsPlaceBlueprintMessage>((session, msg) => { WorkshopNetManager.BlueprintsPlaceBlueprint(session, (BlueprintsPlaceBlueprintMessage)msg); });


			// Inventory requests go to Inventories, one method per message type.
			EventService.Subscribe<CommitLoadoutMsg>((session, msg) => { Inventories.CommitLoadout(session, (CommitLoadoutMsg)msg); });
			EventService.Subscribe<RequestPickUpItemMsg>((session, msg) => { Inventories.PickupItem(session, (RequestPickUpItemMsg)msg); });
			EventService.Subscribe<RequestDropItemMsg>((session, msg) => { Inventories.DropItem(session, (RequestDropItemMsg)msg); });
			EventService.Subscribe<RequestTransferItemMsg>((session, msg) => { Inventories.TransferItem(session, (RequestTransferItemMsg)msg); });
			EventService.Subscribe<RequestEquipItemsMsg>((session, msg) => { Inventories.EquipItem(session, (RequestEquipItemsMsg)msg); });
			EventService.Subscribe<RequestUnequipItemsMsg>((session, msg) => { Inventories.UnequipItem(session, (RequestUnequipItemsMsg)msg); });
			// Only the session is forwarded. The commit message's contents are never read, so
			// CommitTransferAndDrops works from the session alone.
			EventService.Subscribe<CommitPendingDropsAndTransfersMsg>((session, msg) => { Inventories.CommitTransferAndDrops(session); });
			EventService.Subscribe<RequestInventorySyncMsg>((session, msg) => { Inventories.RequestInventorySync(session, (RequestInventorySyncMsg)msg); });
			EventService.Subscribe<RequestUseUtilityItemMsg>((session, msg) => { Inventories.UseUtilityItem(session, (RequestUseUtilityItemMsg)msg); });
			EventService.Subscribe<PlayerStorageContainerScrapItemToStorageContainerMsg>((session, msg) => { Inventories.ScrapItemToStorage(session, (PlayerStorageContainerScrapItemToStorageContainerMsg)msg); });
			// The all-items transfer message lands in TransferAllJunkToStorage; the message name
			// and the method name differ, so search by either when tracing this path.
			EventService.Subscribe<PlayerStorageContainerTransferAllItemsToStorageContainerMsg>((session, msg) => { Inventories.TransferAllJunkToStorage(session, (PlayerStorageContainerTransferAllItemsToStorageContainerMsg)msg); });

			// Duel messages are the only Pvp handler registered in this method.
			EventService.Subscribe<ActiveDuelServerMsg>((session, msg) => { Pvp.ActiveDuel(session, (ActiveDuelServerMsg)msg); });

			// Combat has two hit paths: RequestHitEvent goes to HitEvent, and RequestHitsOnActors
			// goes to ProcessActorHitRequest. Client-created projectiles go to Projectiles, while
			// ClientAuthProjectileComponent further down goes to Combat.ProcessProjectile.
			EventService.Subscribe<RequestHitEvent>((session, msg) => { Combat.HitEvent(session, (RequestHitEvent)msg); });
			EventService.Subscribe<RequestDamageDestructibleObject>((session, msg) => { Combat.RequestDamageDestructible(session, (RequestDamageDestructibleObject)msg); });
			EventService.Subscribe<RequestReloadWeapon>((session, msg) => { Combat.RequestReloadWeapon(session, (RequestReloadWeapon)msg); });
			EventService.Subscribe<CreateProjectileMessageClient>((session, msg) => { Projectiles.CreateProjectileFromClient(session, (CreateProjectileMessageClient)msg); });
			EventService.Subscribe<RequestHitsOnActors>((session, msg) => { Combat.ProcessActorHitRequest(session, (RequestHitsOnActors)msg); });

			// Container interaction goes to Inventories like the inventory handlers above, though
			// it is registered after the combat group.
			EventService.Subscribe<ContainerInteractionMsg>((session, msg) => { Inventories.ContainerInteraction(session, (ContainerInteractionMsg)msg); });
			EventService.Subscribe<FastTravelRequestFastTravelToMapMarkerMsg>((session, msg) => { FastTravelManager.FastTravel(session, (FastTravelRequestFastTravelToMapMarkerMsg)msg); });
			// Cancelling passes only the session; the cancel message's contents are not read.
			EventService.Subscribe<FastTravelRequestCancelPendingFastTravelMsg>((session, msg) => { FastTravelManager.CancelFastTravel(session); });
			EventService.Subscribe<TransportingClientStateMsg>((session, msg) => { FastTravelManager.TransportingClientStateMsg(session, (TransportingClientStateMsg)msg); });
			EventService.Subscribe<TransportingRequestResurrectFromServerMsg>((session, msg) => { FastTravelManager.Transporting_RequestResurrectFromServerMsgResponse(session, (TransportingRequestResurrectFromServerMsg)msg); });
			// Camp creation and quick camp placement route to WorkshopNetManager. On the next
			// line, RequestPlaceQuickCamp gets a literal false.
			EventService.Subscribe<RequestCreateCampOnServerMsg>((session, msg) => { WorkshopNetManager.RequestCamp(session, (RequestCreateCampOnServerMsg)msg); });
			EventService.Subscribe<RequestPlaceQuickCampMsg>((session, msg) => { WorkshopNetManager.RequestPlaceQuickCamp(session, (RequestPlaceQuickCampMsg)msg, false); });



			// This targeting-map completion goes to NukeZones. The Babylon variant,
			// OnBabylonTargetingMapDoneMsg, is a separate type handled by BabylonManager.Match.
			EventService.Subscribe<OnTargetingMapDoneMsg>((session, msg) => { NukeZones.TargetingDone(session, (OnTargetingMapDoneMsg)msg); });
			EventService.Subscribe<CharacterNameChangeMsg>((session, msg) => { CharacterNameChange(session, (CharacterNameChangeMsg)msg); });
			EventService.Subscribe<ChargenMessage>((session, msg) => { CharGenMessageHandler(session, (ChargenMessage)msg); });
			// Pipboy requests go to PipBoyController. The Request types are passed to methods
			// named with a Response suffix, and those methods take the request message.
			EventService.Subscribe<EnablePlayerPipboyRequest>((session, msg) => { PipBoyController.EnablePlayerPipboyResponse(session, (EnablePlayerPipboyRequest)msg); });
			EventService.Subscribe<TunePipboyReceiverRequest>((session, msg) => { PipBoyController.TunePipboyReceiverResponse(session, (TunePipboyReceiverRequest)msg); });
			EventService.Subscribe<UpdatePipboyActivityMsg>((session, msg) => { PipBoyController.UpdatePipboyActivityMsg(session, (UpdatePipboyActivityMsg)msg); });
			EventService.Subscribe<RequestShowPipboyLightFromServerMsg>((session, msg) => { PipBoyController.RequestShowPipboyLight(session, (RequestShowPipboyLightFromServerMsg)msg); });
			// Power armor messages go to PowerArmor, and OpenPowerArmorChassis receives a literal
			// true on this path.
			EventService.Subscribe<PowerArmorEntryExitComplete>((session, msg) => { PowerArmor.PlayerEnteredPowerArmor(session, (PowerArmorEntryExitComplete)msg); });
			EventService.Subscribe<PowerArmorRequestBatteryTransfer>((session, msg) => { PowerArmor.PowerArmorBatteryTransfer(session, (PowerArmorRequestBatteryTransfer)msg); });
			EventService.Subscribe<PowerArmorRequestExitOnServer>((session, msg) => { PowerArmor.PowerArmorExit(session, (PowerArmorRequestExitOnServer)msg); });
			EventService.Subscribe<RequestOpenPowerArmorChassis>((session, msg) => { PowerArmor.OpenPowerArmorChassis(session, (RequestOpenPowerArmorChassis)msg, true); });
			EventService.Subscribe<RequestUsePowerArmorBeacon>((session, msg) => { PowerArmor.UsePowerArmorBeacon(session, (RequestUsePowerArmorBeacon)msg); });
			EventService.Subscribe<RequestPowerArmorModMenuEquipState>((session, msg) => { PowerArmor.PowerArmorModMenuEquipState(session, (RequestPowerArmorModMenuEquipState)msg); });


			// Terminal messages and the hacking bonus guess go to TerminalNetManager. The hacking
			// word guess is registered later, beside the lockpicking handlers, but also goes to
			// TerminalNetManager.
			EventService.Subscribe<TerminalNetNotifyTerminalCloseMessage>((session, msg) => { TerminalNetManager.CloseTerminal(session, (TerminalNetNotifyTerminalCloseMessage)msg); });
			EventService.Subscribe<TerminalNetRequestServerEvalMessage>((session, msg) => { TerminalNetManager.TerminalNetRequestServerEval(session, (TerminalNetRequestServerEvalMessage)msg); });
			EventService.Subscribe<TerminalNetRequestServerResultsAction>((session, msg) => { TerminalNetManager.TerminalNetRequestServerResults(session, (TerminalNetRequestServerResultsAction)msg); });
			EventService.Subscribe<TerminalNetRequestTakePreloadedHolotapeMessage>((session, msg) => { TerminalNetManager.TerminalNetRequestTakePreloadedHolotape(session, (TerminalNetRequestTakePreloadedHolotapeMessage)msg); });
			EventService.Subscribe<HackingGameNetBonusGuessMessage>((session, msg) => { TerminalNetManager.HackingGameNetBonusGuess(session, (HackingGameNetBonusGuessMessage)msg); });
			// Keycode entry and holotape play or stop stay in this class instead of a manager.
			EventService.Subscribe<PlayerEnteredKeycodeMsg>((session, msg) => { PlayerEnteredKeycode(session, (PlayerEnteredKeycodeMsg)msg); });
			EventService.Subscribe<DialogueNetworkRMPlayStopHolotapeMessage>((session, msg) => { DialogueNetworkRMPlayStopHolotape(session, (DialogueNetworkRMPlayStopHolotapeMessage)msg); });


			// Quest actions go to QuestManager. Auto-tracking, starting daily content and
			// returning from a daily op are handled by this class.
			EventService.Subscribe<ClientQuestActionRequestMsg>((session, msg) => { QuestManager.ClientQuestActionRequest(session, (ClientQuestActionRequestMsg)msg); });
			EventService.Subscribe<PlayerQuestAutoTrackMsg>((session, msg) => { PlayerQuestTrack(session, (PlayerQuestAutoTrackMsg)msg); });
			EventService.Subscribe<RequestStartDailyContentMsg>((session, msg) => { RequestStartDailyContent(session, (RequestStartDailyContentMsg)msg); });
			EventService.Subscribe<RequestReturnToPreviousLocationFromDailyOp>((session, msg) => { ReturnToPreviousLocationFromDailyOp(session, (RequestReturnToPreviousLocationFromDailyOp)msg); });
			// Instanced load doors go to ActivateManager, alongside the activation entry points
			// above.
			EventService.Subscribe<RequestActivateInstancedLoadDoorMsg>((session, msg) => { ActivateManager.RequestActivateInstancedLoadDoor(session, (RequestActivateInstancedLoadDoorMsg)msg); });

			// Perk card requests go to perkCardHandler, which also received the method-group
			// subscription above and handles the SPECIAL messages below.
			EventService.Subscribe<RequestPerkCardChangesMsg>((session, msg) => { perkCardHandler.RequestPerkCardChanges(session, (RequestPerkCardChangesMsg)msg); });
			EventService.Subscribe<RequestSharePerkCardMsg>((session, msg) => { perkCardHandler.RequestSharePerkCard(session, (RequestSharePerkCardMsg)msg); });
			EventService.Subscribe<RequestPerkCardRewardMsg>((session, msg) => { perkCardHandler.RequestPerkCardRewards(session, (RequestPerkCardRewardMsg)msg); });
			EventService.Subscribe<ForceGetPerkCardChangesFromServerMsg>((session, msg) => { perkCardHandler.ForceGetPerkCardChangesFromServer(session, (ForceGetPerkCardChangesFromServerMsg)msg); });
			EventService.Subscribe<RequestOpenPerkCardPackMsg>((session, msg) => { perkCardHandler.RequestOpenPerkCardPack(session, (RequestOpenPerkCardPackMsg)msg); });
			EventService.Subscribe<LegendaryPerkCardRequest>((session, msg) => { perkCardHandler.RequestLegendaryPerkCard(session, (LegendaryPerkCardRequest)msg); });
			// this.RequestPlaySoundForNearbyPlayersMsg names the method of this class; the cast
			// beside it names the message type with the same spelling.
			EventService.Subscribe<RequestPlaySoundForNearbyPlayersMsg>((session, msg) => { this.RequestPlaySoundForNearbyPlayersMsg(session, (RequestPlaySoundForNearbyPlayersMsg)msg); });

			// Process Component messages
			EventService.Subscribe<ClientRealtimeMetricsComponent>((session, comp) => { this.ClientRealtimeMetrics(session, (ClientRealtimeMetricsComponent)comp); });
			// Behavior and motion components are handled by methods of this class, while
			// projectile components go to Combat.
			EventService.Subscribe<ClientAuthBehaviorComponent>((session, comp) => { this.ProcessBehavior(session, (ClientAuthBehaviorComponent)comp); });
			EventService.Subscribe<ClientAuthPlayerMotionComponent>((session, comp) => { this.ProcessMotion(session, (ClientAuthPlayerMotionComponent)comp); });
			EventService.Subscribe<ClientAuthProjectileComponent>((session, comp) => { Combat.ProcessProjectile(session, (ClientAuthProjectileComponent)comp); });
			// Plain message subscriptions resume here even though they follow the component
			// comment: companion name, SPECIAL respec and level-up, camera fire, and dialogue.
			EventService.Subscribe<RequestCompanionNameMsg>((session, msg) => { CompanionName(session, (RequestCompanionNameMsg)msg); });
			// Both SPECIAL requests also go to perkCardHandler.
			EventService.Subscribe<RequestSPECIALPointRespec>((session, msg) => { perkCardHandler.SpecialRespec(session, (RequestSPECIALPointRespec)msg); });
			EventService.Subscribe<RequestSPECIALLevelUp>((session, msg) => { perkCardHandler.SPECIALLevelUp(session, (RequestSPECIALLevelUp)msg); });
			EventService.Subscribe<CameraWeaponFireMsg>((session, msg) => { CameraMsg(session, (CameraWeaponFireMsg)msg); });
			// Dialogue exit, choice and skip each go to DialogueManager, while holotape play and
			// stop, registered earlier, stay in this class.
			EventService.Subscribe<DialogueNetworkRM_RequestExitPlayerDialogueScene>((session, msg) => { DialogueManager.ExitDialogue(session, (DialogueNetworkRM_RequestExitPlayerDialogueScene)msg); });
			EventService.Subscribe<DialogueNetworkRM_SendPlayerDialogueChoiceMessage>((session, msg) => { DialogueManager.ChooseDialogue(session, (DialogueNetworkRM_SendPlayerDialogueChoiceMessage)msg); });
			EventService.Subscribe<DialogueNetworkRM_PlayerRequestDialogueSkip>((session, msg) => { DialogueManager.SkipDialogue(session, (DialogueNetworkRM_PlayerRequestDialogueSkip)msg); });

			// Applies the client's core snapshot to the session's active actor. ApplyCoreSnapshot
			// returns a flag, and only a true result leads to a PlayerSession notification. On
			// true, LoadingScreenWaitStateChanged gets LoadingScreenWaitState read after the
			// apply, so it sees the value the snapshot left. On false, no notification is sent and
			// only the log line runs.
			EventService.Subscribe<ClientPlayerCoreSnapshotComponent>((session, comp) => {
				var state = session.ActiveActor.LoadingScreenWaitState;
				if (session.ActiveActor.ApplyCoreSnapshot((ClientPlayerCoreSnapshotComponent)comp))
				{
					PlayerSession.LoadingScreenWaitStateChanged(session, session.ActiveActor.LoadingScreenWaitState);
				}
				// Logged at Debug for every snapshot, whether or not the notification ran, with
				// the current wait state and TransportState.
				Logging.Write(LogLevel.Debug, "ClientPlayerCore WaitState: {0} {1}", session.ActiveActor.LoadingScreenWaitState, session.ActiveActor.TransportState);
			});

			// Connection is subscribed through SubscribeClientConnect, not Subscribe<T>, and its
			// handler receives only the session because there is no message payload.
			EventService.SubscribeClientConnect((session) => { PlayerSession.ClientConnected(session); });

			// The null check runs once, at registration. If BabylonManager is null at that point,
			// this method registers no handler for these types. Each lambda reads
			// BabylonManager.Match when a message arrives, not when it is subscribed.
			if (BabylonManager != null)
			{
				EventService.Subscribe<QuickPlayPlayerViewDataComponent>((session, msg) => { BabylonManager.Match.QuickPlayPlayerViewData(session, (QuickPlayPlayerViewDataComponent)msg); });
				EventService.Subscribe<QuickPlayMapVotingCastVoteMsg>((session, msg) => { BabylonManager.Match.MapVote(session, (QuickPlayMapVotingCastVoteMsg)msg); });
				EventService.Subscribe<RequestOpenBabylonPerkCardPackMsg>((session, msg) => { BabylonManager.Match.RequestPerkCardPack(session, (RequestOpenBabylonPerkCardPackMsg)msg); });
				EventService.Subscribe<QuickPlaySetSpawnPointMsg>((session, msg) => { BabylonManager.Match.SetBabylonSpawnPoint(session, (QuickPlaySetSpawnPointMsg)msg); });
				EventService.Subscribe<OnBabylonTargetingMapDoneMsg>((session, msg) => { BabylonManager.Match.BriefcaseNukeTargetingDone(session, (OnBabylonTargetingMapDoneMsg)msg); });
				EventService.Subscribe<RequestSetBabylonTutorialViewedMsg>((session, msg) => { BabylonManager.Match.RequestSetBabylonTutorialViewed(session, (RequestSetBabylonTutorialViewedMsg)msg); });
				// Both spectator requests call RequestSpectatorTarget. The next-target message
				// forwards its Reverse flag, and the new-target message always passes false.
				EventService.Subscribe<RequestNextSpectatorTargetMsg>((session, msg) => { BabylonManager.Match.RequestSpectatorTarget(session, ((RequestNextSpectatorTargetMsg)msg).Reverse); });
				EventService.Subscribe<RequestNewSpectatorTargetMsg>((session, msg) => { BabylonManager.Match.RequestSpectatorTarget(session, false); });
				// Exit goes to this class's ExitNuclearWinter instead of Match, unlike the rest of
				// the block.
				EventService.Subscribe<RequestQuickplayExitMsg>((session, msg) => { this.ExitNuclearWinter(session, (RequestQuickplayExitMsg)msg); });
				EventService.Subscribe<RequestBabylonRedeemCardMsg>((session, msg) => { BabylonManager.Match.RequestBabylonRedeemCard(session, (RequestBabylonRedeemCardMsg)msg); });
				EventService.Subscribe<PlayerSendBabylonLoadoutToServer>((session, msg) => { BabylonManager.Match.SendBabylonLoadoutToServer(session, (PlayerSendBabylonLoadoutToServer)msg); });
			}

			// Sits after the Babylon block, so it runs whether or not BabylonManager is set, and
			// before the trade subscriptions.
			SubscribeProgressSaves();

			// Player-to-player trading messages go to Trade, one method per request kind, each
			// taking the cast message.
			EventService.Subscribe<SecureTradingRequestPlayerTradeBegin>((session, msg) => { Trade.RequestBegin(session, (SecureTradingRequestPlayerTradeBegin)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeEnd>((session, msg) => { Trade.RequestEnd(session, (SecureTradingRequestPlayerTradeEnd)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeCreateOffer>((session, msg) => { Trade.RequestCreateOffer(session, (SecureTradingRequestPlayerTradeCreateOffer)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeDeleteOffer>((session, msg) => { Trade.RequestDeleteOffer(session, (SecureTradingRequestPlayerTradeDeleteOffer)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeAcceptOffer>((session, msg) => { Trade.RequestAcceptOffer(session, (SecureTradingRequestPlayerTradeAcceptOffer)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeRejectOffer>((session, msg) => { Trade.RequestRejectOffer(session, (SecureTradingRequestPlayerTradeRejectOffer)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeRequestItem>((session, msg) => { Trade.RequestItem(session, (SecureTradingRequestPlayerTradeRequestItem)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeCancelRequestItem>((session, msg) => { Trade.RequestCancelRequestItem(session, (SecureTradingRequestPlayerTradeCancelRequestItem)msg); });
			EventService.Subscribe<SecureTradingRequestPlayerTradeSyncOffers>((session, msg) => { Trade.RequestSyncOffers(session, (SecureTradingRequestPlayerTradeSyncOffers)msg); });

			// Camp vending uses the SecureTrading message family but routes to WorkshopNetManager
			// instead of Trade.
			EventService.Subscribe<SecureTradingCampVendingRequestPlayerVendingBegin>((session, msg) => { WorkshopNetManager.CampVendingPlayerVendingBegin(session, (SecureTradingCampVendingRequestPlayerVendingBegin)msg); });
			EventService.Subscribe<SecureTradingCampVendingRequestCampVendingMachineInventory>((session, msg) => { WorkshopNetManager.GetSecureTradingCampVendingRequestCampVendingMachineInventory(session, (SecureTradingCampVendingRequestCampVendingMachineInventory)msg); });
			EventService.Subscribe<SecureTradingCampVendingRequestPlayerVendingEnd>((session, msg) => { WorkshopNetManager.CampVendingRequestPlayerVendingEnd(session, (SecureTradingCampVendingRequestPlayerVendingEnd)msg); });
			EventService.Subscribe<SecureTradingCampVendingRequestPlayerVendingCreateOffer>((session, msg) => { WorkshopNetManager.CampVendingRequestPlayerVendingCreateOffer(session, (SecureTradingCampVendingRequestPlayerVendingCreateOffer)msg); });
			EventService.Subscribe<SecureTradingCampVendingRequestPlayerVendingRemoveOffer>((session, msg) => { WorkshopNetManager.CampVendingRequestPlayerVendingRemoveOffer(session, (SecureTradingCampVendingRequestPlayerVendingRemoveOffer)msg); });
			EventService.Subscribe<SecureTradingCampVendingRequestPlayerVendingAcceptOffer>((session, msg) => { WorkshopNetManager.CampVendingRequestPlayerVendingAcceptOffer(session, (SecureTradingCampVendingRequestPlayerVendingAcceptOffer)msg); });

			// Decorating requests also go to WorkshopNetManager, while player status stays in this
			// class.
			EventService.Subscribe<PlayerDecoratingRequestDisplayDecorateItemInSlot>((session, msg) => { WorkshopNetManager.PlayerDecoratingRequestDisplayDecorateItem(session, (PlayerDecoratingRequestDisplayDecorateItemInSlot)msg); });
			EventService.Subscribe<PlayerDecoratingRequestRemoveDecorateItem>((session, msg) => { WorkshopNetManager.PlayerDecoratingRequestRemoveDecorateItems(session, (PlayerDecoratingRequestRemoveDecorateItem)msg); });
			EventService.Subscribe<PlayerStatusMsg>((session, msg) => { this.ProcessPlayerStatus(session, (PlayerStatusMsg)msg); });

			// Lockpicking start, success and breakage, along with unlocking with a key, are
			// handled by methods of this class.
			EventService.Subscribe<PlayerPickedLockMsg>((session, msg) => { this.PlayerPickedLock(session, (PlayerPickedLockMsg)msg); });
			EventService.Subscribe<PlayerUnlockedWithKeyMsg>((session, msg) => { this.PlayerUnlockedWithKey(session, (PlayerUnlockedWithKeyMsg)msg); });
			EventService.Subscribe<PlayerStartPickingLockMsg>((session, msg) => { this.PlayerStartPickingLock(session, (PlayerStartPickingLockMsg)msg); });
			EventService.Subscribe<BreakLockpickMsg>((session, msg) => { this.BreakLockpick(session, (BreakLockpickMsg)msg); });
			EventService.Subscribe<HackingGameNetWordGuessMessage>((session, msg) => { TerminalNetManager.HackingGameNetWordGuess(session, (HackingGameNetWordGuessMessage)msg); });
			// Entitlement refresh and friendship link setup are handled here. Lobby leader changes
			// go to TeamManager, while the lobby membership changes registered near the top go to
			// LobbyUpdate in this class.
			EventService.Subscribe<RefreshEntitlementMappingsMsg>((session, msg) => { this.RefreshATXEntitlements(session, (RefreshEntitlementMappingsMsg)msg); });
			EventService.Subscribe<SetupFriendshipLinksMsg>((session, msg) => { this.SetupFriendshipLinks(session, (SetupFriendshipLinksMsg)msg); });
			EventService.Subscribe<UpdateLobbyLeaderMsg>((session, msg) => { TeamManager.UpdateLobbyLeader(session, (UpdateLobbyLeaderMsg)msg); });


		}
	}
}
