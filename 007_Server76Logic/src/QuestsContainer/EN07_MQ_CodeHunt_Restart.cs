/*
 * On start, resumes EN07_MQ_CodeHunt for the owning actor, then stops this quest when a timer of
 * length 1.0 fires.
 */
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.QuestsContainer;

/// <summary>Restart helper for a failed/stopped EN07_MQ_CodeHunt.</summary>
public sealed class EN07_MQ_CodeHunt_Restart : ENQuestPlanBase
{
    protected override uint FormId => 0x001A0EDD;
    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // Copying Story into a local pins the teller that the timer callback later stops.
        StoryTeller.StoryTeller target = Story;
        EN07_MQ_CodeHunt.Resume(target.World, target.OwnerActor);
        target.World.TimerService.CreateTimer(1.0, _ => target.StopQuest());
    }
}
