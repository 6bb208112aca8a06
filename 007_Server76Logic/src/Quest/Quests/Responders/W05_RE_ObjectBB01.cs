/*
 * On start, a timer polls until the owner is within ApproachDistance of the Child alias and then
 * plays the first greeting once. Polling stops after the greeting, when the quest turns inactive,
 * or when stage 200 is reached. Picking up the Toy alias queues the child's Response scene leading
 * to stage 200, or sets that stage directly. approachTimerId is shared by the arming step, the
 * timer callback and the cleanup that runs on finishing and on disposal.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

public sealed class W05_RE_ObjectBB01 : StoryTellerQuestBase
{
    // The child's first greeting, played once the player approaches.
    private const uint FirstGreetingInfo = 5716092;
    private const ushort ToyPickedUpStage = 200;
    // The greeting plays once the player is within this distance of the child;
    // the distance is checked on a repeating timer.
    private const float ApproachDistance = 600f;
    /// <summary>
    /// A value of 0 means no timer is pending; greeted and reacted each make their action happen at
    /// most once.
    /// </summary>
    private uint approachTimerId;
    private bool greeted, reacted;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.W05_RE_ObjectBB01;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        ArmApproachGreeting();
    }

    internal override void OnStoryFinishing(bool failed)
    {
        ClearApproachTimer();
    }

    public override void Dispose()
    {
        ClearApproachTimer();
        base.Dispose();
    }

    private void ArmApproachGreeting()
    {
        // Refuses to arm a second timer while one is pending, which keeps a single polling chain.
        if (greeted || approachTimerId != 0 || !Story.Active)
            return;
        approachTimerId = Story.World.TimerService.CreateTimer(1, _ =>
        {
            // The ID is cleared first so that the rearm below passes the pending-timer guard.
            approachTimerId = 0;
            if (greeted || !Story.Active || Story.CurrentStage >= ToyPickedUpStage)
                return;
            if (!TryPlayFirstGreetingIfNear())
                ArmApproachGreeting();
        });
    }

    private bool TryPlayFirstGreetingIfNear()
    {
        Actor? player = Story.OwnerActor;
        uint childAlias = Story.AliasNamed("Child");
        if (player == null || childAlias == uint.MaxValue)
            return false;
        // The alias is refilled from the plan on each check, so a child filled after the start can
        // still be found.
        Story.TryFillAliasFromPlan(childAlias);
        uint childId = Story.GetAliasEntityId(childAlias);
        Actor? child = childId != 0 ? Story.World.ActorManager.GetActor(childId) : null;
        // A child in another location never triggers the greeting, whatever its coordinates.
        if (child == null || child.LocationId != player.LocationId)
            return false;
        // A distance of exactly 600 still counts as near; at 600.1 the timer keeps polling.
        if (Vector3.Distance(player.Position, child.Position) > ApproachDistance)
            return false;
        // If the dialogue fails, greeted stays false and the timer keeps polling.
        greeted = Story.World.DialogueManager.PlayDialogAll(
            FirstGreetingInfo, child, Story.OwningPlayer);
        if (greeted)
            Logging.Write(LogLevel.Information,
                "W05_RE_ObjectBB01: played FirstGreeting 0x{0:X8} for child 0x{1:X8} on approach",
                FirstGreetingInfo, childId);
        return greeted;
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => kind == "pickedup" && aliasId == Story.AliasNamed("Toy");

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "pickedup" || aliasId != Story.AliasNamed("Toy") || reacted
            || !Story.Active || Story.CurrentStage >= ToyPickedUpStage)
            return false;
        // Set before queuing, so a later pickup event cannot queue the scene again.
        reacted = true;
        // Play the child's response scene, or set the stage directly when no
        // scene can be queued.
        if (!Story.TryQueueSimpleScene("Response", Story.AliasNamed("Child"),
            ToyPickedUpStage, allowReplay: false))
            Story.SetStage(ToyPickedUpStage);
        return true;
    }

    private void ClearApproachTimer()
    {
        if (approachTimerId == 0)
            return;
        Story.World.TimerService.Delete(approachTimerId);
        approachTimerId = 0;
    }
}
