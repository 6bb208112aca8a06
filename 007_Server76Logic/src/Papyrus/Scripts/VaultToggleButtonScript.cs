/*
 * Server-side vault button. Every Run overload funnels into ToggleState, which shows a press by
 * setting the button's synced script state to 6, then uses a timer to set it back to 0. It then
 * asks VaultMissionBase.ButtonAllowed whether the press may act. If so, linked gates carrying the
 * 2-state activator script are deleted. For the foyer button only, the mist vent and sprinkler are
 * set to state 1 and announced to all clients, and the foyer static door is deleted. Instance work
 * needs the button's LocationId in 0xFC000000–0xFC7FFFFF, and Init still only warns once.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;
using System;
using System.Collections.Generic;

using Components = Server76.Logic.Data.Snapshots.Components;
namespace Server76.Logic.Papyrus.Scripts
{
    public class VaultToggleButtonScript : ScriptBase
    {
        // The foyer button additionally drives the decontamination effects; the
        // other buttons only open their linked gates.
        private const uint FoyerButtonFormId = 0x0054874D;
        /// <summary>
        /// Authored form ids, compared against originalFormID, so the same values find the
        /// instanced copies in any vault instance.
        /// </summary>
        private const uint DeconMistVentFormId = 0x0054A117;
        private const uint FoyerSprinklerFormId = 0x0054A053;
        private const uint FoyerStaticDoorFormId = 0x0054752A;
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");

            }
        }

        /// <summary>
        /// All three Run overloads ignore the caller, session or actor, and delegate to
        /// ToggleState, so who pressed the button does not change the outcome.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            ToggleState(tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            ToggleState(tesObject);
        }

        /// <summary>
        /// Button press: state 6 = pressed, returning to state 0 after 1.5 s.
        /// If the vault mission allows it, the linked gates open and the foyer
        /// decontamination runs.
        /// </summary>
        private void ToggleState(TesObject tesObject)
        {
            // Only an activated object is handled. Since the flag is cleared at the end, a second
            // call without a new activation does nothing. An early return here leaves IsActivated
            // untouched.
            if (!tesObject.IsActivated || ESMData == null)
                return;

            // The press feedback is applied once per VMAD entry with this script name. The mission
            // check and gate logic below run whether or not any entry matched.
            foreach (var script in ESMData.Scripts)
            {
                if (script.Scriptname != "VaultToggleButtonScript")
                    continue;

                // Feedback: hold state 6 ~1.5 s, then the button returns to state 0.
                uint pressedEntity = tesObject.EntityId;
                // Registers the button with the object manager before the indexer lookups below.
                // Each later lookup uses ?., so a missing entry skips the state update instead of
                // throwing.
                worldStateService.ObjectManager.TrackObject(entityId: tesObject.EntityId,
                    resourceId: tesObject.ResourceId,
                    referenceFormID: tesObject.ReferenceFormID,
                    hasLocation: false,
                    signature: tesObject.FormType);
                var objectScriptComponent = worldStateService.ObjectManager[tesObject.EntityId]?.GetComponent<Components.ScriptObjectSnapshotComponent>();
                // When the component is absent it is enabled and given an empty synced-state list,
                // so the updates below start from a list.
                if (objectScriptComponent == null)
                {
                    worldStateService.ObjectManager[tesObject.EntityId]?.EnableComponent<Components.ScriptObjectSnapshotComponent>();
                    objectScriptComponent = worldStateService.ObjectManager[tesObject.EntityId]?.GetComponent<Components.ScriptObjectSnapshotComponent>();
                    if (objectScriptComponent != null)
                        objectScriptComponent.CurrentSyncedStates = new List<uint>();
                }
                List<uint> newScriptStates = new List<uint> { 6 };
                // After 1.5 seconds the state list is replaced with {0} and its count set to 1.
                // The state-6 update just below applies immediately, before the timer fires.
                worldStateService.TimerService.CreateTimer(1.5, (entityId) =>
                {
                    worldStateService.ObjectManager[pressedEntity]?.UpdateComponent<Components.ScriptObjectSnapshotComponent>(item =>
                    {
                        item.CurrentSyncedStates = new List<uint> { 0 };
                        item.CurrentSyncedStatesCount = 1;
                    });
                });
                worldStateService.ObjectManager[tesObject.EntityId]?.UpdateComponent<Components.ScriptObjectSnapshotComponent>(item =>
                {
                    item.CurrentSyncedStates = newScriptStates;
                    // The count must mirror the list length, here 1.
                    item.CurrentSyncedStatesCount = (ushort)newScriptStates.Count;
                });
            }

            // The gates stay shut while the vault mission holds the button.
            if (Server76.Logic.QuestsContainer.VaultMissionBase.ButtonAllowed(worldStateService, tesObject))
            {
                // Both helpers repeat the instanced-location range check themselves, so outside an
                // instance they return without effect.
                OpenLinkedInstancedGates(tesObject);
                TriggerFoyerDecontamination(tesObject);
            }
            else
            {
                Logging.Write(LogLevel.Debug, "VaultToggleButton {0}: held shut by the running vault mission.",
                    tesObject.EntityId.ToHex());
            }

            // The button consumes its own activation.
            tesObject.IsActivated = false;
        }

        /// <summary>
        /// The foyer button also opens the decon mist vent and the ceiling
        /// sprinkler and removes the foyer static door leaf in its instance.
        /// </summary>
        private void TriggerFoyerDecontamination(TesObject button)
        {
            uint baseId = button.LocationId;
            // A LocationId outside 0xFC000000–0xFC7FFFFF, e.g. 0 or 0xFC800000, returns before any
            // lookup.
            if (baseId < 0xFC000000u || baseId > 0xFC7FFFFFu)
                return;

            // When originalFormID is 0, the reference form id stands in for it.
            uint originalFormId = button.originalFormID != 0 ? button.originalFormID : button.ReferenceFormID;
            if (originalFormId != FoyerButtonFormId)
                return;

            // Each helper logs and skips its own object when it is not found, so one missing
            // object does not stop the other two.
            OpenInstancedTwoState(DeconMistVentFormId, "V96_1_DeconMistVFXScript", baseId, "decon mist vent");
            OpenInstancedTwoState(FoyerSprinklerFormId, "VaultDefault2StateActivator", baseId, "sprinkler");
            RemoveInstancedStatic(FoyerStaticDoorFormId, baseId, "foyer static door leaf");
        }

        /// <summary>
        /// Finds the instanced object with the given authored form in the
        /// instanced cell of the location, tracks it and deletes it.
        /// </summary>
        private void RemoveInstancedStatic(uint originalFormId, uint locationId, string label)
        {
            // Clearing the low 14 bits yields the instanced cell key; e.g. location 0xFC012345 &
            // 0xFFFFC000 = 0xFC010000.
            uint cellId = locationId & 0xFFFFC000;
            if (!worldStateService.CellManager.instancedCells.TryGetValue(cellId, out InstancedCell cell))
                return;
            uint entityId = 0;
            // Linear scan where the first match wins. Entity id 0 serves as the not-found marker.
            foreach (var info in cell.ObjectMap)
            {
                if (info.Value.OriginalFormID == originalFormId)
                {
                    entityId = info.Key;
                    break;
                }
            }
            if (entityId == 0)
            {
                Logging.Write(LogLevel.Debug,
                    "Foyer door cleanup: {0} (authored {1}) not in instance {2} ObjectMap — skipped",
                    label, originalFormId.ToHex(), cellId.ToHex());
                return;
            }
            InstancedObjectInfo info2 = cell.ObjectMap[entityId];
            // The object is tracked with the cell's ParentCell as resource id, the map's
            // RealFormID as reference form id, and the given location.
            TesObject obj = worldStateService.ObjectManager.TrackInstancedObject(
                entityId: entityId,
                originalFormID: info2.OriginalFormID,
                resourceId: cell.ParentCell,
                referenceFormID: info2.RealFormID,
                hasLocation: false,
                signature: info2.Signature,
                locationId: locationId);
            // An already deleted leaf returns here, so later presses neither delete it again nor
            // log.
            if (obj == null || obj.Deleted)
                return;
            obj.Delete();
            obj.IsActivated = true;
            Logging.Write(LogLevel.Debug, "Foyer door cleanup: removed {0} {1} (authored {2})",
                label, entityId.ToHex(), originalFormId.ToHex());
        }

        /// <summary>
        /// Activates a 2-state object by its authored form in the given
        /// location: tracks it, sets its synced script state to 1 and sends
        /// UpdateNetworkState to all clients.
        /// </summary>
        private void OpenInstancedTwoState(uint originalFormId, string scriptName, uint locationId, string label)
        {
            // Lookup is by authored form within this location. A null result means nothing is
            // changed or sent for this object.
            TesObject obj = worldStateService.ObjectManager.GetByOriginalFormId(originalFormId, locationId);
            if (obj == null)
            {
                Logging.Write(LogLevel.Debug,
                    "Foyer decon: {0} (authored {1}) not tracked in loc {2} — skipped (chamber not loaded?)",
                    label, originalFormId.ToHex(), locationId.ToHex());
                return;
            }
            worldStateService.ObjectManager.TrackObject(
                entityId: obj.EntityId,
                resourceId: obj.ResourceId,
                referenceFormID: obj.ReferenceFormID,
                hasLocation: false,
                signature: obj.FormType);
            // Unlike ToggleState, no empty list is set here, because the update right after
            // replaces the list anyway.
            if (obj.GetComponent<Components.ScriptObjectSnapshotComponent>() == null)
                obj.EnableComponent<Components.ScriptObjectSnapshotComponent>();
            List<uint> states = new List<uint> { 1 };
            obj.UpdateComponent<Components.ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = states;
                item.CurrentSyncedStatesCount = (ushort)states.Count;
            });
            obj.IsActivated = true;
            // Queued to every client via QueueAll. The script name varies by caller:
            // V96_1_DeconMistVFXScript for the vent, VaultDefault2StateActivator for the
            // sprinkler.
            worldStateService.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
            {
                item.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_entityId = obj.EntityId,
                    m_functionName = "UpdateNetworkState",
                    m_scriptName = scriptName,
                    paramValues = new List<Tuple<byte, object>>
                    {
                        new Tuple<byte, object>(5, true) // bool: the open state
                    }
                };
            }), null);
            Logging.Write(LogLevel.Debug, "Foyer decon: opened {0} {1} (authored {2}) via {3}",
                label, obj.EntityId.ToHex(), originalFormId.ToHex(), scriptName);
        }

        /// <summary>
        /// Removes (= opens) the gates wired to the button through the placed
        /// object's linked references, only within instanced locations.
        /// </summary>
        private void OpenLinkedInstancedGates(TesObject button)
        {
            uint baseId = button.LocationId;
            if (baseId < 0xFC000000u || baseId > 0xFC7FFFFFu)
                return;

            uint originalFormId = button.originalFormID != 0 ? button.originalFormID : button.ReferenceFormID;
            // The button's authored REFR record supplies the links. A missing record or an absent
            // link list opens nothing.
            REFR buttonRefr = worldStateService.DataService.Get<REFR>(id: originalFormId);
            if (buttonRefr?.Linkedreferences == null)
                return;

            foreach (var link in buttonRefr.Linkedreferences)
            {
                // Each link value is an authored form id resolved within the button's location.
                // Untracked or already deleted gates are skipped, so repeat presses are harmless.
                TesObject gate = worldStateService.ObjectManager.GetByOriginalFormId(link.Value, baseId);
                if (gate == null || gate.Deleted)
                    continue;

                // Only linked objects carrying the 2-state activator script are opened.
                gate.InitVirtualMachine();
                // InitVirtualMachine runs first so the script check has a machine to ask. A null
                // machine counts as not having the script.
                if (gate.VirtualMachine?.HasScript("VaultDefault2StateActivator") != true)
                    continue;
                gate.Delete();
                gate.IsActivated = true;
                Logging.Write(LogLevel.Debug, "VaultToggleButton {0}: opened (removed) linked security gate {1} (authored {2})",
                    button.EntityId.ToHex(), gate.EntityId.ToHex(), link.Value.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            ToggleState(tesObject);
        }

        /// <summary>
        /// Nothing to release; all effects live in the object manager and timers.
        /// </summary>
        public override void Dispose()
        {

        }

        /// <summary>
        /// Construction is left to ScriptBase, which receives the VMAD data and world state
        /// service.
        /// </summary>
        public VaultToggleButtonScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {

        }
    }
}
