/*
 * Console commands that start public events and quests by hand, change world-reference state,
 * drive a storm simulation, and test launch codes and event master quests for a named player. Most
 * event starters follow one path: look the player up through accountService, stop unless the
 * account has an ActiveActor, skip if QuestManager.ActiveEventQuests already holds the event's
 * key, then call StoryManager.StartEventQuestForced and sometimes teleport the actor. Commands
 * that act on an already registered master quest find it in ActivePrivateQuests and only proceed
 * when it has the expected type. Results go to Logging at Info level, except GlowingSwamp and
 * Nukashine, which return their message as a string.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.Quest;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data
{
    public partial class ConsoleCommands
    {
        [Command("beanstalk", "*", "Start the Project Beanstalk public event at Silva Homestead", "playername")]
        public void Beanstalk(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            // An unknown player and an account without an ActiveActor both end here through the
            // null-conditional, so no quest is started for them.
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "beanstalk: no active actor for {0}", playerName);
                return;
            }

            // While this key is in ActiveEventQuests, a second call only logs. The forced start
            // below runs only when the key is absent.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.FF08_ProjectBeanstalk_Event))
            {
                Logging.Write(LogLevel.Info, "beanstalk: an FF08_ProjectBeanstalk event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "beanstalk: starting Project Beanstalk for {0}", playerName);
            // The returned quest is discarded, and the log line above is written before starting,
            // so the log does not confirm that the start succeeded.
            worldState.StoryManager.StartEventQuestForced(289116u, session);
        }

        [Command("teatime", "*", "Start the Tea Time public event at the Giant Teapot", "playername")]
        public void TeaTime(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "teatime: no active actor for {0}", playerName);
                return;
            }

            // This uses the same guard-then-start sequence as Beanstalk. Only the
            // ActiveEventQuests key, the log prefix and the form id passed to
            // StartEventQuestForced differ.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.FFZ17_TeaTime_Event))
            {
                Logging.Write(LogLevel.Info, "teatime: an FFZ17_TeaTime event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "teatime: starting Tea Time for {0}", playerName);
            worldState.StoryManager.StartEventQuestForced(303959u, session);
        }

        [Command("restartquestline", "*", "Replay a questline via its *_QuestlineRestart quest (Deja Vu). e.g. 'restartquestline <player> 003B588A' for BoS", "playername", "questlineRestartFormId")]
        public void RestartQuestline(string playerName, string restartFormId)
        {
            // An unknown player and a player without an ActiveActor both yield null here.
            var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
            if (actor == null)
            {
                Logging.Write(LogLevel.Info, "restartquestline: no active actor for {0}", playerName);
                return;
            }

            // The id is read as plain hex without a 0x prefix, because HexNumber rejects one.
            // '003B588A' parses, while '0x003B588A' fails and is logged below.
            if (!uint.TryParse(restartFormId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out var formId))
            {
                Logging.Write(LogLevel.Info, "restartquestline: '{0}' is not a hex form id", restartFormId);
                return;
            }

            // A false result from RestartQuestline is logged. A true result writes nothing, so
            // success is silent.
            if (!DefaultQuestlineRestartScript.RestartQuestline(worldState, formId, actor))
            {
                Logging.Write(LogLevel.Info, "restartquestline: quest 0x{0:X8} has no parseable QuestlineRestart data", formId);
            }
        }

        [Command("projectparadise", "*", "Start the Project Paradise public event at Arktos Pharma", "playername")]
        public void ProjectParadise(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "projectparadise: no active actor for {0}", playerName);
                return;
            }

            // The guard key here is FF21_ProjectParadise_ADD, so any running instance under that
            // key blocks a new start.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.FF21_ProjectParadise_ADD))
            {
                Logging.Write(LogLevel.Info, "projectparadise: a Project Paradise event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "projectparadise: starting Project Paradise for {0}", playerName);
            worldState.StoryManager.StartEventQuestForced(5310895u, session);
        }

        [Command("distantthunder", "*", "Start the Distant Thunder public event at Allegheny Asylum", "playername")]
        public void DistantThunder(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "distantthunder: no active actor for {0}", playerName);
                return;
            }

            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.BoSZ03))
            {
                Logging.Write(LogLevel.Info, "distantthunder: a BoSZ03 event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "distantthunder: starting Distant Thunder for {0}", playerName);
            // As with the other starters, the result of the forced start is not checked.
            worldState.StoryManager.StartEventQuestForced(3223679u, session);
        }

        [Command("meditation", "*", "Start The Guided Meditation public event at the Palace of the Winding Path", "playername")]
        public void Meditation(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "meditation: no active actor for {0}", playerName);
                return;
            }

            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.MTNM03_Meditation_Event))
            {
                Logging.Write(LogLevel.Info, "meditation: an MTNM03_Meditation event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "meditation: starting The Guided Meditation for {0}", playerName);
            // The returned quest is not kept, so nothing else is done with it after starting.
            worldState.StoryManager.StartEventQuestForced(1238654u, session);
        }

        [Command("enableall", "*", "Toggle honouring the InitiallyDisabled ref flag. 'on' restores the legacy behaviour of spawning/enabling every placed ref; 'off' (default) hides authored-off refs until enabled", "[on|off]")]
        public void EnableAllRefs(string mode = "")
        {
            // An empty or whitespace argument only reports the current setting and changes
            // nothing.
            if (string.IsNullOrWhiteSpace(mode))
            {
                Logging.Write(LogLevel.Info, "enableall: currently {0}. Use 'enableall on' (legacy: spawn everything) or 'enableall off' (honour InitiallyDisabled).",
                    CellManager.ForceEnableAllRefs ? "ON" : "OFF");
                return;
            }

            // Only 'on', 'true' (in any case) or '1' turn the flag on. Every other word, including
            // 'off', '0' and 'yes', turns it off.
            bool on = mode.Equals("on", StringComparison.OrdinalIgnoreCase) || mode == "1" || mode.Equals("true", StringComparison.OrdinalIgnoreCase);
            // The flag is set before the refresh below, so the refresh works with the new value.
            CellManager.ForceEnableAllRefs = on;

            // Re-apply the rule to refs in cells that are already loaded.
            int refreshed = worldState.CellManager.RefreshLoadedCellsEnableState();
            Logging.Write(LogLevel.Info, "enableall: ForceEnableAllRefs set to {0}; refreshed {1} ref(s) in loaded cells.",
                on ? "ON" : "OFF", refreshed);
        }

        [Command("setopenstate", "*", "Open (1) or close (0) a door or container reference: <ref>.SetOpenState <0|1>, or select it first", "ref", "open")]
        public void SetOpenState(string reference, string open)
        {
            // The id is read as invariant hex without a 0x prefix. For example, '100' is read as
            // 0x100 (256), not 100, and text with non-hex letters is rejected.
            if (!uint.TryParse(reference, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint refId))
            {
                Logging.Write(LogLevel.Info, "setopenstate: '{0}' is not a reference id (select one, or <refid>.SetOpenState <0|1>).", reference); return;
            }

            // Actors are looked up first, and general world objects only when ActorManager returns
            // null, so an id known to both resolves to the actor.
            TesObject target = worldState.ActorManager.GetActor(refId) ?? worldState.GetObject(refId);
            if (target == null) { Logging.Write(LogLevel.Info, "setopenstate: no loaded reference {0}.", Server76.Common.TypeHelpers.ToHex(refId)); return; }

            // '1', 'true' or 'on' (words in any case) mean open; anything else, such as '0' or
            // 'yes', means closed. Because open is used directly, it must be non-null.
            bool on = open == "1" || open.Equals("true", StringComparison.OrdinalIgnoreCase) || open.Equals("on", StringComparison.OrdinalIgnoreCase);
            // The core snapshot component is enabled when absent, so the Open write below always
            // goes to a component the target has.
            if (!target.HasComponent<TESObjectREFRCoreSnapshotComponent>()) target.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            target.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(c => c.Open = on);
            Logging.Write(LogLevel.Info, "setopenstate: {0} -> {1}", Server76.Common.TypeHelpers.ToHex(refId), on ? "open" : "closed");
        }

        [Command("stormsim", "*", "Storm preview (playtest SWM): spawn flatwoods|morgantown, stop, play, pause, reset, ff <seconds>, timescale <x>, status", "action", "value")]
        public void StormSimCommand(string action, string value = "")
        {
            var bm = worldState.BabylonManager;
            // A world without the Babylon object container stops here, before StormSim is read.
            if (bm?.objectContainer == null)
            {
                Logging.Write(LogLevel.Info, "stormsim: needs a Nuclear Winter world (no Babylon storm object here).");
                return;
            }
            var sim = bm.StormSim;

            // A null action becomes empty and falls into the status case, which only logs
            // Describe.
            switch ((action ?? "").ToLowerInvariant())
            {
                case "spawn":
                    // Any value starting with m or M picks the Morgantown preset. Empty, null or
                    // anything else picks Flatwoods: 'morg' gives Morgantown, 'x' gives Flatwoods.
                    bool mg = (value ?? "").StartsWith("m", StringComparison.OrdinalIgnoreCase);
                    sim.Spawn(mg ? "Morgantown" : "Flatwoods", mg ? StormSim.Morgantown : StormSim.Flatwoods);
                    break;
                case "stop":
                    sim.Stop();
                    // Besides stopping the simulation, this pushes a storm-zone update to
                    // BabylonManager with zeroed numbers and vectors and the flag values shown.
                    bm.UpdateStormZone(0f, System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, 0f, 0u, true, 0u, false);
                    break;
                case "play": sim.SetPaused(false); break;
                case "pause": sim.SetPaused(true); break;
                // Toggle flips the current Paused value, so two toggles return to the starting
                // state.
                case "toggle": sim.SetPaused(!sim.Paused); break;
                case "reset": sim.Reset(); break;
                // Seconds parse with the invariant culture. A missing or bad value fast-forwards
                // 10 seconds, so '2.5' gives 2.5 and 'abc' gives 10.
                case "ff": sim.FastForward(double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 10); break;
                // An unparsable time scale leaves the current one untouched, but the command still
                // falls through to the status log.
                case "timescale": if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float ts)) sim.SetTimeScale(ts); break;
                case "status":
                case "": break;
                // Unknown actions return early and skip the Describe log.
                default: Logging.Write(LogLevel.Info, "stormsim: unknown action '{0}'.", action); return;
            }
            // Every recognised action, status included, ends by logging the simulation's Describe
            // text.
            Logging.Write(LogLevel.Info, sim.Describe());
        }

        [Command("enableref", "*", "Enable or disable a placed world reference by FormID (hex), cascading to its enable-parent children", "formid", "enabled")]
        public void EnableRef(string formid, string enabled)
        {
            // The id must be invariant hex with no 0x prefix. Anything else is logged and nothing
            // changes.
            if (!uint.TryParse(formid, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint refId))
            {
                Logging.Write(LogLevel.Info, "enableref: '{0}' is not a hex FormID.", formid);
                return;
            }

            // 'on', 'true' or '1' enable the reference and anything else disables it. Because
            // enabled is used directly, it must be non-null.
            bool on = enabled.Equals("on", StringComparison.OrdinalIgnoreCase) || enabled == "1" || enabled.Equals("true", StringComparison.OrdinalIgnoreCase);
            worldState.CellManager.SetWorldReferenceEnabled(refId, on);
            // This line is written after the call regardless of what SetWorldReferenceEnabled did
            // with the id.
            Logging.Write(LogLevel.Info, "enableref: {0} -> {1}", Server76.Common.TypeHelpers.ToHex(refId), on ? "enabled" : "disabled");
        }

        [Command("mtr08", "*", "Start the Lode Baring mine event (LodeBaring01), teleport the player to the entrance; 'push' also clears the rubble", "playername", "[push]")]
        public void Mtr08(string playerName, string mode = "")
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "mtr08: no active actor for {0}", playerName);
                return;
            }

            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.MTR08_Lode))
            {
                Logging.Write(LogLevel.Info, "mtr08: an MTR08_Lode event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "mtr08: starting Lode Baring for {0}", playerName);
            // The started quest is kept so the push step below can reach its MTR08_Lode instance.
            var quest = worldState.StoryManager.StartEventQuestForced(274302u, session);
            // The teleport runs whether or not a quest came back, so the player is moved even when
            // the start yields null.
            worldState.Teleport(session.ActiveActor, new System.Numerics.Vector3(-138221.2f, -115045.9f, 19020.4f));

            // Only the word 'push' (any case) together with a quest of type MTR08_Lode forces the
            // button. Any other mode is ignored without a message.
            if (mode.Equals("push", StringComparison.OrdinalIgnoreCase) && quest is QuestsContainer.MTR08_Lode mtr08)
            {
                mtr08.ForcePushButton();
                Logging.Write(LogLevel.Info, "mtr08: forced the Start Button — rubble cleared.");
            }
        }

        [Command("tw009", "*", "Join (or start) TW009 'The Battle that Never Was' and teleport to the Curator; 'next' skips the current phase, 'finish' resolves the battle, 'status' reports it", "playername", "[next|finish|status]")]
        public void Tw009(string playerName, string mode = "")
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "tw009: no active actor for {0}", playerName);
                return;
            }

            // Unlike the other starters, there is no ActiveEventQuests guard here. Every call goes
            // to StartEventQuestForced, and a result that is null or not a TW009 ends the command.
            var quest = worldState.StoryManager.StartEventQuestForced(2467894u, session) as QuestsContainer.TW009;
            if (quest == null)
            {
                Logging.Write(LogLevel.Info, "tw009: the event could not be started.");
                return;
            }

            // Only a call without a mode teleports. Passing a mode drives the quest without moving
            // the player.
            if (string.IsNullOrEmpty(mode))
                worldState.Teleport(session.ActiveActor, new System.Numerics.Vector3(57354f, 192947f, 17242f));

            // When DebugCommand returns null for a given mode, the usage hint replaces it; for
            // example, 'skip' then logs "unknown mode 'skip' (next|finish|status)". With no mode,
            // status is requested.
            string result = !string.IsNullOrEmpty(mode)
                ? quest.DebugCommand(mode, session.ActiveActor) ?? "unknown mode '" + mode + "' (next|finish|status)"
                : quest.DebugCommand("status", session.ActiveActor);
            Logging.Write(LogLevel.Info, "tw009: {0}", result);
        }

        [Command("glowingswamp", "*", "Start Event: The Glowing Swamp (SFM01_Glow) as a shared public event", "playername")]
        public string GlowingSwamp(string playerName)
        {
            // The account is found by username through GetAccountSessionByUsername, not by player
            // name as in the void commands, and the answer goes back through the return value
            // instead of the log.
            var session = this.accountService.GetAccountSessionByUsername(playerName);
            if (session?.ActiveActor == null)
                return $"glowingswamp: no active actor for {playerName}";

            const uint QuestFormId = 2257548; // SFM01_Glow_CUT_FlaggedToNotExplort
            // No running-event check precedes this start, so each call asks StartEventQuestForced
            // for an instance.
            EventQuestBase quest = this.worldState.StoryManager.StartEventQuestForced(QuestFormId, session);
            if (quest == null)
                return $"glowingswamp: failed to start SFM01_Glow_CUT_FlaggedToNotExplort";
            // X8 pads ids to eight hex digits, so an instance id of 255 prints as 0x000000FF.
            return $"glowingswamp: started SFM01_Glow_CUT_FlaggedToNotExplort instance 0x{quest.instanceid:X8} " +
                   $"at stage {quest.startStage}; joined 0x{session.ActiveActor.EntityId:X8}.";
        }

        [Command("nukashine", "*", "Start P01A_Nukashine \"Wasted on Nukashine\" and drive it via StoryTeller (alias-monitored). Optional stage (default 50, the RunOnStart stage)", "playername", "[stage]")]
        public string Nukashine(string playerName, string stage = "50")
        {
            var session = this.accountService.GetAccountSessionByUsername(playerName);
            if (session?.ActiveActor == null)
                return $"nukashine: no active actor for {playerName}";

            // Parsing uses the current culture and the ushort range. '70' and '0' parse, while
            // 'abc', '-1' or '70000' fall back to stage 50.
            if (!ushort.TryParse(stage, out ushort startStage))
                startStage = 50;

            // This goes through StoryTellers.StartQuest rather than StartEventQuestForced, with
            // null for the last two arguments. A null teller is reported as a failed start.
            StoryTeller.StoryTeller teller = this.worldState.StoryTellers.StartQuest(session, FormIndexLists.Quests.P01A_Nukashine, startStage, null, null);
            if (teller == null)
                return $"nukashine: failed to start P01A_Nukashine";

            // Plan may be null, in which case the stage and binding counts print as 0. The stage
            // count comes from DebugStages called with an empty list.
            return $"nukashine: started P01A_Nukashine (0x0047A44D) instance 0x{teller.InstanceID:X8} " +
                   $"at stage {startStage}; " +
                   $"stages={teller.Plan?.DebugStages(new List<ushort>()).Count() ?? 0}, " +
                   $"scenes={teller.Scenes.Count}, VMAD bindings={teller.Plan?.Bindings.Count ?? 0}.";
        }

        [Command("graftonfactory", "*", "Start the cut Grafton Steel factory event (CUT_Factory_GraftonSteel) and teleport the player to the plant", "playername")]
        public void GraftonFactory(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "graftonfactory: no active actor for {0}", playerName);
                return;
            }

            // The guard uses the CUT_Factory_GraftonSteel key, so a running instance blocks both
            // the start and the teleport.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.CUT_Factory_GraftonSteel))
            {
                Logging.Write(LogLevel.Info, "graftonfactory: a CUT_Factory_GraftonSteel event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "graftonfactory: starting The Factory for {0}", playerName);
            worldState.StoryManager.StartEventQuestForced(2364464u, session);
            // The teleport follows the start call without checking its result.
            worldState.Teleport(session.ActiveActor, new System.Numerics.Vector3(18115f, 132017f, 14850f));
        }

        [Command("tw008", "*", "Start the TW008 super-mutant siege at Eastern Regional Penitentiary and teleport the player to the prison yard", "playername")]
        public void Tw008(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null)
            {
                Logging.Write(LogLevel.Info, "tw008: no active actor for {0}", playerName);
                return;
            }

            // A running TW008 event stops the command before either the start or the teleport.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(FormIndexLists.Quests.TW008))
            {
                Logging.Write(LogLevel.Info, "tw008: a TW008 event is already running.");
                return;
            }

            Logging.Write(LogLevel.Info, "tw008: starting the penitentiary siege for {0}", playerName);
            worldState.StoryManager.StartEventQuestForced(4060159u, session);
            // As in GraftonFactory, the player is moved even if the forced start returned nothing.
            worldState.Teleport(session.ActiveActor, new System.Numerics.Vector3(-30146.5f, 129703.9f, 16540.4f));
        }

        [Command("nukecodes", "*", "Show this week's per-silo launch codes; 'reroll' rolls a new set and re-deals the code officers", "action")]
        public void NukeCodes(string action = "")
        {
            // Active returns null when Nuke_Codes is not registered in this world, and that is the
            // only early exit.
            var codes = EventQuestsContainer.Nuke_Codes.Active(this.worldState);
            if (codes == null) { Logging.Write(LogLevel.Info, "nukecodes: Nuke_Codes is not registered."); return; }

            // Only 'reroll' (any case) calls Reroll and prints its result. Any other action, empty
            // included, prints CurrentWeek unchanged.
            var week = string.Equals(action, "reroll", StringComparison.OrdinalIgnoreCase) ? codes.Reroll() : codes.CurrentWeek;
            // The u format prints both week bounds in universal sortable form ending in Z.
            Logging.Write(LogLevel.Info, "nukecodes: week {0} ({1:u} - {2:u})", week.WeekIndex, week.StartsUtc, week.EndsUtc);
            // Page entries pair letters with digits by index: letters A,Q with digits 3,7 print
            // 'A-3 Q-7'. PageDigits needs at least as many entries as PageLetters.
            foreach (var silo in week.Silos)
                Logging.Write(LogLevel.Info, "nukecodes: {0}: code {1}, keyword {2}, word {3}, pages {4}",
                    silo.SiloName, silo.CodeString, silo.Keyword, silo.Word,
                    string.Join(" ", silo.PageLetters.Select((c, i) => $"{c}-{silo.PageDigits[i]}")));

            // Each tuple gives silo, page and position, and F0 rounds the coordinates to whole
            // units for the log.
            foreach (var (silo, page, pos) in codes.OfficerPositions())
                Logging.Write(LogLevel.Info, "nukecodes: officer silo {0} page {1} at ({2:F0},{3:F0},{4:F0})", silo, page, pos.X, pos.Y, pos.Z);
        }

        [Command("nukecode", "*", "Validate an 8-digit launch code against each silo's code this week (keypad test)", "digits")]
        public void NukeCode(string digits)
        {
            var codes = EventQuestsContainer.Nuke_Codes.Active(this.worldState);
            if (codes == null) { Logging.Write(LogLevel.Info, "nukecode: Nuke_Codes is not registered."); return; }

            // Non-digit characters are dropped before validation, so '1234-5678' and '1 2 3 4 5 6
            // 7 8' both become the digits 1 through 8. A null argument becomes an empty list.
            var entered = (digits ?? "").Where(char.IsDigit).Select(c => c - '0').ToList();
            // The same entry is checked against silos 0, 1 and 2 in turn, so CurrentWeek.Silos
            // needs at least three entries. Each silo's verdict is logged separately.
            for (int i = 0; i < 3; i++)
                Logging.Write(LogLevel.Info, "nukecode: entered '{0}' for silo {1} -> {2}",
                    string.Concat(entered), codes.CurrentWeek.Silos[i].SiloName, codes.TryValidateLaunchCode(i, entered) ? "VALID" : "invalid");
        }

        [Command("regionboss", "*", "Arm a nuke region boss for testing (scorched|colossus)", "player", "which")]
        public void RegionBoss(string playerName, string which)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null) { Logging.Write(LogLevel.Info, "regionboss: no active actor for {0}", playerName); return; }

            // Lowercased 'colossus' or 'e06' select the first position. Every other word,
            // 'scorched' and typos included, selects the second, and which must be non-null.
            Vector3 pos = which.ToLowerInvariant() == "colossus" || which.ToLowerInvariant() == "e06"
                ? new Vector3(57338.4f, 111261.2f, 32416f)
                : new Vector3(196802.5f, -165989.6f, 7402.7f);

            // The master quest is looked up under a fixed key in ActivePrivateQuests and must be
            // an RB_Master. Otherwise nothing is armed.
            if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(5109536u, out var quest) && quest is EventQuestsContainer.RB_Master master)
            {
                Logging.Write(LogLevel.Info, "regionboss: arming '{0}' at ({1:F0},{2:F0}) for {3}", which, pos.X, pos.Y, playerName);
                // The log line above is written before TryTrigger runs, so it does not confirm
                // that the boss was armed.
                master.TryTrigger(session, pos);
            }
            else Logging.Write(LogLevel.Info, "regionboss: RB_Master is not registered.");
        }

        [Command("presidency", "*", "EN06 Race for the Presidency: 'intro' plays the MODUS intro; 'register' (default) signs the player up as if they used a registration terminal, starting the sign-up countdown that launches the race", "player", "[intro|register]")]
        public void Presidency(string playerName, string mode = "register")
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null) { Logging.Write(LogLevel.Info, "presidency: no active actor for {0}", playerName); return; }

            // A null mode is treated as empty and goes to registration. Only 'intro' in any case
            // starts the intro quest, and that branch returns before the master lookup.
            if ((mode ?? "").ToLowerInvariant() == "intro")
            {
                Logging.Write(LogLevel.Info, "presidency: starting EN06_Intro (MODUS intro) for {0}", playerName);
                // No running-event check is made, so each intro call goes straight to the forced
                // start.
                worldState.StoryManager.StartEventQuestForced(EventQuestsContainer.EN06_Intro.QuestFormId, session);
                return;
            }

            if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(EventQuestsContainer.EN06_Master.FormId, out var quest) && quest is EventQuestsContainer.EN06_Master master)
            {
                Logging.Write(LogLevel.Info, "presidency: registering {0} for the race", playerName);
                // Registration acts for the player's ActiveActor, passing the fixed arguments
                // shown to the master's terminal handler.
                master.HandleRegistrationTerminalSelection(session.ActiveActor, 2836418u, 4);
            }
            else Logging.Write(LogLevel.Info, "presidency: EN06_Master is not registered.");
        }

        [Command("en06setup", "*", "Prep a player to start the Race for the Presidency naturally: flags One-of-Us(EN02) complete, turns the quest on, clears prior registration. Then enter the Whitespring Bunker (MODUS intro auto-starts) and use a registration terminal to enter the race", "player")]
        public void EN06Setup(string playerName)
        {
            var session = accountService.GetAccountByPlayername(playerName);
            if (session?.ActiveActor == null) { Logging.Write(LogLevel.Info, "en06setup: no active actor for {0}", playerName); return; }

            // This is the same master lookup as in Presidency. PrepareTestPlayer runs only when an
            // EN06_Master is registered under that id.
            if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(EventQuestsContainer.EN06_Master.FormId, out var quest) && quest is EventQuestsContainer.EN06_Master master)
            {
                master.PrepareTestPlayer(session.ActiveActor);
                // The player name fills both {0} placeholders in this message.
                Logging.Write(LogLevel.Info, "en06setup: {0} is ready — enter the Whitespring Bunker for the MODUS intro, then register at a terminal (or use `presidency {0} register`).", playerName);
            }
            else Logging.Write(LogLevel.Info, "en06setup: EN06_Master is not registered.");
        }
    }
}
