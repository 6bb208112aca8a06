/*
 * Sets up a dialogue event quest. Init fills in the quest index and calls the base setup, then
 * reads the quest record. It spawns one object flagged as a quest item and builds the NPC from a
 * placed reference record. Last, it gives that NPC a single dialogue action. Tick and leaving the
 * quest defer to the base class, while joining does nothing.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class E05_DialogueMarionCopeland : EventQuestBase
{
    public override void Init()
    {
        // Set before base.Init, so anything the base setup reads from questIndex already holds
        // this quest's value.
        questIndex = FormIndexLists.Quests.Quest05_DialogueMarionCopeland;

        base.Init();

        getQuest = worldState.DataService.Get<QUST>(questFormID);

        // Spawns in Appalachia at zero position and rotation; the returned reference is marked as
        // a quest item right after.
        TesObject itemRef = worldState.ObjectManager.CreateAndSpawnObject(
            5822712, 0, 935440, 1.000f,
            new Vector3(), new Vector3(),
            WorldStateService.Appalachia, 1, 0, 0,
            false, false, 0, false,
            0, 0, false, 0, 0, false, false, 500.000f, false,
            false, 0x00, false, false,
            false, System.UInt128.Zero, (Server76.Common.Common.WorldSpaceSignature)0x1B, null, null,
            FormIndexLists.Quests._0000, true, false, 0.000f, false,
            0.000f, false, 0, false, false, false,
            false, false, 1.000f, false, 0, false, null,
            0xFFFFFFFF, null, false, 0u, 0xFFFFFFFF
        );
        itemRef.IsQuestItem = true;

        Actor MarionCopeland = SpawnMarion();

        // Each list holds one entry, and they pair by position: "StartDialogue" at index 0 takes
        // the parameter list at index 0.
        MarionCopeland.ActionStrings = new List<string>() { "StartDialogue" };
        MarionCopeland.ActionParameters =
            new List<List<string>>()
            {
                new List<string>() { "0", "0058AFD1", "00577DB1", "0057D7EB", "0058AFCE" }
            };
    }

    /// <summary>
    /// Resolves the placed reference to its base NPC record, then builds the actor from it; returns
    /// null when the reference record isn't found.
    /// </summary>
    private Actor SpawnMarion()
    {
        Actor NPC = null;
        ACHR achr = worldState.DataService.Get<ACHR>(5718626);
        if (achr is not null)
        {
            uint npcFormId = achr.Reference;
            string realNpcName = "NPC_" + npcFormId.ToHex();
            NPC_ npc = worldState.DataService.Get<NPC_>(npcFormId);
            // TryParse's result is ignored; on a failed parse the out value is the enum's default.
            System.Enum.TryParse("RACE_" + npc.Race.ToHex(), out FormIndexLists.RaceList race);
            System.Enum.TryParse(realNpcName, out FormIndexLists.NPCs npcIndexParse);
            NPCDefinition npcDefinition = new()
            {
                achrID = achr.FormID,
                position = achr.Position.ToVector3(),
                Name = npc.Name,
                npc = npcIndexParse,
                templateNPC = FormIndexLists.NPCs.NPC_00000000,
                spawnlocationCell = 189702,
                realCellID = 189702,
                race = race,
                npcID = npcFormId,
                oMods = null,
                rotation = Vector3.Zero,
                dialog = new(),
                health = 500.0f,
                resourceId = 0
            };
            NPC = worldState.NPCDataHelper.BuildNPC(npcDefinition);
        }

        return NPC;
    }

    public override void Tick(float deltaTime) { base.Tick(deltaTime); }
    /// <summary>
    /// Returns without calling the base, so no base join logic runs for this quest.
    /// </summary>
    public override void ActorJoinQuest(AccountSession session) { return; }
    public override void ActorExitQuest(AccountSession session) { base.ActorExitQuest(session); }
}
