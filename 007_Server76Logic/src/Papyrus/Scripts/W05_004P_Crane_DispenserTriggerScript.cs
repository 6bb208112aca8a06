/*
 * All three Run overloads resolve an actor and funnel into Dispense. Dispense clears the trigger's
 * activation flag first, then reads the token, reward list, sounds and messages from the script's
 * object properties by name. Sounds are queued to clients within range of the crane, while
 * messages go only to the activating actor's session.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

// Prize crane: takes one token from the activating actor and grants an item from the configured
// leveled list, with success sound and message; without a token it plays the failure sound and
// shows the insufficient-funds message.
public class W05_004P_Crane_DispenserTriggerScript : ScriptBase
{
    /// <summary>
    /// Radius passed to QueueAllInRange around the crane's position when a sound is played.
    /// </summary>
    private const float SoundRange = 4096f;

    /// <summary>
    /// A null session, or a session with no active actor, yields a null actor, which Dispense
    /// rejects without touching the trigger.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject) => Dispense(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Dispense(actor, tesObject);
    public override void Run(TesObject tesObject) => Dispense(tesObject?.InteractingActor, tesObject);

    private void Dispense(Actor actor, TesObject tesObject)
    {
        // An object whose IsActivated flag is not set is ignored entirely, so each activation is
        // handled at most once.
        if (tesObject == null || !tesObject.IsActivated || ESMData == null || actor == null)
            return;

        // The trigger is reset immediately, so rapid activations cannot duplicate rewards.
        tesObject.IsActivated = false;

        uint token = GetObjectProperty("W05_MQ_004P_Crane_MegaToken");
        // An unset token property reads as 0 and is treated as having no token, which sends the
        // actor down the failure path.
        bool hasToken = token != 0 && worldStateService.Inventories.ContainerHasItem(actor.EntityId, token);
        if (hasToken)
        {
            worldStateService.Inventories.RemoveSome(actor.EntityId, token, 1);
            uint rewardList = GetObjectProperty("RewardList");
            // If the reward list property is 0 or does not resolve, the token is still spent, and
            // the success sound and message still play with no item granted.
            LVLI reward = rewardList == 0 ? null : worldStateService.DataService.Get<LVLI>(rewardList);
            if (reward != null)
            {
                // Actors without a player session roll the list at level 1.
                worldStateService.Inventories.ProcessLeveledItemList(reward, actor.EntityId,
                    actor.Session?.PlayerSession?.Level ?? 1);
            }

            PlaySound(tesObject, GetObjectProperty("OBJVendingMachineCraneActivateSuccess"));
            ShowMessage(actor, GetObjectProperty("MessageToDisplay"));
            Logging.Write(LogLevel.DebugVerbose, "W05 crane {0}: {1} redeemed a token for reward {2}",
                TypeHelpers.ToHex(tesObject.EntityId), TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(GetObjectProperty("RewardList")));
        }
        else
        {
            PlaySound(tesObject, GetObjectProperty("OBJVendingMachineCraneActivateFail"));
            ShowMessage(actor, GetObjectProperty("W05_MQ_004P_Crane_InsufficentFunds"));
        }
    }

    private void PlaySound(TesObject tesObject, uint soundForm)
    {
        // Maps the form id to an enum member named from "SNDR_" plus the id as eight uppercase hex
        // digits; for example, 0x1234 gives "SNDR_00001234". A form with no matching member plays
        // nothing.
        if (soundForm == 0 || !Enum.TryParse((string.Concat("SNDR_", soundForm.ToString("X8"))), out FormIndexLists.SoundDescriptors snd))
            return;

        // Only clients that already know the crane get it.
        worldStateService.QueueAllInRange(tesObject.Position, SoundRange, MessageTransformer.New<PlaySoundMsg>(item =>
        {
            item.FormID = snd;
            item.SourceEntityID = tesObject.EntityId;
        }), requireEntityBase: tesObject.EntityId);
    }

    private void ShowMessage(Actor actor, uint message)
    {
        // An actor without a session, or a message property of 0, gets no message box.
        if (message == 0 || actor?.Session == null)
            return;

        worldStateService.QueueService.Queue(actor.Session,
            MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
    }

    public override void Dispose()
    {
    }

    public W05_004P_Crane_DispenserTriggerScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
