/*
 * Moves a quest forward from actor deaths and stage changes. When the story starts, it fills the
 * player alias and another named alias. When the key guard dies, the guard is given the
 * throne-room key if it holds none, and stage 550 is set. After stage 800, once every actor in
 * both the Dagger and Lieutenants aliases is dead, stage 850 is set. Each stage fills the aliases
 * that stage needs, through two helpers that look aliases up by name.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public sealed class BS01_Arms : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        // The index is assigned before base.Init runs, so base initialization already sees this
        // quest's index.
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BS01_Arms_Notes;
        base.Init(eventData);
    }
    internal override void OnStoryStarted()
    {
        Fill("Player", "Rahmani");
    }

    internal override bool HandleStoryActorDeath(Actor actor, Actor? attacker)
    {
        if (actor == null)
        {
            return false;
        }
        uint keyGuard = Story.GetAliasEntityId(Story.AliasNamed("KeyGuard"));
        // The guard on stage 550 makes a repeated death event for the key guard do nothing after
        // the first.
        if (actor.EntityId == keyGuard && !Story.HasStage(550))
        {
            uint key = Story.BoundForm("BS01_Arms_ThroneRoomKey");
            // The key is added only when the binding resolves to a non-zero form and the corpse
            // holds none, so it never ends up with two keys.
            if (key != 0 && (actor.Inventory.GetItem(key)?.Count ?? 0) == 0)
            {
                Story.World.Inventories.AddItem(actor.EntityId, key, 1, -2,
                    transferReason: ItemTransferReason.AddedByStoryTeller, supressFanfare: true);
            }
            Story.SetStage(550, true);
            // Returning true marks the death as handled by this quest.
            return true;
        }

        // This check runs on any story actor death, and stage 850 is set only once.
        if (Story.HasStage(800) && !Story.HasStage(850)
            && Story.AliasActorsAllDead(Story.AliasNamed("Dagger"))
            && Story.AliasActorsAllDead(Story.AliasNamed("Lieutenants")))
        {
            Story.SetStage(850, true);
            return true;
        }
        return false;
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
        case 350:
            Fill("Marker_DaggersDenExt", "DenExtDoor");
            break;
        case 400:
            FillCollection("BloodEagles");
            break;
        case 500:
            Fill("KeyGuard", "ThroneDoor");
            break;
        case 600:
            Fill("Dagger");
            FillCollection("Lieutenants");
            break;
        // Stages 700 and 850 both fill the supply crate alias.
        case 700:
        case 850:
            Fill("SupplyCrate");
            break;
        case 800:
            Fill("Dagger");
            FillCollection("Lieutenants");
            break;
        case 900:
            Fill("Jennie_Treehouse", "Rahmani", "Shin");
            break;
        case 960:
            // Stage 9000 is set only if it is not already set.
            if (!Story.HasStage(9000))
            {
                Story.SetStage(9000, true);
            }
            break;
        }
    }

    private void FillCollection(string name)
    {
        uint alias = Story.AliasNamed(name);
        // A name that resolves to uint.MaxValue is skipped, so the collection is not filled.
        if (alias != uint.MaxValue)
        {
            Story.TryFillAliasCollectionFromPlan(alias);
        }
    }

    private void Fill(params string[] names)
    {
        foreach (string name in names)
        {
            // Each name is looked up on its own, so an unresolved name is skipped without stopping
            // the names after it.
            uint alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(alias);
            }
        }
    }
}
