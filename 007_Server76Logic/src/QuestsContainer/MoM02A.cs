/*
 * Runs Phantom Device mission 1. The holotape read and a Cryptos action lead to "Locate Targets",
 * which fills the container, marker and safe aliases and places the two components and the note.
 * Component pickups go through CheckComponents. The note, once read or picked up, leads to
 * fabrication, and crafting the device's output completes the quest.
 */
using Server76.Logic.Common;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Tool Fabrication mission 1 (MoM02A): build the Phantom Device. The Stealth Boy
/// and the HalluciGen Gas Canister can be gathered in any order, each noted in its
/// own stage; the safe trigger marks the safe unlocked, the note leads to
/// fabrication, and crafting the Phantom Device completes the mission.
/// </summary>
public sealed class MoM02A : MoMQuestBase
{
    protected override ushort InitialPlayableStage => Story.StageMentioning("Listen to the Phantom Device");

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoM02A;
        base.Init(eventData);
    }

    internal override void OnStoryStage(ushort stage)
    {
        base.OnStoryStage(stage);
        if (!Story.Active || Story.CurrentStage != stage)
            return;
        if (stage == InitialPlayableStage)
            GiveAliasItem("PhantomDeviceHolotape");
        else if (stage == Story.StageMentioning("Locate Targets"))
        {
            // The Stealth Boy is placed in its own container, while both the gas canister and the
            // note go into the gas canister container.
            Fill("StealthBoyContainer", "StealthBoyMapMarker", "GasCanisterContainer", "GasCanisterMapMarker",
                 "GasCanisterSafeTrigger", "GasCanisterSafeSearchMarker");
            PutAliasItemInContainer("MoM02AStealthBoy", "StealthBoyContainer");
            PutAliasItemInContainer("MoM02AGasCanister", "GasCanisterContainer");
            PutAliasItemInContainer("StealthBoyNote", "GasCanisterContainer");
        }
        else if (stage == Story.StageMentioning("Fabricate Phantom Device"))
            Fill("MoMProduction");
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind == "read" && AliasIs(aliasId, new[] { "PhantomDeviceHolotape" }))
            return CompleteAndSet(20, Story.StageMentioning("Search Cryptos for targets"));
        if (kind == "pickedup" && AliasIs(aliasId, new[] { "MoM02AStealthBoy", "MoM02AGasCanister" }))
            return CheckComponents();
        // Opening or activating the safe trigger marks "Safe Unlocked" whenever it happens; no
        // stage is checked here.
        if ((kind == "opened" || kind == "activated") && AliasIs(aliasId, new[] { "GasCanisterSafeTrigger" }))
        {
            MarkStage("Safe Unlocked");
            return true;
        }
        // Either picking up or reading the note advances to fabrication, with 45 passed to
        // CompleteAndSet; the current stage is not checked first.
        if ((kind == "pickedup" || kind == "read") && AliasIs(aliasId, new[] { "StealthBoyNote" }))
        {
            return CompleteAndSet(45, Story.StageMentioning("Fabricate Phantom Device"));
        }
        return false;
    }

    /// <summary>
    /// Only the search stage advances, and only through an action at the Cryptos terminal.
    /// </summary>
    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (Story.CurrentStage != Story.StageMentioning("Search Cryptos for targets") ||
            !IsCryptos(selection) || !IsAction(selection))
            return false;
        return CompleteAndSet(30, Story.StageMentioning("Locate Targets"));
    }

    /// <summary>
    /// No stage is checked here; crafting the Phantom Device output advances the quest with 50 at
    /// any time.
    /// </summary>
    internal override bool HandleStoryItemCrafted(Server76.Logic.World.Classes.Actor actor, uint itemFormId)
    {
        if (!IsCraftedOutput(itemFormId, "co_MoM_PhantomDevice"))
            return false;
        return CompleteAndSet(50, Story.StageMentioning("Complete"));
    }

    /// <summary>
    /// Each component is checked separately, so the order of pickup does not matter, and a later
    /// pickup marks the earlier component again. Once both are held, the "Unlock the Safe" stage is
    /// set. The method always returns true.
    /// </summary>
    bool CheckComponents()
    {
        if (HasAliasItem("MoM02AGasCanister"))
        {
            MarkStage("Obtained HalluciGen Gas");
            Story.CompleteObjective(41, 0);
        }
        if (HasAliasItem("MoM02AStealthBoy"))
        {
            MarkStage("Obtained Stealth Boy");
            Story.CompleteObjective(42, 0);
        }
        if (HasAliasItem("MoM02AGasCanister") && HasAliasItem("MoM02AStealthBoy"))
        {
            Story.SetStage(Story.StageMentioning("Unlock the Safe"), true);
        }
        return true;
    }
}
