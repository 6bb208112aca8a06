/*
 * Helper quest that fills every reference alias on start. When the owning player activates a
 * transponder alias, it queues that beacon's scene and advances the parent BoS03 quest by one
 * beacon stage.
 */
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using System;

namespace Server76.Logic.QuestsContainer;

public sealed class BoS03_Transponders : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BoS03_Transponders;
        base.Init(eventData);
    }
    internal override void OnStoryStarted()
    {
        foreach (RefAlias alias in Story.Definition.RefAliases)
        {
            Story.TryFillAliasFromPlan(alias.Id);
        }
    }
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
    {
        return kind == "activated" && IsTransponder(aliasId);
    }
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "activated" || actorEntityId != Story.OwningPlayer || !IsTransponder(aliasId))
        {
            return false;
        }

        var parent = Story.World.StoryTellers.Get(Story.OwningPlayer, Common.FormIDRemapper.FormIndexLists.Quests.BoS03);
        // With no active BoS03 the event is still reported as handled, but nothing else happens.
        if (parent?.Active != true)
        {
            return true;
        }
        // Scene names use the alias id plus one as two digits, e.g. alias 0 queues
        // BoS03_Transponders_01.
        Story.TryQueueSimpleScene($"BoS03_Transponders_{aliasId + 1:00}", aliasId, 0);
        ushort next = NextBeaconStage(aliasId, parent.CurrentStage);
        if (next != 0)
        {
            parent.SetStage(next, true);
        }
        return true;
    }

    internal static ushort NextBeaconStage(uint aliasId, ushort currentStage)
    {
        // Beacons must be activated in alias order 0 to 4: alias 2 at stage 210 returns 0, so the
        // parent stage does not change, while alias 4 at 240 returns 300.
        return aliasId switch
        {
            0 when currentStage == 200 => 210,
            1 when currentStage == 210 => 220,
            2 when currentStage == 220 => 230,
            3 when currentStage == 230 => 240,
            4 when currentStage == 240 => 300,
            _ => 0
        };
    }

    private bool IsTransponder(uint aliasId)
    {
        return Story.Plan.AliasName(aliasId)?.Contains("transponder",
            StringComparison.OrdinalIgnoreCase) == true;
    }

}
