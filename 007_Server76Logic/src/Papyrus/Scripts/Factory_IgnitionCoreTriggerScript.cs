/*
 * Inserts an ignition core into a factory machine. Each of the three Run overloads picks an actor
 * (session's active actor, the trigger's interacting actor, or the given actor) and calls
 * InsertCore. InsertCore consumes the activation, checks the actor's inventory for a core, and
 * shows a "no cores" message box if none is held. It then advances a quest stage and asks
 * ActivateLinkedMachine to force-activate the reference linked to the trigger.
 */
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class Factory_IgnitionCoreTriggerScript (VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(NetworkHandling.AccountSession session, TesObject tesObject)
    {
        InsertCore(session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        InsertCore(tesObject?.InteractingActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        InsertCore(actor, tesObject);
    }

    private void InsertCore(Actor actor, TesObject trigger)
    {
        if (actor?.Session == null || trigger == null || !trigger.IsActivated)
        {
            return;
        }

        // CK: if has core: text, then change quest stage, then enable linked core (consumes item).
        trigger.IsActivated = false;

        // The activation flag is already cleared above, so a failed attempt, such as having no
        // core, still uses up this activation.
        var coreForm = GetObjectProperty("IgnitionReactorCore01");
        // True when the property is unset, the inventory or item is missing, or the item count is
        // 0.
        if (coreForm == 0 || actor.Inventory?.GetItem(coreForm)?.Count is not > 0u)
        {
            ShowMessage(actor, GetObjectProperty("MTR07_EarthNoCoresMessage"));
            return;
        }

        var questForm = GetObjectProperty("UniqueFactoryQuest");
        // Defaults to stage 300; the range check below keeps the later ushort cast from wrapping.
        var stage = GetIntProperty("QuestStageToSet", 300);
        if (questForm == 0 ||
            stage is < 0 or > ushort.MaxValue ||
            !worldStateService.StoryTellers.TryResolveQuest(questForm, out var questKey))
        {
            return;
        }

        var story = worldStateService.StoryTellers.Get(actor.EntityId, questKey);
        var questStage = (ushort)stage;
        // Proceeds only for an active story that defines the stage and has not reached it yet, so
        // a repeat insertion does nothing.
        if (story?.Active != true ||
            !story.DefinesStage(questStage) ||
            story.HasStage(questStage))
        {
            return;
        }

        // The core is removed only after every check has passed.
        worldStateService.Inventories.RemoveSome(actor.EntityId, coreForm, 1);
        story.SetStage(questStage);
        ActivateLinkedMachine(actor, trigger);
    }

    private void ActivateLinkedMachine(Actor actor, TesObject trigger)
    {
        var linkField = GetObjectProperty("LinkCustom01");
        // Falls back to the entity id when originalFormID is 0.
        var triggerFormId = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId;
        var refr = worldStateService.DataService.Get<ESM.Signatures.REFR>(triggerFormId);
        if (linkField == 0 ||
            refr?.Linkedreferences == null ||
            !refr.Linkedreferences.TryGetValue(linkField, out var machineForm) ||
            machineForm == 0)
        {
            return;
        }

        // Prefers the spawned object for that form in the actor's location; if none is found, the
        // raw form id is used.
        var machineId = worldStateService.ObjectManager.GetByOriginalFormId(machineForm, actor.LocationId)?.EntityId ??
                        machineForm;
        worldStateService.StateActivators.ActivateRef(actor.Session, new RequestActivateRefMsg
        {
            forceActivation = true,
            choiceIndex = 255,
            targetObjectEID = machineId,
        }, trigger.EntityId);
    }

    private void ShowMessage(Actor actor, uint message)
    {
        if (message == 0)
            return;

        worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(
            item => item.MessageFormID = message));
    }

    public override void Dispose()
    {
    }
}
