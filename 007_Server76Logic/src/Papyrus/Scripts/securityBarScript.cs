/*
 * Each Run overload works out the acting actor (from a session, directly, or from the object's
 * interacting actor) and passes it to Toggle. Toggle acts only on an object flagged as activated,
 * and it clears that flag first. It then reads the synced script states from the tracked object.
 * If state 4 is present, the bar is set to 1; otherwise it is set to 4. A rattle sound goes to
 * clients in range, and on the change to 4 a message box is queued to the actor's session.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Toggles a security bar between its engaged and disengaged script
    /// states, playing its rattle sound and showing its message to the
    /// activating actor when it disengages.
    /// </summary>
    public class securityBarScript : ScriptBase
    {
        /// <summary>
        /// The two state ids are stored in the script snapshot component's synced state list.
        /// </summary>
        private const uint StateEngaged = 1;
        private const uint StateDisengaged = 4;
        /// <summary>
        /// The radius used when queuing the sound to clients around the bar.
        /// </summary>
        private const float SoundRange = 4096f;

        public securityBarScript(VMAD? esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService) { }

        public override void Run(AccountSession session, TesObject tesObject)
            => Toggle(session?.ActiveActor, tesObject);

        public override void Run(Actor actor, TesObject tesObject)
            => Toggle(actor, tesObject);

        public override void Run(TesObject tesObject)
            => Toggle(tesObject?.InteractingActor, tesObject);

        private void Toggle(Actor actor, TesObject tesObject)
        {
            // Clearing IsActivated just below makes repeat calls do nothing until the object is
            // flagged again.
            if (tesObject == null || !tesObject.IsActivated || ESMData == null)
                return;

            tesObject.IsActivated = false;
            // The object is re-tracked before it is fetched back from the manager, and the fetched
            // instance, not the argument, gets the state update.
            worldStateService.ObjectManager.TrackObject(tesObject.EntityId,
                tesObject.ResourceId, tesObject.ReferenceFormID, false,
                default, default, 0, tesObject.FormType);

            TesObject? current = worldStateService.ObjectManager[tesObject.EntityId];
            if (current == null) return;
            // The component is enabled if it is missing, so the read and update below have a
            // component to work on.
            if (current.GetComponent<ScriptObjectSnapshotComponent>() == null)
                current.EnableComponent<ScriptObjectSnapshotComponent>();

            // A missing component or list counts as empty. For example, an empty list gives 1 ->
            // not disengaged -> new state 4, and a list of [4] gives new state 1.
            bool disengaged = (current.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates
                    ?? new List<uint>()).Contains(StateDisengaged);
            uint newState = disengaged ? StateEngaged : StateDisengaged;
            var states = new List<uint> { newState };
            // The whole state list is replaced by a single-entry list, with the count kept in step
            // with it.
            current.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            }, false);
            // The sound form id is formatted as eight hex digits, so 0x0001ABCD becomes
            // SNDR_0001ABCD. The sound plays only when a sound-descriptor enum member with that
            // name exists.
            uint transientSound = GetObjectProperty("SecurityBarRattle");
            if (transientSound != 0 &&
                System.Enum.TryParse<FormIndexLists.SoundDescriptors>($"SNDR_{transientSound:X8}", out FormIndexLists.SoundDescriptors snd))
                worldStateService.QueueAllInRange(tesObject.Position, SoundRange,
                    MessageTransformer.New<PlaySoundMsg>(item =>
                    {
                        item.FormID = snd;
                        item.SourceEntityID = tesObject.EntityId;
                    }), requireEntityBase: tesObject.EntityId);

            // The message is shown only when the bar changes to the disengaged state, and only
            // when the actor has a session.
            if (newState == StateDisengaged)
            {
                uint message = GetObjectProperty("SecurityBarMessage");
                if (message != 0 && actor?.Session != null)
                    worldStateService.QueueService.Queue(actor.Session,
                        MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
            }
            // Logs the new state in words against the bar's hex entity id.
            Logging.Write(LogLevel.INFO, "securityBarScript: {0} -> {1}",
                tesObject.EntityId.ToHex(), newState == StateDisengaged ? "disengaged" : "engaged");
        }
        public override void Dispose() { }
    }
}
