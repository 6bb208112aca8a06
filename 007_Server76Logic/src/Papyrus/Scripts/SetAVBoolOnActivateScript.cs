/*
 * Sets an actor value named by the script's ActorValueBoolToSet property when the object has been
 * activated. Every entry point funnels into SetAv. SetAv consumes the object's activation flag and
 * applies the value to the chosen actor.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class SetAVBoolOnActivateScript : ScriptBase
{
    /// <summary>
    /// The overloads differ only in where the actor comes from: the session's active actor, the
    /// actor passed in, or the object's interacting actor.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject) =>
        SetAv(session?.ActiveActor, tesObject);

    public override void Run(Actor actor, TesObject tesObject) =>
        SetAv(actor, tesObject);

    public override void Run(TesObject tesObject) =>
        SetAv(tesObject?.InteractingActor, tesObject);

    private void SetAv(Actor actor, TesObject tesObject)
    {
        // The method acts only on an object still marked as activated, so a repeated call without
        // a new activation does nothing.
        if (tesObject == null || !tesObject.IsActivated || ESMData == null || actor == null)
            return;

        // The flag is cleared before the property is read. The activation is therefore used up
        // even when the property is 0 and no value gets set.
        tesObject.IsActivated = false;

        uint av = GetObjectProperty("ActorValueBoolToSet");
        if (av == 0) return;

        actor.SetActorValue(av, 0f, true, 0f, 0f, 0f, 0);
        Logging.Write(LogLevel.Info, "SetAVBoolOnActivateScript: {0} set AV {1}=true on {2}",
            tesObject.EntityId.ToHex(), av.ToHex(), actor.EntityId.ToHex());
    }

    public override void Dispose() { }

    public SetAVBoolOnActivateScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
