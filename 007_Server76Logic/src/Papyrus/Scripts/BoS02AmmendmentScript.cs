/*
 * Plays a scribble sound around an amendment object each time it runs while the object is
 * activated. Every Run overload passes only the object to Play and ignores the session or actor.
 * Play reads the sound form from a property, maps it to a SoundDescriptors member by name, and
 * queues a PlaySoundMsg to recipients within SoundRange of the object's position.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class BoS02AmmendmentScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Radius around the amendment's position inside which the sound message is queued.
    /// </summary>
    private const float SoundRange = 4096f;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Play(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Play(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Play(tesObject);
    }

    private void Play(TesObject amendment)
    {
        if (amendment?.IsActivated != true)
            return;

        var sound = GetObjectProperty("pQSTBoS02AmendmentScribble");
        // The member name is built from the form ID as eight uppercase hex digits; for example
        // 0x0001A2B3 gives SNDR_0001A2B3. A form with no matching member plays nothing.
        if (sound == 0 || !Enum.TryParse($"SNDR_{sound:X8}", out SoundDescriptors descriptor))
            return;

        worldStateService.QueueAllInRange(amendment.Position, SoundRange, MessageTransformer.New<PlaySoundMsg>(item =>
        {
            item.FormID = descriptor;
            item.SourceEntityID = amendment.EntityId;
        }), null, amendment.EntityId);
    }

    public override void Dispose()
    {
    }
}
