/*
 * Exposes mod-menu commands that read and change live server state through plain strings, numbers
 * and bools. Nearly every command first reads the running world-state service through World, which
 * throws when the server is not running. It then resolves the chosen actor or peer from an entity
 * id and parses the caller's text, mostly as hex. From there it either returns anonymous objects
 * or strings for display, or changes actors, inventories, components and settings, or queues
 * network messages on a peer's session. Callers are expected to list actors or peers first and
 * pass the returned EntityId back into the other commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Text;
using System.Xml.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers.PublicEvents;
namespace Server76.Launcher.Bridge
{
    // Mod Menu commands. Accepts and returns plain strings/numbers/bools.
    public class ModMenuApi : IBridgeApi
    {
        /// <summary>
        /// Fixed identifier this class reports through IBridgeApi.
        /// </summary>
        public string Prefix => "modmenu";
        /// <summary>
        /// Intermediate row used only inside GetQuestFlags so flags can be sorted by numeric value
        /// before being projected to an anonymous object.
        /// </summary>
        private sealed class QuestFlagEntry
        {
            public string Description { get; set; }
            public uint Value { get; set; }
        }
        /// <summary>
        /// Mutable holder that GetInventory fills for one item and MakeItemDto turns into a label;
        /// it is never returned directly.
        /// </summary>
        private class InventoryDisplay
        {
            public string Name { get; set; }
            public uint FormID { get; set; }
            public bool Equipped { get; set; }

            public string EditorId { get; set; }
            public uint Count { get; set; }

            /// <summary>
            /// Example: Name "Wrench", Count 3, FormID 4096 gives "Wrench (3)  FormID: 4096"; the
            /// FormID prints in decimal, not hex.
            /// </summary>
            public override string ToString()
            {
                return $"{Name} ({Count})  FormID: {FormID}";
            }
        }
        /// <summary>
        /// Caller-supplied object mod for SpawnNpc; FormIdHex, AttachIndex and ForcedInvHex are all
        /// parsed as hex there, and each one that fails to parse becomes 0.
        /// </summary>
        public class OmodSpec
        {
            public string FormIdHex { get; set; }
            public string AttachIndex { get; set; }
            public string ForcedInvHex { get; set; }
        }

        /// <summary>
        /// Caller-supplied starting item for SpawnNpc; FormIdHex is parsed as hex and Equipped is
        /// passed straight to the inventory add.
        /// </summary>
        public class InvSpec
        {
            public string FormIdHex { get; set; }
            public bool Equipped { get; set; }
        }
        /// <summary>
        /// Each read asks the service host again, so methods copy it into a local once and work on
        /// a single instance for the whole call.
        /// </summary>
        private static Server76.Logic.Services.ServiceClasses.WorldStateService World =>
            ServiceHost.GetService<WorldStateService>(false, true) ?? throw new System.InvalidOperationException("Server is not running");
        /// <summary>
        /// Non-throwing variant, used by GetState so the running check itself works while the
        /// server is stopped.
        /// </summary>
        private static Server76.Logic.Services.ServiceClasses.WorldStateService? WorldOrNull =>
            ServiceHost.GetService<WorldStateService>(false, true);
        // The selected peer, else the selected actor.
        private static Server76.Logic.World.Classes.Actor ResolveActor(Server76.Logic.Services.ServiceClasses.WorldStateService world, uint entityId)
        {
            // Prefer the peer so Apply uses the peer's entity, else the exact actor.
            var actor = world.ActorManager.GetPeerActor(entityId)
                     ?? world.ActorManager.GetActor(entityId);
            // Both lookups failing means the id is neither a peer nor a known actor, so every
            // command built on this stops here before changing anything.
            return actor ?? throw new System.InvalidOperationException("Select an actor first before applying.");
        }
        /// <summary>
        /// Example output: "L:&lt;location hex&gt; E:&lt;entity hex&gt; F:&lt;reference form
        /// hex&gt; - &lt;name&gt;", with each id formatted by TypeHelpers.ToHex.
        /// </summary>
        private static string ActorLine(Server76.Logic.World.Classes.Actor a) =>
            $"L:{TypeHelpers.ToHex(a.LocationId)} E:{TypeHelpers.ToHex(a.EntityId)} F:{TypeHelpers.ToHex(a.ReferenceFormID)} - {a.Name}";
        // ---------- core essentials ----------
        public object GetState()
        {
            // running + start-location override + startLocation, in ONE call.
            return new {
                Running = WorldOrNull != null,
                Server76.Logic.Common.Settings.Instance.OverrideStartLocation, Server76.Logic.Common.Settings.Instance.StartLocation };
        }

        /// <summary>
        /// Sorted by location, then name, so actors in the same cell sit together; the EntityId is
        /// what callers pass back to the other commands.
        /// </summary>
        public object GetActors() =>
            World.ActorManager.GetActors()
                .OrderBy(a => a.LocationId).ThenBy(a => a.Name)
                .Select(a => new { Text = ActorLine(a), a.EntityId }).ToList();
        /// <summary>
        /// Same shape and ordering as GetActors, but limited to peer actors; the commands that
        /// require a peer expect an id from this list.
        /// </summary>
        public object GetPeers() =>
            World.ActorManager.GetPeerActors()
                .OrderBy(a => a.LocationId).ThenBy(a => a.Name)
                .Select(a => new { Text = ActorLine(a), a.EntityId }).ToList();
        /// <summary>
        /// Looks the actor up through ResolveActor, so a peer wins over a plain actor with the same
        /// id.
        /// </summary>
        public object GetActorPosition(uint entityId)
        {
            // Throws when nothing is selected, instead of returning an empty position.
            var a = ResolveActor(World, entityId);
            // Coordinates are formatted with the current culture's ToString, so the decimal
            // separator follows the host's locale.
            return new {
                X = a.Position.X.ToString(), Y = a.Position.Y.ToString(), Z = a.Position.Z.ToString() };
        }
        // ---------- Spawn NPC ----------
        public object GetNpcTypes() =>
            (from Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs v in System.Enum.GetValues(typeof(Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs)) select new { Text = v.GetDescription(), Value = (int)v })
                .OrderBy(v => v.Text).ToList();
        /// <summary>
        /// Value is the enum's int value, which SpawnNpc casts back to RaceList as raceValue; the
        /// list is sorted by description text for display.
        /// </summary>
        public object GetRaces() =>
            (from Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList v in System.Enum.GetValues(typeof(Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList)) select new { Text = v.GetDescription(), Value = (int)v })
                .OrderBy(v => v.Text).ToList();
        /// <summary>
        /// Spawns an NPC in the selected peer's cell, optionally with object mods and starting
        /// items; npcText must contain "[...]" ending in eight hex digits.
        /// </summary>
        public void SpawnNpc(string npcText, int npcValue, int raceValue,
                             string name, string x, string y, string z, uint peerEntityId,
                             List<OmodSpec> omods, bool omodsEnabled, List<InvSpec> inventory)
        {
            // The World read throws before any parsing if the server is not running.
            var world = World; // throws if no server
            // The form id is the last 8 hex digits between the first '[' and the last ']'.
            var start = npcText.IndexOf('[') + 1;
            // Example: "Raider [Foo 0001A2B3]" gives nameStr "Foo 0001A2B3", and its last eight
            // characters give "0001A2B3".
            var nameStr = npcText.Substring(start, npcText.LastIndexOf(']') - start);
            var alienFormHex = nameStr.Substring(nameStr.Length - 8, 8);
            uint alienFormId = 0;
            // A failed parse leaves alienFormId at 0, and that value still feeds both resourceId
            // and npcID.
            uint.TryParse(alienFormHex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.CurrentCulture, out alienFormId);
            // The peer is required because its LocationId becomes spawnlocationCell; no position
            // comes from the peer.
            var peer = world.ActorManager.GetPeerActor(peerEntityId)
                       ?? throw new System.InvalidOperationException("Select a Peer first (spawn cell comes from the peer).");
            var omodList = new List<oMod>();
            // Object mods are collected only when the caller enables them and supplies a list;
            // otherwise the NPC gets an empty mod list.
            if (omodsEnabled && omods != null)
            {
                foreach (var c in omods)
                {
                    uint
                    omodId = 0, attachIndex = 0; omodId = 0; attachIndex = 0;
                    uint.TryParse(c.FormIdHex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out omodId);
                    uint.TryParse(c.AttachIndex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out attachIndex);
                    List<uint> omodInvWeapHex = new List<uint>();
                    // At most one forced inventory item is attached per mod, and only when
                    // ForcedInvHex is non-empty.
                    if (!string.IsNullOrEmpty(c.ForcedInvHex))
                    {
                        uint forceInvHex = 0;
                        uint.TryParse(c.ForcedInvHex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out forceInvHex);
                        omodInvWeapHex.Add(forceInvHex);
                    }
                    // attachIndex is truncated to a byte, so "1FF" becomes 0xFF, while index stays
                    // 0 for every mod.
                    omodList.Add(new oMod { oModId = omodId, oModData = new Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance.ItemMods { index = 0, ModData_Disabled = false, ModData_Index = (byte)attachIndex }, forcedInventoryItems = omodInvWeapHex });
                }
            }

            // npc and templateNPC both come from npcValue; float.Parse uses the current culture
            // and throws on bad coordinates, before BuildNPC runs, so nothing is spawned in that
            // case.
            var npc = new NPCDefinition
            {
                achrID = default,
                resourceId = alienFormId,
                position = new System.Numerics.Vector3(float.Parse(x), float.Parse(y), float.Parse(z)),
                Name = name,
                npc = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs)npcValue,
                templateNPC = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs)npcValue,
                spawnlocationCell = peer.LocationId,
                race = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList)raceValue,
                npcID = alienFormId,
                oMods = omodList,
                rotation = new System.Numerics.Vector3(),
                dialog = new List<ActorDialog>()
            };
            // The built actor is returned here so its inventory can be filled right after
            // creation.
            var actor = world.NPCDataHelper.BuildNPC(npc, true, false);
            if (inventory != null)
            {
                foreach (var it in inventory)
                {
                    uint invFormHex = 0;
                    uint.TryParse(it.FormIdHex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out invFormHex);
                    // Each spec adds one item with count 1 and its own equipped flag; an
                    // unparseable FormIdHex adds form id 0.
                    actor.Inventory.AddItem(invFormHex, true, -2, true, false,
                        ItemTransferReason.TransferReason_TransferBetweenCustomInventory, null, 1, it.Equipped,
                        false, false, 0, false, false, false);
                }
            }
        }
        // ---------- Send Object ----------
        // Sends one inventory item to the container, optionally with object mods and a level.
        public void SendObject(uint containerEntityId, string baseObjectHex,
            bool hasOmods, string level, List<string> omodHexList, bool equipped)
        {
            // The world is read once and reused for the mod index lookups and the final AddItem.
            var world = World;
            // The container is any resolved actor, so peers and NPCs can both receive the item.
            var container = ResolveActor(world, containerEntityId);
            uint itemId = 0;
            // A failed parse sends item id 0.
            uint.TryParse(baseObjectHex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.CurrentCulture, out itemId);
            List<Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataBase>? extraData = null;
            // Without hasOmods, extraData stays null and the item is added with no instance data,
            // so the level is ignored too.
            if (hasOmods)
            {
                var itemMods = new List<Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance.ItemMods>();
                // A null omodHexList is treated as empty, which gives an instance with ModCount 0.
                foreach (var hex in omodHexList ?? new List<string>())
                {
                    uint h = 0;
                    uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.CurrentCulture, out h);
                    // Each mod form id is turned into the data service's index, and that index,
                    // not the raw form id, is written into ItemMods.
                    ushort idx = world.DataService.GetIndexOfoMod(h);
                    itemMods.Add(new Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance.ItemMods
                    { index = idx, ModData_Disabled = false, ModData_Index = 0x00 });
                }
                // A missing or non-numeric level parses to 0; level is decimal, unlike the hex
                // ids.
                short lvl = 0;
                short.TryParse(level, out lvl);
                extraData = new List<Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataBase>
                {
                    new ExtraDataObjectInstance
                    {
                        // ModCount is the byte-truncated list length and must match ModList, which
                        // this code keeps true by taking both from itemMods.
                        ExtraDataType = ExtraData.ExtraData_ObjectInstance,
                        ItemIndex = 0,
                        ItemInstanceLevel = lvl,
                        DurabilityRoll = 1.0f,
                        ModCount = (byte)itemMods.Count,
                        ModList = itemMods
                    }
                };
            }
            // Adds exactly one of the item to the resolved container's entity, passing the
            // equipped flag through.
            world.Inventories.AddItem(container.EntityId, itemId, 1, -2, false,
                ItemTransferReason.TransferReason_TransferBetweenCustomInventory, false, false,
                extraData, equipped, true, true, false, false, false);
        }
        // ---------- Quests ----------
        public object GetQuests() =>
            System.Enum.GetValues(typeof(Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests))
                .Cast<System.Enum>()
                .Select(v => new
                {
                    Description = (Attribute.GetCustomAttribute(
                        v.GetType().GetField(v.ToString())!,
                        typeof(Server76.Logic.Common.Attributes.EnumDescription)) as Server76.Logic.Common.Attributes.EnumDescription)?.Name ?? v.ToString(),
                    Value = System.Convert.ToUInt32(v)
                })
                .OrderBy(item => item.Description)
                .ToList();
        /// <summary>
        /// Reads each flag's DescriptionAttribute, falls back to the enum name, and sorts by
        /// numeric value. GetQuests reads a different attribute, EnumDescription, and sorts by
        /// text. The values returned here are what SendQuestStage ORs together from flagValues.
        /// </summary>
        public object GetQuestFlags() =>
            ((Server76.Logic.QuestFlags[])System.Enum.GetValues(typeof(Server76.Logic.QuestFlags)))
                .Select(value => new QuestFlagEntry
                {
                    Description = value.GetType()
                        .GetField(value.ToString())!
                        .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                        .OfType<System.ComponentModel.DescriptionAttribute>()
                        .FirstOrDefault()?.Description ?? value.ToString(),
                    Value = (uint)value
                })
                .OrderBy(item => item.Value)
                .Select(item => new
                {
                    item.Description,
                    item.Value
                })
                .ToList();
        /// <summary>
        /// Returned as a decimal string; SendQuestObjective and SendQuestStage parse their instance
        /// argument as decimal, so this value can be passed back directly.
        /// </summary>
        public string GetQuestInstanceId() => World.QuestManager.GetQuestInstanceId().ToString();
        // Quest objective update; hasTimer/incrementingTimer control the attached timer.
        public void SendQuestObjective(uint peerEntityId, string objective, string progress,
            string instance, uint questValue, bool hasTimer, bool incrementingTimer, string timerSeconds)
        {
            // Objective updates always go to a peer, because the message is queued on that peer's
            // session.
            var world = World;
            // The error text asks for an actor, but only a peer id passes this check.
            var peer = world.ActorManager.GetPeerActor(peerEntityId)
                       ?? throw new System.InvalidOperationException("Select an actor first before applying.");
            // Two entries are sent for the same objective and are paired by position: entry 0 has
            // event type 4 and state 1, and entry 1 has event type 1 and state 1. short.Parse
            // throws on non-numeric input.
            List<short> objectives = new List<short> { short.Parse(objective), short.Parse(objective) };
            List<short> eventTypes = new List<short> { 4, 1 };
            List<short> states = new List<short> { 1, 1 };
            // The message is built through MessageTransformer.New and queued only on this peer's
            // session, so other players do not receive it.
            world.QueueService.Queue(peer.Session,
                Server76.Logic.Data.Snapshots.MessageTransformer.New<Server76.Logic.Data.Snapshots.Messages.BGSQuestObjectiveInstanceEventBatchedEventMsg>(item =>
                {
                    // progress must fit in a byte (0–255); "300" throws an OverflowException.
                    item.ProgressMeter = Byte.Parse(progress);
                    item.QuestInstanceID = UInt32.Parse(instance);
                    item.QuestIndex = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)questValue;
                    item.AnnounceState = 0;
                    item.SharedFromPlayerID = uint.MaxValue;
                    // Timer end is the world timestamp plus seconds times 1000, e.g. timerSeconds
                    // "30" gives Timestamp + 30000. timerSeconds is parsed even when hasTimer is
                    // false, so it must always be numeric.
                    item.timeManager = new NetworkedTimeManager
                    {
                        hasTimer = hasTimer, //if the broadcasted event should come with a timer.
                        isPaused = false, //should this timer be paused
                        IncrementingTimer = incrementingTimer,
                        pauseTime = 0x000000, //pause time
                        serverTimeMS = world.Timestamp + (UInt32.Parse(timerSeconds) * 1000)
                    };
                    item.BGSQuestObjectiveInstanceEventType = eventTypes;
                    item.ObjectiveIndices = objectives;
                    // The numeric states are cast one by one to QuestObjectiveState in the same
                    // order as the objectives.
                    item.QuestObjectiveStates = states.ConvertAll<QuestObjectiveState>(s => (QuestObjectiveState)s);
                }));
        }
        // Quest stage update; registers the quest on the peer first if it is not known yet.
        public void SendQuestStage(uint peerEntityId, uint questValue, System.Collections.Generic.List<uint> flagValues,
            string stageEventType, string stage, string instance, string ar0Hex, string ar1Hex,
            bool ar2, string radiantHex, string aliasId, string msgHex)
        {
            // Stage updates need a peer because quest registration is stored on the peer and the
            // message goes to its session.
            var world = World;
            var peer = world.ActorManager.GetPeerActor(peerEntityId)
                       ?? throw new System.InvalidOperationException("Select a Peer first.");
            // Selected flag values are combined with bitwise OR; a null list leaves None.
            Server76.Logic.QuestFlags flag = Server76.Logic.QuestFlags.None;
            foreach (var f in flagValues ?? new System.Collections.Generic.List<uint>())
                flag |= (Server76.Logic.QuestFlags)f;
            // The event type must fit in a ushort; it is widened to uint here and later cast to
            // TESQuestEventType.
            uint questEventType = ushort.Parse(stageEventType);
            // A quest the peer has not seen yet is registered first, so later calls for the same
            // quest skip this block and only send the stage message.
            if (!peer.QuestInstances.ContainsKey((Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)questValue))
            {
                // Slots are numbered from 1 after the existing entries, e.g. with two known quests
                // the new one takes slot 3.
                int slot = peer.QuestInstances.Count + 1;
                peer.UpdateComponent<PlayerPrivateQuestComponent>(item =>
                {
                    // The private quest component gets the slot and instance first, and the
                    // in-memory QuestInstance added next reuses the same slot and sequence, so
                    // both views agree.
                    item.SetQuest(slot, (Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)questValue, uint.Parse(instance), true, true);
                });
                var questInstance = new Server76.Logic.World.Managers.QuestInstance
                {
                    PrivateQuestIndex = (uint)slot,
                    QuestFormID = 0x00,
                    Player = peer.EntityId,
                    QuestIndex = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)questValue,
                    CurrentStage = ushort.Parse(stage),
                    Objectives = new List<short>(),
                    QuestSequence = UInt32.Parse(instance)
                };
                // Adding to QuestInstances is what makes the ContainsKey check above true on the
                // next call.
                peer.QuestInstances.Add((Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)questValue, questInstance);
            }
            List<Alias> AliaList = new List<Alias>();
            // An alias is attached only when aliasId is given; aliasId is parsed as decimal and
            // throws if invalid, while msgHex falls back to 0.
            if (!string.IsNullOrEmpty(aliasId))
            {
                uint.TryParse(msgHex, System.Globalization.NumberStyles.HexNumber, null, out uint msgId);
                AliaList = new List<Alias>
                {
                    new Alias {AliasId = uint.Parse(aliasId), EntityId = peer.EntityId, RefDisplayMessageFormID = msgId }
                };
            }
            // The stage event is wrapped in a large-data transfer tagged as quest text.
            world.QueueService.Queue(peer.Session, Server76.Logic.Data.Snapshots.MessageTransformer.New<Server76.Logic.Data.Snapshots.Messages.StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.QuestText;
                // ar0Hex, ar1Hex and radiantHex go through uint.Parse as hex and throw on blank
                // input; ar2 sets both Reserved2 and ShowFanfare; the attached timer is always off
                // with a fixed 60000 ms end time.
                item.DataStream = new LargeDataQuestText
                {
                    Data = new TESQuestInstanceEvent()
                    {
                        questKey = new QuestKey { QuestIndex = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)questValue, QuestInstanceID = UInt32.Parse(instance), ObjectiveIndex = 0xFFFF },
                        Stage = ushort.Parse(stage),
                        Flags = flag,
                        Reserved1 = UInt32.Parse(ar1Hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
                        Reserved2 = ar2,
                        ShowFanfare = ar2,
                        CurrentRadiantID = UInt32.Parse(radiantHex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
                        TESQuestInstanceEventType = (TESQuestInstanceEventType)questEventType,
                        StageItem = 0,
                        timeManager = new NetworkedTimeManager
                        {
                            hasTimer = false,//if the broadcasted event should come with a timer.
                            isPaused = false,//should this timer be paused
                            IncrementingTimer = false,
                            pauseTime = 0x000000,//pause time
                            serverTimeMS = world.Timestamp + 60000//time in milliseconds
                        },
                        aliasArray = AliaList,
                        globalValArray = new List<GlobalValue>(),
                        TextVarValArray = new List<TextVarVal>(),
                        OptionalRefHandle = uint.Parse(ar0Hex!, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
                        totalXPRewarded = 0,
                        numberOfRewardItems = 0x00,
                        RewardItems = new List<RewardItem>(),
                        CurrencyItems = new List<CurrencyItem>(),
                        LastValidLogStage = 0x7FFE,
                        LastValidLogStageItem = 0x00
                    }
                };
            }));
        }
        // Sends a network quest snapshot component with fixed sample values.
        public void SendNetworkQuest(uint peerEntityId, string instance, string eventAr)
        {
            // Sends a quest snapshot component with the caller's instance and type but a fixed
            // quest id.
            var world = World;
            // The component is queued only on the peer's session.
            var peer = world.ActorManager.GetPeerActor(peerEntityId)
                       ?? throw new System.InvalidOperationException("Select a Peer first.");
            // The component's entity id is a fixed base plus the instance, e.g. "5" gives
            // 4269801477. SendQuestEvent computes the same id to find the public event, so the two
            // formulas must stay in step.
            world.QueueService.Queue(peer.Session, new Server76.Logic.Data.Snapshots.Components.NetworkQuestSnapshotComponent(
                ComponentActions.EntityCreated,
                4269801472u + UInt32.Parse(instance),
                uint.MaxValue
            )
            {
                NetworkQuestType = byte.Parse(eventAr),
                QuestId = 0x12E67E,
                QuestInstanceId = uint.Parse(instance)
            });
        }
        // Sends a quest event and, for a running public event, replaces its widgets with sample data.
        public void SendQuestEvent(uint entityId, string eventType, string arValue, string questIndex, string instance)
        {
            // Any resolved actor works here; the event goes to that actor's session.
            var world = World;
            // A peer is preferred over a plain actor with the same id, so the event reaches the
            // session that owns it.
            var actor = ResolveActor(world, entityId);
            // The quest event is queued first, whether or not a public event matches below.
            world.QueueService.Queue(actor.Session, Server76.Logic.Data.Snapshots.MessageTransformer.New<Server76.Logic.Data.Snapshots.Messages.TESQuestEventEventMsg>(item =>
            {
                // arValue and eventType must each fit in a byte, otherwise byte.Parse throws.
                item.arValue = byte.Parse(arValue);
                item.TESQuestEventType = (Server76.Logic.TESQuestEventType)byte.Parse(eventType);
                item.Questkey = new QuestKey
                {
                    QuestIndex = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)uint.Parse(questIndex),
                    ObjectiveIndex = 0x0064,
                    QuestInstanceID = uint.Parse(instance)
                };
            }));
            // The public event is looked up by the same base-plus-instance id that
            // SendNetworkQuest uses, and the update below runs only when that entry is an
            // EventQuest.
            if (world.EventQuestManager.currentPublicEvents[4269801472u + uint.Parse(instance)] is EventQuest eventManager)
            {
                // Public event component
                var getsnapshot = eventManager.EventQuestObject.GetComponent<EventQuestSnapshotComponent>();
                // Without an existing snapshot component nothing is replaced, so only the quest
                // event above takes effect.
                if (getsnapshot != null)
                {
                    // One dictionary instance is shared by both the label-and-image widget and the
                    // label-and-value widget.
                    var test = new Dictionary<uint, uint>
                    {
                        { 1755083, 1755083 },
                    };
                    // The whole QuestComponent is replaced, not merged: the stage history becomes
                    // a single entry, one active player is reported, and WidgetCount 4 matches the
                    // four widgets, one each of types 0 to 3.
                    eventManager.EventQuestObject.UpdateComponent<EventQuestSnapshotComponent>(item =>
                    {
                        item.QuestComponent = new NetworkQuestComponent
                        {
                            RootTESObjectId = getsnapshot.QuestComponent.RootTESObjectId,
                            ShouldWaitingForRootEntityOnNetwork = true,
                            CurrentStage = getsnapshot.QuestComponent.CurrentStage,
                            StagesDone = new List<ushort> { 0x00000064 },
                            StagesDoneCount = 1,
                            LateJoinDisabled = false,
                            InstancedCopy = false,
                            NumActivePlayers = 1u,
                            WidgetCount = 4u,
                            serverTimeMS = world.Timestamp,
                            Widgets = new List<NetworkQuestComponent.Widget>{
                                new NetworkQuestComponent.Widget{
                                    // All four widgets share the same fixed header form id; only
                                    // the type and body data differ.
                                    HeaderFormID = 2474228,
                                    EventQuestWidgetType = 0,
                                    EventQuestWidgetData = new NetworkQuestComponent.Widget.WidgetBodyTextData{
                                        BodyTextFormID = 2474228
                                    }
                                },
                                new NetworkQuestComponent.Widget{
                                    HeaderFormID = 2474228,
                                    EventQuestWidgetType = 1,
                                    EventQuestWidgetData = new NetworkQuestComponent.Widget.WidgetQuestInfoData{
                                        QuestObjectiveProgressBarType = 1,
                                        CurrentValue = 15,
                                        LeftTextFormID = 1755083,
                                        RightTextFormID = 1755083,
                                        MaxValue = 255
                                    }
                                },
                                new NetworkQuestComponent.Widget{
                                    HeaderFormID = 2474228,
                                    EventQuestWidgetType = 2,
                                    EventQuestWidgetData = new NetworkQuestComponent.Widget.WidgetLabelAndImageData{
                                        LabelAndImageFormID = test,
                                    }
                                },
                                new NetworkQuestComponent.Widget{
                                    HeaderFormID = 2474228,
                                    EventQuestWidgetType = 3,
                                    EventQuestWidgetData = new NetworkQuestComponent.Widget.WidgetLabelAndValueData{
                                        LabelAndValueFormID = test
                                    }
                                }
                            }
                        };
                    });
                }
            }
        }
        // Lists the peer's quests as "{quest}-{sequence}" lines.
        public string GetPlayerQuests(uint entityId)
        {
            // ResolveActor runs first, so an unknown id throws instead of returning an empty list.
            var world = World;
            // A plain, non-peer actor gives null here and so produces an empty string.
            var peer = world.ActorManager.GetPeerActor(ResolveActor(world, entityId).EntityId);
            // Output lines look like "<quest name>-3", one per quest the peer has registered.
            var sb = new StringBuilder();
            // A null peer is replaced by an empty dictionary, so the loop simply does not run.
            foreach (var quest in peer?.QuestInstances ?? new Dictionary<Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests, Server76.Logic.World.Managers.QuestInstance>())
            {
                // Key is the quest enum name and QuestSequence is the instance number stored when
                // the quest was registered.
                sb.AppendLine(quest.Key.ToString() + "-" + quest.Value.QuestSequence);
            }
            // An empty string means the actor is not a peer or has no registered quests.
            return sb.ToString();
        }
        // -------- Send InputLayer Event --------
        // serverIdHex/senderHex/eventFlagsHex are hex strings, eventType is decimal.
        public void SendInputLayer(uint peerEntityId, string serverIdHex, string senderHex, string eventType, string eventFlagsHex, bool enabled)
        {
            // Both input-layer messages go to the peer's own session.
            var world = World;
            // A peer is required; a plain actor id throws here.
            var peer = world.ActorManager.GetPeerActor(peerEntityId)
                       ?? throw new System.InvalidOperationException("Select a Peer first.");
            // Each value that fails to parse becomes 0 and is still sent.
            uint serverId, senderId, evtType, eventFlags;
            // serverId ties the two messages below together, and RemoveInputLayer must later use
            // the same value.
            uint.TryParse(serverIdHex, System.Globalization.NumberStyles.HexNumber, null, out serverId);
            uint.TryParse(senderHex, System.Globalization.NumberStyles.HexNumber, null, out senderId);
            // eventType is parsed as decimal, while the other three fields are hex.
            uint.TryParse(eventType, out evtType);
            uint.TryParse(eventFlagsHex, System.Globalization.NumberStyles.HexNumber, null, out eventFlags);
            // The enable-event message is queued before the create-layer message, so they reach
            // the session in that order.
            world.QueueService.Queue(peer.Session, Server76.Logic.Data.Snapshots.MessageTransformer.New<Server76.Logic.Data.Snapshots.Messages.EnableEventMsg>(item =>
            {
                item.ServerID = serverId;
                item.EventType = evtType;
                item.EventFlags = eventFlags;
                item.Enable = enabled;
                item.SenderID = senderId;
            }));
            // The layer is created with the same ServerID given to the enable message above.
            world.QueueService.Queue(peer.Session, Server76.Logic.Data.Snapshots.MessageTransformer.New<Server76.Logic.Data.Snapshots.Messages.CreateInputEnableLayerMsg>(item =>
            {
                item.ServerID = serverId;
            }));
        }
        // -------- Remove InputLayer Event --------
        public void RemoveInputLayer(uint peerEntityId, string serverIdHex)
        {
            // Removal needs only the layer's server id, not the event fields.
            var world = World;
            // A peer is required, as in SendInputLayer.
            var peer = world.ActorManager.GetPeerActor(peerEntityId)
                       ?? throw new System.InvalidOperationException("Select a Peer first.");
            uint serverId;
            // An invalid hex id becomes 0, and a destroy message for layer 0 is still queued.
            uint.TryParse(serverIdHex, System.Globalization.NumberStyles.HexNumber, null, out serverId);
            // The destroy message must carry the same ServerID that SendInputLayer used for the
            // layer to match.
            world.QueueService.Queue(peer.Session, Server76.Logic.Data.Snapshots.MessageTransformer.New<Server76.Logic.Data.Snapshots.Messages.DestroyInputEnableLayerMsg>(item =>
            {
                item.ServerID = serverId;
            }));
        }
        // -------- Teleport --------
        // All cells without cell data, labelled by editor id, name and form id.
        public object GetTeleportLocations()
        {
            // Only cells whose HasCellData is false are listed.
            var locations = World.DataService.Query<CELL>(item => !item.HasCellData).ToList();
            if (locations == null) return new List<object>();
            // Cells without an EditorId are dropped; each label looks like "EditorId-Name-<hex
            // form id>", and LocationId is the form id that Teleport expects.
            return locations
                .Where(cell => cell.EditorId != null)
                .Select(cell => new { Text = cell.EditorId + "-" + cell.Name + "-" + TypeHelpers.ToHex(cell.FormID), LocationId = cell.FormID })
                .OrderBy(i => i.Text).ToList();
        }
        /// <summary>
        /// Moves the actor to the cell using the position of a reference found there, or the origin
        /// if none is found.
        /// </summary>
        public void Teleport(uint entityId, uint locationId)
        {
            // The world is read once for the data lookups and the final move.
            var world = World;
            // A peer is preferred when its id is also a plain actor id.
            var actor = ResolveActor(world, entityId);
            // Only the first object the cell query returns is used; when there is none, formId
            // stays 0 and position stays at (0,0,0).
            var worldSpace = world.DataService.QuerySpecificObjectsByCell(locationId, 0x00000032).FirstOrDefault();
            uint formId = 0;
            System.Numerics.Vector3 position = new System.Numerics.Vector3();
            if (worldSpace != null)
            {
                formId = worldSpace.FormID;
                // The matched object's form id is looked up as a REFR, and only a found reference
                // supplies a position.
                var reference = world.DataService.Get<REFR>(formId);
                if (reference != null)
                    position = reference.Position.ToVector3();
            }
            // AI actors are placed directly with a zero rotation, while player actors go through
            // the world's cell teleport.
            if (actor.IsAI)
            {
                actor.SetPosition(position, System.Numerics.Vector3.Zero, locationId, false, true, 1f, false, 0x332260u, MotionSequence.jump);
            }
            else
            {
                // Players are moved by TeleportCell, the same routine ResetMotion uses to resend a
                // player's position.
                world.TeleportCell(actor, locationId, position);
            }
        }
        // Sets or clears the player's start location override and saves the settings.
        public void SetStartLocationOverride(bool enabled, uint locationId)
        {
            // When enabled with location 0, StartLocation is cleared but OverrideStartLocation is
            // still stored as true.
            if (enabled && locationId != 0)
            {
                // The location is saved as a decimal string, which GetState returns as it is.
                Server76.Logic.Common.Settings.Instance.StartLocation = locationId.ToString();
            }
            else
            {
                Server76.Logic.Common.Settings.Instance.StartLocation = "";
            }
            // The flag is written after StartLocation, and both are persisted together by the save
            // below.
            Server76.Logic.Common.Settings.Instance.OverrideStartLocation = enabled;
            // Settings are written out on every call, so the choice persists across restarts.
            Server76.Logic.Common.Settings.SaveSettings();
        }
        // "Reset all motion": clears the client motion components and re-sends the server ones.
        public void ResetMotion(uint entityId)
        {
            // The world is read once for the component updates and the final teleport.
            var world = World;
            var selected = ResolveActor(world, entityId);
            // Client-side motion, behavior and projectile components are replaced with fresh empty
            // instances.
            selected.UpdateComponent<ClientAuthPlayerMotionComponent>(item => { item.MotionComponent = new ActorMotionComponent(); });
            selected.UpdateComponent<ClientAuthBehaviorComponent>(item => { item.BehaviorComponent = new ActorBehaviorComponent(); });
            selected.UpdateComponent<ClientAuthProjectileComponent>(item => { item.ProjectileComponent = new ActorProjectileSnapshotComponent(); });
            // The server-side components are read here so their current data can be written back
            // under a new header below.
            var motion = selected.GetComponent<RemoteServerActorMotionComponent>();
            var behavior = selected.GetComponent<RemoteServerActorBehaviorComponent>();
            var projectile = selected.GetComponent<RemoteServerActorProjectileComponent>();
            selected.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
            {
                item.BehaviorComponent = behavior.BehaviorComponent;
                // The header is rewritten as EntityCreated for this entity and component type,
                // with the same header values used for all three components.
                item.Header.SetValues(ComponentActions.EntityCreated, selected.EntityId, (uint)ComponentType.RemoteServerActorBehaviorComponent, 0x00000007, item);
            });
            selected.UpdateComponent<RemoteServerActorProjectileComponent>(item =>
            {
                item.ProjectileComponent = projectile.ProjectileComponent;
                // Same pattern as the behavior component: the data stays as it was and only the
                // header changes.
                item.Header.SetValues(ComponentActions.EntityCreated, selected.EntityId, (uint)ComponentType.RemoteServerActorProjectileComponent, 0x00000007, item);
            });
            selected.UpdateComponent<RemoteServerActorMotionComponent>(item =>
            {
                item.MotionComponent = motion.MotionComponent;
                // Same pattern again, for the motion component.
                item.Header.SetValues(ComponentActions.EntityCreated, selected.EntityId, (uint)ComponentType.RemoteServerActorMotionComponent, 0x00000007, item);
            });
            // Teleporting to the actor's current cell and position sends the reset state without
            // moving it.
            world.TeleportCell(selected, selected.LocationId, selected.Position);
        }
        // Loads a cell by its x/y grid coordinates, or an instance by its location id.
        public void LoadCellXY(string x, string y)
        {
            // Both coordinates must parse as decimal ints, otherwise nothing is loaded.
            int gridX, gridY;
            // The World read throws if the server is not running, even before the coordinates are
            // checked.
            var wsMgr = World;
            if (int.TryParse(x, out gridX) && int.TryParse(y, out gridY))
            {
                var cell = new Server76.Common.Common.CellGrid(gridX, gridY);
                // The cell form id comes from the record whose CellX and CellY match the grid
                // coordinates.
                var cellRecord = wsMgr.DataService.QueryOne<Server76.Logic.ESM.Signatures.CELL>(item => item.CellX == gridX && item.CellY == gridY);
                // If no record matches, nothing is loaded; LoadInstance instead passes true and
                // CellGrid.zero.
                if (cellRecord != null) wsMgr.CellManager.LoadCell(false, cellRecord!.FormID, cell);
            }
        }
        /// <summary>
        /// Loads an instance by its location id alone, with no grid lookup.
        /// </summary>
        public void LoadInstance(string locationId)
        {
            var wsMgr = World;
            uint id;
            // The location id is parsed as decimal, not hex, and an invalid value loads nothing.
            if (uint.TryParse(locationId, out id)) wsMgr.CellManager.LoadCell(true, id, Server76.Common.Common.CellGrid.zero);
        }
        // -------- Inventory --------
        private object MakeItemDto(InventoryDisplay display, InventoryItemNetworkData item)
        {
            // Count and FormID are copied from the item here, so every category shows the item's
            // current count.
            display.Count = item.Count;
            display.FormID = item.ItemFormID;
            // The marker comes from display.Equipped, which GetInventory copies from
            // item.IsEquipped, e.g. "█  Wrench (1)  FormID: 4096".
            var marker = display.Equipped ? "█" : " ";
            // SerializedIdHex is the id that UpdateItem and DeleteItem parse back; Fanfare is the
            // inverse of SupressFanfare, and Name falls back to EditorId.
            return new
            {
                Label = marker + "  " + display.ToString(),
                SerializedIdHex = TypeHelpers.ToHex(item.SerializeID),
                Equipped = item.IsEquipped,
                Count = item.Count,
                Fanfare = !item.SupressFanfare,
                ShowHud = item.ShowHUDDamage,
                EditorId = display.EditorId,
                Name = display.Name ?? display.EditorId
            };
        }
        /// <summary>
        /// Groups the actor's items into categories by their record signature and returns them with
        /// the actor's name.
        /// </summary>
        public object GetInventory(uint entityId)
        {
            // The world is read once for the inventory and all record lookups.
            var world = World;
            // A peer is preferred over a plain actor with the same id.
            var actor = ResolveActor(world, entityId);
            var weapons = new List<object>();
            var apparel = new List<object>();
            var aid = new List<object>();
            var food = new List<object>();
            var misc = new List<object>();
            var junk = new List<object>();
            var ammo = new List<object>();
            var holotapes = new List<object>();
            var notes = new List<object>();
            // The name comes from the actor's core snapshot component.
            var actorName = actor.GetComponent<ActorCoreSnapshotComponent>().Name;
            // Each item gets its own InventoryDisplay, so labels do not leak between items.
            foreach (var item in world.Inventories.GetInventory(actor.EntityId, false).GetAllItems())
            {
                var display = new InventoryDisplay();
                display.Equipped = item.IsEquipped;
                // Items whose form id has no known signature are left out entirely.
                var signature = world.DataService.GetSignatureByFormID(item.ItemFormID);
                if (signature == null)
                    continue;
                switch (signature.Signature)
                {
                    // Armor is listed even when its record is missing, just without a name or
                    // editor id.
                    case WorldSpaceSignature.ARMO:
                        var armo = world.DataService.Get<ARMO>(item.ItemFormID);
                        if (armo != null)
                        {
                            display.Name = armo.Name;
                            display.EditorId = armo.EditorId;
                        }
                        // Armor records are listed under Apparel.
                        apparel.Add(MakeItemDto(display, item));
                        continue;
                    case WorldSpaceSignature.WEAP:
                        var weap = world.DataService.Get<WEAP>(item.ItemFormID);
                        if (weap != null)
                        {
                            display.Name = weap.Name;
                            display.EditorId = weap.EditorId;
                        }
                        // Weapons are listed even when their record lookup fails.
                        weapons.Add(MakeItemDto(display, item));
                        continue;
                    // Consumables with no record are skipped, because the keyword check below
                    // needs the record.
                    case WorldSpaceSignature.ALCH:
                        var alch = world.DataService.Get<ALCH>(item.ItemFormID);
                        if (alch == null)
                            continue;
                        display.Name = alch.Name;
                        display.EditorId = alch.EditorId;
                        // Consumables carrying this fixed keyword go to Aid, and all others go to
                        // Food.
                        if (alch.Keywordslist.Keywords.Contains(1002215u))
                            aid.Add(MakeItemDto(display, item));
                        else
                            food.Add(MakeItemDto(display, item));
                        continue;
                    // Ammunition is listed even when its record lookup fails.
                    case WorldSpaceSignature.AMMO:
                        var ammoForm = world.DataService.Get<AMMO>(item.ItemFormID);
                        if (ammoForm != null)
                        {
                            display.Name = ammoForm.Name;
                            display.EditorId = ammoForm.EditorId;
                        }
                        ammo.Add(MakeItemDto(display, item));
                        continue;
                    // Key records are listed under Misc, next to keyworded misc items.
                    case WorldSpaceSignature.KEYM:
                        var keym = world.DataService.Get<KEYM>(item.ItemFormID);
                        if (keym != null)
                        {
                            display.Name = keym.Name;
                            display.EditorId = keym.EditorId;
                        }
                        display.Count = item.Count;
                        display.FormID = item.ItemFormID;
                        misc.Add(MakeItemDto(display, item));
                        continue;
                    // NOTE records are listed under Holotapes, while BOOK records go to Notes
                    // below.
                    case WorldSpaceSignature.NOTE:
                        var note = world.DataService.Get<NOTE>(item.ItemFormID);
                        if (note != null)
                        {
                            display.Name = note.Name;
                            display.EditorId = note.EditorId;
                        }
                        holotapes.Add(MakeItemDto(display, item));
                        continue;
                    // BOOK records are listed even when the record lookup fails.
                    case WorldSpaceSignature.BOOK:
                        var book = world.DataService.Get<BOOK>(item.ItemFormID);
                        if (book != null)
                        {
                            display.Name = book.Name;
                            display.EditorId = book.EditorId;
                        }
                        notes.Add(MakeItemDto(display, item));
                        continue;
                    // Misc items with no record are skipped, because the keyword check needs the
                    // record.
                    case WorldSpaceSignature.MISC:
                        var miscForm = world.DataService.Get<MISC>(item.ItemFormID);
                        if (miscForm == null)
                            continue;
                        display.Name = miscForm.Name;
                        display.EditorId = miscForm.EditorId;
                        display.Count = item.Count;
                        display.FormID = item.ItemFormID;
                        // Misc items carrying this fixed keyword stay in Misc, and all others go
                        // to Junk.
                        if (miscForm.Keywordslist.Keywords.Contains(1785772u))
                            misc.Add(MakeItemDto(display, item));
                        else
                            junk.Add(MakeItemDto(display, item));
                        continue;
                    // Any other signature gets a placeholder name but is added to no list, so it
                    // never appears in the result.
                    default:
                        display.Name = "Name Not Found";
                        break;
                }
            }
            return new
            {
                ActorName = actorName,
                Weapons = weapons,
                Apparel = apparel,
                Aid = aid,
                Food = food,
                Misc = misc,
                Junk = junk,
                Ammo = ammo,
                Holotapes = holotapes,
                Notes = notes
            };
        }
        public void UpdateItem(uint entityId, string serializedIdHex, bool equipped, bool showHud, bool fanfare)
        {
            var world = World;
            var actor = ResolveActor(world, entityId);
            // serializedIdHex must be valid hex (Convert.ToUInt32 throws otherwise) and is sent as
            // a one-item list together with the HUD and fanfare flags.
            world.Inventories.Equip(actor.EntityId, equipped, new List<uint> { System.Convert.ToUInt32(serializedIdHex, 16) }, showHud, fanfare);
        }
        /// <summary>
        /// Deletes by serialized id, which is unique per stack, rather than by form id.
        /// </summary>
        public void DeleteItem(uint entityId, string serializedIdHex)
        {
            var world = World;
            var actor = ResolveActor(world, entityId);
            // The actor is resolved before this check, so a missing actor is reported before a
            // missing item.
            if (string.IsNullOrWhiteSpace(serializedIdHex))
                throw new System.InvalidOperationException("Select an item first.");
            // The id is parsed as base-16, matching the SerializedIdHex that GetInventory returns.
            uint serializedId = System.Convert.ToUInt32(serializedIdHex, 16);
            // A null inventory makes this a no-op instead of an error.
            world.Inventories.GetInventory(actor.EntityId, false)?.DeleteItem(serializedId, true);
        }
        // -------- Power armor --------
        public void ChangePowerArmorState(uint entityId, int stateIndex, bool canExit, string parts)
        {
            // The world is read once for the peer lookup and both component updates.
            var world = World;
            var selected = ResolveActor(world, entityId);
            // The peer is the session's active actor, which can differ from the selected entity;
            // nothing changes when it is not a peer.
            var peer = world.ActorManager.GetPeerActor(selected.Session.ActiveActor.EntityId);
            if (peer != null)
            {
                peer.UpdateComponent<ExtraPowerArmor_SnapshotComponent>(item =>
                {
                    item.ExtraExists = true;
                    // The power armor id comes from the selected actor, and parts is parsed as
                    // uint and then truncated to a byte, e.g. "300" becomes 44.
                    item.Data = new ExtraDataPowerArmor
                    {
                        ExtraDataType = ExtraData.ExtraData_PowerArmor,
                        AllowExit = canExit,
                        ArmorState = (ArmorState)stateIndex,
                        id = selected.PowerArmorId,
                        EquipmentCount = (byte)uint.Parse(parts)
                    };
                });
                // The ownership record on the power armor object points back to the selected
                // actor, with beacon id 0.
                world.ObjectManager[selected.PowerArmorId].UpdateComponent<ExtraPowerArmorOwnership_SnapshotComponent>(item =>
                {
                    item.ExtraExists = true;
                    item.Data = new ExtraDataPowerArmorOwnership
                    {
                        ExtraDataType = ExtraData.ExtraData_PowerArmorOwnership,
                        mOwnerEntityId = selected.EntityId,
                        mBeaconId = 0
                    };
                });
            }
        }
        /// <summary>
        /// Opens a chassis for the session's active peer and returns its new power armor id as a
        /// decimal string.
        /// </summary>
        public string SpawnPowerArmorFrame(uint entityId)
        {
            // The world is read once for the lookups and the power-armor call.
            var world = World;
            var actor = ResolveActor(world, entityId);
            // The peer is taken from the session's active actor, not from entityId directly.
            var peer = world.ActorManager.GetPeerActor(actor.Session.ActiveActor.EntityId);
            if (peer != null)
            {
                // The returned id is stored on the peer, and EnterPowerArmorFrame and
                // ChangePowerArmorState later read it from there.
                peer.PowerArmorId = world.PowerArmor.OpenPowerArmorChassis(actor.Session, new RequestOpenPowerArmorChassis
                {
                    Distance = 0f,
                    Rotation = 0f,
                    ChassisHandle = uint.MaxValue
                }, false);
                return peer.PowerArmorId.ToString();
            }
            // An empty string means the session's active actor is not a peer.
            return "";
        }
        /// <summary>
        /// Activates the power armor recorded on the session's active actor, so
        /// SpawnPowerArmorFrame must have set that id first.
        /// </summary>
        public void EnterPowerArmorFrame(uint entityId)
        {
            // The world is read once for the actor lookup and the activation.
            var world = World;
            // ResolveActor throws if nothing is selected, before any activation is sent.
            var actor = ResolveActor(world, entityId);
            // Activation is forced and targets the stored power armor id.
            world.StateActivators.ActivateRef(actor.Session, new RequestActivateRefMsg
            {
                targetObjectEID = actor.Session.ActiveActor.PowerArmorId,
                forceActivation = true,
                choiceIndex = 254
            }, 0);
        }
        // -------- Actor values --------
        // Every AVIF by display name; "" value = no actor selected.
        public object GetAvif(uint entityId = 0)
        {
            // Unlike SetAvif, a missing actor here is not an error.
            var world = World;
            // entityId 0 means no actor; otherwise a peer is preferred, and an unknown id also
            // leaves the actor null.
            var actor = entityId == 0 ? null : world.ActorManager.GetPeerActor(entityId) ?? world.ActorManager.GetActor(entityId);
            var actorValueList = new List<object>();
            // Sorted by display name, or by editor id when the display name is empty, matching the
            // Name shown for each row.
            foreach (var actorValue in Server76.Logic.Common.FormIDRemapper.FormIndexLists.ActorValues.actorValueList.OrderBy(k => string.IsNullOrEmpty(k.Value.DisplayName) ? k.Value.EditorID : k.Value.DisplayName))
            {
                var avif = actorValue.Value;
                var display = string.IsNullOrEmpty(avif.DisplayName) ? avif.EditorID : avif.DisplayName;
                // With no actor every value is "". Key 732 is read through the carry weight limit,
                // and any key that TryGetDisplayValue cannot read also shows "". Numbers use
                // InvariantCulture, matching SetAvif's parsing.
                string read = actor is null ? "" :
                    actorValue.Key == 732u ? actor.GetCarryWeightLimit().ToString(System.Globalization.CultureInfo.InvariantCulture) :
                    actor.TryGetDisplayValue(actorValue.Key, out var current) ? current.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                actorValueList.Add(new
                {
                    FormIdHex = TypeHelpers.ToHex(actorValue.Key),
                    Name = display,
                    EditorId = avif.EditorID,
                    Value = read
                });
            }
            // Every known actor value is listed, whether or not a value could be read.
            return actorValueList;
        }
        /// <summary>
        /// Sets one actor value from hex id and decimal text, then reads it back and reports
        /// whether it is replicated.
        /// </summary>
        public object SetAvif(uint entityId, string avifHex, string value)
        {
            // The world is read once for the actor lookup.
            var world = World;
            // ResolveActor throws if nothing is selected, before any input is checked.
            var actor = ResolveActor(world, entityId);
            // Disabled or deleted actors are rejected before any input is parsed.
            if (actor.Disabled || actor.Deleted)
                throw new System.InvalidOperationException("The selected actor is no longer active. Reload the actor list.");

            uint avifFormId;
            // A leading "0x" is removed in any case, e.g. "0x2DC" becomes 732. A null id or one
            // not in actorValueList is rejected.
            if (!uint.TryParse(avifHex?.Replace("0x", "", System.StringComparison.OrdinalIgnoreCase),
                System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out avifFormId) ||
                !Server76.Logic.Common.FormIDRemapper.FormIndexLists.ActorValues.actorValueList.ContainsKey(avifFormId))
                throw new System.ArgumentException("Select a valid actor value.");

            // The value is parsed with a dot decimal separator, and NaN or infinity is rejected.
            if (!float.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float set) || !float.IsFinite(set))
                throw new System.ArgumentException("Enter a finite number using a dot for decimals.");

            // Id 730 is handled as 722 in every step below, including the replication check.
            var semanticFormId = avifFormId == 730 ? 722u : avifFormId;
            var currentValue = actor.GetActorValue(semanticFormId);
            // Short-typed values need a whole number in short range, so 2.5 and 40000 are both
            // rejected.
            if (currentValue is ShortActorValue && (set != Math.Truncate(set) || set < short.MinValue || set > short.MaxValue))
                throw new System.ArgumentException("This actor value requires a whole number between -32768 and 32767.");
            // Bool-typed values accept only 0 or 1.
            if (currentValue is BoolActorValue && set != 0 && set != 1)
                throw new System.ArgumentException("This actor value requires 0 or 1.");

            // The current permanent, temporary and damage modifiers are read so they can be passed
            // back unchanged; any other value type leaves them at 0.
            float permanent = 0, temporary = 0, damage = 0;
            if (currentValue is FloatActorValue floatValue)
                if (floatValue.valueData is ActorValueFloatModifierValues floatMods)
                {
                    permanent = floatMods.PermanentMod;
                    temporary = floatMods.TempMod;
                    damage = floatMods.DamageMod;
                }

            // Short values keep their modifiers the same way, read from the short modifier set.
            if (currentValue is ShortActorValue shortValue)
                if (shortValue.valueData is ActorValueShortModifierValues shortMods)
                {
                    permanent = shortMods.PermanentMod;
                    temporary = shortMods.TempMod;
                    damage = shortMods.DamageMod;
                }

            float applied;
            // Carry weight is set and read through its own accessors instead of SetActorValue.
            if (semanticFormId == 732u)
            {
                actor.SetCarryWeightLimit(set);
                applied = actor.GetCarryWeightLimit();
            }
            else if (semanticFormId == 737u)
            {
                // Rads go through SetRads, and the applied value is read from currentRads.
                actor.SetRads(set);
                applied = actor.currentRads;
            }
            else
            {
                // set != 0 supplies the bool form, and the short form is clamped, e.g. 1e6 becomes
                // 32767.
                actor.SetActorValue(semanticFormId, set, set != 0, permanent, temporary, damage,
                    (short)Math.Clamp(set, short.MinValue, short.MaxValue));

                // A value that cannot be read back counts as not applied.
                if (!actor.TryGetDisplayValue(semanticFormId, out applied))
                    throw new System.InvalidOperationException("The server did not apply this actor value. Reload and try again.");
            }

            // Exact float comparison: any read-back that differs from the request, for example
            // after the server clamps it, throws.
            if (applied != set)
                throw new System.InvalidOperationException("The server did not apply this actor value. Reload and try again.");

            // Replicated is true when the actor value maps to a component type index of 0 or more.
            return new
            {
                Value = applied.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Replicated = Server76.Logic.Common.FormIDRemapper.FormIndexLists.ActorValueComponentLists
                            .GetComponentTypeFromActorValue(semanticFormId) >= 0
            };
        }

        // Challenge debugging: a text report and the raw rows for the selected peer.
        public string GetChallengeReport(uint peerEntityId)
        {
            // World still throws when the server is not running; only a missing peer returns
            // guidance text.
            var actor = World.ActorManager.GetPeerActor(peerEntityId);
            if (actor == null)
                return "Select a Peer from the dropdown, then click Refresh.";
            // Exceptions from building the report are returned as text, including the full
            // exception, so the caller always gets a string.
            try { return actor.GetChallengeDebugReport(); }
            catch (System.Exception ex) { return "Error building report: " + ex; }
        }

        /// <summary>
        /// Returns null when the id is not a peer, rather than throwing.
        /// </summary>
        public object GetChallenges(uint peerEntityId)
        {
            // World still throws when the server is not running.
            var actor = World.ActorManager.GetPeerActor(peerEntityId);
            // Callers must handle a null result.
            if (actor == null) return null;
            // Form and stat ids are formatted as hex, and the remaining row fields pass through
            // unchanged.
            return new
            {
                Challenges = actor.GetChallengeDebugRows().Select(r => new
                {
                    FormIdHex = TypeHelpers.ToHex(r.FormId),
                    r.EditorId,
                    r.Name,
                    r.Frequency,
                    r.Category,
                    r.Stat,
                    r.Value,
                    r.Threshold,
                    r.Completed,
                    r.Sent,
                    r.Tracked,
                    r.TargetCount,
                    r.SubChallenges,
                    r.Slot
                }),
                Stats = actor.GetChallengeStatDebugRows().Select(s => new
                {
                    StatIdHex = TypeHelpers.ToHex(s.StatId),
                    s.StatName,
                    TargetFormIdHex = TypeHelpers.ToHex(s.TargetFormId),
                    s.TargetEditorId,
                    s.Amount
                })
            };
        }

        // Builds a throwaway account and actor and sends a dialogue choice for a fixed scene.
        public void TestScenDial()
        {
            // The session is built locally and not looked up, so no real connection or peer is
            // involved.
            var world = World;
            // The account values are fixed placeholders, and two new Guids are generated on every
            // call.
            var user = new Server76.Logic.NetworkHandling.AccountSession(new Server76.Logic.Data.Models.Account
            {
                DisplayName = "test",
                Id = 1,
                IsAdmin = true,
                MasterUidAndBuid = Guid.NewGuid(),
                Role = "*",
                SubscriptionId = Guid.NewGuid(),
                Password = "no",
                Username = "testingpurposesnotanaccount"
            });
            // The actor id and the dialogue partner are both set to 7, so the session appears to
            // be in dialogue with its own actor.
            user.SetActiveActor(new Actor(7, 0, user));
            user.ActiveActor.InDialogueWithActor = 7;
            // The username given in the constructor is overwritten here with "test".
            user.AccountInfo.Username = "test";
            // The fixed choice form id is passed to the dialogue manager through this temporary
            // session.
            world.DialogueManager.ChooseDialogue(user, new DialogueNetworkRM_SendPlayerDialogueChoiceMessage { ChosenFormID = 5788329 });
        }
    }
}
