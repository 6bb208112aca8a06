/*
 * Runs the SQ_RSVP03 responders quest. On start it moves a story resumed at stage 100 to stage
 * 1000, sets SQ_RSVP04 to stage 100 and fills its named aliases from the plan. Activating either
 * listed holotape gives the owning player the item and sets an actor value, then raises a delayed
 * pickup event. Stage callbacks start scorched waves, queue Protectron scenes and join paired
 * stages into 1300, 1400 and 2500. After stage 2000, the owner's workshop placements set the camp,
 * cooking, stash and generator stages by keyword.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.Responders;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// SQ_RSVP03: holotape pickups, Protectron scenes, scorched waves and camp
/// placement stages.
/// </summary>
public sealed class RSVP03_Quest : RespondersQuestBase
{
    /// <summary>
    /// Each entry holds the placed ref ID, the item granted and the actor value set to 1; a match
    /// on either the placed ID or the base form selects it.
    /// </summary>
    private static readonly (uint placed, uint item, uint effect)[] Holotapes =
    {
        (3809273u, 3879662u, 4102343u),
        (3809267u, 5203934u, 5203917u)
    };

    protected override FormIndexLists.Quests RespondersQuestIndex => FormIndexLists.Quests.SQ_RSVP03;

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // This is the same stage-100 rule that OnStoryStage applies, here for a story resumed at
        // stage 100.
        if (Story!.Resuming && Story.CurrentStage == 100 && !Story.HasStage(500) && !Story.HasStage(1000))
            SetStage(1000);

        Story.World.StoryTellers?.Get(Story.OwningPlayer,
                FormIndexLists.Quests.SQ_RSVP04)?.SetStage(100);

        Fill(
            "Trigger_gotoCamp_ScorchedEncounter", "Actor_Protectron",
            "Terminal_Miguel", "Holotape_Camping101Dispenser",
            "Holotape_ProgramDispenser", "Trigger_Campsite", "Book_Syllabus");
    }

    internal override bool HandleStoryRefActivated(Actor actor, uint refEntityId, uint baseFormId)
    {
        var obj = Story!.World.ObjectManager.TryGet(refEntityId);
        // Uses originalFormID only when it holds a real value (neither 0 nor uint.MaxValue), so
        // spawned copies still match the placed IDs in Holotapes; otherwise the runtime ref ID is
        // used.
        uint placed = obj?.originalFormID is > 0 and not uint.MaxValue
            ? obj.originalFormID : refEntityId;
        // With no match, FirstOrDefault on the value tuple yields (0, 0, 0), which the entry.item
        // == 0 test below rejects.
        var entry = Holotapes.FirstOrDefault(h => h.placed == placed || h.item == baseFormId);
        if (entry.item == 0 || actor?.EntityId != Story.OwningPlayer)
            return false;

        // A player who already holds the item gets nothing more, but the activation is still
        // claimed by the true return.
        if (!Story.World.Inventories.ContainerHasItem(actor.EntityId, entry.item))
        {
            Story.World.Inventories.AddItem(actor.EntityId, entry.item, 1, -2,
                true, Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter);
            actor.SetActorValue(entry.effect, 1);

            /* Raise the pickup event for the placed ref and the item on the
               owning player. */
            Story.World.TimerService.CreateTimer(0.1, _ =>
                Story.World.StoryTellers?.NotifyItemPickedUp(
                    actor, refEntityId, entry.item), false, true, false, 0);
        }
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 100 && !Story!.HasStage(500) && !Story.HasStage(1000))
            SetStage(1000);

        switch (stage)
        {
            case 1110: case 1310: case 1410:
                Story!.StartEncounterWave("Wave of Scorched");
                break;
        }

        // Retrieving the plans unlocks the camp scene.
        if (stage == 1300)
            Story!.TryQueueSimpleScene("RSVP03_Scene_GetSchematics",
                Story.AliasNamed("Actor_Protectron"));

        if (stage == 2000)
            Story!.TryQueueSimpleScene("RSVP03_Scene_DeployCamp",
                Story.AliasNamed("Actor_Protectron"));
        if (stage == 2100)
            Story!.TryQueueSimpleScene("RSVP03_Scene_BuildGenerator",
                Story.AliasNamed("Actor_Protectron"));

        // Both halves must land.
        if ((stage == 1225 || stage == 1250) && Story!.HasStage(1225) && Story.HasStage(1250))
            SetStage(1300);
        if ((stage == 1325 || stage == 1350) && Story!.HasStage(1325) && Story.HasStage(1350))
            SetStage(1400);

        // Stage 2500 is set only once all three placement stages exist, whatever order they arrive
        // in.
        if (stage == 2200 || stage == 2300 || stage == 2400)
        {
            if (Story!.HasStage(2200) && Story.HasStage(2300) && Story.HasStage(2400))
                SetStage(2500);
        }

        // SetStage(9000) runs only when the completion scene cannot be queued.
        if (stage == 2500 && !Story!.TryQueueSimpleScene("RSVP03_Scene_QuestComplete",
            Story.AliasNamed("Actor_Protectron"), 9000))
            SetStage(9000);
    }
    // Placement watchers.
    internal override bool HandleStoryWorkshopObjectPlaced(Actor actor, TesObject placedObject)
    {
        var player = Story!.OwningPlayer;
        if (actor?.EntityId != player || !Story.HasStage(2000))
            return false;

        uint work = placedObject.ReferenceFormID;
        var keywords = Story.World.DataService.GetRawKeywords(work);
        // The stage numbers come from bound ints, with defaults of 2100 to 2400 when they are
        // unbound.
        ushort campStage = (ushort)Story.BoundInt("CampStage", 2100);
        ushort cookStage = (ushort)Story.BoundInt("CookingStationStage", 2200);
        ushort stashStage = (ushort)Story.BoundInt("StashboxStage", 2300);
        ushort genStage = (ushort)Story.BoundInt("GeneratorStage", 2400);

        // Every placement by the owner after stage 2000 sets the camp stage; done becomes true if
        // any SetStage call returns true.
        bool done = SetStage(campStage);

        uint cooking = Story.BoundForm("WorkbenchCooking");
        uint stash = Story.BoundForm("StashBoxKeyword");
        uint power = Story.BoundForm("WorkshopPowerConnectionKW");
        // The cooking station also matches on its own reference form ID; bound forms of 0 are
        // skipped.
        if (work == cooking || (cooking != 0 && keywords.Contains(cooking)))
            done |= SetStage(cookStage);
        if (stash != 0 && keywords.Contains(stash))
            done |= SetStage(stashStage);
        if (power != 0 && keywords.Contains(power))
            done |= SetStage(genStage);
        return done;
    }

    private void Fill(params string[] names)
    {
        foreach (var n in names)
        {
            uint id = Story!.AliasNamed(n);
            // AliasNamed returns uint.MaxValue for an unknown name, and that alias is skipped.
            if (id != uint.MaxValue)
                Story.TryFillAliasFromPlan(id);
        }
    }
}
