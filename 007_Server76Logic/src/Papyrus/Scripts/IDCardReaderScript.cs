/*
 * Runs a card reader. All three Run overloads pass an actor and the reader to Activate. A quest
 * activation takes priority over everything else; if no quest claims it, the actor must hold the
 * card named by the IDCard property, unless that property is 0. On success the reader, and an
 * optional linked reader, show state 4, a quest stage may be set, and a linked reference is
 * activated for the actor. On failure the reader shows state 5 and a message. States are published
 * through the ScriptObjectSnapshotComponent synced-state list, and timers of 1 return readers to
 * state 0.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    public class IDCardReaderScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A null session leaves the actor null, and Activate then returns without doing
            // anything.
            Activate(session?.ActiveActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            // Uses the actor that the reader records as interacting with it.
            Activate(tesObject?.InteractingActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Activate(actor, tesObject);
        }

        protected void Activate(Actor actor, TesObject reader)
        {
            // Requires an actor that has a session, and a reader whose IsActivated flag is set.
            if (actor?.Session == null || reader == null || !reader.IsActivated)
                return;

            // Cleared before any branch runs, so the reader acts once each time IsActivated is
            // set, whatever the outcome.
            reader.IsActivated = false;

            // When a quest claims the activation, the reader shows state 4 and then state 0 after
            // a timer of 1. The card check, the stage and the linked reference are all skipped.
            if (worldStateService.QuestManager.TryQuestActivation(actor, reader))
            {
                SetVisualState(reader, 4);
                worldStateService.TimerService.CreateTimer(1, _ => SetVisualState(reader, 0));
                return;
            }

            // On failure the reader shows state 5, and no timer here resets it. The needs-card
            // message appears if it is set, and the fail stage is tried, gated by
            // myFailStagePrereq.
            if (!TryGetRequiredCard(actor, out uint cardLocal))
            {
                SetVisualState(reader, 5);
                ShowMessage(actor, GetObjectProperty("IDCardReaderMessageNeedsCard"));
                TrySetStage(actor, GetIntProperty("myFailStage", -1), GetIntProperty("myFailStagePrereq", -1));
                return;
            }

            SetVisualState(reader, 4);
            // A cardLocal of 0 means no card was required, so nothing is removed even when
            // shouldConsumeIDCard is true.
            if (GetBooleanProperty("shouldConsumeIDCard") && cardLocal != 0)
                worldStateService.Inventories.RemoveSome(actor.EntityId, cardLocal, 1, true);

            TesObject syncedReader = ResolveSyncedReader(reader);
            if (syncedReader != null)
                SetVisualState(syncedReader, 4);

            // The success stage is set before the linked reference is activated.
            TrySetStage(actor, GetIntProperty("myStage", -1));
            ActivateLinkedRef(actor, reader);

            // Without shouldAutoReset, both readers stay at state 4.
            if (GetBooleanProperty("shouldAutoReset"))
            {
                worldStateService.TimerService.CreateTimer(1, _ =>
                {
                    SetVisualState(reader, 0);
                    if (syncedReader != null) SetVisualState(syncedReader, 0);
                });
            }
        }

        /// <summary>
        /// Returns true when IDCard is 0, or when the actor's inventory holds at least one of that
        /// card. A missing inventory or item counts as no card. The method is virtual, so derived
        /// scripts can replace the rule.
        /// </summary>
        protected virtual bool TryGetRequiredCard(Actor actor, out uint card)
        {
            card = GetObjectProperty("IDCard");
            return card == 0 || actor?.Inventory?.GetItem(card)?.Count is > 0;
        }

        private void TrySetStage(Actor actor, int stage, int prerequisite = -1)
        {
            uint questLocal = GetObjectProperty("myQuest");
            // Skips when myQuest is 0, when the stage is negative (as with the -1 default) or
            // above the ushort range, or when the quest does not resolve.
            if (questLocal == 0 || stage is < 0 or > ushort.MaxValue ||
                !worldStateService.StoryTellers.TryResolveQuest(questLocal, out FormIndexLists.Quests storyQuest))
                return;

            StoryTeller.StoryTeller story = worldStateService.StoryTellers.Get(actor.EntityId, storyQuest);
            // Only a story that is active, defines the stage and has not yet reached it is
            // changed.
            if (story?.Active != true || !story.DefinesStage((ushort)stage) || story.HasStage((ushort)stage))
                return;
            // The prerequisite blocks only when it was never recorded and CurrentStage is still
            // below it. For example, prerequisite 10 with CurrentStage 20 allows the stage;
            // CurrentStage 5 without stage 10 does not.
            if (prerequisite >= 0 && !story.HasStage((ushort)prerequisite) && story.CurrentStage < prerequisite)
                return;

            story.SetStage((ushort)stage, true);
        }

        /// <summary>
        /// Looks up myLinkedCardReader in the reader's REFR linked-reference map, then searches for
        /// that reference in the reader's location. Returns null when any step yields 0 or nothing.
        /// </summary>
        private TesObject ResolveSyncedReader(TesObject reader)
        {
            uint linkedReaderLocal = GetObjectProperty("myLinkedCardReader");
            // The REFR key is originalFormID when it is set, otherwise the entity id itself.
            uint definitionLocal = reader.originalFormID != 0 ? reader.originalFormID : reader.EntityId;
            REFR refr = worldStateService.DataService.Get<REFR>(definitionLocal);
            if (linkedReaderLocal == 0 || refr?.Linkedreferences == null ||
                !refr.Linkedreferences.TryGetValue(linkedReaderLocal, out uint readerLocal) || readerLocal == 0)
                return null;

            uint readerEntity = worldStateService.ObjectManager.GetByOriginalFormId(readerLocal, reader.LocationId)?.EntityId ?? 0;
            return readerEntity != 0 ? worldStateService.ObjectManager[readerEntity] : null;
        }

        private void ActivateLinkedRef(Actor actor, TesObject reader)
        {
            uint linkedRefLocal = GetObjectProperty("myLinkedRefToActivate");
            if (linkedRefLocal == 0) linkedRefLocal = GetObjectProperty("LinkedRefToActivate");

            uint definitionLocal = reader.originalFormID != 0 ? reader.originalFormID : reader.EntityId;
            REFR refr = worldStateService.DataService.Get<REFR>(definitionLocal);
            if (refr?.Linkedreferences == null ||
                !refr.Linkedreferences.TryGetValue(linkedRefLocal, out uint targetLocal) || targetLocal == 0)
                return;

            // This search uses the actor's location, not the reader's. If no live object is found,
            // the raw reference id is used as the target.
            uint targetEntity = worldStateService.ObjectManager.GetByOriginalFormId(targetLocal, actor.LocationId)?.EntityId ?? targetLocal;
            // When shouldActivateAsPlayer is set, 0 is passed as the last ActivateRef argument
            // instead of the reader's entity id.
            uint fakeOriginal = GetBooleanProperty("shouldActivateAsPlayer") ? 0 : reader.EntityId;
            worldStateService.StateActivators.ActivateRef(actor.Session, new RequestActivateRefMsg
            {
                forceActivation = true,
                choiceIndex = 255,
                targetObjectEID = targetEntity
            }, fakeOriginal);
        }

        private void ShowMessage(Actor actor, uint message)
        {
            if (message != 0)
            {
                // Queues a message box for the actor's session. A message id of 0 sends nothing.
                worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
            }
        }

        private void SetVisualState(TesObject reader, uint state)
        {
            // Uses the tracked object for the reader's entity id. If there is none, it starts
            // tracking one at zero position and rotation, with the reader's resource, reference
            // form id and form type.
            TesObject synchronized = worldStateService.ObjectManager[reader.EntityId] ?? worldStateService.ObjectManager.TrackObject(
                reader.EntityId,
                reader.ResourceId,
                reader.ReferenceFormID,
                false,
                new System.Numerics.Vector3(),
                new System.Numerics.Vector3(),
                0,
                reader.FormType,
                1f,
                false,
                false,
                0,
                true);
            synchronized?.EnableComponent<ScriptObjectSnapshotComponent>();
            // Replaces the whole synced-state list with this one value.
            synchronized?.UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = new List<uint> { state });
        }

        public override void Dispose() { }
        public IDCardReaderScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
