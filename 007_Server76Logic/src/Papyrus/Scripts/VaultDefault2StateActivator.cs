/*
 * Activation toggles the object between network states 1 and 3. Quests are asked first. If
 * QuestManager accepts the activation, or HandleGearDoorActivation on an active V94 quest returns
 * true, the flag is cleared and nothing else happens. Otherwise, for each script entry named
 * VaultDefault2StateActivator, the object is tracked and its synced state flipped. Clients then
 * get an UpdateNetworkState call, and half a second later an OnSimpleNetworkStateSet call. Init
 * logs a warning on every call.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultDefault2StateActivator : ScriptBase
{
	public override void Init()
	{
		Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");
	}
	public override void Run(AccountSession session, TesObject tesObject)
	{
		ToggleState(tesObject);
	}
	public override void Run(TesObject tesObject)
	{
		ToggleState(tesObject);
	}

	private void ToggleState(TesObject tesObject)
	{
		// Inactive objects are ignored. Paths that handle the activation clear IsActivated, but
		// when ESMData is null the flag stays set.
		if (tesObject.IsActivated)
		{
			// Comparing with true treats a missing QuestManager the same as a quest that declined.
			if (worldStateService.QuestManager?.TryQuestActivation(tesObject.InteractingActor, tesObject) == true)
			{
				tesObject.IsActivated = false;
				return;
			}
			if (worldStateService.QuestManager != null)
			{
				foreach (var quest in worldStateService.QuestManager.ActiveEventQuests.Values)
				{
					// The first V94 quest that accepts the activation ends the loop and the
					// method.
					if (quest is V94 gearMission && gearMission.HandleGearDoorActivation(tesObject))
					{
						tesObject.IsActivated = false;
						return;
					}
				}
			}

			if (ESMData is not null)
			{
				foreach (var script in ESMData.Scripts)
				{

					// Entries with other names are skipped. If several entries match, the toggle
					// runs once per match.
					if (script.Scriptname == "VaultDefault2StateActivator")
					{
						bool isOpen = false;
						foreach (var prop in script.Properties)
						{
							switch (prop.Propertyname)
							{
								case "DefaultAutoCloseDelay":
									break;
								case "isOpen":
									// isOpen matters only when the object has no synced states
									// yet.
									isOpen = prop.Data!.BooleanData;
									break;
							}
						}
						worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId,
								tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType, 1);
						var component = tesObject.GetComponent<ScriptObjectSnapshotComponent>();
						if (component == null)
						{
							tesObject.EnableComponent<ScriptObjectSnapshotComponent>();
							component = tesObject.GetComponent<ScriptObjectSnapshotComponent>();
							component.CurrentSyncedStates = new List<uint>();
						}
						// An existing list is edited in place. It is read from tesObject's own
						// component but written back through the ObjectManager entry, and ?. skips
						// the write if that entry is missing.
						var scriptStates = component.CurrentSyncedStates ?? new List<uint>();
						// Example: states [1] become [3], and states [3] become [1]. With no
						// states, isOpen true gives 3 and false gives 1.
						var oldState = scriptStates.Count > 0 ? scriptStates.Contains(1) : isOpen;
						scriptStates.Clear();
						scriptStates.Add(oldState ? 3u : 1u);
						worldStateService.ObjectManager[tesObject.EntityId]?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
						{
							item.CurrentSyncedStates = scriptStates;
							item.CurrentSyncedStatesCount = (ushort)scriptStates.Count;
						});
						// QueueAll sends this to every client, not only the activating one.
						worldStateService.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
						{
							item.ScriptRMIMsg = new ScriptRMIMsg
							{
								m_entityId = tesObject.EntityId,
								m_functionName = "UpdateNetworkState",
								m_scriptName = "VaultDefault2StateActivator",
								paramValues = [new(5, true)]
							};
						}));
						var entity = tesObject.EntityId;
						// The callback uses the captured id and queues its message half a second
						// after UpdateNetworkState.
						worldStateService.TimerService.CreateTimer(0.5f, _ =>
						{
							worldStateService.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
							{
								item.ScriptRMIMsg = new ScriptRMIMsg
								{
									m_entityId = entity,
									m_functionName = "OnSimpleNetworkStateSet",
									m_scriptName = "VaultDefault2StateActivator",
									paramValues = []
								};
							}));
						});
					}
				}
				// The flag is cleared after the loop even when no entry matched, so the activation
				// is consumed whenever ESMData exists.
				tesObject.IsActivated = false;
			}
			
		}
	}
	public override void Run(Actor actor, TesObject tesObject)
	{
		ToggleState(tesObject);
	}
	public override void Dispose()
	{
	}

	public VaultDefault2StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
