/*
 * Fills story aliases from the plan for each listed stage and starts encounter waves at set
 * points. Start fills the player, Gail, the entrance and RaRa. Each stage case resolves names to
 * alias ids and fills them in order, skipping unknown names. Collection aliases also get a
 * collection fill after their single fill. Stages 620 and 1600 start the RobotsDoor01 and Boss
 * waves once their aliases are filled.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>"First Purge": Fisher and Kogan secure Grafton Steel.</summary>
public sealed class W05_MQR_202P : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.W05_MQR_FirstPurge;
        base.Init(eventData);
    }
    internal override void OnStoryStarted() =>
        Fill("currentPlayer", "Gail", "GraftonSteelEntrance", "RaRa");

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100:
                Fill("Gail");
                break;
            case 200 or 300:
                Fill("GraftonSteelEntrance", "DestroyRobotsTrigger", "InitialRobots", "RaRa");
                break;
            case 400 or 500:
                Fill("RaRa", "Toy", "SectorAlphaDoor01", "AssaultronRoomDoor", "AssaultronRoomTerminal");
                break;
            case 600 or 610:
                Fill("RaRa", "RaRaVent0610Enter", "RaRaVent0615Exit", "SectorAlphaDoor01");
                break;
            case 620:
                Fill("RobotsSectorAlpha", "RobotsButton", "SectorAlphaDoor01");
                // The wave starts after the fill, so its aliases are filled first.
                Story.StartEncounterWave("RobotsDoor01");
                break;
            case 700 or 750 or 800:
                Fill("RaRa", "SectorAlphaDoor02", "RaRaVent0800Enter", "RaRaVent0815Exit");
                break;
            case 900:
                Fill("RaRa", "Robots0900");
                // Robots0900 gets a single fill and then its collection fill.
                FillCollection("Robots0900");
                break;
            case 970 or 990 or 1050:
                Fill("RaRa", "RaRaVent0970Enter", "RaRaVent0980Exit", "RaRaVent0990Enter",
                    "RaRaVent1000Exit", "RaRaVent1050Enter");
                break;
            case 1000 or 1010:
                Fill("RaRa", "RaRaVent1010Enter", "RaRaVent1015Exit", "PowerArmor", "PowerArmorHelmet");
                break;
            case 1100 or 1150:
                Fill("RaRa", "SectorBravoEntranceDoor", "RaRaVent1200SitFurniture");
                break;
            case 1200:
                Fill("RaRa", "Turrets01", "Turrets02", "TurretMarker1210", "TurretMarker1220");
                // Each turret group gets its collection filled separately.
                FillCollection("Turrets01");
                FillCollection("Turrets02");
                break;
            case 1300 or 1400:
                Fill("RaRa", "RaRaVent1300Enter", "RaRaVent1310Exit", "RaRaItemToDrop");
                break;
            case 1500 or 1510:
                Fill("RaRa", "RaRaVent1500Enter", "RaRaVent1510Peek", "RobotsSectorCharlie",
                    "SectorCharlieDoor", "Toy");
                break;
            case 1520:
                // Stage 1520 fills only the collection, with no single alias fill.
                FillCollection("RobotsSectorCharlie");
                break;
            case 1600:
                Fill("Boss", "RaRa", "RaRaItemToDrop", "RaRaBossCurrentVent", "Toy");
                // The boss wave starts after the boss and its vent aliases are filled.
                Story.StartEncounterWave("Boss");
                break;
            case 1650 or 1700:
                Fill("RaRa", "Boss", "RaRaVent1650Exit");
                break;
            case 1800:
                Fill("Meg");
                break;
        }
    }

    /// <summary>
    /// uint.MaxValue marks a missing alias, and the name is skipped.
    /// </summary>
    private void FillCollection(string name)
    {
        var alias = Story.AliasNamed(name);
        if (alias != uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias);
    }

    /// <summary>
    /// Names are filled in argument order, and unknown names are skipped.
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
