/*
 * Runs a master quest that starts another quest for players who come near a marker. Init sets the
 * quest index, then reads a marker reference and a radius from the quest plan's bindings. On each
 * tick, every connected player's active actor is measured against that marker, and those in range
 * get the quest the log names CB04_Mayor, started at stage 10. Each entity ID is acted on once,
 * tracked in a set the shown code never clears.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common;
using System.Numerics;
using System.Linq;
using FormList=Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Common.FormIDRemapper.FormIndexLists.Effects;
using static Server76.Logic.Common.FormIDRemapper.FormIndexLists.Stages;

namespace Server76.Logic.QuestsContainer
{
    public class CB_Master : QuestBase
    {
        /// <summary>
        /// Holds the entity IDs already found in range. An ID is added even when its quest already
        /// exists, so that player is never retried.
        /// </summary>
        readonly HashSet<uint> startedForPlayer = new();
        /// <summary>
        /// Remains the zero vector when no marker position resolves.
        /// </summary>
        Vector3 cb04StartMarkerPosition;
        /// <summary>
        /// Remains 0 when the radius binding is missing, which turns the start check off.
        /// </summary>
        float cb04RadioDistance;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormList.Quests.QUST_003329DC;
            base.Init(eventData);
            // Called only here, so the marker and radius are fixed for the life of this instance.
            ResolveCb04StartData();
            Logging.Write(LogLevel.Debug1, "Server creating instance of QUST_003329DC <CB_Master>");
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            foreach (AccountSession session in WorldState.ActorManager.GetPeers())
            {
                Actor playerActor = session?.ActiveActor;
                if (playerActor == null || startedForPlayer.Contains(playerActor.EntityId)) continue;
                // With a zero radius the player is not marked, so the check simply repeats on
                // every tick.
                if (cb04RadioDistance <= 0f) continue;
                if (Vector3.Distance(playerActor.Position, cb04StartMarkerPosition) > cb04RadioDistance) continue;
                // Marking happens before the existing-quest check, so players who already run the
                // quest are skipped from then on.
                startedForPlayer.Add(playerActor.EntityId);
                if (WorldState.StoryTellers.Get(playerActor.EntityId, FormList.Quests.QUST_00051466) != null) continue;
                Logging.Write(LogLevel.Debug1, "CB_Master: player {0} in range of CB04 start marker — starting CB04_Mayor", TypeHelpers.ToHex(playerActor.EntityId));
                WorldState.StoryTellers.StartQuest(session, FormList.Quests.QUST_00051466, 10);
            }
        }

        public override void ActorJoinQuest(AccountSession session)
        {

        }

        public override void QuestObjectives(QuestObjects objects, Actor actor)
        {

        }

        public override void QuestStages(QuestObjects objects, Actor actor)
        {

        }

        public override FormList.Quests GetQuestIndex()
        {
            return QuestIndex;
        }

        public override uint GetQuestFormID()
        {
            return QuestFormID;
        }

        void ResolveCb04StartData()
        {
            // Prefers the ESM record and falls back to DataService when ESM is null or returns
            // null.
            QUST quest = WorldState.ESM?.GetRawTyped<QUST>(QuestFormID, "QUST") ?? WorldState.DataService.Get<QUST>(QuestFormID);
            StoryTeller.QuestPlan plan = new(QuestIndex, quest, WorldState.DataService);
            // Binding names match case-insensitively. A missing binding gives form ID 0, which
            // leaves the marker unresolved.
            uint markerFormId = plan.Bindings.FirstOrDefault(binding => string.Equals(binding.Name, "CB04_StartOnDistanceLessThanMarkerRef", System.StringComparison.OrdinalIgnoreCase))?.FormId ?? 0u;
            cb04RadioDistance = plan.Bindings.FirstOrDefault(binding => string.Equals(binding.Name, "CB04_RadioDistance", System.StringComparison.OrdinalIgnoreCase))?.FloatValue ?? 0f;
            REFR marker = markerFormId != 0u ? WorldState.DataService.Get<REFR>(markerFormId) : null;
            // A marker without a position leaves the earlier value in place.
            if (marker?.Position != null) cb04StartMarkerPosition = TypeHelpers.ToVector3(marker.Position);
            Logging.Write(LogLevel.Debug1, "CB_Master: resolved CB04 start marker 0x{0:X8} at {1}, radius {2} from VMAD.", markerFormId, cb04StartMarkerPosition, cb04RadioDistance);
        }
    }
}
