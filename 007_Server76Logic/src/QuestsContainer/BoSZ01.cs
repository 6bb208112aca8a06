/*
 * Advances a quest from a terminal selection and, at stage 200, takes in the carried technical
 * documents to choose between two outcomes.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public sealed class BoSZ01 : StoryTellerQuestBase
{
    private const uint VertibotTerminalBase = 1591811;
    private const ushort CacheMenuItem = 5;
    private const uint TechnicalDocument = 1559642;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BoSZ01;
        base.Init(eventData);
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // Only the owning player's choice of the cache item counts, and only once before 200.
        if (selection == null || selection.ActorEntityId != Story.OwningPlayer
            || selection.TerminalBaseId != VertibotTerminalBase
            || selection.MenuItemId != CacheMenuItem || Story.HasStage(150) || Story.HasStage(200))
        {
            return false;
        }
        Story.SetStage(150, true);
        return false;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage != 200 || Story.HasStage(300) || Story.HasStage(310))
        {
            return;
        }
        // Every carried document is removed and the count picks the stage: 3 documents give 310,
        // while 1 or none give 300. The 300/310 guard keeps a repeated stage 200 from removing
        // items twice.
        uint documents = Story.OwnerActor?.Inventory?.GetItem(TechnicalDocument)?.Count ?? 0;
        if (documents > 0)
        {
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, TechnicalDocument, documents, true);
        }
        Story.SetStage(documents >= 2 ? (ushort)310 : (ushort)300, true);
    }
}
