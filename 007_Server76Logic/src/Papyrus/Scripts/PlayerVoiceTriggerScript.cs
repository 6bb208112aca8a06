/*
 * Queues a quest scene for a player, either when run directly or when an actor enters or leaves a
 * trigger, as TriggerType selects. Every path ends in Trigger, which resolves the PrereqQuest and
 * ScenetoStart properties. It then checks that the actor's story teller for that quest is active
 * and within the stage range, and hands the SCEN record to the dialogue manager for the actor's
 * session.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class PlayerVoiceTriggerScript : AuthoredTriggerScriptBase
    {
        public override void Init()
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A session with no active actor passes null, which Trigger rejects.
            Trigger(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Trigger(actor, tesObject);
        }

        /// <summary>
        /// TriggerType 0 fires on entering and any other value fires on leaving, so one trigger
        /// never fires on both.
        /// </summary>
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (GetIntProperty("TriggerType") == 0)
            {
                Trigger(actor, tesObject);
            }
        }

        public override void OnTriggerLeave(Actor actor, TesObject tesObject)
        {
            if (GetIntProperty("TriggerType") != 0)
            {
                Trigger(actor, tesObject);
            }
        }

        private void Trigger(Actor actor, TesObject trigger)
        {
            var questFormId = GetObjectProperty("PrereqQuest");
            var sceneFormId = GetObjectProperty("ScenetoStart");
            // Stops when the actor has no session, when either property yields zero, or when the
            // quest form ID does not resolve to a quest index.
            if (actor?.Session == null || questFormId == 0 || sceneFormId == 0 ||
                !worldStateService.StoryTellers.TryResolveQuest(questFormId, out Quests questIndex))
            {
                return;
            }

            var storyTeller = worldStateService.StoryTellers.Get(actor.EntityId, questIndex);
            var questInstance = actor.GetQuestInstance(questIndex);
            var minStage = GetIntProperty("prereqStage");
            // A maxStage of zero or below turns off the upper bound. With prereqStage 10 and a
            // current stage of 50, the check passes when maxStage is 0 but fails when maxStage is
            // 30.
            var maxStage = GetIntProperty("maxStage", int.MaxValue);
            if (storyTeller?.Active != true || questInstance == null ||
                storyTeller.CurrentStage < minStage || (maxStage > 0 && storyTeller.CurrentStage > maxStage))
            {
                return;
            }

            var scene = worldStateService.DataService.Get<SCEN>(sceneFormId);
            // An unknown scene form ID leaves nothing queued.
            if (scene != null)
            {
                worldStateService.DialogueManager.QueueQuestScene(actor.Session, actor.EntityId, questFormId, questInstance.QuestSequence, scene, null, null, 0, uint.MaxValue);
            }
        }

        public override void Dispose()
        {
        }

        public PlayerVoiceTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
