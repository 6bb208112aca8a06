/*
 * Admin console commands for the running game server, each bound to a command name, description
 * and argument labels through the Command attribute. Most look up a player by name through
 * accountService, then act on a worldState manager (quests, weather, cells, workshops,
 * inventories, power armor) or queue a message to one client or to all of them. Form ids and
 * object ids are parsed as hex with no prefix; EventDebug alone also strips a "0x" prefix. Void
 * commands report only through Logging, while string-returning commands hand their result text
 * back to the caller. Shared state lives on the class: lastDynWeatherRadius is read and written
 * under a lock, and restart replaces ServerReference and serverThread.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;


using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.Cells;
using System.Globalization;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data;

public partial class ConsoleCommands
{
    /// <summary>
    /// Resolves the session by player name and asks the quest manager to drop a briefcase container
    /// for it; the log line is written whatever the drop does.
    /// </summary>
    [Command("server.briefcase", "*", "player")]
    public void GetBriefcase(string playerName)
    {
        var accountSession = accountService.GetAccountByPlayername(playerName);
        worldState.QuestManager.DropBriefcase(accountSession);
        Logging.Write(LogLevel.Info, "Briefcase container drop");
    }

    [Command("server.weather", "*", "Weather test", "weather", "region")]
    public void ChangeWeather(string weather, uint region)
    {
        // The hex value is cast straight to WeatherTypes, so any parsable number goes through even
        // without a matching enum member; "2BDCA8" becomes 0x2BDCA8. A parse failure only logs.
        if (uint.TryParse(weather, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var weatherForm))
        {
            worldState.SkyTesting(region, (WeatherTypes)weatherForm);
            Logging.Write(LogLevel.Info, "Weather change received for region {0}", region);
        }
        else
        {
            Logging.Write(LogLevel.Info, "Weather change error");
        }
    }

    // Dynamic weather domes (nuking): form is the WTHR form id (hex, no prefix, like the
    // other commands here) and region is the dynamic-nuke slot, 38..40.
    [Command("server.dynweather", "*", "Centres a dynamic (nuke) weather dome on a player",
        "playername", "weather", "region", "radius")]
    public string ChangeDynamicWeather(string playerName, string weather = "2BDCA8", uint region = 38, uint radius = 3000 * 1)
    {
        // A missing session and a session with no active actor both end here with the same
        // message.
        var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
        if (actor is null) return $"No active actor for {playerName}";
        // This parse uses the invariant culture, while the older commands in this file use the
        // current culture.
        if (!uint.TryParse(weather, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var weatherForm))
            return "Weather must be a hex form id, e.g. 2BDCA8 (NewWeatherPostNukeBlast).";
        // Bounds are inclusive, so only 38, 39 and 40 pass.
        if (region < 38 || region > 40) return "Region must be a dynamic nuke slot: 38, 39 or 40 (0x26-0x28).";
        if (radius == 0) return "Radius must be positive.";

        // A repeat of the last radius sent for this slot is nudged up by one, so every
        // command reaches the client as a change.
        lock (lastDynWeatherRadius)
        {
            // Example: radius 3000 sent twice on slot 38 stores 3000, then 3001. A third 3000
            // differs from the stored 3001, so it goes out unchanged. The lock keeps the check and
            // the store together when commands overlap.
            if (lastDynWeatherRadius.TryGetValue(region, out var lastRadius) && lastRadius == radius) radius++;
            lastDynWeatherRadius[region] = radius;
        }
        // Only X and Y of the player's position are sent; height plays no part in the dome.
        var center = actor.Position;
        worldState.WeatherManager.SetWeather(region, (WeatherTypes)weatherForm,
            true, center.X, center.Y, radius);

        // X8 pads the form to eight hex digits, and the slot is shown in both decimal and hex,
        // e.g. "slot 38 (0x26)".
        var message = $"Dynamic weather {weatherForm:X8} on slot {region} (0x{region:X2}) centred on {actor.Name} at " +
                      $"({center.X:0}, {center.Y:0}), radius {radius:0}.";
        Logging.Write(LogLevel.Attention, message);
        return message;
    }

    [Command("server.musictype", "*", "music type test", "player", "music")]
    public void AddMusicType(string playerName, string music)
    {
        var accountSession = accountService.GetAccountByPlayername(playerName);
        // Same hex parse as the weather command. The music value is passed raw to
        // MusicTypeTesting, and a parse failure only logs.
        if (uint.TryParse(music, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var music1))
        {
            worldState.MusicTypeTesting(accountSession, music1);
            Logging.Write(LogLevel.Info, "Music type {0} sent", music);
        }
        else
        {
            Logging.Write(LogLevel.Info, "Music type error");
        }
    }

    [Command("server.sendav", "*", "actor values test", "player", "formid", "float", "bool", "float", "float", "float", "short")]
    public void SendAV(string playerName, uint AVForm, float floatVal, bool boolVal, float permVal, float tempVal, float damageVal, short shortVal)
    {
        // The form id arrives already as a number, so every value is forwarded unchanged to
        // SetActorValue on the player's active actor.
        var accountSession = accountService.GetAccountByPlayername(playerName);
        accountSession.ActiveActor.SetActorValue(AVForm, floatVal, boolVal, permVal, tempVal, damageVal, shortVal);
        Logging.Write(LogLevel.Info, "AVIF {0} sent", AVForm);
    }

    [Command("insult", "*", "insult everyone")]
    public void PlayInsult()
    {
        // One world call sends the insult to every player; this method takes no target.
        worldState.InsultEveryone();
        Logging.Write(LogLevel.Info, "Insult played to all players");
    }

    [Command("fakeplayer", "*", "fake player at actor", "player", "newplayer", "isfemale")]
    public void FakePlayer(string playerName, string newPlayerName, bool isFemale)
    {
        var accountSession = accountService.GetAccountByPlayername(playerName);
        // The fake player is spawned at the named player's current position and location id.
        worldState.Spawners.CreateFakePlayer(true, newPlayerName, accountSession.ActiveActor.Position, accountSession.ActiveActor.LocationId);
        Logging.Write(LogLevel.Info, "Creating fake player {0}", newPlayerName.ToString());
    }

    [Command("scriptobject", "*", "test script object", "object", "state")]
    public void ScriptObject(string objectName, uint state)
    {
        // Parse failure does nothing. On success, the object's synced state list is replaced by a
        // one-element list holding the given state.
        if (uint.TryParse(objectName, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var objectId))
        {
            worldState.ObjectManager[objectId].UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [state]);
        }
    }

    [Command("scriptobjectp", "*", "test script object", "object", "state")]
    public void ScriptObjectPlayer(string objectName, uint state)
    {
        var account = accountService.GetAccountByPlayername(objectName);
        if (account == null)
        {
            return;
        }

        // The target is the peer actor matching the player's entity id. Each lookup that comes
        // back null ends the command silently.
        var player = account.ActiveActor == null ? null : worldState.ActorManager.GetPeerActor(account.ActiveActor.EntityId);

        if (player == null)
        {
            return;
        }

        player.UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [state]);
    }

    [Command("kill", "*", "kill actor", "actor")]
    public void KillActor(string objectName)
    {
        // Both a hex parse and a non-null ResolveActor result are needed before the actor is
        // killed with the given reason text.
        if (UInt32.TryParse(objectName, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var objectId) &&
            ResolveActor(objectId, objectName) is { } actor)
        {
            actor.SetDead("Death by console command", false, false, true, false);
        }
    }

    [Command("server.restart", "*", "Restarts the server")]
    public void restart()
    {
        Logging.Write(LogLevel.Info, "Restarting the server via API trigger");
        // The stop is requested before Dispose. The main loop sees it within a second, saves and
        // drops the server from the ServiceHost, so the next GetService makes a new instance. It
        // runs on a new thread, so this command call returns.
        ServerReference = ServiceHost.GetService<Server>(true)!;
        ServerReference.RequestStop();
        // Polls every 100 ms with no timeout, so this call blocks until the main loop clears
        // ServerRunning.
        while (ServerReference.ServerRunning)
            Thread.Sleep(100);
        ServerReference.Dispose();
        ServerReference = ServiceHost.GetService<Server>(true)!;
        serverThread = new Thread(ServerReference.Run);
        serverThread.Start();
    }

    [Command("eventtest", "*", "event testing trigger")]
    public void TestEvent()
    {
        // Takes the running event quest straight from ActiveEventQuests by its remapped form index
        // and calls its test entry point.
        var eventquest1 = worldState.QuestManager.ActiveEventQuests[FormIDRemapper.FormIndexLists.Quests.HowToWinFriendsandInfluenceRaiders];
        eventquest1.TestingEntryPoint();
    }

    [Command("eventdebug", "*", "Run a running event's own test shortcut (e.g. 'eventdebug 0049886E protectrons' finishes every Fasnacht protectron task)",
        "formid", "action", "playername (optional)")]
    public string EventDebug(string formId, string action, string? playerName = null)
    {
        // The "0x" prefix is stripped case-insensitively, so "0x0049886E" and "0049886E" parse the
        // same way. A result of zero is rejected too.
        if (!uint.TryParse(formId.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var questForm) || questForm == 0)
        {
            return $"'{formId}' is not a hex form id";
        }

        // Linear search over running events by form id; the first match wins.
        var quest =
            worldState.QuestManager.ActiveEventQuests.Values.FirstOrDefault(quest => quest.GetFormID() == questForm);
        if (quest is null)
        {
            return $"No running event 0x{questForm:X8}";
        }

        // The player is optional. If a name is given it must resolve; an empty name passes a null
        // player to the quest.
        Actor? player = null;
        if (!string.IsNullOrEmpty(playerName))
        {
            player = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
            if (player is null) return $"Unknown player {playerName}";
        }

        // A null action becomes an empty string. A null result from the quest means it has no such
        // action and yields the message built from the quest's runtime type name.
        return quest.DebugCommand(action ?? "", player) ?? $"{quest.GetType().Name} has no debug action '{action}'";
    }

    [Command("unarmed", "*", "How players' fists reach the client: row (default: " +
        "equipped UnarmedHuman item; punches register but weapon swaps are blocked with 'You cannot " +
        "unequip this item'), none (no fist item, as retail; client sends no punch hits) or carried " +
        "(owned but unequipped; CRASHES the Pip-Boy inventory). Applies to everyone online now.", "mode")]
    public string Unarmed(string mode)
    {
        // Matching ignores case, and a null mode becomes empty. An unknown word keeps the current
        // mode, so the command still reapplies that mode to everyone and reports it.
        var requested = (mode ?? "").ToLowerInvariant();
        InventorySystem.PlayerUnarmed = requested switch
        {
            "carried" => InventorySystem.PlayerUnarmedMode.Carried,
            "row" => InventorySystem.PlayerUnarmedMode.Row,
            "none" => InventorySystem.PlayerUnarmedMode.None,
            _ => InventorySystem.PlayerUnarmed
        };
        foreach (var account in worldState.ActorManager.GetPeers())
        {
            // Each online peer's active actor, possibly null, is handed to ResetPlayerUnarmed so
            // the mode takes effect at once.
            worldState.Inventories.ResetPlayerUnarmed(account?.ActiveActor);
        }
        return $"Player unarmed mode: {InventorySystem.PlayerUnarmed}";
    }

    [Command("moverefr", "*", "move refr", "entityId", "x", "y", "z")]
    public void MoveRefr(string objectName, float x = 0, float y = 0, float z = 0)
    {
        // An unparsable id sends nothing. Otherwise every client is told the reference moved, with
        // zero angle and a zero second entity. Omitted coordinates default to the origin.
        if (uint.TryParse(objectName, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var objectId))
        {
            worldState.QueueAll(MessageTransformer.New<RefrMovedMessage>(item =>
            {
                item.Entity1 = objectId;
                item.Entity2 = 0;
                item.Angle = Vector3.Zero;
                item.Position = new Vector3 { X = x, Y = y, Z = z };
            }));
        }
    }

    [Command("loadcell", "*", "load cell", "actor")]
    public void LoadCell(string playerName)
    {
        var account = accountService.GetAccountByPlayername(playerName);
        // Finds the cell for the player's current grid and loads its objects.
        var cell = worldState.CellManager.GetCellByGrid(account.ActiveActor.CurrentCell);
        worldState.CellManager.LoadCellObjects(cell, account.ActiveActor.CurrentCell, false, 0xFFFFFFFF);
    }

    [Command("loadcellxy", "*", "load cell", "x", "y")]
    public void LoadCell(int x, int y)
    {
        // Exterior load by grid coordinates: the first flag is false and the id is 0.
        worldState.CellManager.LoadCell(false, 0, new CellGrid(x, y), false);
    }

    [Command("loadcellint", "*", "load cell", "cellId")]
    public void LoadCellInterior(string cellId)
    {
        if (uint.TryParse(cellId, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var cellIdValue))
        {
            // Interior load: the first flag is true, with the parsed cell id and a zero grid.
            worldState.CellManager.LoadCell(true, cellIdValue, CellGrid.zero, false);
        }
    }

    [Command("workshop", "*", "playername")]
    public void CreateWorkshop(string playerName)
    {
        var account = accountService.GetAccountByPlayername(playerName);
        // Takes a fresh entity id from the pool and sets up a fully simulating workshop at the
        // player's position and location with default rotation.
        var entityId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
        worldState.WorkshopNetManager.SetupWorkshop(entityId, 0x39FC34, 1, 42, 0xA, account.ActiveActor.Position, default,
            WorkshopState.FullySimulating, account.ActiveActor.LocationId, 0x39FC34, null);
    }


    [Command("forcedaily", "*", "force update daily content")]
    public void ForceDaily()
    {
        // Forces the quest manager's daily-content update at once.
        worldState.QuestManager.TriggerDaily();
    }

    [Command("loadcamp", "*", "playername", "codes", "quickcamp")]
    public void LoadCamp(string playerName, uint codes)
    {
        var account = accountService.GetAccountByPlayername(playerName);

        // Two actor values on the player are set before the result message is sent.
        account.ActiveActor!.SetActorValue(788, 0, false, 0, 0, 0, 1);
        account.ActiveActor.SetActorValue(912, 0, false, 0, 0, 0, 1);

        // The raw number is cast to WorkshopPlacementErrors and sent to that player only as a camp
        // creation result. IsQuickCamp is always false here.
        worldState.QueueService.Queue(account, MessageTransformer.New<CampCreationResultMsg>(item =>
        {
            item.WorkshopCode = (WorkshopPlacementErrors)codes;
            item.IsQuickCamp = false;
        }));
    }

    // How much a camp build / move / quick-deploy actually costs this player right now.
    [Command("campcost", "*", "what a C.A.M.P. placement/move costs this player right now", "playername")]
    public void CampCost(string playerName)
    {
        var account = accountService.GetAccountByPlayername(playerName);
        if (account?.ActiveActor is null)
        {
            Logging.Write(LogLevel.Attention, "campcost: no such player {0}", playerName);
            return;
        }
        // Only logs. Caps come from currency entry 15, or 0 if that entry is absent. Level falls
        // back to 0 when there is no player session.
        var cost = worldState.WorkshopNetManager.ComputeCampPlacementCost(account);
        uint caps = account.ActiveActor.Inventory.Currencies.TryGetValue(15, out var c) ? c : 0;
        Logging.Write(LogLevel.Attention, "campcost: {0} would pay {1} caps for a C.A.M.P. placement (holds {2}, level {3})",
            playerName, cost, caps, account.PlayerSession?.Level ?? 0);
    }

    [Command("perks", "*", "playername")]
    public void perks(string playerName)
    {
        var account = accountService.GetAccountByPlayername(playerName);


        // Queues a message to this player alone with m_ignoreReqs set to true.
        worldState.QueueService.Queue(account, MessageTransformer.New<TogglePerkCardReqsMsg>(item =>
        {
            item.m_ignoreReqs = true;
        }));
    }

    // Asks a client to dump its own actor's info to its log.
    [Command("dump", "*", "playername")]
    public void levelup(string playerName)
    {
        var account = accountService.GetAccountByPlayername(playerName);

        // Both actor reference fields carry the player's own entity id, and the log reason is
        // tagged "S76".
        worldState.QueueService.Queue(account, MessageTransformer.New<DumpActorInfoToLog>(item =>
        {
            item.ActorRefID1 = account.ActiveActor.EntityId;
            item.ActorRefID2 = account.ActiveActor.EntityId;
            item.m_logReason = "S76";
        }));
    }

    // Carried weight vs limit for one player, plus their heaviest stacks - to see what is
    // being (or not being) counted for encumbrance.
    [Command("weightreport", "*", "Show the server's carried weight, carry limit and the heaviest inventory stacks",
        "playername")]
    public string WeightReport(string playerName)
    {
        var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
        if (actor?.Inventory is null) return $"No active actor for {playerName}";

        // For each stack it pairs the weight the actor counts with the base per-unit weight and
        // drops zero-base items. It sorts by counted weight, breaks ties by base weight times
        // count, and keeps the top 12.
        var heaviest = actor.Inventory.GetAllItems()
            .Select(i => (i, counted: actor.GetCarriedWeight(i), weight: worldState.DataService.GetItemWeight(i.ItemFormID)))
            .Where(r => r.weight > 0)
            .OrderByDescending(r => r.counted)
            .ThenByDescending(r => r.weight * r.i.Count)
            .Take(12)
            .Select(r =>
            {
                var pa = r.i.ExtraDataList?.OfType<ExtraDataPowerArmorInventoryItem>().FirstOrDefault();
                // Adds " worn" for equipped stacks. Power armor data adds " PA" when
                // VisibleInventory is set and " PA-attached" otherwise.
                var paTag = (r.i.IsEquipped ? " worn" : "") + (pa is not null ? pa.VisibleInventory ? " PA" : " PA-attached" : "");
                var instance = worldState.ItemWeights.InstanceWeight(r.i);
                // Flags mods only when the instance weight differs from base by more than 0.01.
                // Example: base 10, instance 8 gives " (mods 10->8 ea)".
                var bonus = MathF.Abs(instance - r.weight) > 0.01f
                    ? $" (mods {r.weight:0.##}->{instance:0.##} ea)" : "";
                // A stack counted as 0 shows its uncounted base total instead, e.g. x3 at base 2
                // prints "= 0 (not counted, base 6)".
                return $"{r.i.ItemFormID:X8} x{r.i.Count} = {r.counted:0.#}{(r.counted == 0 ? $" (not counted, base {r.weight * r.i.Count:0.#})" : bonus)}{paTag}";
            });
        var overEnc = actor.IsOverEncumbered();
        // Only positive reductions are listed, named by AVIF EditorId with "STAT_WeightReduction"
        // removed, else by hex key. Example: STAT_WeightReductionAmmo at 90 prints "Ammo -90%".
        var reductions = worldState.ItemWeights.ReductionValues(actor)
            .Where(r => r.Value > 0)
            .Select(r => $"{worldState.DataService.Get<AVIF>(r.Key)?.EditorId ?? r.Key.ToString("X8")}".Replace("STAT_WeightReduction", "") + " -"
                + $"{r.Value:0}%")
            .ToArray();
        var reductionList = reductions.Length > 0 ? " Reductions: " + string.Join(", ", reductions) + "." : " No weight reductions.";
        // Summary line: carried against limit, the over-encumbered flag, the reductions, then the
        // heaviest stacks joined by " | ".
        return $"Carried {actor.GetCarriedWeight():0.#} / max {actor.GetCarryWeightLimit():0.#}" +
               $"{(overEnc ? " OVERENCUMBERED" : "")}.{reductionList} Heaviest: " + string.Join(" | ", heaviest);
    }

    [Command("nearestpa", "*", "Show the nearest power armor frames (spawned + ESM-placed); 'tp' teleports you next to the closest",
        "playername", "action")]
    public string NearestPowerArmor(string playerName, string action = "")
    {
        var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
        if (actor is null) return $"No active actor for {playerName}";
        var found = worldState.PowerArmor.FindPowerArmorFrames(actor);
        if (found.Count == 0) return "No power armor frames found.";
        // Shows the first five frames in the order returned. A distance of float.MaxValue marks a
        // frame with no usable distance, so its location id is printed instead. Distances are
        // divided by 100 and shown as metres.
        var lines = found.Take(5).Select(x => x.Item2 != float.MaxValue
            ? $"{x.Item1.Id:X8} {x.Item1.Name} [{(x.Item1.Spawned ? "spawned" : "placed")}] {x.Item2 / 100:0} m {CompassDirection(actor.Position, x.Item1.Position)} at {x.Item1.Position.X:0},{x.Item1.Position.Y:0},{x.Item1.Position.Z:0}"
            : $"{x.Item1.Id:X8} {x.Item1.Name} [{(x.Item1.Spawned ? "spawned" : "placed")}] in location {x.Item1.LocationId:X8} at {x.Item1.Position.X:0},{x.Item1.Position.Y:0},{x.Item1.Position.Z:0}");
        if (!string.Equals(action, "tp", StringComparison.OrdinalIgnoreCase))
        {
            return $"{found.Count} power armor frames (you: location {actor.LocationId:X8} at {actor.Position.X:0},{actor.Position.Y:0}). Nearest: "
                   + string.Join(" | ", lines) + "  (nearestpa tp to go there)";
        }
        // The first entry is taken as the closest. The landing point is 200 units lower in Y and
        // 50 units higher in Z than the frame.
        var closest = found[0].Item1;
        var tpPos = new Vector3(closest.Position.X, closest.Position.Y - 200f, closest.Position.Z + 50f);
        // When both are in the same location, or both in Appalachia, a plain teleport is enough;
        // otherwise the player is moved by cell teleport into the frame's location.
        if (closest.LocationId == actor.LocationId
            || (closest.LocationId == WorldStateService.Appalachia && actor.LocationId == WorldStateService.Appalachia))
        {
            worldState.Teleport(actor, tpPos);
        }
        else
        {
            worldState.CellManager.TeleportCell(actor, closest.LocationId, tpPos);
        }
        return $"Teleporting to {closest.Id:X8} {closest.Name} [{(closest.Spawned ? "spawned" : "placed")}] at {closest.Position.X:0},{closest.Position.Y:0},{closest.Position.Z:0}";
    }

    [Command("papaint", "*", "Atom shop power armor paint for Nuclear Winter power armor: 'list', 'clear', or a paint name",
       "playername", "paint")]
    public string PowerArmorPaint(string playerName, string paint = "list")
    {
        var actor = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor;
        if (actor is null) return $"No active actor for {playerName}";
        var manager = worldState.PowerArmor;
        // An empty or whitespace paint, or "list", lists all paints. A current value of 0 shows as
        // "none", and any other value is shown by the short name from its ENTM EditorId.
        if (string.IsNullOrWhiteSpace(paint) || paint.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            var paints = manager.ListPowerArmorPaints();
            var current = actor.PowerArmorPaint != 0 ? PowerArmorManager.PaintShortName(worldState.DataService.Get<ENTM>(actor.PowerArmorPaint)?.EditorId) : "none";
            return $"Current: {current}. {paints.Count} paints: " + string.Join(", ", paints.Select(p => p.Name));
        }
        if (paint.Equals("clear", StringComparison.OrdinalIgnoreCase) || paint.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            // A stored value of 0 means no paint. Each change requests a player save so the choice
            // persists.
            actor.PowerArmorPaint = 0;
            worldState.RequestPlayerSave(actor, "power armor paint");
            return "Power armor paint cleared (factory finish).";
        }
        // FindPowerArmorPaint returns 0 for no match, which is reported rather than stored.
        var id = manager.FindPowerArmorPaint(paint);
        if (id == 0) return $"No power armor paint matches '{paint}'. Use: papaint list";
        actor.PowerArmorPaint = id;
        worldState.RequestPlayerSave(actor, "power armor paint");
        return $"Power armor paint set to {PowerArmorManager.PaintShortName(worldState.DataService.Get<ENTM>(id)?.EditorId)} (applies to power armor you enter in Nuclear Winter).";
    }
}
