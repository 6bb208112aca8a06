using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// DefaultShowMessageOnActivateRef — on a plain activation, sends the message form in VMAD
/// property `MessageToShow` to the client as a `RequestDisplayMessageBoxOnClient`.
///
/// When a button was chosen, sets the actor value `AV_toSet` to that button's
/// `Button{n}_AV_Value` property.
/// </summary>
public class DefaultShowMessageOnActivateRef : ScriptBase
{
    /// <summary>
    /// Choice value that marks an activation with no message button chosen.
    /// </summary>
    private const byte PlainActivateChoice = 255;

    public DefaultShowMessageOnActivateRef(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) {}

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Handle(session?.ActiveActor, tesObject);
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        Handle(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        // This path takes the interacting actor; a null one is rejected in Handle.
        Handle(tesObject?.InteractingActor, tesObject);
    }

    private void Handle(Actor actor, TesObject target)
    {
        // The activation flag is cleared first, so one activation is handled once even if several
        // Run overloads reach it.
        if (actor?.Session == null || target == null || !target.IsActivated) return;
        target.IsActivated = false;
        // A plain activation only queues the box, and only when MessageToShow is set. It sets no
        // AV.
        if (target.LastActivationChoice == PlainActivateChoice)
        {
            uint plainMessage = GetObjectProperty("MessageToShow");
            if (plainMessage != 0)
                worldStateService.QueueService.Queue(actor.Session,
                    MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = plainMessage));
            return;
        }
        // Without AV_toSet, a button choice changes nothing, though the activation is still
        // consumed.
        uint avFormId = GetObjectProperty("AV_toSet");
        if (avFormId == 0) return;

        // Each button has its own AV value: Button0_AV_Value, Button1_AV_Value, etc.
        string valueKey = $"Button{target.LastActivationChoice}_AV_Value";
        float av_value = GetFloatProperty(valueKey);
        // The third argument is true only for nonzero values; the short is a direct cast of the
        // value.
        actor.SetActorValue(avFormId, av_value, av_value != 0, 0f, 0f, 0f, (short)av_value);
        Logging.Write(LogLevel.Debug,
            "DefaultShowMessageOnActivateRef: player {0} selected {1} on {2}; AV {3}={4}",
            actor.EntityId.ToHex(), target.LastActivationChoice, target.EntityId.ToHex(), avFormId.ToHex(), av_value);
    }

    public override void Dispose() {}
}
