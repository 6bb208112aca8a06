/*
 * Fills story aliases from the plan stage by stage for an arena sequence and starts the round
 * waves. Stages 800 and 1200 start the "Round 1" and "Round 2" waves. Stage 1610 sets a follow-up
 * stage whose number comes from the Round03EndStage binding. Stage 8100 fills the PlanBAttackers
 * collection before its single aliases. Unknown alias names are skipped, and unlisted stages do
 * nothing.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>"In Grafton We Trust": Johnny's gladiator event in the Burrows arena.</summary>
public sealed class W05_MQR_203P : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.W05_MQR_203P;
        base.Init(eventData);
    }
    internal override void OnStoryStarted() =>
        Fill("currentPlayer", "JohnnyCrater", "ArenaEntranceMarker", "ArenaBackEntrance");

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 200 or 300:
                Fill("JohnnyArena", "Sargento", "GuardProcessing", "GuardArena", "ArenaEntranceMarker");
                break;
            case 600:
                Fill("Bench", "ArenaDoor", "ArenaTrigger");
                break;
            case 700:
                Fill("ArenaDoor", "ArenaTrigger", "Round1Creatures");
                break;
            case 800:
                Fill("ArenaDoor", "ArenaTrigger", "Round1Creatures");
                // Stage 800 fills the same aliases as 700 and then starts the first wave.
                Story.StartEncounterWave("Round 1");
                break;
            case 900 or 1000 or 1050:
                Fill("JohnnyArena", "ArenaDoor", "Round2Creatures");
                break;
            case 1100:
                Fill("ArenaTrigger", "ArenaDoor", "Round2Creatures");
                break;
            case 1200:
                // Stage 1200 starts the second wave without filling, relying on whatever earlier
                // stages filled.
                Story.StartEncounterWave("Round 2");
                break;
            case 1300 or 1450:
                Fill("JohnnyArena", "Sargento", "Round03GraftonMonster", "ArenaDoor");
                break;
            case 1500 or 1600:
                Fill("ArenaTrigger", "GraftonCageSequenceActivator", "Round03GraftonMonster");
                break;
            case 1610:
                // The end stage is read from data rather than fixed here.
                SetBoundStage("Round03EndStage");
                break;
            case 1700 or 1800:
                Fill("JohnnyArena", "Sargento", "WinnersCup", "Hal");
                break;
            case 1900 or 2000:
                Fill("Hal", "HalDoor", "SlaveQuartersMarkerOwner");
                break;
            case 2100 or 2200:
                Fill("JohnnyArena", "Hal");
                break;
            case 8100:
                // The attacker collection is filled before the single aliases.
                FillCollection("PlanBAttackers");
                Fill("JohnnyArena", "Sargento", "HalDoor");
                break;
        }
    }

    private void FillCollection(string name)
    {
        var alias = Story.AliasNamed(name);
        if (alias != uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias);
    }

    private void Fill(params string[] names)
    {
        foreach (var name in names)
        {
            var alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue) Story.TryFillAliasFromPlan(alias);
        }
    }

    private void SetBoundStage(string binding)
    {
        // Skips a bound value of 0 or less, a stage the story does not define, and a stage already
        // set; for example, a defined and unset bound 1650 gets set.
        var stage = Story.BoundInt(binding);
        if (stage > 0 && Story.DefinesStage((ushort)stage) && !Story.HasStage((ushort)stage))
            Story.SetStage((ushort)stage, true);
    }
}
