/*
 * This handles a printer activation. The actor comes from the session, from the argument, or from
 * the object's InteractingActor, and Print checks two optional keyword requirements. When both
 * pass, PlayPrintPulse sets the object's synced state to 1, and a timer sets it back to 0 after
 * five seconds. Otherwise the actor's session is sent a message box for the
 * DotMatrixPrinterMessageNotActive form.
 */
using Server76.Common;
using System;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultDotMatrixPrinterScript : ScriptBase
{
	public override void Run(AccountSession session, TesObject tesObject) => Print(session?.ActiveActor, tesObject);
	public override void Run(Actor actor, TesObject tesObject) => Print(actor, tesObject);
	public override void Run(TesObject tesObject) => Print(tesObject?.InteractingActor, tesObject);

	private void Print(Actor actor, TesObject tesObject)
	{
		// Each activation is consumed once. Without VMAD data the flag stays set.
		if (tesObject is null || !tesObject.IsActivated || ESMData is null) return;
		tesObject.IsActivated = false;
		var requiredOnPrinter = GetObjectProperty("RequiredKeywordOnPrinter");
		var requiredOnUser = GetObjectProperty("RequiredKeywordOnUser");
		// A zero property means there is no requirement. The printer keyword is checked on the
		// base ACTI record, and the user keyword on the actor, passed as hex text.
		var printerAccepted = requiredOnPrinter == 0 || BaseHasKeyword(tesObject, requiredOnPrinter);
		// && binds before ||, so a zero requirement accepts even a null actor.
		var userAccepted = requiredOnUser == 0 || actor != null && actor.HasKeyword(TypeHelpers.ToHex(requiredOnUser));
		if (printerAccepted && userAccepted)
		{
			PlayPrintPulse(tesObject);
			Logging.Write(LogLevel.Debug, "VaultDotMatrixPrinterScript: {0} printed for {1}", TypeHelpers.ToHex(tesObject.EntityId), actor != null ? TypeHelpers.ToHex(actor.EntityId) : null);
			return;
		}
		var failMessage = GetObjectProperty("DotMatrixPrinterMessageNotActive");
		// No message is sent when the property is zero or the actor has no session. The pattern
		// also binds that session for the queue call.
		if (failMessage != 0 && actor?.Session is { } session)
		{
			worldStateService.QueueService.Queue(session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = failMessage));
		}
	}

	private bool BaseHasKeyword(TesObject tesObject, uint keyword)
	{
		// A missing ACTI record or keyword list counts as not having the keyword.
		var acti = worldStateService.DataService.Get<ACTI>(tesObject.ReferenceFormID);
		return acti?.Keywordslist?.Keywords?.Contains(keyword) == true;
	}

	private void PlayPrintPulse(TesObject tesObject)
	{
		worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType, 1);
		var tracked = worldStateService.ObjectManager[tesObject.EntityId];
		// If the entity still cannot be found after tracking, there is neither a pulse nor a
		// timer.
		if (tracked is null) return;
		if (tracked.GetComponent<ScriptObjectSnapshotComponent>() is null) tracked.EnableComponent<ScriptObjectSnapshotComponent>();
		tracked.UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [1]);
		// The entity is looked up again when the timer fires and skipped if it is gone. A print
		// within five seconds of another is reset to 0 by the earlier timer.
		worldStateService.TimerService.CreateTimer(5, id => worldStateService.ObjectManager[tesObject.EntityId]?.UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [0]), false, false);
	}

	public override void Dispose() { }
	public VaultDotMatrixPrinterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
