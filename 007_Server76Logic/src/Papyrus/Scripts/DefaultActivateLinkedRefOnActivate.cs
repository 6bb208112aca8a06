/*
 * Activates the reference linked to a scripted object when that object is activated. All three Run
 * overloads call ActivateLinked and differ only in where the actor comes from: the session's
 * active actor, the actor passed in, or the object's interacting actor. ActivateLinked consumes
 * the object's IsActivated flag and reads the object's REFR record. It takes the linked form
 * stored under the LinkedRefKeyword property and sends a forced RequestActivateRefMsg for it
 * through StateActivators on the actor's session.
 */
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultActivateLinkedRefOnActivate : ScriptBase
{
    /// <summary>
    /// Set after every activation that reaches the request, but it only blocks later runs when the
    /// DoOnce property is true.
    /// </summary>
    private bool _activatedOnce;

    public DefaultActivateLinkedRefOnActivate(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        ActivateLinked(session?.ActiveActor, tesObject);
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        ActivateLinked(actor, tesObject);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        ActivateLinked(tesObject?.InteractingActor, tesObject);
    }

    private void ActivateLinked(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (tesObject == null || !tesObject.IsActivated || ESMData == null)
        {
            return;
        }

        // The flag is cleared before the DoOnce and session checks, so a run that stops below
        // still uses up the activation.
        tesObject.IsActivated = false;

        if (GetBooleanProperty("DoOnce", false) && _activatedOnce)
        {
            return;
        }

        var session = actor?.Session;
        // A null actor also ends here, which keeps actor.LocationId below from being read on null.
        if (session == null)
        {
            return;
        }

        var linkedRefKeyword = GetObjectProperty("LinkedRefKeyword");

        // REFRs are looked up by the originalFormID when there is one, else by the EntityId.
        var lookupId = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
        var refr = worldStateService.DataService.Get<ESM.Signatures.REFR>(lookupId);
        if (refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(linkedRefKeyword, out var linkedRefForm) || linkedRefForm == 0)
        {
            return;
        }

        // The linked ref resolves through the ObjectManager, else the linked form ID is used as is.
        var linkedObject = worldStateService.ObjectManager.GetByOriginalFormId(linkedRefForm, actor.LocationId);
        var targetEid = linkedObject?.EntityId ?? linkedRefForm;

        // The request targets the linked entity, while the activator's own entity ID goes in as
        // the final argument.
        worldStateService.StateActivators.ActivateRef(session, new Data.Snapshots.Messages.RequestActivateRefMsg
        {
            forceActivation = true,
            choiceIndex = byte.MaxValue,
            targetObjectEID = targetEid
        }, tesObject.EntityId);

        _activatedOnce = true;
        Common.Logging.Write(Common.LogLevel.Debug, "DefaultActivateLinkedRefOnActivate: {0} activated linked ref {1} (kw {2})",
            Server76.Common.TypeHelpers.ToHex(tesObject.EntityId),
            Server76.Common.TypeHelpers.ToHex(targetEid),
            Server76.Common.TypeHelpers.ToHex(linkedRefKeyword));
    }

    public override void Dispose()
    {
    }
}
