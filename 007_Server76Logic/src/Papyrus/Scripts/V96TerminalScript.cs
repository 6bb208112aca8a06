/*
 * Serves the V96 vault terminals by answering actor-value and text-token queries for their screens
 * and by reacting to menu selections. While a V96 side quest is running, queries go to that
 * quest's controller and to the mission bound to the terminal. When none is running, a static door
 * flag and default values are used. Menu items the controller owns are left to it. The vault-door
 * item opens the exterior door, and the emergency subterminal sets the difficulty, starts the
 * raid-scene quest, opens the bulkhead and, on first activation, queues the briefing scene.
 */
using System;
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    public class V96TerminalScript : ScriptBase
    {
        /// <summary>
        /// Base form IDs of subterminals, compared with terminalBaseId in OnMenuItemRun.
        /// </summary>
        private const uint VaultDoorControlSubterminal = 0x3FECD5;
        private const uint OpenVaultDoorMenuItem = 1;
        private const uint EmergencyActivateSubterminal = 0x429A9A;
        private const uint GearRoomBulkheadDoorFormId = 0x54ABF9;
        private const uint V96MissionQuestFormId = 0x53E885;
        private const uint V96DifficultyModeAvif = 0x427843;
        private const uint V96MissionBriefingSceneFormId = 0x540305;
        private const uint V96MissionPersonalQuestFormId = 0x53E891;
        /// <summary>
        /// Static, so one value is shared by all instances; OpenVaultDoor sets it and nothing here
        /// clears it, and it is read only when no V96 controller is running.
        /// </summary>
        private static bool vaultDoorOpen;
        /// <summary>
        /// Actor values that TerminalActorValue answers itself instead of forwarding to the
        /// mission.
        /// </summary>
        private const uint AvCurrentMission = 0x403036;
        private const uint AvV96_1MissionStatus = 0x544759;

        public V96TerminalScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// The running V96 side quest, or null when none is active.
        /// </summary>
        private QuestsContainer.V96 Controller =>
            worldStateService.QuestManager?.ActiveEventQuests
                .TryGetValue(FormIndexLists.Quests.V96_1_Mission_Quest, out var q) == true &&
            q is QuestsContainer.V96 v96 && q.IsRunning
                ? v96 : null;
        /// <summary>
        /// Returns null when no V96 quest is running; otherwise it answers from the controller or
        /// from the mission bound to this terminal.
        /// </summary>
        public override float? TerminalActorValue(World.Classes.TesObject terminalRef, uint actorValue)
        {
            var controller = Controller;
            if (controller == null)
                return null;

            if (actorValue == AvCurrentMission)
                return controller.TerminalCurrentMission(terminalRef);

            var mission = controller.MissionForTerminal(terminalRef) as QuestsContainer.V96_1;
            // Status mapping: no V96_1 mission for this terminal gives 0, a mission not yet ended
            // gives 2, ended and succeeded gives 3, ended and failed gives 4.
            if (actorValue == AvV96_1MissionStatus)
                return mission == null ? 0f : !mission.Ended ? 2f : mission.Succeeded ? 3f : 4f;

            // Every other actor value goes to the mission, giving null if the terminal has no
            // V96_1 mission.
            return mission?.TerminalValue(actorValue);
        }

        public override void OnMenuItemRun(NetworkHandling.AccountSession session, World.Classes.TesObject terminalRef, uint menuItemId, uint terminalBaseId)
        {
            // Per-instance side quest terminals handle their own menu items.
            var controller = Controller;
            // Checked first so that a menu item the running controller owns is not also handled
            // below as a door or emergency selection.
            if (controller?.OwnsTerminalItem(terminalBaseId, menuItemId) == true)
                return;

            if (terminalBaseId == VaultDoorControlSubterminal && menuItemId == OpenVaultDoorMenuItem)
            {
                OpenVaultDoor(session);
                return;
            }

            // Every menu item of this subterminal is accepted, and its id becomes the difficulty.
            if (terminalBaseId == EmergencyActivateSubterminal)
                ActivateEmergencyManagement(session, terminalRef, menuItemId);
        }

        private void ActivateEmergencyManagement(NetworkHandling.AccountSession session, World.Classes.TesObject terminalRef, uint menuItemId)
        {
            if (session?.ActiveActor == null)
                return;

            // Read before StartQuest so that it shows whether this actor already had a storyteller
            // entry for the raid scene before this activation.
            var firstActivation = worldStateService.StoryTellers.Get(session.ActiveActor.EntityId, FormIndexLists.Quests.V96_1_VaultMissionRaidScene) == null;
            // Item 0 maps to 1 and other items pass through unchanged: item 0 gives difficulty 1,
            // item 3 gives 3.
            uint difficulty = menuItemId == 0 ? 1u : menuItemId;
            session.ActiveActor.SetActorValue(V96DifficultyModeAvif, difficulty);
            // started is null when the quest was not started; the difficulty value has already
            // been set in either case.
            var started = worldStateService.StoryTellers.StartQuest(session, FormIndexLists.Quests.V96_1_VaultMissionRaidScene);
            Logging.Write(Common.LogLevel.Debug, "V96 EMS: difficulty {0} selected by peer {1}; Vault Mission quest {2} (quest {3})",
                difficulty, session.ActiveActor.EntityId.ToHex(), started != null ? "started" : "NOT started", V96MissionQuestFormId.ToHex());

            // Open the EMS bulkhead and latch it for future V96 instances.
            worldStateService.CellManager.OpenV96EmsBulkhead();
            // The bulkhead is opened whether or not the quest started.
            Logging.Write(Common.LogLevel.Debug, "V96 EMS: opened gear-room bulkhead {0} for peer {1} and latched future V96 instances",
                            GearRoomBulkheadDoorFormId.ToHex(), session.ActiveActor.EntityId.ToHex());

            // Queue the mission briefing scene on first activation, bound to the activating player.
            if (firstActivation && started != null)
            {
                var scene = worldStateService.DataService.Get<ESM.Signatures.SCEN>(V96MissionBriefingSceneFormId);
                if (scene != null)
                {
                    // The role map binds index 0 to the activating actor's id, and the scene is
                    // queued under the personal quest form and the started instance's id.
                    var queued = worldStateService.DialogueManager.QueueQuestScene(session,
                        session.ActiveActor.EntityId,
                        V96MissionPersonalQuestFormId,
                        started.InstanceID,
                        scene,
                        new Dictionary<int, uint> { [0] = session.ActiveActor.EntityId });
                    Logging.Write(Common.LogLevel.Debug, "V96 EMS: mission briefing scene {0} {1} for peer {2}",
                        V96MissionBriefingSceneFormId.ToHex(), queued ? "queued" : "could not be queued",
                        session.ActiveActor.EntityId.ToHex());
                }
                else
                {
                    Logging.Write(Common.LogLevel.Debug, "V96 EMS: mission briefing scene {0} not found in data", V96MissionBriefingSceneFormId.ToHex());
                }
            }
        }

        private void OpenVaultDoor(NetworkHandling.AccountSession session)
        {
            // Set before the door call, so token queries made while no controller is running show
            // the door as open.
            vaultDoorOpen = true;
            Logging.Write(Common.LogLevel.Debug, "V96: opening vault gear door (peer {0})", session?.ActiveActor?.EntityId.ToHex());
            Logic.QuestsContainer.V96.OpenExteriorDoor(worldStateService);
        }

        public override bool TryGetTerminalTokens(World.Classes.TesObject terminalRef, List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
        {
            var controller = Controller;
            // Controller state takes precedence, and the static flag is only the fallback.
            bool doorOpen = controller?.TerminalDoorOpen ?? vaultDoorOpen;
            int missionType = controller != null ? (int)controller.TerminalCurrentMission(terminalRef) : 0;

            uint doorMsg = GetObjectProperty(doorOpen ? "VaultSystemTRMsg_VaultDoorStatus_Open" : "VaultSystemTRMsg_VaultDoorStatus_Closed");
            uint doorBar = GetObjectProperty(doorOpen ? "VaultSystemTRMsg_VaultDoorStatus_OpenBar" : "VaultSystemTRMsg_VaultDoorStatus_ClosedBar");
            uint vaultBar = GetObjectProperty(missionType == 0 ? "VaultSystemTRMsg_VaultStatus_NormalBar" : "VaultSystemTRMsg_VaultStatus_EmergencyBar");
            // If the emergency bar property resolves to 0, the normal bar is used instead.
            if (vaultBar == 0) vaultBar = GetObjectProperty("VaultSystemTRMsg_VaultStatus_NormalBar");
            // The property name is built from the mission number: missionType 2 looks up
            // V96Msg_EmergencyCode_Mission2, and missionType 0 skips the lookup.
            uint emergencyMsg = missionType > 0 ? GetObjectProperty($"V96Msg_EmergencyCode_Mission{missionType}") : 0u;
            uint emergencyBar = missionType > 0 ? GetObjectProperty($"V96Msg_EmergencyCodeBar_Mission{missionType}") : 0u;

            // Per-instance cost tokens of the mission behind this terminal.
            var mission = controller?.MissionForTerminal(terminalRef) as QuestsContainer.V96_1;
            if (mission != null)
            {
                // Float cost values are passed as their raw IEEE bits, so 1.0f becomes 0x3F800000.
                foreach (var (name, value) in mission.CostTokens())
                    textValues.Add(Tuple.Create(World.Managers.DangerRoomManager.TokenKey(name), BitConverter.SingleToUInt32Bits(value)));
            }

            // When no message forms are found, the result depends only on whether any cost tokens
            // were added above.
            if (doorMsg == 0 && doorBar == 0 && vaultBar == 0 && emergencyMsg == 0 && emergencyBar == 0)
                return textValues.Count > 0;

            // The same form is registered under several token names, so screens that use either
            // naming resolve to it.
            AddToken("DoorStatus", doorMsg);
            AddToken("VaultDoorStatus", doorMsg);
            AddToken("DoorStatusBar", doorBar);
            AddToken("VaultDoorStatusBar", doorBar);
            AddToken("VaultStatus", vaultBar);
            AddToken("VaultStatusBar", vaultBar);
            AddToken("StatusBar", vaultBar);
            AddToken("EmergencyCode", emergencyMsg);
            AddToken("EmergencyCodeBar", emergencyBar);

            return true;

            void AddToken(string token, uint mesg)
            {
                // Zero form IDs are skipped, so a missing property adds no token.
                if (mesg != 0)
                    textForms.Add(Tuple.Create(World.Managers.DangerRoomManager.TokenKey(token), mesg));
            }
        }

        /// <summary>
        /// The lifecycle entry points do nothing for this script; its work happens through the
        /// terminal callbacks above.
        /// </summary>
        public override void Init()
        {
        }

        public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
        {
        }

        public override void Run(World.Classes.TesObject tesObject)
        {
        }

        public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
        {
        }

        public override void Dispose()
        {
        }
    }
}
