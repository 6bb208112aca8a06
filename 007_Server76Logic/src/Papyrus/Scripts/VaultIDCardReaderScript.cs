/*
 * Handles swipes at a vault ID card reader. A swipe is refused during lockdown, without the card
 * or when keyword conditions fail; each refusal shows a message, plays a sound and sets a state.
 * An accepted swipe sets a swipe state that settles on green and activates a linked reference. The
 * reader's state is the first entry of the ScriptObjectSnapshotComponent synced states. GetState
 * reads that entry, and SetState creates the tracking and the component when needed. The three Run
 * overloads differ only in how they find the actor.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// State values written as the reader's only synced state; RedState (0) is also what GetState
/// returns when nothing is stored.
/// </summary>
public class VaultIDCardReaderScript : ScriptBase
{
    private const uint RedState = 0;
    private const uint GreenState = 1;
    private const uint RedLockdownState = 2;
    private const uint GreenLockdownState = 3;
    private const uint SwipeRedToGreenState = 4;
    private const uint SwipeGreenToGreenState = 5;
    private const float SoundRange = 4096f;

    public VaultIDCardReaderScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    /// <summary>
    /// Matches the script name in the VMAD list without regard to case; a null VMAD or script list
    /// gives false.
    /// </summary>
    public static bool IsVaultIDCardReader(VMAD? vmad)
    {
        return vmad?.Scripts?.Any(script => string.Equals(script.Scriptname, nameof(VaultIDCardReaderScript), StringComparison.OrdinalIgnoreCase)) == true;
    }

    public override void Run(AccountSession session, TesObject tesObject) => Activate(session?.ActiveActor, tesObject);

    public override void Run(Actor actor, TesObject tesObject) => Activate(actor, tesObject);

    public override void Run(TesObject tesObject) => Activate(tesObject?.InteractingActor, tesObject);

    private void Activate(Actor? actor, TesObject? reader)
    {
        // The actor needs a session for messages and link activation, and the reader must carry
        // the IsActivated flag set by the activation.
        if (actor?.Session == null || reader == null || !reader.IsActivated || ESMData == null)
        {
            return;
        }

        // The flag is cleared before any check, so each activation is handled at most once,
        // whether it is accepted or refused.
        reader.IsActivated = false;
        var currentState = GetState(reader);
        // Lockdown states refuse every swipe.
        if (currentState == RedLockdownState || currentState == GreenLockdownState)
        {
            Fail(actor, reader, GetObjectProperty("IDCardReaderMessageLockdown"), currentState);
            return;
        }

        // With no card property the reader accepts any swipe.
        var cardFormId = GetObjectProperty("idCard");
        // A missing item and an item with count 0 both refuse the swipe.
        if (cardFormId != 0 && actor.Inventory?.GetItem(cardFormId)?.Count is null or 0)
        {
            Fail(actor, reader, GetObjectProperty("IDCardReaderMessageNeedsCard"), RedState);
            return;
        }

        // The keyword condition applies only when RequiresAccessConditions is true and the global
        // override is not set.
        if (!IsRestrictionsDisabled() && GetBooleanProperty("RequiresAccessConditions", false))
        {
            var objectKeyword = GetObjectProperty("RequiredObjectKeyword");
            if (objectKeyword != 0 && !actor.HasKeyword(objectKeyword.ToHex()))
            {
                Fail(actor, reader, GetObjectProperty("IDCardReaderMessageFailConditions"), RedState);
                return;
            }
        }

        // The card is taken only after every check has passed, and only one is taken.
        if (GetBooleanProperty("shouldConsumeIDCard", false) && cardFormId != 0)
        {
            worldStateService.Inventories.RemoveSome(actor.EntityId, cardFormId, 1, true);
        }

        // A reader already green plays the green-to-green swipe; any other state plays
        // red-to-green.
        var swipeState = currentState == GreenState ? SwipeGreenToGreenState : SwipeRedToGreenState;
        SetState(reader, swipeState);
        // After the swipe animation the reader goes green only if it is still in this swipe state,
        // so a state set in between is kept.
        worldStateService.TimerService.CreateAnimationTimer(reader, "Swipe", _ =>
        {
            if (GetState(reader) == swipeState)
            {
                SetState(reader, GreenState);
            }
        }, 1d, 0d, true);

        var failsafeDelay = GetFloatProperty("FailsafeAutoResetDelay");
        // Returns a green reader to red after the delay; a delay of zero or less disables this
        // even when shouldAutoReset is true.
        if (GetBooleanProperty("shouldAutoReset", false) && failsafeDelay > 0)
        {
            worldStateService.TimerService.CreateTimer(failsafeDelay, _ =>
            {
                if (GetState(reader) == GreenState)
                {
                    SetState(reader, RedState);
                }
            }, false, true, false, 0);
        }

        // The link fires at once, without waiting for the swipe animation.
        ActivateSelectedLink(actor, reader);
        Logging.Write(LogLevel.Debug, "VaultIDCardReaderScript: {0} accepted player {1} (card {2})",
            reader.EntityId.ToHex(), actor.EntityId.ToHex(), cardFormId.ToHex());
    }

    /// <summary>
    /// True only when a global is configured and its current value is nonzero.
    /// </summary>
    private bool IsRestrictionsDisabled()
    {
        var globallyDisabledGlobal = GetObjectProperty("DisableAccessRestrictions");
        return globallyDisabledGlobal != 0
            && worldStateService.GlobalValues.GetValue((FormIDRemapper.FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(globallyDisabledGlobal)) != 0;
    }

    private void ActivateSelectedLink(Actor actor, TesObject reader)
    {
        var linkKeyword = GetObjectProperty("LinkedRefToActivate");
        if (linkKeyword == 0)
        {
            return;
        }

        // Linked references are read from the REFR record of the reader's original form ID, or its
        // entity ID when there is none.
        var definitionFormId = reader.originalFormID != 0 ? reader.originalFormID : reader.EntityId;
        var reference = worldStateService.DataService.Get<REFR>(definitionFormId);
        if (reference?.Linkedreferences == null || !reference.Linkedreferences.TryGetValue(linkKeyword, out var linkedFormId) || linkedFormId == 0)
        {
            return;
        }

        // The linked form ID is resolved to a spawned object in the actor's location; if none is
        // found, the form ID itself is sent as the target entity.
        var linkedObject = worldStateService.ObjectManager.GetByOriginalFormId(linkedFormId, actor.LocationId);
        worldStateService.StateActivators.ActivateRef(actor.Session, new RequestActivateRefMsg
        {
            forceActivation = true,
            choiceIndex = byte.MaxValue,
            targetObjectEID = linkedObject?.EntityId ?? linkedFormId
        }, reader.EntityId);
    }

    private void Fail(Actor actor, TesObject reader, uint message, uint state)
    {
        // The state is set even when no message or sound is configured.
        SetState(reader, state);
        if (message != 0)
        {
            worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
        }

        var failSound = GetObjectProperty("OBJKeyCardActivateFail");
        // The sound is played only if SoundDescriptors has a member named "SNDR_" plus eight hex
        // digits, for example form 0x1A2B gives "SNDR_00001A2B".
        if (failSound != 0 && Enum.TryParse<FormIDRemapper.FormIndexLists.SoundDescriptors>($"SNDR_{failSound:X8}", out var descriptor))
        {
            worldStateService.QueueAllInRange(reader.Position, SoundRange, MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.FormID = descriptor;
                item.SourceEntityID = reader.EntityId;
            }), requireEntityBase: reader.EntityId);
        }
    }

    private uint GetState(TesObject reader)
    {
        // An untracked object, a missing component or an empty state list all read as 0, which is
        // RedState.
        return worldStateService.ObjectManager[reader.EntityId]?.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates?.FirstOrDefault() ?? 0;
    }

    private void SetState(TesObject reader, uint state)
    {
        // An object not yet tracked is tracked here from its entity, resource and reference IDs;
        // if that yields nothing, no state is written.
        var tracked = worldStateService.ObjectManager[reader.EntityId]
            ?? worldStateService.ObjectManager.TrackObject(reader.EntityId, reader.ResourceId, reader.ReferenceFormID, signature: reader.FormType);
        if (tracked == null)
        {
            return;
        }

        if (tracked.GetComponent<ScriptObjectSnapshotComponent>() == null)
        {
            tracked.EnableComponent<ScriptObjectSnapshotComponent>();
        }

        // The whole list is replaced by one entry, and the count is kept equal to the list length.
        var states = new System.Collections.Generic.List<uint> { state };
        tracked.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            item.CurrentSyncedStates = states;
            item.CurrentSyncedStatesCount = (ushort)states.Count;
        });
    }

    public override void Dispose()
    {
    }
}
