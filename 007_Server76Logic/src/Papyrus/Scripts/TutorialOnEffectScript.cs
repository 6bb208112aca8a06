/*
 * Sets stage 3000 of the quest named by the script's Tutorial property when an effect starts on a
 * session-bound actor, provided that actor's story teller for the quest is active. The Run
 * overloads and Dispose do nothing.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>TutorialOnEffectScript — starting the effect sets the Tutorial quest's stage 3000.</summary>
    public class TutorialOnEffectScript : ScriptBase
    {
        public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
        {
            // A null target also fails this test, because the comparison is against true.
            if (target?.IsSessionBound != true)
            {
                return;
            }

            // A value of 0 means the property is not set, so the script stops.
            var quest = this.GetObjectProperty("Tutorial", 0);
            // The form id must map to a known quest enum before a story teller can be fetched.
            if (quest == 0 || !this.worldStateService.StoryTellers.TryResolveQuest(quest, out Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests questEnum))
            {
                return;
            }

            // Stage 3000 is set once, unless it or stage 3010 has been reached.
            StoryTeller.StoryTeller teller = this.worldStateService.StoryTellers.Get(target.EntityId, questEnum);
            // A null teller fails the Active test and is skipped.
            if (teller?.Active == true && !teller.HasStage(3010) && !teller.HasStage(3000))
            {
                teller.SetStage(3000, true);
            }
        }

        /// <summary>
        /// The script acts only through OnEffectStart.
        /// </summary>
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

        public TutorialOnEffectScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
