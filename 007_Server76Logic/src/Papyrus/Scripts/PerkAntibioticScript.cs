/*
 * When an actor uses a consumable that matches any of the three stimpak properties, rolls a cure
 * chance and on success cures one tracked disease. The chance comes from a global value. The
 * global chosen is PerkAntibioticChance2 if the actor has the perk named by Antibiotic02, and
 * PerkAntibioticChance1 otherwise.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class PerkAntibioticScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnConsumableUsed(Actor actor, TesObject effectHost, uint consumableFormId)
    {
        if (actor == null || !IsStimpak(consumableFormId) || !RollsCureChance(actor))
            return;

        actor.CureOneTrackedDisease();
    }

    /// <summary>
    /// A consumable id of 0 never matches, even when a stimpak property also resolves to 0.
    /// </summary>
    private bool IsStimpak(uint consumableFormId) => consumableFormId != 0 &&
        (consumableFormId == GetObjectProperty("StimpakTypeWeak") ||
         consumableFormId == GetObjectProperty("StimpakTypeNormal") ||
         consumableFormId == GetObjectProperty("StimpakTypeSuper"));

    private bool RollsCureChance(Actor actor)
    {
        uint upgradePerk = GetObjectProperty("Antibiotic02");
        bool hasUpgrade = upgradePerk != 0 &&
            actor.ActorPerkIndexes.Contains(worldStateService.DataService.GetPERKIndex(upgradePerk, worldStateService.WorldType));

        uint globalFormId = GetObjectProperty(hasUpgrade ? "PerkAntibioticChance2" : "PerkAntibioticChance1");
        // A missing property or a missing GLOB record means no cure.
        if (globalFormId == 0 || worldStateService.DataService.Get<GLOB>(globalFormId) == null)
            return false;

        float percentage = worldStateService.GlobalValues.GetValue(
            (FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(globalFormId));
        // Values above 1 are read as whole percents, so 25 becomes 0.25; values from 0 to 1 are
        // used as they are.
        if (percentage > 1f)
            percentage /= 100f;

        // A chance of 1 or more always cures, a chance of 0 or less never cures, and anything in
        // between is compared with a random float.
        return percentage >= 1f || (percentage > 0f && MersenneRandom.RandomFloat() < percentage);
    }

    public override void Dispose() { }
}
