/*
 * Activated activators play their SNDR-typed sound property from their own position to players
 * within range. The logic matches the container variant. Activation is not consumed, so the sound
 * replays on each activated Run.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

// Plays the activator's sound property from the activator itself when it is activated.
public class AudioRepeaterActivator : ScriptBase
{
    /// <summary>
    /// Broadcast radius around the activator.
    /// </summary>
    private const float SoundRange = 4096f;
    public override void Run(AccountSession session, TesObject tesObject)
        => Play(tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Play(tesObject);
    public override void Run(TesObject tesObject) => Play(tesObject);

    private void Play(TesObject activator)
    {
        // Null or non-activated objects produce no sound.
        if (activator is not { IsActivated: true })
            return;

        // The first SNDR-typed property supplies the sound form id. Zero means no sound.
        uint soundFormId = GetObjectPropertyBySignature(WorldSpaceSignature.SNDR);
        // The enum lookup needs the id as eight uppercase hex digits after "SNDR_", for example
        // 0x42 becomes "SNDR_00000042".
        if (soundFormId == 0 || !Enum.TryParse<SoundDescriptors>($"SNDR_{soundFormId:X8}", out SoundDescriptors sound))
            return;

        // The message names the activator as source, so clients hear it from the activator.
        worldStateService.QueueAllInRange(activator.Position, SoundRange,
            MessageTransformer.New<PlaySoundMsg>(o =>
            {
                o.FormID = sound;
                o.SourceEntityID = activator.EntityId;
            }), requireEntityBase: activator.EntityId);
    }

    public override void Dispose()
    {

    }

    public AudioRepeaterActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
