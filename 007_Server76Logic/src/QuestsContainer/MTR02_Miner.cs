/*
 * Tracks crafting of six excavator armor pieces for a quest that starts at stage 5. Crafting a
 * piece sets its done global on the actor and moves the quest forward to that piece's stage, or to
 * a combined stage once both arms, both legs or all six pieces are done. Stage 30 teaches every
 * recipe whose binding name has the excavator prefix. Activating the control alias with all six
 * pieces equipped sets stage 255, which records the completion value and completes the quest.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using System.Collections.Generic;
using System.Linq;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTR02_Miner : MTRQuestBase
{
    protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR02_Miner;

    public override void Init(StoryManagerEventData eventData)
    {
        base.Init(eventData);
        // This is assigned after base.Init so it replaces whatever start stage the base sets.
        startStage = 5;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 30)
        {
            // Bindings without a form id map to 0 and are skipped.
            foreach (uint recipe in Story.Plan.FormBindingsWhere(
                     name => name.StartsWith("co_Armor_Power_Excavator_", System.StringComparison.OrdinalIgnoreCase))
                .Select(binding => binding.FormId ?? 0)
                .Where(form => form != 0))
            {
                LearnRecipe(recipe);
            }
        }
        else if (stage == 255)
        {
            SetActorValue("MTR02_MinerCompleted", 1);
            Story.CompleteQuest();
        }
    }

    internal override bool HandleStoryItemCrafted(World.Classes.Actor actor, uint itemFormId)
    {
        var part = ExcavatorParts().FirstOrDefault(value => value.ArmorForm == itemFormId);
        // An ArmorForm of 0 means no piece matched, or the match was a piece whose form is not
        // bound; either way the event is left unhandled.
        if (part.ArmorForm == 0)
        {
            return false;
        }

        actor.SetActorValue(part.DoneGlobal, 1, true);
        AdvanceArmorProgress(part.Stage);
        return true;
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && aliasId == Story.AliasNamed("MTR02_MinerRegControl");

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "activated" || actorEntityId != Story.OwningPlayer
            || aliasId != Story.AliasNamed("MTR02_MinerRegControl"))
        {
            return false;
        }

        // All six pieces must be equipped. Otherwise the activation is still consumed and returns
        // true, but the stage does not change.
        if (ExcavatorParts().All(part => Story.OwnerActor.Inventory.IsItemEquipped(part.ArmorForm)))
        {
            SetStage(255);
        }
        return true;
    }

    private void AdvanceArmorProgress(ushort individualStage)
    {
        var parts = ExcavatorParts().ToList();
        bool bothLegs = parts.Where(part => part.Name.Contains("Leg")).All(part => ActorValue(part.DoneGlobal) > 0);
        bool bothArms = parts.Where(part => part.Name.Contains("Arm")).All(part => ActorValue(part.DoneGlobal) > 0);
        // Priority is all six (120), then both legs (110), then both arms (100), then the piece's
        // own stage. Example: with both arms done, crafting the Helmet targets 100 rather than 60.
        ushort target = parts.All(part => ActorValue(part.DoneGlobal) > 0)
            ? (ushort)120
            : bothLegs ? (ushort)110 : bothArms ? (ushort)100 : individualStage;
        // The stage only moves forward. For example, a target of 40 while the quest is at 100 is
        // dropped.
        if (target > Story.CurrentStage)
        {
            Story.SetStage(target, true);
        }
    }

    private IEnumerable<(string Name, uint ArmorForm, uint DoneGlobal, ushort Stage)> ExcavatorParts()
    {
        // These three arrays are parallel by index. Each entry binds the armor form, its done
        // global and its stage.
        string[] names = ["ArmLeft", "ArmRight", "Helmet", "Torso", "LegLeft", "LegRight"];
        ushort[] stages = [40, 50, 60, 70, 80, 90];
        string[] done = ["LeftArm", "RightArm", "Head", "Torso", "LeftLeg", "RightLeg"];
        for (int i = 0; i < names.Length; i++)
        {
            yield return (names[i], Story.BoundForm("Armor_Power_Excavator_" + names[i]),
                Story.BoundForm("MTR02_Miner_" + done[i] + "Done"), stages[i]);
        }
    }

    private void LearnRecipe(uint recipe)
    {
        var actor = Story.OwnerActor;
        uint index = Story.World.DataService.GetCOBJIndex(recipe);
        // The recipe is skipped when there is no session, the recipe index is 0, or the recipe is
        // already known. So the sync message goes out at most once per known index.
        if (actor?.Session == null || index == 0 || actor.known_COBJ_Recipes.Contains(index))
        {
            return;
        }

        actor.known_COBJ_Recipes.Add(index);
        Story.World.QueueService.Queue(actor.Session, MessageTransformer.New<SyncLearnedRecipesMsg>(message =>
        {
            message.LearnedRecipeID = recipe;
            message.ShowNotification = true;
        }));
    }
}
