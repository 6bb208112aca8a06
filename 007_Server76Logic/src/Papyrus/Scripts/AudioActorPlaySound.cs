/*
 * Plays a sound from an actor to players near it. The sound is chosen from the script's
 * properties, and a PlaySoundMsg is broadcast only if that form maps to a known SoundDescriptors
 * value.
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

// Plays the script's configured sound from the actor to every player in range.
public sealed class AudioActorPlaySound : ScriptBase
{
    /// <summary>
    /// Broadcast radius around the actor's position, passed to QueueAllInRange.
    /// </summary>
    private const float SoundRange = 4096f;
    public override void Run(AccountSession session, TesObject tesObject)
        => Play(session?.ActiveActor);
    /// <summary>
    /// Only the two overloads that carry an actor are overridden, because the sound is sourced from
    /// an actor.
    /// </summary>
    public override void Run(Actor actor, TesObject tesObject) => Play(actor);

    private void Play(Actor actor)
    {
        if (actor is null)
            return;

        // Candidates are tried in order: SoundToPlay, StartSound, Sound, then any SNDR-typed
        // property. The first nonzero form id wins.
        uint soundFormId = GetObjectProperty("SoundToPlay");
        if (soundFormId == 0) soundFormId = GetObjectProperty("StartSound");
        if (soundFormId == 0) soundFormId = GetObjectProperty("Sound");
        if (soundFormId == 0) soundFormId = GetObjectPropertyBySignature(WorldSpaceSignature.SNDR);

        // The form id is formatted as eight hex digits, so 0x1A2B becomes "SNDR_00001A2B". If no
        // enum member has that name, nothing plays.
        if (soundFormId == 0 || !Enum.TryParse<SoundDescriptors>($"SNDR_{soundFormId:X8}", out SoundDescriptors sound))
            return;

        // Every player within 4096 units of the actor is queued the message, with the actor as the
        // sound source.
        worldStateService.QueueAllInRange(actor.Position, SoundRange,
            MessageTransformer.New<PlaySoundMsg>(o =>
            {
                o.FormID = sound;
                o.SourceEntityID = actor.EntityId;
            }), requireEntityBase: actor.EntityId);
    }

    public override void Dispose()
    {

    }

    public AudioActorPlaySound(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
