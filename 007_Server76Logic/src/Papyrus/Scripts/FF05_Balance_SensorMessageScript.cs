/*
 * Shows a message box to a player's client when a sensor object is triggered, unless that player
 * already has the balance quest running. The three Run overloads only work out which actor to use:
 * the session's active actor, the actor passed in, or the object's interacting actor. All three
 * then call Sense. Sense reads two object properties, the message form and the quest form, and
 * queues the message only when the actor has a session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Actor = Server76.Logic.World.Classes.Actor;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using LogLevel = Server76.Logic.Common.LogLevel;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts {
    public class FF05_Balance_SensorMessageScript : ScriptBase {
        public override void Run(AccountSession session, TesObject tesObject) {
            Sense(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject) {
            Sense(actor, tesObject);
        }

        public override void Run(TesObject tesObject) {
            Sense(tesObject?.InteractingActor, tesObject);
        }

        /// <summary>
        /// Returns early when any input is null or the object is not flagged as activated, so only
        /// a fresh activation is handled.
        /// </summary>
        private void Sense(Actor actor, TesObject tesObject) {
            if (tesObject == null || !tesObject.IsActivated || ESMData == null || actor == null)
                return;

            // The flag is cleared before the property checks, so the activation is used up even
            // when no message is sent. A second call without a new activation does nothing.
            tesObject.IsActivated = false;

            // A property value of 0 means no message is configured, so nothing is shown.
            var message = GetObjectProperty("FF05_Balance_SensorMessage");
            if (message == 0)
                return;

            var questForm = GetObjectProperty("FF05_Balance");
            // When the quest property is 0, the index stays 0 and the quest check below is
            // skipped, so the message is always shown.
            var questFormIndex = questForm != 0 ? worldStateService.DataService.GetQUSTIndex(questForm) : 0u;

            // Skip the message when this actor already has the balance quest active
            if (questFormIndex != 0 && actor.QuestInstances.ContainsKey((FormIndexLists.Quests) questFormIndex))
                return;

            // Actors without a session get no message, but the log line below is still written for
            // them.
            if (actor.Session != null) {
                worldStateService.QueueService.Queue(actor.Session,
                    MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message), null);
            }

            Logging.Write(LogLevel.Info,
                "FF05_Balance_SensorMessageScript: {0} shown sensor message to non-quest player {1}",
                tesObject.EntityId.ToHex(), actor.EntityId.ToHex());
        }

        public override void Dispose() {
        }

        public FF05_Balance_SensorMessageScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }
}
