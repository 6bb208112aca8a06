/*
 * Moves a quest on from a terminal alias event and picks a branch at stage 500 based on whether
 * the minion alias holds a living actor. Stage 400 fills the minion collection from plan data, and
 * every stage is then passed to FinishIfCompletionStage.
 */
using Server76.Logic.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public sealed class P01B_Burrows : P01BQuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.P01B_Burrows;
        base.Init(data);
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        // Only the owning player's terminal use of OldTunnelTerminal counts. The target stage
        // comes from the iStageToSet binding (310 if unbound) and is set through Story.SetStage
        // directly, without the already-set check.
        if (actorEntityId != Story.OwningPlayer || kind != "terminal" ||
            aliasId != Story.AliasNamed("OldTunnelTerminal"))
            return false;
        Story.SetStage((ushort)Story.BoundInt("iStageToSet", 310));
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 400)
            Story.TryFillAliasCollectionFromPlan(Story.AliasNamed("MinionCollection"));
        if (stage == 500)
        {
            var minion = Story.GetAliasEntityId(Story.AliasNamed("MinionCollection"));
            // An empty alias (0), a missing actor or a dead actor sends the quest to 9000; a
            // living minion leads to 600.
            if (minion != 0 && Story.World.ActorManager.GetActor(minion) is { IsDead: false })
                Story.SetStage(600);
            else
                Story.SetStage(9000);
        }

        FinishIfCompletionStage(stage);
    }
}
