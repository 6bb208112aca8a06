/*
 * Activates a scripted trigger object for an actor who enters its footprint volume. OnTriggerEnter
 * filters the actor by the PlayerOnly and PlayerMinLevel properties, then passes a forced
 * self-activation to ActivateTrigger. ActivateTrigger blocks nested activation of the same entity
 * and, when doOnce holds, disables the object afterwards. The other entry points only log or do
 * nothing.
 */
using System.Collections.Generic;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultActivateSelf : ScriptBase
{
    /// <summary>
    /// Holds an entity ID only while its activate callback is running.
    /// </summary>
    private readonly HashSet<uint> activating = new();

    public DefaultActivateSelf(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Internal, "Init called but method is not yet present.");
    }

    public override void OnTriggerEnter(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (actor == null || tesObject == null || !tesObject.CanActivate)
        {
            return;
        }

        if (GetBooleanProperty("PlayerOnly", true) && !actor.IsSessionBound)
        {
            return;
        }

        var playerMinLevel = GetIntProperty("PlayerMinLevel", 0);
        // Example: with PlayerMinLevel 10, an actor without a player session counts as level 0 and
        // is turned away.
        if (playerMinLevel > 0 && (actor.Session?.PlayerSession?.Level ?? 0) < playerMinLevel)
        {
            return;
        }

        // When PlayerOnly is false, an actor without a session passes the filters above but still
        // activates nothing.
        if (actor.Session != null)
        {
            ActivateTrigger(tesObject, GetBooleanProperty("doOnce", true), () => worldStateService.StateActivators.ActivateRef(actor.Session, new Data.Snapshots.Messages.RequestActivateRefMsg
            {
                forceActivation = true,
                choiceIndex = byte.MaxValue,
                targetObjectEID = tesObject.EntityId
            }));
        }
    }

    internal void ActivateTrigger(World.Classes.TesObject target, bool doOnce, System.Action activate)
    {
        // A second call for the same entity made while activate() runs fails Add and returns, so
        // the callback cannot nest for one target.
        if (!target.CanActivate || !activating.Add(target.EntityId))
        {
            return;
        }

        try
        {
            activate();
            if (doOnce)
            {
                // Reached only if activate() returns normally; if it throws, the object stays
                // activatable and finally still frees the entity ID.
                target.CanActivate = false;
            }
        }
        finally
        {
            activating.Remove(target.EntityId);
        }
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Internal, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Internal, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, Server76.Common.TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }
}
