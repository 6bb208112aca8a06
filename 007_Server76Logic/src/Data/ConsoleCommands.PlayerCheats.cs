/*
 * Console command handlers for admin and test actions on players, NPCs, AI and global modes. Each
 * public method with a Command attribute takes the typed arguments. Most then resolve a username
 * through accountService to an AccountSession and its ActiveActor, and call into worldState, a
 * service or a static flag. Some private helpers are shared: ParseFormID turns typed ids into
 * numbers for the item commands, TryValidateItemAmount checks counts before inventory adds, and
 * ResolvePlayerOrActor picks a target by username or entity hex. Handlers either return a status
 * string for the console or only log, and many end silently when no session matches the name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.Common.Commands;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services;

namespace Server76.Logic.Data
{
    public partial class ConsoleCommands
    {
        /// <summary>
        /// Sends the text through ChatService under the sender label "SERVER"; the returned string
        /// is what the console prints.
        /// </summary>
        [Command("server.say", "*", "Broadcast a global chat message to all players", ["message"])]
        public string ServerSay(string message)
        {
            ServiceHost.GetService<ChatService>().BroadcastServerMessage(message, "SERVER");
            return "Message sent";
        }

        [Command("removemarkers", "*", "Sets all markers to unavailable for a given user", ["playername"])]
        public void RemoveMarkers(string playerName)
        {
            // A null session means no player matched the name, and the command ends here without
            // any log.
            AccountSession session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;
            
            if (session != null)
            {
                // Each marker key already on the active actor is overwritten with Unavailable;
                // markers the actor has no entry for are untouched.
                foreach (uint reference in session.ActiveActor.MapMarkers.Keys)
                {
                    session.ActiveActor.MapMarkers[reference] = MapMarkerFlags.Unavailable;
                }

                // The flags above only change server state; queuing the full marker set to the
                // player's session is what carries the change to that player.
                worldState.QueueService.Queue(session, session.ActiveActor.GetMapMarkers());
            }
        }


        [Command("saveall", "*", "Save all players",[])]
        public void ForceSave()
        {
            worldState.SaveAllPlayers();
        }

        [Command("damage", "*", "Damages a given player", ["playername", "damage"])]
        public void DoDamage(string playerName, float dmg)
        {
            AccountSession session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;
            // The player is passed as both victim and source of the damage, so the hit is
            // attributed to the player themself.
            session?.ActiveActor.ApplyDamage(dmg, session.ActiveActor, 0, 1, false);
        }

        [Command("tcl", "*", "Toggle clipping mode", ["playername"])]
        public void TCL(string playerName)
        {
            var session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;

            // The toggle runs inside UpdateComponent on the core snapshot component; ProcessMe is
            // set on every toggle, and GhostForTeammates follows Ghost, so one call flips both
            // together.
            session.ActiveActor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.Ghost = !item.Ghost;
                item.ProcessMe = true;
                item.GhostForTeammates = item.Ghost;
                Logging.Write(LogLevel.Info, "Setting TCL to {0} for account {1}", item.Ghost, playerName);
            });

        }

        [Command("tgm", "*", "Toggle god mode", ["playername"])]
        public void TGM(string playerName)
        {
            var session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;

            var tmpSession = session;
            var actor = tmpSession.ActiveActor;
            // God mode is a plain flag flip on the actor, so running the command twice returns it
            // to where it started.
            actor.GodMode = !actor.GodMode;
            Logging.Write(LogLevel.Info, "Setting TGM to {0} for account {1}", actor.GodMode, playerName);
        }


        [Command("irradiate", "*", "Iradiates a given player", ["playername", "radiation"])]
        public void DoRads(string playerName, float rads)
        {
            AccountSession session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;
            // The amount is handed straight to ApplyRadiation with no range check here.
            session?.ActiveActor.ApplyRadiation(rads);
        }

        [Command("deradiate", "*", "Removes radiation from a given player", ["playername", "radiation"])]
        public void UnRad(string playerName, float rads)
        {
            AccountSession session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;
            session?.ActiveActor.RemoveRadiation(rads);
        }

        [Command("additem", "*", "AddItem", ["username", "formId", "amount"])]
        public void AddItem(string playerName, string formId, int amount = 1)
        {
            AccountSession session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;
            if (session != null)
            {
                // ParseFormID returns 0 for text it cannot read, so 0 doubles as the invalid
                // marker and the id 0 itself can never be added.
                uint val = ParseFormID(formId);
                if (val > 0)
                {
                    // amount is passed by ref: a too-large value is clamped in place and the add
                    // still goes ahead, while zero or a negative value ends the command.
                    if (!TryValidateItemAmount(ref amount))
                        return;

                    worldState.Inventories.AddItem(session.ActiveActor.EntityId, val, amount);
                    Logging.Write(LogLevel.Info, "Added item id: {0} to {1}", val.ToHex(), session.ActiveActor.EntityId.ToHex());
                }
                else
                {
                    Logging.Write(LogLevel.Info, "Invalid item id: {0}", val.ToHex());
                }
            }
            else
            {
                Logging.Write(LogLevel.Info, "User not found: {0}", playerName);
            }
        }

        /// <summary>
        /// Checks an item count before it reaches the inventory. Values of 0 or less are refused
        /// with a log and return false. Values above 268435455 are lowered to it and return true,
        /// e.g. 300000000 becomes 268435455 and the caller adds that many. Anything from 1 to
        /// 268435455 passes unchanged.
        /// </summary>
        private static bool TryValidateItemAmount(ref int amount)
        {
            if (amount <= 0)
            {
                Logging.Write(LogLevel.Info,
                    "additem: amount must be 1 or more (got {0}) - nothing added.", amount);
                return false;
            }

            if (amount > 268435455)
            {
                Logging.Write(LogLevel.Info,
                    "additem: amount {0} exceeds the maximum stack of {1} - clamped.", amount, 268435455);
                amount = 268435455;
            }

            return true;
        }

        [Command("additemtonpc", "*", "AddItem", ["formId", "formId", "amount"])]
        public void AddItemToNPC(string npcID, string formId, int amount = 1)
        {
            // Both arguments go through ParseFormID, so the NPC may be typed in hex with or
            // without a 0x prefix; only the item id is tested against 0, and the NPC id is used as
            // parsed.
            uint npcIDLocal = ParseFormID(npcID);
            uint val = ParseFormID(formId);

            if (val > 0)
            {
                if (!TryValidateItemAmount(ref amount))
                    return;

                worldState.Inventories.AddItem(npcIDLocal, val, amount, -2, false, default, true, false, null, true, true);
            }
        }

        [Command("nextweather", "*", "Forces update of all weather regions", [])]
        public void PersuadeNextWeather()
        {
            // Makes the weather manager update every weather region now.
            worldState.WeatherManager.ForceWeatherUpdate();
        }

        [Command("additemomod", "*", "AddItem", ["username", "formId", "amount","omod"])]
        public void AddItem(string playerName, string formId, int amount = 1, params string[] omods)
        {
            AccountSession session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null) return;
            uint val = ParseFormID(formId);
            if (val > 0)
            {
                // Each typed OMOD id is parsed in order into omodList; one that cannot be read
                // becomes 0 and stays in the list.
                var omodList = new uint[omods.Length];
                for (int i = 0; i < omods.Length; i++)
                {
                    var mod = ParseFormID(omods[i]);
                    omodList[i] = mod;
                }

                // The item is added with one ExtraDataObjectInstance whose ModList holds, for each
                // OMOD, the index DataService reports for it, so the mods travel as indices rather
                // than form ids.
                if (session != null) worldState.Inventories.AddItem(session.ActiveActor.EntityId, val, 1,
                    3, true, default, false, true, [new ExtraDataObjectInstance()
                    {
                        ExtraDataType = ExtraData.ObjectInstance,
                        DurabilityRoll = 1,
                        ItemIndex = 0,
                        ItemInstanceLevel = 0,
                        ModList = omodList.Select(item => new ExtraDataObjectInstance.ItemMods()
                        {
                            index = worldState.DataService.GetIndexOfoMod(item)
                        }).ToList()
                    }], false, false);
            }
        }

        /// <summary>
        /// Debug/test command: hands a player a set of ranged weapons (each with its server-side
        /// default OMODs) plus a stack of matching ammo for each.
        /// </summary>
        [Command("givemeweaps", "*", "Gives a player a test set of ranged weapons (with OMODs) plus ammo", ["username"])]
        public void GiveMeWeaps(string playerName)
        {
            // An unknown name is logged and nothing is handed out.
            AccountSession session = accountService.GetAccountSessionByUsername(playerName);
            if (session == null)
            {
                Logging.Write(LogLevel.Info, "User not found: {0}", playerName);
                return;
            }

            // { weaponFormID, ammoFormID, ammoCount }
            var weapons = new (uint weap, uint ammo, int ammoCount)[]
            {
                (0x00004822, 0x0001F276, 500),
                (0x0003A0D4, 0x0001F279, 500),
                (0x0003F6F8, 0x000CABA3, 50),
                (0x000BD56F, 0x000E6B2E, 50),
                (0x00100AE9, 0x0001DBB7, 500)
            };

            // Every weapon and ammo stack below goes to the player's active actor entity.
            uint toEntity = session.ActiveActor.EntityId;
            // Weapon item-instance level follows the player's level (at least 1).
            short testWeaponLevel = (short)Math.Max(1, session.PlayerSession?.Level ?? 1);

            // The weapon and its ammo are added as separate calls per set, so each set's weapon
            // arrives with its own ammo stack.
            foreach (var set in weapons)
            {
                // Build the weapon's server-default OMOD list.
                var omods = worldState.OMODConstructor.BuildDefaultItemMods(set.weap);
                // Extra data stays null when BuildDefaultItemMods returns an empty list, and
                // weapHasMods, the last argument to AddItem, tells the inventory whether mods come
                // with the weapon.
                List<ExtraDataBase> weapExtra = null;
                bool weapHasMods = omods.Count > 0;
                if (weapHasMods)
                {
                    weapExtra = new List<ExtraDataBase>()
                    {
                        new ExtraDataObjectInstance()
                        {
                            // ModCount is taken from the same list as ModList so the two agree;
                            // e.g. three default OMODs give ModCount 3.
                            ExtraDataType = ExtraData.ObjectInstance,
                            DurabilityRoll = 1f,
                            ItemIndex = 0,
                            ItemInstanceLevel = testWeaponLevel,
                            ModCount = (byte)omods.Count,
                            ModList = omods
                        }
                    };
                }

                // The weapon itself, with its default OMODs.
                worldState.Inventories.AddItem(toEntity, set.weap, 1,
                    -2, true, default, false, true, weapExtra, false, false, false, false, weapHasMods);

                // The matching ammo.
                worldState.Inventories.AddItem(toEntity, set.ammo, set.ammoCount, -2, true);

                // The log shows how many default OMODs each weapon received, which is 0 when the
                // weapon had none.
                Logging.Write(LogLevel.Info, "Gave weapon {0} (+{1} default omods) and {2}x ammo {3} to {4}",
                    set.weap.ToHex(), omods.Count, set.ammoCount, set.ammo.ToHex(), playerName);
            }
        }

        /// <summary>
        /// Reads a typed id as hex first, after dropping a lowercase 0x, so "12" and "0x12" both
        /// give 18, not 12. Decimal is tried only when hex fails. For digits-only text that means
        /// the hex value overflowed: "4294967295" is too big as hex and comes back as decimal
        /// 4294967295. Text neither reading accepts returns 0, which the item commands treat as
        /// invalid.
        /// </summary>
        private static uint ParseFormID(string v)
        {
            if (v.StartsWith("0x"))
            {
                v = v.Replace("0x", "");
            }
            uint val;

            if (uint.TryParse(v, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out val) == false)
            {
                if (uint.TryParse(v, out val) == false)
                {
                    return 0;
                }
            }

            return val;
        }


        /// <summary>
        /// Thin alias onto TeleportCell, with the player name first and the cell name second.
        /// </summary>
        [Command("coc", "*", "COC", [ "location","username", "location"])]
        public void PlayerCOC(string playerName, string location) => TeleportCell(playerName, location);

        /// <summary>
        /// Lists CELL records whose editor id contains searchValue, ignoring case; an empty
        /// searchValue matches every cell that has an editor id.
        /// </summary>
        [Command("listcoc", "*", "ListCOC", ["searchValue"])]
        public void ListCOC(string searchValue = "")
        {
            ESMService esm = worldState.ESM;
            // Nodes that come back null or have no editor id are dropped before the text filter,
            // and the rest are sorted by editor id so the log reads alphabetically.
            var cells = esm.GetRawFormIdsByType("CELL")
                    .Select(id => esm.GetRawNode(id))
                    .Where(n => n != null && !string.IsNullOrEmpty(n.EditorId) &&
                                (string.IsNullOrEmpty(searchValue) || 
                                n.EditorId.Contains(searchValue, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(n => n.EditorId);

            Logging.Write(LogLevel.Info, "COC List with value {0} in the name:", searchValue); 
            foreach (var cell in cells)
            {
                // Each line shows the editor id, then the name the ESM gives for that form.
                Logging.Write(LogLevel.Info, " - {0} ({1})", cell.EditorId, esm.GetRawName(cell.FormId));
            }
        }

        [Command("spam100", "*", "Spawn 100 random enemies around the player at random positions", ["playerName"])]
        public void CommenceSpamathonExtremeLite(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc == null) return;

            var actor = acc.ActiveActor;
            // Location info is read once before the loop, and its rotation is reused for every
            // spawn.
            var currentLocation = acc.GetCurrentLocationInfo();
            for (int i = 0; i < 100; i++)
            {
                // Each enemy gets its own position from FindNewPosition around the player's
                // current position, with 2048 as the search value, within the player's location.
                Vector3 position = worldState.WorldSim.FindNewPosition(actor.Position, 2048, actor.LocationId);
                // Names run from SpamEnemy0 to SpamEnemy99, so the spawns can be told apart.
                worldState.Spawners.SpawnRandomEnemy(position, currentLocation.Rotation, actor.LocationId, $"SpamEnemy{i}");
                
            }
            Logging.Write(LogLevel.Info, "Spawned {0} random enemies around {1}", 100, playerName);
        }

        [Command("spamone", "*", "Spawn 1 random enemy around the player at a random position", ["playerName"])]
        public void CommenceSpamathonOne(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc == null) return;

            var actor = acc.ActiveActor;
            var currentLocation = acc.GetCurrentLocationInfo();
            // Same steps as spam100 with a loop count of one, so the single enemy is named
            // SpamEnemy0.
            for (int i = 0; i < 1; i++)
            {
                Vector3 position = worldState.WorldSim.FindNewPosition(actor.Position, 2048, actor.LocationId);
                worldState.Spawners.SpawnRandomEnemy(position, currentLocation.Rotation, actor.LocationId, $"SpamEnemy{i}");

            }
            Logging.Write(LogLevel.Info, "Spawned {0} random enemies around {1}", 1, playerName);
        }

        [Command("spamfollow", "*", "Spam spawns", ["playerName"])]
        public void CommenceSpamathonFollow(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc != null)
            {
                // The follower is placed closer to the player than the spam enemies, using 256
                // instead of 2048 for the position search.
                Vector3 position = worldState.WorldSim.FindNewPosition(acc.ActiveActor.Position, 256, acc.ActiveActor.LocationId);
                // A free NPC id is taken from the pool, and the spawn is created at that position
                // in the player's location, with the player's actor passed in.
                var follower = worldState.CreateSpawn(worldState.PoolService.GetFreeID(PoolTypes.NPC),
                    (uint)NPCs.Zercher_Base_Humanoid, false, position, "SpamTestFollower",
                    NPCs.MQ202_RoleCallSecurityGuard_01, acc.ActiveActor, RaceList.ConVaultHuman, true,
                    NPCs.Enemy_Quest_Instigators, acc.ActiveActor.LocationId);
                // Follow is aimed at the requesting player's actor.
                follower.AI.Follow(acc.ActiveActor);

                // When the follower's AI reaches an Idle node, the trigger has it insult whichever
                // target the AI hands to the callback.
                follower.AI.AddTrigger(AINodeActions.Idle, (id, node, target)=>
                {
                    worldState.InsultTarget(node.Actor.EntityId, target.EntityId);
                });
                
            }
        }

        [Command("spamcallall", "*", "Spam spawns", ["playerName"])]
        public void CallingAllActors(string playerName)
        {
            var acc = accountService.GetAccountSessionByUsername(playerName);
            if (acc != null)
            {
                Logging.Write(LogLevel.Warning, "Calling all actors to {0}", playerName);
                // Every actor known to ActorManager that has an AI is sent toward the player's
                // entity, however far away it is; actors without AI are skipped.
                foreach (Actor actor in worldState.ActorManager.GetActors().Where(item => item.AI != null))
                {
                    actor.AI.SetMoveToTarget(acc.ActiveActor.EntityId);
                }

            }
        }


        /// <summary>
        /// The parameters text is passed on unchanged to worldState.ExecuteClientScript; this
        /// method only picks the actor.
        /// </summary>
        [Command("server.script", "*", "Runs a script on the given client", ["Playername", "Scriptname", "Function", "Parameters in form of Type:Value encapsulated with \" - special parameter is E:xxxx for entityId otherwise actor entityId will be supplied"])]
        public string ExecuteClientScript(string playerName, string scriptName, string functionName, string parameters)
        {
            // Each early return names why the script was not sent: no name given, no session for
            // it, or a session without an active actor.
            if (playerName != null)
            {
                AccountSession session = accountService.GetAccountSessionByUsername(playerName);
                if (session == null) return "Script not sent - player not found";
                if (session.ActiveActor != null)
                {
                    worldState.ExecuteClientScript(session.ActiveActor, scriptName, functionName, parameters);
                    return "Script sent";
                }
                return "Script not sent - actor not designated";
            }
            return "Script not sent - player not found";
        }

        [Command("player.hp", "*", "Sets HP of player", ["username", "hp"])]
        public string SetHP(string playerName, float value)
        {
            if (playerName != null)
            {
                AccountSession session = accountService.GetAccountSessionByUsername(playerName);
                if (session == null) return "HP not set - player not found";
                if (session.ActiveActor != null)
                {
                    // The reason "Via Console" goes with the new health value to SetHealth.
                    session.ActiveActor.SetHealth(value, "Via Console");
                    return $"HP of {playerName} set to {value}";
                }
                return "HP not set - actor not designated";
            }
            return "HP not set - player not found";
        }

        [Command("xp", "*", "Add XP to player", ["username", "xp"])]
        public string AddXP(string playerName, int xp)
        {
            if (playerName != null)
            {
                AccountSession session = accountService.GetAccountSessionByUsername(playerName);
                if (session == null) return "XP not set - player not found";
                if (session.ActiveActor != null)
                {
                    // XP is applied through Progression tagged as XPSource.Other, and the reply
                    // only confirms that the update was sent.
                    worldState.Progression.ApplyXP(session, xp, XPSource.Other);
                    return "XP update sent";
                }
                return "XP not set - actor not designated";
            }
            return "XP not set - player not found";
        }

        /// <summary>
        /// With no argument it reports the static Actor.PlayerBleedoutEnabled flag. Because the
        /// flag is static, it covers all players at once. on, true or 1 enable it and off, false or
        /// 0 disable it; the words are matched ignoring case.
        /// </summary>
        [Command("bleedout", "*", "Show or toggle the player bleedout/revive window (on|off)", ["state"])]
        public string SetPlayerBleedout(string state = null)
        {
            if (string.IsNullOrWhiteSpace(state))
                return Actor.PlayerBleedoutEnabled
                    ? "Player bleedout is ON — a downed player stays revivable for 30s before dying."
                    : "Player bleedout is OFF — players die outright.";

            bool enable = state.Equals("on", StringComparison.OrdinalIgnoreCase)
                          || state.Equals("true", StringComparison.OrdinalIgnoreCase)
                          || state == "1";
            bool disable = state.Equals("off", StringComparison.OrdinalIgnoreCase)
                           || state.Equals("false", StringComparison.OrdinalIgnoreCase)
                           || state == "0";
            // Anything else, such as "yes", leaves the flag as it was.
            if (!enable && !disable)
                return $"Unknown state '{state}'. Use on or off.";

            Actor.PlayerBleedoutEnabled = enable;
            return enable
                ? "Player bleedout ON."
                : "Player bleedout OFF — players die outright (existing downed players still finish their timer).";
        }

        /// <summary>
        /// Reads or sets the static AIBabylon.TeaBagMode, so the choice applies to all bots at
        /// once.
        /// </summary>
        [Command("nw.teabag", "*", "Show or set how often NW bots tea-bag (crouch over the body, then thumbs-down / throw-up emote) a player they down or kill: on = each bot's own habit, off = never, always = every victim", ["state"])]
        public string SetBotTeaBag(string state = null)
        {
            // Any mode other than Off and Always falls to the default arm and is reported as ON.
            if (string.IsNullOrWhiteSpace(state))
                return AIBabylon.TeaBagMode switch
                {
                    BotTeaBagMode.Off => "Bot tea-bagging is OFF.",
                    BotTeaBagMode.Always => "Bot tea-bagging is ALWAYS — every bot tea-bags every victim it can reach.",
                    _ => "Bot tea-bagging is ON — each bot follows its own habit (most rarely, a few nearly always).",
                };

            // Lower-casing first lets "ON", "On" and "on" all map the same way.
            var normalized = state.ToLowerInvariant();
            // A nullable mode lets an unknown word come out as null instead of quietly picking a
            // mode.
            BotTeaBagMode? mode = normalized switch
            {
                "on" or "true" or "normal" or "1" => BotTeaBagMode.Normal,
                "off" or "false" or "0" => BotTeaBagMode.Off,
                "always" or "all" => BotTeaBagMode.Always,
                _ => null,
            };
            if (mode == null)
                return $"Unknown state '{state}'. Use on, off or always.";

            AIBabylon.TeaBagMode = mode.Value;
            // The reply upper-cases the enum name, e.g. "always" gives "Bot tea-bagging ALWAYS."
            // and "on" gives "Bot tea-bagging NORMAL."
            return "Bot tea-bagging " + mode.Value.ToString().ToUpperInvariant() + ".";
        }

        [Command("revive", "*", "Revive a bleeding-out player (costs the reviving player a stimpak)", ["target", "reviver"])]
        public string RevivePlayer(string target = null, string reviver = null)
        {
            // Both ids are parsed as plain hex with no prefix handling, so "0x1A" fails where "1A"
            // works.
            if (!uint.TryParse(target, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.CurrentCulture, out uint targetId))
                return "Give the downed player's entity id in hex.";
            Actor downed = ResolveActor(targetId, target);
            if (downed == null) return $"No actor matched '{target}'.";
            // The target's bleedout state is checked before the reviver is parsed, so a wrong
            // target is reported first.
            if (!downed.IsBleedingOut) return $"{downed.Name} is not bleeding out.";

            if (!uint.TryParse(reviver, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.CurrentCulture, out uint reviverId))
                return "Give the reviving player's entity id in hex — the revive spends one of their stimpaks.";
            Actor medic = ResolveActor(reviverId, reviver);
            if (medic == null) return $"No actor matched '{reviver}'.";

            // TryRevive decides the outcome; a false result is reported as a possible missing
            // stimpak, since the command text says the revive costs the reviver one.
            return downed.TryRevive(medic)
                ? $"{medic.Name} revived {downed.Name}."
                : $"{medic.Name} could not revive {downed.Name} (no stimpak?).";
        }

        /// Player session username, else entity id in hex.
        private Actor ResolvePlayerOrActor(string typed)
        {
            // Username lookup is tried first: a name that is also valid hex, such as "beef",
            // resolves to that player before any entity id is tried.
            if (string.IsNullOrWhiteSpace(typed)) return null;
            Actor byAccount = accountService.GetAccountSessionByUsername(typed)?.ActiveActor;
            if (byAccount != null) return byAccount;
            // Unlike revive, a 0x or 0X prefix is removed here, and parsing uses the invariant
            // culture.
            if (!uint.TryParse(typed.Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out uint id))
                return null;
            return ResolveActor(id, typed);
        }

        [Command("down", "*", "Knock a player or NW bot (username or entity hex) into bleedout so a teammate can revive them", ["target"])]
        public string DownPlayer(string target = null)
        {
            var victim = ResolvePlayerOrActor(target);
            if (victim == null) return $"No player or actor matched '{target}'. Give a username or an entity id in hex.";
            // Bleedout is checked before ForceBleedout, so a target that is already down gets its
            // own reply.
            if (victim.IsBleedingOut) return $"{victim.Name} ({victim.EntityId.ToHex()}) is already down.";
            // A false from ForceBleedout covers the cases the reply lists, and nothing has changed
            // on the target.
            if (!victim.ForceBleedout("console down"))
                return $"{victim.Name} ({victim.EntityId.ToHex()}) can't be downed (dead, disabled, or not a player/NW bot).";
            // The 30s window matches the one the bleedout command reports.
            return $"{victim.Name} ({victim.EntityId.ToHex()}) is down — revive within 30s.";
        }



    }
}
