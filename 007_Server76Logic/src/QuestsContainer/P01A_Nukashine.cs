/*
 * Drives a quest's stages from player events. Picking up, crafting or equipping items and
 * activating two named aliases each move the story on through SetStage, which skips stages already
 * reached. Stages 575 and 700 pass straight on to 600 and 750. From 750 until 800, each pickup or
 * craft recounts an ingredient list read from a script property array, updating text variables and
 * objectives until the end stage is set. Whichever of the fresh or vintage item is held is bound
 * to a quest alias, and the flash fermenter swaps the fermented item for the fresh one.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public sealed class P01A_Nukashine : P01QuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.P01A_Nukashine;
        base.Init(data);
    }

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // A story resumed at or past stage 750 recounts ingredients on start, so the HUD counts
        // match what the player already holds.
        if (Story.HasStage(750))
            UpdateIngredients();
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 350:
                FillNukashineAlias();
                break;
            case 400:
                Story.StartEncounterWave("Party Ghouls Wave 1");
                break;
            case 410:
                Story.StartEncounterWave("Party Ghouls Wave 2");
                break;
            // 575 and 700 are pass-through stages; SetStage does nothing if the target stage is
            // already set.
            case 575:
                SetStage(600);
                break;
            case 700:
                SetStage(750);
                break;
            case 750:
                UpdateIngredients();
                break;
        }
    }

    internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        // The base form is preferred, and the reference id is used only when the base form is 0.
        var item = itemBaseFormId != 0 ? itemBaseFormId : itemRefId;
        // Picking up the fermented item at any point jumps to 800, and the return value says
        // whether 800 was newly set.
        if (item == BoundForm("NukashineFerm"))
            return SetStage(800);

        if (item == BoundForm("NukashineFresh") || item == BoundForm("NukashineVintage"))
        {
            FillNukashineAlias();
            // Holding the fresh or vintage item after 800 or 875 moves to 900. Before the party
            // (300 set, 400 not yet) it moves to 350 instead. Any other case falls through to the
            // ingredient recount.
            if (Story.HasStage(875) || Story.HasStage(800))
                return SetStage(900);
            if (Story.HasStage(300) && !Story.HasStage(400))
                return SetStage(350);
        }

        // Between 750 and 800, any pickup may complete the list. The result is true only when
        // every ingredient is met and the end stage was newly set.
        return Story.HasStage(750) && !Story.HasStage(800) && UpdateIngredients();
    }

    internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
    {
        if (itemFormId == BoundForm("NukashineFerm"))
            return SetStage(800);

        return Story.HasStage(750) && !Story.HasStage(800) && UpdateIngredients();
    }

    internal override bool HandleStoryItemEquipped(Actor actor, uint itemFormId)
    {
        // Equipping counts only while 350 is set and 400 is not.
        if (!Story.HasStage(350) || Story.HasStage(400))
            return false;

        if (itemFormId != BoundForm("NukashineFresh") && itemFormId != BoundForm("NukashineVintage"))
            return false;

        return SetStage(400);
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
    {
        // Only activation of the fermenter or the robobrain alias is watched; every other kind or
        // alias is ignored.
        return kind == "activated" && (aliasId == Story.AliasNamed("Activator_FlashFermenter") ||
                                        aliasId == Story.AliasNamed("Actor_Robobrain"));
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "activated" || actorEntityId != Story.OwningPlayer)
            return false;

        if (aliasId == Story.AliasNamed("Activator_FlashFermenter"))
        {
            var ferm = BoundForm("NukashineFerm");
            var fresh = BoundForm("NukashineFresh");
            // The event is still reported as handled when nothing happens: before 800, with no
            // fermented item held, or with the fresh form unbound.
            if (!Story.HasStage(800) || ItemCount(ferm) == 0 || fresh == 0)
                return true;

            // The fermented stack is removed, objective 96 completes and 875 is passed before the
            // fresh item is added. GiveItem adds more only if fewer than one is held, and it binds
            // the held stack to the QO_Potion_Nukashine alias before 900 is set.
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, ferm);
            Story.CompleteObjective(96);
            SetStage(875);
            Story.World.Inventories.AddItem(Story.OwningPlayer, fresh);
            GiveItem(fresh, 1, "QO_Potion_Nukashine");
            SetStage(900);
            return true;
        }

        // The robobrain only finishes the quest after 900: objective 100, then stage 1000, then
        // the TestComplete scene. If that scene cannot be queued, 9000 is set directly.
        if (aliasId == Story.AliasNamed("Actor_Robobrain") && Story.HasStage(900))
        {
            Story.CompleteObjective(100);
            SetStage(1000);
            if (!Story.TryQueueSimpleScene("TestComplete", aliasId, 9000))
                SetStage(9000);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Components are counted by available component count and items by stack count. An empty list
    /// returns false, so missing data never sets the end stage.
    /// </summary>
    private bool UpdateIngredients()
    {
        var ingredients = Ingredients().ToList();
        if (ingredients.Count == 0)
            return false;

        var complete = true;
        foreach (var ingredient in ingredients)
        {
            var count = ingredient.Component
                ? Story.World.Inventories.GetAvailableComponentCount(Story.OwningPlayer, ingredient.Form)
                : ItemCount(ingredient.Form);
            // The shown count is capped at Needed: holding 5 of 3 displays 3.
            SetTextVariable(ingredient.TextVariable, Math.Min(count, ingredient.Needed));
            if (count >= ingredient.Needed)
                Story.CompleteObjective(ingredient.Objective);
            else
                complete = false;
        }

        Story.RefreshHud();

        // The EndStage binding defaults to 800, and the cast keeps only its low 16 bits.
        return complete && SetStage((ushort)Story.BoundInt("EndStage", 800));
    }

    private IEnumerable<Ingredient> Ingredients()
    {
        // Each row yields one Ingredient. Rows are skipped when the objective is outside 1..32767,
        // when NumNeeded is 0 or less (a missing value defaults to 1), or when neither form is
        // set. If both forms are set, the component form wins and Component is true.
        var rows = Property(ScriptContaining("NukashineIngredientsHandler"), "INGREDIENTS")?.Data.ScriptArray ?? [];
        foreach (var row in rows)
        {
            var componentForm = RowForm(row, "ComponentForm");
            var itemForm = RowForm(row, "ItemForm");
            var objective = RowInt(row, "Objective");
            var needed = RowInt(row, "NumNeeded", 1);
            if (objective <= 0 || objective > short.MaxValue || needed <= 0)
                continue;
            if (componentForm == 0 && itemForm == 0)
                continue;

            yield return new Ingredient((short)objective, needed, componentForm != 0 ? componentForm : itemForm,
                componentForm != 0,
                RowString(row, "TextVar"));
        }
    }

    private void FillNukashineAlias()
    {
        // The fresh item is preferred if held, otherwise vintage. The alias is bound only if the
        // chosen form is actually held.
        var potion = ItemCount(BoundForm("NukashineFresh")) > 0
            ? BoundForm("NukashineFresh")
            : BoundForm("NukashineVintage");
        if (potion != 0 && ItemCount(potion) > 0)
            GiveItem(potion, 1, "QO_Potion_Nukashine_Consumable");
    }

    private sealed record Ingredient(
        short Objective,
        int Needed,
        uint Form,
        bool Component,
        string? TextVariable);
}
