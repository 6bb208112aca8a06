/*
 * Provides operator console commands that drive the vault raid event controllers, plus a few
 * server and data utilities. Each raid command looks up the running controller in the quest
 * manager's active event quests by its Quests key, calls one action or Force method on it, and
 * builds the reply from that method's bool result or from Status(). Commands that name a player
 * first resolve the name to an account session, and usually to its active actor, through
 * accountService, and check arguments before the controller sees them. Start commands go through
 * the story manager's forced event start instead of a running controller. The remaining commands
 * set the world hour, broadcast a shutdown warning to clients, or write actor, form and Papyrus
 * data to the log.
 */
using Server76.Logic.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.QuestsContainer;
using Newtonsoft.Json;
using Server76.Common.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Server76.Logic.Data
{
    public partial class ConsoleCommands
    {
        [Command("v94.close", "*", "Force V94 closed for testing")]
        public string CloseV94()
        {
            // The entry is pattern-matched as V94, so a missing quest and an entry of another type
            // get the same "not running" reply; each V94, V94_1 and V94_2 command repeats this
            // guard inline rather than using a helper like RunningV96.
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_EVENTMANAGER_QUEST, out var v94) ||
                v94 is not V94 controller) return "V94 is not running.";

            // Nothing from ForceClose is checked, and the reply is fixed text that does not read
            // Status() back.
            controller.ForceClose();
            return "V94 closed.";
        }

        [Command("v94.rotation", "*", "Return V94 to the retail weekly Tuesday rotation (undoes v94.open/v94.close)")]
        public string RotationV94()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_EVENTMANAGER_QUEST, out var v94) ||
                v94 is not V94 controller) return "V94 is not running.";

            // The reply appends Status() after the call, so the operator sees the state the
            // controller settled on and not just an acknowledgement.
            controller.ForceRotation();
            return $"V94: {controller.Status()}";
        }

        [Command("v94.status", "*", "Show the V94 raid state (mission, team, instance, running mission quest)")]
        public string StatusV94()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_EVENTMANAGER_QUEST, out var v94) ||
                v94 is not V94 controller) return "V94 is not running.";

            // Read-only: it only formats Status() and changes no controller state.
            return $"V94: {controller.Status()}";
        }

        [Command("v94.enter", "*",
            "Open the vault door for a player's team and put the player in the team's Vault 94 instance (gear room)",
            "playername")]
        public string EnterV94(string playerName)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_EVENTMANAGER_QUEST, out var v94) ||
                v94 is not V94 controller) return "V94 is not running.";

            // The null-conditional chain sends both an unknown username and a session with no
            // active actor to the same "Unknown player" reply.
            var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (actor == null) return $"Unknown player {playerName}";
            // The door must open for the actor before EnterVault is tried, and EnterVault is never
            // called if it does not. The two failure replies differ so the operator can tell which
            // step refused, and both append Status() to show the current mission and team.
            if (!controller.OpenVaultDoor(actor)) return $"Could not open the vault door (no mission open, not the team leader, or another team is inside). {controller.Status()}";
            if (!controller.EnterVault(actor)) return $"Could not enter. {controller.Status()}";
            return $"Entering Vault 94. {controller.Status()}";
        }

        [Command("v94.begin", "*",
            "Begin this week's Vault 94 mission from the gear room, as the team leader would",
            "playername", "difficulty (0=Novice,1=Standard,2=Expert)")]
        public string BeginV94(string playerName, int difficulty)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_EVENTMANAGER_QUEST, out var v94) ||
                v94 is not V94 controller) return "V94 is not running.";

            var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (actor == null) return $"Unknown player {playerName}";
            // The range check runs after the actor lookup, so an unknown player is reported first
            // even when the difficulty is also bad. For example, difficulty 3 with a known player
            // returns the range message, and BeginMission is never called.
            if (difficulty < 0 || difficulty > 2) return "difficulty must be 0, 1 or 2";
            if (!controller.BeginMission(actor, difficulty)) return $"Could not begin (must be the team leader inside the vault gear room). {controller.Status()}";
            return $"Mission started. {controller.Status()}";
        }

        /// <summary>
        /// Shared lookup for the V96 commands. It returns the controller only when the REV96 entry
        /// exists and is a V96, and null otherwise, which every caller turns into "V96 is not
        /// running."
        /// </summary>
        private V96? RunningV96()
        {
            return worldState.QuestManager.ActiveEventQuests.TryGetValue(
                       Quests.REV96_EVENTMANAGER_QUEST, out var v96) &&
                   v96 is V96 controller
                ? controller
                : null;
        }

        [Command("v96.start", "*", "Start the V96 vault door/rotation controller (no player join needed)")]
        public string StartV96()
        {
            // No account is looked up and null is passed, so unlike the V94_1 and V94_2 start
            // commands no player is joined. Success is judged only by a non-null return.
            return worldState.StoryManager.StartEventQuestForced(4323331u, null) != null
                ? "Started V96."
                : "Could not start V96.";
        }

        [Command("v96.open", "*", "Force V96 to open a specific mission for testing", "mission (1-2)")]
        public string OpenV96Mission(int mission)
        {
            var v96 = RunningV96();
            if (v96 == null) return "V96 is not running.";
            // The mission number goes to the controller without a range check here. The reply
            // reads ActiveMission back afterwards, so it shows what the controller actually holds
            // rather than echoing the argument.
            v96.ForceOpenMission(mission);
            return $"V96 active mission is now {v96.ActiveMission}.";
        }

        [Command("v96.close", "*", "Force V96 closed for testing")]
        public string CloseV96()
        {
            var v96 = RunningV96();
            if (v96 == null) return "V96 is not running.";
            v96.ForceClose();
            return "V96 closed.";
        }

        [Command("v96.rotation", "*", "Return V96 to the configured mission selection (undoes v96.open/v96.close)")]
        public string RotationV96()
        {
            var v96 = RunningV96();
            if (v96 == null) return "V96 is not running.";
            // As with v94.rotation, Status() is read after the call to show the resulting state.
            v96.ForceRotation();
            return $"V96: {v96.Status()}";
        }

        [Command("v96.status", "*", "Show the V96 raid state (mission, team, instance, running mission quest)")]
        public string StatusV96()
        {
            var v96 = RunningV96();
            if (v96 == null) return "V96 is not running.";
            return $"V96: {v96.Status()}";
        }

        [Command("v96.enter", "*",
            "Open the vault door for a player's team and put the player in the team's Vault 96 instance (gear room)",
            "playername")]
        public string EnterV96(string playerName)
        {
            var v96 = RunningV96();
            if (v96 == null) return "V96 is not running.";

            var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (actor == null) return $"Unknown player {playerName}";
            // Same two-step order as v94.enter: the door first, then entry, with a separate reply
            // for each refusal.
            if (!v96.OpenVaultDoor(actor)) return $"Could not open the vault door (no mission open, not the team leader, or another team is inside). {v96.Status()}";
            if (!v96.EnterVault(actor)) return $"Could not enter. {v96.Status()}";
            return $"Entering Vault 96. {v96.Status()}";
        }

        [Command("v96.begin", "*",
            "Begin the open Vault 96 mission from the gear room, as the team leader would",
            "playername", "difficulty (0=Novice,1=Standard,2=Expert)")]
        public string BeginV96(string playerName, int difficulty)
        {
            var v96 = RunningV96();
            if (v96 == null) return "V96 is not running.";

            var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (actor == null) return $"Unknown player {playerName}";
            // The same 0 to 2 difficulty check as v94.begin, run after the player lookup and
            // before BeginMission.
            if (difficulty < 0 || difficulty > 2) return "difficulty must be 0, 1 or 2";
            if (!v96.BeginMission(actor, difficulty)) return $"Could not begin (must be the team leader inside the vault gear room). {v96.Status()}";
            return $"Mission started. {v96.Status()}";
        }

        [Command("v96.skipwing", "*", "Mark the running Vault 96 mission's current wing cleared and ready the next one")]
        public string SkipV96Wing()
        {
            // Missions are not found by a fixed key. All active event quests are scanned for any
            // V96MissionBase subtype, and the first running one the enumeration yields is used, so
            // if several are running the pick depends on dictionary order.
            var mission = worldState.QuestManager.ActiveEventQuests.Values
                .OfType<V96MissionBase>()
                .FirstOrDefault(m => m.IsRunning);
            // The reply is prefixed with the runtime type name, so the operator sees which mission
            // subclass handled SkipWing.
            return mission != null
                ? $"{mission.GetType().Name}: {mission.SkipWing()}"
                : "No Vault 96 mission is running.";
        }

        // --- V94_1 (Quest::REV94_1_EVENTMANAGER_QUEST) ---

        [Command("v94_1.start", "*", "Start V94_1 'Dead in the Water' and join the player", "playername")]
        public string StartV94_1(string playerName)
        {
            // Only the account session is resolved, not its active actor, and that session is what
            // StartEventQuestForced receives to join.
            var account = accountService.GetAccountSessionByUsername(playerName);
            if (account == null) return $"Unknown player {playerName}";
            return worldState.StoryManager.StartEventQuestForced(369216u, account) != null
                ? $"Started V94_1 and joined {playerName}."
                : "Could not start V94_1.";
        }

        [Command("v94_1.enter", "*", "Force V94_1 into a wing for testing", "wing (0=Atrium,1=Residential,2=Engineering,3=Agriculture)")]
        public string EnterV94_1Wing(int wing)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_1_EVENTMANAGER_QUEST, out var v94_1) ||
                v94_1 is not V94_1 controller) return "V94_1 is not running.";
            // A refusal includes CurrentWing, so the operator can see where the controller is.
            // Wing 0 is Atrium in these V94_1 commands, unlike the V94_2 commands, where 0 is
            // Residential.
            return controller.ForceEnterWing(wing)
                ? $"V94_1 entered wing {wing}."
                : $"Could not enter wing {wing} (current wing is {controller.CurrentWing}).";
        }

        [Command("v94_1.exit", "*", "Force V94_1's current wing repairs complete for testing", "wing (0=Atrium,1=Residential,2=Engineering,3=Agriculture)")]
        public string ExitV94_1Wing(int wing)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_1_EVENTMANAGER_QUEST, out var v94_1) ||
                v94_1 is not V94_1 controller) return "V94_1 is not running.";
            // ForceExitWing takes the same wing numbering as v94_1.enter, and a refusal again
            // reports CurrentWing.
            return controller.ForceExitWing(wing)
                ? $"V94_1 wing {wing} repairs complete."
                : $"Could not exit wing {wing} (current wing is {controller.CurrentWing}).";
        }

        [Command("v94_1.opendoor", "*", "Open an Access-puzzle room door for testing (spawns its key at a random point)", "door (1-3)")]
        public string OpenV94_1Door(int door)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_1_EVENTMANAGER_QUEST, out var v94_1) ||
                v94_1 is not V94_1 controller) return "V94_1 is not running.";
            // The door number is passed through unchecked, and the controller's bool result alone
            // picks the reply.
            return controller.ForceOpenAccessDoor(door)
                ? $"V94_1 door {door} opened; key spawned."
                : $"Could not open door {door}.";
        }

        [Command("v94_1.access", "*", "Acquire an Access-puzzle key for testing", "key (1-3, or 0 for all + terminal)")]
        public string AccessV94_1Key(int key)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_1_EVENTMANAGER_QUEST, out var v94_1) ||
                v94_1 is not V94_1 controller) return "V94_1 is not running.";
            // Key 0 is a special value that goes to ForceCompleteAccess instead of
            // ForceAcquireAccessKey. Every other number, including ones outside 1 to 3, is left to
            // ForceAcquireAccessKey to accept or refuse.
            if (key == 0)
                return controller.ForceCompleteAccess()
                    ? "V94_1 Access puzzle completed."
                    : "Could not complete Access puzzle.";
            return controller.ForceAcquireAccessKey(key)
                ? $"V94_1 access key {key} acquired."
                : $"Could not acquire access key {key}.";
        }

        [Command("v94_1.reactor", "*", "Restart V94_1's reactor for testing")]
        public string RestartV94_1Reactor()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_1_EVENTMANAGER_QUEST, out var v94_1) ||
                v94_1 is not V94_1 controller) return "V94_1 is not running.";
            // Nothing is checked here, and the reply is fixed.
            controller.ForceRestartReactor();
            return "V94_1 reactor restarted.";
        }

        [Command("v94_1.pump", "*", "Reset a V94_1 flood-control pump for testing", "pump (1=Alpha,2=Beta,3=Gamma,4=Delta)")]
        public string ResetV94_1Pump(int pump)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_1_EVENTMANAGER_QUEST, out var v94_1) ||
                v94_1 is not V94_1 controller) return "V94_1 is not running.";
            // Pumps are numbered from 1 in the argument description. Any false return is reported
            // as an invalid pump, with no further detail.
            return controller.ForceResetPump(pump)
                ? $"V94_1 pump {pump} reset."
                : $"Invalid pump {pump}.";
        }

        [Command("v94_1.heart", "*", "Force-defeat V94_1's Strangler Heart for testing")]
        public string DefeatV94_1StranglerHeart()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_1_EVENTMANAGER_QUEST, out var v94_1) ||
                v94_1 is not V94_1 controller) return "V94_1 is not running.";
            // The reply is fixed and does not confirm the controller state.
            controller.ForceDefeatStranglerHeart();
            return "V94_1 Strangler Heart defeated.";
        }

        // --- V94_2 (Quest::REV94_2_EVENTMANAGER_QUEST) ---

        [Command("v94_2.start", "*", "Start V94_2 'Meltdown' and join the player", "playername")]
        public string StartV94_2(string playerName)
        {
            var account = accountService.GetAccountSessionByUsername(playerName);
            if (account == null) return $"Unknown player {playerName}";
            // Like v94_1.start, it passes the account session to StartEventQuestForced so the
            // player is joined.
            return worldState.StoryManager.StartEventQuestForced(4146976u, account) != null
                ? $"Started V94_2 and joined {playerName}."
                : "Could not start V94_2.";
        }

        [Command("v94_2.status", "*", "Show V94_2 progress for testing")]
        public string StatusV94_2()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // The reply is Status() alone, without the "V94_2:" style prefix that the V94 and V96
            // status commands add.
            return controller.Status();
        }

        [Command("v94_2.council", "*", "Force V94_2 Ops->Atrium->Council in one step for testing")]
        public string ReachCouncilV94_2()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // ForceReachCouncil returns nothing checked here, so the reply is fixed even if the
            // controller was already past Council.
            controller.ForceReachCouncil();
            return "V94_2 reached Council.";
        }

        [Command("v94_2.startvote", "*", "Start V94_2's council vote for testing (same as activating the Council Terminal)")]
        public string StartVoteV94_2()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // The bool from ForceStartVote alone decides between the two replies.
            return controller.ForceStartVote() ? "V94_2 vote started." : "Could not start vote.";
        }

        [Command("v94_2.vote", "*", "Search an area, collect its ID card, and cast an Aye vote for testing", "area (0=Atrium,1=Residential,2=Engineering,3=Agriculture,4=Utility)")]
        public string CastVoteV94_2(int area)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // A single call covers the search, the ID card and the Aye vote for the area. Area 4
            // (Utility) is valid here, while the wing commands below stop at 3.
            return controller.ForceCastAyeVote(area) ? $"V94_2 Aye vote cast for area {area}." : $"Could not cast vote for area {area}.";
        }

        [Command("v94_2.unlockwings", "*", "Force V94_2's council vote to pass and unlock all wings for testing")]
        public string UnlockWingsV94_2()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // UnlockAllWings is called without any check of vote state, and the reply is fixed.
            controller.UnlockAllWings();
            return "V94_2 all wings unlocked.";
        }

        [Command("v94_2.enter", "*", "Force-enter a V94_2 wing for testing", "wing (0=Residential,1=Engineering,2=Agriculture,3=Utility)")]
        public string EnterV94_2Wing(int wing)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // Wing numbers here start with Residential at 0, so the same number names a different
            // wing than in v94_1.enter.
            return controller.ForceEnterWing(wing) ? $"V94_2 entered wing {wing}." : $"Could not enter wing {wing}.";
        }

        [Command("v94_2.complete", "*", "Force-complete a V94_2 wing sub-puzzle for testing", "wing (0=Residential,1=Engineering,2=Agriculture,3=Utility)")]
        public string CompleteV94_2Wing(int wing)
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // Uses the same 0 to 3 wing numbering as v94_2.enter, and the bool result decides the
            // reply.
            return controller.ForceCompleteWing(wing) ? $"V94_2 wing {wing} completed." : $"Could not complete wing {wing}.";
        }

        [Command("v94_2.geck", "*", "Force-grant V94_2 GECK access for testing")]
        public string GrantV94_2GeckAccess()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // No result is checked, and the reply is fixed.
            controller.ForceGrantGeckAccess();
            return "V94_2 GECK access granted.";
        }

        [Command("v94_2.entergeck", "*", "Force-enter V94_2's GECK wing for testing")]
        public string EnterGeckV94_2()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // The bool from ForceEnterGeck decides the reply. Nothing here checks that GECK access
            // was granted first.
            return controller.ForceEnterGeck() ? "V94_2 entered GECK wing." : "Could not enter GECK wing.";
        }

        [Command("v94_2.finish", "*", "Force-complete V94_2's GECK containment finale for testing")]
        public string FinishV94_2()
        {
            if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(
                    Quests.REV94_2_EVENTMANAGER_QUEST, out var v94_2) ||
                v94_2 is not V94_2 controller) return "V94_2 is not running.";
            // The reply states the mission is complete without reading any result or status back.
            controller.ForceCompleteContainment();
            return "V94_2 mission complete.";
        }

        /// <summary>
        /// Maps a command token to a Quests value and, for the two alias pairs, to a QF fragment
        /// script name. The token is trimmed and lower-cased before matching, so " Fasnacht " and
        /// "E01F" resolve the same way.
        /// </summary>
        private static bool TryResolveTestQuest(string? token, out Quests questIndex, out string? qfScript)
        {
            // A null token matches no case and falls through to the enum parse below.
            switch (token?.Trim().ToLowerInvariant())
            {
                case "fasnacht":
                case "e01f":
                    questIndex = Quests.E01F_Fasnacht_0049886E;
                    qfScript = "Fragments:Quests:QF_E01F_Fasnacht_0049886E";
                    return true;
                case "mischief":
                case "e03a":
                    questIndex = Quests.E03A_Mischief_005600A9;
                    qfScript = "Fragments:Quests:QF_E03A_Mischief_005600A9";
                    return true;
            }

            // For any token other than the aliases, qfScript is null even when the quest resolves,
            // so a caller only gets a script name for the alias cases.
            qfScript = null;
            // Enum.TryParse also accepts numeric strings, and a number that matches no member
            // still parses, so Enum.IsDefined is needed to reject it. A null token fails TryParse
            // and returns false.
            return Enum.TryParse(token, true, out questIndex) && Enum.IsDefined(typeof(Quests), questIndex);
        }

        [Command("server.maintenance", "*", "Shows shutdown warning to clients", "time till shutdown in seconds")]
        public void ShowMaintenanceIncoming(int countdown)
        {
            // Builds one GracefulShutdownMsg and queues it through QueueAll, with the countdown
            // seconds converted to uint.
            worldState.QueueAll(MessageTransformer.New<GracefulShutdownMsg>(item =>
            {
                item.CountdownSecs = (uint)countdown;
                item.ShutdownReason = 0x00;
            }), null);
        }

        [Command("world.hour", "*", "Change time of day", "time in float 0 to 24")]
        public void ChangeHour(float hour)
        {
            // Out-of-range input is clamped before it is stored. For example, 30 becomes 24 and -5
            // becomes 0.1, while values from 0 to 24 are stored unchanged.
            if (hour > 24)
            {
                hour = 24;
            }

            if (hour < 0)
            {
                hour = 0.1f;
            }

            worldState.Hour = hour;
        }

        [Command("server.dump.actors", "*", "Dumps all actor data")]
        public void DumpActors()
        {
            Logging.Write(LogLevel.Debug, "Dumping all actors");
            // All actors go into a single Debug entry after the header, one ToString per line
            // joined with CRLF, so the entry grows with the actor count.
            Logging.Write(LogLevel.Debug, string.Join("\r\n",
                worldState.ActorManager.GetActors().Select(item => item.ToString())));
        }

        [Command("formid.getinfo", "*", "Get FormID Data", "formId")]
        public void GetInfo(string formID)
        {
            // Hexadecimal is tried first, so a plain digit string is read as hex: "100" queries
            // 0x100, which is 256, not 100. The decimal branch runs only when the hex parse fails,
            // and if both fail nothing is logged.
            if (uint.TryParse(formID, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexParsedJsonInt))
            {
                // Both branches log the same five fields of the returned datapoint, at Info level.
                var datapoint = worldState.DataService.QueryByFormID(hexParsedJsonInt);
                Logging.Write(LogLevel.Info,
                    "FormID: " + datapoint.FormID + " referenceFormID: " + datapoint.referenceFormID +
                    " displayName: " + datapoint.displayName + " editorID: " + datapoint.editorID + " signature: " +
                    datapoint.signature);
            }
            else if (uint.TryParse(formID, out var parsedJsonInt))
            {
                var datapoint = worldState.DataService.QueryByFormID(parsedJsonInt);
                Logging.Write(LogLevel.Info,
                    "FormID: " + datapoint.FormID + " referenceFormID: " + datapoint.referenceFormID +
                    " displayName: " + datapoint.displayName + " editorID: " + datapoint.editorID + " signature: " +
                    datapoint.signature);
            }
        }

        [Command("formid.reconstructpapyrus", "*", "Reconstruct Papyrus from ESM VMAD data", "formId")]
        public void ReconstructPapyrus(string formID)
        {
            // Null, empty or whitespace-only input returns without logging anything.
            var normalizedFormId = formID?.Trim();
            if (string.IsNullOrEmpty(normalizedFormId))
            {
                return;
            }

            // A leading "0x" in either letter case is stripped, because the HexNumber style does
            // not accept that prefix.
            if (normalizedFormId.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                normalizedFormId = normalizedFormId.Substring(2);
            }

            // Same hex-first rule as formid.getinfo: "0x1A" and "1A" both give 26. The error is
            // logged with the original input only when neither parse succeeds.
            if (!uint.TryParse(normalizedFormId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var formId) &&
                !uint.TryParse(normalizedFormId, out formId))
            {
                Logging.Write(LogLevel.Error, "Could not parse FormID/object id {0}", formID);
                return;
            }

            // The ESMService is resolved through ServiceHost on each call rather than held as a
            // field.
            var esm = ServiceHost.GetService<ESMService>(true, false);
            var result = esm.ReconstructPapyrus(formId);
            // The result's Message is logged for every id that parses. Record details and script
            // sources follow only when HasVmad is true.
            Logging.Write(LogLevel.Info, "Papyrus reconstruction for 0x{0:X8}: {1}", formId, result.Message);
            if (!result.HasVmad)
            {
                return;
            }

            // The record line prints the form id and resource id as eight hex digits, next to the
            // record type and editor id.
            Logging.Write(LogLevel.Info, "Record {0} 0x{1:X8} {2} resource 0x{3:X8}",
                result.RecordType, result.FormId, result.EditorId, result.ResourceId);
            // Each reconstructed source goes into its own Info entry, headed by its file and
            // script name, followed by the full source text.
            foreach (var source in result.Sources)
            {
                Logging.Write(LogLevel.Info, "----- {0} ({1}) -----\r\n{2}",
                    source.FileName, source.ScriptName, source.SourceText);
            }
        }
    }
}
