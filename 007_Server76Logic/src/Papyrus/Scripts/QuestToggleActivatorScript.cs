/*
 * Flips an activator's synced script state between two values on each activation, but only when
 * its base activator record has the configured ActiveKeyword. Every Run overload funnels into
 * Activate, which consumes the object's IsActivated flag and then either toggles or, without the
 * keyword, sends an optional sound and message box. ToggleState reads the current state from the
 * object's ScriptObjectSnapshotComponent, and SetState writes the new state back as a one-entry
 * list.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using ESM = Server76.Logic.ESM;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestToggleActivatorScript : ScriptBase
{
    /// <summary>
    /// ToggleState treats any state list that contains StateOpen as open and anything else,
    /// including an empty list, as closed.
    /// </summary>
    private const uint StateOpen = 4;
    private const uint StateClosed = 1;

    /// <summary>
    /// Radius around the object's position within which clients receive the inactive-activation
    /// sound.
    /// </summary>
    private const float SoundRange = 4096f;

    public override void OnObjectSpawn(TesObject tesObject)
    {
        // ShouldOpenWhenActive defaults to true when absent; unlike in Activate, a zero
        // ActiveKeyword here means the object never starts open.
        if (tesObject == null || !GetBooleanProperty("ShouldOpenWhenActive", true))
        {
            return;
        }
        uint keyword = GetObjectProperty("ActiveKeyword");
        if (keyword != 0 && BaseHasKeyword(tesObject, keyword))
        {
            SetState(tesObject, StateOpen);
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Activate(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Activate(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Activate(tesObject?.InteractingActor, tesObject);
    }

    private void Activate(Actor actor, TesObject tesObject)
    {
        if (tesObject == null || !tesObject.IsActivated || ESMData == null)
        {
            return;
        }
        // Because the flag is cleared before anything else, a second call with no fresh activation
        // stops at the guard above.
        tesObject.IsActivated = false;
        uint keyword = GetObjectProperty("ActiveKeyword");
        // A zero ActiveKeyword means no keyword is required, so the object always toggles.
        if (keyword == 0 || BaseHasKeyword(tesObject, keyword))
        {
            ToggleState(tesObject);
            return;
        }
        uint inactiveSound = GetObjectProperty("QuestToggleActivatorInactiveSound");
        if (inactiveSound != 0)
        {
            // The form ID becomes an enum member name, e.g. 0x0001ABCD gives "SNDR_0001ABCD"; if
            // SoundDescriptors has no such member, no sound is sent.
            if (Enum.TryParse($"SNDR_{inactiveSound:X8}", out FormIDRemapper.FormIndexLists.SoundDescriptors snd))
            {
                // Only clients that already know the object get it.
                worldStateService.QueueAllInRange(tesObject.Position, SoundRange,
                    MessageTransformer.New<PlaySoundMsg>(item =>
                    {
                        item.FormID = snd;
                        item.SourceEntityID = tesObject.EntityId;
                    }), requireEntityBase: tesObject.EntityId);
            }
        }
        uint message = GetObjectProperty("QuestToggleActivatorInactiveMessage");
        // A null actor from any Run overload only suppresses this one message box.
        if (message != 0 && actor?.Session != null)
        {
            worldStateService.QueueService.Queue(actor.Session,
                MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
        }
        Logging.Write(LogLevel.Debug, "QuestToggleActivatorScript: {0} activated while inactive (kw {1})", tesObject.EntityId.ToHex(), keyword.ToHex());
    }

    private void ToggleState(TesObject tesObject)
    {
        World.Managers.ObjectManager refsManager = worldStateService.ObjectManager;
        uint tesObjectId = tesObject.EntityId;
        Server76.Common.Common.WorldSpaceSignature objectSignature = tesObject.FormType;
        // TrackObject runs before the indexer lookup below; if that lookup still yields null,
        // nothing is toggled.
        refsManager.TrackObject(tesObjectId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default, default, 0u, objectSignature);
        TesObject scriptObject = worldStateService.ObjectManager[tesObject.EntityId];
        if (scriptObject == null)
        {
            return;
        }
        if (scriptObject.GetComponent<ScriptObjectSnapshotComponent>() == null)
        {
            scriptObject.EnableComponent<ScriptObjectSnapshotComponent>();
        }
        List<uint> scriptObjectSyncedStates = scriptObject.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates ?? new List<uint>();
        // Example: synced states [4] give 1; [1] or an empty list give 4.
        uint newState = scriptObjectSyncedStates.Contains(StateOpen) ? StateClosed : StateOpen;
        SetState(tesObject, newState);
    }

    private void SetState(TesObject tesObject, uint state)
    {
        // If the manager has no entry for this entity ID, the object returned by TrackObject is
        // used.
        var scriptObject = worldStateService.ObjectManager[tesObject.EntityId]
            ?? worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId,
                tesObject.ReferenceFormID, false, default, default, 0u, tesObject.FormType);
        if (scriptObject == null)
        {
            return;
        }
        if (scriptObject.GetComponent<ScriptObjectSnapshotComponent>() == null)
        {
            scriptObject.EnableComponent<ScriptObjectSnapshotComponent>();
        }
        // The list is replaced rather than appended to, so earlier states are dropped and the
        // count is always 1.
        List<uint> states = new() { state };
        scriptObject.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            item.CurrentSyncedStates = states;
            item.CurrentSyncedStatesCount = (ushort)states.Count;
        });
    }

    private bool BaseHasKeyword(TesObject tesObject, uint keyword)
    {
        // If the ACTI record, its keyword list or its keywords are missing, the chain yields null,
        // which == true turns into false.
        return worldStateService.DataService.Get<ESM.Signatures.ACTI>(tesObject.ReferenceFormID)?.Keywordslist?.Keywords?.Contains(keyword) == true;
    }

    public override void Dispose()
    {


    }
    public QuestToggleActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

}
