/*
 * All three Run overloads ignore who triggered them and pass the object to Broadcast. Broadcast
 * acts only when the object is activated and script data is present. It turns the sound property
 * into a SoundDescriptors member by name and sends it as a PlaySoundMsg, sourced at the object, to
 * everyone within range of the object's position.
 */
using Server76.Common;
namespace Server76.Logic.Papyrus.Scripts;

using System;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

/// <summary>
/// Single-use sound emitter: plays its configured sound descriptor to nearby players once,
/// then clears IsActivated so later uses do nothing.
/// </summary>
public class BroadcastSoundRefScript : ScriptBase
{
    /// <summary>
    /// This is the radius around the object's position, in the same units as Position.
    /// </summary>
    private const float BroadcastRange = 4096;

    public override void Run(AccountSession session, TesObject tesObject) => Broadcast(tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Broadcast(tesObject);
    public override void Run(TesObject tesObject) => Broadcast(tesObject);

    private void Broadcast(TesObject? tesObject)
    {
        if (tesObject is not { IsActivated: true } || ESMData is null)
            return;

        // The flag is cleared before the sound is checked, so a zero or unknown sound still uses
        // up the single play.
        tesObject.IsActivated = false;
        var soundID = GetObjectProperty("SoundToBroadcast");
        if (soundID == 0 ||
            !Enum.TryParse($"SNDR_{soundID:X8}", out SoundDescriptors sound))
        {
            return;
        }

        worldStateService.QueueAllInRange(tesObject.Position, BroadcastRange,
            MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.FormID = sound;
                item.SourceEntityID = tesObject.EntityId;
            }), requireEntityBase: tesObject.EntityId);
        Logging.Write(LogLevel.Trace, "BroadcastSoundRefScript: {0} broadcast sound {1}", TypeHelpers.ToHex(tesObject.EntityId), TypeHelpers.ToHex(soundID));
    }

    public override void Dispose()
    {
    }

    public BroadcastSoundRefScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
