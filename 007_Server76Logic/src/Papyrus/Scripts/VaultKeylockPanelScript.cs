/*
 * Opens a vault keylock panel when the activating actor holds the panel's key, or when no key is
 * configured. On denial it sends the requires-key message to the actor's client and plays the fail
 * sound to everyone in range. A denial returns without touching the panel's state. On success it
 * tracks the panel and writes StateOpen as its only synced state. No session or actor is required
 * unless a key is set.
 */
using System;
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
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultKeylockPanelScript : ScriptBase
{
    /// <summary>
    /// StateOpen is the only state this script writes; a denial leaves the state unchanged.
    /// </summary>
    private const uint StateOpen = 1;
    private const float SoundRange = 4096f;

    public VaultKeylockPanelScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    public override void Run(AccountSession session, TesObject tesObject) => Activate(session?.ActiveActor, tesObject);

    public override void Run(Actor actor, TesObject tesObject) => Activate(actor, tesObject);

    public override void Run(TesObject tesObject) => Activate(tesObject?.InteractingActor, tesObject);

    private void Activate(Actor? actor, TesObject? panel)
    {
        if (panel == null || !panel.IsActivated || ESMData == null)
        {
            return;
        }

        // The flag is cleared before the key check, so each activation is handled once.
        panel.IsActivated = false;
        var key = GetObjectProperty("KeylockPanelKey");
        // Any inventory entry for the key counts as holding it, whatever its count; with a key
        // set, a null actor is denied.
        if (key != 0 && actor?.Inventory?.GetItem(key) == null)
        {
            var message = GetObjectProperty("KeylockPanelMessageRequiresKey");
            // The message needs both a configured form and a session to deliver it to; the sound
            // below is sent either way.
            if (message != 0 && actor?.Session != null)
            {
                worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
            }

            var failSound = GetObjectProperty("OBJKeylockPanelActivateFail");
            // The descriptor is looked up by name as "SNDR_" plus eight hex digits; if there is no
            // such member, no sound plays.
            if (failSound != 0 && Enum.TryParse<FormIDRemapper.FormIndexLists.SoundDescriptors>($"SNDR_{failSound:X8}", out var snd))
            {
                worldStateService.QueueAllInRange(panel.Position, SoundRange, MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    item.FormID = snd;
                    item.SourceEntityID = panel.EntityId;
                }), requireEntityBase: panel.EntityId);
            }

            Logging.Write(LogLevel.Debug, "VaultKeylockPanelScript: {0} denied (needs key {1})", panel.EntityId.ToHex(), key.ToHex());
            return;
        }

        // TrackObject is called every time, and the snapshot is then read back; the open state is
        // written only if that lookup succeeds.
        worldStateService.ObjectManager.TrackObject(panel.EntityId, panel.ResourceId, panel.ReferenceFormID, signature: panel.FormType);
        var snapshot = worldStateService.ObjectManager[panel.EntityId];
        if (snapshot != null)
        {
            if (snapshot.GetComponent<ScriptObjectSnapshotComponent>() == null)
            {
                snapshot.EnableComponent<ScriptObjectSnapshotComponent>();
            }
            // The state list is replaced by a single entry, and its count is kept in step.
            var states = new System.Collections.Generic.List<uint> { StateOpen };
            snapshot.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            });
        }

        Logging.Write(LogLevel.Debug, "VaultKeylockPanelScript: {0} unlocked with key {1}", panel.EntityId.ToHex(), key.ToHex());
    }

    public override void Dispose()
    {
    }
}
