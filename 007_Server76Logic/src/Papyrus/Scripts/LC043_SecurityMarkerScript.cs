/*
 * Toggles lockdown on a chain of doors linked from a marker. Both Run overloads go through Toggle,
 * which consumes the marker's activation and flips its lockdown state in a static map shared by
 * every instance. Perform stores the new state and walks the LinkTerminalDoor linked-reference
 * chain, closing doors when lockdown starts and opening them when it ends. REFR doors go through
 * their core snapshot component and the world simulation; other doors get a synced state value and
 * a broadcast.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using global::Server76.Logic.Common;
    using global::Server76.Logic.Common.FormIDRemapper.FormIndexLists;
    using global::Server76.Logic.ESM.SubSignatures;
    using global::Server76.Logic.NetworkHandling;
    using global::Server76.Logic.Services.ServiceClasses;
    using global::Server76.Logic.World.Classes;

    public class LC043_SecurityMarkerScript(VMAD esmData, WorldStateService worldStateService)
        : AuthoredTriggerScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Codes 1 and 2 close doors and set lockdown; 0, 3 and any other value open them. Toggle
        /// only issues 2 and 3.
        /// </summary>
        public const int ActionOpenAll = 0;
        public const int ActionCloseAll = 1;
        public const int ActionStartLockdown = 2;
        public const int ActionEndLockdown = 3;

        /// <summary>
        /// Keyed by marker entity ID; a marker with no entry reads as not locked.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, bool> locked = new ConcurrentDictionary</*markerEntityId*/
            uint, /*lockdownActive*/ bool>();

        public override TrapVolume ContactVolume => null;

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Toggle(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Toggle(actor, tesObject);
        }

        private void Toggle(Actor actor, TesObject marker)
        {
            // Nothing happens unless the marker is present and activated and the actor has a
            // session. A null session in the first Run becomes a null actor here. The flag is
            // cleared below, so a repeat call for the same activation does nothing.
            if (marker == null || !marker.IsActivated || actor?.Session == null)
            {
                return;
            }

            marker.IsActivated = false;
            // For example, the first toggle finds no entry, reads false, and starts lockdown. The
            // next toggle finds true and ends it.
            var enableLockdown = !locked.GetValueOrDefault(marker.EntityId);
            Perform(actor, marker, enableLockdown ? ActionStartLockdown : ActionEndLockdown);
        }

        public void Perform(Actor actor, TesObject marker, int action)
        {
            var lockdown = action is ActionCloseAll or ActionStartLockdown;
            locked[marker.EntityId] = lockdown;
            var rel = GetObjectProperty("LinkTerminalDoor");
            var seen = new HashSet<uint>();
            var doorFormId = ClientScriptCalls.LinkedRef(worldStateService, marker, rel);
            // HashSet.Add returns false on a repeated ID, so a chain that loops back (A to B to A)
            // stops after A and B instead of cycling forever.
            while (doorFormId != 0 && seen.Add(doorFormId))
            {
                var door = ClientScriptCalls.Resolve(worldStateService, marker, doorFormId);

                if (door is not null)
                {
                    SetDoor(actor, door, !lockdown);
                }

                // The next link comes from the door's REFR record under the same relation. A
                // missing record or link yields 0 and ends the walk. A door that does not resolve
                // is skipped, but its link is still followed.
                doorFormId = worldStateService.DataService.Get<ESM.Signatures.REFR>(doorFormId)?.Linkedreferences?.GetValueOrDefault(rel) ?? 0;
            }
        }

        private void SetDoor(Actor actor, TesObject door, bool open)
        {
            var signature = worldStateService.DataService.GetSignatureByFormID(door.ReferenceFormID);

            // The REFR path reads the actor's location and cell for the world simulation call.
            // Toggle always supplies an actor; direct callers of Perform must too.
            if (signature?.Signature == global::Server76.Common.Common.WorldSpaceSignature.REFR)
            {
                door.EnableComponent<Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>();
                door.UpdateComponent<Data.Snapshots.Components.TESObjectREFRCoreSnapshotComponent>(state => state.Open = open);
                worldStateService.WorldSim.ToggleDoor(actor.LocationId, actor.CurrentCell, door.EntityId, door.Position, open);
                return;
            }

            // Non-REFR doors store 1 for open and 0 for closed. A broadcast then invokes the
            // Default2StateActivator handler with the open or closed animation name.
            SetSyncedState(door, open ? 1u : 0u);

            ClientScriptCalls.Broadcast(
                worldStateService,
                door,
                nameof(Default2StateActivator),
                "OnSyncVariableNetworkChanged",
                8000f,
                new Tuple<byte, object>(2, open ? "SetOpenAnim" : "SetClosedAnim"));
        }

        public override void Init()
        {
        }

        public override void Dispose()
        {
        }
    }
}
