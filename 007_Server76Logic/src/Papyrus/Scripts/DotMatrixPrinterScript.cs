/*
 * Handles activation of a printer object. It checks two optional keyword requirements taken from
 * script properties, then either plays a short print pulse or sends a failure message box to the
 * user. All three Run overloads resolve an actor and call Print. PlayPrintPulse is internal and
 * static, so it can be called without a script instance. It sets the printer's synced script state
 * to 1 and starts a timer that sets it back to 0.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class DotMatrixPrinterScript(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Print(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Print(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Print(tesObject?.InteractingActor, tesObject);
    }

    private void Print(Actor actor, TesObject tesObject)
    {
        // Print needs an activated object and present ESM data. Clearing IsActivated uses up the
        // activation whichever branch follows.
        if (tesObject == null || !tesObject.IsActivated || ESMData == null) return;
        tesObject.IsActivated = false;

        uint requiredPrinterKeyword = GetObjectProperty("RequiredKeywordOnPrinter");
        uint requiredUserKeyword = GetObjectProperty("RequiredKeywordOnUser");
        // A zero keyword property means no requirement. The printer keyword is checked on the base
        // ACTI record, and the user keyword through actor.HasKeyword with a hex string. A null
        // actor fails only when a user keyword is required.
        bool printerActive = requiredPrinterKeyword == 0 || BaseHasKeyword(tesObject, requiredPrinterKeyword);
        bool userAllowed = requiredUserKeyword == 0 || actor != null && actor.HasKeyword(requiredUserKeyword.ToHex());
        if (printerActive && userAllowed)
        {
            PlayPrintPulse(worldStateService, tesObject);
            Logging.Write(LogLevel.Trace, "DotMatrixPrinterScript: {0} printed for {1}", tesObject.EntityId.ToHex(), actor?.EntityId.ToHex());
            return;
        }
        uint failMessage = GetObjectProperty("DotMatrixPrinterMessageNotActive");
        // The message box is sent only when the message property is set and the actor has a
        // session. The trace log is written in either case.
        if (failMessage != 0)
        {
            if (actor?.Session != null) worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = failMessage));
        }
        Logging.Write(LogLevel.Trace, "DotMatrixPrinterScript: {0} inactive (printerActive={1} userAllowed={2}) for {3}", tesObject.EntityId.ToHex(), printerActive, userAllowed, actor?.EntityId.ToHex());
    }

    private bool BaseHasKeyword(TesObject tesObject, uint keyword)
    {
        // Returns false when the ACTI record, its keyword list or the keyword itself is missing.
        return worldStateService.DataService.Get<ACTI>(tesObject.ReferenceFormID)?.Keywordslist?.Keywords?.Contains(keyword) == true;
    }

    internal static void PlayPrintPulse(WorldStateService worldStateService, TesObject tesObject)
    {
        ObjectManager om = worldStateService.ObjectManager;
        // The object is tracked with the object manager, then read back by entity id. If that
        // lookup yields null, no pulse is played.
        om.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, Vector3.Zero,
            Vector3.Zero, 0, tesObject.FormType, 1F, false, false, 0L, true);
        TesObject printer = worldStateService.ObjectManager[tesObject.EntityId];
        if (printer == null) return;
        if (printer.GetComponent<ScriptObjectSnapshotComponent>() == null) printer.EnableComponent<ScriptObjectSnapshotComponent>();
        printer.UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [1]);
        // The timer callback fetches the object again by entity id, so an object gone by then is
        // skipped.
        worldStateService.TimerService.CreateTimer(5, id =>
        {
            worldStateService.ObjectManager[tesObject.EntityId]?.UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [0]);
        });
    }

    public override void Dispose()
    {
    }
}
