/*
 * Runs a challenge gate when its object is activated. It picks one row from the
 * MessageChallengeDatum struct array, tests the interacting actor against that row and shows the
 * row's pass or fail message box. On a pass it force-activates the reference linked at key 0 and,
 * if DisableSelf is set, disables the object. Run drives the flow: ChallengeRows, RowInt and
 * RowForm read the VMAD data, EvaluateChallenge combines the stat and item checks, and ShowMessage
 * queues the client message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Challenge card gating user logic. Activating the card picks the
    /// MessageChallengeDatum row whose ButtonToCheck matches the chosen button,
    /// or the first row otherwise. The row's SPECIAL_ToCheck stat is tested
    /// against SPECIAL_Challenge_Global and its Item_ToCheck against
    /// ItemCountNeeded. The pass or fail message is shown and, when passed, the
    /// first linked reference is activated.
    /// </summary>
    public class DefaultChallengeMessageOnActivateRef : ScriptBase
    {
        public DefaultChallengeMessageOnActivateRef(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Does nothing unless the object is flagged as activated, so each activation yields at
        /// most one evaluation.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
            if (tesObject == null || !tesObject.IsActivated)
            {
                return;
            }

            // The flag is consumed before the session check, so an activation by an actor without
            // a session is dropped rather than retried.
            tesObject.IsActivated = false;
            var actor = tesObject.InteractingActor;
            if (actor?.Session == null)
            {
                return;
            }

            // With no challenge rows, the object falls back to showing the single MessageToShow
            // form, if that form is non-zero.
            var rows = ChallengeRows();
            if (rows.Count == 0)
            {
                uint legacyMessage = GetObjectProperty("MessageToShow");
                if (legacyMessage != 0)
                {
                    ShowMessage(actor.Session, legacyMessage);
                }

                return;
            }

            // A choice of byte.MaxValue means no button was chosen. For example, with rows whose
            // ButtonToCheck values are 0, 1 and 2, choice 2 picks the third row, while choice 5
            // matches none and falls back to rows[0]. A row without ButtonToCheck reads as 0 and
            // so matches choice 0.
            byte choice = tesObject.LastActivationChoice;
            var row = choice == byte.MaxValue
                ? null
                : rows.FirstOrDefault(r => RowInt(r, "ButtonToCheck") == choice);
            row ??= rows[0];

            bool passed = EvaluateChallenge(actor, row);
            uint result = RowForm(row, passed ? "PassMessage" : "FailMessage");
            if (result != 0)
            {
                ShowMessage(actor.Session, result);
            }

            Logging.Write(LogLevel.DevDiagnostic, "DefaultChallengeMessageOnActivateRef: {0} {1} at {2} (button {3})",
                TypeHelpers.ToHex(actor.EntityId), passed ? "passed" : "failed",
                TypeHelpers.ToHex(tesObject.EntityId), choice);
            if (!passed)
            {
                return;
            }

            // The REFR record is keyed by the original form id, so a spawned copy looks up its
            // source form instead.
            uint originalId = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
            var tesRef = worldStateService.DataService.Get<REFR>(originalId);
            if (tesRef?.Linkedreferences != null && tesRef.Linkedreferences.TryGetValue(0, out uint gateOriginal) && gateOriginal != 0)
            {
                // Maps the linked original form to the live entity in the actor's location,
                // keeping the raw form id when no live entity is found.
                uint gateEid = worldStateService.ObjectManager.GetByOriginalFormId(gateOriginal, actor.LocationId)?.EntityId ?? gateOriginal;
                // Forced activation with choiceIndex byte.MaxValue passes on no button choice;
                // this object's EntityId is passed as the source.
                worldStateService.StateActivators.ActivateRef(actor.Session,
                    new RequestActivateRefMsg { forceActivation = true, choiceIndex = byte.MaxValue, targetObjectEID = gateEid },
                    tesObject.EntityId);
            }

            if (GetBooleanProperty("DisableSelf", false))
            {
                worldStateService.CellManager.SetWorldReferenceEnabled(tesObject.EntityId, false);
            }
        }

        /// <summary>
        /// Builds one boolean per configured check and passes only if all of them hold; a row with
        /// neither a stat check nor an item check passes. For example, a stat value of 5 against a
        /// global of 6 fails the whole row even if the item check holds.
        /// </summary>
        private bool EvaluateChallenge(Actor actor, ScriptpropertiesStruct row)
        {
            var checks = new List<bool>();

            uint statForm = RowForm(row, "SPECIAL_ToCheck");
            uint globalForm = RowForm(row, "SPECIAL_Challenge_Global");
            if (statForm != 0 && globalForm != 0)
            {
                // A missing GLOB record makes the requirement 0.
                float required = worldStateService.DataService.Get<GLOB>(globalForm)?.Fltv ?? 0f;
                // An actor value that cannot be read counts as a failed check.
                checks.Add(actor.TryGetDisplayValue(statForm, out float current) && current >= required);
            }

            uint itemForm = RowForm(row, "Item_ToCheck");
            if (itemForm != 0)
            {
                // A count of zero or less is raised to 1, so an item check always needs at least
                // one item; this also keeps the uint cast below exact.
                int needed = RowInt(row, "ItemCountNeeded");
                if (needed <= 0)
                {
                    needed = 1;
                }

                var item = actor.Inventory?.GetItem(itemForm);
                checks.Add(item != null && item.Count >= (uint)needed);
            }

            return checks.Count == 0 || checks.All(r => r);
        }

        private void ShowMessage(Server76.Logic.NetworkHandling.AccountSession session, uint messageForm)
        {
            worldStateService.QueueService.Queue(session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
            {
                item.MessageFormID = messageForm;
            }));
        }

        /// <summary>
        /// Takes the first property named MessageChallengeDatum (case-insensitive) across all
        /// attached scripts. Any null along the way yields an empty list.
        /// </summary>
        private List<ScriptpropertiesStruct> ChallengeRows()
        {
            var property = (ESMData?.Scripts ?? new List<ScriptStruct>())
                .SelectMany(s => s.Properties ?? new List<VmadPropertyStruct>())
                .FirstOrDefault(p => string.Equals(p.Propertyname, "MessageChallengeDatum", StringComparison.OrdinalIgnoreCase));
            return property?.Data?.ScriptArray ?? new List<ScriptpropertiesStruct>();
        }

        /// <summary>
        /// Matches only Integer-typed properties; a missing row, property or data value reads as 0.
        /// </summary>
        private static int RowInt(ScriptpropertiesStruct row, string name)
        {
            return row?.Properties?.FirstOrDefault(p => p.Propertytype == VMADType.Integer && string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;
        }

        /// <summary>
        /// Matches only Object-typed properties and returns their FormID, or 0 when the property is
        /// absent.
        /// </summary>
        private static uint RowForm(ScriptpropertiesStruct row, string name)
        {
            return row?.Properties?.FirstOrDefault(p => p.Propertytype == VMADType.Object && string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
        }

        public override void Dispose()
        {
        }
    }
}
