/*
 * Handles activation of a briefcase object based on its synced script state. All three Run
 * overloads pick an actor and pass it to Activate. Activate consumes the activation flag and
 * checks whether state 3 is present. It then plays a sound and shows a message, or logs the
 * activation. Play sends a sound to everyone near the object, and Show sends a message box to one
 * actor's session. Both return without doing anything when their form property resolves to 0.
 */
using System;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using Server76.Logic.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// NukeBriefcaseScript.psc.
///
/// Handles activation of the nuke codes briefcase. When the object is not in its
/// open state, plays NukeBriefcaseInactiveActivateSound at the object and shows
/// NukeBriefcaseInactiveActivateMessage. When open and the activator carries the
/// fail keyword, plays NukeBriefcaseActiveActivateFailSound and shows
/// NukeBriefcaseActiveActivateFailMessage; otherwise the activation is logged.
/// </summary>
public class NukeBriefcaseScript : ScriptBase
{
    // Menu/door "open" state code.
    private const uint StateOpen = 3;

    // Default descriptor sound radius.
    private const float SoundRange = 4096f;

    public NukeBriefcaseScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService) { }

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
        // With no session or explicit actor, the object's InteractingActor is used. If that is
        // null, Show skips the message, but Play still runs.
        Activate(tesObject?.InteractingActor, tesObject);
    }

    private void Activate(Actor actor, TesObject tesObject)
    {
        if (tesObject == null || !tesObject.IsActivated || ESMData == null)
        {
            return;
        }

        // Cleared before any branch, so each activation is handled once. A repeat call without a
        // new activation stops at the guard above.
        tesObject.IsActivated = false;

        ScriptObjectSnapshotComponent state = worldStateService.ObjectManager[tesObject.EntityId]
            ?.GetComponent<ScriptObjectSnapshotComponent>();
        // A missing world object, component or state list counts as not open, so an untracked
        // briefcase takes the inactive path.
        bool open = (state?.CurrentSyncedStates ?? new List<uint>()).Contains(StateOpen);

        if (!open)
        {
            // Not yet opened: alert the player.
            Play(tesObject, GetObjectProperty("NukeBriefcaseInactiveActivateSound"));
            Show(actor, GetObjectProperty("NukeBriefcaseInactiveActivateMessage"));
            return;
        }

        // Open state: check keyword gate (active activator path).
        uint keyword = GetObjectProperty("NukeBriefcaseActiveActivateFailKeyword");
        // The keyword form is passed to HasKeyword as a hex string. A zero property or a null
        // actor skips the fail branch and falls through to the log.
        if (keyword != 0 && actor != null && actor.HasKeyword(TypeHelpers.ToHex(keyword)))
        {
            Play(tesObject, GetObjectProperty("NukeBriefcaseActiveActivateFailSound"));
            Show(actor, GetObjectProperty("NukeBriefcaseActiveActivateFailMessage"));
            return;
        }

        Logging.Write(LogLevel.INFO, "NukeBriefcaseScript: {0} activated (open) by {1}",
            TypeHelpers.ToHex(tesObject.EntityId), actor != null ? TypeHelpers.ToHex(actor.EntityId) : null);
    }

    private void Play(TesObject tesObject, uint soundForm)
    {
        if (soundForm == 0)
        {
            return;
        }

        // Sounds are resolved by enum name. For example, form 0x1A2B becomes SNDR_00001A2B. A form
        // with no matching SoundDescriptors member is dropped without error.
        if (!Enum.TryParse($"SNDR_{soundForm:X8}", out FormIndexLists.SoundDescriptors snd))
        {
            return;
        }

        // Queued for recipients within 4096 units of the object's position, with the object's
        // entity id as the last argument.
        worldStateService.QueueAllInRange(tesObject.Position, SoundRange,
            MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.FormID = snd;
                item.SourceEntityID = tesObject.EntityId;
            }), null, tesObject.EntityId);
    }

    private void Show(Actor actor, uint message)
    {
        if (message == 0 || actor?.Session == null)
        {
            return;
        }

        worldStateService.QueueService.Queue(actor.Session,
            MessageTransformer.New<RequestDisplayMessageBoxOnClient>(
                item => item.MessageFormID = message));
    }

    public override void Dispose()
    {
    }
}
