/*
 * When an actor enters the plate's footprint volume, fires the plate's linked references through
 * TrapDamageHelper. If the plate's sound property names a known sound descriptor, it then queues a
 * play-sound message to clients within range of the plate.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class WorkshopPressurePlateScript : ScriptBase
    {
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        private const float SoundRange = 4096.0f;

        public WorkshopPressurePlateScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (tesObject == null)
                return;

            // Linked firing comes before the sound checks, so a missing or unmatched sound never
            // blocks it.
            TrapDamageHelper.FireLinked(worldStateService, tesObject, 3000.0);

            uint soundFormID = GetObjectProperty("TRPWorkshopPressurePlateDown");
            if (soundFormID == 0u)
                return;

            // Builds the enum member name from the form id as eight uppercase hex digits; an id
            // with no matching member plays no sound.
            if (!System.Enum.TryParse($"SNDR_{soundFormID:X8}", out SoundDescriptors sound))
                return;

            // Sends the sound to recipients within SoundRange of the plate and passes the plate's
            // entity id as the final argument.
            worldStateService.QueueAllInRange(
                tesObject.Position,
                SoundRange,
                MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    item.FormID = sound;
                    item.SourceEntityID = tesObject.EntityId;
                }),
                null,
                tesObject.EntityId);
        }

        public override void Dispose()
        {
            // no-op
        }
    }
}
