using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class E06_PocketWatch : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._5327;
        base.Init(eventData);
    }

    // Fills the start aliases from the plan.
    internal override void OnStoryStarted()
    {
        Fill("Player", "Maggie", "RaiderNote", "Marker_MonongahMineExt", "Trigger_MineEntrance");
    }

    // The Colossus alias is bound later, when its corpse dies (HandleStoryActorDeath).
    internal override bool CanAutoFillStoryAlias(uint aliasId) => aliasId != Story.AliasNamed("Colossus");

    // On the Colossus' death between stages 300 and 350: fill the Colossus alias with the corpse,
    // make sure the corpse carries the pocket watch, and set stage 350.
    internal override bool HandleStoryActorDeath(World.Classes.Actor actor, World.Classes.Actor attacker)
    {
        // Acts only while stage 300 is set and 350 is not; once 350 is set, later deaths are
        // ignored.
        if (actor is null || !Story.HasStage(300) || Story.HasStage(350)) return false;

        uint colossusAlias = Story.AliasNamed("Colossus");
        uint colossusBase = Story.Plan.RefAliasDef(colossusAlias)?.CreateObject ?? 0;
        // A missing alias definition yields base 0, which rejects every actor.
        if (colossusBase == 0 || (uint)actor.baseNPCType != colossusBase) return false;

        Story.FillAlias(colossusAlias, actor.EntityId, colossusBase);

        var watchForm = Story.BoundForm("Object_PocketWatch");
        // Adds one watch only when the corpse holds none, whether the item is absent or its count
        // is 0.
        if (watchForm != 0 && actor.Inventory.GetItem(watchForm)?.Count is null or 0)
            Story.World.Inventories.AddItem(actor.EntityId, watchForm, 1);

        // Setting 350 closes the window, so this runs once per quest.
        Story.SetStage(350, true);
        return true;
    }

    // 740 and 760 take the pocket watch back from the owning player; 700, 740 and 760 all
    // close the quest out at stage 9000.
    internal override void OnStoryStage(ushort stage)
    {
        if (stage is not (700 or 740 or 760)) return;

        // Removes the whole held count; nothing happens without an owner actor or a bound watch
        // form.
        if ((stage is 740 or 760) &&
            Story.BoundForm("Object_PocketWatch") is uint watch && watch != 0 &&
            Story.OwnerActor?.Inventory.GetItem(watch)?.Count is uint held and > 0)
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, watch, held);

        // The guard keeps 9000 from being set twice when several closing stages fire.
        if (!Story.HasStage(9000)) Story.SetStage(9000, true);
    }

    private void Fill(params string[] names)
    {
        foreach (string name in names)
        {
            uint alias = Story.AliasNamed(name);
            // uint.MaxValue marks a name the plan lacks; such names are skipped.
            if (alias != uint.MaxValue)
                Story.TryFillAliasFromPlan(alias);
        }
    }
}
