/*
 * Broadcasts a PlaySoundMsg to everyone within 4096 units of the actor the effect runs for. The
 * sound is the first non-zero form id found among several property names and a signature lookup.
 * If that id matches no SoundDescriptors enum member, nothing is sent.
 */
using System;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Plays a designated sound when the magic effect comes into play.
/// </summary>
public sealed class DefaultEffectPlaySound : ScriptBase
{
    private const float SoundRange = 4096f;

    public DefaultEffectPlaySound(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Run(AccountSession session, TesObject tesObject)
        => Play(session?.ActiveActor);

    public override void Run(Actor actor, TesObject tesObject)
        => Play(actor);

    private void Play(Actor? actor)
    {
        if (actor == null)
            return;

        // Tried in order StartSound, SoundToPlay, Sound, then the property found by the __SD
        // signature; the first non-zero result wins.
        uint soundId = GetObjectProperty("StartSound");
        if (soundId == 0)
            soundId = GetObjectProperty("SoundToPlay");
        if (soundId == 0)
            soundId = GetObjectProperty("Sound");
        if (soundId == 0)
            soundId = GetObjectPropertyBySignature(WorldSpaceSignature.__SD);
        // The id is formatted as eight hex digits, so 0x12AB becomes SNDR_000012AB. An id with no
        // such enum member is dropped without any log line.
        if (soundId == 0 || !Enum.TryParse($"SNDR_{soundId:X8}", out FormIndexLists.SoundDescriptors descriptor))
            return;

        // The message names the actor as its source entity, and the actor's position is the centre
        // of the range check.
        worldStateService.QueueAllInRange(actor.Position, SoundRange, MessageTransformer.New<PlaySoundMsg>(item =>
        {
            item.FormID = descriptor;
            item.SourceEntityID = actor.EntityId;
        }), requireEntityBase: actor.EntityId);
    }

    public override void Dispose()
    {
    }
}
