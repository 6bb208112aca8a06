/*
 * Runs the intro step for each joining player. Init sets the quest index and form ID and resolves
 * three references from the bunker location, which are then logged. ActorJoinQuest sets stages 10
 * and 20, then plays a four-line dialogue chain, and its callback CompleteIntro sets stage 100,
 * marks the player complete and registers them with EN06_Master when that quest is active. Two
 * sets, one for a running chain and one for a finished one, stop a player from starting the step
 * twice.
 */
using Server76.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using static Server76.Logic.Common.Logging;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// EN06_Intro — the event's intake step at the Whitespring Bunker
    /// (EN06_Watoga_Intro, FormID 0x52BDCA).
    ///
    /// A joining player gets stages 10 and 20, hears the intro dialogue chain,
    /// then gets stage 100 and is registered with the master quest.
    /// Progression is driven locally while somebody is on it.
    /// </summary>
    public class EN06_Intro : EventQuestBase
    {
        public const uint QuestFormId = 5422538u; // 0x52BDCA EN06_Intro

        private const uint WhitespringBunkerLocation = 1218822u; // 0x129906
        private const uint RegistrationTerminalRefType = 2836428u; // 0x2B47CC
        private const uint IntercomRefType = 5422574u; // 0x52BDEE
        private const uint SceneTriggerRefType = 5422576u; // 0x52BDF0
        private const ushort StageStart = 10;
        private const ushort StagePlayerEntered = 20;
        private const ushort StageComplete = 100;

        // References resolved from the location's reference lists at Init.
        private uint registrationTerminal;
        private uint intercom;
        private uint sceneTrigger;

        /// <summary>The container's own roster of players who have run the Intro step.</summary>
        public readonly HashSet<uint> IntroCompletedPlayers = new();
        /// <summary>
        /// Holds players whose dialogue chain is still running, so rejoining partway through does
        /// not start a second chain.
        /// </summary>
        private readonly HashSet<uint> introInProgress = new();

        public EN06_Intro(WorldStateService service) : base(service)
        {
        }

        public EN06_Intro() : base()
        {
        }

        public override void Init()
        {
            questIndex = Quests.EN06_Watoga_Intro;
            // The form ID is derived from questIndex.
            questFormID = Extensions.GetFormID(questIndex);
            base.Init();
            ResolveAliases();
        }

        private void ResolveAliases()
        {
            registrationTerminal = ResolveLocationRef(WhitespringBunkerLocation, RegistrationTerminalRefType);
            intercom = ResolveLocationRef(WhitespringBunkerLocation, IntercomRefType);
            sceneTrigger = ResolveLocationRef(WhitespringBunkerLocation, SceneTriggerRefType);
            Write(LogLevel.Information, "EN06_Intro: terminal={0} intercom={1} trigger={2}",
                TypeHelpers.ToHex(registrationTerminal), TypeHelpers.ToHex(intercom), TypeHelpers.ToHex(sceneTrigger));
        }

        /// <summary>
        /// Returns the first nonzero Marker of the wanted type, checking the static, actor and
        /// reference lists in that order; returns 0 when the location or any match is missing.
        /// </summary>
        private uint ResolveLocationRef(uint locationForm, uint refType)
        {
            LCTN location = worldState.ESM?.GetRawTyped<LCTN>(locationForm, "LCTN")
                ?? worldState.DataService?.Get<LCTN>(locationForm);
            if (location is null) return 0;
            foreach (List<LCTN.ChilddefinitionStruct> list in new[]
                     { location.Locationcellstaticreferences, location.Actorcellstaticreferences, location.Referencecellstaticreferences })
            {
                if (list is null) continue;
                foreach (LCTN.ChilddefinitionStruct ent in list)
                    if (ent.Locationreferencetype == refType && ent.Marker != 0)
                        return ent.Marker;
            }
            return 0;
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            // Returns before base.ActorJoinQuest, so a session without an active actor never
            // joins.
            if (session?.ActiveActor is null)
                return;
            base.ActorJoinQuest(session);

            Actor actor = session.ActiveActor;
            if (IntroCompletedPlayers.Contains(actor.EntityId) || introInProgress.Contains(actor.EntityId))
                return;

            // Run the step locally: start and enter, then play the intro dialogue and complete.
            QuestInstance state = actor.GetQuestInstance(questIndex);
            // The same instance is passed to CompleteIntro, so stages 10, 20 and 100 all land on
            // one instance.
            uint instance = state?.QuestSequence ?? instanceid;
            // The player is marked before the dialogue starts; if the callback never runs, they
            // stay marked and later joins return early.
            introInProgress.Add(actor.EntityId);

            // Stage 10 must come before stage 20.
            worldState.QuestManager.InvokeQuest(actor, instance, questIndex, StageStart, getFlags);
            worldState.QuestManager.InvokeQuest(actor, instance, questIndex, StagePlayerEntered, getFlags);
            Write(LogLevel.Information, "EN06_Intro: started for {0} — playing MODUS intro ({1} lines).", TypeHelpers.ToHex(actor.EntityId), ModusIntroLines.Length);

            worldState.DialogueManager.PlayDialogChain(actor, ModusIntroLines, () =>
                CompleteIntro(actor, instance));
        }

        /// <summary>
        /// Dialogue lines played in order as the intro.
        /// </summary>
        private static readonly uint[] ModusIntroLines =
        {
            5422549u,
            5422547u,
            5422548u,
            5422544u,
        };

        private void CompleteIntro(Actor actor, uint instance)
        {
            worldState.QuestManager.InvokeQuest(actor, instance, questIndex, StageComplete, getFlags);
            introInProgress.Remove(actor.EntityId);
            IntroCompletedPlayers.Add(actor.EntityId);
            Write(LogLevel.Information, "EN06_Intro: completed for {0}", TypeHelpers.ToHex(actor.EntityId));

            // Without an active EN06_Master, the player is still marked complete but is not
            // registered.
            if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(EN06_Master.FormId, out QuestBase master)
                && master is EN06_Master watoga)
            {
                watoga.RegisterPlayer(actor);
            }
        }

        public override void Tick(float deltaTime)
        {
            // Stage flow is driven by the dialogue callback.
        }
    }
}
