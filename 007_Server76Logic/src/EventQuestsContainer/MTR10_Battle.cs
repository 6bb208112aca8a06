/*
 * Runs a robot-versus-robot public event by turning world conditions and player activations into
 * stages on a shared story. Each tick reads the first active participant, moves stage 10 to 100
 * once Robot01 is at half health or less, and moves to 180 after keycard stages 170 and 171.
 * Activations map the touched object to an alias of the activating player's participant, record
 * keycard insertions, and end the quest at the shutdown alias.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System;
using System.Linq;

namespace Server76.Logic.EventQuestsContainer;

public sealed class MTR10_Battle : GenericPublicEventQuest
{
    protected override Quests GenericQuestIndex => Quests.MTR10_01EventRobotvsRobot;
    protected override uint GenericQuestFormId => 0x0033_1ab2; //MTR10_01EventRobotvsRobot

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);

        // Only the first participant drives the tick logic; with no participants, nothing past the
        // base tick runs.
        var active = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (active == null)
            return;

        // Stage 10: advance once the first robot is alive at 50% health or less
        var enemyActorId = active.GetAliasEntityId(active.AliasNamed("Robot01"));
        // An id of 0 means the alias holds no entity, so no actor lookup is made.
        var enemyActor = enemyActorId != 0 ? worldState.ActorManager.GetActor(enemyActorId) : null;
        if (SharedStory.CurrentStage == 10 && enemyActor != null && !enemyActor.IsDead && enemyActor.GetHealthPercentage() <= 50)
            SharedStory.SetStage(100, 0, false);

        // If individual player progressed a stage, share it that it doesn't get stuck
        var maxIndividualStage = active.CurrentStage;
        // This only raises the shared stage: a participant at 150 with the shared stage at 100
        // sets 150, while a participant behind changes nothing.
        if (maxIndividualStage > SharedStory.CurrentStage)
            SharedStory.SetStage(maxIndividualStage);

        if (active.HasStage(170) && active.HasStage(171) && !active.HasStage(180))
            SharedStory.SetStage(180);
    }

    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        base.HandleActivation(tesObject, interactingActor);
        if (tesObject == null || interactingActor == null)
            return;

        // Tick uses the first participant, but here it is the one owned by the activating actor.
        var person = SharedStory?.ActiveParticipants.FirstOrDefault(value => value.OwningPlayer == interactingActor.EntityId);
        if (person == null)
            return;

        // uint.MaxValue marks an object that is not an alias; it gives an empty name, which no
        // branch below matches.
        var aliasId = person.AliasSnapshot().FirstOrDefault(value => value.EntityId == tesObject.EntityId)?.AliasId ?? uint.MaxValue;
        var aliasName = (aliasId != uint.MaxValue ? person.Plan.AliasName(aliasId) : string.Empty);
        if (aliasName.Contains("KeyPadAlpha", StringComparison.OrdinalIgnoreCase))
        {
            var keycardFormId = person.BoundForm("MTR10KeycardAlpha");
            // A missing item makes the null-conditional count null, so the comparison is false and
            // no stage is set.
            if (keycardFormId != 0 && interactingActor.Inventory.GetItem(keycardFormId)?.Count > 0)
                SharedStory.SetStage(170); // Alpha Keycard inserted
        }
        else if (aliasName.Contains("KeyPadBeta", StringComparison.OrdinalIgnoreCase))
        {
            var keycardFormId = person.BoundForm("MTR10KeycardBeta");
            if (keycardFormId != 0 && interactingActor.Inventory.GetItem(keycardFormId)?.Count > 0)
                SharedStory.SetStage(171); // Beta Keycard inserted
        }
        else if (aliasName.Contains("Shutdown", StringComparison.OrdinalIgnoreCase))
        {
            // Advance the robot shutdown sequence only once both objectives are complete
            if (person.HasStage(170) && person.HasStage(171))
            {
                SharedStory.SetStage(190);
                SharedStory.SetStage(200);
                SharedStory.CompleteQuest();
                IsRunning = false;
                ReadyForCleanUp = true;
            }
        }
    }
}
