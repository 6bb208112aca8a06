/*
 * Runs a nuclear launch sequence for every connected peer, then keeps per-silo reconstruction
 * cooldowns in a static table shared by all instances. RunQuest creates a quest instance for each
 * peer and sends the countdown. It then schedules per-peer timers that animate the silo, open its
 * door, detonate, and advance and close the quest stages. For non-babylon launches, later world
 * timers activate the radiated zone, kill actors in the blast circle and try to arm a region boss.
 * The in-use flags are read from silo-state globals when the object is built. BeginSiloCooldown
 * raises those same globals and lowers them again when its timer fires, and
 * GetSiloCooldownRemainingMinutes reads its deadline table under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class EN07_MQ_FleeBlast : EventQuestBase
    {
        /// <summary>
        /// Reads the countdown and the three silo-state globals once, so later changes to those
        /// globals are not seen by an instance that already exists.
        /// </summary>
        public EN07_MQ_FleeBlast(WorldStateService service) : base(service)
        {

            worldState = service;

            // The global holds seconds and is stored as milliseconds; for example, 180 becomes
            // 180000, and RunQuest later divides it back to 180 when it schedules its timers.
            globalTimer = (uint)worldState.GlobalValues.GetValue(Globals.CountdownToAutoExplodeSeconds) * 1000;

            // Any non-zero global value makes the flag true. BeginSiloCooldown sets these same
            // globals to 1 during reconstruction, so an instance built during a cooldown starts
            // with that silo marked in use.
            nukeAlphaInUse = Convert.ToBoolean(worldState.GlobalValues.GetValue(Globals.NukeAlphaLaunched));
            nukeBravoInUse = Convert.ToBoolean(worldState.GlobalValues.GetValue(Globals.NukeBravoDestroyed));
            nukeCharlieInUse = Convert.ToBoolean(worldState.GlobalValues.GetValue(Globals.NukeCharlieOffline));
        }
    /// <summary>
    /// Static, so the lock and the deadline table below are shared by every instance and by the
    /// static cooldown helpers. Every read or write of the table happens inside this lock,
    /// including the one in the timer callback.
    /// </summary>
    private static readonly object siloCooldownLock = new();
    /// <summary>
    /// Maps a silo-state global to the UTC time at which its current reconstruction ends. An entry
    /// exists only between a successful BeginSiloCooldown and the firing of its matching timer.
    /// </summary>
    private static readonly Dictionary<Globals, DateTime> siloCooldownDeadlines = new();

    private uint globalTimer;
    public bool nukeAlphaInUse;
    public uint nukeAlphaCooldown = 60;
    public uint nukeAlphaCode = 12345678;
    /// <summary>
    /// Each marker and reference pair is passed to EN07NukeBlastMarker when that silo fires. The
    /// marker value also becomes the entity id of the client map-hazard call.
    /// </summary>
    private readonly uint nukeAlphaMarker = 2953587;
    private readonly uint nukeAlphaMarkerRef = 202847666;
    public bool nukeBravoInUse;
        public uint nukeBravoCooldown = 60;
        public uint nukeBravoCode = 12345678;
        private readonly uint nukeBravoMarker = 2953588;
        private readonly uint nukeBravoMarkerRef = 202847570;
        public bool nukeCharlieInUse;
        public uint nukeCharlieCooldown = 60;
        public uint nukeCharlieCode = 12345678;
        private readonly uint nukeCharlieMarker = 2953589;
        private readonly uint nukeCharlieMarkerRef = 202847474;

    /// <summary>
    /// The three overrides do nothing. All launch work happens in RunQuest.
    /// </summary>
    public override void Init()
    {
    }

    public override void ActorJoinQuest(AccountSession session)
    {
    }

    public override void QuestObjectives(QuestObjects objects)
    {
    }

    /// <summary>
    /// Returns how much time remains before a region-boss fallout silo can fire again.
    /// Simple Flee outages intentionally ignore this cooldown.
    /// </summary>
    public static float GetSiloCooldownRemainingMinutes(
        WorldStateService world, Globals siloStateGlobal)
    {
        // A null world or a state global at zero or below counts as available, so the method
        // returns 0 without looking at the table.
        if (world == null || world.GlobalValues.GetValue(siloStateGlobal) <= 0f)
        {
            return 0f;
        }

        lock (siloCooldownLock)
        {
            // A silo can have a raised global but no entry, for example just after the timer
            // removed its entry and before it cleared the global. That case also returns 0.
            if (!siloCooldownDeadlines.TryGetValue(siloStateGlobal, out var deadline))
            {
                return 0f;
            }

            // A deadline 3.5 minutes ahead returns 3.5. A deadline already past is clamped to 0
            // rather than returned negative.
            return Math.Max(0f, (float)(deadline - DateTime.UtcNow).TotalMinutes);
        }
    }

    /// <summary>
    /// Marks a silo as reconstructing and restores it after its configured
    /// post-Fallout outage. Increment globals are minutes; timers take seconds.
    /// </summary>
    private static void BeginSiloCooldown(
        WorldStateService world, Globals siloStateGlobal)
    {
        if (world == null)
        {
            return;
        }

        // The cooldown length is the product of two globals. For example, 15 and 2 give 30
        // minutes, or 1800 timer seconds. If either global is zero or negative, the product falls
        // through to the immediate-restore branch below.
        float minutes =
            world.GlobalValues.GetValue(Globals.FalloutSiloTimerIncrementPA01) *
            world.GlobalValues.GetValue(Globals.FalloutSiloTimerIncrementPA01WO);
        if (minutes <= 0f)
        {
            Logging.Write(LogLevel.Warning,
                "EN07: {0} launched with invalid cooldown increment globals ({1} minutes); restoring availability immediately.",
                siloStateGlobal, minutes);
            // With no usable cooldown, the silo is lowered straight away and terminal data is
            // refreshed. No deadline is stored and no timer is created.
            SetSiloStateGlobal(world, siloStateGlobal, 0f);
            world.TerminalNetManager.RefreshTokenData();
            return;
        }

        // The deadline is written before the state global is raised. A
        // GetSiloCooldownRemainingMinutes call that sees the raised global therefore finds a
        // deadline.
        DateTime deadline = DateTime.UtcNow.AddMinutes(minutes);
        lock (siloCooldownLock)
        {
            // A second launch of the same silo overwrites the earlier deadline, so only the newest
            // timer passes the equality check in the callback.
            siloCooldownDeadlines[siloStateGlobal] = deadline;
        }

        SetSiloStateGlobal(world, siloStateGlobal, 1f);
        world.TerminalNetManager.RefreshTokenData();

        // The timer backend accepts whole seconds.  A deadline check rejects a
        // stale timer if the configured cooldown changes before it fires.
        double seconds = Math.Ceiling(minutes * 60.0);
        // Rounding up means a fractional cooldown never ends early. For example, 2.51 minutes is
        // 150.6 seconds, which becomes 151. The fifth argument is true only when the wait is at
        // least 300 seconds.
        world.TimerService.CreateTimer(seconds, _ =>
        {
            lock (siloCooldownLock)
            {
                // The deadline captured by this closure must equal the stored one. Otherwise a
                // newer call owns the entry, and this timer leaves both the table and the global
                // alone.
                if (!siloCooldownDeadlines.TryGetValue(siloStateGlobal, out var scheduled) ||
                    scheduled != deadline)
                {
                    return;
                }
                // The entry is removed inside the lock, and the global is cleared outside it. The
                // broadcast and the refresh then do not run while the lock is held.
                siloCooldownDeadlines.Remove(siloStateGlobal);
            }

            SetSiloStateGlobal(world, siloStateGlobal, 0f);
            world.TerminalNetManager.RefreshTokenData();
            Logging.Write(LogLevel.Info,
                "EN07: {0} reconstruction complete; silo is available again.",
                siloStateGlobal);
        }, false, true, seconds >= 300, 0);
        Logging.Write(LogLevel.Info,
            "EN07: {0} is reconstructing for {1:0.##} minutes.",
            siloStateGlobal, minutes);
    }

    private static void SetSiloStateGlobal(
        WorldStateService world, Globals siloStateGlobal, float value)
    {
        // Converts the enum value to its global form id through the data service, updates the
        // stored value, and queues the resulting update to every client.
        uint stateFormId = world.DataService.GetGLOBForm((uint)siloStateGlobal);
        world.QueueAll(
            world.GlobalValues.UpdateValueByFormId(stateFormId, value));
    }

    /// <summary>
    /// The defaults are a zero vector, silo 0 (pick automatically), a normal launch and a zero
    /// sound origin. All timers below capture these parameters and the per-peer locals by closure.
    /// </summary>
    public void RunQuest(AccountSession session, Vector3 nukezone = new Vector3(), uint silo = 0, bool babylon = false, Vector2 originalNukePoint = new Vector2())
        {
            Quests questIndex = Quests.MinefieldForwardWestWebEntry;

            // A babylon run treats all three silos as free, shortens the countdown to 15 seconds
            // and uses a different quest. Its timers then fire at 10, 17 and 24 seconds, and the
            // world-zone timers further down are never scheduled.
            if (babylon)
            {
                nukeAlphaInUse = nukeBravoInUse = nukeCharlieInUse = false;
                globalTimer = 15000;

                questIndex = Quests.SimpleFacadeFalloutInvasionEvent;
            }

            Logging.Write(LogLevel.Info, "Nuke launched at {0},{1}", nukezone.X, nukezone.Y);
            Logging.Write(LogLevel.Info, "Nuke {0} selected", silo.ToString());
            Logging.Write(LogLevel.Info, "Silo states: Alpha {0}, Bravo {1}, Charlie {2}", nukeAlphaInUse, nukeBravoInUse, nukeCharlieInUse);

            // With no silo given, the first free silo is chosen in the order matched by the switch
            // cases below. If Alpha and Bravo are both in use, the choice falls to the third
            // value, even when that silo is also in use.
            if(silo == 0)
            {
                silo = nukeAlphaInUse is false ? 3051646 :
                        nukeBravoInUse is false ? 2157870 : (uint)3051650;
            }

            // These locals are captured by every per-peer closure of this call, so the Interlocked
            // exchanges let exactly one timer per call do the spawn work. A new RunQuest call
            // starts with fresh zeros.
            int launchObjectsSpawned = 0;
            int siloDoorSpawned = 0;
            foreach(var sesion in worldState.ActorManager.GetPeers())
            {
                var actor = sesion.ActiveActor;

                // Peers without an active actor are always skipped. AI actors are skipped only on
                // babylon runs.
                if (actor == null || babylon && actor.IsAI) continue;

                var aliases = new List<Data.Snapshots.Models.Alias>
                    {
                        new Data.Snapshots.Models.Alias
                        {
                            FormID = session.ActiveActor.EntityId,
                            EntityId = session.ActiveActor.EntityId,
                            AliasId = 14
                        }
                    };
                var textVars = new List<Data.Snapshots.Models.TextVarVal>();

                worldState.QuestManager.CreateQuestInstance(actor.Session, questIndex, 10, 33598625, new() { 1 }, new() { 10 }, new() { 1 }, aliases, textVars);

                var quest = actor.GetQuestInstance(questIndex);
                // If no instance was created, the peer gets no timers at all, so none of the
                // spawn, door or detonation work is scheduled through that peer.
                if (quest == null) continue;
                var instanceid = quest.QuestSequence;
                // The slot is captured now because the detonation timer later removes the quest
                // instance from the actor.
                var privateSlot = (int)quest.PrivateQuestIndex;

                //Start the engine!

                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, questIndex, new() { 1 }, new() { 10 }, new() { 1 }, 1, true, globalTimer);
                // This second batched event adds objective 4 to objective 1, and both carry the
                // countdown in milliseconds as their timer value.
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, questIndex, new() { 4, 1 }, new() { 10, 10 }, new() { 4, 1 }, 1, true, globalTimer);
                worldState.QuestManager.SetHUDQuestText(instanceid, questIndex, actor.Session, 65535, 32626, 0, globalTimer, aliases, textVars);

                var nukeCountdownMessage = MessageTransformer.New<NukeEMPStartMessage>();
                worldState.QueueService.Queue(actor.Session, nukeCountdownMessage);

                // This is scheduled once per peer in the loop; the silo animation and the
                // trigger object are created only by the first of these timers, 10 s after the launch.
                worldState.TimerService.CreateTimer(10, _ =>
                {
                    // The dialogue and the message box go to every non-babylon peer, because they
                    // come before the once-only guard below.
                    if (babylon is false)
                        worldState.DialogueManager.PlayDialog(2953079, actor.EntityId, actor);

                    if (babylon is false)
                        worldState.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(msgItem =>
                        {
                            msgItem.QuestFormID = 2953065;
                            msgItem.QuestInstanceID = instanceid;
                            msgItem.MessageFormID = 4525250;
                            msgItem.TextTags = new List<uint>();
                            msgItem.TextTagCount = 0;
                            msgItem.MessageBoxButtons = new List<byte>();
                            msgItem.MessageBoxCount = 0;
                            msgItem.ReplacementFormCount = 1;
                            msgItem.SubstituteArgs = new List<uint>();
                            msgItem.ReplacementFormIDArgs = new List<uint> { actor.EntityId };
                            msgItem.SubstituteCount = 0;
                        }));

                    // Exchange returns the previous value, so only the first timer to run sees 0
                    // and continues. Later timers return here after sending their per-peer
                    // messages.
                    if (System.Threading.Interlocked.Exchange(ref launchObjectsSpawned, 1) != 0)
                        return;

                    if (silo is 3051646)
                    {
                        var sweeperPost = worldState.QuestManager.CreateSimpleObject(282410, 202695358, 1315074, 1, Vector3.Zero, new Vector3(90955.28f, 10639.74f, 25816.297f));
                        sweeperPost.IsQuestItem = true;

                        worldState.QuestManager.AnimateObject(sweeperPost, "Play01", "SyncedAnimProgress", 0, 31, false);
                    }
                    else
                    {
                        // DLC silos should play the animation on their own exterior
                        // missile, not the base-game Alpha structure.
                        var missileFormId = EN07_MQ_Nuke_Master.ExteriorMissileForFleeBlastSilo(silo);
                        // A zero form id or an object that cannot be found skips the animation
                        // without error. The trigger object below is still created.
                        var missile = missileFormId == 0
                            ? null
                            : worldState.ObjectManager.GetByOriginalFormId(
                                missileFormId, WorldStateService.Appalachia);
                        if (missile != null)
                        {
                            worldState.QuestManager.AnimateObject(missile, "Play01", "SyncedAnimProgress", 0, 31, false);
                        }
                    }

                    var nukeTrigger = worldState.QuestManager.CreateSimpleObject(4438769, 202695359, 59, 1, Vector3.Zero, nukezone);
                    nukeTrigger.IsQuestItem = true;
                });

                // The marker is placed inside the peer loop, so each eligible peer gets its own
                // call and its own spawned objects. A silo value that matches no case places no
                // marker.
                switch (silo)
                {
                    case 3051646:
                        if (nukeAlphaInUse is false)
                        {
                            Logging.Write(LogLevel.Info, "Launching nuke Alpha");
                            EN07NukeBlastMarker(actor.Session, nukezone, nukeAlphaMarker, nukeAlphaMarkerRef);
                        }
                        break;
                    case 2157870:
                        if (nukeBravoInUse is false)
                        {
                            Logging.Write(LogLevel.Info, "Launching nuke Bravo");
                            EN07NukeBlastMarker(actor.Session, nukezone, nukeBravoMarker, nukeBravoMarkerRef);
                        }
                        break;
                    case 3051650:
                        if (nukeCharlieInUse is false)
                        {
                            Logging.Write(LogLevel.Info, "Launching nuke Charlie");
                            EN07NukeBlastMarker(actor.Session, nukezone, nukeCharlieMarker, nukeCharlieMarkerRef);
                        }
                        break;
                }

                // With a 180-second countdown, this fires at 182 seconds. That is before the
                // detonation timer sets the in-use flag, so the door check here still sees the
                // flag as it stood at launch.
                worldState.TimerService.CreateTimer(globalTimer / 1000 + 2, _ =>
                {
                    // Only the first peer's timer opens the silo door; the music goes to every peer.
                    if (System.Threading.Interlocked.Exchange(ref siloDoorSpawned, 1) == 0)
                    switch (silo)
                    {
                        case 3051646:
                            if (nukeAlphaInUse is false)
                            {
                                Logging.Write(LogLevel.Info, "Launched nuke Alpha");
                                var silodoor = worldState.QuestManager.CreateSimpleObject(655302, 202695245, 631323, 1, Vector3.Zero, nukezone);
                                silodoor.IsQuestItem = true;
                                worldState.QuestManager.AnimateObject(silodoor, "Play01", "SyncedAnimProgress", 0, 13.33f, false);
                            }
                            break;
                        case 2157870:
                            if (nukeBravoInUse is false)
                            {
                                Logging.Write(LogLevel.Info, "Launched nuke Bravo");
                                var silodoor = worldState.QuestManager.CreateSimpleObject(655309, 202695129, 631323, 1, Vector3.Zero, nukezone);
                                silodoor.IsQuestItem = true;
                                worldState.QuestManager.AnimateObject(silodoor, "Play01", "SyncedAnimProgress", 0, 13.33f, false);
                            }
                            break;
                        case 3051650:
                            if (nukeCharlieInUse is false)
                            {
                                Logging.Write(LogLevel.Info, "Launched nuke Charlie");
                                var silodoor = worldState.QuestManager.CreateSimpleObject(655368, 202695013, 631323, 1, Vector3.Zero, nukezone);
                                silodoor.IsQuestItem = true;
                                worldState.QuestManager.AnimateObject(silodoor, "Play01", "SyncedAnimProgress", 0, 13.33f, false);
                            }
                            break;
                    }

                    var launchMusicMsg = MessageTransformer.New<AddMusicTypeOnClient>(item =>
                    {
                        item.MusicType = 90;
                    });
                    worldState.QueueService.Queue(actor.Session, launchMusicMsg);
                });

                // Detonation comes seven seconds after the door, at the countdown plus nine
                // seconds. The effect and the distant sound reach every peer, but the silo switch
                // below has a once-per-call effect.
                worldState.TimerService.CreateTimer(globalTimer / 1000 + 9, _ =>
                {
                    Logging.Write(LogLevel.Info, "BOOM!!");
                    worldState.ActiveEffect(4748542, 4748543, actor.EntityId, actor.EntityId, 0, uint.MaxValue, Server76.Common.Common.CastingSource.Scripted);

                    var destructionSoundsMsg = MessageTransformer.New<PlayDistantSoundMsg>(item =>
                    {
                        item.FormID = SoundDescriptors.SoundForFalloutNukeDetonation; // NukeStruckDistantPA01 
                        item.SoundPosition = new Vector2(originalNukePoint.X, originalNukePoint.Y);

                        // The flash, cooldown, music switch and weather in each case run only
                        // while the flag is false. The first peer's timer sets the flag to true,
                        // so the timers of later peers in the same call skip the whole case body.
                        item.MessageFlag = 74;
                    });
                    worldState.QueueService.Queue(actor.Session, destructionSoundsMsg);

                    switch (silo)
                    {
                        case 3051646:
                            if (nukeAlphaInUse is false)
                            {
                                var nukeFlash = worldState.QuestManager.CreateSimpleObject(655467, 202694899, 655456, 1, Vector3.Zero, nukezone, 62);
                                nukeFlash.IsQuestItem = true;
                                worldState.QuestManager.AnimateObject(nukeFlash, "Play01", "SyncedAnimProgress", 0, 95, false);

                                // Babylon runs skip the cooldown and the weather, but they still
                                // set the in-use flag. A later launch through this same instance
                                // then treats the silo as in use.
                                if (!babylon)
                                {
                                    BeginSiloCooldown(worldState, Globals.NukeAlphaLaunched);
                                }
                                nukeAlphaInUse = true;

                                var benbowMusicSwitch = worldState.QuestManager.CreateSimpleObject(
                                    5123618, 198742956, 2702348, 1, Vector3.Zero, nukezone, 62);
                                benbowMusicSwitch.IsQuestItem = true;
                                benbowMusicSwitch.EnableComponent<ScriptObjectSnapshotComponent>();
                                benbowMusicSwitch.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                                {
                                    item.CurrentSyncedStates = new List<uint> { 1 };
                                    // These broadcast words are sent as they stand. The Alpha and
                                    // Charlie switches share one array, and Bravo uses its own.
                                    item.ClientBroadcasts = new uint[] { 32653, 83951615, 0, 1127481344, 1157234688, 1061158912, 0, 0, 0, 2139095039 };
                                });

                                if (!babylon)
                                {
                                    worldState.WeatherManager.SetNukeWeather(38, nukezone.ToVector2(), 20460);
                                }
                            }
                            break;
                        case 2157870:
                            if (nukeBravoInUse is false)
                            {
                                var nukeFlash = worldState.QuestManager.CreateSimpleObject(3980147, 196824871, 655456, 1, Vector3.Zero, nukezone, 62);
                                nukeFlash.IsQuestItem = true;
                                worldState.QuestManager.AnimateObject(nukeFlash, "Play01", "SyncedAnimProgress", 0, 95, false);

                                if (!babylon)
                                {
                                    BeginSiloCooldown(worldState, Globals.NukeBravoDestroyed);
                                }
                                nukeBravoInUse = true;

                                var benbowMusicSwitch = worldState.QuestManager.CreateSimpleObject(
                                    5123622, 198743076, 2702348, 1, Vector3.Zero, nukezone, 62);
                                benbowMusicSwitch.IsQuestItem = true;
                                benbowMusicSwitch.EnableComponent<ScriptObjectSnapshotComponent>();
                                benbowMusicSwitch.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                                {
                                    item.CurrentSyncedStates = new List<uint> { 1 };
                                    item.ClientBroadcasts = new uint[] { 0, 5, 0, 0, 0, 0, 1065353216, 4279713520, 32652, 4510802 };
                                });

                                if (!babylon)
                                {
                                    worldState.WeatherManager.SetNukeWeather(39, nukezone.ToVector2(), 20460);
                                }
                            }
                            break;
                        case 3051650:
                            if (nukeCharlieInUse is false)
                            {
                                var nukeFlash = worldState.QuestManager.CreateSimpleObject(656665, 202694785, 655456, 1, Vector3.Zero, nukezone, 62);
                                nukeFlash.IsQuestItem = true;
                                worldState.QuestManager.AnimateObject(nukeFlash, "Play01", "SyncedAnimProgress", 0, 95, false);

                                if (!babylon)
                                {
                                    BeginSiloCooldown(worldState, Globals.NukeCharlieOffline);
                                }
                                nukeCharlieInUse = true;

                                var benbowMusicSwitch = worldState.QuestManager.CreateSimpleObject(
                                    5123623, 198743196, 2702348, 1, Vector3.Zero, nukezone, 62);
                                benbowMusicSwitch.EnableComponent<ScriptObjectSnapshotComponent>();
                                benbowMusicSwitch.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                                {
                                    item.CurrentSyncedStates = new List<uint> { 1 };
                                    item.ClientBroadcasts = new uint[] { 32653, 83951615, 0, 1127481344, 1157234688, 1061158912, 0, 0, 0, 2139095039 };
                                });
                                benbowMusicSwitch.IsQuestItem = true;

                                if (!babylon)
                                {
                                    worldState.WeatherManager.SetNukeWeather(40, nukezone.ToVector2(), 20460);
                                }
                            }
                            break;
                    }

                    // Stages 2, 3 and 7 are invoked in that order, with objective 2 reported after
                    // stage 2 and again after stage 7.
                    worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, 100, QuestFlags.StartQuestNow | QuestFlags.InitiallySelected | QuestFlags.StartComplete, 0, 2, 1, 0, false, true, 0, 0, 65535, aliases);
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, questIndex, new() { 2 }, new() { 10 }, new() { 1 }, 0, true);

                    worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, 100, QuestFlags.StartQuestNow | QuestFlags.InitiallySelected | QuestFlags.StartComplete, 0, 3, 1, 0, false, true, 0, 0, 65535, aliases);
                    worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, 100, QuestFlags.StartQuestNow | QuestFlags.InitiallySelected | QuestFlags.StartComplete, 0, 7, 1, 0, false, true, 0, 0, 65535, aliases);

                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, questIndex, new() { 2 }, new() { 10 }, new() { 1 }, 0, true);

                    //Remove nuke launchpad
                    worldState.QuestManager.RemoveObject(3663207, 69769300, 52);

                    actor.UpdateComponent<PlayerPrivateQuestComponent>(item =>
                    {
                        // The range check keeps a slot that was cast negative or that lies past
                        // the array from throwing. In that case the private slot is simply left as
                        // it was.
                        if (privateSlot >= 0 && privateSlot < item.PrivateQuests.Length)
                        {
                            item.SetQuest(privateSlot, questIndex, instanceid, true, true);
                        }
                    });
                    // The entry is removed after the slot update. A later GetQuestInstance for
                    // this quest index no longer finds this run's instance.
                    actor.QuestInstances.Remove(questIndex);

                    var destructionSoundsMsg3Sec = MessageTransformer.New<PlayDistantSoundMsg>(item =>
                    {
                        item.FormID = SoundDescriptors.SoundForFalloutNukeDistantRumble;
                        item.SoundPosition = new Vector2(originalNukePoint.X, originalNukePoint.Y);
                    });
                    worldState.QueueService.Queue(actor.Session, destructionSoundsMsg3Sec);
                });
            }

            // The world-level aftermath is scheduled once per call, not once per peer. It fires
            // one second after detonation, for example at 190 seconds for a 180-second countdown.
            if (babylon is false)
            {
                worldState.TimerService.CreateTimer(globalTimer / 1000 + 10, _ =>
                {
                    // Zone activation is wrapped so that a failure is only logged. The region-boss
                    // timer and the kill timer below are still scheduled.
                    try
                    {
                        // The radiated-zone global is truncated to an unsigned integer and passed
                        // with the same 20460 radius that the weather, the kill circle and the
                        // destructible sweep use.
                        uint dunwichKillRadiusRemap = (uint)worldState.GlobalValues.GetValue(Globals.NukeZoneRadiatedGlobal);

                        worldState.NukeZones.Activate(
                            nukezone.ToVector2(), 20460f, dunwichKillRadiusRemap);
                    }
                    catch (Exception ex)
                    {
                        Logging.Write(LogLevel.Warning,
                            "EN07: NukeZones.Activate failed: {0}", ex);
                    }

                    // Fifteen seconds after activation, the coordinator is looked up under a fixed
                    // key. It is used only if it really is an RB_Master; any other quest type
                    // under that key is treated as not registered.
                    worldState.TimerService.CreateTimer(15, _ =>
                    {
                        if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(
                                5109536,
                                out Quest.Base.QuestBase rbMaster) &&
                            rbMaster is EventQuestsContainer.RB_Master rb)
                        {
                            rb.TryTrigger(session, nukezone);
                        }
                        else
                        {
                            Logging.Write(LogLevel.Warning,
                                "RB_Master: coordinator not registered; nuke at ({0:F0},{1:F0}) cannot arm a region boss.",
                                nukezone.X, nukezone.Y);
                        }
                    });

                    var nukeCircle = new Server76.Common.Common.Circle(nukezone.ToVector2(), 20460);

                    // The kill pass runs 8 seconds after activation. Peers are tested first and
                    // then all actors, each by its 2D position inside the circle, so an actor
                    // listed in both sets can be marked dead twice.
                    worldState.TimerService.CreateTimer(8, _ =>
                    {
                        foreach (var actor in worldState.ActorManager.GetPeers())
                        {
                            if (actor.ActiveActor != null &&
                                nukeCircle.PointWithinCircle(actor.ActiveActor.Position.ToVector2()))
                            {
                                actor.ActiveActor.SetDead("Death by nuke");
                            }
                        }

                        foreach (var actor in worldState.ActorManager.GetActors())
                        {
                            if (nukeCircle.PointWithinCircle(actor.Position.ToVector2()))
                            {
                                actor.SetDead("Death by nuke");
                            }
                        }

                        // The triggering session's active actor is credited for the destruction
                        // when both exist; otherwise the id passed is 0.
                        worldState.ObjectManager.DestroyDestructiblesInCircle(nukezone, WorldStateService.Appalachia, 20460, session?.ActiveActor?.EntityId ?? 0);

                        // Radiated cells are refreshed 5 seconds after the kill pass, or 13
                        // seconds after activation.
                        worldState.TimerService.CreateTimer(5, _ =>
                            worldState.NukeZones.RefreshCells());
                    });
                });
            }
        }

        /// <summary>
        /// Spawns the shared launchpad building and a per-silo center marker, both at the blast
        /// point. For a player actor, it also asks the client script to update map hazards. It
        /// dereferences session.ActiveActor without a check, so callers must pass a session whose
        /// active actor is set.
        /// </summary>
        private void EN07NukeBlastMarker(
            AccountSession session, Vector3 convertedNukeZone,
            uint nukemarker, uint markerRef)
        {
            var blastBuilding = worldState.ObjectManager.CreateAndSpawnObject(
                3663207, 69769300, 52, 1, Vector3.Zero, convertedNukeZone);
            blastBuilding.IsQuestItem = true;
            var blastCenter = worldState.ObjectManager.CreateAndSpawnObject(
                nukemarker, markerRef, 52, 1, Vector3.Zero, convertedNukeZone);
            blastCenter.IsQuestItem = true;

            var actor = session.ActiveActor;

            // AI actors get the spawned objects but no client message, because they have no client
            // to update.
            if (actor.IsAI is false)
            {
                // The remote call targets the marker form id, not the spawned object. It carries
                // one parameter: a type tag of 5 with the value true.
                var swpmarkermsg = MessageTransformer.New<ScriptRMIMsgToClient>(item =>
                {
                    item.ScriptRMIMsg = new ScriptRMIMsg
                    {
                        m_scriptName = "en07_nukeblastmarkerrefscript",
                        m_functionName = "ClientUpdateMapHazards",
                        m_entityId = nukemarker,
                        paramValues = new List<Tuple<byte, object>>
                        {
                            new Tuple<byte, object>(5, true)
                        }
                    };
                });
                worldState.QueueService.Queue(actor.Session, swpmarkermsg);
            }
        }
}
