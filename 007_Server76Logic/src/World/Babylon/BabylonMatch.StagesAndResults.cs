/*
 * Drives one match from lobby to results: it checks the player minimum, runs the map vote and
 * spawn-picker countdown, places players, spawns loot and runs the storm contraction loop. Each
 * stage handler reads the countdown in State.timer and sets one-shot flags such as announce30 or
 * stormstartmsg on State, so that each announcement fires once even though the handlers run again
 * and again. CalculateCircles writes the storm circle centers into BabylonConstants.stormCircles,
 * and HandleInGame and MoveEnemiesToWithinTheStorm then read them by State.CircleID. At the end,
 * SendEndReason and AwardResults build the messages each player receives, and AwardResults guards
 * against a second award. CleanupAndResetBabylon replaces State entirely so that the next match
 * starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.World.Babylon;

public partial class BabylonMatch
{
    /// <summary>
    /// Runs each in-game tick. The low-player-count dialogs and the storm state machine run here.
    /// The storm first sets up a contraction from circle CircleID to CircleID+1. It then counts
    /// down the safe time, announces the move, counts down the constrict time and starts over, so
    /// CircleID points at the target circle once setup is done.
    /// </summary>
    private void HandleInGame(bool logging = false)
    {
        WaveSpawner(State.elapsedtime);
        // The else-if chains the two dialogs. If the count drops from 12 to 2 in one tick, this
        // tick plays the 10-player dialog and the next tick plays the 2-player dialog.
        if (State.PlayerCount <= 10 && !State.played10dialog && !Settings.Instance.NWDisable10orLess)
        {
            QuickplayAnnounce(MessagesForms.Babylontime4minutesremaining007, SoundDescriptors.UiListsNotificationWarningPause02L, State.peers);
            PlayBabylonFinal10Dialog();
            State.played10dialog = true;
            // Waits 15 seconds, then checks again that the round is still running and that no
            // shutdown time has been set. Only then does it spawn the beast at a random living,
            // enabled actor in Appalachia. If no actor qualifies, contestant is null and nothing
            // spawns.
            worldState.TimerService.CreateTimer(15.0, delegate
            {
                if (State.roundstarted && State.ShutdownTime == uint.MaxValue)
                {
                    var contestant = TypeHelpers.Random(SurvivingActors().Where(delegate(Actor actor)
                    {
                        if (actor != null && !actor.IsDead && !actor.Disabled && !actor.IsInBabylonDead && !actor.FlaggedForRemoval)
                        {
                            return actor.LocationId == WorldStateService.Appalachia;
                        }
                        return false;
                    }));
                    if (contestant != null)
                    {
                        Vector3 position = contestant.Position;
                        Logging.Write(LogLevel.Debug, "Spawning Extra Crispy Scorchbeast at contestant {0} position {1}", TypeHelpers.ToHex(contestant.EntityId), position);
                        State.ExtraCrispy = worldState.Spawners.SpawnAnExtraCrispyScorchbeast(contestant, position);
                    }
                }
            });
        }
        else if (State.PlayerCount <= 2 && !State.played2dialog && !Settings.Instance.NWDisable2orLess)
        {
            QuickplayAnnounce(MessagesForms.Babylontime1minuteremaining007, SoundDescriptors.UiListsNotificationWarningPause02, State.peers);
            PlayBabylonFinal2Dialog();
            State.played2dialog = true;
        }
        // While the storm simulation is active, the whole storm state machine is paused, and so is
        // the stage-7 damage check below.
        if (worldState.BabylonManager.StormSim.Active)
        {
            return;
        }
        // Once the last circle index is reached and no new contraction is pending, only zone
        // damage is applied and the storm no longer moves.
        if (!State.StormNextPosSet && State.CircleID >= BabylonConstants.stormCircles.Count - 1)
        {
            CheckStormzoneDamage(logging);
            return;
        }
        if (!State.StormNextPosSet)
        {
            BabylonState state = State;
            TimeSpan elapsedtime = State.elapsedtime;
            // SafeTime and ConstrictTime are in milliseconds and are added to the elapsed match
            // time. For example, elapsed 300 s and SafeTime 60000 give start 360000; a
            // ConstrictTime of 30000 then gives stop 390000.
            state.StormContractStart = (uint)(elapsedtime.TotalSeconds * 1000.0) + BabylonConstants.stormCircles[State.CircleID].SafeTime;
            State.StormContractStop = State.StormContractStart + BabylonConstants.stormCircles[State.CircleID].ConstrictTime;
            State.StormNextPosSet = true;
            Logging.Write(LogLevel.Debug, "Set Circle {2}. Radius {0}, Pos: {1}", BabylonConstants.stormCircles[State.CircleID + 1].Radius, BabylonConstants.stormCircles[State.CircleID + 1].Center, BabylonConstants.stormCircles[State.CircleID].CircleId);
            Vector2 center = BabylonConstants.stormCircles[State.CircleID].Center;
            // The circle with CircleId 1 takes its center from the world circle, not from the
            // table.
            if (BabylonConstants.stormCircles[State.CircleID].CircleId == 1)
            {
                center = State.WorldCircle.Center;
            }
            worldState.BabylonManager.UpdateStormZone(BabylonConstants.stormCircles[State.CircleID].Radius, new Vector3(center, 12857.02f), new Vector3(BabylonConstants.stormCircles[State.CircleID + 1].Center, 12857.02f), BabylonConstants.stormCircles[State.CircleID + 1].Radius, State.StormContractStart, forceConstriction: true, State.StormContractStop, true);
            // Runs before CircleID++, so enemies are herded into the circle the storm is
            // contracting from.
            MoveEnemiesToWithinTheStorm();
            State.timer = TimeSpan.FromMilliseconds(BabylonConstants.stormCircles[State.CircleID].SafeTime);
            // After this increment, CircleID indexes the target circle. That is why the
            // start-of-move branch below reads ConstrictTime at CircleID - 1.
            State.CircleID++;
            return;
        }
        // The cast truncates, so a timer of 0.9 s counts as 0 and falls into the first case.
        switch ((int)State.timer.TotalSeconds)
        {
        case <= 0:
            Logging.Write(LogLevel.Debug, "Storm timer hit 0");
            // At the end of a move, NextPosSet is cleared so the next tick sets up the following
            // circle. At the end of a safe period, the move begins and the timer becomes that
            // contraction's constrict time.
            if (State.StormMoving && !State.stormstopmsg)
            {
                QuickplayAnnounce(MessagesForms.RefugeOutposttrialsendeventmsg, SoundDescriptors.UiListsNotificationWarningPause02, State.peers);
                State.StormMoving = false;
                State.StormNextPosSet = false;
                State.stormstopmsg = true;
                State.stormstartmsg = false;
                State.timer = TimeSpan.FromMilliseconds(BabylonConstants.stormCircles[State.CircleID].SafeTime);
                Logging.Write(LogLevel.Debug, "Set new safe time {0}", State.timer);
            }
            else if (!State.stormstartmsg)
            {
                QuickplayAnnounce(MessagesForms.Babylonstormzonechanging5seconds, SoundDescriptors.List4, State.peers);
                State.stormstartmsg = true;
                State.stormstopmsg = false;
                State.StormMoving = true;
                State.timer = TimeSpan.FromMilliseconds(BabylonConstants.stormCircles[State.CircleID - 1].ConstrictTime);
            }
            break;
        // In the last minute before the timer runs out, each alive player gets a safe or in-storm
        // dialog. The result depends on whether the player's 2D position lies inside the target
        // circle. The flag makes this run once.
        case < 60:
        {
            if (State.playStormzoneDialog60Sec)
            {
                break;
            }
            foreach (AccountSession alivePeer in State.alivePeers)
            {
                // While the storm is moving, every player is skipped, but the flag below is still
                // set, so the dialog is not retried.
                if (State.StormMoving)
                {
                    continue;
                }
                Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.ActorMotionComponent motion = alivePeer.ActiveActor.GetComponent<RemoteServerActorMotionComponent>().MotionComponent;
                if (BabylonConstants.stormCircles[State.CircleID].PointWithinCircle(alivePeer.ActiveActor.Position.ToVector2()))
                {
                    if (logging)
                    {
                        Logging.Write(LogLevel.Debug, "SAFE: Actor {0} position {1}, checking storm circle radius {2}, circle center {3}", TypeHelpers.ToHex(alivePeer.ActiveActor.EntityId), motion.CellSpace, BabylonConstants.stormCircles[State.CircleID].Radius, BabylonConstants.stormCircles[State.CircleID].Center);
                    }
                    PlayBabylonSafeFromStormDialog(alivePeer);
                }
                else
                {
                    if (logging)
                    {
                        Logging.Write(LogLevel.Debug, "NOT SAFE: Actor {0} position {1}, checking storm circle radius {2}, circle center {3}", TypeHelpers.ToHex(alivePeer.ActiveActor.EntityId), motion.CellSpace, BabylonConstants.stormCircles[State.CircleID].Radius, BabylonConstants.stormCircles[State.CircleID].Center);
                    }
                    PlayBabylonInStormZoneDialog(alivePeer);
                }
            }
            State.playStormzoneDialog60Sec = true;
            break;
        }
        }
        // The stage-7 damage check runs on every tick that passes all the storm branches above.
        if (State.stagestate == 7)
        {
            CheckStormzoneDamage(logging);
        }
    }

    /// <summary>
    /// Returns the circle at the current index. Once a contraction is set up, that is the target
    /// circle, not the one being left.
    /// </summary>
    public StormCircle GetCircle()
    {
        return BabylonConstants.stormCircles[State.CircleID];
    }

    /// <summary>
    /// Sends each enabled, living, non-session AI actor in Appalachia toward a random
    /// height-corrected point inside the circle. This applies only to actors outside the circle
    /// whose walk goal, if they have one, also lies outside it.
    /// </summary>
    private void MoveEnemiesToWithinTheStorm()
    {
        StormCircle circle = BabylonConstants.stormCircles[State.CircleID];
        foreach (Actor actor in worldState.ActorManager.GetActors())
        {
            if (actor.IsSessionBound)
            {
                continue;
            }
            Actor enemy = actor;
            // Actors already heading to a goal inside the circle are left alone, so their current
            // path is not reset.
            if (enemy.AI != null && !enemy.AI.Disabled && !enemy.IsDead && enemy.LocationId == WorldStateService.Appalachia && !circle.PointWithinCircle(enemy.Position.ToVector2()) && (!enemy.AI.Walker.HasGoal || !circle.PointWithinCircle(enemy.AI.Walker.GoalPosition.ToVector2())))
            {
                enemy.AI.Walker.StopWalking();
                Vector3 point = worldState.WorldSim.SetHeight(circle.RandomPositionWithin().ToVector3(), enemy.LocationId);
                enemy.AI.WalkTo(point);
            }
        }
    }

    /// <summary>
    /// Ends spawn selection: it moves to stage 4 with a 5-second timer and places human peers
    /// first, then AI players.
    /// </summary>
    private void AwaitingSpawnPositionSelection()
    {
        Logging.Write(LogLevel.Debug, " Stage 3, less than 1 sec remaining - setting stage 4 ");
        Stage(4u);
        State.timer = TimeSpan.FromSeconds(5.0);
        ProcessPlayerSpawns(State.peers);
        ProcessAIPlayerSpawns(State.aliveAIPlayers);
    }

    /// <summary>
    /// Runs the map-vote countdown. The switch takes the first matching bucket, so as the timer
    /// falls, the 60, 30, 15 and 10 second actions and the under-2-second action each fire once
    /// through their flags.
    /// </summary>
    private void HandleMapSelection()
    {
        // TotalMinutes is truncated. At 1:45 it gives 1 and the timer is untouched; at 2:00 or
        // more a full lobby cuts the timer to 60 seconds.
        if (State.PlayerCount == 52 && (uint)State.timer.TotalMinutes > 1u)
        {
            Logging.Write(LogLevel.Debug, " Dropping timer to 1 min due to max players reached ");
            State.timer = TimeSpan.FromSeconds(60.0);
        }
        switch ((uint)State.timer.TotalSeconds)
        {
        // Below 2 seconds, the spawn map is shown and stage 3 starts with a 30-second picker
        // timer.
        case < 2u:
            if (!State.showspawnmap)
            {
                Logging.Write(LogLevel.Debug, " Spawn map ");
                worldState.QueueAll(MessageTransformer.New<MessageBoxNetworkDisplayHelpMessageOnClient>(delegate(MessageBoxNetworkDisplayHelpMessageOnClient item)
                {
                    item.sEventName = "babylon_spawnmap";
                    item.MessageFormID = 4138075u;
                    item.uiDurationInSeconds = 10;
                    item.uiIntervalInSeconds = 30;
                    item.uiMaxTimesShown = 1;
                    item.iRelativePriority = 0;
                    item.sContextMenu = "";
                }));
                Logging.Write(LogLevel.Debug, " Setting stage 3 ");
                Stage(3u);
                State.timer = TimeSpan.FromSeconds(30.0);
                State.showspawnmap = true;
            }
            break;
        case < 10u:
            if (!State.announcespawn)
            {
                Logging.Write(LogLevel.Debug, " 10 - 30 sec warning ");
                QuickplayAnnounce(MessagesForms.Babylonbeginautomovemessage, SoundDescriptors.SscQpRecapFinal, State.peers);
                State.announcespawn = true;
            }
            break;
        case < 15u:
            if (!State.announcemap)
            {
                Logging.Write(LogLevel.Debug, " 15 map select - activity space update send/initial storm send ");
                // The map with more votes wins. A tie picks one of the two at random and plays the
                // vote-failed dialog instead of the vote dialog.
                if (State.map0votes > State.map1votes)
                {
                    State.SelectedMap = State.map0;
                    PlayBabylonVoteDialog();
                }
                else if (State.map0votes == State.map1votes)
                {
                    List<uint> source = new List<uint> { State.map0, State.map1 };
                    int max = MersenneRandom.Random(0, source.Count);
                    State.SelectedMap = source[max];
                    PlayBabylonVoteFailedDialog();
                }
                else
                {
                    State.SelectedMap = State.map1;
                    PlayBabylonVoteDialog();
                }
                // CalculateCircles runs after the map is chosen. Its first center comes from
                // State.WorldCircle.
                SendInitialStormZone();
                worldState.BabylonManager.UpdateActivitySpace(State.SelectedMap);
                State.announcemap = true;
                CalculateCircles();
            }
            break;
        case < 30u:
            if (!State.announce30)
            {
                Logging.Write(LogLevel.Debug, " 30 sec announcement ");
                QuickplayAnnounce(MessagesForms.Babylon30timeremainingmessagemap, SoundDescriptors.SscQpRecapFinal, State.peers);
                PlayBabylonTimeToVoteDialog();
                State.announce30 = true;
            }
            break;
        case < 60u:
            if (!State.announce60)
            {
                Logging.Write(LogLevel.Debug, " 60 sec announcement ");
                QuickplayAnnounce(MessagesForms.Babylonminplayerreachedmessage, SoundDescriptors.SscQpRecapFinal, State.peers);
                State.announce60 = true;
                // With AI enabled, the lobby is topped up to 20. For example, 12 players add 8 AI
                // players. The returned list replaces aliveAIPlayers.
                if (Settings.Instance.BabylonAI && State.PlayerCount < 20)
                {
                    BabylonAIPlayer babylonAIPlayer = new BabylonAIPlayer();
                    babylonAIPlayer.Init();
                    State.aliveAIPlayers = babylonAIPlayer.SpawnBabylonAIPlayers((int)(20 - State.PlayerCount), this);
                }
            }
            break;
        }
    }

    /// <summary>
    /// Chains the circle centers. Circle 0 takes the world circle center, and each later center is
    /// a random point chosen by the previous circle from its own radius, center and the next
    /// circle's radius.
    /// </summary>
    private void CalculateCircles()
    {
        Logging.Write(LogLevel.Debug, "Setting up circles..");
        BabylonConstants.stormCircles[0].Center = State.WorldCircle.Center;
        for (int i = 0; i < BabylonConstants.stormCircles.Count - 1; i++)
        {
            BabylonConstants.stormCircles[i + 1].Center = BabylonConstants.stormCircles[i].GetRandomCenterPointInCircle(BabylonConstants.stormCircles[i].Radius, BabylonConstants.stormCircles[i].Center, BabylonConstants.stormCircles[i + 1].Radius);
            Logging.Write(LogLevel.Debug, "Circle {0} has center {1} with radius {2}", i + 1, BabylonConstants.stormCircles[i + 1].Center, BabylonConstants.stormCircles[i + 1].Radius);
        }
    }

    /// <summary>
    /// Moves to stage 2 with a 2-minute (120000 ms) timer once NWMinPlayers is reached. If the
    /// timer runs down to 2 seconds without enough players, it only resets the 2-minute timer and
    /// stays in stage 1.
    /// </summary>
    private void CheckEnoughPlayers()
    {
        if (State.PlayerCount >= Settings.Instance.NWMinPlayers)
        {
            Logging.Write(LogLevel.Debug, " Switching stage to 2 - min players detected ");
            Stage(2u);
            State.timer = TimeSpan.FromMilliseconds(120000.0);
            Logging.Write(LogLevel.Debug, "Timer set to {0}", State.timer);
        }
        else if (State.timer.TotalSeconds <= 2.0 && State.PlayerCount < Settings.Instance.NWMinPlayers)
        {
            Logging.Write(LogLevel.Debug, " Restarting stage 1 - min players not detected ");
            State.timer = TimeSpan.FromMilliseconds(120000.0);
            Logging.Write(LogLevel.Debug, "Timer set to {0}", State.timer);
        }
    }

    /// <summary>
    /// Two maps use the fixed per-category calculators. Each calculator is wrapped in its own try,
    /// so a failing category is logged and the rest still spawn. Every other map uses the
    /// fixed-count dynamic spawns below.
    /// </summary>
    private void SpawnLoot()
    {
        worldState.WorkshopNetManager?.EnsureBabylonWorkshop(State.SelectedMap);
        if (State.SelectedMap == BabylonConstants.Babylon_Morgantown || State.SelectedMap == BabylonConstants.Babylon_Flatwoods)
        {
            Logging.Write(LogLevel.Debug, "Spawning MAP items");
            try
            {
                CalculateSmallCrates();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Error during CalculateSmallCrates  Error: {0}", ex);
            }
            try
            {
                CalculateMediumCrates();
            }
            catch (Exception ex2)
            {
                Logging.Write(LogLevel.Error, "Error during CalculateMediumCrates  Error: {0}", ex2);
            }
            try
            {
                CalculateLargeCrates();
            }
            catch (Exception ex3)
            {
                Logging.Write(LogLevel.Error, "Error during CalculateLargeCrates  Error: {0}", ex3);
            }
            try
            {
                CalculateBobbleheads();
            }
            catch (Exception ex4)
            {
                Logging.Write(LogLevel.Error, "Error during CalculateBobbleheads  Error: {0}", ex4);
            }
            try
            {
                CalculateMagazines();
            }
            catch (Exception ex5)
            {
                Logging.Write(LogLevel.Error, "Error during CalculateMagazines  Error: {0}", ex5);
            }
            try
            {
                CalculateBriefcases();
            }
            catch (Exception ex6)
            {
                Logging.Write(LogLevel.Error, "Error during CalculateBriefcases  Error: {0}", ex6);
            }
            try
            {
                // The return here and in the catch keeps these two maps from also getting the
                // dynamic spawns.
                CalculatePowerArmorFrames();
                return;
            }
            catch (Exception ex7)
            {
                Logging.Write(LogLevel.Error, "Error during CalculatePowerArmorFrames  Error: {0}", ex7);
                return;
            }
        }
        Logging.Write(LogLevel.Debug, "Spawning Dynamic MAP items");
        // Each loop calls DynamicLootSpawn once per item, so the counts are the numbers of objects
        // of each form requested.
        for (int i = 0; i < 250; i++)
        {
            DynamicLootSpawn(3948055u, WorldSpaceSignature.CONT);
        }
        for (int j = 0; j < 150; j++)
        {
            DynamicLootSpawn(3948820u, WorldSpaceSignature.CONT);
        }
        for (int k = 0; k < 75; k++)
        {
            DynamicLootSpawn(3948821u, WorldSpaceSignature.CONT);
        }
        for (int l = 0; l < 2; l++)
        {
            DynamicLootSpawn(Briefcase, WorldSpaceSignature.MISC, usesScripts: false);
        }
        for (int m = 0; m < 10; m++)
        {
            DynamicLootSpawn(5463143u, WorldSpaceSignature.FURN, usesScripts: false);
        }
    }

    /// <summary>
    /// Sets up a session for the lobby. It marks the actor as in the match, gives it fresh stats,
    /// applies saved overseer progress and resets the match data components to their defaults.
    /// </summary>
    public void JoinBabylonLobby(AccountSession session)
    {
        Actor activeActor = session.ActiveActor;
        // Returns early if the actor is already in the match, so repeat joins do not wipe its
        // stats or components.
        if (activeActor.IsInBabylon)
        {
            return;
        }
        activeActor.IsNuclearWinter = true;
        activeActor.IsInBabylon = true;
        activeActor.BabylonStats = new BabylonMatchStats();
        OverseerProgression.Progress babylonProgress = OverseerProgression.Get(session.AccountInfo.Id, session.PlayerSession.Id);
        OverseerProgression.Apply(session, babylonProgress);

        worldState.QuestManager.CreateSimpleObject(worldState.PoolService.GetFreeID(PoolTypes.ITEM), 2118880u, 2118880u, 1f, Vector3.Zero, Vector3.Zero, BabylonConstants.BabylonLocation, 1, 5732441u, 5732683u);
        RefreshVault51Access(session);

        worldState.QuestManager.CreateSimpleObject(worldState.PoolService.GetFreeID(PoolTypes.ENTITY), 531941u, 531941u, 1f, new Vector3(0f, 0f, -300f), new Vector3(990.4227f, -349.76526f, 2876.6487f), BabylonConstants.BabylonLocation, 1);
        PlayBabylonEntryDialog(session);
        Logging.Write(LogLevel.Debug, "Babylon - Sending default values for entity {0}", TypeHelpers.ToHex(activeActor.EntityId));
        activeActor.IsInBabylonAlive = true;
        // These writes pass dontFlagUpdate: true. The actor is then marked by NWDefaultsSent.
        activeActor.UpdateComponent<QuickPlayBabylonDataComponent>(delegate(QuickPlayBabylonDataComponent item)
        {
            item.PlayerKills = 0u;
            item.PlayerDowns = 0u;
            item.NonEliteAIKills = 0u;
            item.EliteAIKills = 0u;
            item.Viewers = 0u;
            item.OverseerRank = (uint)session.PlayerSession.OverseerRank;
            item.PreMatchLevel = 2u;
            item.MaxBleedoutTimeMS = 0f;
            item.MaxBleedoutHealth = 0f;
            item.ReviverId = uint.MaxValue;
            item.BleedoutCachedDuration = 0f;
            item.serverTimeMS = worldState.Timestamp;
        }, dontFlagUpdate: true);
        activeActor.UpdateComponent<QuickPlayPrivateBabylonDataComponent>(delegate(QuickPlayPrivateBabylonDataComponent item)
        {
            item.TeamRank = 0u;
        }, dontFlagUpdate: true);
        activeActor.UpdateComponent<QuickPlaySpectatorComponent>(delegate(QuickPlaySpectatorComponent item)
        {
            item.SpectatorData_Target = uint.MaxValue;
            item.SpectatorData_CanCycleTarget = false;
            item.PlayerData = new PlayerViewData
            {
                TimeStamp = uint.MaxValue,
                Pitch = 0f,
                Yaw = 0f,
                EyeLevel = 0f,
                Owner = uint.MaxValue
            };
        }, dontFlagUpdate: true);
        activeActor.NWDefaultsSent = true;
    }

    /// <summary>
    /// Clears hazards and objects before replacing State. InitBabylonObject then reads map0 and
    /// map1 from the new, fresh state.
    /// </summary>
    private void CleanupAndResetBabylon()
    {
        ClearNukeZones();
        ClearStormHazard();
        worldState.ObjectManager.PurgeAll();
        State = new BabylonState();
        worldState.BabylonManager.InitBabylonObject(BabylonConstants.BabylonID, uint.MaxValue, State.map0, State.map0Keyword, State.map1, State.map1Keyword);
        UpdateBabylonComponents(0, 0, 0, false);
    }

    public void EnableBabylonLobby()
    {
        State.StormMoving = false;
        State.lobbyEnabled = true;
    }

    /// <summary>
    /// Uses the forced test maps only when mod maps are available, both settings resolve and the
    /// two resolved maps differ. Otherwise it draws two maps at random from State's lists.
    /// </summary>
    private void SetupMaps()
    {
        if (ModMapsAvailable() && TryResolveForcedMap(Settings.Instance.NWForcedMap0, out var map0, out var kw0)
            && TryResolveForcedMap(Settings.Instance.NWForcedMap1, out var map1, out var kw1) && map0 != map1)
        {
            State.map0 = map0;
            State.map0Keyword = kw0;
            State.map1 = map1;
            State.map1Keyword = kw1;
            Logging.Write(LogLevel.Debug, "Babylon forced test maps: {0:X8} (kw {1}) / {2:X8} (kw {3})",
                map0, kw0, map1, kw1);
            return;
        }

        int map0Index = MersenneRandom.Random(0, State.BabylonMaps.Count);
        State.map0 = State.BabylonMaps[map0Index];
        State.map0Keyword = State.BabylonMapKeywords[map0Index];
        // Removing the first pick from both parallel lists before the second draw keeps map1 from
        // drawing the same entry.
        State.BabylonMaps.Remove(State.BabylonMaps[map0Index]);
        State.BabylonMapKeywords.Remove(State.BabylonMapKeywords[map0Index]);
        int map1Index = MersenneRandom.Random(0, State.BabylonMaps.Count);
        State.map1 = State.BabylonMaps[map1Index];
        State.map1Keyword = State.BabylonMapKeywords[map1Index];
    }

    /// <summary>
    /// The setting is a 1-based index into ModMapPool, so 0, negative or too-large values mean not
    /// forced. For example, setting 2 gives ModMapPool[1]. A keyword that resolves to 0 also counts
    /// as failure.
    /// </summary>
    private bool TryResolveForcedMap(int settingIndex, out uint mapId, out uint keyword)
    {
        mapId = 0u;
        keyword = 0u;
        if (settingIndex <= 0 || settingIndex > BabylonConstants.ModMapPool.Count)
        {
            return false;
        }
        mapId = BabylonConstants.ModMapPool[settingIndex - 1];
        keyword = ResolveMapKeywordIndex(mapId);
        return keyword != 0u;
    }

    /// <summary>
    /// Multiplies the game-setting float by count and clamps the result at zero before the cast.
    /// For example, 1.5 × 4 gives 6, and -2 × 3 gives 0.
    /// </summary>
    private uint Score(string setting, float fallback, uint count)
    {
        return (uint)Math.Max(0f, worldState.DataService.GetGameSettingFloat(setting, fallback) * count);
    }

    /// <summary>
    /// Prefers the side recorded in MatchSides and otherwise derives a side from the entity and
    /// team ids.
    /// </summary>
    internal BabylonSide SideOf(Actor actor)
    {
        return State.MatchSides.TryGetValue(actor.EntityId, out BabylonSide side)
            ? side
            : BabylonSide.For(actor.EntityId, actor.TeamId);
    }

    private void SendEndReason(AccountSession peer, uint reason, ulong killedby = 0uL)
    {
        Actor activeActor = peer.ActiveActor;
        BabylonSide side = SideOf(activeActor);
        // A match counts as a team game only when the player's side is a team and more than one
        // recorded entry shares it.
        bool teamGame = side.IsTeam && State.MatchSides.Values.Count((BabylonSide member) => member == side) > 1;
        var msg = CreateEndReason(worldState.LobbyService, peer, reason, killedby, teamGame);
        Logging.Write(LogLevel.Debug, "Ending match for actor {0}, reason {1}, game account {2:X16}", TypeHelpers.ToHex(activeActor.EntityId), reason, msg.PlayerAccountId);
        // Reason 5 goes only to this peer's queue; every other reason is broadcast to all.
        if (reason == 5)
        {
            worldState.QueueService.Queue(peer, msg);
        }
        else
        {
            worldState.QueueAll(msg);
        }
    }

    private BabylonEndMatchForPlayerMsg CreateEndReason(Actor actor, uint reason, ulong killerAccountId)
    {
        BabylonSide side = SideOf(actor);
        bool teamGame = side.IsTeam && State.MatchSides.Values.Count((BabylonSide member) => member == side) > 1;
        return MessageTransformer.New<BabylonEndMatchForPlayerMsg>(delegate(BabylonEndMatchForPlayerMsg item)
        {
            item.PlayerAccountId = worldState.LobbyService.GameAccountIdFor(actor);
            item.KillerAccountId = killerAccountId;
            item.EndMatchReason = reason;
            item.TeamGame = teamGame;
        });
    }

    internal static BabylonEndMatchForPlayerMsg CreateEndReason(LobbyService lobby, AccountSession peer, uint reason, ulong killerAccountId, bool teamGame)
    {
        return MessageTransformer.New<BabylonEndMatchForPlayerMsg>(delegate(BabylonEndMatchForPlayerMsg item)
        {
            item.PlayerAccountId = lobby.GameAccountIdFor(peer);
            item.KillerAccountId = killerAccountId;
            item.EndMatchReason = reason;
            item.TeamGame = teamGame;
        });
    }

    /// <summary>
    /// ResultsAwarded is set before awarding, so later calls do nothing. AI actors still get the
    /// results message but skip overseer XP and the save.
    /// </summary>
    private void AwardResults(AccountSession peer)
    {
        Actor actor = peer.ActiveActor;
        if (!actor.BabylonStats.ResultsAwarded)
        {
            // Built before Award runs, so the initial XP and rank in the message are the values
            // from before this match's award.
            var msg = CreateResults(peer);
            actor.BabylonStats.ResultsAwarded = true;
            if (!actor.IsAI)
            {
                OverseerProgression.Award(peer, msg.OverseerGainedXp,
                    worldState.DataService.GetGameSettingFloat("fBabylonXPBase", 1000f),
                    worldState.DataService.GetGameSettingFloat("fBabylonXPGrowth", 0.04f));
                worldState.SaveService.SaveBabylonState(peer);
            }
            worldState.QueueService.Queue(peer, msg);
        }
    }

    private QuickplayPlayerEndMatchResults CreateResults(AccountSession peer)
    {
        Actor actor = peer.ActiveActor;
        OverseerProgression.Progress initialProgress = OverseerProgression.Get(peer.AccountInfo.Id, peer.PlayerSession.Id);
        float xpBase = worldState.DataService.GetGameSettingFloat("fBabylonXPBase", 1000f);
        float xpGrowth = worldState.DataService.GetGameSettingFloat("fBabylonXPGrowth", 0.04f);
        var babylonData = actor.GetComponent<QuickPlayBabylonDataComponent>();
        var babylonPrivate = actor.GetComponent<QuickPlayPrivateBabylonDataComponent>();
        return MessageTransformer.New<QuickplayPlayerEndMatchResults>(delegate(QuickplayPlayerEndMatchResults item)
        {
            item.SecondsAlive = actor.BabylonStats.SecondsAlive;
            item.PlayerKills = babylonData.PlayerKills;
            item.PlayerDowns = babylonData.PlayerDowns;
            item.EliteAIKills = babylonData.EliteAIKills;
            item.NormalAIKills = babylonData.NonEliteAIKills;
            item.OverseerIntialXp = (uint)initialProgress.Experience;
            item.OverseerInitialRank = (uint)initialProgress.Rank;
            // The place a player ends on is the rank the private match data carries.
            item.MatchPlace = babylonPrivate.TeamRank;
        });
    }

    /// <summary>
    /// A player with a picker entry spawns at the chosen point, and one without an entry spawns at
    /// a random point in the world circle. An entry whose value is null gets no SetSpawn call here.
    /// </summary>
    private void ProcessPlayerSpawns(List<AccountSession> peers)
    {
        foreach (AccountSession peer in peers)
        {
            if (State.spawnPickerLocations.ContainsKey(peer.ActiveActor.EntityId))
            {
                SpawnPickerLocation spawnPickerLocation = State.spawnPickerLocations[peer.ActiveActor.EntityId];
                if (spawnPickerLocation != null)
                {
                    worldState.BabylonManager.SetSpawn(peer.ActiveActor, spawnPickerLocation.Point);
                }
                continue;
            }
            Vector2 point = State.WorldCircle.RandomPositionWithinNormalized();
            worldState.BabylonManager.SetSpawn(peer.ActiveActor, point);
        }
    }
}
