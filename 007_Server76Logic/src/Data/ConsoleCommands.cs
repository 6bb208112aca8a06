/*
 * Implements operator console commands. Each public method carries a Command attribute with a
 * console name, a description and its parameter names. Most commands look up a player's account
 * session by name, then act through the world-state service (quests, the silo, match clocks, cell
 * loading, marker and currency resends) or through the player's active actor. Both services are
 * fetched once in the constructor and shared by every command. Commands that return a string use
 * it as the reply. Void commands stay silent, and return early when the player lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Data
{
    public partial class ConsoleCommands
    {
        public Server ServerReference { get; private set; }
        /// <summary>
        /// Resolves players by username, and in SetHacking also by player name; looked up once at
        /// construction.
        /// </summary>
        private readonly AccountService accountService;
        /// <summary>
        /// Entry point to every world subsystem used here: actors, quests, cells, inventories,
        /// queues and the match manager.
        /// </summary>
        private readonly WorldStateService worldState;
        private Thread serverThread;

        public ConsoleCommands()
        {
            accountService = Services.ServiceHost.GetService<AccountService>(true, false);
            worldState = Services.ServiceHost.GetService<WorldStateService>(true, false);
        }

        /// <summary>
        /// Looks up an actor by entity id. When none exists it logs a warning that quotes the text
        /// the operator typed rather than the id, and returns null, so callers must still check the
        /// result.
        /// </summary>
        Actor ResolveActor(uint entityId, string typed)
        {
            var a = worldState.ActorManager.GetActor(entityId);
            if (a == null)
                Logging.Write(LogLevel.Warning, "Unknown actor {0}", typed);
            return a;
        }

        [Command("wheresmykitty", "*", "Random pet spawn", "playername")]
        public void SpawnPet(string playername)
        {
            var acc = accountService.GetAccountSessionByUsername(playername);

            if(acc == null)
            {
                return;
            }

            // Uses the session's current active actor; the account lookup above is the only check
            // made.
            worldState.PetSpawner.SpawnARandomPet(acc.ActiveActor);
        }

        [Command("skipintro", "*", "Moves you to vault exit", "playername")]
        public void SkipIntro(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);

            if (acc == null)
            {
                return;
            }

            // Teleports within the current cell to a fixed position, then skips the actor's
            // dialogue chain, so the player arrives without the pending conversation.
            worldState.MoveWithinCell(acc.ActiveActor, new Vector3(-2234, 4831, 567));
            worldState.DialogueManager.SkipChain(acc.ActiveActor);
        }

        [Command("addscore", "*", "Add scoreboard S.C.O.R.E. without claiming rewards", "playername", "amount")]
        public void AddScore(string playerName, int amount)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Warning, "addscore: player '{0}' must be in a world", playerName);
                return;
            }

            // Rejecting zero and negatives keeps the uint cast below from wrapping; for example -5
            // would become 4294967291.
            if (amount <= 0)
            {
                Logging.Write(LogLevel.Warning, "addscore: amount must be positive");
                return;
            }

            worldState.ChallengeManager.AddScore(acc, (uint)amount, "addscore");
        }

        [Command("challengestats", "*", "Dumps a player's challenge tracker component slots, stat progress and completions", "playername")]
        public void ChallengeStats(string playerName)
        {
            var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (actor == null)
            {
                Logging.Write(LogLevel.Warning, "challengestats: player '{0}' not found or not active", playerName);
                return;
            }

            // The report is passed as a format argument, not as the format string, so braces
            // inside it are not read as placeholders. The leading newline starts the report on its
            // own log line.
            Logging.Write(LogLevel.Warning, "{0}", "\n" + actor.GetChallengeDebugReport());
        }

        [Command("tmm", "*", "Sets all locations to available for a given user", "playername")]
        public void ToggleAllLocations(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);

            if (acc == null)
            {
                return;
            }

            // Rebuilds the actor's marker set, then queues the resulting map-marker message to
            // that session so the client sees the change.
            acc.ActiveActor.SetWorldMarkers();
            worldState.QueueService.Queue(acc, acc.ActiveActor.GetMapMarkers());
        }

        [Command("tum", "*", "Toggle unlimited weight", "playername")]
        public void SetMaxWeight(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc == null)
            {
                return;
            }
            // Writes actor value 732 with the numeric-id overload; the arguments are passed
            // through unchanged.
            acc.ActiveActor.SetActorValue(732, 76000, false, 76000, 76000, 0, 32767);
        }

        [Command("runquest", "*", "Start any quest by form id and drive it via StoryTeller (alias-monitored)",
            "playername", "formid", "stage")]
        public string RunQuest(string playerName, string formId, string stage)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc?.ActiveActor == null) return $"No active actor for {playerName}";
            // Accepts hex with or without a 0x prefix (see TryParseFormId), so "1A2B3" and
            // "0x1A2B3" give the same form.
            if (!TryParseFormId(formId, out uint formID)) return $"Bad form id: {formId}";
            // Only forms that map to a known quest kind can be run; the kind, not the form id, is
            // what StoryTellers keys on.
            if (!worldState.StoryTellers.TryResolveQuest(formID, out var kind))
                return $"No quest enum for form 0x{formID:X8}";
            // A missing or unparsable stage, or one outside 0..65535, falls back to stage 10.
            ushort start = ushort.TryParse(stage, out var s) ? s : (ushort)10;
            var st = worldState.StoryTellers.StartQuest(acc, kind, start);
            if (st == null) return $"Failed to start {kind}";
            // Plan may be null, in which case the binding count reads 0.
            return $"Started {kind} (0x{formID:X8}) instance 0x{st.InstanceID:X8} at stage {start}; " +
                   $"VMAD bindings={st.Plan?.Bindings.Count ?? 0}, scenes={st.Scenes.Count}.";
        }

        [Command("resetquest", "*", "Clear a player's saved completion/progress for one quest so its authored start conditions can fire again", "playername", "formid")]
        public string ResetQuest(string playerName, string formId)
        {
            var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (actor == null) return $"No active actor for {playerName}";
            if (!TryParseFormId(formId, out uint formID)) return $"Bad form id: {formId}";
            if (!worldState.StoryTellers.TryResolveQuest(formID, out var kind))
                return $"No quest enum for form 0x{formID:X8}";

            // Stops any running instance first, then drops it from the StoryTellers registry, so
            // no live instance keeps advancing the quest after its records are cleared.
            worldState.StoryTellers.Get(actor.EntityId, kind)?.StopQuest();
            worldState.StoryTellers.Remove(actor.EntityId, kind);

            // Saved progress is stored as the quest kind's enum value, not as the form id, so that
            // value is what gets removed.
            uint questOrdinal = (uint)kind;
            int cleared, removedProgress;
            // One lock on the completed list guards edits to both lists. RemoveAll drops duplicate
            // entries too, so the counts can exceed 1.
            lock (actor.completedQuestIndexes)
            {
                cleared = actor.completedQuestIndexes.RemoveAll(value => value == questOrdinal);
                removedProgress = actor.inProgressQuestIndexes.RemoveAll(value => value == questOrdinal);
            }
            // Persists the cleared lists straight away, so the reset survives a disconnect.
            worldState.SaveService.SavePlayerObject(actor.GetSaveState());
            return $"Reset {kind} (0x{formID:X8}) for {playerName}: " +
                   $"removed {cleared} completion and {removedProgress} in-progress record(s).";
        }

        [Command("restartquest", "*", "Reset a player's progress for one quest AND start it again fresh (resetquest + start at its first Run-On-Start stage)", "playername", "formid")]
        public string RestartQuest(string playerName, string formId)
        {
            // Runs the full reset first; its message is the reply whenever the restart itself
            // cannot proceed.
            string resetResult = ResetQuest(playerName, formId);
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc?.ActiveActor == null || !TryParseFormId(formId, out uint formID) ||
                !worldState.StoryTellers.TryResolveQuest(formID, out var kind))
                return resetResult;

            // Picks the lowest stage flagged RunOnStart. With stages 20 and 5 flagged and 10 not,
            // it picks 5. It uses 10 when no stage is flagged (DefaultIfEmpty) or when the record
            // or its stage list is missing (the ?? after the null-conditional chain).
            ushort stage = worldState.DataService.Get<QUST>(formID)?.Stages?
                .Where(s => s.Flags.HasFlag(StageIndexFlags.RunOnStart))
                .Select(s => s.StageIndex).DefaultIfEmpty((ushort)10).Min() ?? 10;
            var st = worldState.StoryTellers.StartQuest(acc, kind, stage);
            return resetResult + (st != null ? $" Restarted at stage {stage}." : $" Could not restart {kind}.");
        }

        [Command("silotest", "*", "Missile silo test: grant entry requirements (Officer on Deck), a launch card + this week's code, clear launch cooldown, and enter the silo", "playername", "alpha|bravo|charlie")]
        public string SiloTest(string playerName, string site)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc?.ActiveActor == null) return $"No active actor for {playerName}";
            // A null site stays null through ?. and falls to the default arm; each site accepts a
            // letter, a digit and two names.
            int index = site?.ToLowerInvariant() switch
            {
                "alpha" or "sugargrove" or "0" or "a" => 0,
                "bravo" or "monongah" or "1" or "b" => 1,
                "spruceknob" or "charlie" or "2" or "c" => 2,
                _ => -1,
            };
            // Index 0..2 selects the site inside DebugPrepare; -1 only produces the usage reply.
            return index < 0 ? "site must be alpha, bravo or charlie"
                : MSiloStartup.DebugPrepare(worldState, acc.ActiveActor, index);
        }

        [Command("siloskip", "*", "Missile silo test: skip TO an area — completes every area before it (reactor|operations|storage|control), leaving that one to play; 'launch' finishes everything and moves you to the targeting computer; or 'reset' the silo", "playername", "area")]
        public string SiloSkip(string playerName, string area)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc?.ActiveActor == null) return $"No active actor for {playerName}";
            // Returns null when the silo controller is not running on this server, so the check
            // must come before any Debug call.
            var silo = MSiloStartup.For(worldState);
            if (silo == null) return "MSiloStartup is not running";
            // The keywords reset and launch are tested before the enum parse, so they never reach
            // Enum.TryParse.
            if (string.Equals(area, "reset", StringComparison.OrdinalIgnoreCase))
                return silo.DebugReset(acc.ActiveActor);
            if (string.Equals(area, "launch", StringComparison.OrdinalIgnoreCase))
                return silo.DebugSkipToLaunch(acc.ActiveActor);
            // Case-insensitive parse. Enum.TryParse also accepts a numeric string, which is then
            // passed on as an area value.
            return Enum.TryParse<MSiloPersonal.Area>(area, true, out var a)
                ? silo.DebugCompleteThrough(acc.ActiveActor, a)
                : "area must be residential, reactor, operations, storage, control, launch or reset";
        }

        [Command("queststage", "*", "Advance a running StoryTeller quest to a stage (manual playthrough/testing)",
            "playername", "formid", "stage")]
        public string QuestStage(string playerName, string formId, string stage)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc?.ActiveActor == null) return $"No active actor for {playerName}";
            if (!TryParseFormId(formId, out uint formID)) return $"Bad form id: {formId}";
            if (!worldState.StoryTellers.TryResolveQuest(formID, out var kind))
                return $"No quest enum for form 0x{formID:X8}";
            // Unlike runquest this never starts a quest; it only drives an instance already
            // registered for this actor and kind.
            var st = worldState.StoryTellers.Get(acc.ActiveActor.EntityId, kind);
            if (st == null) return $"{kind} not running for {playerName} — use runquest first";
            // The stage must parse as a ushort; there is no default here, unlike runquest.
            if (!ushort.TryParse(stage, out var s)) return $"Bad stage: {stage}";
            st.SetStage(s, true);
            // The reply names the stage the quest holds after the call (a refused stage leaves it).
            // Complete is checked before Failed, so a quest flagged as both reports "complete".
            return $"{kind} -> stage {st.CurrentStage} ({(st.Complete ? "complete" : st.Failed ? "failed" : "active")})";
        }

        [Command("playquest", "*", "Start a quest by form id and auto-walk its stages end to end (test playthrough)",
            "playername", "formid", "stage")]
        public string PlayQuest(string playerName, string formId, string stage)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc?.ActiveActor == null) return $"No active actor for {playerName}";
            if (!TryParseFormId(formId, out uint formID)) return $"Bad form id: {formId}";
            if (!worldState.StoryTellers.TryResolveQuest(formID, out var kind))
                return $"No quest enum for form 0x{formID:X8}";
            ushort start = ushort.TryParse(stage, out var s) ? s : (ushort)10;
            var st = worldState.StoryTellers.StartQuest(acc, kind, start);
            if (st == null) return $"Failed to start {kind}";
            // PlayThrough returns how many stages it walked. The reply then reports the quest's
            // final state, with Complete checked before Failed.
            int walked = st.PlayThrough(200, 2f);
            return $"{kind}: started at {start}, walked {walked} stages -> " +
                   $"{(st.Complete ? "complete" : st.Failed ? "failed" : "active")}.";
        }

        /// <summary>
        /// HexNumber does not accept a 0x prefix, so every case-insensitive 0x is removed first.
        /// "0x0001A2B3" becomes "0001A2B3", which is 0x1A2B3. Decimal-looking input is read as hex,
        /// so "100" is 0x100. Null becomes an empty string, which fails to parse.
        /// </summary>
        static bool TryParseFormId(string s, out uint v) =>
            uint.TryParse((s ?? "").Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out v);

        [Command("server.motd", "*", "Get MOTD")]
        public string GetMOTD()
        {
            // Player count, world type, comma-joined usernames of connected peers, then the
            // configured message, separated by CRLF.
            return $"Players: {worldState.ActorManager.PeerCount}\r\nGameMode: {worldState.WorldType}" +
                $"\r\nPlayers: {string.Join(",", worldState.ActorManager.GetPeers().Select(item => item.AccountInfo.Username))}" +
                $"\r\n{Settings.Instance.ServerMessageOfTheDay}";
        }

        [Command("server.stresstest", "*", "Starts stres test")]
        public string StressTest()
        {
            Logging.Write(LogLevel.Warning, "Starting stress test - loading -15 to +15 cells");

            // Both loops run -15 through 14, so 30 x 30 = 900 cells are loaded synchronously
            // before the reply is returned.
            for (int i = -15; i < 15; i++)
            {
                for (int ii = -15; ii < 15; ii++)
                {
                    worldState.CellManager.LoadCell(false, WorldStateService.Appalachia, new CellGrid(i, ii));
                }
            }

            return "Stress test started";
        }

        [Command("server.testcellload", "*", "Load 52*9 cells (52 players x 3x3 radius) to test server perf/memory")]
        public string TestCellLoad()
        {
            const int players = 52;
            const int radius = 1;
            const int spacing = 4;
            // ceil(sqrt(52)) = 8 columns and (52 + 7) / 8 = 7 rows lay the simulated players out
            // on an 8 x 7 grid.
            int gridSize = (int)Math.Ceiling(Math.Sqrt(players));
            int rows = (players + gridSize - 1) / gridSize;
            int loaded = 0;
            for (int i = 0; i < players; i++)
            {
                // Centers the grid on the origin. Column 0..7 maps to -16..12, and row 0..6 maps
                // to -12..12 (for example i = 51 gives (-4, 12)). Spacing 4 with radius 1 leaves a
                // one-cell gap between blocks, so the 3 x 3 blocks never overlap.
                int px = (i % gridSize - gridSize / 2) * spacing;
                int pz = (i / gridSize - rows / 2) * spacing;
                for (int dx = -radius; dx <= radius; dx++)
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        worldState.CellManager.RequestStream(new CellGrid(px + dx, pz + dz));
                        // Counts requests, not distinct loads: 52 x 9 = 468, regardless of whether
                        // the loader skips resident cells.
                        loaded++;
                    }
            }
            Logging.Write(LogLevel.Warning, "server.testcellload: queued {0} cells across {1} simulated players to the background stream loader", loaded, players);
            return $"Test cell load: queued {players} players x {(radius * 2 + 1) * (radius * 2 + 1)} cells = {loaded} cells to the background stream loader (already-resident/queued cells are skipped).";
        }

        [Command("server.cellage", "*", "Get cell ages")]
        public string GetCellAge()
        {
            // One line per entry from the simulator's last-touched list, joined with CRLF.
            return "Cell Age:\r\n" + string.Join("\r\n", worldState.WorldSim.GetLastTouchedList());
        }

        [Command("nobodylikesme", "*", "Beware the scorn of the many", "playername")]
        public string GoBananas(string player)
        {
            var acc = accountService.GetAccountSessionByUsername(player);
            if (acc == null)
                return "nope - no player.";

            // The named player only gates the command. Every actor with AI, anywhere in the world
            // state, becomes aggressive and free to roam.
            var actorList = worldState.ActorManager.GetActors().Where(item => item.AI != null);
            foreach (var actor in actorList)
            {
                actor.AI.SetAggression(true);
                actor.AI.SetCanRoam(true);
            }

            return "Have fun!";
        }
        
        [Command("server.setmotd", "*", "Set MOTD", "MOTD")]
        public void SetMOTD(string motd)
        {
            Settings.Instance.ServerMessageOfTheDay = motd;
            // Writes the new message to the settings singleton and saves it, so it persists beyond
            // this run.
            Settings.SaveSettings(false);
        }

        [Command("server.playerinfo", "*", "Gives info on a player", "playername")]
        public void GetPlayerInfo(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc == null)
            {
                return;
            }

            Logging.Write(LogLevel.Warning, "User info for {0}", playerName);
            if (acc.ActiveActor != null)
            {
                Logging.Write(LogLevel.Warning, $"Actor info:");
                // Dumps the actor through the generic object-to-string helper; output can be
                // large.
                Logging.Write(LogLevel.Warning, ObjectToString.ToString(acc.ActiveActor));
            }
            else
            {
                Logging.Write(LogLevel.Warning, $"No active actor");
            }
        }

        [Command("server.social.force", "*", "Force-send current Social_Data_Sync roster to all clients")]
        public string ForceSocialDataToAll()
        {
            var lobby = Services.ServiceHost.GetService<LobbyService>(true, false);
            if (lobby == null)
                return "Lobby service unavailable";

            // One message is built once and queued to every eligible peer.
            var msg = lobby.GetSocialData();
            if (msg == null)
                return "No social data message built";

            int sent = 0;
            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                // Skips peers without an active actor or already marked disconnected; sent counts
                // only queued peers.
                if (peer?.ActiveActor == null || peer.IsDisconnected) continue;
                // Both per-peer social tracking sets are emptied before the full roster is queued,
                // so tracking restarts from this send.
                peer.SentSocialEntries.Clear();
                peer.PendingSocialEntries.Clear();
                worldState.QueueService.Queue(peer, msg);
                sent++;
            }

            Logging.Write(LogLevel.Warning, "Forced Social_Data_Sync roster to {0} clients.", sent);
            return $"Forced Social_Data_Sync roster to {sent} clients.";
        }

        [Command("server.currency.dump", "*", "Print each player's currency map next to the one in their PlayerCore component")]
        public string DumpCurrencies()
        {
            var lines = new List<string>();
            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                var actor = peer?.ActiveActor;
                if (actor == null) continue;

                // Compares the inventory currency container with the map held in the PlayerCore
                // component; a missing component prints an empty map instead of skipping the
                // actor.
                var container = worldState.Inventories.GetCurrencies(actor.EntityId, true);
                var core = actor.GetComponent<Data.Snapshots.Components.PlayerCoreSnapshotComponent>()?.OwnedCurrency
                    ?? new Dictionary<uint, uint>();

                // Keys are printed in hex and amounts in decimal, two lines per actor.
                lines.Add($"{actor.EntityId:X8} container: " + string.Join(", ", container.Select(c => $"{c.Key:X}={c.Value}")));
                lines.Add($"{actor.EntityId:X8} playercore: " + string.Join(", ", core.Select(c => $"{c.Key:X}={c.Value}")));
            }

            var text = string.Join(Environment.NewLine, lines);
            Logging.Write(LogLevel.Warning, "{0}", text);
            return text;
        }

        [Command("server.currency.notify", "*", "Resend every player the retail login currency sync (starting balances, silent)")]
        public string NotifyCurrencies()
        {
            int sent = 0;
            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                if (peer?.ActiveActor != null)
                    sent += worldState.Inventories.SendCurrencySync(peer.ActiveActor);
            }
            return $"Sent {sent} currency notifications.";
        }

        [Command("server.playercore.force", "*", "Force-send every player's PlayerCoreSnapshotComponent to every client")]
        public string ForcePlayerCoreToAll()
        {
            int peers = 0, sent = 0;
            foreach (var peer in worldState.ActorManager.GetPeers())
            {
                if (peer?.ActiveActor == null || peer.IsDisconnected) continue;
                peers++;
                // Refresh every actor's PlayerCore block (currency etc.) across the whole roster.
                foreach (var actor in worldState.ActorManager.GetActors())
                {
                    // Only actors with a session that are not disabled are sent. Work is peers x
                    // actors; for example 3 peers and 4 such actors queue 12 updates.
                    if (actor?.Session == null || actor.Disabled) continue;
                    var core = actor.GetComponent<Data.Snapshots.Components.PlayerCoreSnapshotComponent>();
                    if (core == null) continue;
                    // Clears the peer's stored base for this actor's PlayerCore component before
                    // queueing it.
                    peer.ClearBaseOf(actor.EntityId, ComponentType.PlayerCore);
                    worldState.QueueService.Queue(peer, core, null, false);
                    sent++;
                }
            }
            Logging.Write(LogLevel.Warning, "Forced PlayerCoreSnapshotComponent {0} times to {1} clients.", sent, peers);
            return $"Forced {sent} PlayerCoreSnapshotComponent updates to {peers} clients.";
        }

        [Command("notinchargen", "*", "Flag character as not being in chargen anymore")]
        public void SkipCharGen(string charName)
        {
            var acc = accountService.GetAccountSessionByUsername(charName);
            if (acc == null)
            {
                return;
            }

            // Only flips the flag on the server-side actor; nothing is queued to the client here.
            acc.ActiveActor.IsInCharGen = false;
        }

        [Command("nw.skip", "*", "Skips head on the timer in NW stage")]
        public void SkipTimeInNW()
        {
            // Outside this world type the command does nothing; the match clock is set to 30.
            if (worldState.WorldType == WorldTypes.BabylonProject)
                worldState.BabylonManager.Match.ForceClockTo(30);
        }

        [Command("nw.end", "*", "Ends the running NW match now: the named player's side wins (default: first surviving side), then the normal end/exit countdown runs",
            "playername")]
        public string EndNWMatch(string playerName = null)
        {
            if (worldState.WorldType != WorldTypes.BabylonProject || worldState.BabylonManager?.Match == null)
                return "Not a Nuclear Winter server.";

            // Stays null when no name is given, leaving the winner choice to ForceEndMatch.
            Server76.Logic.World.Classes.Actor winner = null;
            if (!string.IsNullOrWhiteSpace(playerName))
            {
                winner = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
                if (winner == null)
                    return $"No player named '{playerName}'.";
            }

            return worldState.BabylonManager.Match.ForceEndMatch(winner);
        }

        [Command("nw.zax", "*", "Nuke test: spawns the throwaway NPC ZAX off the map and has him launch a briefcase nuke through the normal targeting path. It lands <distance> units from the player toward the safe zone (default: just outside the blast circle so you can walk in; 0 = on the player)", "playername", "distance")]
        public string ZaxNuke(string playerName, float distance = -1f)
        {
            if (worldState.WorldType != WorldTypes.BabylonProject || worldState.BabylonManager?.Match == null)
                return "Not a Nuclear Winter server.";
            var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (actor == null)
                return $"No player named '{playerName}'.";
            // The distance passes through unchanged, so the default -1 reaches LaunchTestNuke as
            // is.
            return worldState.BabylonManager.Match.LaunchTestNuke(actor, distance);
        }

        [Command("nw.extend", "*", "Adds 5 minutes to the timer until the next NW stage")]
        public void ExtendTimeInNW()
        {
            // Adds 300 to the match clock, the five minutes named in the description; other world
            // types ignore the command.
            if (worldState.WorldType == WorldTypes.BabylonProject)
                worldState.BabylonManager.Match.ExtendClockBy(300);
        }

        [Command("nw.set.state", "*", "Set staging state for NW stage", "playername", "stage #")]
        public void ChangeState(string playerName, uint state = 0)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc == null)
            {
                return;
            }
            // The player lookup only gates the command. The staging component's current elapsed
            // time is passed back, so only the state changes.
            var sc = worldState.BabylonManager.objectContainer.GetComponent<Data.Snapshots.Components.QuickPlayStagingAreaComponent>();
            worldState.BabylonManager.UpdateStaging(state, sc.elapsedTimeMS, true);
        }

        [Command("togglemarkers", "*", "Sets all markers to available for a given user", "playername", "value")]
        public void ToggleMarkers(string playerName, int flagValue)
        { 
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc == null)
            {
                return;
            }

            // Overwrites every existing marker with the same flag value, then queues the full
            // marker message to the session.
            foreach (uint key in acc.ActiveActor.MapMarkers.Keys)
            {
                acc.ActiveActor.MapMarkers[key] = (MapMarkerFlags)flagValue;
            }

            worldState.QueueService.Queue(acc, acc.ActiveActor.GetMapMarkers());
        }

        [Command("jp", "*", "Adds jetpack", "playername")]
        public void jetpaaack(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);

            if (acc == null)
            {
                return;
            }

            // Both calls differ only in the effect form id; each applies an instant effect to the
            // player, sourced from the player.
            worldState.EffectsManager.AddInstantEffect(acc.ActiveActor, acc.ActiveActor.EntityId, 0x12772C, uint.MaxValue, CastingSource.ACTIVE_MAGIC_EFFECT, 0, 00);
            worldState.EffectsManager.AddInstantEffect(acc.ActiveActor, acc.ActiveActor.EntityId, 0x5CFCAF, uint.MaxValue, CastingSource.ACTIVE_MAGIC_EFFECT, 0, 00);
        }

        [Command("setav", "*", "Set AV value", "playername", "editorid", "value")]
        public void SetAV(string playerName, string editorid, float value)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc == null)
            {
                return;
            }

            // Editor-id overload of SetActorValue; the trailing arguments are zero here, unlike
            // the numeric-id calls above.
            acc.ActiveActor.SetActorValue(editorid, value, false, 0, 0, 0, 0);
        }

        [Command("sethacking", "*", "Equip Hacker cards for tier 0-3 and synchronize the client", "username", "value")]
        public string SetHacking(string username, float value)
        {
            // Requires a finite whole number from 0 to 3. 2 is accepted; 2.5, -1, 4 and NaN are
            // refused before any lookup.
            if (!float.IsFinite(value) || value < 0f || value > 3f || value != MathF.Truncate(value))
                return "Hacking tier must be a whole number from 0 to 3.";
            // Falls back to a lookup by player name when no session matches the username.
            var account = accountService.GetAccountSessionByUsername(username)
                ?? accountService.GetAccountByPlayername(username);
            if (account?.ActiveActor == null)
                return $"No active actor for {username}";
            return worldState.perkCardHandler.SetHackingTier(account, (int)value);
        }

        [Command("setlockpick", "*", "Set a player's lockpicking tier (0=none,1=Advanced,2=Expert,3=Master)", "username", "value")]
        public string SetLockpick(string username, float value)
        {
            var acc = accountService.GetAccountSessionByUsername(username);
            if (acc?.ActiveActor == null) return $"No active actor for {username}";
            // The value is written as given, with no range check here, unlike sethacking.
            acc.ActiveActor.SetActorValue(0x0032CB37, value, false, 0f, 0f, 0f, 0);
            return $"Lockpicking tier of {username} set to {value}";
        }
    }
}
