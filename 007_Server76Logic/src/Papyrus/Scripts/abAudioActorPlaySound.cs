/*
 * Plays a sound to everything within SoundRange of an actor. Both Run overloads lead into Play;
 * the session overload passes the session's active actor. Play picks a sound id from the script's
 * properties, checks it against the known sound descriptors and queues one PlaySoundMsg around the
 * actor's position.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class AbAudioActorPlaySound : ScriptBase
{
    private const float SoundRange = 4096f;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Play(session?.ActiveActor);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Play(actor);
    }

    private void Play(Actor actor)
    {
        if (actor == null)
            return;

        // Properties are tried in this order: SoundToPlay, StartSound, Sound, then the first
        // property with the SNDR signature. The first non-zero id is used.
        uint soundId = GetObjectProperty("SoundToPlay");
        if (soundId == 0)
            soundId = GetObjectProperty("StartSound");
        if (soundId == 0)
            soundId = GetObjectProperty("Sound");
        if (soundId == 0)
            soundId = GetObjectPropertyBySignature(Server76.Common.Common.WorldSpaceSignature.SNDR);
        // The id must also name a SoundDescriptors member spelled SNDR_ plus eight hex digits; for
        // example, id 0x1F looks up SNDR_0000001F. If no member matches, nothing plays.
        if (soundId == 0 || !Enum.TryParse<FormIndexLists.SoundDescriptors>(
            $"SNDR_{soundId:X8}", out var descriptor))
            return;

        worldStateService.QueueAllInRange(actor.Position, SoundRange,
            MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.FormID = descriptor;
                item.SourceEntityID = actor.EntityId;
            }), null, actor.EntityId);
    }

    public override void Dispose()
    {
    }

    public AbAudioActorPlaySound(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
