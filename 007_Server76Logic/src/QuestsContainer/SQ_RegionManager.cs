/*
 * Runs a timed region pulse for the world and may start an ambient event after each pulse. Each
 * tick, while at least one peer is connected, it reads a global record whose Fltv value sets the
 * pulse interval. When that interval has passed, it walks the Regions array of the master script
 * on a quest record and fires one story-manager script event for each regionKeyword it finds.
 * After the walk it may start one ambient event quest near a random player in Appalachia. The
 * fields everySecondUpdate and lastPulseTime carry timing from one tick to the next, and serverUp
 * makes the first eligible tick after Init use an interval of zero.
 */
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using global::Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Classes;
using Server76.Logic.Services.ServiceClasses;
using static Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate;

namespace Server76.Logic.QuestsContainer
{
    public class SQ_RegionManager : Quest.Base.QuestBase
    {
        /// <summary>
        /// Sum of deltaTime since the last pulse; it is reset to 0 on each pulse and multiplied by
        /// 1000 in the interval check.
        /// </summary>
        float everySecondUpdate;
        /// <summary>
        /// WorldState.Timestamp at the last pulse; it is 0 until the first pulse.
        /// </summary>
        float lastPulseTime;
        /// <summary>
        /// Set in Init and cleared by the first tick that gets past the GLOB lookup, so the
        /// zero-interval override happens once per instance.
        /// </summary>
        bool serverUp;
        public override void Init(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.Debug, "Server creating instance of QUST_00013D6E - SQ_RegionManager");
            QuestIndex = Quests.SQ_RegionManager; //56
            base.Init(eventData);
            serverUp = true;
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            // Returning here skips accumulating deltaTime, so time with no peers adds nothing to
            // everySecondUpdate, though WorldState.Timestamp keeps advancing.
            if (WorldState.ActorManager.PeerCount == 0)
            {
                return;
            }
            everySecondUpdate += deltaTime;
            var GLOB = WorldState.DataService.Get<ESM.Signatures.GLOB>(337292); 
            if (GLOB != null)
            {
                // Fltv is overwritten with 600 on every tick that finds the record, so a different
                // value placed on it lasts only until the next tick.
                GLOB.Fltv = 600;
            }
            if (GLOB == null)
            {
                return;
            }
            if (serverUp == true)
            {
                GLOB.Fltv = 0;
                serverUp = false;
            }
            // Example: lastPulseTime 10000 and Fltv 600 give a threshold of 610000; with
            // everySecondUpdate 0.5 (adding 500), a Timestamp of 609000 sums to 609500 and
            // returns, while 609600 sums to 610100 and pulses. On the serverUp tick Fltv is 0, so
            // the threshold is just lastPulseTime.
            if (everySecondUpdate * 1000 + WorldState.Timestamp < lastPulseTime + GLOB.Fltv * 1000)
            {
                return;
            }
            // Both timing values are reset before the region walk, so the next interval is counted
            // from this pulse even if the walk finds nothing.
            lastPulseTime = WorldState.Timestamp;
            everySecondUpdate = 0;
            var sq_region = WorldState.DataService.Get<ESM.Signatures.QUST>(337336); 
            if (sq_region != null)
            {
                // An event is fired only when every level matches: a script named sq_masterscript,
                // then its Regions property, then each array entry's regionKeyword. Each keyword
                // FormID is used both as the event's keywordID and as the second argument.
                foreach (var scriptStruct in sq_region.Virtualmachineadapter.Scripts)
                {
                    if (scriptStruct.Scriptname == "sq_masterscript")
                    {
                        foreach (var prop in scriptStruct.Properties)
                        {
                            if (prop.Propertyname == "Regions")
                            {
                                foreach (var data in prop.Data.ScriptArray)
                                {
                                    foreach (var scriptStructdata in data.Properties)
                                    {
                                        if (scriptStructdata.Propertyname == "regionKeyword")
                                        {
                                            WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData()
                                            {
                                                keywordID = scriptStructdata.Data.ObjectData.FormID
                                            }, scriptStructdata.Data.ObjectData.FormID);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Ambient mini-event spawning each pulse — roughly 1/3 chance while
            // players are in the Appalachia region.
            TrySpawnAmbientEvent();
        }
        // Random mini-event spawner: runs on each region manager pulse and picks
        // one event type:
        //   0 = GQ_Horde, 1 = GQ_Swarm, 2 = GQ_WanderingBoss.
        // Eligibility: ≥1 player in the Appalachia region. Each branch guards
        // against an existing instance so one tick doesn't stack duplicates.
        private void TrySpawnAmbientEvent()
        {
            // Peers whose ActiveActor is null are dropped, as are actors in any other location, so
            // only actors standing in Appalachia can anchor an event.
            var players = WorldState.ActorManager.GetPeers()
                .Select(p => p.ActiveActor)
                .Where(a => a != null && a.LocationId == WorldStateService.Appalachia)
                .ToList();
            if (players.Count == 0) return;
            // A roll that fails here ends the attempt before an anchor or an event type is chosen.
            if (MersenneRandom.Random(0, 100) >= 33) return;
            // The random result is used directly as an index into players.
            var anchor = players[MersenneRandom.Random(0, players.Count)];
            // Any roll other than 0 or 1 falls through to the default branch.
            switch (MersenneRandom.Random(0, 3))
            {
                case 0:
                    // An active Horde returns instead of trying another type, so this pulse spawns
                    // nothing.
                    if (WorldState.QuestManager.ActiveEventQuests.ContainsKey(Quests.GQ_Horde)) return;
                    Logging.Write(LogLevel.Info,
                        "SQ_RegionManager: ambient GQ_Horde near {0}.",
                        anchor.EntityId.ToHex());
                    // A new container object is built for every trigger, with this WorldState
                    // passed in.
                    new EventQuestsContainer.GQ_Horde { worldState = WorldState }.TriggerForPlayer(anchor, 0);
                    break;
                case 1:
                    if (WorldState.QuestManager.ActiveEventQuests.ContainsKey(Quests.GQ_Swarm)) return;
                    Logging.Write(LogLevel.Info,
                        "SQ_RegionManager: ambient GQ_Swarm near {0}.",
                        anchor.EntityId.ToHex());
                    new EventQuestsContainer.GQ_Swarm { worldState = WorldState }.TriggerForPlayer(anchor);
                    break;
                default:
                    // GQ_WanderingBoss lives in QuestManager.ActivePrivateQuests keyed
                    // by its form ID; only an existing instance is triggered here.
                    if (WorldState.QuestManager.ActivePrivateQuests.TryGetValue(
                            1685810u,
                            out var existing))
                    {
                        // If the stored entry is not a GQ_WanderingBoss, nothing is triggered and
                        // nothing is logged.
                        if (existing is GQ_WanderingBoss boss)
                        {
                            Logging.Write(LogLevel.Info,
                                "SQ_RegionManager: ambient GQ_WanderingBoss near {0}.",
                                anchor.EntityId.ToHex());
                            boss.TriggerWanderingBoss(anchor, 0);
                        }
                    }
                    break;
            }
        }
        public override void ActorJoinQuest(AccountSession session)
        {
            // Only logs; no quest state is changed for the joining actor.
            Logging.Write(LogLevel.Debug, "Actor {0} has joined QUST_00013D6E- SQ_RegionManager - Should NOT happen?", session.ActiveActor.EntityId.ToHex());

        }
        void WorkshopNodes()
        {
            
        }
        public override void QuestObjectives(QuestObjects objects, Actor actor) { }
        public override void QuestStages(QuestObjects objects, Actor actor) { }

        /// <summary>
        /// Returns the value assigned in Init.
        /// </summary>
        public override Quests GetQuestIndex() { return QuestIndex; }

        public override uint GetQuestFormID() { return QuestFormID; }
    }
}
