/*
 * Advances a story quest from player actions: picking up items, reading one book, and activating
 * two alias references each set a stage, and every stage change restocks story containers, can
 * chain into a follow-up stage and updates objectives. The static stage rules take a stage-done
 * predicate and are called with Story.HasStage, so they read the live stage set. Containers are
 * stocked only while CurrentStage is in 200–209 or 210–299, and an item is added only when
 * ContainerHasItem reports it absent for the owning player.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTNS01_Intro : Server76.Logic.Quest.Base.StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.MTNS01_Intro; // 0x6D
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // Fills every reference alias, then restocks and sets the keyword, so a story that already
        // holds stage 420 or 500 when it starts gets the same keyword that OnStoryStage sets when
        // those stages arrive.
        foreach (var alias in Story.Definition.RefAliases)
            Story.TryFillAliasFromPlan(alias.Id);
        StockRemainingItems();
        if (Story.HasStage(420) || Story.HasStage(500))
            Story.OwnerActor.SetKeyword("0x003AEF9D");
    }

    /// <summary>
    /// Aliases 61, 77, 81 and 94 are kept from auto-fill; any other id is allowed.
    /// </summary>
    internal override bool CanAutoFillStoryAlias(uint aliasId) =>
        aliasId is not (61 or 77 or 81 or 94);

    internal override void OnStoryStage(ushort stage)
    {
        StockRemainingItems();
        if (stage is 420 or 500)
            Story.OwnerActor.SetKeyword("0x003AEF9D");
        if (stage == 401)
            Story.StartEncounterWave("Wave 1");
        // Chains stages: arriving at 206 when 201 is already done yields 210, which is set unless
        // already held; stage 420 always leads to 500.
        if (NextStage(stage, Story.HasStage) is var next and not 0 && !Story.HasStage(next))
            Story.SetStage(next, true);
    }

    internal override bool HandleStoryRefActivated(Actor player, uint reference, uint baseForm)
    {
        // A null player or anyone but the owning player is ignored.
        if (player?.EntityId != Story.OwningPlayer) return false;
        var rose = Story.GetAliasEntityId(65);
        var loudspeaker = Story.GetAliasEntityId(103);
        if (reference != rose && reference != loudspeaker) return false;
        // Alias 65 resolves through the actor manager and alias 103 through the object manager.
        var refObject = reference == rose
            ? Story.World.ActorManager.GetActor(reference)
            : Story.World.ObjectManager.TryGet(reference);
        // Comparing squared distance against 512 squared keeps the range check at 512 units.
        if (refObject == null || refObject.LocationId != player.LocationId ||
            System.Numerics.Vector3.DistanceSquared(refObject.Position, player.Position) > 512f * 512f) return false;
        // A rose activation outside the 500–599 window falls through to the stage-100 check below.
        if (reference == rose && Story.HasStage(500) && !Story.HasStage(600))
            return Story.TryQueueSimpleScene("Rose_EndScene", 65, 600);
        return Story.HasStage(100) && !Story.HasStage(200) &&
               Story.TryQueueSimpleScene("Loudspeaker_StartScene", 65, 200);
    }

    internal static bool HasPartOne(Func<ushort, bool> done) => done(211) || done(220);
    internal static bool HasPartTwo(Func<ushort, bool> done) => done(213) || done(225);

    /// <summary>
    /// Example: stage 213 arrives with 211 done, so part one holds via 211 and part two via 213,
    /// giving 300.
    /// </summary>
    internal static ushort NextStage(ushort stage, Func<ushort, bool> done) => stage switch
    {
        201 or 206 when done(201) && done(206) => 210,
        211 or 213 or 220 or 225 when HasPartOne(done) && HasPartTwo(done) => 300,
        420 => 500,
        _ => 0
    };

    internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        if (actor?.EntityId != Story.OwningPlayer) return false;
        var stage = PickupStage(itemBaseFormId, Story.HasStage);
        if (stage != 0 && !Story.HasStage(stage)) Story.SetStage(stage, true);
        // Returns true for any mapped item, even when its stage was already set.
        return stage != 0;
    }

    /// <summary>
    /// Example: with 210 done, neither part found and 300 not reached, item 2959521 yields 211;
    /// once part one holds, that item yields 0.
    /// </summary>
    internal static ushort PickupStage(uint item, Func<ushort, bool> done) => item switch
    {
        2959521 when CollectingParts(done) && !done(300) && !HasPartOne(done) => 211,
        2961964 when CollectingParts(done) && !done(300) && !HasPartTwo(done) => 213,
        3040923 when done(200) && !done(210) => 201,
        _ => 0
    };

    /// <summary>
    /// True from stage 210 on, or as soon as either part has been found.
    /// </summary>
    private static bool CollectingParts(Func<ushort, bool> done) =>
        done(210) || HasPartOne(done) || HasPartTwo(done);

    private void StockRemainingItems()
    {
        if (Story.CurrentStage is >= 200 and < 210)
            Stock("Corpse", 3040923, 3862431);
        if (Story.CurrentStage is >= 210 and < 300)
        {
            if (!HasPartOne(Story.HasStage)) Stock("Container01", 2959521);
            if (!HasPartTwo(Story.HasStage)) Stock("Container02", 2961964);
        }
    }

    /// <summary>
    /// Yields nothing; container stock comes from Stock instead.
    /// </summary>
    internal override IEnumerable<uint> StoryContainerItems(short objective, uint aliasId)
        => Array.Empty<uint>();

    internal override bool HandleStoryBookRead(Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        // The book only counts between stages 200 and 210, and re-reading it still returns true.
        if (actor?.EntityId != Story.OwningPlayer || itemBaseFormId != 3862431 ||
            !Story.HasStage(200) || Story.HasStage(210)) return false;
        if (!Story.HasStage(206)) Story.SetStage(206, true);
        return true;
    }

    internal override IEnumerable<uint> AdditionalStoryTargetAliases(short objective)
    {
        var alias = objective switch
        {
            200 or 205 => "Corpse",
            211 => "Container01",
            213 => "Container02",
            _ => null
        };
        // uint.MaxValue from AliasNamed means the name did not resolve, so no target is yielded.
        if (alias != null && Story.AliasNamed(alias) is var id && id != uint.MaxValue)
            yield return id;
    }

    private void Stock(string container, params uint[] items)
    {
        var alias = Story.AliasNamed(container);
        // Stops when the alias name is unknown or the alias cannot be filled; an entity id of 0 or
        // uint.MaxValue likewise means no entity.
        if (alias == uint.MaxValue || !Story.TryFillAliasFromPlan(alias))
            return;
        var entity = Story.GetAliasEntityId(alias);
        if (entity == 0 || entity == uint.MaxValue)
            return;
        // The container is created before any item is added to it.
        Story.World.Inventories.CreateContainer(entity);
        foreach (var item in items)
            if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, item))
                Story.World.Inventories.AddOwnerScopedContainerItem(entity, Story.OwnerActor, item);
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Each stage completes the objectives before it and shows the next; every stage from 210
        // to 225 recomputes both part objectives from the current stage set, and stages without a
        // case change nothing yet still return true.
        switch (stage)
        {
            case 50: Display(50); break;
            case 100: Complete(50); Display(100); break;
            case 200: Complete(50); Complete(100); Display(200); break;
            case 201:
                Complete(200);
                // Objective 205 is shown only while the book-read stage 206 is missing.
                if (!Story.HasStage(206)) Display(205);
                break;
            case 205:
                if (!Story.HasStage(206)) Display(205);
                break;
            case 206:
                Complete(205);
                break;
            case 210:
            case 211:
            case 213:
            case 220:
            case 225:
                Complete(200);
                Complete(205);
                if (HasPartOne(Story.HasStage)) Complete(211); else Display(211);
                if (HasPartTwo(Story.HasStage)) Complete(213); else Display(213);
                break;
            case 300: Complete(211); Complete(213); Display(300); break;
            case 400: Complete(300); Display(400); break;
            case 401: Complete(400); Display(410); break;
            case 410: Complete(410); Display(420); break;
            case 420:
            case 500: Complete(420); Display(500); break;
            case 600: Complete(500); break;
        }
        return true;
    }

    private void Display(short objective) => Story.DisplayObjective(objective);
    private void Complete(short objective) => Story.CompleteObjective(objective);
}
