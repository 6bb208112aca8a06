/*
 * Base for responder quests: a subclass supplies only its quest index, which Init copies into
 * QuestIndex before base initialization. The start hook fills aliases and stage handling depends
 * on the quest's fragments. Subclasses get guarded stage changes and objective helpers that act on
 * the story directly.
 */
using Server76.Common;
using Server76.Common.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Linq;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Quest.Quests.Responders;

public abstract class RespondersQuestBase : StoryTellerQuestBase
{
    protected abstract FormIDRemapper.FormIndexLists.Quests RespondersQuestIndex { get; }

    /// <summary>Fills the Player alias with the owning actor, then every reference
    /// alias from the quest's plan.</summary>
    internal override void OnStoryStarted()
    {
        uint player = Story.AliasNamed("Player");
        // uint.MaxValue marks a missing alias; the Player alias is left unfilled when it is
        // missing or when there is no owner.
        if (player != uint.MaxValue && Story.OwnerActor != null)
            Story.FillAlias(player, Story.OwnerActor.EntityId);
        foreach (var alias in Story.Definition.RefAliases)
            Story.TryFillAliasFromPlan(alias.Id);
    }

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = RespondersQuestIndex;
        base.Init(eventData);
    }

    /// <summary>A stage is handled when the quest defines a fragment for it.</summary>
    internal override bool ApplyStoryStageObjectives(ushort stage) => Story.HasStageFragment(stage);

    protected bool SetStage(ushort stage)
    {
        // Returns false for stage 0, for a stage already reached or for one the quest does not
        // define, so a second call with the same stage returns false.
        if (stage == 0 || Story.HasStage(stage) || !Story.DefinesStage(stage))
            return false;
        Story.SetStage(stage);
        return true;
    }

    protected void Display(short objective) => Story.SetObjective(objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Initial);

    protected void Complete(short objective) => Story.SetObjective(objective, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Complete);

    protected void Transition(short completed, short displayed)
    {
        // The old objective is completed before the next one is displayed.
        Complete(completed);
        Display(displayed);
    }
}
