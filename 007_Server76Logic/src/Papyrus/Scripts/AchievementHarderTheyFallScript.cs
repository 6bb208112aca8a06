/*
 * Awards the achievements quest stage 360 to the actor that killed the owning actor. OnActorDeath
 * first finds the killer and requires it to be bound to a session. Next it resolves the
 * pAchievements form to a quest index and requires the killer to hold an instance of that quest.
 * Only then does it consult the killer's story teller for that quest. The Run overloads and
 * Dispose do nothing.
 */
using System;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 entity script implementation for AchievementHarderTheyFallScript.
    /// Original script: rest_scripts/scripts/systemscripts/achievements/achievementhardertheyfallscript.psc
    ///
    /// When a player kills the owning actor and has the Achievements quest running,
    /// this sets stage 360 on that quest if the stage is defined and not yet set.
    /// </summary>
    public class AchievementHarderTheyFallScript : ScriptBase
    {
        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            // LastAttacker is used when it is set. Otherwise the KilledBy id is looked up through
            // the actor manager, and with no dead actor the id passed is UInt32.MaxValue.
            Actor killer = deadActor?.LastAttacker ?? worldStateService.ActorManager.GetActor(deadActor?.KilledBy ?? UInt32.MaxValue);
            // This matches both a null killer and a killer whose IsSessionBound is false, so
            // deaths caused by actors without a session end here.
            if (killer?.IsSessionBound != true)
            {
                return;
            }

            UInt32 achievementsQuestFormId = GetObjectProperty("pAchievements");
            // Any of three failures stops here: a pAchievements property of 0, a form that does
            // not resolve to a quest index, or a killer with no instance of that quest.
            if (achievementsQuestFormId == 0U ||
                !worldStateService.StoryTellers.TryResolveQuest(achievementsQuestFormId, out FormIndexLists.Quests questIndex) ||
                killer.GetQuestInstance(questIndex) == null)
            {
                return;
            }

            StoryTeller.StoryTeller st = worldStateService.StoryTellers.Get(killer.EntityId, questIndex);
            // The story teller must be active and must define stage 360. The HasStage check keeps
            // a later kill from setting the stage a second time.
            if (st?.Active == true && st.DefinesStage(360) && !st.HasStage(360))
            {
                st.SetStage(360, true);
            }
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
        public override void Dispose()
        {
        }

        public AchievementHarderTheyFallScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
