/*
 * Console commands for spawning actors, triggering nukes and quest testers, starting and stopping
 * event quests, changing globals, and exercising Papyrus source scripts and particular events.
 * Each command resolves its player through accountService, then hands the work to a worldState
 * subsystem: Spawners, NukeZones, QuestManager, StoryManager or PublicEvents. Void commands report
 * through Logging, while string commands return their outcome to the caller. The Papyrus test
 * commands share TryResolveTestQuest to turn a short quest name into a quest and a script. The
 * event-specific commands only act on an instance already registered in
 * QuestManager.ActiveEventQuests, so the event must be started first.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Quest.Base;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Classes;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data;

public partial class ConsoleCommands
{
    /// <summary>
    /// Looks up the session by username and spawns only when that session has an ActiveActor. An
    /// unknown user and a user with no actor both fall through to the same "Could not find user"
    /// log.
    /// </summary>
    [Command("spawn.feralghoul", "*", "Spawns a Bloated Glowing One near the player", "playername")]
    public void SpawnFeralGhoul(string playerName)
    {

        var p = accountService.GetAccountSessionByUsername(playerName);
        if (p != null)
        {

            if (p.ActiveActor != null)
            {
                worldState.Spawners.SpawnAFeralGhoulAtActor(p);
                // The logged coordinates are the player actor's position, not the spawned
                // creature's.
                Logging.Write(LogLevel.Information, "Spawning Feral Ghoul at {0},{1},{2}", p.ActiveActor.Position.X, p.ActiveActor.Position.Y, p.ActiveActor.Position.Z);
                return;
            }

        }
        Logging.Write(LogLevel.Information, "Could not find user");

    }

    /// <summary>
    /// Follows the same lookup and fallback pattern as SpawnFeralGhoul, passing Vector3.Zero as the
    /// second argument to ASettlementNeedsOurHelp.
    /// </summary>
    [Command("server.help.settlement", "*", "Spawns A Mystery Guest near the player", "playername")]
    public void HelpTheSettlement(string playerName)
    {

        var p = accountService.GetAccountSessionByUsername(playerName);
        if (p != null)
        {

            if (p.ActiveActor != null)
            {
                worldState.Spawners. ASettlementNeedsOurHelp(p, Vector3.Zero);
                Logging.Write(LogLevel.Information, "Spawning Preston at {0},{1},{2}", p.ActiveActor.Position.X, p.ActiveActor.Position.Y, p.ActiveActor.Position.Z);
                return;
            }

        }
        Logging.Write(LogLevel.Information, "Could not find user");

    }

    /// <summary>
    /// Uses GetAccountByPlayername rather than the username session lookup. The null-conditional
    /// means a missing account and an account without an actor both take the "not found in the user
    /// list" branch.
    /// </summary>
    [Command("spawn.actor", "*", "Spawns AI near the player", "playername", "npcname")]
    public void SpawnActorNamed(string playerName, string npcName)
    {
        var a = accountService.GetAccountByPlayername(playerName);
        var p = a?.ActiveActor;
        if (p != null)
        {
            var npc = Server76.Common.Extensions.FromDescriptionString<FormIDRemapper.FormIndexLists.NPCs>(npcName);
            // A lookup result equal to the NPCs enum's default is treated as a name that did not
            // match.
            if (npc != default )
            {
                worldState.SpawnActorNear(p, npc);

                return;
            }

            else
                Logging.Write(LogLevel.Debug, "{0} was not found in the NPC list", npcName);
        }
        else
        {
            Logging.Write(LogLevel.Debug, "{0} was not found in the user list", playerName);
        }
    }
 

    /// <summary>
    /// Resolves both the NPC and the race from description strings, but only the NPC result gates
    /// the spawn. The race value is passed on as resolved.
    /// </summary>
    [Command("spawn.npc", "*", "Spawns AI near the player", "playername", "npcname")]
    public void SpawnNPCNamed(string playerName, string npcName, string npcRace , string actorname)
    {
        var a = accountService.GetAccountByPlayername(playerName);
        var p = a?.ActiveActor;
        if (p != null)
        {
            var npc = Server76.Common.Extensions.FromDescriptionString<FormIDRemapper.FormIndexLists.NPCs>(npcName);
            var race = Server76.Common.Extensions.FromDescriptionString<FormIDRemapper.FormIndexLists.RaceList>(npcRace);

            if (npc != default)
            {
                // The motion component provides the LocationId, so the spawn lands in the player's
                // current location.
                var rc = p.GetComponent<RemoteServerActorMotionComponent>();
                // The spawn takes a fresh ID from the NPC pool and copies the player's position.
                // The remaining literal arguments are passed through unchanged.
                worldState.CreateSpawn(worldState.PoolService.GetFreeID(PoolTypes.NPC),1923035,false, new System.Numerics.Vector3(p.Position.X, p.Position.Y, p.Position.Z), actorname, npc, null,race,true, npc, rc.MotionComponent.LocationId,new System.Numerics.Vector3(0, 0, 0), 0,false, false,false,false,false,
                                0,
                                0,
                                0,
                                0,
                                0,
                                150, false,false,false,1f,5,50, 0);

                return;
            }

            else
                Logging.Write(LogLevel.Debug, "{0} was not found in the NPC list", npcName);
        }
        else
        {
            Logging.Write(LogLevel.Debug, "{0} was not found in the user list", playerName);
        }
    }

    /// <summary>
    /// NukeArea runs only when the account and its active actor exist. DeathFromAbove is called
    /// whether or not the player was found, with x and y as the vector's X and Y and Z set to 0.
    /// </summary>
    [Command("server.nuke", "*", "Nuke a given coordinate with countdown", "player", "cell x", "cell y")]
    public void Nuke(string playerName, int x, int y)
    {
        var p = accountService.GetAccountByPlayername(playerName);
        if (p != null)
        {
            if(p.ActiveActor != null)
                worldState.NukeZones.NukeArea(p, x, y);
        }
       
        worldState.QuestManager.DeathFromAbove(p, new Vector3(x, y, 0), false, Vector2.Zero, 0);

    }
    /// <summary>
    /// Forwards every argument unchanged to NukeZones.ShowTargetingMap. A missing player or actor
    /// makes the command do nothing and log nothing.
    /// </summary>
    [Command("server.targetmap", "*", "targeting map", "player","bool", "bool", "bool", "bool", "uint", "uint", "uint", "string")]
    public void ShowTargetingMap(string playerName, bool targetingMode, bool arvalue1, bool arvalue2, bool arvalue3, uint arvalue4, uint arvalue5, uint arvalue6, string mapTexture)
    {
        var p = accountService.GetAccountByPlayername(playerName);
        if (p != null)
        {
            if (p.ActiveActor != null)
                worldState.NukeZones.ShowTargetingMap(p, targetingMode, arvalue1, arvalue2, arvalue3, arvalue4, arvalue5, arvalue6, mapTexture);
        }

    }

    /// <summary>
    /// Hands the account, its active actor, the quest index, the stage and the event type straight
    /// to QuestManager.QuestEventTester.
    /// </summary>
    [Command("server.quest", "*", "event test", "player", "eventtype", "objtype")]
    public void QuestTest(string playerName, FormIDRemapper.FormIndexLists.Quests questindex, ushort stage, uint eventtype)
    {
        var p = accountService.GetAccountByPlayername(playerName);
        worldState.QuestManager.QuestEventTester(p, p.ActiveActor, questindex, stage, eventtype);



    }
    /// <summary>
    /// Hands the account, its active actor and the two objective codes straight to
    /// QuestManager.QuestObjectiveTester.
    /// </summary>
    [Command("server.objective", "*", "objective test", "player", "eventtype", "objtype")]
    public void ObjectiveTest(string playerName, short objevt, short objtype)
    {
        var p = accountService.GetAccountByPlayername(playerName);
        worldState.QuestManager.QuestObjectiveTester(p, p.ActiveActor, objevt, objtype);



    }

    /// <summary>
    /// Builds one report line per script and ends with a totals line. The whole report is both
    /// logged and returned. An empty result set returns a hint about the expected source folder
    /// instead.
    /// </summary>
    [Command("papyrus.verify", "*", "Parse all Papyrus source scripts and report load status")]
    public string VerifyPapyrusScripts()
    {
        var results = PapyrusSourceRepository.Shared.VerifyAll();
        if (results.Count == 0)
            return "No Papyrus source scripts found. Expected under <baseDir>\\Papyrus\\SourceScripts.";

        var sb = new StringBuilder();
        int ok = 0, failed = 0;
        // Sorting by Path gives a stable report order across runs.
        foreach (var r in results.OrderBy(item => item.Path))
        {
            // Any entry with a non-null Error counts as a failure and is listed by file name only.
            // Successful entries list the script name with its function and event counts.
            if (r.Error != null)
            { failed++; sb.AppendLine($"FAIL {System.IO.Path.GetFileName(r.Path)}: {r.Error}"); }
            else
            { ok++; sb.AppendLine($"OK   {r.ScriptName} ({r.Functions} fn, {r.Events} ev)"); }
        }
        sb.AppendLine($"--- {ok} ok, {failed} failed, {results.Count} total ---");

        Logging.Write(LogLevel.Information, sb.ToString());
        return sb.ToString();
    }

    /// <summary>
    /// Only the quest output of TryResolveTestQuest is used here. A null result from
    /// StartEventQuestForced is reported as no event class found.
    /// </summary>
    [Command("papyrus.start", "*", "Start an event quest and join the player so objectives display", "playername", "quest (fasnacht|mischief)")]
    public string StartPapyrusQuest(string playerName, string quest)
    {
        var account = accountService.GetAccountSessionByUsername(playerName);
        if (account == null)
            return "Unknown player " + playerName;

        FormIDRemapper.FormIndexLists.Quests which;
        string script;
        if (!TryResolveTestQuest(quest, out which, out script))
            return "Unknown quest '" + quest + "'. Use 'fasnacht' or 'mischief'.";

        var instance = worldState.StoryManager.StartEventQuestForced(which.GetFormID(), account);
        if (instance == null)
            return "Could not start " + which + " (no event class found).";

        return "Started " + which + " and joined " + playerName + ".";
    }

    /// <summary>
    /// Validates the player and the form id, raises any globals the quest's activation needs,
    /// force-starts the quest and joins the player. It can optionally teleport the player to the
    /// quest's root marker.
    /// </summary>
    [Command("startevent", "*", "Start any event quest by form id (its event class, else the generic public/shared event) and join the player; pass 'go' to also move them to the event",
        "playername", "formid", "go (optional)")]
    public string StartEventByForm(string playerName, string formId, string go = null)
    {
        var account = accountService.GetAccountSessionByUsername(playerName);
        var actor = account?.ActiveActor;
        if (actor == null)
            return $"Unknown player {playerName}";
        // Every "0x" is removed case-insensitively before hex parsing, so "0x003E4E89" and
        // "003e4e89" give the same value. A result of 0 is rejected as well as unparsable text.
        if (!uint.TryParse(formId.Replace("0x", "", System.StringComparison.OrdinalIgnoreCase),
                           NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var raw) || raw == 0)
            return $"'{formId}' is not a hex form id";
        var qust = worldState.DataService.Get<QUST>(raw);
        if (qust == null)
            return $"0x{raw:X8} is not a QUST";

        // satisfy the activation conjunction: raise its globals first
        List<string> bumped = new List<string>();
        // Globals whose GLOB record is missing are skipped, and globals already at or above the
        // needed value are left alone. For example, a need of 1 with a current value of 0 raises
        // the global to exactly 1 and adds "EditorId=1" to the reply.
        foreach (var (global, need) in worldState.StoryManager.GlobalsRequiredFor(raw))
        {
            var glob = worldState.DataService.Get<GLOB>(global);
            if (glob == null)
                continue;
            if (worldState.GlobalValues.GetValue((Globals)worldState.DataService.GetGLOBIndex(global)) >= need)
                continue;
            // The change is broadcast to everyone before the enable links are re-applied and
            // loaded cells refreshed. It is not persisted, which is why the reply says it lasts
            // only this run.
            worldState.QueueAll(worldState.GlobalValues.UpdateValueByFormId(global, need), null);
            worldState.StoryTellers.ApplyGlobalEnableLinks(global);
            worldState.CellManager.RefreshLoadedCellsEnableState();
            bumped.Add($"{glob.EditorId}={need}");
        }

        // The quest starts only after the globals are raised, so the start sees the satisfied
        // values.
        var instance = worldState.StoryManager.StartEventQuestForced(raw, account);
        if (instance == null)
            return $"Could not start {qust.EditorId} (0x{raw:X8}): no event class and it is not an Event/PublicEvent quest";

        var moved = "";
        // A null or different value for go skips the teleport.
        if (string.Equals(go, "go", System.StringComparison.OrdinalIgnoreCase))
        {
            // push the player to the event's root marker, slightly above it
            var rootTarget = worldState.ObjectManager[instance.qpRoot];
            // The live object's position is preferred, with the REFR record's stored position as
            // the fallback. The location comes from the live object, or Appalachia when it is not
            // tracked.
            var rootPos = rootTarget?.Position
                ?? worldState.DataService.Get<REFR>(instance.qpRoot)?.Position?.ToVector3();
            // When neither source yields a position, the player stays where they are and the reply
            // says so.
            if (rootPos is Vector3 target)
            {
                worldState.TeleportCell(actor, rootTarget?.LocationId ?? WorldStateService.Appalachia, target + new Vector3(0, 0, 64), false);
                moved = $", moved to its root 0x{instance.qpRoot:X8}";
            }
            else moved = " (no root marker position to move to)";
        }

        // The enabled suffix appears only when at least one global was raised.
        var enabled = bumped.Count == 0 ? "" : $"; enabled {string.Join(", ", bumped)} (this run — setglobal to keep)";
        return $"Started {qust.EditorId} (0x{raw:X8}) as {instance.GetType().Name}, joined {playerName}{moved}{enabled}";
    }

    /// <summary>
    /// With "run" or "top", matched case-insensitively, a slot runs immediately with "console" as
    /// its source. Any other value, including null, only reports the schedule.
    /// </summary>
    [Command("eventschedule", "*", "Show the next public event slot, or run one now: 'run' = a :20/:40 slot (regular public event), 'top' = a top-of-the-hour slot (seasonal event first)", "run|top (optional)")]
    public string EventSchedule(string mode = null)
    {
        var scheduler = worldState.PublicEvents;
        // A null PublicEvents means this world has no scheduler, so the command returns early.
        if (scheduler == null)
            return "The public event scheduler is not running on this world";
        if (string.Equals(mode, "run", System.StringComparison.OrdinalIgnoreCase))
            return scheduler.RunSlot(topOfHour: false, "console");
        if (string.Equals(mode, "top", System.StringComparison.OrdinalIgnoreCase))
            return scheduler.RunSlot(topOfHour: true, "console");

        // Every season candidate with its current on/off state
        var seasons = StoryManager.TopOfHourEvents.Select(item =>
        {
            // Each top-of-hour candidate is shown by its quest EditorId, or by its hex form id
            // when no QUST is found. It is "on" when its global is at least 1.
            var s = worldState.DataService.Get<QUST>(item.QuestForm);
            return $"{s?.EditorId ?? item.QuestForm.ToString("X8")}=" +
                   (worldState.GlobalValues.GetValue((Globals)worldState.DataService.GetGLOBIndex(item.GlobalForm)) >= 1 ? "on" : "off");
        });

        // The next slot is flagged as top of the hour when PublicEventScheduler.IsTopOfHour says
        // so.
        var next = scheduler.NextSlotTime;
        var top = PublicEventScheduler.IsTopOfHour(next) ? " (top of the hour)" : "";

        // The lazy seasons projection is evaluated here, inside string.Join. The slot time prints
        // as hours and minutes only.
        return $"Next public event slot {next:HH:mm}{top}; seasons: {string.Join(", ", seasons)}";
    }

    /// <summary>
    /// Sets a global, persists it, raises the LCP global-value story event, then re-applies enable
    /// links and refreshes loaded cells.
    /// </summary>
    [Command("setglobal", "*", "Set a GLOB for everyone and keep it across restarts (hex form id or EditorID); re-applies the global's QuestLinks EnabledWhile markers",
        "global", "value")]
    public string SetGlobal(string global, string value)
    {
        // The value is parsed with the invariant culture, so "0.5" works whatever the server
        // locale.
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return $"'{value}' is not a number";
        uint formId;
        // Text is treated as a hex form id only when it parses as hex and a GLOB exists at that
        // id; otherwise it is looked up as an EditorID. For example, "Beef" parses as 0xBEEF, but
        // with no GLOB there it is resolved by name. A null ESM gives 0.
        if (!uint.TryParse(global.Replace("0x", "", System.StringComparison.OrdinalIgnoreCase),
                           NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var raw)
            || worldState.DataService.Get<GLOB>(raw) == null)
            formId = worldState.ESM?.GetRawFormIdByEditorId(global, "GLOB") ?? 0;
        else
            formId = raw;
        // A form id of 0 means neither lookup succeeded.
        var glob = formId == 0 ? null : worldState.DataService.Get<GLOB>(formId);
        if (glob == null)
            return $"No GLOB '{global}'";

        // The new value is broadcast to everyone first, then saved with the EditorId, so it
        // survives restarts.
        worldState.QueueAll(worldState.GlobalValues.UpdateValueByFormId(formId, v), null);
        worldState.GlobalValues.Persist(formId, v, glob.EditorId);

        // The story event carries the global's form id in objectRefID2 and no actor.
        worldState.StoryManager.InvokeLCPGlobalValueEvent(true, new Server76.Logic.World.Managers.StoryManagerEventData { actor = null, objectRefID2 = formId });
        worldState.StoryTellers.ApplyGlobalEnableLinks(formId);
        worldState.CellManager.RefreshLoadedCellsEnableState();

        return $"{glob.EditorId} (0x{formId:X8}) = {v} (saved)";
    }

    /// <summary>
    /// Unlike startevent, this accepts a parsed 0 and relies on the running-quest lookup to reject
    /// unknown ids.
    /// </summary>
    [Command("stopevent", "*", "Stop a running event quest by form id (test teardown)", "formid")]
    public string StopEventByForm(string formId)
    {
        if (!uint.TryParse(formId.Replace("0x", "", System.StringComparison.OrdinalIgnoreCase),
                           System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var raw))
            return "'" + formId + "' is not a hex form id";
        // The raw form id is converted to a Quests index, which is the key of ActiveEventQuests.
        var which = (FormIDRemapper.FormIndexLists.Quests)worldState.DataService.GetQUSTIndex(raw);
        if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(which, out var instance))
            return $"0x{raw:X8} is not running";
        instance.ForceRetire();
        return $"Stopped {instance.GetType().Name} (0x{raw:X8})";
    }

    /// <summary>
    /// Starts the quest for the player if their actor has no instance of it, without checking
    /// whether that start succeeded. It then runs the numbered stage fragment from the resolved
    /// script.
    /// </summary>
    [Command("papyrus.stage", "*", "Run a Papyrus quest stage fragment to test source scripts", "playername", "quest (fasnacht|mischief)", "stage")]
    public string RunPapyrusStage(string playerName, string quest, ushort stage)
    {
        var account = accountService.GetAccountSessionByUsername(playerName);
        if (account == null)
            return "Unknown player " + playerName;

        FormIDRemapper.FormIndexLists.Quests which;
        string script;
        if (!TryResolveTestQuest(quest, out which, out script))
            return "Unknown quest '" + quest + "'. Use 'fasnacht' or 'mischief'.";

        // Start the quest if the player doesn't have it yet.
        if (account.ActiveActor.GetQuestInstance(which) == null)
            worldState.StoryManager.StartEventQuestForced(which.GetFormID(), account);

        // Each command creates its own PapyrusQuestRuntime over the shared worldState.
        var runtime = new PapyrusQuestRuntime(worldState);
        var ran = runtime.RunStageFragment(which, script, stage, account.ActiveActor);
        if (!ran)
            return $"No stage fragment {stage} on {script} (or script not found).";

        // The stage is padded to four digits, so stage 20 is reported as
        // Fragment_Stage_0020_Item_00.
        return $"Ran {script} Fragment_Stage_{stage:0000}_Item_00 for {playerName}.";
    }

    /// <summary>
    /// Checks only that the named source script exists; it neither starts the quest nor checks what
    /// RunEvent did. The success reply is therefore returned whenever the script is found.
    /// </summary>
    [Command("papyrus.event", "*", "Run a Papyrus source script event to test it", "playername", "quest (fasnacht|mischief)", "scriptName", "eventName")]
    public string RunPapyrusEvent(string playerName, string quest, string scriptName, string eventName)
    {
        var account = accountService.GetAccountSessionByUsername(playerName);
        if (account == null)
            return "Unknown player " + playerName;

        FormIDRemapper.FormIndexLists.Quests which;
        string script;
        if (!TryResolveTestQuest(quest, out which, out script))
            return "Unknown quest '" + quest + "'. Use 'fasnacht' or 'mischief'.";

        if (!PapyrusSourceRepository.Shared.TryGet(scriptName, out _))
            return "Source script '" + scriptName + "' not found.";

        var runtime = new PapyrusQuestRuntime(worldState);
        runtime.RunEvent(which, scriptName, eventName, account.ActiveActor, null);
        return $"Ran event {eventName} on {scriptName} for {playerName}.";
    }

    /// <summary>
    /// Uses the same forced start as startevent with a fixed form id, but raises no globals and
    /// moves no one.
    /// </summary>
    [Command("powerplant.start", "*", "Start the PowerPlantEvent public event and join the player", "playername")]
    public string StartPowerPlantEvent(string playerName)
    {
        var account = accountService.GetAccountSessionByUsername(playerName);
        if (account == null)
            return "Unknown player " + playerName;

        var instance = worldState.StoryManager.StartEventQuestForced(0x003E4E89, account);
        if (instance == null)
            return "Could not start PowerPlantEvent.";

        return "Started PowerPlantEvent and joined " + playerName + ".";
    }

    /// <summary>
    /// For each hard-coded marker, reports in turn whether its REFR is imported, whether it carries
    /// a qp_pve_enable script with a GameModeKeyword property, and whether ObjectManager currently
    /// tracks it. The names are labels for the output only.
    /// </summary>
    [Command("powerplant.diag", "*", "Diagnose why the qp_root marker trigger isn't firing PowerPlantEvent")]
    public string DiagnosePowerPlantTrigger()
    {
        // Each of the three qp_pve_enable markers.
        var markers = new (string Name, uint FormId)[]
        {
            ("Monongah", 0x0003BE08),
            ("ThunderMt", 0x0003BE0A),
            ("Poseidon", 0x0003D2A7),
        };

        var sb = new StringBuilder();
        foreach (var (name, formId) in markers)
        {
            sb.Append($"{name} (0x{formId:X8}): ");

            // A missing REFR ends that marker's line early, skipping the script and tracking
            // checks.
            var refr = worldState.DataService.Get<REFR>(formId);
            if (refr == null)
            {
                sb.AppendLine("NOT in DataService (REFR missing from imported DB).");
                continue;
            }

            // A missing adapter or scripts list is treated the same as no matching script, and the
            // script name is compared case-insensitively.
            var script = refr.Virtualmachineadapter?.Scripts?.FirstOrDefault(s => string.Equals(s.Scriptname, "qp_pve_enable", System.StringComparison.OrdinalIgnoreCase));
            if (script == null)
                sb.Append("REFR found, but NO qp_pve_enable VMAD script on it. ");
            else
            {
                var prop = script.Properties?.FirstOrDefault(p => p.Propertyname == "GameModeKeyword");
                // An absent property or object reference prints as 0x00000000.
                sb.Append($"qp_pve_enable script present, GameModeKeyword=0x{prop?.Data?.ObjectData?.FormID ?? 0:X8}. ");
            }

            // Whether ObjectManager currently tracks this marker.
            var loaded = worldState.ObjectManager[formId];
            sb.Append(loaded == null
                ? "NOT currently tracked/spawned by ObjectManager (never ticked, or not yet loaded near a peer)."
                : $"Tracked, CanActivate={loaded.CanActivate}, Position={loaded.Position}.");
            // Ends the line so each marker gets exactly one line of output.
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Like the other power plant commands, this needs a running instance stored under
    /// PowerPlantEvent and typed as PowerPlantEvent. A false from ForceRepairOne covers an unknown
    /// subsystem or one already complete.
    /// </summary>
    [Command("powerplant.repairone", "*", "Repair one support object of a PowerPlantEvent subsystem for testing", "subsystem (Reactor|Generator|Cooling)")]
    public string RepairOnePowerPlant(string subsystem)
    {
        if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(FormIDRemapper.FormIndexLists.Quests.PowerPlantEvent, out var instance) || instance is not PowerPlantEvent plant)
            return "PowerPlantEvent is not running.";

        if (!plant.ForceRepairOne(subsystem))
            return "Could not repair " + subsystem + " (unknown or already complete).";

        return "Repaired one " + subsystem + " object.";
    }

    /// <summary>
    /// Uses the same running-instance guard. A false from ForceCompleteSubsystem covers an unknown
    /// subsystem or one already complete.
    /// </summary>
    [Command("powerplant.repair", "*", "Force-complete a PowerPlantEvent subsystem's repair objective for testing", "subsystem (Reactor|Generator|Cooling)")]
    public string RepairPowerPlantSubsystem(string subsystem)
    {
        if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(FormIDRemapper.FormIndexLists.Quests.PowerPlantEvent, out var instance) || instance is not PowerPlantEvent plant)
            return "PowerPlantEvent is not running.";

        if (!plant.ForceCompleteSubsystem(subsystem))
            return "Could not complete " + subsystem + " (unknown or already complete).";

        return "Completed " + subsystem + " repair objective.";
    }

    /// <summary>
    /// The int argument is cast to uint, so -1 becomes 4294967295. The reply reports how many
    /// objects ForceSetAllPipeState changed.
    /// </summary>
    [Command("powerplant.pipestate", "*", "Set every PowerPlantEvent support object to a synced script state (to find the broken-state index)", "state")]
    public string SetPowerPlantPipeState(int state)
    {
        if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(FormIDRemapper.FormIndexLists.Quests.PowerPlantEvent, out var instance) || instance is not PowerPlantEvent plant)
            return "PowerPlantEvent is not running.";
        var changed = plant.ForceSetAllPipeState((uint)state);
        return $"Set {changed} support objects to synced state {state}.";
    }

    /// <summary>
    /// ForceRestart returns nothing, so the reply only says a restart was attempted.
    /// </summary>
    [Command("powerplant.restart", "*", "Activate the control-room terminal to restart the plant (needs all subsystems repaired) for testing")]
    public string RestartPowerPlant()
    {
        if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(FormIDRemapper.FormIndexLists.Quests.PowerPlantEvent, out var instance) || instance is not PowerPlantEvent plant)
            return "PowerPlantEvent is not running.";

        plant.ForceRestart();
        return "PowerPlantEvent restart attempted.";
    }

    /// <summary>
    /// Passes a null account, so no player is joined to the quest.
    /// </summary>
    [Command("v94.start", "*", "Start the V94 vault door/rotation controller (no player join needed)")]
    public string StartV94()
    {
        if (worldState.StoryManager.StartEventQuestForced(0x0000E79A, null) == null)
            return "Could not start V94.";

        return "Started V94.";
    }

    /// <summary>
    /// The reply reads ActiveMission back after the call instead of echoing the requested number.
    /// </summary>
    [Command("v94.open", "*", "Force V94 to open a specific mission for testing", "mission (1-3)")]
    public string OpenV94Mission(int mission)
    {
        if (!worldState.QuestManager.ActiveEventQuests.TryGetValue(FormIDRemapper.FormIndexLists.Quests.V94, out var instance) || instance is not V94 v94)
            return "V94 is not running.";

        v94.ForceOpenMission(mission);
        return $"V94 active mission is now {v94.ActiveMission}.";
    }
}
