/*
 * Fills story aliases from the plan stage by stage and counts explosive breaker activations. On
 * start and on each listed stage, alias names are resolved and filled in order, unknown names are
 * skipped, and unlisted stages fill nothing. While the current stage is 1700–1799, activations by
 * the owning player of distinct references in the ExplosiveBreakers collection are recorded. Once
 * every reference has been activated, objective 1705 is completed and stage 1745 is set once.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>"Scavenger's Mercy": the Burrows welcome note leads Fisher to the core room.</summary>
public sealed class W05_MQR_201P : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.W05_MQR_201P;
        base.Init(eventData);
    }
    internal override void OnStoryStarted() =>
        Fill("currentPlayer", "Lou", "Fisher", "LouNote", "CraterCoreEntranceDoor");

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100:
                Fill("LouNote", "CraterCoreEntranceDoor", "Fisher");
                break;
            case 200 or 300 or 400:
                Fill("Fisher", "FisherTerminal", "Kogan", "CraterWatchstationMarker");
                break;
            case 500 or 600:
                Fill("Kogan", "Fisher", "FisherRadioMarker");
                break;
            case 700:
                Fill("Fisher", "FisherRadioMarker");
                break;
            case 800 or 860:
                Fill("FisherRadioMarker", "WeaselStartMarker", "LouMineEntranceDoor");
                break;
            case 900 or 1000:
                Fill("LouMineEntranceDoor", "Weasel", "LouIntercomTrigger", "LouIntercom");
                break;
            case 1100 or 1200 or 1300:
                Fill("Weasel", "Lou", "LouIntercom", "LouIntercomTrigger", "WallFurniture01",
                    "WallActivator01", "WeaselWall01DialogueMarker", "WeaselWall01SafetyMarker");
                break;
            case 1400 or 1410 or 1420:
                Fill("Weasel", "WallFurniture01", "WallActivator01", "DeathTrap01Trigger", "DeathTrap02Trigger", "DeathTrap03ATrigger");
                break;
            case 1500 or 1510:
                Fill("Weasel", "fogCrawler", "TurretsDeathTrap", "DeathTrap03ATrigger", "DeathTrap03BTrigger", "DeathTrap03CTrigger", "DeathTrap03DTrigger", "RespawnCheckPoint01");
                // After the single fills, the turret alias also gets its whole collection filled.
                FillCollection("TurretsDeathTrap");
                break;
            case 1600 or 1620:
                Fill("Weasel", "WallFurniture02", "WallActivator02", "WeaselWall02Trigger", "WeaselWall02DialogueMarker");
                break;
            case 1700 or 1705:
                Fill("Lou", "Weasel", "ExplosiveBreakers", "ApproachingLouTrigger", "LouRoomMarker01");
                break;
            case 1800:
                Fill("Lou", "Weasel", "ExplosiveBreakers");
                break;
            case 1900:
                Fill("Meg", "Gail", "CraterCoreDoorMarker");
                break;
        }
    }

    /// <summary>
    /// Holds entity ids, so activating the same breaker twice counts once. The set is never cleared
    /// for the life of this instance.
    /// </summary>
    private readonly HashSet<uint> disabledBreakers = [];

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        var breakers = Story.AliasNamed("ExplosiveBreakers");
        // Only activations of the breaker alias by the owning player while the stage is at least
        // 1700 and below 1800 are handled.
        if (aliasId != breakers || kind != "activated" || actorEntityId != Story.OwningPlayer ||
            Story.CurrentStage < 1700 || Story.CurrentStage >= 1800) return false;
        var all = Story.LocationCollectionReferences(breakers);
        // With an empty collection or a target outside it, the event is left unconsumed.
        if (all.Count == 0 || !all.Contains(targetEntityId)) return false;
        disabledBreakers.Add(targetEntityId);
        // For example, with three references the third distinct activation completes the
        // objective. Stage 1745 guards against repeating it.
        if (disabledBreakers.Count >= all.Count && !Story.HasStage(1745))
        {
            Story.CompleteObjective(1705);
            Story.SetStage(1745, true);
        }
        return true;
    }

    private void FillCollection(string name)
    {
        var alias = Story.AliasNamed(name);
        // uint.MaxValue marks a name with no alias, which is skipped.
        if (alias != uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias);
    }

    /// <summary>
    /// Names are filled in argument order, and unknown names are skipped without error.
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
