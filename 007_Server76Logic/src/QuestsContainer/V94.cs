/*
 * Sets up one vault raid by overriding the base controller's quest, location, cell, mission and
 * door hooks, and drives an animated gear door whose state is pushed to clients. The door controls
 * and direct activation of the gear door both call SetGearDoor with the run's door state. If the
 * door object is not loaded, SetGearDoor only marks the state pending. Otherwise it hands the new
 * state to the animation helper, which gets a timer factory and a settle callback, and then
 * publishes the door's snapshot component. Publishing queues a delayed script call to every
 * client, and that call is dropped if the animation changed again or the run ended.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer
{
    using Common;
    using Common.FormIDRemapper;
    using Data.Snapshots;
    using Data.Snapshots.Components;
    using System.Collections.Generic;
    using System.Linq;
    using System.Numerics;
    using World.Classes;

    /// <summary>
    /// Vault 94 raid controller: the vault door controls, the entrance load door and the
    /// animated gear door whose state is pushed to clients.
    /// </summary>
    public class V94 : VaultRaidController
    {
        /// <summary>
        /// Also the only entry of Entrances, so this load door is the raid's single entrance door.
        /// </summary>
        internal const uint EntranceLoadDoor = 0x5D7A88;

        private const uint VaultDoorControls = 0x120B82;

        /// <summary>
        /// Holds the door's animation State and a Revision counter; States 1 and 2 are treated as
        /// open by SetGearDoor.
        /// </summary>
        private readonly VaultGearDoorAnimation gearDoorAnimation = new VaultGearDoorAnimation();
        /// <summary>
        /// True once the current animation state has been written to the door object; cleared
        /// whenever the door is found unloaded, so the state is written again later.
        /// </summary>
        private bool gearDoorStatePublished;
        /// <summary>
        /// True while a state change waits for the door object to load; the base class reads it
        /// through GearDoorPending.
        /// </summary>
        private bool gearDoorStatePending;
        /// <summary>
        /// In seconds: added to the animation length for the settle timer, and used as the wait
        /// before clients are notified.
        /// </summary>
        private const double GearDoorNotificationDelay = 0.5;

        private static readonly VaultMissionInfo[] MissionTable =
        [
            new VaultMissionInfo(369216, FormIndexLists.Quests.Vault94_1, "Dead in the Water", 1440522),
            new VaultMissionInfo(4146976, FormIndexLists.Quests.Vault94_2, "Meltdown", 1440542),
            new VaultMissionInfo(4649181, FormIndexLists.Quests.Vault94_3, "Washout", 1440530),
        ];

        private static readonly uint[] Entrances = [EntranceLoadDoor];

        protected override uint QuestForm => 59290;

        protected override FormIndexLists.Quests QuestIndexValue => FormIndexLists.Quests.Vault94;

        protected override FormIndexLists.Quests MiscQuestIndex => FormIndexLists.Quests.VDLC4VaultScript;

        protected override uint ExteriorLocation => 4134862;

        protected override uint InteriorLocation => 719781;

        protected override uint InteriorCell => 4550429;

        protected override uint ExteriorCell => 1178087;

        protected override IReadOnlyList<VaultMissionInfo> Missions => MissionTable;

        /// <summary>
        /// Falls back to 0 when no Settings instance exists.
        /// </summary>
        protected override int ConfiguredMission => Settings.Instance?.Vault94Mission ?? 0;

        protected override uint DoorSubterminal => 3125875;

        protected override uint BeginMissionTerminal => 4290331;

        protected override uint DoorControlsActivator => VaultDoorControls;

        protected override IReadOnlyCollection<uint> EntranceDoors => Entrances;

        // Opening the vault from its controls also moves the gear door to the run's door state.
        protected override void OnDoorControlsActivated(Actor actor)
        {
            this.OpenVaultDoor(actor);
            this.SetGearDoor(this.RunDoorOpen);
        }

        protected override bool GearDoorPending => gearDoorStatePending;

        /// <summary>
        /// Returns false when no run is active, no gear door is known (0) or another object was
        /// activated, so the caller can treat the activation some other way.
        /// </summary>
        internal bool HandleGearDoorActivation(TesObject door)
        {
            if (!this.IsRunning || this.gearDoor == 0 || door?.EntityId != this.gearDoor)
            {
                return false;
            }

            this.SetGearDoor(this.RunDoorOpen);
            return true;
        }

        protected override void SetGearDoor(bool open)
        {
            var door = this.gearDoor != 0 ? this.worldState.ObjectManager[this.gearDoor] : null;
            if (door == null)
            {
                // Logs only on the first miss, so repeated calls while the cave is not loaded
                // don't repeat the message.
                if (!this.gearDoorStatePending)
                {
                    Logging.Write(LogLevel.Information, "V94: gear door 0x{0:X8} is not loaded; its state will apply when the cave streams in.", this.gearDoor);
                }

                this.gearDoorStatePending = true;
                this.gearDoorStatePublished = false;
                return;
            }

            this.gearDoorStatePending = false;

            // The animation length is only looked up when the door actually changes state;
            // otherwise a fixed duration is used.
            var duration = 0f;
            var animation = open ? "PlayAnim01" : "PlayAnim02";
            var opening = open;
            // Example: State 1 with open requested counts as no change, so no lookup is made and
            // the 15-second default is used.
            var currentlyOpen = this.gearDoorAnimation.State == 1 ||
                                this.gearDoorAnimation.State == 2;
            if (opening != currentlyOpen)
            {
                this.worldState.ESM?.TryGetObjectAnimationDuration(door, animation, out duration);
            }

            if (duration <= 0f)
            {
                // Fallback lengths used when the ESM lookup found nothing or was skipped.
                duration = open ? 15f : 13.333334f;
            }

            // A true result is logged as opening or closing and published at once; the settle
            // timer fires after duration plus 0.5 s, e.g. 15.5 s for an open that uses the default
            // length.
            if (this.gearDoorAnimation.SetOpen(
                open,
                duration + GearDoorNotificationDelay,
                (seconds, callback) => this.worldState.TimerService.CreateTimer(
                    seconds,
                    _ => callback(),
                    false,
                    true),
                this.OnGearDoorAnimationSettled))
            {
                this.PublishGearDoorState(door);
                Logging.Write(LogLevel.Information, "V94: gear door {0} (client {1}, NIF {2}, {3:0.###}s).", opening ? "opening" : "closing", opening ? "Play01" : "Play02", animation, duration);
            }
            else if (!this.gearDoorStatePublished)
            {
                this.PublishGearDoorState(door);
            }
        }

        /// <summary>
        /// Publishes the final state once the animation has settled; if the door has unloaded by
        /// then, the state is marked pending again so it is applied when the door is next seen.
        /// </summary>
        private void OnGearDoorAnimationSettled()
        {
            if (!this.IsRunning)
            {
                return;
            }

            var door = this.gearDoor != 0 ? this.worldState.ObjectManager[this.gearDoor] : null;
            if (door != null)
            {
                this.PublishGearDoorState(door);
            }
            else
            {
                this.gearDoorStatePublished = false;
                this.gearDoorStatePending = true;
            }
        }

        private void PublishGearDoorState(TesObject door)
        {
            // Registers the door with the object manager before its component is changed.
            this.worldState.ObjectManager.TrackObject(
                door.EntityId,
                door.ResourceId,
                door.ReferenceFormID,
                false,
                default,
                default,
                0,
                door.FormType,
                1,
                false);

            // The snapshot component is enabled on demand so that UpdateComponent below has
            // something to write to.
            if (!door.HasComponent<TESObjectREFRCoreSnapshotComponent>())
            {
                door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            }

            // Captured before the update, only for the log line.
            var state = this.gearDoorAnimation.State;
            door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(
                this.gearDoorAnimation.ApplyTo,
                false);
            this.gearDoorStatePublished = true;
            Logging.Write(LogLevel.Information, "V94: gear door 0x{0:X8} client network state {1}.", door.EntityId, state);

            // After a short delay, tell clients the network state was set, unless the
            // animation has changed again or the run has ended.
            var entity = door.EntityId;
            // A later SetOpen is expected to move Revision on, so the timer below can tell that
            // its notification is stale and skip it.
            var revision = this.gearDoorAnimation.Revision;
            this.worldState.TimerService.CreateTimer(GearDoorNotificationDelay, _ =>
            {
                if (this.gearDoorAnimation.Revision != revision || !this.IsRunning)
                {
                    return;
                }

                // QueueAll sends the script call to every client, not just the one that triggered
                // the change.
                this.worldState.QueueAll(MessageTransformer.New<Data.Snapshots.Messages.ScriptRMIMsgToClient>(message =>
                {
                    message.ScriptRMIMsg = new Data.Snapshots.Messages.ScriptRMIMsg
                    {
                        m_entityId = entity,
                        m_functionName = "OnSimpleNetworkStateSet",
                        m_scriptName = "VaultDefault2StateActivator",
                        paramValues = new(),
                    };
                }));
            });
        }
    }
}
