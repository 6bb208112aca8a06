/*
 * Runs one Babylon match from setup to teardown. InitMatch builds the map and keyword lists and
 * must run before Tick, because Tick reads State first. Tick then gathers players each frame,
 * records deaths and kill credit for players and AI, and ticks the hazards. It also checks for a
 * winner and drives the stage machine. TryFinishWinningTeam hands out results, sets ShutdownTime
 * and starts two chained timers: ReturnPlayersToMainMenu disconnects everyone, then
 * DisposeEndedWorld stops or resets the world. forcedWinner and replacementRequested are shared
 * across these steps.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ModSupport;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Babylon
{
    public partial class BabylonMatch
    {
        /// <summary>
        /// Replaces any earlier State with a fresh one and keeps worldState for the other methods.
        /// Then it fills the map pool, drops maps without a keyword and registers the first two
        /// maps with the BabylonManager.
        /// </summary>
        public void InitMatch(WorldStateService worldState)
        {
            this.worldState = worldState;
            State = new BabylonState();

            if (ModMapsAvailable())
            {
                State.BabylonMaps = new List<uint>(BabylonConstants.ModMapPool);
            }
            else
            {
                State.BabylonMaps = new List<uint>
                {
                    BabylonConstants.Babylon_Morgantown,
                    BabylonConstants.Babylon_Flatwoods
                };
            }
            State.BabylonMapKeywords = new List<uint>();
            // Walks backwards so RemoveAt leaves unvisited indices valid, and Insert(0) keeps
            // keywords in map order. Example: maps [A,B,C] where B has no keyword gives maps [A,C]
            // and keywords [kA,kC].
            for (int i = State.BabylonMaps.Count - 1; i >= 0; i--)
            {
                uint keywordIndex = ResolveMapKeywordIndex(State.BabylonMaps[i]);
                if (keywordIndex == 0)
                {
                    State.BabylonMaps.RemoveAt(i); // no resolvable map-name keyword -> drop the map
                }
                else
                {
                    State.BabylonMapKeywords.Insert(0, keywordIndex);
                }
            }

            // Runs only after filtering, so it sees just the maps whose keyword resolved.
            // InitBabylonObject then reads the map0/map1 fields and their keywords.
            SetupMaps();

            worldState.BabylonManager.InitBabylonObject(BabylonConstants.BabylonID, uint.MaxValue, State.map0, State.map0Keyword,
                State.map1, State.map1Keyword);
            // Publishes empty counts and allLoaded false until the first Tick with players
            // replaces them.
            UpdateBabylonComponents(0, 0, 0, false);
        }

        // Mod maps are offered only while Mods is on and the NWMapExtension mod is enabled on the server;
        // otherwise only the base-game maps are used.
        private bool ModMapsAvailable()
        {
            if (!Common.Settings.Instance.Mods)
                return false;
            // The "== true" makes a null Mods service count as unavailable instead of throwing.
            bool available = worldState.Mods?.GetServerEnabledMods().Any(m =>
                string.Equals(m.ModName, "NWMapExtension", StringComparison.OrdinalIgnoreCase)) == true;
            if (!available)
                Logging.Write(LogLevel.Error, "Babylon: Mods is on but the {0} mod is not enabled for Nuclear Winter - offering base-game maps only (the clients would lack the spawn-map textures).", "NWMapExtension");
            return available;
        }

        // Resolves a map's name keyword through its registered EditorID; 0 when no EditorID is registered
        // or the keyword is missing from the load order.
        private uint ResolveMapKeywordIndex(uint mapId)
        {
            if (!BabylonConstants.MapNameKeywordEditorIds.TryGetValue(mapId, out var editorId))
            {
                Logging.Write(LogLevel.Error, "Babylon map {0:X8} has no map-name keyword EditorID registered", mapId);
                return 0;
            }
            // A zero raw form ID skips the index lookup and yields 0, the same not-found value
            // InitMatch uses to drop the map.
            uint rawFormId = worldState.ESM.GetRawFormIdByEditorId(editorId, "KYWD");
            uint index = rawFormId != 0 ? worldState.DataService.GetKYWDIndex(rawFormId) : 0;
            if (index == 0)
                Logging.Write(LogLevel.Error, "Babylon map {0:X8}: keyword '{1}' not found in the ESM load order", mapId, editorId);
            else
                Logging.Write(LogLevel.Debug, "Babylon map {0:X8}: keyword '{1}' (0x{2:X8}) -> wire index {3}", mapId, editorId, rawFormId, index);
            return index;
        }

        public void Tick(float deltaSeconds)
        {
            // A disabled lobby or a missing world or actor manager makes the whole tick a no-op,
            // timers included.
            if (!State.lobbyEnabled || worldState == null || worldState.ActorManager == null)
                return;

            // ShutdownTime stays at uint.MaxValue until a match ends. After that only the clock
            // advances, with no eliminations, hazards or stages.
            if (State.ShutdownTime != uint.MaxValue)
            {
                // Match over and the exit countdown is running: keep the clock updated until the teardown runs.
                State.elapsedtime += TimeSpan.FromSeconds(deltaSeconds);
                worldState.BabylonManager.UpdateClock((uint)State.elapsedtime.TotalMilliseconds, false, worldState.Timestamp);
                return;
            }

            State.lastNotification += deltaSeconds;

            // Counts only connected human players who are in Babylon and have been sent the
            // Nuclear Winter defaults. Later code relies on ActiveActor being non-null here.
            State.peers = worldState.ActorManager.GetPeers()
                .Where(item =>
                {
                    if (item.IsDisconnected)
                        return false;
                    var actor = item.ActiveActor;
                    return actor != null && actor.IsInBabylon && actor.NWDefaultsSent && !actor.IsAI;
                })
                .ToList();

            // With no qualifying players, nothing below runs: AI deaths, hazards, winner check and
            // timer all wait.
            if (State.peers.Count == 0)
                return;

            // peers is still all-players at this point
            State.alivePeers = State.peers.Where(item => item.ActiveActor.IsInBabylonAlive).ToList();

            // Record every combatant's side while the round runs.
            if (State.roundstarted)
            {
                // TryAdd keeps the first side seen per entity, so a later team change never
                // rewrites the record. The 15-second end check counts distinct sides from this
                // record.
                foreach (Actor combatant in State.peers.Select(peer => peer.ActiveActor).Concat(State.aliveAIPlayers))
                {
                    if (combatant != null)
                        State.MatchSides.TryAdd(combatant.EntityId, BabylonSide.For(combatant.EntityId, combatant.TeamId));
                }
            }

            // AI combatants get the same treatment as players: kill credit, loot drop, elimination record.
            foreach (var actor in State.aliveAIPlayers.Where(a => a != null && a.IsDead))
            {
                // This must run before the RemoveAll below. Each dead AI is credited exactly once,
                // because it leaves the list on the same tick.
                actor.AI?.Babylon?.RememberDeath();
                DropEliminatedPlayerLoot(actor);
                State.Eliminators[actor.EntityId] = actor.KilledBy;
                State.EliminatedAt[actor.EntityId] = worldState.Timestamp;
                CreditBabylonKill(actor.EntityId, actor.KilledBy);
            }

            State.aliveAIPlayers.RemoveAll(a => a == null || a.IsDead || a.Disabled || a.FlaggedForRemoval);

            // Peers minus alive peers. With 10 peers and 7 alive this passes 3.
            uint alivePlayers = (uint)(State.peers.Count - State.alivePeers.Count);
            // True only when every peer is visible and throttled at high speed. A single slow
            // client keeps it false.
            bool allLoaded = State.peers.All(item =>
                item.ActiveActor.TransportState == ClientStates.EstablishingVisibilityPlayerActor &&
                item.ThrottleSpeed == ThrottleType.HighSpeed);
            // The total and alive counts both include the AI; the third count covers players only.
            UpdateBabylonComponents((uint)(State.peers.Count + State.aliveAIPlayers.Count), (uint)(State.alivePeers.Count + State.aliveAIPlayers.Count), alivePlayers, allLoaded);

            bool logging = false;

            // Throttles the debug line to about once every five seconds. The same flag tells
            // HandleGameStages whether to log.
            if (State.lastNotification > 5)
            {
                Logging.Write(LogLevel.Debug,
                    "Ticking {0} players for Babylon - elapsed time {1}, timer paused {2} servertimeMS {3} stage {4} timer left {5}, all loaded: {6}",
                    State.PlayerCount, (uint)State.elapsedtime.TotalSeconds, State.timerpaused, worldState.Timestamp,
                    State.stagestate, (uint)State.timer.TotalSeconds,
                    allLoaded);
                State.lastNotification = 0;
                logging = true;
            }

            // players still needed to start the match
            worldState.BabylonManager.UpdatePlayersWaiting((int)(Common.Settings.Instance.NWMinPlayers - State.PlayerCount));

            foreach (var item in State.peers)
            {
                if (item.IsDisconnected)
                    continue;
                var actor = item.ActiveActor;
                if (actor.Disabled)
                    continue;

                var component = actor.GetComponent<ActorCoreSnapshotComponent>();
                actor.BabylonUpdateServerTime(worldState.Timestamp);

                // IsBabylonRoundEndedForPlayer is set inside this block, so each death is
                // processed on one tick only.
                if (component.ActorLifeState == ActorLifeState.Dead && !actor.IsBabylonRoundEndedForPlayer)
                {
                    DropEliminatedPlayerLoot(actor);
                    // Captured before KilledBy is reset to uint.MaxValue below, because the
                    // eliminator record and the account lookup still need it.
                    uint killer = actor.KilledBy;
                    State.Eliminators[actor.EntityId] = killer;
                    State.EliminatedAt[actor.EntityId] = worldState.Timestamp;
                    actor.BabylonStats.SecondsAlive = (uint)State.elapsedtime.TotalSeconds;
                    // uint.MaxValue means no killer, so the kill feed lists the player as their
                    // own eliminator.
                    if (actor.KilledBy != uint.MaxValue)
                    {
                        KillFeed(actor.EntityId, actor.KilledBy);
                        if (worldState.ActorManager.TryGetPeerActor(actor.KilledBy, out var actorKilled))
                        {
                            actorKilled.UpdateComponent<QuickPlayBabylonDataComponent>(item =>
                            {
                                item.serverTimeMS = worldState.Timestamp;
                                item.PlayerKills++;
                            });
                        }

                        actor.KilledBy = uint.MaxValue;
                    }
                    else
                    {
                        KillFeed(actor.EntityId, actor.EntityId);
                    }

                    PlayBabylonPlayerDeadDialog(item);

                    // When the killer is not a peer, the raw ID passes through. With no killer
                    // that is uint.MaxValue.
                    ulong killerAccount = worldState.ActorManager.TryGetPeer(killer, out var killerPeer)
                        ? worldState.LobbyService.GameAccountIdFor(killerPeer)
                        : killer; // NPC killers have no account - the NPC entity ID shows as-is
                    Logging.Write(LogLevel.Debug, "Actor {0} has died, ending match for player.", actor.EntityId.ToHex());
                    // These flags are set before the teammate check, so SurvivingActors no longer
                    // counts the dying player as their own teammate.
                    actor.IsInBabylonDead = true;
                    actor.IsInBabylonAlive = false;
                    actor.IsBabylonRoundEndedForPlayer = true;
                    // Results come now only while a teammate lives. Otherwise TryFinishWinningTeam
                    // awards them once the whole side is out.
                    if (State.roundstarted && SurvivingActors().Any(mate => SideOf(mate) == SideOf(actor)))
                    {
                        // Teammates are still in: this player gets their results now.
                        worldState.QueueService.Queue(item, CreateResults(item), null);
                    }
                    // End reason 2 carries the killer's account; the win path uses 5.
                    SendEndReason(item, 2u, killerAccount);
                }

                // flagged as Dead
                if (component.ActorLifeState == ActorLifeState.Dead &&
                    actor.IsInBabylonDead)
                {
                    // Runs every tick for dead players, not only on the tick of death.
                    UpdateSpectator(actor, 0);
                }
            }

            // Hazards tick before the winner check, so the check sees this tick's state of the
            // survivors.
            TickNukeZones(deltaSeconds);
            TickStormHazard(deltaSeconds);
            TickExtraCrispy(deltaSeconds);

            // Winner check after the eliminations above: a forced winner, a wiped lobby, or a single side
            // left alive end the match.
            if (TryFinishWinningTeam())
                return; // the stage machine below no longer runs this match
            HandleLateJoiners();
            HandleGameStages(deltaSeconds, logging);
            if (State.stagestate > 0u)
            {
                // Stages 3 and 4 wait for the timer to equal exactly zero, so the last fraction is
                // clamped. Timer 0.8s with delta 0.1: (int)0.8 - 0.1 < 0, so it is zeroed. Timer
                // 1.9s with delta 0.5 drops to 1.4s.
                if (State.timer.TotalMilliseconds >= 1)
                {
                    if ((int)State.timer.TotalSeconds - deltaSeconds < 0) // so close!
                    {
                        State.timer = TimeSpan.Zero;
                        return;
                    }
                    State.timer -= TimeSpan.FromSeconds(deltaSeconds);
                }
            }
        }

        // Everyone still combat-capable: alive, enabled players plus the alive AI.
        private IEnumerable<Actor> SurvivingActors()
        {
            // The player filter re-checks alive, dead and disabled flags. The AI list is taken as
            // is, since Tick has already pruned it.
            return State.alivePeers.Select(peer => peer.ActiveActor)
                .Where(actor => actor.IsInBabylonAlive && !actor.IsDead && !actor.Disabled)
                .Concat(State.aliveAIPlayers);
        }

        /// <summary>
        /// Ends the live match on the next tick with the given winner. With no winner given, the first
        /// survivor wins, or else the first entrant.
        /// </summary>
        public string ForceEndMatch(Actor winner = null)
        {
            // Returns a status string for the caller instead of throwing. Only a running, unpaused
            // round that is not already ending can be forced.
            if (!State.roundstarted || State.timerpaused)
                return "No Nuclear Winter round is running.";
            if (State.ShutdownTime != uint.MaxValue)
                return "The match is already ending.";
            // Falls back to the first survivor, then to the first entrant, even one who is dead.
            winner ??= SurvivingActors().FirstOrDefault()
                ?? State.peers.Select(peer => peer.ActiveActor).FirstOrDefault();
            if (winner == null)
                return "No entrant to declare the winner.";
            // Only recorded here; the next TryFinishWinningTeam call consumes it.
            forcedWinner = winner;
            return $"Ending the match next tick; winner {winner.Name} ({winner.EntityId.ToHex()}).";
        }

        /// <summary>
        /// Ends the match once a single side is left alive (or a winner was forced), or with a stalemate
        /// when nobody survives. Eliminated players of losing sides get their team-loss report and results;
        /// the winning side gets the victory dialog and results, and everyone else sees the winner announced.
        /// Starts the exit countdown that returns everyone to the main menu.
        /// </summary>
        private bool TryFinishWinningTeam()
        {
            // Never runs before the round starts, while paused, or once an end has been scheduled,
            // so an end is triggered only once.
            if (!State.roundstarted || State.timerpaused || State.ShutdownTime != uint.MaxValue)
                return false;

            var survivors = SurvivingActors().ToList();
            var survivingSides = survivors.Select(SideOf).ToHashSet();
            var forced = forcedWinner;
            // Cleared right after reading, so a forced winner applies to a single evaluation.
            forcedWinner = null;
            if (forced != null)
                survivingSides = new HashSet<BabylonSide> { SideOf(forced) };
            foreach (var item in State.peers)
            {
                var actor = item.ActiveActor;
                // With a forced winner, every player outside the forced side is treated as out,
                // even if alive. ResultsAwarded skips anyone already paid out.
                if ((actor.IsInBabylonDead || forced != null) && !actor.BabylonStats.ResultsAwarded && !survivingSides.Contains(SideOf(actor)))
                {
                    // Their side is out: ranked behind every side still alive.
                    actor.UpdateComponent<QuickPlayPrivateBabylonDataComponent>(item =>
                    {
                        // Ranked just behind every remaining side. With 3 sides alive, a player of
                        // a side that is out gets rank 4.
                        item.TeamRank = (uint)(survivingSides.Count + 1);
                    });
                    worldState.QueueService.Queue(item, MessageTransformer.New<BabylonTeamLossMsg>(), null);
                    AwardResults(item);
                }
            }
            // Unless forced, the end is held back while NWDisableEndMatch is set, or within 15
            // seconds when fewer than two sides have ever been recorded. Loss reports above have
            // already gone out either way.
            if (forced == null && (Common.Settings.Instance.NWDisableEndMatch ||
                (State.elapsedtime.TotalSeconds < 15 &&
                 State.MatchSides.Values.Distinct().Take(2).Count() < 2)))
            {
                return false;
            }

            // When no single side is found, the branches below decide: no survivors means a
            // stalemate, and several sides mean the match continues.
            if (BabylonSide.TryGetWinner(survivingSides, out var winningSide))
            {
                // Winning side: announcement, victory dialog and results for its players.
                var peers = State.peers.Where(peer => SideOf(peer.ActiveActor) == winningSide).ToList();
                var losingPeers = State.peers.Where(peer => SideOf(peer.ActiveActor) != winningSide).ToList();
                QuickplayAnnounce(FormIndexLists.MessagesForms.Babylon, FormIndexLists.SoundDescriptors.SPEECH_OPS_AirSupport_General_RemarkFriendlyUnitDestroyed, peers);
                foreach (var winner in peers)
                {
                    PlayBabylonPlayerWinDialog(winner);
                    // The winning side is rank one.
                    var peerActor = winner.ActiveActor;
                    peerActor.UpdateComponent<QuickPlayPrivateBabylonDataComponent>(item =>
                    {
                        item.TeamRank = 1;
                    });
                    SendEndReason(winner, 5u, 0);
                    AwardResults(winner);
                    peerActor.IsBabylonRoundEndedForPlayer = true;
                }

                // The winner announcement for everyone else: the forced winner, else the first surviving
                // winner, else any player of the winning side.
                var portraitParty = forced ?? survivors.FirstOrDefault(actor => SideOf(actor) == winningSide)
                    ?? peers.Select(peer => peer.ActiveActor).FirstOrDefault(actor => SideOf(actor) == winningSide);
                if (portraitParty != null)
                {
                    BabylonEndMatchForPlayerMsg announcement = CreateEndReason(portraitParty, 5u, 0);
                    Logging.Write(LogLevel.Debug,
                        "Match complete: winner {0} (game account {1:X16}) announced to {2} other player(s)",
                        portraitParty.EntityId.ToHex(), announcement.PlayerAccountId, losingPeers.Count);
                    // Goes to every connected player outside the winning side.
                    foreach (var peer in worldState.ActorManager.GetPeers())
                    {
                        if (peer.IsDisconnected)
                            continue;
                        var actor = peer.ActiveActor;
                        if (actor != null && !actor.IsAI && !peers.Contains(peer))
                            worldState.QueueService.Queue(peer, announcement, null);
                    }
                }

                // the losers only wait out the exit countdown
                foreach (var loser in losingPeers)
                    loser.ActiveActor.IsBabylonRoundEndedForPlayer = true;
            }
            else if (survivingSides.Count == 0)
            {
                // Every last squad wiped at once: the stalemate banner instead of a victory.
                foreach (var item in State.peers)
                    worldState.QueueService.Queue(item, MessageTransformer.New<BabylonStalemateMsg>(), null);
            }
            else
            {
                // Survivors of more than one side: the match goes on.
                return false;
            }

            List<AccountSession> connectedPlayers = State.peers.Where(peer => !peer.IsDisconnected).ToList();
            // Stored in elapsed-clock milliseconds. Because it no longer equals uint.MaxValue,
            // later ticks take the clock-only path.
            State.ShutdownTime = (uint)State.elapsedtime.TotalMilliseconds + (ShutdownCountdownSeconds * 1000);

            // Publish the final counts and the shutdown time.
            worldState.BabylonManager.UpdateFacade(
                (uint)State.MatchSides.Count, (uint)survivors.Count, (uint)connectedPlayers.Count, State.ShutdownTime);

            // Tell every connected player the quest is exiting, so the client shows the exit countdown.
            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                if (peer.IsDisconnected)
                    continue;
                var actor = peer.ActiveActor;
                if (actor == null || actor.IsAI)
                    continue;
                worldState.QueueService.Queue(peer, MessageTransformer.New<QuickplayWaitForQuestToExitMsg>(msg =>
                {
                    msg.QuestInstanceId = worldState.BabylonManager.EntityId;
                    // Reason 2 is sent with the quest instance ID of the BabylonManager.
                    msg.QuickplayShutdownReason = 2;
                }), null);
            }

            Logging.Write(LogLevel.Info, "Nuclear Winter match over: exit countdown {0}s for {1} player(s).",
                ShutdownCountdownSeconds, connectedPlayers.Count);

            // Without a Server service this stays false, and DisposeEndedWorld then resets the
            // world for reuse.
            replacementRequested = ServiceHost.GetService<Server>(createIfMissing: false)?.RetireWorldForReplacement() ?? false;
            Logging.Write(replacementRequested ? LogLevel.Info : LogLevel.Error,
                replacementRequested ? "Nuclear Winter world retired from matchmaking; replacement world requested." : "No replacement Nuclear Winter world could be started; this world will reset for the next match.");

            // Back to the main menu once the exit countdown has run
            worldState.TimerService.CreateTimer(20, _ => ReturnPlayersToMainMenu(), false, false, false);

            return true;
        }

        private void ReturnPlayersToMainMenu()
        {
            // Connected players get the main-menu handoff regardless of their transport state.
            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                if (peer.IsDisconnected)
                    continue;
                var actor = peer.ActiveActor;
                if (actor == null || actor.IsAI) // AI have no connection to close
                    continue;

                Logging.Write(LogLevel.Debug, "Exit countdown over; returning {0} to the main menu.", peer.ActiveActor.EntityId.ToHex());
                // The close notice is sent before Disconnect, so the client receives it while
                // still connected.
                peer.SendConnectionClosed(11, 3);
                peer.Disconnect(false, "logout");
            }

            // Tear the world down shortly after the players have left.
            worldState.TimerService.CreateTimer(3, _ => DisposeEndedWorld(), false, false, false);
        }

        private void DisposeEndedWorld()
        {
            var server = ServiceHost.GetService<Server>(createIfMissing: false);
            // Stopping the process applies only to a supervised node that was replaced. All other
            // cases reset the world state.
            if (replacementRequested && server != null && server.IsSupervisedNode)
            {
                Logging.Write(LogLevel.Info, "Nuclear Winter match shutdown complete; stopping this replaced world.");
                server.RequestStop();
                return;
            }

            CleanupAndResetBabylon();
            // Replaced but unsupervised: the world is reset but its lobby is not re-enabled.
            if (replacementRequested)
            {
                // Standalone test servers cannot be restarted by the supervisor. Removing this world
                // from the public lobby is still the safest matchmaking behaviour.
                Logging.Write(LogLevel.Info, "Nuclear Winter match shutdown complete; this world stays out of matchmaking (replaced).");
                return;
            }

            Logging.Write(LogLevel.Info, "Nuclear Winter match shutdown complete; world reset for the next match.");
            // Reopens the lobby so this same world hosts the next match.
            EnableBabylonLobby();
        }

        private void HandleGameStages(float deltaSeconds, bool logging)
        {
            // Stage 0 moves to 1 as soon as any player becomes visible; later stages ignore this.
            var hasPlayers = State.peers.Any(item => item.ActiveActor.TransportState == ClientStates.EstablishingVisibilityPlayerActor);
            if (State.stagestate == 0u && hasPlayers)
            {
                State.stagestate = 1u;
            }

            switch (State.stagestate)
            {
                case 1:
                    CheckEnoughPlayers();
                    break;

                case 2:
                    HandleMapSelection();
                    break;

                case 3:
                    // Stage 3 acts only when the countdown in Tick has hit exactly zero.
                    if (State.timer == TimeSpan.Zero)
                        AwaitingSpawnPositionSelection();
                    break;

                case 4:
                    if (State.timer == TimeSpan.Zero)
                    {
                        // The clock stays off during transfer until stage 6 turns it back on.
                        State.sendclock = false;
                        SendPlayersToWorld();
                        Stage(5u);
                    }
                    break;

                case 5:
                    // Every peer must have loaded its exterior cell in Appalachia at high speed.
                    // One straggler holds the start.
                    State.PlayersInArena = State.peers.All(item =>
                        item.ActiveActor.LoadingScreenWaitState == LoadingScreenWaitStates.ExteriorCellLoaded &&
                        item.ActiveActor.TransportState == ClientStates.EstablishingVisibilityPlayerActor &&
                        item.ThrottleSpeed == ThrottleType.HighSpeed &&
                        item.ActiveActor.LocationId == WorldStateService.Appalachia);
                    if (State.PlayersInArena)
                        Stage(6u);
                    break;

                case 6:
                    State.timerpaused = false;
                    State.roundstarted = true;
                    State.sendclock = true;
                    // The safe-time window of the current storm circle starts the in-round
                    // countdown.
                    State.timer = TimeSpan.FromMilliseconds(BabylonConstants.stormCircles[State.CircleID].SafeTime);
                    foreach (var item in State.alivePeers)
                        ApplyStealth(item.ActiveActor);
                    PlayBabylonMatchStartDialog();
                    Stage(7u);
                    break;

                case 7:
                    HandleInGame(true);

                    // The match clock advances only in stage 7 and in the shutdown branch of Tick,
                    // so lobby time never counts toward SecondsAlive.
                    State.elapsedtime += TimeSpan.FromSeconds(deltaSeconds);
                    break;
            }
        }

        private void Stage(uint stage)
        {
            // Every transition goes through here, so each stage change is logged with its old and
            // new value.
            Logging.Write(LogLevel.Debug, "Setting NW Stage from {0} -> {1}", State.stagestate, stage);
            State.stagestate = stage;
        }

    }
}
