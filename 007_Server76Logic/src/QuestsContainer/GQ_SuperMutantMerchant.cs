using System;
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using System.Numerics;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// GQ_SuperMutantMerchant
    /// </summary>
    public class GQ_SuperMutantMerchant : QuestBase
    {
        // Grahm the merchant and his companion Chally, plus the goal marker
        // Grahm walks to.
        private const uint GrahmNpc = 1568918u;
        private const uint ChallyNpc = 1657312u;
        private const uint XMarkerBase = 59u;              // X_Marker (invisible travel goal)
        private const uint WorkshopWorkbench = 1232997u;   // public workshop anchor
        private const float LingerSeconds = 180f;          // hold at each workshop (3 min)
        private const float MaxTravelSeconds = 300f;       // give up on a leg after 5 min
        private const float RoamRange = 1536f;

        private Actor grahm;
        private Actor chally;
        private TravelState state = TravelState.Lingering;
        private TesObject currentMarker;   // the live travel goal (X_Marker)
        private int tripToken;             // invalidates pending timers/arrival from older trips
        private bool atMeatCook;           // true once Grahm was hand-routed to the Cook
        private readonly List<Vector3> destinations = new List<Vector3>();
        /// <summary>
        /// -1 means no workshop visited yet, so any index may be picked.
        /// </summary>
        private int lastDestIndex = -1;

        private enum TravelState { Lingering = 0, Traveling = 1 }

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.QUST_0016AECD; // 278 GQ_SuperMutantMerchant

            base.Init(eventData);

            // Duplicate-start guard: bail out if an instance of this quest is
            // already tracked.
            if (QuestService.ActivePrivateQuests.ContainsKey(QuestFormID))
            {
                Logging.Write(LogLevel.Debug, "GQ_SuperMutantMerchant already running; skipping duplicate start.");
                return;
            }

            Logging.Write(LogLevel.Debug, "Server creating instance of QUST_0016AECD - GQ_SuperMutantMerchant");

            // 1. Cache every usable public-workshop anchor (Grahm patrols
            //    between them).
            CacheDestinations();

            // 2. Spawn Grahm + Chally at a random workshop (or a fixed point if
            //    none were cached), Chally beside Grahm.
            Vector3 start = destinations.Count > 0
                ? destinations[MersenneRandom.Random(0, destinations.Count)]
                : new Vector3(-5526.691f, -1967.1993f, 175f);
            // IndexOf returns the first match, so duplicate anchor positions count as the first
            // one.
            if (destinations.Count > 0)
                lastDestIndex = destinations.IndexOf(start);

            NPCBaseDataModel grahmdata = WorldState.DataService.GetNPCBaseData(GrahmNpc);
            grahm = BuildNPC(grahmdata, start, Vector3.Zero, "Grahm");

            NPCBaseDataModel challydata = WorldState.DataService.GetNPCBaseData(ChallyNpc);
            // Chally spawns 300 units along X from Grahm.
            chally = BuildNPC(challydata, start + new Vector3(300f, 0, 0), Vector3.Zero, "Chally The Moo Moo");

            if (grahm == null || chally == null)
            {
                Logging.Write(LogLevel.Error,
                    "GQ_SuperMutantMerchant: could not spawn the merchant (Grahm={0}, Chally={1}); not started.",
                    grahm != null, chally != null);
                // Without both actors the quest is never registered and no linger or travel timer
                // is started.
                return;
            }

            // Chally follows Grahm.
            chally.AI.SetFollowTarget(grahm.EntityId);
            grahm.AI.SetCanRoam(true);
            grahm.AI.SetRoamRange(RoamRange);
            grahm.AI.SetAlwaysActive(true);
            chally.AI.SetAlwaysActive(true);

            // Register only once both actors exist.
            QuestService.ActivePrivateQuests.TryAdd(QuestFormID, this);
            Logging.Write(LogLevel.Information,
                "GQ_SuperMutantMerchant started - Grahm {0} / Chally {1} at {2}; {3} workshop destination(s).",
                grahm.EntityId.ToHex(), chally.EntityId.ToHex(), start, destinations.Count);

            BeginLinger(); // hold at the start workshop, then head out
        }

        /// <summary>Collects the public-workshop anchor REFRs in Appalachia
        /// that carry a position.</summary>
        private void CacheDestinations()
        {
            foreach (WorldSpaceModel r in WorldState.DataService.QueryByRefrId(WorkshopWorkbench))
            {
                // Only Appalachia anchors are used. A zero position is treated as never placed.
                if (r == null || r.locationId != WorldStateService.Appalachia)
                    continue;
                Vector3 pos = new Vector3(r.positionX, r.positionY, r.positionZ);
                if (pos == Vector3.Zero) continue; // skip a never-placed anchor
                destinations.Add(pos);
            }

            Logging.Write(LogLevel.Debug,
                "GQ_SuperMutantMerchant: cached {0} public-workshop destination(s).", destinations.Count);
        }

        /// <summary>Move Grahm + Chally to the Meat-Cook and halt the wander
        /// until they're released.</summary>
        public void SendToMeatCook(Vector3 grahmPos, Vector3 grahmRot, Vector3 challyPos, Vector3 challyRot)
        {
            if (grahm == null || chally == null) return;

            atMeatCook = true;
            tripToken++; // drop any pending linger/depart/arrival timers of the old trip
            ClearMarker();
            // Lingering is set before the move target is cleared, so Tick does not read the
            // cleared target as an arrival.
            state = TravelState.Lingering;
            grahm.AI.SetMoveToTarget(0u);
            grahm.AI.SetCanRoam(false);
            chally.AI.SetFollowTarget(0u); // parked at the Cook too

            // Both actors are placed directly at the given spots rather than walked there.
            grahm.SetPosition(grahmPos, grahmRot, WorldStateService.Appalachia,
                false, false, 1.0f, false, 3351136u, MotionSequence.Turn, false);
            chally.SetPosition(challyPos, challyRot, WorldStateService.Appalachia,
                false, false, 1.0f, false, 3351136u, MotionSequence.Turn, false);

            Logging.Write(LogLevel.Information,
                "GQ_SuperMutantMerchant: Grahm/Chally sent to the Meat-Cook at {0}/{1}.", grahmPos, challyPos);
        }

        /// <summary>Players moved off the Cook: resume wandering (from where he is).</summary>
        public void ReturnToWandering()
        {
            // Acts only after SendToMeatCook. Repeated calls do nothing.
            if (!atMeatCook) return;
            atMeatCook = false;
            if (grahm == null || chally == null) return;

            grahm.AI.SetCanRoam(true);
            grahm.AI.SetRoamRange(RoamRange);
            chally.AI.SetFollowTarget(grahm.EntityId);
            Logging.Write(LogLevel.Information, "GQ_SuperMutantMerchant: Meat-Cook over; Grahm resuming his circuit.");
            // Starts a fresh 180s hold wherever Grahm now stands, then travel resumes.
            BeginLinger();
        }

        /// <summary>Picks the next workshop and walks Grahm to it via an X_Marker goal.</summary>
        private void DepartToNext()
        {
            // No leg may start while at the Cook, even from a stale timer.
            if (atMeatCook) return; // hands off while at the Meat-Cook
            ClearMarker();

            if (grahm == null || destinations.Count == 0)
                return;

            // With a single workshop it is revisited. The exclusion loop would never end with one
            // entry.
            int idx = destinations.Count == 1 ? 0 : PickDestinationExcluding(lastDestIndex);
            Vector3 dest = destinations[idx];

            currentMarker = WorldState.ObjectManager.CreateAndSpawnObject(
                WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), XMarkerBase, XMarkerBase, 1.0f,
                Vector3.Zero, dest, WorldStateService.Appalachia, 1);

            if (currentMarker == null)
            {
                Logging.Write(LogLevel.Error, "GQ_SuperMutantMerchant: failed to spawn goal marker at {0}.", dest);
                // The leg is retried after another hold. The last visited workshop is unchanged.
                BeginLinger();
                return;
            }

            lastDestIndex = idx;
            state = TravelState.Traveling;
            grahm.AI.SetMoveToTarget(currentMarker.EntityId);

            // This leg's token. The timeout below acts only if no newer linger, leg or Cook visit
            // has begun.
            int token = ++tripToken;
            TimerService.CreateTimer(MaxTravelSeconds, _ =>
            {
                if (state == TravelState.Traveling && tripToken == token)
                {
                    Logging.Write(LogLevel.Debug, "GQ_SuperMutantMerchant: leg to {0} timed out; treating as arrived.", dest);
                    OnArrived();
                }
            }, false, false);

            Logging.Write(LogLevel.Debug, "GQ_SuperMutantMerchant: Grahm departing for workshop {0} at {1}.", idx, dest);
        }

        private void OnArrived()
        {
            // Arrival by Tick and arrival by timeout can both fire. Only the first one acts.
            if (state != TravelState.Traveling) return; // covers both the poll and the timeout paths
            ClearMarker();
            BeginLinger();
        }

        private void BeginLinger()
        {
            state = TravelState.Lingering;
            // A new token also voids a pending leg timeout.
            int token = ++tripToken;
            TimerService.CreateTimer(LingerSeconds, _ =>
            {
                if (tripToken == token) // not superseded since
                    DepartToNext();
            }, false, false);
        }

        private void ClearMarker()
        {
            if (currentMarker == null)
                return;
            WorldState.ObjectManager.RemoveObject(currentMarker.EntityId, currentMarker.ResourceId, currentMarker.ReferenceFormID);
            currentMarker = null;
        }

        /// <summary>Random index, re-rolled while it equals the workshop just visited.</summary>
        private int PickDestinationExcluding(int exclude)
        {
            int idx;
            // Needs at least two destinations whenever exclude is a valid index, or it never
            // returns.
            do { idx = MersenneRandom.Random(0, destinations.Count); }
            while (idx == exclude);
            return idx;
        }

        /// <summary>
        /// Builds an NPC instance.
        /// </summary>
        private Actor BuildNPC(NPCBaseDataModel actorData, Vector3 position, Vector3 rotation, string name)
        {
            Actor actor = null;
            if (actorData == null)
                return actor;

            // Enum member names are built from the ids in hex.
            string racecode = "RACE_" + actorData.RaceID.ToHex();
            string npccode = "NPC_" + actorData.FormID.ToHex();
            string templatecode = "NPC_" + actorData.DefaultTemplateID.ToHex();

            FormIndexLists.RaceList race = 0;
            FormIndexLists.NPCs npc = 0;
            FormIndexLists.NPCs template;
            try
            {
                race = (FormIndexLists.RaceList)Enum.Parse(typeof(FormIndexLists.RaceList), racecode);
                npc = (FormIndexLists.NPCs)Enum.Parse(typeof(FormIndexLists.NPCs), npccode);
                template = (FormIndexLists.NPCs)Enum.Parse(typeof(FormIndexLists.NPCs), templatecode);
            }
            catch
            {
                Logging.Write(LogLevel.Error, "Exception when converting to enum, likely a LVLN as the actor template, lookup needed, {0}, {1}, {2}. Setting template = npc.", racecode, npccode, templatecode);
                template = (FormIndexLists.NPCs)Enum.Parse(typeof(FormIndexLists.NPCs), npccode);
            }

            if (racecode != race.ToString() && npccode != npc.ToString() && templatecode != template.ToString())
            { Logging.Write(LogLevel.Error, "Invalid race/npc/template enum detected. values: {0} {1} {2} -> {3} {4} {5}", racecode, npccode, templatecode, race, npc, template); return null; }

            if (actorData != null)
            {
                NPCDefinition ndef = new NPCDefinition
                {
                    achrID = 0,
                    position = position,
                    Name = name,
                    npc = npc,
                    templateNPC = template,
                    spawnlocationCell = WorldStateService.Appalachia,
                    race = race,
                    npcID = actorData.FormID,
                    oMods = null,
                    rotation = rotation,
                    dialog = new List<ActorDialog>(),
                    health = actorData.BaseHealth
                };

                actor = WorldState.NPCDataHelper.BuildNPC(ndef, true, false);
            }

            return actor;
        }

        // -----------------------------------------------------------------
        // Per-tick arrival detection
        // -----------------------------------------------------------------

        /// <summary>
        /// Watches Grahm's navigation: once his MoveToTarget clears while he is
        /// traveling, he has reached the goal. At the Meat-Cook there's no goal
        /// to detect.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            // Arrival means the move target has cleared while traveling.
            if (!atMeatCook && grahm != null && state == TravelState.Traveling && grahm.AI.MoveToTarget == 0u)
                OnArrived();
        }

        public override void ActorJoinQuest(AccountSession session)
        {
        }

        public override void QuestObjectives(QuestObjects objects, Actor actor)
        {
        }
    }
}
