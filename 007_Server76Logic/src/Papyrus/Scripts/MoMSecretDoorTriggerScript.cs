/*
 * When an actor with a session enters the footprint while holding an item tagged with the
 * MoMVeilItemKeyword property, this script activates the trigger's linked references. It
 * force-activates them on the actor's behalf and tells the storytellers the object was "opened".
 * Each instance remembers which actors it has fired for, so it fires at most once per actor until
 * Dispose clears the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MoMSecretDoorTriggerScript : ScriptBase
    {
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        /// <summary>
        /// Holds the entity ids of actors already handled. The first check in OnTriggerEnter
        /// consults it, so repeat entries by the same actor do nothing.
        /// </summary>
        private readonly HashSet<uint> openedForActors = new();

        public MoMSecretDoorTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Init()
        {

        }

        public override void Run(AccountSession session, TesObject tesObject)
        {

        }

        public override void Run(TesObject tesObject)
        {

        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            OnTriggerEnter(actor, tesObject);
        }

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (actor?.Session == null || tesObject == null || openedForActors.Contains(actor.EntityId))
            {
                return;
            }

            uint veilKeyword = GetObjectProperty("MoMVeilItemKeyword");
            // A zero property means no keyword is set, which short-circuits to false. Otherwise
            // the items from GetAllItems(true) are searched for any whose raw keywords contain it.
            bool wearingVeil = veilKeyword != 0 &&
                               actor.Inventory.GetAllItems(true).Any(item =>
                                   worldStateService.DataService.GetRawKeywords(item.ItemFormID).Contains(veilKeyword));
            if (!wearingVeil)
            {
                return;
            }

            // Looks up the REFR by originalFormID when it is set, otherwise by the runtime entity
            // id.
            uint baseFormId = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
            List<uint> linkedFormIds = worldStateService.DataService
                .Get<ESM.Signatures.REFR>(baseFormId)
                ?.Linkedreferences
                ?.Values
                .Where(formId => formId != 0)
                .Distinct()
                .ToList();
            if (linkedFormIds == null || linkedFormIds.Count == 0)
            {
                return;
            }

            // Added only after every check passes. An actor turned away for lacking the item, or
            // for an empty link list, can still trigger this on a later entry.
            openedForActors.Add(actor.EntityId);
            Logging.Write(LogLevel.Metrics, "MoMSecretDoorTriggerScript: player 0x{0:X8} entered 0x{1:X8} wearing keyword 0x{2:X8}; activating linked ref(s) {3}", actor.EntityId, baseFormId, veilKeyword, string.Join(",", linkedFormIds.Select(formId => $"0x{formId:X8}")));
            foreach (uint linkedFormId in linkedFormIds)
            {
                var linkedObject = worldStateService.ObjectManager.GetByOriginalFormId(linkedFormId, actor.LocationId);
                // Targets the live object with that original form id in the actor's location,
                // falling back to the raw form id if none is found.
                uint linkedEntityId = linkedObject?.EntityId ?? linkedFormId;
                worldStateService.StateActivators.ActivateRef(
                    actor.Session,
                    new Data.Snapshots.Messages.RequestActivateRefMsg
                    {
                        forceActivation = true,
                        choiceIndex = 255,
                        targetObjectEID = linkedEntityId
                    },
                    tesObject.EntityId);
            }

            worldStateService.StoryTellers.NotifyScriptedObjectEvent(actor, tesObject.EntityId, "opened");
        }

        public override void Dispose()
        {
            openedForActors.Clear();
        }
    }
}
