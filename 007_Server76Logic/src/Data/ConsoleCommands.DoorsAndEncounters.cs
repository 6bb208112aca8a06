/*
 * Debug and test console commands, each bound to a command name by CommandAttribute, look up a
 * player through accountService and then change that player's world state through worldState. Most
 * commands either rewrite snapshot components on the player's actor or a nearby object, or queue a
 * single message to the player through QueueService. Others start quests or events through
 * StoryManager and QuestManager. The two door commands share SetDoorState, which needs a live
 * entity id that ObjectManager already tracks. Several commands pick their target by scanning
 * ObjectManager.SpawnedObjects for the entry closest to the player. Hex arguments are parsed with
 * uint.TryParse, and a failed parse leaves the id at zero.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.Commands;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data
{
    /// <summary>
    /// Console commands
    /// </summary>
    public partial class ConsoleCommands
    {
        /// <summary>
        /// Power armor exit
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("paexit", "*", "playername")]
        public void paexit(string playerName)
        {
            // The actor's power armor extra data is rebuilt with AllowExit set. The power armor
            // object and the actor then get different single-entry sync states, 1 and 2, so both
            // sides change state together.
            var account = accountService.GetAccountByPlayername(playerName);
            account.ActiveActor.UpdateComponent<ExtraPowerArmor_SnapshotComponent>(item =>
            {
                item.ExtraExists = true;
                item.Data = new ExtraDataPowerArmor()
                {
                    AllowExit = true,
                    ArmorState = (Server76.Common.Common.ArmorState)4,
                    id = account.ActiveActor.PowerArmorId,
                    EquipmentCount = 7,
                    ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.PowerArmor
                };
            });

            // The power armor is looked up by the id stored on the actor. The same PowerArmorId
            // was just written into the extra data, so both updates point at the same object.
            worldState.ObjectManager[account.ActiveActor.PowerArmorId].UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                // CurrentSyncedStatesCount is kept equal to the list length, here one entry. The
                // same pairing is used in every sync-state update in this file.
                item.CurrentSyncedStates = new List<uint>() { 1 };
                item.CurrentSyncedStatesCount = 1;
            });
            account.ActiveActor.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = new List<uint>() { 2 };
                item.CurrentSyncedStatesCount = 1;
            });
        }

        /// <summary>
        /// door remove
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("doorremove", "*", "Delete/hide a tracked door/activator by form id (Deleted+DisableFade) — proves whether the client actually tracks the object", new string[] { "playername", "formid" })]
        public string DoorRemove(string playerName, string formId)
        {
            // TryParseFormId decides how the text is read. When it fails, the command stops before
            // any object lookup.
            if (!TryParseFormId(formId, out uint id))
            {
                return "Bad form id: " + formId;
            }

            // If the player, the session or the actor is missing, loc falls to 0. That turns off
            // the original-form-id fallback below.
            uint loc = accountService.GetAccountSessionByUsername(playerName)?.ActiveActor?.LocationId ?? 0;
            // The id is tried first as a live entity id. Only if nothing is tracked under it is it
            // read as an original form id inside the player's current location.
            TesObject obj = worldState.ObjectManager[id];
            if (obj == null && loc != 0)
            {
                obj = worldState.ObjectManager.GetByOriginalFormId(id, loc);
            }

            if (obj == null)
            {
                return $"Object 0x{id:X8} not tracked (loc 0x{loc:X8}) — be in its cell/instance first.";
            }

            // HasTransform is read before Delete, so the log and the reply show the object's state
            // from before the deletion.
            bool hadTransform = obj.HasTransform;
            // Delete gets a null first argument and true as its second. IsActivated is set
            // straight after, and the reply reports this pair as Deleted plus DisableFade.
            obj.Delete(null, true);
            obj.IsActivated = true;
            // The log line and the reply carry the same fields: requested id, live entity id, base
            // form, transform flag and location. The console and the server log therefore match.
            Logging.Write(LogLevel.Always, "/doorremove: 0x{0:X8} -> live 0x{1:X8} Deleted+DisableFade; base=0x{2:X8} hasTransform={3} loc=0x{4:X8}",
                id, obj.EntityId, obj.ReferenceFormID, hadTransform, obj.LocationId);
            return $"0x{id:X8} -> live 0x{obj.EntityId:X8}: Deleted+DisableFade sent. base=0x{obj.ReferenceFormID:X8} hasTransform={hadTransform} loc=0x{obj.LocationId:X8}";
        }

        /// <summary>
        /// Pushes a sync state to an arbitrary door/activator object by entity id.
        /// </summary>
        [CommandAttribute("doorobj", "*", "Push a sync state to an arbitrary door/activator object", new string[] { "playername", "entityId", "state" })]
        public string DoorObj(string playerName, string entityId, string state)
        {
            // Only the id is checked here. Parsing the state and finding the object are both left
            // to SetDoorState.
            if (!TryParseFormId(entityId, out uint id))
            {
                return "Bad entity id: " + entityId;
            }

            return SetDoorState(id, state);
        }

        /// <summary>
        /// Shared: pushes CurrentSyncedStates on a spawned object by LIVE entity id. Enables Disabled/DisableFade so previously-hidden doors appear and animate.
        /// </summary>
        private string SetDoorState(uint entityId, string state)
        {
            // The state is parsed as a plain decimal integer, not hex. For example "2" gives 2,
            // while "0x2" or "A" fails and returns an error text.
            if (!uint.TryParse(state, out uint s))
            {
                return "Bad state (want an integer): " + state;
            }

            // Only live entity ids are looked up here. Unlike DoorRemove, there is no fallback to
            // an original form id.
            TesObject obj = worldState.ObjectManager[entityId];
            if (obj == null)
            {
                return $"Object 0x{entityId:X8} not tracked — stand near it first.";
            }

            // The virtual machine is set up first. Its script list is read further down for the
            // report.
            obj.InitVirtualMachine();
            // Both hide flags are cleared before the new state is pushed, so an object that was
            // hidden becomes visible and can show the state change.
            obj.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.Disabled = false;
                item.DisableFade = false;
            });

            // The component is enabled only when it is missing. Otherwise the update below would
            // have no component to change.
            if (obj.GetComponent<ScriptObjectSnapshotComponent>() == null)
            {
                obj.EnableComponent<ScriptObjectSnapshotComponent>();
            }

            // The old states are captured before they are overwritten, so the reply can show the
            // change. For example, old [3] and state 1 give "[3] -> [1]".
            List<uint> current = obj.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates;
            string before = current != null ? string.Join(",", current) : "(none)";
            // Any earlier list is replaced by a one-element list, not appended to, so several
            // previous states collapse into the single new one.
            obj.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = new List<uint>() { s };
                item.CurrentSyncedStatesCount = 1;
            });

            // Script names are joined only when a virtual machine exists and reports scripts. In
            // every other case the report shows "(none)".
            string scripts = obj.VirtualMachine != null && obj.VirtualMachine.HasScripts
                ? string.Join(",", obj.VirtualMachine.Scripts.Select(x => x.Scriptname))
                : "(none)";
            Logging.Write(LogLevel.Always, "/door: 0x{0:X8} CurrentSyncedStates {1} -> [{2}]; base 0x{3:X8} scripts={4}",
                entityId, before, s, obj.ReferenceFormID, scripts);
            return $"0x{entityId:X8}: CurrentSyncedStates [{before}] -> [{s}] (enabled). base=0x{obj.ReferenceFormID:X8} scripts={scripts}";
        }

        /// <summary>
        /// test xp
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("testxp", "*", "playername")]
        public void testxp(string playerName, uint level, uint initial, uint added)
        {
            // The level stored in the session goes up by one on each call. The new value is
            // written into actor value 812 as a short.
            var account = accountService.GetAccountByPlayername(playerName);
            account.PlayerSession.Level += 1;
            account.ActiveActor.SetActorValue(812, 0, false, 0, 0, 0, (short)account.PlayerSession.Level);

            // The HUD message uses the level, initial and added values given on the command line.
            // It does not use the session level that was just raised.
            worldState.QueueService.Queue(account, MessageTransformer.New<HUDExperienceUpdateEventMsg>(item =>
            {
                item.HasValue = true;
                item.PlayerLevel = level;
                item.InitialExperiencePoints = initial;
                item.ExperiencePointsAdded = added;
            }));
        }

        /// <summary>
        /// test plans
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("testplans", "*", "playername", "index")]
        public void testplans(string playerName, string index)
        {
            var account = accountService.GetAccountByPlayername(playerName);
            uint formId = 0;
            // The index is read as hex in the current culture, so "1A2B" becomes 0x1A2B. A failed
            // parse leaves formId at 0, and the message is queued anyway.
            uint.TryParse(index, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out formId);

            worldState.QueueService.Queue(account, MessageTransformer.New<SyncLearnedRecipesMsg>(item =>
            {
                item.LearnedRecipeID = formId;
                item.ShowNotification = true;
            }));
        }

        /// <summary>
        /// test spel perks
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("spell", "*", "playername", "spellId")]
        public void ApplySpell(string playerName, string spellId)
        {
            // This command, mgef and perk share one shape: a hex id is parsed and passed to a
            // different PerkHandler method.
            var account = accountService.GetAccountByPlayername(playerName);
            uint formId = 0;
            // A failed parse sends form id 0 to the perk handler. The parse result is not checked.
            uint.TryParse(spellId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out formId);

            // The spell path is used here, and ApplyMagic below uses the enchantment path. The two
            // commands parse their argument the same way.
            worldState.PerkHandler.ApplyMagicEffectsFromSPEL(account.ActiveActor, formId);
        }

        /// <summary>
        /// test mgef perks
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("mgef", "*", "playername", "spellId")]
        public void ApplyMagic(string playerName, string spellId)
        {
            var account = accountService.GetAccountByPlayername(playerName);
            uint formId = 0;
            uint.TryParse(spellId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out formId);

            worldState.PerkHandler.ApplyMagicEffectsFromENCH(account.ActiveActor, formId);
        }

        /// <summary>
        /// test perks
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("perk", "*", "playername", "perkId")]
        public void ApplyPerk(string playerName, string spellId)
        {
            var account = accountService.GetAccountByPlayername(playerName);
            uint formId = 0;
            // The parameter is named spellId but holds the perk form id. Like the others, it is
            // read as hex.
            uint.TryParse(spellId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out formId);

            worldState.PerkHandler.ApplyPerk(account.ActiveActor, formId);
        }

        /// <summary>
        /// Command for region discovery
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("regiondisc", "*", "playername", "locationId")]
        public void RegionDisc(string playerName, string locationId)
        {
            var account = accountService.GetAccountByPlayername(playerName);
            uint formId = 0;
            // The location id is hex. For example "2B5" becomes 0x2B5.
            uint.TryParse(locationId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out formId);

            // The message is created directly instead of through MessageTransformer.New, and only
            // LocationFormID is set.
            worldState.QueueService.Queue(account, new DiscoveredRegionMsg()
            {
                LocationFormID = formId
            });
        }

        /// <summary>
        /// Admin briefcase spawner
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("spawnbriefcase", "*", "playername")]
        public void spawnbriefcase(string playerName)
        {
            // This is one of the few commands that checks for a missing account before using the
            // actor.
            var account = accountService.GetAccountByPlayername(playerName);

            if (account != null)
            {
                // A fresh entity id comes from the ENTITY pool. The same numeric form id is passed
                // in both id arguments, and the object is placed at the actor's position and
                // location with a default rotation.
                worldState.ObjectManager.CreateAndSpawnObject(
                    worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                    4001401,
                    4001401,
                    1,
                    default,
                    account.ActiveActor.Position,
                    account.ActiveActor.LocationId,
                    1
                    );
            }
        }

        /// <summary>
        /// UI Testing
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("testui", "*", "playername", "uikeyword")]
        public void testkeyworduiflags(string playerName)
        {
            // Up to 128 objects are spawned in a row, one for each bit of a 128-bit keyword mask.
            var account = accountService.GetAccountByPlayername(playerName);
            // The mask is never reset inside the loop, so each object gets all bits up to its own
            // index. For example, object 2 gets bits 0, 1 and 2 set.
            UInt128 keywords = 0;
            for (var i = 0; i < 128; i++)
            {
                keywords.SetBit(i, true);

                // Position is copied from the actor each pass, so the offsets do not add up.
                // Object i sits i*50 units along X from the player, for example 100 units for i =
                // 2.
                var pos = account.ActiveActor.Position;
                pos.X += (i * 50);
                // The Z value is recalculated for the shifted X, so each object sits on the ground
                // at its own spot rather than at the player's height.
                pos = worldState.WorldSim.SetHeight(pos, account.ActiveActor.LocationId);

                var test = worldState.ObjectManager.CreateAndSpawnObject(
                    worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                0x00453e7e,
                0x00453e7e,
                1.00f,
                new Vector3(),
                pos,
                account.ActiveActor.LocationId,
                1,
                disablefade: true,
                uiKeywords: keywords);

                // Each spawned entity id is logged in hex along with its loop index, so a row
                // object can be matched to the bits it carries.
                Logging.Write(LogLevel.Debug, "Debug object {0} is {1}", i, test.EntityId.ToHex());
            }
        }

        /// <summary>
        /// gets an index for a form id
        /// </summary>
        /// <param name="formid"></param>
        [CommandAttribute("getindex", "*", "form")]
        public void getindex(string formid)
        {
            uint formId = 0;
            // A hex form id is turned into the data service's index and only logged. Text that
            // fails to parse is looked up as form id 0.
            uint.TryParse(formid, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out formId);

            Logging.Write(LogLevel.None, "Index for {0} is {1}", formId.ToString(), worldState.DataService.GetIndexByFormID(formId));
        }

        /// <summary>
        /// sends a camp load result
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("campplaced", "*", "playername")]
        public void campplaced(string playerName, uint codes)
        {
            // The raw number is cast straight to WorkshopPlacementErrors. C# lets a value with no
            // named member through unchanged, so any code can be sent to the client.
            var account = accountService.GetAccountByPlayername(playerName);
            worldState.QueueService.Queue(account, MessageTransformer.New<CampLoadResultMsg>(item =>
           {
               item.WorkshopCodes = (Server76.Common.Common.WorkshopPlacementErrors)codes;
           }));
        }

        /// <summary>
        /// sends a quest event
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("questevent", "*", "playername", "index", "arvalue")]
        public void questevent(string playerName, uint index, uint arvalue)
        {
            var account = accountService.GetAccountByPlayername(playerName);
            // The quest is chosen by index, not by form id. The objective index and instance id
            // are filled with their all-ones values, and the event type is fixed to arrived.
            worldState.QueueService.Queue(account, MessageTransformer.New<TESQuestEventEventMsg>(item =>
            {
                item.arValue = arvalue;
                item.Questkey = new()
                {
                    ObjectiveIndex = 65535,
                    QuestInstanceID = 0xffffffff,
                    QuestIndex = (FormIDRemapper.FormIndexLists.Quests)index,
                };
                item.TESQuestEventType = TESQuestEventType.arrived;
            }));
        }

        /// <summary>
        /// sends in-quest events
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("questsend", "*", "playername")]
        public void questevent(string playerName)
        {
            // This overload shares the method name with the one above but is bound to the separate
            // questsend command, which takes only a player name.
            var account = accountService.GetAccountByPlayername(playerName);
            worldState.QuestManager.SendInQuestEvents(account);
        }

        /// <summary>
        /// invokes a script event
        /// </summary>
        /// <param name="playerName"></param>
        [CommandAttribute("triggerscriptevent", "*", "playername")]
        public void triggerscriptevent(string playerName, string eventDataKeyword, string keyword, float value1 = 0, float value2 = 0)
        {
            var account = accountService.GetAccountByPlayername(playerName);

            // Both ids are hex. keywordEvent goes into the event data, and keywordNum is passed to
            // InvokeScriptEvent as a separate argument.
            uint.TryParse(eventDataKeyword, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint keywordEvent);

            uint.TryParse(keyword, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint keywordNum);

            // The two float values default to 0 when the command leaves them out, and are passed
            // through unchanged.
            worldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData()
            {
                actor = account.ActiveActor,
                keywordID = keywordEvent,
                Value1 = value1,
                Value2 = value2
            }, keywordNum);
        }

        /// <summary>
        /// Lists tracked RandomEncounter triggers and how many are registered for trigger scans.
        /// </summary>
        [CommandAttribute("retriggers", "*", "status")]
        public void retriggers()
        {
            // One pass counts three things about each random-encounter trigger. The counts
            // overlap, so a trigger can be both registered and without bounds.
            int count = 0;
            int inRange = 0;
            int noBounds = 0;
            foreach (var kv in worldState.ObjectManager.SpawnedObjects)
            {
                if (!kv.Value.IsRandomEncounterTrigger()) continue;
                count++;
                // A trigger whose Bounds still equals the type's default value is counted as
                // having no bounds.
                if (kv.Value.Bounds == default) noBounds++;
                // The registration check uses the dictionary key, not a field of the object, so it
                // follows how ObjectManager keys its spawned objects.
                if (worldState.ObjectManager.IsTriggerRegistered(kv.Key)) inRange++;
            }
            Logging.Write(LogLevel.None, "RE triggers: {0} tracked, {1} registered for trigger checks, {2} without bounds.", count, inRange, noBounds);
        }

        /// <summary>
        /// Fires the closest RandomEncounter trigger's ON/OFF blocks immediately - used to verify the ON-trigger
        /// wiring and placement without having to physically walk into the volume.
        /// </summary>
        [CommandAttribute("refire", "*", "playername")]
        public void refire(string playerName)
        {
            // A missing player or actor ends the command quietly, without a log line.
            var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
            if (actor == null) return;

            TesObject nearest = null;
            float best = float.MaxValue;
            foreach (var kv in worldState.ObjectManager.SpawnedObjects)
            {
                if (!kv.Value.IsRandomEncounterTrigger()) continue;
                // Squared distances keep the same order as real distances, so no square root is
                // needed in the loop. For example, distances 3 and 4 compare as 9 and 16.
                float d = Vector3.DistanceSquared(kv.Value.Position, actor.Position);
                if (d < best) { best = d; nearest = kv.Value; }
            }

            // nearest stays null only when no random-encounter trigger is tracked at all, however
            // far away.
            if (nearest == null)
            {
                Logging.Write(LogLevel.None, "refire: no RE trigger objects are tracked near {0}", playerName);
                return;
            }

            // The square root is taken once, for the log, to turn the best squared distance back
            // into units.
            Logging.Write(LogLevel.None, "refire: firing RE trigger {0} ({1:0}u away) for {2}", nearest.EntityId.ToHex(), MathF.Sqrt(best), playerName);
            // The trigger's scripts run directly with the player's actor, without any check on the
            // volume or the player's position.
            nearest.RunScripts(actor);
        }

        /// <summary>
        /// Starts a quest for the player, with the nearest RandomEncounter trigger as its reference.
        /// </summary>
        [CommandAttribute("restart", "*", "playername", "questformid")]
        public void reStartQuest(string playerName, string quest)
        {
            var account = accountService.GetAccountByPlayername(playerName);
            var actor = account?.ActiveActor;
            if (actor == null) return;

            // A failed hex parse gives quest form id 0, and that id is still passed to
            // StartQuestPlayer.
            uint.TryParse(quest, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out uint formId);

            // This uses the same nearest-trigger scan as refire. The difference is that having no
            // trigger does not stop the quest from starting.
            TesObject nearest = null;
            float best = float.MaxValue;
            foreach (var kv in worldState.ObjectManager.SpawnedObjects)
            {
                if (!kv.Value.IsRandomEncounterTrigger()) continue;
                float d = Vector3.DistanceSquared(kv.Value.Position, actor.Position);
                if (d < best) { best = d; nearest = kv.Value; }
            }

            // When no trigger is found, objectRefID1 is set to uint.MaxValue. The location is the
            // exterior cell found from the actor's location and current cell X and Y.
            var eventData = new StoryManagerEventData()
            {
                actor = actor,
                objectRefID1 = nearest?.EntityId ?? uint.MaxValue,
                locationId = worldState.DataService.GetExteriorCellId(actor.LocationId, actor.CurrentCell.X, actor.CurrentCell.Y)
            };
            Logging.Write(LogLevel.None, "restart: starting quest {0} with trigger {1} for {2}",
                formId.ToString("X8"), nearest?.EntityId.ToHex() ?? "none", playerName);
            worldState.StoryManager.StartQuestPlayer(formId, account, eventData);
        }

        /// <summary>
        /// Forces the government airdrop, for testing.
        /// </summary>
        [CommandAttribute("airdrop", "*", "playername")]
        public void airdrop(string playerName)
        {
            var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
            if (actor == null)
            {
                Logging.Write(LogLevel.None, "airdrop: no active actor for {0}", playerName);
                return;
            }

            // The quest must already be among the active private quests under this key and must be
            // a GQ_DropGovtMaster. If either check fails, no air drop happens.
            if (worldState.QuestManager.ActivePrivateQuests.TryGetValue(65511u, out var quest)
                && quest is GQ_DropGovtMaster gq)
            {
                Logging.Write(LogLevel.None, "airdrop: triggering government air-drop for {0}", playerName);
                gq.TriggerAirDrop(actor);
            }
            else
            {
                Logging.Write(LogLevel.None, "airdrop: GQ_DropGovtMaster is not registered.");
            }
        }

        /// <summary>
        /// Force-starts the horde EVENT quest for testing. Optionally pass the boss keyword (hex, no 0x) to summon that specific boss instead of a random pool boss, e.g. "/horde username 1FCF".
        /// </summary>
        [CommandAttribute("horde", "*", "playername", "[bossKeywordHex]")]
        public void horde(string playerName, string keyword = null)
        {
            var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
            if (actor == null)
            {
                Logging.Write(LogLevel.None, "horde: no active actor for {0}", playerName);
                return;
            }

            // A running horde event is found by its quest index in ActiveEventQuests. A second
            // start is refused while it is present.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey((FormIDRemapper.FormIndexLists.Quests)3))
            {
                Logging.Write(LogLevel.None, "horde: a GQ_Horde event is already running.");
                return;
            }

            // If no keyword is given, or it is blank or bad hex, bossKeyword stays 0 and is logged
            // as 0x00000000.
            uint bossKeyword = 0;
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                uint.TryParse(keyword, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out bossKeyword);
            }

            Logging.Write(LogLevel.None, "horde: starting horde event for {0} (boss keyword 0x{1:X8})", playerName, bossKeyword);
            // A new quest object is built for each start and given the world state before
            // TriggerForPlayer runs.
            var quest = new GQ_Horde() { worldState = this.worldState };
            quest.TriggerForPlayer(actor, bossKeyword);
        }

        /// <summary>
        /// Forces one of the workshop EVENT quests to start at the player's nearest claimed workshop (so it can be tested anywhere). Types: "attack" (generic, default), "scorchbeasts", "defend", "clear", "reclaim", "takeover" or "collectors".
        /// </summary>
        [CommandAttribute("workshopattack", "*", "playername", "[type: attack|scorchbeasts|defend|clear|reclaim|takeover|collectors]")]
        public void workshopattack(string playerName, string type = "attack")
        {
            var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
            if (actor == null)
            {
                Logging.Write(LogLevel.None, "workshopattack: no active actor for {0}", playerName);
                return;
            }

            // Matching ignores case, and a null type counts as "attack". Any name that is not
            // listed, such as "raid", falls back to the generic GQ_WorkshopAttack.
            WorkshopWaveEventBase quest = (type ?? "attack").ToLowerInvariant() switch
            {
                "scorchbeasts" => new GQ_WorkshopAttackScorchbeasts(),
                "defend" => new GQ_WorkshopDefend(),
                "clear" => new GQ_WorkshopClear(),
                "reclaim" => new GQ_WorkshopReclaim(),
                "takeover" => new GQ_WorkshopAttack_Takeover(),
                "collectors" => new GQ_WorkshopCollectors(),
                _ => new GQ_WorkshopAttack(),
            };

            // The duplicate check uses the chosen quest's own EventQuestIndex, so different
            // workshop event types can run at the same time.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey(quest.EventQuestIndex))
            {
                Logging.Write(LogLevel.None, "workshopattack: that workshop event is already running.");
                return;
            }

            // Find the nearest workshop the player has claimed: WorkshopNetworkSnapshotComponent entities with Claimant/Owner == the actor.
            uint workshopId = 0;
            float best = float.MaxValue;
            foreach (var kv in worldState.ObjectManager.SpawnedObjects)
            {
                // Only objects with a workshop network component are considered. A workshop
                // qualifies if the actor is either its claimant or its owner.
                var ws = kv.Value.GetComponent<WorkshopNetworkSnapshotComponent>();
                if (ws == null) continue;
                if (ws.Claimant != actor.EntityId && ws.Owner != actor.EntityId) continue;

                // This uses the same squared-distance comparison as the other nearest-object
                // scans. Only the entity id of the closest match is kept.
                float d = Vector3.DistanceSquared(kv.Value.Position, actor.Position);
                if (d < best)
                {
                    best = d;
                    workshopId = kv.Value.EntityId;
                }
            }

            // Entity id 0 marks that no claimed workshop was found.
            if (workshopId == 0)
            {
                Logging.Write(LogLevel.None, "workshopattack: no workshop claimed by {0} — claim one first.", playerName);
                return;
            }

            Logging.Write(LogLevel.None, "workshopattack: '{0}' at claimed workshop 0x{1:X8} for {2}", type, workshopId, playerName);
            // worldState is set on the quest only after all checks have passed, just before
            // TriggerAtWorkshop.
            quest.worldState = this.worldState;
            quest.TriggerAtWorkshop(workshopId);
        }

        /// <summary>
        /// Forces the swarm EVENT quest for testing.
        /// </summary>
        [CommandAttribute("swarm", "*", "playername")]
        public void swarm(string playerName)
        {
            var actor = accountService.GetAccountByPlayername(playerName)?.ActiveActor;
            if (actor == null)
            {
                Logging.Write(LogLevel.None, "swarm: no active actor for {0}", playerName);
                return;
            }

            // A swarm is refused if its quest index is already among the active event quests. The
            // same check is used by horde and monstermash.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey((FormIDRemapper.FormIndexLists.Quests)0x00000125))
            {
                Logging.Write(LogLevel.None, "swarm: a GQ_Swarm event is already running.");
                return;
            }

            Logging.Write(LogLevel.None, "swarm: starting swarm event for {0}", playerName);
            // As with horde, the quest is created here with the world state and started for the
            // player's actor.
            var quest = new GQ_Swarm() { worldState = this.worldState };
            quest.TriggerForPlayer(actor);
        }

        /// <summary>
        /// Force-starts the Monster Mash public event for testing.
        /// </summary>
        [CommandAttribute("monstermash", "*", "Start the Monster Mash public event at Watoga High School", new string[] { "playername" })]
        public void MonsterMash(string playerName)
        {
            var account = accountService.GetAccountByPlayername(playerName);
            // Both a missing account and an account with no active actor are handled by this one
            // check.
            if (account?.ActiveActor == null)
            {
                Logging.Write(LogLevel.None, "monstermash: no active actor for {0}", playerName);
                return;
            }

            // The running check uses a quest index, but the start call below uses a form id. The
            // two numbers are different kinds of identifier.
            if (worldState.QuestManager.ActiveEventQuests.ContainsKey((FormIDRemapper.FormIndexLists.Quests)0x0000005B))
            {
                Logging.Write(LogLevel.None, "monstermash: a CB02_MonsterMash event is already running.");
                return;
            }

            Logging.Write(LogLevel.None, "monstermash: starting Monster Mash for {0}", playerName);
            // The event is started through the story manager's forced path with the account. No
            // quest object is built here.
            worldState.StoryManager.StartEventQuestForced(0x0002443A, account);
        }
    }
}
