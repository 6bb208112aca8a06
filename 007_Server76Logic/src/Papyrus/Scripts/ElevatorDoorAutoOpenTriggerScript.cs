/*
 * Resolves the door references linked from the trigger's REFR record, tracking any not yet live,
 * and opens each one in its snapshot state and in the world simulation. It then plays a ding to
 * nearby clients. Each entry bumps a per-trigger counter in generations and schedules a close. The
 * timer compares its captured value with the counter before closing and removing the key.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.World.Managers;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    // On trigger enter: opens every elevator door linked to the trigger, plays the
    // ElevatorDingSFX sound and closes the doors again after CloseDoorTime seconds.
    // A later entry restarts the clock; only the latest timer closes the doors.
    public sealed class ElevatorDoorAutoOpenTriggerScript : ScriptBase
    {
        /// <summary>
        /// Keyed by trigger EntityId. For example, two entries within the close time produce
        /// generations 1 and 2. The first timer sees 2 != 1 and returns; the second closes the
        /// doors and removes the key, so the next entry starts again at 1.
        /// </summary>
        private readonly ConcurrentDictionary<uint, int> generations = new();
        private const float SoundRange = 4096f;

        public ElevatorDoorAutoOpenTriggerScript(
            VMAD esmData,
            WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject trigger)
        {
            if (actor?.Session == null || trigger == null)
                return;

            // ToList materializes the lazy ResolveDoors sequence once. The same door objects are
            // opened now and closed by the timer without resolving or tracking them a second time.
            var doors = ResolveDoors(trigger, actor.LocationId).ToList();
            if (doors.Count == 0)
                return;

            foreach (var door in doors)
                SetOpen(actor, door, true);

            PlayDing(trigger);

            var generation = generations.AddOrUpdate(trigger.EntityId, 1, (_, current) => current + 1);
            // A negative CloseDoorTime is clamped to 0, and the timer delay below is then raised
            // to at least 0.01 seconds; 10 is passed as the fallback value.
            var closeTime = Math.Max(0f, GetFloatProperty("CloseDoorTime", 10f));

            // The closure captures actor, so closing uses that actor's CurrentCell at the moment
            // the timer fires.
            worldStateService.TimerService.CreateTimer(Math.Max(0.01f, closeTime), _ =>
            {
                if (!generations.TryGetValue(trigger.EntityId, out var current) || current != generation)
                    return;

                foreach (var door in doors)
                    SetOpen(actor, door, false);

                generations.TryRemove(trigger.EntityId, out var _);
            });
        }

        private void SetOpen(Actor actor, TesObject door, bool open)
        {
            // The core snapshot component is enabled on demand so that UpdateComponent has a
            // component to write the Open flag into.
            if (!door.HasComponent<TESObjectREFRCoreSnapshotComponent>())
                door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();

            door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
            {
                state.Open = open;
            });

            var cell = actor.CurrentCell;
            // The world simulation is updated separately, with the door's own location and
            // position but the actor's current cell.
            worldStateService.WorldSim.ToggleDoor(
                door.LocationId, cell, door.EntityId, door.Position, open);
        }

        private void PlayDing(TesObject trigger)
        {
            // Without a zero-free property that parses as an SNDR_ plus eight-hex-digit
            // SoundDescriptors name, no sound is played, though the doors still open.
            var dingFormId = GetObjectProperty("ElevatorDingSFX");
            if (dingFormId == 0 ||
                !Enum.TryParse($"SNDR_{dingFormId:X8}", out SoundDescriptors sound))
            {
                return;
            }

            worldStateService.QueueAllInRange(
                trigger.Position,
                SoundRange,
                MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    item.FormID = sound;
                    item.SourceEntityID = trigger.EntityId;
                }),
                requireEntityBase: trigger.EntityId);
        }

        public override void Dispose()
        {
            // After clearing, any pending close timer finds no entry and returns, so those doors
            // are left open.
            generations.Clear();
        }

        private IEnumerable<TesObject> ResolveDoors(TesObject trigger, uint locationId)
        {
            // Uses originalFormID when set, so the trigger's REFR record is found even when the
            // live EntityId differs.
            var triggerFormId = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId;
            var triggerRef = worldStateService.DataService.Get<REFR>(triggerFormId);
            if (triggerRef?.Linkedreferences == null)
                yield break;

            // Dedupe by the actually-targeted door FormID, not the LocationRef it was registered for.
            foreach (var linkedDoorId in triggerRef.Linkedreferences.Values.Where(value => value != 0).Distinct())
            {
                var doorRef = worldStateService.DataService.Get<REFR>(linkedDoorId);
                if (doorRef == null)
                    continue;

                // Keeps only links whose base object has the door signature; any other linked
                // reference is skipped.
                var signature = worldStateService.DataService.GetSignatureByFormID(doorRef.Reference);
                if (signature?.Signature != WorldSpaceSignature.TESObjectDOOR)
                    continue;

                // Prefers the object registered for this FormID in the actor's location, then any
                // object with that id. As a last resort it tracks a new one from the REFR data,
                // using a scale of 1 when the record's scale is not positive.
                var door = worldStateService.ObjectManager.GetByOriginalFormId(linkedDoorId, locationId) ??
                           worldStateService.ObjectManager.TryGet(linkedDoorId);

                door ??= worldStateService.ObjectManager.TrackObject(linkedDoorId, doorRef.ResourceId, doorRef.Reference, true,
                    TypeHelpers.ToVector3(doorRef.Rotation), TypeHelpers.ToVector3(doorRef.Position), locationId,
                    WorldSpaceSignature.TESObjectDOOR, doorRef.Scale > 0 ? doorRef.Scale : 1, false, false);

                if (door != null)
                    yield return door;
            }
        }
    }
}
