/*
 * Answers a vault terminal's queries from the live V94 event quest, looked up in the active event
 * quests under the MQ04_GN key. TerminalActorValue reports the current mission for one actor value
 * id. TryGetTerminalTokens turns that mission number and the quest's door flag into
 * text-replacement entries, gated by the script's boolean properties. Init, Run and Dispose do
 * nothing.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Collections.Generic;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class V94TerminalScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// The only actor value id TerminalActorValue answers; every other id gets null.
    /// </summary>
    private const uint AvCurrentMission = 0x403036u;
    
    public override void Init() { }

    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }

    public override float? TerminalActorValue(TesObject terminalRef, uint actorValue)
    {
        if (actorValue != AvCurrentMission)
        {
            return null;
        }

        // Yields 0 when the quest is not active or is not a V94, so callers see mission 0 rather
        // than null.
        return worldStateService.QuestManager.ActiveEventQuests.TryGetValue(FormIndexLists.Quests.MQ04_GN, out EventQuestBase eventQuest)
            && eventQuest is V94 mq04
                ? mq04.TerminalCurrentMission(terminalRef)
                : 0f;
    }

    public override bool TryGetTerminalTokens(TesObject terminalRef, List<System.Tuple<uint, uint>> textForms, List<System.Tuple<uint, uint>> textValues)
    {
        // Resolves a script property to a form id and appends it under the token's key; a property
        // that yields 0 adds nothing, so that token stays unreplaced.
        void add(string token, string property)
        {
            uint value = GetObjectProperty(property);
            if (value != 0)
            {
                textForms.Add(System.Tuple.Create(DangerRoomManager.TokenKey(token), value));
            }
        }

        V94 mq04 = worldStateService.QuestManager.ActiveEventQuests
            .TryGetValue(FormIndexLists.Quests.MQ04_GN, out EventQuestBase e)
            ? e as V94 : null;
        // The float mission is truncated to an int, and an absent quest gives mission 0 and a
        // closed door.
        int mission = (int)(mq04?.TerminalCurrentMission(terminalRef) ?? 0f);
        bool doorOpen = mq04?.TerminalDoorOpen ?? false;

        if (GetBooleanProperty("replaceVaultStatus", false))
        {
            // Mission 0 picks the Normal status messages; any other mission picks the Emergency
            // ones.
            bool alert = mission == 0;
            add("StatusBar", alert ? "VaultSystemTRMsg_VaultStatus_NormalBar" : "VaultSystemTRMsg_VaultStatus_EmergencyBar");
            add("VaultStatusBar", alert ? "VaultSystemTRMsg_VaultStatus_NormalBar" : "VaultSystemTRMsg_VaultStatus_EmergencyBar");
            add("Status", alert ? "VaultSystemTRMsg_VaultStatus_NormalBar" : "VaultSystemTRMsg_VaultStatus_EmergencyFullBar");
        }

        if (GetBooleanProperty("replaceVaultDoorStatus", false))
        {
            add("DoorStatusBar", doorOpen ? "VaultSystemTRMsg_VaultDoorStatus_OpenBar" : "VaultSystemTRMsg_VaultDoorStatus_ClosedBar");
            add("DoorStatus", doorOpen ? "VaultSystemTRMsg_VaultDoorStatus_Open" : "VaultSystemTRMsg_VaultDoorStatus_Closed");
            add("VaultDoorStatusBar", doorOpen ? "VaultSystemTRMsg_VaultDoorStatus_OpenBar" : "VaultSystemTRMsg_VaultDoorStatus_ClosedBar");
            add("VaultDoorStatus", doorOpen ? "VaultSystemTRMsg_VaultDoorStatus_Open" : "VaultSystemTRMsg_VaultDoorStatus_Closed");
        }

        // Only missions 1 to 3 get emergency-code text; the property name is built from the
        // number, so mission 2 reads V94Msg_EmergencyCode_Mission2.
        if (GetBooleanProperty("replaceMissionEmergencyCode", false) && mission >= 1 && mission <= 3)
        {
            add("EmergencyCodeBar", $"V94Msg_EmergencyCodeBar_Mission{mission}");
            add("EmergencyCode", $"V94Msg_EmergencyCode_Mission{mission}");
        }

        // True when the list holds any entry, including entries already present before this call.
        return textForms.Count > 0;
    }
    
    public override void Dispose() { }
}
