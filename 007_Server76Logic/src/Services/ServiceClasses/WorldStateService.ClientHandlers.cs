using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Services.ServiceClasses
{
    /// <summary>
    /// Handlers for client messages that touch only the player and the world's own state.
    /// </summary>
    public partial class WorldStateService
    {
        /// <summary>The objective update kinds and states a public quest sends with SetObjectiveBatch.</summary>
        public enum PublicQuestStateUpdateType : short
        {
            Display = 1,
            DisplayComplete = 3,
            Enable = 4,
        }

        /// <summary>Names longer than this, or with nothing but blanks, are refused.</summary>
        private const int MaxCharacterNameLength = 32;
        private const uint NameAccepted = 0, NameTaken = 1, NameInvalid = 2;
        /// <summary>A waypoint placed within this many map units of the current one removes it.</summary>
        private const float WaypointToggleDistance = 0.01f;
        private const float EmoteRange = 4096f;

        private readonly ConcurrentDictionary<uint, Vector2> mapWaypoints = new();

        private void PMSModule(AccountSession session, PMSModuleMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Client {0} module {1} '{2}' type {3}", session.ActiveActor?.EntityId.ToHex(), msg.m_id, msg.module_name, msg.module_pmstype);
        }

        private void LoadedModule(AccountSession session, LoadedModulesMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Client {0} reports {1} loaded module(s), version {2}, signature status {3}",
                session.ActiveActor?.EntityId.ToHex(), msg.ModuleCount, msg.Version,
                string.Join(",", msg.Modules.Select(module => module.SignatureStatus)));
        }

        /// <summary>The client says its player is still there; the idle watchdog starts over.</summary>
        private void ResetAFK(AccountSession session)
        {
            session.MarkIncomingActivity();
        }

        private void AvatarChanged(AccountSession session, AvatarChangedMsg msg)
        {
            session.SetAvatar(msg.AvatarIndex);
        }

        /// <summary>
        /// The player's lobby changed: leaving drops the player from their team, joining puts them
        /// in the lobby's team, which is made when it doesn't exist yet.
        /// </summary>
        private void LobbyUpdate(AccountSession session, PlayerLobbyMembershipChangedMsg msg)
        {
            var actor = session.ActiveActor;
            if (actor == null)
                return;

            if (msg.LobbyId <= 0)
            {
                TeamManager.RemovePlayer(actor.EntityId);
                session.SetLobby(0);
                return;
            }

            uint lobby = (uint)msg.LobbyId;
            if (TeamManager.TeamEntries.ContainsKey(lobby))
                TeamManager.JoinTeam(lobby, actor.EntityId);
            else
                TeamManager.CreateTeam(lobby, actor.EntityId, new List<uint> { actor.EntityId }, msg.PlayerTeamType);
        }

        /// <summary>
        /// A script call from the client: quests claim it first, otherwise it goes to the
        /// object's own script as an event named after the function.
        /// </summary>
        private void Script(AccountSession session, ScriptRMIMsg rmi)
        {
            if (rmi == null)
                return;
            if (QuestManager.TryQuestScriptRMI(session, rmi.m_scriptName, rmi.m_functionName, rmi.m_entityId))
                return;
            if (ObjectManager[rmi.m_entityId] is { } target &&
                PapyrusObjects.BindAndSend(target, rmi.m_scriptName, rmi.m_functionName, session.ActiveActor))
                return;
            Logging.Write(LogLevel.Debug, "Script RMI {0}.{1} on {2} not handled", rmi.m_scriptName, rmi.m_functionName, rmi.m_entityId.ToHex());
        }

        private void ExitFurniture(AccountSession session, RequestExitFurnitureDirectOnServerMsg msg)
        {
            session.ActiveActor?.ExitFurniture();
        }

        /// <summary>
        /// Places the player's map waypoint, or removes it when placed again on the same spot.
        /// </summary>
        private void PlaceWayPoint(AccountSession session, RequestPlaceMapWaypointOnServerMsg msg)
        {
            var actor = session.ActiveActor;
            if (actor == null)
            {
                QueueService.Queue(session, MessageTransformer.New<PlaceMapWaypointResultMsg>(item => item.PlaceWaypointResult = PlaceWaypointResult.WaypointRequestFailed));
                return;
            }

            bool removed = mapWaypoints.TryGetValue(actor.EntityId, out var current) && Vector2.Distance(current, msg.m_mapPosition) <= WaypointToggleDistance;
            if (removed)
                mapWaypoints.TryRemove(actor.EntityId, out _);
            else
                mapWaypoints[actor.EntityId] = msg.m_mapPosition;

            QueueService.Queue(session, MessageTransformer.New<PlaceMapWaypointResultMsg>(item =>
                item.PlaceWaypointResult = removed ? PlaceWaypointResult.WaypointRemoved : PlaceWaypointResult.WaypointPlaced));
        }

        /// <summary>
        /// Sends the text tokens of the terminals and stations the client asks about.
        /// </summary>
        private void RequestTextReplacementDataMsgResponse(AccountSession session, RequestTextReplacementDataMsg msg)
        {
            var extras = new List<LargeDataTextReplacement.TextReplacementData>();
            foreach (var request in msg.Requests)
            {
                if (!TerminalNetManager.TryGetTextReplacement(request.EntityId, out var forms, out var values, out uint sequence) &&
                    !DangerRoom.TryGetTextReplacement(request.EntityId, out forms, out values, out sequence))
                    continue;

                extras.Add(new LargeDataTextReplacement.TextReplacementData
                {
                    EntityID = request.EntityId,
                    ServerHandle = request.ServerHandleId,
                    TextFormSize = (uint)forms.Count,
                    TextForms = forms,
                    TextValueSize = (uint)values.Count,
                    TextValues = values,
                    PlayerTextForms = new(),
                    PlayerTextValues = new(),
                    SequenceNumber = sequence,
                });
            }

            if (extras.Count == 0)
                return;
            QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = Data.Snapshots.Structs.LargeDataTransferTypes.Text_Replacement;
                item.DataStream = new LargeDataTextReplacement { numExtras = (uint)extras.Count, Extras = extras };
            }));
        }

        private void SetTutorialViewed(AccountSession session, RequestSetTutorialViewedMsg msg)
        {
            session.ActiveActor?.SetTutorialFlag(msg.TutorialIndex);
        }

        private void PlayerEmoteUIEvent(AccountSession session, PlayerEmoteUIEventToServer msg)
        {
            if (session.ActiveActor != null)
                PlayEmote(session.ActiveActor, msg.EmoteFormID, msg.EmoteMod);
        }

        /// <summary>
        /// The actor plays the emote, and the players around it are told so their emote UI shows
        /// it.
        /// </summary>
        public void PlayEmote(Actor actor, uint emoteFormId, byte emoteMod = 0, bool ignoreDuration = true)
        {
            if (actor == null || emoteFormId == 0)
                return;

            ServerSendEmoteUIEvent(actor, emoteFormId, emoteMod, ignoreDuration);
            QueueAllInRange(actor.Position, EmoteRange, MessageTransformer.New<PlayerEmoteUIEventToClient>(item =>
            {
                item.EmotePlayerID = actor.EntityId;
                item.EmoteFormID = emoteFormId;
                item.EmoteMod = emoteMod;
                item.IgnoreDuration = ignoreDuration;
            }));
        }

        /// <summary>
        /// Physics pushes the client applied: the struck objects get their hit event, and the
        /// other players in the location get the same pushes.
        /// </summary>
        private void HavokImpulses(AccountSession session, RequestHavokImpulses msg)
        {
            var actor = session.ActiveActor;
            if (actor == null || msg.Items == null)
                return;

            foreach (var hit in msg.Items)
            {
                if (ObjectManager[hit.targetId] is { } target)
                {
                    target.IsHavokItem = true;
                    target.TriggerOnObjectHit(actor);
                }
            }

            foreach (var peer in ActorManager.GetPeers())
                if (peer != session && peer.ActiveActor?.LocationId == actor.LocationId)
                    QueueService.Queue(peer, msg);
        }

        /// <summary>
        /// Renames the player's character when the name is valid and no other character has it.
        /// </summary>
        private void CharacterNameChange(AccountSession session, CharacterNameChangeMsg msg)
        {
            var name = (msg.Payload as CharacterNameChangeMsg.RequestPayload)?.RequestedName?.Trim();
            uint response;
            if (string.IsNullOrEmpty(name) || name.Length > MaxCharacterNameLength || session.PlayerSession == null)
                response = NameInvalid;
            else if (PlayerData.Exists<PlayerSession>(player => player.Name == name && player.Id != session.PlayerSession.Id))
                response = NameTaken;
            else
            {
                session.PlayerSession.Name = name;
                PlayerData.Update(session.PlayerSession);
                response = NameAccepted;
            }

            QueueService.Queue(session, MessageTransformer.New<CharacterNameChangeMsg>(item =>
            {
                item.Header = 1;
                item.Payload = new CharacterNameChangeMsg.ResponsePayload { ServerResponse = response };
            }));
        }

        /// <summary>
        /// The look the player chose in character creation: kept, shown to the players around,
        /// and saved.
        /// </summary>
        private void CharGenMessageHandler(AccountSession session, ChargenMessage msg)
        {
            var actor = session.ActiveActor;
            if (actor == null || msg.CharacterCustomizationData == null)
                return;

            actor.CharGen = msg.CharacterCustomizationData;
            QueueAllInRange(actor.Position, EmoteRange, actor.GetCharacterCustomize());
            RequestPlayerSave(actor, "character creation");
        }

        /// <summary>
        /// Checks a code typed into a keypad against the code generated for it. A right code
        /// tells the quests and opens what the keypad is linked to.
        /// </summary>
        private void PlayerEnteredKeycode(AccountSession session, PlayerEnteredKeycodeMsg msg)
        {
            var actor = session.ActiveActor;
            uint original = CellManager.TryResolveInstancedForm(msg.KeypadID, out uint originalId) ? originalId : 0;
            bool correct = actor != null && TerminalNetManager.TryGetGeneratedKeypadCode(msg.KeypadID, original, out uint code) && code == msg.EnteredCode;

            QueueService.Queue(session, MessageTransformer.New<KeycodeEvaluatedMsg>(item =>
            {
                item.KeypadID = msg.KeypadID;
                item.Correct = correct;
            }));
            if (!correct)
                return;

            StoryTellers.NotifyKeypadSuccess(actor, msg.KeypadID);
            foreach (uint linked in DataService.Get<REFR>(original != 0 ? original : msg.KeypadID)?.Linkedreferences?.Values ?? Enumerable.Empty<uint>())
            {
                if (ObjectManager[linked] is not { } target)
                    continue;
                target.CanActivate = true;
                StateActivators.ActivateRef(session, new RequestActivateRefMsg { targetObjectEID = linked, forceActivation = true, choiceIndex = 0xFF }, msg.KeypadID);
            }
        }

        /// <summary>Which quest kinds the player has the client track automatically.</summary>
        private void PlayerQuestTrack(AccountSession session, PlayerQuestAutoTrackMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Player {0} auto-tracks main {1}, side {2}, misc {3}, event {4}, other {5}",
                session.ActiveActor?.EntityId.ToHex(), msg.MainQuests, msg.SideQuests, msg.MiscQuests, msg.EventQuests, msg.OtherQuests);
        }

        private void ProcessBehavior(AccountSession session, ClientAuthBehaviorComponent component)
        {
            session.ActiveActor?.ApplyBehavior(component);
        }

        private void ProcessMotion(AccountSession session, ClientAuthPlayerMotionComponent component)
        {
            if (session.ActiveActor?.ApplyMotion(component) == true)
                session.MarkClientMotionReceived();
        }
    }
}
