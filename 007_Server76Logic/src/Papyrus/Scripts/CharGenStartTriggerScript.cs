/*
 * Trigger-volume script that starts the quest named by its CharGenMasterQuest property for a
 * session-bound actor who enters its footprint. Entry is ignored when the property is zero, when
 * the quest cannot be resolved, or when the actor already holds an instance of that quest. The Run
 * overloads and Dispose do nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts
{
    public class CharGenStartTriggerScript : ScriptBase
    {
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // The `!= true` test rejects both a null actor and an actor with no bound session.
            if (actor?.IsSessionBound != true)
                return;

            var questId = GetObjectProperty("CharGenMasterQuest");

            // The existing-instance check means that entering the volume again never starts the
            // quest a second time for the same actor.
            if (questId == 0
                || !worldStateService.StoryTellers.TryResolveQuest(questId, out var quest)
                || actor.GetQuestInstance(quest) != null)
            {
                return;
            }

            worldStateService.StoryManager.StartQuestPlayer(questId, actor.Session, new StoryManagerEventData()
            {
                actor = actor,
            });
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {

        }

        public override void Run(TesObject tesObject)
        {

        }

        public override void Run(Actor actor, TesObject tesObject)
        {

        }

        #region Disposal
        public override void Dispose()
        {

        }
        #endregion
        public CharGenStartTriggerScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
