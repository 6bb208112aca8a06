/*
 * Fills story aliases from the plan for each listed stage of the quest. Start fills the player,
 * Lou and the vault entrance and keypad. Stages 800, 810 and 820 also check whether both 810 and
 * 820 are done, and if so set 830. Unknown alias names are skipped, and unlisted stages fill
 * nothing.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>"Kill the Signal": rescuing Lou opens the Vault 79 assault route.</summary>
public sealed class W05_MQR_204P : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.W05_MQR_204P;
        base.Init(eventData);
    }
    internal override void OnStoryStarted() =>
        Fill("currentPlayer", "Lou", "Vault79Entrance", "Vault79Keypad");

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100 or 150:
                Fill("Lou", "Vault79Entrance", "Vault79Keypad");
                break;
            case 160 or 200:
                Fill("Lou", "Creature", "LouPredicamentFurniture", "LouTiedUp", "LouPole", "LouTrigger");
                break;
            case 300:
                Fill("Lou", "LouGetUpMarker", "LouTiedUp");
                break;
            case 400:
                Fill("Meg", "Axel", "Barb", "Creed", "Molly");
                break;
            case 500 or 600:
                Fill("Axel", "Barb", "Creed", "Molly", "Meg");
                break;
            case 700:
                Fill("Lev", "Fisher", "Surge", "LevHideoutEnableMarker",
                    "LevHideoutEncounterEnableMarker", "LevHideoutLayoutEnableMarker",
                    "LevHideoutInstanceMarker");
                break;
            case 800 or 810 or 820:
                Fill("Lev", "Fisher", "Surge", "HideoutKey");
                // Whichever of 810 or 820 arrives second sets 830, and once 830 is present the
                // check does nothing.
                SetWhenAll(830, 810, 820);
                break;
            case 830 or 840:
                Fill("HideoutKey", "Lev", "Fisher", "Surge");
                break;
            case 850 or 900 or 950 or 960:
                Fill("Lev", "Lou", "Detonator");
                break;
            case 1000:
                Fill("Lev", "Lou", "Detonator");
                break;
            case 1100:
                Fill("Meg", "Detonator");
                break;
            // The 5000-range stages fill a separate group of aliases.
            case 5000 or 5100 or 5200 or 5300:
                Fill("SettlerWard", "Rocco", "RoccoInstanceMarker");
                break;
        }
    }

    /// <summary>
    /// Sets target only when it is absent and both prerequisite stages are present.
    /// </summary>
    private void SetWhenAll(ushort target, ushort first, ushort second)
    {
        if (!Story.HasStage(target) && Story.HasStage(first) && Story.HasStage(second))
            Story.SetStage(target, true);
    }

    /// <summary>
    /// Names are filled in argument order, and names with no alias (uint.MaxValue) are skipped.
    /// </summary>
    private void Fill(params string[] names)
    {
        foreach (var name in names)
        {
            var alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue) Story.TryFillAliasFromPlan(alias);
        }
    }
}
