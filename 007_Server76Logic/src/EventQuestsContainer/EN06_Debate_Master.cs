/*
 * Runs a timed debate event. Init reads the vote and timer globals from GLOB records and finds the
 * podium in the Watoga location's reference lists. It then spawns a scene root and the podium,
 * registers the podium as a quest object, spawns the first enemy wave and force-starts
 * EN06_Debate. Each Tick gives votes to the podium holder, sweeps dead or vanished enemies,
 * credits their kills, spawns the next wave once the field is clear and copies the kill tally into
 * the EN06_Debate instance. When the countdown reaches zero, Conclude picks the top vote total as
 * President, kills any leftover enemies, completes the quest for every player and schedules
 * RetireEvent; the concluded flag keeps all of this to a single run.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Common.Logging;
using WorldSpaceSignature = Server76.Common.Common.WorldSpaceSignature;
using LockLevel = Server76.Common.Common.LockLevel;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// EN06_DebateEvent_Master — drives the live debate at Watoga Civic Center.
    ///
    /// On start: spawn the podium and the first wave of enemies around the spawn center;
    /// on tick: hand votes to whoever is on the podium, count kills, credit them to the
    /// killer (or the speaker) and mirror the tally into the EN06_Debate instance;
    /// when the debate timer runs out, crown the highest vote tally and retire.
    /// </summary>
    public class EN06_Debate_Master : EventQuestBase
    {
        public const uint FormId = 2836352u; // 0x2B4780 (EN06_DebateEvent_Master container)
        private const uint WatogaCivicCenterExt = 474492u; // location holding the debate refs
        private const uint PodiumRefType = 2841444u; // podium debate-start trigger
        private const uint MapMarkerRefType = 141087u; // debate map marker

        private const uint SpawnCenterRef = 2841471u; // Debate enemy spawn point (center)

        private const uint VotesPerTickGlob = 2841447u;
        private const uint VotesPerKillGlob = 2841448u;
        private const uint BecamePresidentAV = 3670458u; // 0x3801BA Became President flag
        private const uint DebateTimerLengthGlob = 2841446u;

        private const int WaveSize = 6;
        private const int MaxWaves = 4;

        /// <summary>
        /// Stays 0 when ResolveLocationRef finds no podium, and every podium step below checks for
        /// that.
        /// </summary>
        private uint podium;
        private uint spawnCenter;
        private uint mapMarker;
        private Vector3 spawnCenterPos; // resolved spawn center position

        private float votesPerTick = 10f;
        private float votesPerKill = 5f;

        /// <summary>
        /// Running vote totals keyed by entity id; AwardVotes adds to them and Conclude crowns the
        /// largest.
        /// </summary>
        private readonly Dictionary<uint, float> debateVotes = new Dictionary<uint, float>();
        /// <summary>
        /// Entity ids of enemies not yet counted as killed; Tick removes them as they die or
        /// disappear, and Conclude kills and clears whatever is left.
        /// </summary>
        private readonly List<uint> liveEnemies = new List<uint>();

        /// <summary>
        /// Stays 0 until someone interacts with the podium, and nothing here resets it, so the last
        /// person to take the podium keeps earning votes.
        /// </summary>
        private uint currentSpeaker;
        private int wavesSpawned;
        private int enemiesTotal;
        private int enemiesKilled;
        /// <summary>
        /// Set from a global in Init and lowered by exactly 1 on each Tick call, whatever deltaTime
        /// is.
        /// </summary>
        private float debateTimer;
        /// <summary>
        /// Set at the start of Conclude, so Tick stops working and Conclude cannot run twice.
        /// </summary>
        private bool concluded;

        public EN06_Debate_Master(WorldStateService service) : base(service)
        {
        }

        public EN06_Debate_Master() : base()
        {
        }

        /// <summary>
        /// questIndex and questFormID must be set before base.Init, which runs with them.
        /// </summary>
        public override void Init()
        {
            questIndex = Quests.EN06_Watoga_DebateEvent_Master;
            questFormID = EN06_Debate_Master.FormId;
            base.Init();

            votesPerTick = ReadGlobal(EN06_Debate_Master.VotesPerTickGlob, 10f);
            votesPerKill = ReadGlobal(EN06_Debate_Master.VotesPerKillGlob, 5f);

            podium = ResolveLocationRef(EN06_Debate_Master.WatogaCivicCenterExt, EN06_Debate_Master.PodiumRefType);
            mapMarker = ResolveLocationRef(EN06_Debate_Master.WatogaCivicCenterExt, EN06_Debate_Master.MapMarkerRefType);
            spawnCenter = EN06_Debate_Master.SpawnCenterRef;
            // Uses the spawn center REFR's recorded position first, then the live podium object's
            // position, then the world origin.
            spawnCenterPos = worldState.DataService.Get<REFR>(EN06_Debate_Master.SpawnCenterRef) is { } centerRef
                ? TypeHelpers.ToVector3(centerRef.Position)
                : worldState.ObjectManager[podium]?.Position ?? Vector3.Zero;

            // The podium is the debate-start trigger — spawn it and let players interact.
            TesObject podiumVisual = podium != 0
                ? worldState.ObjectManager[podium]
                : null;
            // The scene root goes on the live podium when it exists, and otherwise on the spawn
            // center.
            var podiumPos = podiumVisual is null ? spawnCenterPos : podiumVisual.Position;

            // Scene root for the event, placed at the podium.
            uint podiumRootId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            // The root takes a free ENTITY pool id, and its entity id becomes qpRoot.
            TesObject podiumRoot = worldState.ObjectManager.CreateAndSpawnObject(
                podiumRootId, 52, 52, 1f,
                default, podiumPos, WorldStateService.Appalachia, 1,
                0, 0, false, false, 0, false, 0, 0, false, 0, 0,
                false, false, 500f, false, false, 0, false, false, false,
                default,
                WorldSpaceSignature.S015, null, null,
                questIndex, true, false, 0.0f, false, 0.0f, false, 0, false, false, false, false, false, 1f, false, 0u, false, null, uint.MaxValue, null, false, 0u,
                uint.MaxValue);
            qpRoot = podiumRoot.EntityId;
            // The podium is spawned and registered only if a podium reference was found in the
            // location.
            if (podium != 0)
            {
                worldState.ObjectManager.CreateAndSpawnObject(
                    podium, 0, EN06_Debate_Master.PodiumRefType, 1f, default, default,
                    WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0,
                    false, false, 500f, false, false, LockLevel.Unlocked, false, false, false,
                    default,
                    WorldSpaceSignature.S006 | WorldSpaceSignature.S010, new List<string>() { "DUMMY" }, new List<List<string>>() { new List<string>() { "DUMMY" } },
                    questIndex, true, false, 0.0f, false, 0.0f, false, 0, false, false, false, false, false, 1f, false, 0u, false, null, uint.MaxValue, null, false, 0u,
                    uint.MaxValue);

                // QuestObjectives reacts only to an entry whose questObject is this podium id.
                worldState.QuestManager.eventQuestObjects.Add(new QuestObjects()
                {
                    questObject = podium,
                    objectBase = EN06_Debate_Master.PodiumRefType,
                    QuestInstance = instanceid,
                    QuestIndex = questIndex,
                    LinkedObjective = 10,
                    objectFormType = "ACTI"
                });
            }

            debateTimer = ReadGlobal(EN06_Debate_Master.DebateTimerLengthGlob, 600f); // fallback if the glob is unresolved

            // This runs before EN06_Debate is started, so the tally push inside it may find no
            // active instance yet; the per-tick pushes carry the count later.
            SpawnWave();

            // Bring the regular debate quest up with us.
            worldState.StoryManager.StartEventQuestForced(EN06_Debate.FormId, null);

            Write(LogLevel.Information, "EN06_Debate_Master: debate opened at Watoga Civic Center (podium {0}, spawn {1}).", TypeHelpers.ToHex(podium), TypeHelpers.ToHex(spawnCenter));
        }

        /// <summary>
        /// Returns the fallback when the GLOB record can't be found.
        /// </summary>
        private float ReadGlobal(uint globForm, float fallback) =>
            worldState.DataService.Get<GLOB>(globForm)?.Fltv ?? fallback;

        /// <summary>
        /// Find a reference of the given type inside a location form, searching its
        /// static, actor and reference cell lists in turn.
        /// </summary>
        private uint ResolveLocationRef(uint locationForm, uint refType)
        {
            // Looks in the ESM first and falls back to the data service; if neither has the
            // location, the result is 0.
            LCTN location = worldState.ESM?.GetRawTyped<LCTN>(locationForm, "LCTN")
                            ?? worldState.DataService?.Get<LCTN>(locationForm);
            if (location is null) return 0;
            // Returns the Marker of the first entry with the wanted type and a nonzero Marker,
            // checking the static, actor and reference lists in that order; returns 0 if no entry
            // matches.
            foreach (List<LCTN.ChilddefinitionStruct> lst in new[]
                     { location.Locationcellstaticreferences, location.Actorcellstaticreferences, location.Referencecellstaticreferences })
            {
                if (lst is null) continue;
                foreach (var r in lst)
                    if (r.Locationreferencetype == refType && r.Marker != 0) return r.Marker;
            }
            return 0;
        }

        private void SpawnWave()
        {
            // Caps the waves at 4, the same as MaxWaves, and each wave tries 6 spawns, the same as
            // WaveSize.
            if (wavesSpawned >= 4)
                return;
            wavesSpawned++;
            for (int i = 0; i < 6; i++)
            {
                // The random X/Y offset falls in a 1200 by 1200 square and Z stays at the center's
                // height; a center at (1000, 2000, 50) with an offset of (-300, 450) gives (700,
                // 2450, 50).
                Vector3 spot = new Vector3(
                    MersenneRandom.Random(-600f, 600f),
                    MersenneRandom.Random(-600f, 600f), 0);
                Actor enemy = worldState.Spawners.SpawnRandomEnemy(spawnCenterPos + spot, Vector3.Zero, WorldStateService.Appalachia, $"EN06Debate_{wavesSpawned}_{i}");
                // A failed spawn is not counted, so a wave can hold fewer than six enemies and
                // enemiesTotal counts only the ones that spawned.
                if (enemy is not null)
                {
                    liveEnemies.Add(enemy.EntityId);
                    enemiesTotal++;
                }
            }
            PushInstanceTally();
            Write(LogLevel.Information, "EN06_Debate_Master: wave {0} spawned ({1} live).", wavesSpawned, liveEnemies.Count);
        }

        /// <summary>
        /// Ignores every entry except the podium. The actor now interacting with it becomes the
        /// speaker, and if nobody is, the previous speaker stays.
        /// </summary>
        public override void QuestObjectives(QuestObjects objects)
        {
            if (objects.questObject != podium)
                return;
            Actor speaker = worldState.ObjectManager[podium]?.InteractingActor;
            if (speaker is not null)
            {
                currentSpeaker = speaker.EntityId;
                Write(LogLevel.Information, "EN06_Debate_Master: {0} took the podium.", TypeHelpers.ToHex(speaker.EntityId));
            }
            // The entry's update flag is cleared whether or not a speaker was found.
            objects.IsUpdated = false;
        }

        public override void Tick(float deltaTime)
        {
            if (concluded)
                return;

            debateTimer--;

            // The floor speaks: whoever holds the podium is campaigning.
            if (currentSpeaker != 0 && worldState.ActorManager.HasPeer(currentSpeaker))
                AwardVotes(currentSpeaker, votesPerTick);

            // Count kills into the debate and credit them to the killer, or else to the speaker.
            for (int i = liveEnemies.Count - 1; i >= 0; i--)
            {
                // An enemy that ActorManager no longer holds counts as killed, just like a dead
                // one.
                Actor enemy = worldState.ActorManager.TryGetActor(liveEnemies[i], out Actor actor) ? actor : null;
                if (enemy is null || enemy.IsDead)
                {
                    liveEnemies.RemoveAt(i);
                    enemiesKilled++;
                    // A missing actor leaves the killer at uint.MaxValue. A killer that isn't a
                    // peer hands the credit to the speaker, and with no speaker the kill earns no
                    // votes.
                    uint killer = enemy?.KilledBy ?? uint.MaxValue;
                    if (killer != uint.MaxValue && worldState.ActorManager.HasPeer(killer))
                        AwardVotes(killer, votesPerKill);
                    else if (currentSpeaker != 0)
                        AwardVotes(currentSpeaker, votesPerKill);
                }
            }

            // The next wave spawns only once every live enemy is gone. After the fourth wave is
            // cleared, wavesSpawned is 4 and each later Tick only pushes the tally.
            if (liveEnemies.Count == 0 && wavesSpawned < 4 && !concluded)
                SpawnWave();
            else if (enemiesKilled > 0)
                PushInstanceTally();

            // The countdown can end while enemies are still alive; Conclude kills them.
            if (debateTimer <= 0)
                Conclude();
        }

        private void AwardVotes(uint entityId, float amount)
        {
            // A new entry starts from 0, so a speaker's tick of 10 plus one kill of 5 gives 15.
            debateVotes[entityId] = debateVotes.GetValueOrDefault(entityId) + amount;
        }

        /// <summary>Mirror the combat tally into the debate quest instance.</summary>
        private void PushInstanceTally()
        {
            // The tally is copied only when EN06_Debate is active and its state object really is
            // an EN06_Debate.
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(Quests.EN06_Watoga_DebateEvent, out var state))
                return;
            if (state is EN06_Debate debate)
            {
                debate.EnemiesTotal = enemiesTotal;
                debate.EnemiesKilled = enemiesKilled;
            }
        }

        private void Conclude()
        {
            if (concluded) 
                return;

            concluded = true;

            // Takes the highest total. OrderByDescending is stable, so a tie goes to whichever
            // tied entry the dictionary lists first.
            uint winner = debateVotes.Count > 0 ? debateVotes.OrderByDescending(kv => kv.Value).First().Key : 0u;
            
            // A winner who is no longer a peer, or has no active actor, ends up in the no-winner
            // branch.
            if (winner != 0 && worldState.ActorManager.TryGetPeer(winner, out AccountSession peer) && peer.ActiveActor is not null)
            {
                // Let the master quest record the president if it is running.
                if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(EN06_Master.FormId, out QuestBase master))
                {
                    // An active EN06_Master records the president itself; any other object under
                    // that form id leads to setting the actor value directly.
                    if (master is EN06_Master byPlayer)
                        byPlayer.RecordPresident(peer.ActiveActor);
                    else
                        peer.ActiveActor.SetActorValue(BecamePresidentAV, 1.0f);
                }
                else
                {
                    peer.ActiveActor.SetActorValue(BecamePresidentAV, 1.0f);
                }

                Write(LogLevel.Information, "EN06_Debate_Master: {0} won the debate and became President ({1} votes).", TypeHelpers.ToHex(winner), debateVotes[winner]);
                // The closing dialogue goes to every connected peer with an active actor, not only
                // to players in the event.
                foreach (AccountSession session in worldState.ActorManager.GetPeers())
                {
                    if (session.ActiveActor is not null)
                        worldState.DialogueManager.PlayDialog(3524814u, session.ActiveActor.EntityId, session.ActiveActor, uint.MaxValue, 0);
                }
            }
            else
            {
                Write(LogLevel.Information, "EN06_Debate_Master: debate ended with no winner.");
            }

            // Iterates over a copy before clearing the list, and kills only enemies that still
            // exist and are alive.
            foreach (uint enemyId in liveEnemies.ToArray())
            {
                if (worldState.ObjectManager[enemyId] is Actor lingering && !lingering.IsDead)
                    lingering.SetDead("EN06 debate ended", false, false, false, false);
            }
            liveEnemies.Clear();

            // Wrap everyone up with the event.
            foreach (uint entity in players.ToArray())
            {
                Actor actor = worldState.ActorManager.GetPeerActor(entity);
                if (actor is null) continue;
                worldState.QuestManager.InvokeQuest(actor, actor.GetQuestInstance(questIndex)?.QuestSequence ?? instanceid,
                    questIndex, currentStage.LastOrDefault(), getFlags | QuestFlags.Completed);
            }

            // Retire the event a few seconds later from the timer.
            worldState.TimerService.CreateTimer(5, _ => RetireEvent(), false, false);
        }
    }
}
