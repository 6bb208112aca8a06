/*
 * Runs one player's quest by filling plan aliases as stages begin and by moving stages when actors
 * die. Some stage numbers come from integer bindings read by SetBoundStage rather than being fixed
 * in the code.
 */
using Server76.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQ_101P_A : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.W05_MQ_101P_A;
        base.Init(eventData);
    }

    internal override void OnStoryStarted() =>
        Fill("MQ101APlayer", "Rose", "DavidTrophy", "RoseChemBox", "RepairTerminal", "RelayTowerTerminal");

    internal override bool HandleStoryActorDeath(Actor actor, Actor attacker)
    {
        if (actor == null) return false;
        // When the boss dies, one repair terminal key goes into the boss's own inventory if it
        // lacks one, and the story advances to 670 once, which fills the password aliases.
        uint boss = Story.GetAliasEntityId(Story.AliasNamed("EWSBossSolomonsPond"));
        if (boss != 0 && actor.EntityId == boss)
        {
            uint key = Story.BoundForm("W05_MQ_101P_A_RepairTerminalKey");
            if (key != 0 && actor.Inventory.GetItem(key)?.Count is null or 0)
                Story.World.Inventories.AddItem(actor.EntityId, key, 1, unchecked(-2), true,
                    ItemTransferReason.QuestGiveItemToPlayer, false, false, null, false, true);
            if (!Story.HasStage(670)) Story.SetStage(670, true);
            return true;
        }
        // Aldridge's death counts only after stage 1400; the result reports whether the bound
        // stage was newly set.
        return Story.HasStage(1400) && actor.EntityId == Story.GetAliasEntityId(Story.AliasNamed("Aldridge")) &&
            SetBoundStage("iStageAldridgeDead");
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100: Fill("Rose"); break;
            case 200: case 300: Fill("DavidTrophy", "DavidActivatorBed", "DavidActivatorPainting", "DavidActivatorDesk"); break;
            case 400: Fill("RoseMemorialPhoto", "RoseAIProgramBroken", "RoseAIProgramFixed"); break;
            case 650: Fill("EWSBossSolomonsPond", "EWSCenterMarkerSolomonsPond"); break;
            // Starts the boss wave whose boss death, handled in HandleStoryActorDeath, leads to
            // 670.
            case 660: Story.StartEncounterWave("SolomonsPondBoss"); break;
            case 670: Fill("RepairTerminalPassword", "RepairTerminalPasswordMarker"); break;
            case 950: Fill("RelayTowerTerminal", "HookUpHolotape", "RelayTowerSpeaker"); break;
            // The mezzanine hostiles are a collection alias and are filled as a group.
            case 1000: FillCollection("MezzanineHostiles"); Fill("MezzanineTrigger", "MegSpawnMarker"); break;
            case 1100: Fill("MegAtToTW", "MegTravelMarker"); SetBoundStage("iStageSpawnMeg"); break;
            case 1110: Fill("MegAtToTW"); SetBoundStage("iStageTalkToMeg"); break;
            case 1300: case 1400: Fill("Aldridge", "AldridgeDoorForQT"); break;
            case 1420: case 1450: SetBoundStage("iStageTalkToMeg"); break;
            case 1500: Fill("MegAtCrater"); break;
        }
    }

    private void FillCollection(string name)
    {
        uint alias = Story.AliasNamed(name);
        if (alias != uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias);
    }
    /// <summary>
    /// Names missing from the plan (uint.MaxValue) are skipped without error.
    /// </summary>
    private void Fill(params string[] names)
    {
        foreach (string name in names)
        {
            uint alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue) Story.TryFillAliasFromPlan(alias);
        }
    }
    private bool SetBoundStage(string binding)
    {
        // A missing binding reads as 0 and does nothing. A bound stage is set only if the quest
        // defines it and has not reached it, so iStageTalkToMeg, used at both 1420 and 1450, is
        // set once.
        int iStage = Story.BoundInt(binding, 0);
        if (iStage > 0 && Story.DefinesStage((ushort)iStage) && !Story.HasStage((ushort)iStage))
        {
            Story.SetStage((ushort)iStage, true);
            return true;
        }
        return false;
    }
}
