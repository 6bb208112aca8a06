/*
 * Sound playback for an activated container. The sound is the script's SNDR-typed property, which
 * must map to a SoundDescriptors member by name. It plays at the container's position to nearby
 * players.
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

// Plays the container's sound property from the container itself when it is activated.
public class AudioContainerNoAnimScript : ScriptBase
{
    /// <summary>
    /// Radius in world units around the container for the broadcast.
    /// </summary>
    private const float SoundRange = 4096f;
    public override void Run(AccountSession session, TesObject tesObject)
        => Play(tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Play(tesObject);
    public override void Run(TesObject tesObject) => Play(tesObject);

    private void Play(TesObject container)
    {
        // Unlike activators that consume activation, this one leaves IsActivated set, so each
        // activated Run can play the sound again.
        if (container is not { IsActivated: true })
            return;

        // Only an SNDR-typed property is consulted; no named properties are tried.
        uint soundFormId = GetObjectPropertyBySignature(WorldSpaceSignature.SNDR);
        // For example, form 0x00ABCDEF is looked up as "SNDR_00ABCDEF". An unknown name or a zero
        // id plays nothing.
        if (soundFormId == 0 || !Enum.TryParse<SoundDescriptors>($"SNDR_{soundFormId:X8}", out SoundDescriptors sound))
            return;

        // The container itself is the sound source, not the actor that opened it.
        worldStateService.QueueAllInRange(container.Position, SoundRange,
            MessageTransformer.New<PlaySoundMsg>(o =>
            {
                o.FormID = sound;
                o.SourceEntityID = container.EntityId;
            }), requireEntityBase: container.EntityId);
    }

    public override void Dispose()
    {

    }

    public AudioContainerNoAnimScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
