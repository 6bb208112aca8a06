/*
 * Base for these story quests, with helpers that set actor values by binding name, push objective
 * changes and teach crafting recipes. Each helper resolves names through Story.BoundForm and skips
 * its work when the form does not resolve to a nonzero id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer;

public abstract class FFStoryTellerQuestBase : StoryTellerQuestBase
{
    protected void SetActorValue(string binding, float value = 1f)
    {
        uint avif = Story.BoundForm(binding);
        // Nothing happens when the binding resolves to 0 or the quest has no owner actor.
        if (avif != 0 && Story.OwnerActor != null)
        {
            // The flag passed is true for any nonzero value, and the last argument is the value
            // truncated to an int and clamped to the short range. Example: the default 1f passes
            // true and 1.
            Story.OwnerActor.SetActorValue(
                avif, value, value != 0f,
                0f, 0f, 0f,
                (short)Math.Clamp((int)value, short.MinValue, short.MaxValue));
        }
    }

    protected void ApplyObjectives(params (short Id, bool Completed)[] changes)
    {
        var supported = new List<(short, QuestObjectiveState, QuestObjectiveInstanceEvent)>();
        foreach (var (id, completed) in changes)
        {
            // Objective ids the quest definition lacks are silently dropped, so callers may list
            // ids that only some definitions have.
            if (!Story.DefinesObjective(id)) continue;
            var state = completed
                ? QuestObjectiveState.Displayed | QuestObjectiveState.Completed
                : QuestObjectiveState.Displayed;
            supported.Add((id, state,
                completed
                    ? QuestObjectiveInstanceEvent.Completed
                    : QuestObjectiveInstanceEvent.Added));
        }
        // All changes are sent in one call, even when none survived the filter.
        Story.SetObjectives(supported);
    }

    protected void LearnRecipe(string binding)
    {
        var actor = Story.OwnerActor;
        uint recipe = Story.BoundForm(binding);
        uint cobj = Story.World.DataService.GetCOBJIndex(recipe);
        // Skips when the owner has no session, the binding or recipe index resolves to 0, or the
        // recipe is already known, so a repeat call sends no duplicate message.
        if (actor?.Session == null || recipe == 0 || cobj == 0 ||
            actor.known_COBJ_Recipes.Contains(cobj))
        {
            return;
        }

        // The recipe is recorded as known before the sync message is queued, so later calls see it
        // as already learned.
        actor.known_COBJ_Recipes.Add(cobj);
        Story.World.QueueService.Queue(actor.Session,
            Data.Snapshots.MessageTransformer.New<
                Data.Snapshots.Messages.SyncLearnedRecipesMsg>(message =>
            {
                message.LearnedRecipeID = recipe;
                message.ShowNotification = true;
            }));
    }
}
