/*
 * Abstract base for activators that show an authored message box to the activating player.
 * Subclasses supply only the property name that holds the message form. Both actor-bearing Run
 * overloads funnel into one handler. It consumes the activation, then queues the message to that
 * player's session.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public abstract class AuthoredMessageOnActivateScriptBase : ScriptBase
{
    /// <summary>
    /// Name of the script property whose object value is the message form id.
    /// </summary>
    protected abstract string MessageProperty { get; }

    public override void Run(AccountSession session, TesObject target)
    {
        Show(session?.ActiveActor, target);
    }

    public override void Run(Actor actor, TesObject target)
    {
        Show(actor, target);
    }

    void Show(Actor actor, TesObject target)
    {
        // Callers without a session, and targets not activated, leave the activated flag
        // untouched.
        if (actor?.Session is null || target is not { IsActivated: true })
            return;
        // Activation is consumed before the lookup, so a missing or zero property still uses up
        // the activation without showing anything.
        target.IsActivated = false;
        uint message = GetObjectProperty(MessageProperty);
        // Only the activating player's session is queued the message.
        if (message != 0)
            worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(
                            o => o.MessageFormID = message));
    }

    public override void Dispose()
    {
    }

    /// <summary>
    /// Protected, so only subclasses can construct it.
    /// </summary>
    protected AuthoredMessageOnActivateScriptBase(VMAD esmData, WorldStateService world)
        : base(esmData, world)
    {
    }
}
