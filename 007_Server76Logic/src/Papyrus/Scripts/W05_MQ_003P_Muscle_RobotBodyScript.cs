/*
 * Lets an activated selector object set an authored stage of the referenced quest for the
 * activating player, then activate the selector's linked tracker. All three Run overloads funnel
 * into SelectBody, which resolves the actor from the session, the object's interacting actor, or
 * the argument. SelectBody consumes the activation, validates the properties and the player's
 * story teller, and sets the stage. Only when the stage is recorded does it call ActivateTracker,
 * which finds the tracker through the selector's authored REFR linked references and forces an
 * activation on it.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_MQ_003P_Muscle_RobotBodyScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(NetworkHandling.AccountSession session,
        World.Classes.TesObject tesObject)
    {
        SelectBody(session?.ActiveActor, tesObject);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        SelectBody(tesObject?.InteractingActor, tesObject);
    }

    public override void Run(World.Classes.Actor actor,
        World.Classes.TesObject tesObject)
    {
        SelectBody(actor, tesObject);
    }

    /// <summary>
    /// SelectBody needs a player with a session and a selector whose IsActivated is still set. Any
    /// other call returns without changes.
    /// </summary>
    private void SelectBody(World.Classes.Actor actor, World.Classes.TesObject selector)
    {
        if (actor?.Session == null || selector == null || !selector.IsActivated)
            return;

        // The flag is cleared before the checks below, so a single activation is consumed even
        // when those checks reject it, and a repeated call does not process it twice.
        selector.IsActivated = false;

        uint questId = GetObjectProperty("W05_MQ_003P_Muscle");
        int stageToSet = GetIntProperty("StageToSet", -1);
        // StageToSet defaults to -1 and is rejected. Values above 65535 are also rejected, so the
        // later ushort cast cannot wrap.
        if (questId == 0 || stageToSet < 0 || stageToSet > ushort.MaxValue ||
            !worldStateService.StoryTellers.TryResolveQuest(questId, out var quest))
        {
            return;
        }

        var rawTeller = worldStateService.StoryTellers.Get(actor.EntityId, quest);
        ushort stage = (ushort)stageToSet;
        // The teller must be active and must define the stage, and the stage must not be set yet,
        // so each selector choice applies at most once per player.
        if (rawTeller?.Active != true || !rawTeller.DefinesStage(stage) || rawTeller.HasStage(stage))
            return;

        rawTeller.SetStage(stage, true);
        // The stage is checked again after SetStage, and the tracker is activated only once the
        // teller actually shows the stage.
        if (!rawTeller.HasStage(stage))
            return;

        ActivateTracker(actor, selector);
        Common.Logging.Write(Common.LogLevel.Stub,
            "W05_MQ_003P_Muscle_RobotBodyScript: player {0} selected stage {1} through {2}.", Server76.Common.TypeHelpers.ToHex(actor.EntityId), stage, Server76.Common.TypeHelpers.ToHex(selector.EntityId));
    }

    /// <summary>
    /// Reads the link keyword from a property, looks it up in the source REFR's linked references,
    /// and sends a forced activation of the linked tracker on behalf of the selector. A missing
    /// keyword, REFR, link or form ID ends the method silently.
    /// </summary>
    private void ActivateTracker(World.Classes.Actor actor, World.Classes.TesObject selector)
    {
        uint trackerPropertyId = GetObjectProperty("W05_MQ_003P_Muscle_LinkedTracker");
        // The activation may come from a placed copy. Its authored
        // link still lives on the REFR signature, not the runtime entity.
        uint sourceFormId = selector.originalFormID != 0 ? selector.originalFormID : selector.EntityId;
        var sourceRefr = worldStateService.DataService.Get<ESM.Signatures.REFR>(sourceFormId);
        if (trackerPropertyId == 0 ||
            sourceRefr?.Linkedreferences == null ||
            !sourceRefr.Linkedreferences.TryGetValue(trackerPropertyId, out uint trackerFormId) ||
            trackerFormId == 0)
        {
            return;
        }

        var tracker = worldStateService.ObjectManager.GetByOriginalFormId(trackerFormId, actor.LocationId);
        // If no live object for the tracker form exists in the actor's location, its form ID is
        // used as the target entity ID instead.
        uint trackerEntityId = tracker?.EntityId ?? trackerFormId;

        worldStateService.StateActivators.ActivateRef(actor.Session, new Data.Snapshots.Messages.RequestActivateRefMsg
        {
            forceActivation = true,
            choiceIndex = byte.MaxValue,
            targetObjectEID = trackerEntityId
        }, selector.EntityId);
    }

    public override void Dispose()
    {
    }
}
