/*
 * When its host is read, teaches the recipe form held in this script's RecipeToTeach property,
 * using the same TeachRecipe helper as the terminal script. A form id of zero makes the call do
 * nothing.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultTeachRecipeOnRead : ScriptBase
{
    public override void OnRead(AccountSession session, TesObject? bookHost)
    {
        uint recipe = GetObjectProperty("RecipeToTeach");
        if (recipe != 0)
            MQ_Overseer_HolotapeScript.TeachRecipe(worldStateService, session, recipe);
    }

    public override void Dispose()
    {
    }

    public DefaultTeachRecipeOnRead(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
