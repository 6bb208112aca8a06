/*
 * Binds the player alias when the story starts. At stage 2000 it finds the owning player's
 * COMP_Quest_Outtro_Full_Astronaut story and, if that story is active, sets its stage 9100, which
 * records the finale actor value and moves to 9999.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;

public sealed class COMP_Quest_Camp_Full_Astronaut : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.COMP_Quest_Camp_Full_Astronaut;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // uint.MaxValue is treated as "no such alias", so filling is skipped then, or when there
        // is no owner actor.
        var playerAlias = Story.AliasNamed("Alias_Player");
        if (playerAlias != uint.MaxValue && Story.OwnerActor is not null)
        {
            Story.FillAlias(playerAlias, Story.OwnerActor.EntityId, 0, 0);
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage != 2000)
        {
            return;
        }

        var outroFormId = Story.BoundForm("pCOMP_Quest_Outtro_Full_Astronaut");
        if (outroFormId == 0 || !Story.World.StoryTellers.TryResolveQuest(outroFormId, out var outroQuest))
        {
            return;
        }

        var outro = Story.World.StoryTellers.Get(Story.OwningPlayer, outroQuest);
        if (outro?.Active == true && !outro.HasStage(9100))
        {
            outro.SetStage(9100, true);
        }
    }
}
