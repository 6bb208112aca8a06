/*
 * Handles a beacon being triggered, at most once per script instance. When an actor with a bound
 * session calls any of the three Run overloads, it clears the object's activated flag and sends a
 * build-up sound to nearby clients. It then schedules an explosion at the beacon after a delay
 * taken from a property. The instance field active is set on the first accepted activation and
 * blocks every later one.
 */
using System;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class MTR05_RepairBeaconActivatorScript : ScriptBase
{
    /// <summary>
    /// Radius given to QueueAllInRange, so only clients within this distance of the beacon's
    /// position are queued the sound message.
    /// </summary>
    private const float SoundRange = 4096f;
    private bool active;

    public MTR05_RepairBeaconActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Activate(session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Activate(tesObject?.InteractingActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Activate(actor, tesObject);
    }

    private void Activate(Actor actor, TesObject beacon)
    {
        // Rejects actors without a bound session, a null beacon, a repeat call on this instance,
        // and a true bActive property.
        if (actor?.IsSessionBound != true || beacon == null || active || GetBooleanProperty("bActive", false))
            return;

        // This is set before the early return below, so a missing explosion property still uses up
        // the single activation.
        active = true;
        beacon.IsActivated = false;
        PlayBuildUpSound(beacon);

        uint explosion = GetObjectProperty("MTR05_BeaconLaunchExplosion");

        if (explosion == 0)
            return;

        // A negative iTimeToWait clamps to 0, and the timer then gets at least 0.01. For example,
        // -5 gives 0.01 and 3 gives 3.
        float delay = Math.Max(0, GetIntProperty("iTimeToWait", 0));

        worldStateService.TimerService.CreateTimer(Math.Max(0.01f, delay), _ =>
        {
            // This is checked when the timer fires, so a beacon disabled during the wait produces
            // no explosion.
            if (!beacon.Disabled)
                worldStateService.CreateExplosion(actor.EntityId, beacon.LocationId, explosion, beacon.Position);
        });
    }

    private void PlayBuildUpSound(TesObject beacon)
    {
        uint sound = GetObjectProperty("BuildUpSound");

        // The sound form ID is formatted as eight uppercase hex digits after an SNDR_ prefix and
        // must match a SoundDescriptors name; otherwise nothing is sent.
        if (sound == 0 || !Enum.TryParse($"SNDR_{sound:X8}", out FormIndexLists.SoundDescriptors descriptor))
            return;

        worldStateService.QueueAllInRange(
            beacon.Position,
            SoundRange,
            Data.Snapshots.MessageTransformer.New<Data.Snapshots.Messages.PlaySoundMsg>(item =>
            {
                item.FormID = descriptor;
                item.SourceEntityID = beacon.EntityId;
            }),
            null,
            beacon.EntityId);
    }

    public override void Dispose() { }
}
