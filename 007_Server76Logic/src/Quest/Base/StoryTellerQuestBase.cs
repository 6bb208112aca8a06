/*
 * A base class for quests driven by a story teller. Init stores the event data, and each
 * ActorJoinQuest passes that data, the quest's index, its start stage and the quest itself to
 * WorldState.StoryTellers.StartQuest, then keeps the returned teller in Story. Attach sets Story
 * directly without starting anything. All other members are virtual hooks for subclasses, and each
 * has a neutral default: most return false, some return their input unchanged or an empty
 * sequence, and the void hooks do nothing. Init must run before a join, or StartQuest receives a
 * null event.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Base;

public abstract class StoryTellerQuestBase : QuestBase
{
    /// <summary>
    /// Written only by Init and read only by ActorJoinQuest; it stays null until Init runs.
    /// </summary>
    private StoryManagerEventData startEvent;

    /// <summary>
    /// Null until ActorJoinQuest or Attach assigns it, and the private setter means only those two
    /// can.
    /// </summary>
    protected StoryTeller.StoryTeller Story { get; private set; }

    /// <summary>
    /// Keeps the event data for later joins, then still runs the base initialization.
    /// </summary>
    public override void Init(StoryManagerEventData eventData)
    {
        startEvent = eventData;
        base.Init(eventData);
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        // Each join overwrites Story with the teller returned for that session, so after several
        // sessions join, the last returned teller is the one kept.
        Story = WorldState.StoryTellers.StartQuest(session, QuestIndex, startStage, startEvent, this);
    }

    /// <summary>
    /// Binds an existing teller without calling StartQuest, so startEvent is not used on this path.
    /// </summary>
    internal void Attach(StoryTeller.StoryTeller teller)
    {
        Story = teller;
    }

    internal virtual void OnStoryStarted()
    {
    }

    internal virtual void OnStoryResumed()
    {
    }

    internal virtual ushort NormalizeStoryStage(ushort requested)
    {
        // Identity default: a requested stage of 10 comes back as 10.
        return requested;
    }

    internal virtual bool TryHandleVirtualStoryStage(ushort requested)
    {
        return false;
    }

    /// <summary>
    /// By default every stage may be entered.
    /// </summary>
    internal virtual bool CanEnterStoryStage(ushort stage)
    {
        return true;
    }

    internal virtual void BeforeStoryStage(ushort stage)
    {
    }

    internal virtual void OnStoryStage(ushort stage)
    {
    }

    internal virtual bool CanAutoFillStoryAlias(uint aliasId)
    {
        // By default every alias may be auto-filled.
        return true;
    }

    internal virtual bool ApplyStoryStageObjectives(ushort stage)
    {
        return false;
    }

    /// <summary>
    /// Like GrantsOwnRewards and PaysSharedRewards, this defaults to false.
    /// </summary>
    internal virtual bool OwnsStoryObjectives => false;

    internal virtual bool WatchesStoryAliasEvent(uint aliasId, string kind)
    {
        return false;
    }

    internal virtual bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        return false;
    }

    internal virtual bool HandleStoryRefActivated(
        Actor actor,
        uint refEntityId,
        uint baseFormId)
    {
        return false;
    }

    internal virtual void HandleStoryObjectHit(Actor attacker, TesObject target)
    {
    }

    internal virtual void HandleStoryActorHit(
        Actor attacker,
        Actor target,
        uint weaponFormId)
    {
    }

    internal virtual void HandleStoryFurnitureEntered(Actor actor, TesObject furniture)
    {
    }

    internal virtual bool HandleStoryTalkingActivatorGreeting(
        Actor actor,
        uint refEntityId,
        uint baseFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryTerminalSelection(StoryTeller.StoryTellerTerminalSelection selection)
    {
        return false;
    }

    internal virtual bool HandleStoryItemPickedUp(
        Actor actor,
        uint itemRefId,
        uint itemBaseFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryBookRead(Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryWorkshopObjectPlaced(Actor actor, TesObject placedObject)
    {
        return false;
    }

    internal virtual bool HandleStoryRadioTuned(Actor actor, float frequency)
    {
        return false;
    }

    internal virtual bool HandleStoryItemEquipped(Actor actor, uint itemFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryItemUnequipped(Actor actor, uint itemFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryWaterCollected(
        Actor actor,
        uint waterSourceRefId,
        uint itemFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryPhotoTaken(
        Actor actor,
        IReadOnlyCollection<uint> targetEntityIds)
    {
        return false;
    }

    internal virtual bool HandleStoryChallengeCompleted(Actor actor, uint challengeFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryExamPassed(
        Actor actor,
        uint terminalRefId,
        uint passScreenBaseId)
    {
        return false;
    }

    internal virtual bool HandleStoryThrownItem(Actor actor, uint itemFormId)
    {
        return false;
    }

    internal virtual bool HandleStoryProjectileImpact(
        Actor actor,
        uint itemFormId,
        Vector3 position,
        uint locationId)
    {
        return false;
    }

    internal virtual bool HandleStoryActorDeath(Actor actor, Actor attacker)
    {
        return false;
    }

    internal virtual bool TryDeferStoryCompletion(ushort stage)
    {
        return false;
    }

    internal virtual bool TryDeferStoryFailure(ushort stage)
    {
        return false;
    }

    internal virtual bool TryGetStoryVariable(string name, out object value)
    {
        // An out parameter must be assigned before returning, so it is set to null even though the
        // lookup reports failure.
        value = null;
        return false;
    }

    internal virtual bool GrantsOwnRewards => false;

    /// <summary>
    /// This is the only boolean property in the class whose default is true.
    /// </summary>
    internal virtual bool PlaysSimpleScenesOnActivation => true;

    internal virtual bool PaysSharedRewards => false;

    internal virtual void OnStoryFinishing(bool failed)
    {
    }

    internal virtual void OnStoryFinished(bool failed)
    {
    }

    internal virtual void OnRelatedStoryQuestCompleted(StoryTeller.StoryTeller completedQuest)
    {
    }

    internal virtual IEnumerable<uint> AdditionalStoryTargetAliases(short objective)
    {
        // Returns an empty sequence, whereas StoryContainerItems returns null, so code that reads
        // both must allow for null from the latter.
        return [];
    }

    internal virtual uint StoryWorldTrackingTarget(short objective, uint aliasId, uint reference)
    {
        // Passes the reference through unchanged and ignores objective and aliasId.
        return reference;
    }

    internal virtual IEnumerable<uint> AdditionalStoryTargetReferences(short objective)
    {
        return [];
    }

    internal virtual IEnumerable<uint> StoryContainerItems(short objective, uint aliasId)
    {
        // Returns null rather than an empty sequence.
        return null;
    }
}
