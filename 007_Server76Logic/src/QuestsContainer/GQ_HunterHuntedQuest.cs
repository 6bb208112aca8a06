/*
 * Runs one player's side of a Hunter/Hunted round: the master quest drives it through the internal
 * callbacks, and it turns them into stages, objectives, HUD messages and radio scenes. Scenes go
 * through a single queue: Air enqueues, AirNext schedules one timer per dialogue line plus a final
 * timer that runs the scene's continuation and starts the next scene. Every pending timer captures
 * airSerial and does nothing once the serial has moved on. A self-re-arming one-second timer
 * drives the finder beeps. Close ends the round by silencing pings and the queue and running its
 * finish at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// One player's part in a Hunter/Hunted round; the shared round state
    /// lives in GQ_HunterHuntedMasterQuest.
    /// </summary>
    public sealed class GQ_HunterHuntedQuest : StoryTellerQuestBase
    {
        /// <summary>
        /// Name of the script on the quest definition whose object properties Property() reads for
        /// scenes, messages and sounds.
        /// </summary>
        private const string QuestScript = "HunterHuntedQuestScript";
        /// <summary>
        /// Text variable slots filled by UpdateTextVariables with operatives remaining and this
        /// player's kills.
        /// </summary>
        private const uint TextVarRemaining = 0;
        private const uint TextVarKills = 1;
        /// <summary>
        /// Shown at stage 0, completed at Completed and failed at Failed;
        /// AdditionalStoryTargetAliases adds CurrentTarget to it.
        /// </summary>
        private const short HuntObjective = 100;
        /// <summary>
        /// Set once, after the first new-target scene has finished airing at stage 0.
        /// </summary>
        private const ushort InitialTrackingPlayed = 100;
        /// <summary>
        /// Completed and Failed are deferred by the TryDefer overrides; Close later calls
        /// CompleteQuest or FailQuest. Rewards is set just before that finish, and Stopped ends a
        /// round whose time ran out.
        /// </summary>
        private const ushort Failed = 800;
        private const ushort Completed = 900;
        private const ushort Rewards = 1000;
        private const ushort Stopped = 2000;
        /// <summary>
        /// A target that moved farther than this between two pings is treated as having fast
        /// travelled.
        /// </summary>
        private const float FastTravelJump = 20000F;
        /// <summary>
        /// May be null; every user checks it or uses a null-conditional call.
        /// </summary>
        private GQ_HunterHuntedMasterQuest Master => GQ_HunterHuntedMasterQuest.Instance;
        /// <summary>
        /// Each entry pairs a scene property name with an optional action to run once that scene
        /// has finished airing.
        /// </summary>
        private readonly Queue<(string Scene, Action After)> airQueue = new Queue<(string Scene, Action After)>();
        // True while a scene is airing; further scenes wait in the queue.
        private bool airing;
        /// <summary>
        /// Bumped by each AirNext and by Close; timers whose captured value no longer matches are
        /// stale and do nothing.
        /// </summary>
        private int airSerial;
        // The shared finder's frequency once it is known; 0 until then.
        private float beaconFrequency;
        /// <summary>
        /// Id of the armed ping timer, or 0 when none is armed.
        /// </summary>
        private uint pingTimer;
        /// <summary>
        /// World timestamp of the last beep actually sent, compared against the distance-based
        /// interval.
        /// </summary>
        private uint lastPingAt;
        /// <summary>
        /// Target position at the previous ping; cleared on a new target so a changed target does
        /// not count as a fast travel.
        /// </summary>
        private Vector3? lastTargetPosition;
        // Set once the round starts closing: no further stages or pings.
        private bool closing;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.SEQ_HunterHuntedQuest; // 0x238
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            Story.Transient = true;
            // Fills the counts at once, so the HUD shows them from the start.
            UpdateTextVariables();
        }

        internal override void OnStoryStage(ushort stage)
        {
            switch (stage)
            {
                // Pinging starts right away, while the new-target scene is still airing; the
                // status scene follows it.
                case 0:
                    Air("HunterHuntedQuestSceneNewTarget", () =>
                    {
                        if (Story.Active && !Story.HasStage(InitialTrackingPlayed))
                            Story.SetStage(InitialTrackingPlayed, true);
                        Air("HunterHuntedQuestSceneCurrentStatus");
                    });
                    StartPinging();
                    break;

                // Clock stages reach here through SetClockStage, which lets each one fire at most
                // once.
                case 5:
                case 10:
                case 20:
                case 30:
                case 40:
                case 41:
                case 42:
                case 43:
                case 44:
                    Air("HunterHuntedQuestSceneTimeRemaining");
                    break;

                // Unlike Victory and Eliminated, a timeout neither completes nor fails the quest;
                // its finish only sets Stopped.
                case 700: // the round's time is up
                    Close("HunterHuntedQuestSceneTimeRemaining",
                        () => Story.SetStage(Stopped, true));
                    break;
            }
        }

        internal override bool ApplyStoryStageObjectives(ushort stage)
        {
            switch (stage)
            {
                case 0:
                    Story.DisplayObjective(HuntObjective);
                    break;
                case Completed:
                    Story.CompleteObjective(HuntObjective);
                    break;
                case Failed:
                    Story.FailObjective(HuntObjective, 1);
                    break;
            }
            // Returns true for every stage, including those with no objective change.
            return true;
        }

        internal override bool TryDeferStoryCompletion(ushort stage)
            => stage == Completed;

        internal override bool TryDeferStoryFailure(ushort stage)
            => stage == Failed;

        /// <summary>
        /// Every alias except TargetMarker may be auto-filled; uint.MaxValue from AliasNamed means
        /// no such alias.
        /// </summary>
        internal override bool CanAutoFillStoryAlias(uint aliasId)
            => aliasId != Story.AliasNamed("TargetMarker");

        internal override IEnumerable<uint> AdditionalStoryTargetAliases(short objective)
        {
            uint current = Story.AliasNamed("CurrentTarget");
            // Adds a target only for the hunt objective and only when the CurrentTarget alias
            // exists.
            if (objective == HuntObjective && current != uint.MaxValue)
                yield return current;
        }

        internal override bool TryGetStoryVariable(string name, out object value)
        {
            value = null;
            if (Master == null)
                return false;

            // KillCount needs an exact, case-insensitive match, but any name containing
            // playersRemaining matches, such as "PlayersRemainingText". Any other name, or a null
            // Master, returns false.
            if (string.Equals(name, "KillCount", StringComparison.OrdinalIgnoreCase))
                value = Master.KillCount(Story.OwningPlayer);
            else if (name.Contains("playersRemaining", StringComparison.OrdinalIgnoreCase))
                value = Master.OperativesRemaining;
            return value != null;
        }

        // -----------------------------------------------------------------
        // Callbacks from GQ_HunterHuntedMasterQuest
        // -----------------------------------------------------------------

        internal void SetClockStage(ushort stage)
        {
            // Ignored once closing has begun or when the stage is already set, so repeated clock
            // calls are harmless.
            if (Story.Active && !closing && !Story.HasStage(stage))
                Story.SetStage(stage, true);
        }

        /// <summary>
        /// Goes through the same guard, so the time-up stage fires once and never after Victory or
        /// Eliminated.
        /// </summary>
        internal void ExpireRound()
            => SetClockStage(700);

        internal void TargetEliminatedByMe()
        {
            UpdateTextVariables();
            Message("HunterHunted_TargetKilledMessage");
            Air("HunterHuntedQuestSceneEnemyEliminated");
        }

        internal void OperativeEliminatedByMe(bool killedMyHunter)
        {
            UpdateTextVariables();
            // The flag gates only the extra HUD message; the hunter-killed scene and the follow-up
            // status scene always queue.
            if (killedMyHunter)
                Message("HunterHunted_HunterKilledMessage");
            Air("HunterHuntedQuestSceneHunterKilled",
                () => Air("HunterHuntedQuestSceneCurrentStatus"));
        }

        internal void NewTarget(uint target, bool killedByMe)
        {
            if (!Story.Active || closing)
                return;
            // Empties the CurrentTarget alias before filling it, so it holds only the new target.
            uint alias = Story.AliasNamed("CurrentTarget");
            if (alias != uint.MaxValue)
            {
                Story.RemoveTargetsForAlias(alias);
                Story.FillAlias(alias, target);
            }
            lastTargetPosition = null;
            // killedByMe picks the new-target message; otherwise the target was eliminated by
            // someone else.
            Message(killedByMe ? "HunterHunted_NewTargetMessage" : "HunterHunted_TargetEliminatedMessage");
            Air("HunterHuntedQuestSceneNewTarget");
        }

        internal void OperativesRemainingChanged()
        {
            UpdateTextVariables();
            Air("HunterHuntedQuestSceneCurrentStatus");
        }

        internal void Eliminated()
        {
            if (!Story.Active || closing)
                return;
            UpdateTextVariables();
            Message("HunterHunted_QuestFailedMessage");
            // Failed is set before Close, so the objective fails now and FailQuest runs after the
            // status scene.
            Story.SetStage(Failed, true);
            Close("HunterHuntedQuestSceneCurrentStatus", () => Story.FailQuest());
        }

        internal void Victory()
        {
            if (!Story.Active || closing)
                return;
            UpdateTextVariables();
            // Completed is set first, so the objective completes now and CompleteQuest runs after
            // the status scene.
            Story.SetStage(Completed, true);
            Close("HunterHuntedQuestSceneCurrentStatus", () => Story.CompleteQuest());
        }

        /// <summary>
        /// Ends the round. Any scene still airing is dropped first; the finish
        /// runs once the closing scene has aired or after 30s, whichever comes first.
        /// </summary>
        private void Close(string scene, Action finish)
        {
            closing = true;
            StopPinging();
            // Drops queued scenes so that none of them air after the closing scene.
            airQueue.Clear();
            airSerial++;      // strands any AirNext() still waiting on a close-out
            // Shared by the scene continuation and the 30-second timer; the first to run sets it,
            // so finish runs once.
            bool done = false;
            // Forces Air to start the closing scene now instead of queueing it behind the
            // abandoned scene.
            airing = false;
            Air(scene, () =>
            {
                if (done || !Story.Active)
                    return;
                done = true;
                if (!Story.HasStage(Rewards))
                    Story.SetStage(Rewards, true);
                // Checked again after Rewards is set, so finish runs only on a story that is still
                // active.
                if (Story.Active)
                    finish();
            });
            Story.World.TimerService.CreateTimer(30, _ =>
            {
                if (done || !Story.Active)
                    return;
                done = true;
                if (!Story.HasStage(Rewards))
                    Story.SetStage(Rewards, true);
                if (Story.Active)
                    finish();
            }, false, false);
        }

        // -----------------------------------------------------------------
        // Finder beeps and track
        // -----------------------------------------------------------------

        private void StartPinging()
        {
            // Clears any armed timer first, so at most one ping chain exists.
            StopPinging();
            // Perpetual: each beat re-arms the next.
            pingTimer = Story.World.TimerService.CreateTimer(1, _ =>
            {
                // The timer has fired, so its id is cleared before StopPinging or a re-arm can use
                // it.
                pingTimer = 0;
                if (!Story.Active || closing)
                    return;
                Ping();
                StartPinging();
            }, false, true);
        }

        private void StopPinging()
        {
            if (pingTimer != 0)
                Story.World.TimerService.Delete(pingTimer);
            pingTimer = 0;
        }

        private void Ping()
        {
            Actor me = Story.OwnerActor;
            uint targetId = Master?.TargetOf(Story.OwningPlayer) ?? 0;
            Actor target = targetId == 0 ? null : Story.World.ActorManager.GetActor(targetId);
            if (me == null || target == null)
                return;

            // Checked every beat, before the interval and tuning checks, so a jump is noticed even
            // when no beep follows.
            if (lastTargetPosition.HasValue &&
                Vector3.Distance(lastTargetPosition.Value, target.Position) > FastTravelJump)
            {
                Air("HunterHuntedQuestSceneTargetFastTravelled");
            }
            lastTargetPosition = target.Position;

            // A target in another location counts as infinitely far and gets the slowest interval.
            float distance = me.LocationId == target.LocationId
                ? Vector3.Distance(me.Position, target.Position)
                : float.MaxValue;

            // For example, 4500 apart gives a 2000 interval and 50000 apart gives 8000; a beep
            // goes out only if that much world time has passed since lastPingAt.
            uint interval = distance < 2000F ? 1000u
                          : distance < 6000F ? 2000u
                          : distance < 15000F ? 3500u
                          : distance < 40000F ? 5000u
                          : 8000u;
            if (Story.World.Timestamp - lastPingAt < interval)
                return;
            // Not tuned means no beep, and lastPingAt stays unchanged, so a beep can follow as
            // soon as the player tunes in.
            if (!TunedToBeacon())
                return;

            uint sound = Property("UIPipBoyRadioRadarPong");
            // The sound's form ID becomes an enum name, for example 0x1A2B gives "SNDR_00001A2B".
            // If no member matches, no beep is sent.
            if (sound == 0 || !Enum.TryParse("SNDR_" + sound.ToString("X8"),
                    out FormIndexLists.SoundDescriptors descriptor))
                return;

            Story.World.QueueService.Queue(me.Session,
                MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    item.FormID = descriptor;
                    item.SourceEntityID = me.EntityId;
                }), null);
            lastPingAt = Story.World.Timestamp;
        }

        /// <summary>
        /// True only while the owning player is tuned to the frequency of the
        /// quest's RadioTransmitter alias; without a known frequency it stays false.
        /// </summary>
        private bool TunedToBeacon()
        {
            // Looked up lazily and retried on every call until a positive frequency is found.
            if (beaconFrequency <= 0)
            {
                var alias = Story.Definition?.RefAliases?.FirstOrDefault(a => a.Name == "RadioTransmitter")?.ForcedReference ?? 0u;
                beaconFrequency = Story.World.DataService.Get<REFR>(alias)?.Radio?.Frequency ?? 0f;
            }
            return beaconFrequency > 0f && Story.World.QuestRadio.IsPlayerTunedTo(Story.OwningPlayer, beaconFrequency);
        }

        private void Air(string sceneProperty, Action after = null)
        {
            airQueue.Enqueue((sceneProperty, after));
            // Starts at once when nothing is airing; otherwise the scene waits for the running
            // chain to reach it.
            if (!airing)
                AirNext();
        }

        private void AirNext()
        {
            // Ends the chain and clears airing when the story is inactive or nothing is queued.
            if (!Story.Active || airQueue.Count == 0)
            {
                airing = false;
                return;
            }
            var (sceneProperty, after) = airQueue.Dequeue();
            // A missing property or scene gives no lines, but the final timer still runs the
            // continuation after 0.05s.
            SCEN scene = Story.World.DataService.Get<SCEN>(Property(sceneProperty));

            airing = true;
            int serial = ++airSerial;

            double offset = 0;
            // Lines are spaced by their duration plus half a second. For lines of 2.0s and 3.0s,
            // timers fire at 0.05 and 2.5, and the final timer fires at 6.0.
            foreach ((uint info, double secs) in scene == null
                ? new List<(uint, double)>() : Story.World.QuestRadio.LinesFor(Story, scene))
            {
                uint line = info;
                Story.World.TimerService.CreateTimer(Math.Max(0.05, offset),
                    _ => { if (serial == airSerial) Speak(line); }, false, true);
                offset += secs + 0.5;
            }

            Story.World.TimerService.CreateTimer(Math.Max(0.05, offset), _ =>
            {
                if (serial != airSerial)
                    return; // abandoned by Close()
                after?.Invoke();
                // The continuation may itself call Close and bump the serial; the second check
                // stops a stale chain from going on.
                if (serial == airSerial)
                    AirNext();
            }, false, true);
        }

        private void Speak(uint info)
        {
            Actor me = Story.OwnerActor;
            // A line dropped here does not shift the timing of later lines.
            if (!Story.Active || me?.Session == null || !TunedToBeacon())
                return;
            Story.World.DialogueManager.PlayDialog(info, me.EntityId, me);
        }

        private void Message(string property)
        {
            uint messageId = Property(property);
            // Property returns 0 when the script property is missing, and then no message is
            // shown.
            if (messageId != 0 && Story.OwnerActor?.Session != null)
                Story.World.ShowHUDMessage(Story.OwnerActor.Session, messageId);
        }

        private void UpdateTextVariables()
        {
            if (Master == null || !Story.Active)
                return;
            Story.SetTextVariable(TextVarRemaining, Master.OperativesRemaining);
            Story.SetTextVariable(TextVarKills, Master.KillCount(Story.OwningPlayer));
            Story.RefreshHud();
        }

        /// <summary>
        /// Walks definition, then scripts, then properties, then the object's FormID; any missing
        /// link yields 0.
        /// </summary>
        private uint Property(string name)
            => Story.Definition?.Virtualmachineadapter?.Scripts?
                .FirstOrDefault(s => s.Scriptname == QuestScript)?.Properties?
                .FirstOrDefault(p => p.Propertyname == name)?.Data?.ObjectData?.FormID ?? 0;
    }
}
