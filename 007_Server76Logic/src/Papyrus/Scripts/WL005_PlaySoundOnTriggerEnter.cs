/*
 * When a session-bound actor enters the trigger's footprint, reads the object property with
 * signature SNDR and matches it by name against the SoundDescriptors enum. It then queues a
 * PlaySoundMsg for every player within SoundRange of the trigger object's position, with that
 * object as the sound source. A null actor or object, a zero property, or a name with no enum
 * match each end the call without queuing anything.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
    using Server76.Logic.Data.Snapshots;
    using Server76.Logic.Data.Snapshots.Messages;
    using Server76.Logic.ESM.SubSignatures;
    using Server76.Logic.NetworkHandling;
    using Server76.Logic.Services.ServiceClasses;
    using Server76.Logic.World.Classes;

    /// <summary>
    /// Server equivalent of WL005_PlaySoundOnTriggerEnter.psc.
    /// On player trigger enter, broadcast a play-sound to players within range of the trigger.
    /// </summary>
    public class WL005_PlaySoundOnTriggerEnter : ScriptBase
    {
        /// <summary>
        /// Radius, in world units, around tesObject.Position that is passed to QueueAllInRange.
        /// </summary>
        private const float SoundRange = 4096.0f;

        /// <inheritdoc/>
        public override TrapVolume ContactVolume =>
            TrapVolume.Footprint;

        /// <inheritdoc/>
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // actor?.IsSessionBound != true is also true for a null actor, because null != true,
            // so that case returns here too.
            if (actor?.IsSessionBound != true || tesObject == null)
            {
                return;
            }

            var soundObjectId = this.GetObjectPropertyBySignature(
                Server76.Common.Common.WorldSpaceSignature.SNDR);

            // The id is formatted as eight uppercase hex digits. For example, 0x0001F00A becomes
            // the name SNDR_0001F00A. TryParse fails when the enum has no member with that name.
            if (soundObjectId == 0
                || !System.Enum.TryParse<SoundDescriptors>(
                    $"SNDR_{soundObjectId:X8}",
                    out var sound))
            {
                return;
            }

            worldStateService.QueueAllInRange(
                tesObject.Position,
                SoundRange,
                MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    // The parsed enum value becomes the message's FormID, and the trigger object's
                    // entity id is the source.
                    item.FormID = sound;
                    item.SourceEntityID = tesObject.EntityId;
                }),
                null,
                tesObject.EntityId);
        }

        /// <inheritdoc/>
        public override void Dispose()
        {
        }

        public WL005_PlaySoundOnTriggerEnter(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
