/*
 * Lets mod scripts drive the server world through flat methods. The methods take entity ids, form
 * ids, doubles and loose objects, and they return entity ids, booleans, small holder objects, or
 * zero or null on failure. Every call goes through the one WorldStateService held in the world
 * field. Actors are found by entity id through ActorManager, and several methods fall back to
 * ObjectManager for placed objects. The spawn methods build an NPCDefinition or call
 * CreateAndSpawnObject, then adjust AI, display name, factions and relations on the new entity;
 * spawnCompanion does this by calling addFaction, setFriendlyTo and follow. Map markers and public
 * events are deferred through TimerService until peers know the entity, and startEvent and
 * endEvent share SendEventMarker and ClearEventRegistration. Script form ids become enum values by
 * formatting them into enum member names.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.Cells;
using Server76.Logic.World.Managers.PublicEvents;
using Server76.Logic.World.Structs;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.ModSupport
{
    // One method per setter the gameplay mods need. Failures return null/false/0 rather than
    // throwing, since this is driven from script.
    public class ModGameApi(WorldStateService world)
    {
        /// <summary>
        /// The only instance state: every method reads and changes the world through this service,
        /// and no per-call state survives between calls except what the deferred timer callbacks
        /// capture.
        /// </summary>
        private readonly WorldStateService world = world;

        /// <summary>
        /// Form id that spawnCompanion passes to addFaction, so every companion it builds gets this
        /// faction membership at rank 0.
        /// </summary>
        private const uint PlayerFactionFormId = 0x1C21C;
        /// <summary>
        /// Key looked up in the currency dictionary by caps; takeCaps checks its balance through
        /// caps, so both depend on this key.
        /// </summary>
        private const uint CapsCurrencyFormId = 0xF;
        /// <summary>
        /// Fixed distance handed to QueueAllInRange by playSoundOn, so only clients in range of the
        /// emitting entity get the sound message.
        /// </summary>
        private const float SoundEntityRange = 16384f;

        /// <summary>
        /// Copy of a player's name, position, location and entity id taken when it is built, with
        /// float coordinates widened to double; later movement of the actor does not change it.
        /// </summary>
        public class PlayerInfo(Actor a)
        {
            public string name = a.Name; public double x = a.Position.X, y = a.Position.Y, z = a.Position.Z;
            public uint location = a.LocationId; public uint entityId = a.EntityId;
        }

        /// <summary>
        /// Snapshot of an AI actor for the actor and enemy queries; hostile is not computed here
        /// but passed in by CollectActors from IsHostileToPlayers.
        /// </summary>
        public class ActorInfo(Actor a, bool hostile)
        {
            public string name = a.Name;
            public uint entityId = a.EntityId, npcFormId = a.baseNPCType.GetFormID();
            public double x = a.Position.X, y = a.Position.Y, z = a.Position.Z;
            public uint location = a.LocationId;
            /// <summary>
            /// health is the current HP, and maxHealth is the BaseHealth of the actor's core
            /// snapshot component, or 0 when the actor has no such component.
            /// </summary>
            public double health = a.GetCurrentHP(), maxHealth = a.GetComponent<ActorCoreSnapshotComponent>()?.BaseHealth ?? 0;
            public bool hostile = hostile;
        }

        /// <summary>
        /// Snapshot of a connected player combining session data (peer index, level, play time)
        /// with actor data (position, health, rads, team, camp); only peerInfo builds it.
        /// </summary>
        public class PeerInfo
        {
            public string name; public uint entityId, peerIndex; public int level;
            public double x, y, z; public uint location; public double health, maxHealth;
            public bool isDead; public uint teamId; public int rads;
            public bool campPlaced; public uint campId; public double campX, campY, campZ;
            public double timePlayed;

            public PeerInfo(AccountSession peer, Actor a)
            {
                name = a.Name; entityId = a.EntityId; peerIndex = peer.PeerIndex;
                // Level is 0 when the session has no PlayerSession, so a 0 here means no session
                // data, not a real level.
                level = peer.PlayerSession?.Level ?? 0;
                x = a.Position.X; y = a.Position.Y; z = a.Position.Z; location = a.LocationId;
                health = a.GetCurrentHP();
                maxHealth = a.GetComponent<ActorCoreSnapshotComponent>()?.BaseHealth ?? 0;
                // rads comes from GetRadsPercentage and teamId is copied as is from the actor.
                isDead = a.IsDead; teamId = a.TeamId; rads = a.GetRadsPercentage();
                campPlaced = a.CampPlaced; campId = a.CampId;
                // The camp position is copied whether or not campPlaced is set, so callers should
                // check campPlaced before using these coordinates.
                campX = a.CampPosition.X; campY = a.CampPosition.Y; campZ = a.CampPosition.Z;
                timePlayed = peer.TimePlayed;
            }
        }

        /// <summary>
        /// Plain x, y, z holder; findDeepWaterNear, actorPos and navPointNear all return it as a
        /// generic point.
        /// </summary>
        public class WaterSpot { public double x, y, z; }

        /// <summary>
        /// Result of spawnPackin: the anchor and yaw as requested, the entity of the first sleep
        /// furniture that was spawned (0 when there was none), and one entry per spawned object.
        /// </summary>
        public class PackinInfo
        {
            public double x, y, z, yaw; public uint bedEntityId;
            /// <summary>
            /// Starts as an empty array so a PackinInfo never carries a null object list.
            /// </summary>
            public PackinObject[] objects = Array.Empty<PackinObject>();
        }

        public class PackinObject
        {
            public uint entityId, formId; public string sig; public double x, y, z;
        }

        /// <summary>
        /// One placed camp for the camps query, with the owner's name and entity id, the camp
        /// entity id, the camp position and the camp location.
        /// </summary>
        public class CampInfo
        {
            public string owner; public uint ownerEntityId, campId;
            public double x, y, z; public uint location;
        }

        /// <summary>
        /// Only peers with an active, living actor are listed; dead players and peers without an
        /// actor are left out.
        /// </summary>
        public PlayerInfo[] players() => world.ActorManager.GetPeers()
            .Where(p => p.ActiveActor != null && !p.ActiveActor.IsDead)
            .Select(p => new PlayerInfo(p.ActiveActor)).ToArray();

        /// <summary>
        /// Returns false both for an unknown entity id and for a dead actor, so callers cannot tell
        /// the two apart.
        /// </summary>
        public bool isAlive(uint entityId) => world.ActorManager.TryGetActor(entityId, out Actor a) && !a.IsDead;

        // A random point over authored water within the radius whose depth is at least minDepth.
        public WaterSpot findDeepWaterNear(double x, double y, double radius, double minDepth)
        {
            // Candidate spots are gathered first and one is chosen at the end. floor and ceiling
            // are shared out-parameters that TryGetCellHeightRange overwrites for each cell.
            var spots = new List<WaterSpot>();
            float radiusSquared = (float)(radius * radius);
            float floor = 0, ceiling = 0;
            foreach ((int cx, int cy, float level) in world.WaterManager.EnumerateAuthoredWaterBodies())
            {
                // Bodies whose level is exactly 0 or float.MaxValue are skipped and never produce
                // a spot.
                if (level == 0 || level == float.MaxValue) continue;
                // A cell index shifted left by 12 bits is the cell's lower edge (4096 units a
                // cell), and adding 2048 gives its centre; cell (2, -1) has its centre at (10240,
                // -2048).
                float centreX = (cx << 12) + 2048, centreY = (cy << 12) + 2048;
                float dx = centreX - (float)x, dy = centreY - (float)y;
                // Squared distances are compared to avoid a square root. Only the cell centre is
                // tested, so a body whose cell reaches into the radius while its centre lies
                // outside it is skipped.
                if (dx * dx + dy * dy > radiusSquared) continue;
                // A cell without a known terrain height range is dropped rather than assumed deep.
                if (!ESM.Geometry.TerrainProvider.Instance.TryGetCellHeightRange(cx, cy, ref floor, ref ceiling)) continue;
                // Depth is the water level minus the cell's terrain floor: a level of 100 over a
                // floor of 40 gives 60, which passes for any minDepth up to 60.
                if (level - floor < minDepth) continue;
                // The spot's z is the terrain floor under the water, not the water surface.
                spots.Add(new WaterSpot { x = centreX, y = centreY, z = floor });
            }
            // With no qualifying body the result is null; otherwise MersenneRandom picks one of
            // the collected spots.
            return spots.Count == 0 ? null : spots[MersenneRandom.Random(0, spots.Count)];
        }

        /// <summary>
        /// Builds a hostile NPC from a form id and returns its entity id. It returns 0 when the NPC
        /// enum has no matching member or when building the NPC fails or throws. AI readiness and
        /// aggression are then forced on the built actor.
        /// </summary>
        public uint spawnEnemy(uint npcFormId, uint raceFormId, string name, double x, double y, double z,
                               uint location, double scale, double health)
        {
            // The form id is turned into an enum member name such as NPC_00001A2B (eight uppercase
            // hex digits); ids with no such member become NPCs.UNKNOWN and are rejected below.
            FormIndexLists.NPCs npc = Enum.TryParse($"NPC_{npcFormId:X8}", out NPCs p) ? p : NPCs.UNKNOWN;
            // An unknown race does not fail the spawn; it falls back to PlayerRace, while spawnNpc
            // and spawnCompanion fall back to PawnRace.
            FormIndexLists.RaceList race = Enum.TryParse($"RACE_{raceFormId:X8}", out RaceList r)
                ? r : RaceList.PlayerRace;
            if (npc == NPCs.UNKNOWN)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnEnemy: unknown npc form id {0}",
                    npcFormId.ToHex());
                return 0;
            }
            // The NPC serves as its own template, and the definition starts with empty object-mod
            // and dialogue lists.
            NPCDefinition def = new NPCDefinition
            {
                npcID = npcFormId, npc = npc, templateNPC = npc, race = race, Name = name,
                position = new Vector3((float)x, (float)y, (float)z), rotation = Vector3.Zero,
                spawnlocationCell = location, oMods = new List<oMod>(), dialog = new List<ActorDialog>(),
            };
            // Zero or negative scale means normal size (1.0).
            def.Scale = scale > 0 ? (float)scale : 1.0f;
            // Health order: the requested value when positive, otherwise the NPC's base data
            // health, otherwise 150.
            def.health = health > 0 ? (float)health : (world.DataService.GetNPCBaseData(npcFormId)?.BaseHealth ?? 150f);
            Actor actor;
            // An exception from BuildNPC is logged and turned into a 0 result, in keeping with the
            // no-throw rule for script calls.
            try { actor = world.NPCDataHelper.BuildNPC(def, true); }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnEnemy: BuildNPC threw for npc form id {0}: {1}",
                    npcFormId.ToHex(), ex);
                return 0;
            }
            if (actor == null)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnEnemy: BuildNPC failed for npc form id {0}",
                    npcFormId.ToHex());
                return 0;
            }
            // Only an explicit positive health is pushed onto the built actor, maximum first and
            // then current; otherwise whatever health BuildNPC set stays.
            if (health > 0)
            {
                actor.SetMaxHealth((float)health, "ModSpawnEnemy");
                actor.SetHealth((float)health, "ModSpawnEnemy");
            }
            // Run the race's AI defaults when the build left the AI unready.
            AINode ai = actor.AI;
            if (ai != null && !ai.Ready)
            {
                // Racial defaults go in first, then the RACE record (with the NPC record) layers
                // its values on top; without a RACE record only the defaults apply. SetReady marks
                // the AI so this block does not run again.
                actor.AI.ApplyRacialDefaultValues();
                RACE raceRecord = world.DataService.Get<RACE>(raceFormId);
                if (raceRecord != null) actor.AI.ApplyRacialValues(raceRecord, true, world.DataService.Get<NPC_>(npcFormId));
                actor.AI.SetReady();
            }
            // Aggression is switched on, and the aggression level is raised to at least
            // VeryAggressive by comparing the enum's integer values; a level already higher is
            // kept.
            actor.AI?.SetAggression(true);
            if (actor.AI != null && (int)actor.AI.AggressionLevel < (int)AIDT_Aggression.VeryAggressive)
                actor.AI.SetAggressionLevel(AIDT_Aggression.VeryAggressive);
            // A blank or whitespace name leaves the display name as built; def.Name was already
            // set from the same argument.
            if (!string.IsNullOrWhiteSpace(name)) ApplyNameOverride(actor, name);
            return actor.EntityId;
        }

        // Spawn a non-hostile NPC.
        public uint spawnNpc(uint npcFormId, uint raceFormId, string name, double x, double y, double z,
                             uint location, double scale)
        {
            // Same enum-name lookup as spawnEnemy. Unlike spawnEnemy, the template is always
            // TestDummyV2, health is fixed at 150, and scale is passed through with no fallback
            // for zero or negative values.
            FormIndexLists.NPCs npc = Enum.TryParse($"NPC_{npcFormId:X8}", out NPCs p) ? p : NPCs.UNKNOWN;
            FormIndexLists.RaceList race = Enum.TryParse($"RACE_{raceFormId:X8}", out RaceList r)
                ? r : RaceList.PawnRace;
            if (npc == NPCs.UNKNOWN)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnNpc: unknown npc form id {0}", npcFormId.ToHex());
                return 0;
            }
            NPCDefinition def = new NPCDefinition
            {
                npcID = npcFormId, npc = npc, race = race, templateNPC = NPCs.TestDummyV2,
                Name = name, position = new Vector3((float)x, (float)y, (float)z),
                rotation = Vector3.Zero, spawnlocationCell = location,
                oMods = new List<oMod>(), dialog = new List<ActorDialog>(),
                Scale = (float)scale, health = 150f,
            };
            // BuildNPC is called without a try block here, unlike in spawnEnemy.
            Actor actor = world.NPCDataHelper.BuildNPC(def, true);
            if (actor == null)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnNpc: BuildNPC failed for npc form id {0}",
                    npcFormId.ToHex());
                return 0;
            }
            // Aggression is turned off. The name override is applied even when the name is null or
            // empty, passing it straight to SetDisplayNameOverride.
            actor.AI?.SetAggression(false);
            ApplyNameOverride(actor, name);
            return actor.EntityId;
        }

        // Spawn a companion at the owner's level, in the player faction, friendly to and following
        // its owner.
        public uint spawnCompanion(uint npcFormId, uint raceFormId, string name, double x, double y,
                                   double z, uint location, uint ownerEntityId)
        {
            // Builds an NPC bound to an owner actor. The owner must exist before anything is
            // built, so a bad owner id never leaves an unowned NPC in the world.
            FormIndexLists.NPCs npc = Enum.TryParse($"NPC_{npcFormId:X8}", out NPCs p) ? p : NPCs.UNKNOWN;
            if (npc == NPCs.UNKNOWN)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnCompanion: unknown npc form id {0}", npcFormId.ToHex());
                return 0;
            }
            if (!world.ActorManager.TryGetActor(ownerEntityId, out Actor owner))
            {
                Logging.Write(LogLevel.Warning, "Mod spawnCompanion: unknown owner {0}", ownerEntityId.ToHex());
                return 0;
            }
            FormIndexLists.RaceList race = Enum.TryParse($"RACE_{raceFormId:X8}", out RaceList r)
                ? r : RaceList.PawnRace;
            // Health comes from the NPC's base data, falling back to 150; the value is also logged
            // below.
            float baseHealth = world.DataService.GetNPCBaseData(npcFormId)?.BaseHealth ?? 150f;
            // The owner's player level is used, or 1 when the owner has no player session; it is
            // clamped to 1..100, so an owner at level 130 gives a level-100 companion.
            int ownerLevel = owner.Session?.PlayerSession?.Level ?? 1;
            ushort level = (ushort)Math.Clamp(ownerLevel, 1, 100);
            NPCDefinition def = new NPCDefinition
            {
                npcID = npcFormId, npc = npc, race = race, templateNPC = npc, Name = name,
                position = new Vector3((float)x, (float)y, (float)z), rotation = Vector3.Zero,
                spawnlocationCell = location, oMods = new List<oMod>(), dialog = new List<ActorDialog>(),
                Scale = 1.0f, health = baseHealth,
            };
            Actor comp = world.NPCDataHelper.BuildNPC(def, true);
            if (comp == null)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnCompanion: BuildNPC failed for npc form id {0}",
                    npcFormId.ToHex());
                return 0;
            }
            // Aggression stays on so the companion fights, and roaming is off so that following
            // the owner drives its movement.
            comp.AI?.SetAggression(true);
            comp.AI?.SetCanRoam(false);
            // Min and max normalized level are both pinned to the owner's level. Hostility toward
            // the owner's peer index is cleared only when the owner is session-bound, because only
            // then is there a peer index to use.
            comp.UpdateComponent<ActorCoreSnapshotComponent>(i =>
            {
                i.NormalizedMinLevel = level;
                i.NormalizedMaxLevel = level;
                if (owner.IsSessionBound) i.SetHostileState(owner.Session.PeerIndex, false);
            });
            ApplyNameOverride(comp, name);
            // These run as the public methods do, and their boolean results are ignored: faction
            // membership first, then the friendly relation override, then following the owner.
            addFaction(comp.EntityId, PlayerFactionFormId);
            setFriendlyTo(comp.EntityId, ownerEntityId);
            follow(comp.EntityId, ownerEntityId);
            Logging.Write(LogLevel.Information, "Mod spawnCompanion: {0} ({1}) for owner {2}, {3} hp, level {4}, {5} object mod(s)",
                name, npcFormId.ToHex(), ownerEntityId.ToHex(), baseHealth, level, def.oMods?.Count ?? 0);
            return comp.EntityId;
        }

        /// <summary>
        /// Fails for an unknown actor or a null or empty name. A whitespace-only name is accepted
        /// here, whereas spawnEnemy skips it.
        /// </summary>
        public bool setName(uint entityId, string name)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || string.IsNullOrEmpty(name)) return false;
            ApplyNameOverride(actor, name);
            return true;
        }

        /// <summary>
        /// A null actor is ignored through the null-conditional call.
        /// </summary>
        private static void ApplyNameOverride(Actor actor, string name) => actor?.SetDisplayNameOverride(name);

        /// <summary>
        /// Adds one instance of an item, optionally with explicit object mods. Each element of mods
        /// goes through Convert.ToUInt32, so script numbers of any numeric type are accepted, and
        /// each is mapped to an oMod index through DataService. Returns true once the actor exists,
        /// whatever AddItem does.
        /// </summary>
        public bool give(uint entityId, uint itemFormId, bool equip, object[] mods)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            // A held weapon is unequipped first when the new item is a weapon being equipped.
            UnequipHeldWeaponIfArming(actor, itemFormId, equip);
            List<ExtraDataBase> extra = null;
            if (mods != null && mods.Length > 0)
            {
                var modList = new List<ExtraDataObjectInstance.ItemMods>();
                foreach (object m in mods)
                    modList.Add(new ExtraDataObjectInstance.ItemMods { index = world.DataService.GetIndexOfoMod(Convert.ToUInt32(m)) });
                // The mod list travels as one ObjectInstance extra-data entry at full durability
                // and instance level 0; with no mods, extra stays null and the item is added
                // plain.
                extra = new List<ExtraDataBase> { new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance, DurabilityRoll = 1.0f, ModCount = (byte)modList.Count,
                    ItemIndex = 0, ItemInstanceLevel = 0, ModList = modList,
                }};
            }
            world.Inventories.AddItem(entityId, itemFormId, 1, -2, true, ItemTransferReason.NONE,
                                      isInstancedItem: true, extraData: extra, isEquipped: equip);
            // Equipping is a separate call after the add, by form id rather than by the serial
            // that AddItem returns.
            if (equip) world.Inventories.Equip(entityId, true, itemFormId);
            return true;
        }

        /// <summary>
        /// Adds a stack of count items in one AddItem call. It rejects unknown actors, form id 0
        /// and counts of zero or less, and it attaches no mod extra data.
        /// </summary>
        public bool giveItem(uint entityId, uint itemFormId, int count, bool equip)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || itemFormId == 0 || count <= 0) return false;
            UnequipHeldWeaponIfArming(actor, itemFormId, equip);
            world.Inventories.AddItem(entityId, itemFormId, count, -2, true, ItemTransferReason.NONE,
                                      isInstancedItem: true, isEquipped: equip);
            if (equip) world.Inventories.Equip(entityId, true, itemFormId);
            return true;
        }

        // Gives an item built with the record's default mods.
        public bool giveDefault(uint entityId, uint itemFormId, bool equip)
        {
            // Same flow as give, but the mods come from BuildDefaultItemMods for the record, and
            // the extra data entry carries instance level 1 instead of 0.
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || itemFormId == 0) return false;
            UnequipHeldWeaponIfArming(actor, itemFormId, equip);
            List<ExtraDataObjectInstance.ItemMods> modList = world.OMODConstructor.BuildDefaultItemMods(itemFormId);
            List<ExtraDataBase> extra = null;
            // When the record yields no default mods, no extra data is attached and the item is
            // added plain.
            bool hasMods = modList.Count > 0;
            if (hasMods)
            {
                extra = new List<ExtraDataBase> { new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance, DurabilityRoll = 1.0f, ItemIndex = 0,
                    ItemInstanceLevel = 1, ModCount = (byte)modList.Count, ModList = modList,
                }};
            }
            world.Inventories.AddItem(entityId, itemFormId, 1, -2, true, ItemTransferReason.NONE,
                                      isInstancedItem: true, extraData: extra, isEquipped: equip);
            if (equip) world.Inventories.Equip(entityId, true, itemFormId);
            return true;
        }

        /// <summary>
        /// Acts only when equipping an item that WeaponInfo knows as a weapon; armour and other
        /// items leave the current weapon in hand.
        /// </summary>
        private void UnequipHeldWeaponIfArming(Actor actor, uint itemFormId, bool equip)
        {
            if (equip && world.WeaponInfo.GetWeapon(itemFormId) != null) actor.Inventory.UnequipCurrentWeapon();
        }

        /// <summary>
        /// Thin pass-through to the ESM template resolver; npcRace uses it to read the race through
        /// an NPC's template chain.
        /// </summary>
        uint ResolveNpcFieldThroughTemplates(uint npcFormId, Func<NPC_, uint> field) =>
                world.ESM.ResolveNpcFieldThroughTemplates(npcFormId, field);

        /// <summary>
        /// Form id 0 returns null without any lookup; otherwise the raw ESM name is returned as
        /// stored.
        /// </summary>
        public string nameOf(uint formId) => formId == 0 ? null : world.ESM.GetRawName(formId);

        /// <summary>
        /// The cell queries match actors by exterior grid cell in the main world; the location
        /// queries pass a form id instead and ignore the 0, 0 cell arguments.
        /// </summary>
        public ActorInfo[] actorsInCell(int cellX, int cellY) => CollectActors(cellX, cellY, null, false);

        public ActorInfo[] enemiesInCell(int cellX, int cellY) => CollectActors(cellX, cellY, null, true);

        public ActorInfo[] actorsInLocation(uint formId) => CollectActors(0, 0, formId, false);

        public ActorInfo[] enemiesInLocation(uint formId) => CollectActors(0, 0, formId, true);

        // Living AI actors either in an exterior cell of the main world or inside a location
        // (directly or through the location's parent chain).
        private ActorInfo[] CollectActors(int cellX, int cellY, uint? locationFormId, bool hostileOnly)
        {
            var list = new List<ActorInfo>();
            // The cache maps (location id, cell X, cell Y) to a resolved LCTN form id for this
            // call only, so actors sharing a cell or interior resolve their location record once.
            var cache = new Dictionary<(uint, int, int), uint>();
            foreach (Actor actor in world.ActorManager.GetActors())
            {
                // Players, session-bound actors, non-AI actors, dead actors and disabled actors
                // are never reported.
                if (actor == null || !actor.IsAI || actor.IsDead || actor.Disabled || actor.IsSessionBound) continue;
                if (locationFormId is uint wanted)
                {
                    // A direct LocationId match is accepted first; only otherwise is the LCTN
                    // parent chain walked.
                    if (actor.LocationId != wanted && !LocationChainContains(actor, wanted, cache)) continue;
                }
                else
                {
                    // In cell mode only actors whose LocationId is the main world (Appalachia) can
                    // match; actors in interiors or instances never do.
                    if (actor.LocationId != WorldStateService.Appalachia) continue;
                    CellGrid cell = CellSpaceHelper.ToCell(actor.Position);
                    if (cell.X != cellX || cell.Y != cellY) continue;
                }
                // Hostility is computed for every match even when hostileOnly is false, because
                // ActorInfo always carries it.
                bool hostile = IsHostileToPlayers(actor);
                if (!hostileOnly || hostile) list.Add(new ActorInfo(actor, hostile));
            }
            return list.ToArray();
        }

        private bool LocationChainContains(Actor actor, uint wanted, Dictionary<(uint, int, int), uint> cache)
        {
            // The actor's grid cell is part of the cache key because exterior actors resolve their
            // location through the exterior cell at that grid position.
            CellGrid grid = CellSpaceHelper.ToCell(actor.Position);
            var key = (actor.LocationId, grid.X, grid.Y);
            if (!cache.TryGetValue(key, out uint location))
            {
                location = ResolveLocationRecord(actor.LocationId, grid);
                cache[key] = location;
            }
            var seen = new HashSet<uint>();
            // The walk stops after 8 levels, at a location of 0, or when a location repeats
            // (seen.Add returns false), so a cyclic parent chain such as A to B to A ends after
            // visiting A and B.
            for (int depth = 0; depth < 8 && location != 0 && seen.Add(location); depth++)
            {
                if (location == wanted) return true;
                // A missing LCTN record yields 0, which ends the walk.
                location = world.DataService.Get<LCTN>(location)?.Parentlocation ?? 0;
            }
            return false;
        }

        private uint ResolveLocationRecord(uint locationId, CellGrid grid)
        {
            // For 0 or the main world, the location comes from the exterior cell record at the
            // actor's grid position.
            if (locationId == 0 || locationId == WorldStateService.Appalachia)
                return world.ESM.GetExteriorCellAtGrid(grid.X, grid.Y)?.Location ?? 0;
            uint cellId = locationId;
            // Ids from 0xFC000000 to 0xFC7FFFFF are looked up as instanced cells after masking
            // with 0xFFFFC000 (0xFC00C123 becomes 0xFC00C000) and replaced by the instance's
            // parent cell; an id not found in the instance table goes on unchanged.
            if (cellId >= 0xFC000000 && cellId <= 0xFC7FFFFF)
                cellId = world.CellManager.instancedCells.TryGetValue(cellId & 0xFFFFC000, out InstancedCell instanced)
                    ? instanced.ParentCell : cellId;
            // The remaining id is treated as a CELL form id; a cell without a record, or a record
            // without a location, gives 0.
            return cellId != 0 ? world.DataService.Get<CELL>(cellId)?.Location ?? 0 : 0;
        }

        private bool IsHostileToPlayers(Actor actor)
        {
            // Actors without AI or with aggression off are never counted as hostile.
            if (actor.AI == null || !actor.AI.Aggression) return false;
            bool anyPlayer = false;
            foreach (AccountSession peer in world.ActorManager.GetPeers())
            {
                Actor player = peer?.ActiveActor;
                // Only living, non-AI active actors of peers count as players here.
                if (player == null || player.IsAI || player.IsDead) continue;
                anyPlayer = true;
                if (actor.IsAggressiveTo(player)) return true;
            }
            // With no living player online, hostility falls back to the aggression level:
            // VeryAggressive or higher counts as hostile.
            return !anyPlayer && (int)actor.AI.AggressionLevel >= (int)AIDT_Aggression.VeryAggressive;
        }

        /// <summary>
        /// Linear scan over peers; returns null unless the entity is some peer's active non-AI
        /// actor.
        /// </summary>
        public PeerInfo peerInfo(uint entityId)
        {
            foreach (var peer in world.ActorManager.GetPeers())
            {
                var actor = peer?.ActiveActor;
                if (actor != null && actor.EntityId == entityId && !actor.IsAI)
                    return new PeerInfo(peer, actor);
            }
            return null;
        }

        // Players go through a full cell teleport; everything else is moved in place and rehomed.
        public bool teleport(uint entityId, double x, double y, double z, uint location)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            Vector3 position = new Vector3((float)x, (float)y, (float)z);
            // A location of 0 keeps the actor's current location.
            uint target = location != 0 ? location : actor.LocationId;
            // Only session-bound non-AI actors go through TeleportCell, and true is returned
            // without checking its result.
            if (actor.IsSessionBound && !actor.IsAI)
            {
                world.TeleportCell(actor, target, position, false);
                return true;
            }
            // Walking stops first so the walker does not keep steering toward its old goal after
            // the jump. The initial position and location are then overwritten, which moves where
            // the AI treats as its origin.
            actor.AI?.Walker?.StopWalking();
            actor.SetPosition(position, actor.Rotation, target);
            actor.InitialPosition = position;
            actor.InitialLocationId = target;
            return true;
        }

        /// <summary>
        /// Already-dead or unknown actors return false. The result after SetDead is read back from
        /// IsDead, so a kill that did not take also reports false.
        /// </summary>
        public bool killActor(uint entityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.IsDead) return false;
            actor.SetDead("ModKillActor", false, false, false, false);
            return actor.IsDead;
        }

        /// <summary>
        /// Switches the AI's general aggression flag only; per-target relation overrides set by
        /// setHostileTo or setFriendlyTo are left as they are.
        /// </summary>
        public bool setHostile(uint entityId, bool on)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            actor.AI.SetAggression(on);
            return true;
        }

        /// <summary>
        /// The target must exist and differ from the actor; the relation override marks it hostile
        /// without touching combat state.
        /// </summary>
        public bool setHostileTo(uint entityId, uint targetEntityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            if (!world.ActorManager.HasActor(targetEntityId) || entityId == targetEntityId) return false;
            actor.AI.SetRelationOverride(targetEntityId, true);
            return true;
        }

        /// <summary>
        /// Besides the friendly override, anger toward the target is cleared and, when combat state
        /// exists, the target is dropped as a threat, so an ongoing fight with it stops feeding
        /// back.
        /// </summary>
        public bool setFriendlyTo(uint entityId, uint targetEntityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            if (!world.ActorManager.TryGetActor(targetEntityId, out Actor target) || entityId == targetEntityId) return false;
            actor.AI.SetRelationOverride(targetEntityId, false);
            actor.AI.ClearAnger(targetEntityId);
            actor.AI.Combat?.ForgetThreat(target);
            return true;
        }

        /// <summary>
        /// An actor cannot follow itself; both actors must exist and the follower needs AI.
        /// </summary>
        public bool follow(uint entityId, uint leaderEntityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            if (!world.ActorManager.TryGetActor(leaderEntityId, out Actor leader) || entityId == leaderEntityId) return false;
            actor.AI.Follow(leader);
            return true;
        }

        /// <summary>
        /// Fails only for an unknown actor or one without AI; unfollowing an actor that is not
        /// following still returns true.
        /// </summary>
        public bool unfollow(uint entityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            actor.AI.UnFollow();
            return true;
        }

        /// <summary>
        /// Returns 0 when the actor is unknown, has no combat state, or has no current target.
        /// </summary>
        public uint combatTarget(uint entityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI?.Combat == null) return 0;
            return actor.AI.Combat.Target?.EntityId ?? 0;
        }

        // ----- caps -----

        public int caps(uint entityId)
        {
            // The second GetCurrencies argument is true; a missing dictionary or no caps entry
            // reads as 0, and the stored unsigned amount is cast to int.
            Dictionary<uint, uint> currencies = world.Inventories.GetCurrencies(entityId, true);
            if (currencies == null || !currencies.TryGetValue(CapsCurrencyFormId, out uint amount)) return 0;
            return (int)amount;
        }

        /// <summary>
        /// Negative amounts fail, zero succeeds without touching anything, and the actor needs a
        /// session and an inventory because ModifyCaps takes the session.
        /// </summary>
        public bool takeCaps(uint entityId, int amount)
        {
            if (amount < 0) return false;
            if (amount == 0) return true;
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.Session == null || actor.Inventory == null) return false;
            // The balance is checked through caps first so the amount taken never exceeds what the
            // actor holds; taking 30 from a balance of 20 returns false and changes nothing.
            if (caps(entityId) < amount) return false;
            actor.Inventory.ModifyCaps(actor.Session, -amount);
            return true;
        }

        /// <summary>
        /// Unlike takeCaps, zero is rejected here, and there is no upper check on the amount added.
        /// </summary>
        public bool giveCaps(uint entityId, int amount)
        {
            if (amount <= 0) return false;
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.Session == null || actor.Inventory == null) return false;
            actor.Inventory.ModifyCaps(actor.Session, amount);
            return true;
        }

        // Points a map marker at an object. Removal goes out at once; a new marker waits until every
        // peer knows the entity, or 40 ticks at most.
        public bool showObjectMarker(uint entityId, bool remove)
        {
            // Actors are looked up first and placed objects second, so the same entity id works
            // for both.
            TesObject obj = world.ActorManager.TryGetActor(entityId, out Actor actor) ? actor : world.ObjectManager[entityId];
            if (obj == null) return false;
            if (remove) { SendEventMarker(entityId, obj.Position, true); return true; }
            // attempts lives in the closure and goes up on each predicate check; the ||
            // short-circuits, so it counts every check until either 40 checks have passed or every
            // peer reports the entity's base.
            int attempts = 0;
            world.TimerService.InvokeOnTrue(
                _ => ++attempts >= 40 || world.ActorManager.GetPeers().All(p => p.HasBaseOf(entityId)),
                () =>
                {
                    // The entity is looked up again when the timer fires, so the marker uses its
                    // current position, and nothing is sent if it has gone by then. True only
                    // means the marker was scheduled.
                    TesObject o = world.ActorManager.TryGetActor(entityId, out Actor a) ? a : world.ObjectManager[entityId];
                    if (o != null) SendEventMarker(entityId, o.Position, false);
                });
            return true;
        }

        /// <summary>
        /// One entry per peer whose active actor has a placed camp with a non-zero camp id; the
        /// position comes from the actor's CampPosition, not from the camp object.
        /// </summary>
        public CampInfo[] camps()
        {
            var list = new List<CampInfo>();
            foreach (AccountSession peer in world.ActorManager.GetPeers())
            {
                Actor actor = peer.ActiveActor;
                if (actor == null || !actor.CampPlaced || actor.CampId == 0) continue;
                TesObject camp = world.ObjectManager[actor.CampId];
                list.Add(new CampInfo
                {
                    owner = actor.Name, ownerEntityId = actor.EntityId, campId = actor.CampId,
                    x = actor.CampPosition.X, y = actor.CampPosition.Y, z = actor.CampPosition.Z,
                    location = camp?.LocationId ?? WorldStateService.Appalachia,
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the world's current game hour as kept by WorldStateService.
        /// </summary>
        public double hourOfDay() => world.GameHourOfDay;

        /// <summary>
        /// Returns null for an unknown actor; otherwise the current position packed into a
        /// WaterSpot as a plain point.
        /// </summary>
        public WaterSpot actorPos(uint entityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return null;
            return new WaterSpot { x = actor.Position.X, y = actor.Position.Y, z = actor.Position.Z };
        }

        /// <summary>
        /// Only x and y are used: the height search starts from z 0 in the given location.
        /// </summary>
        public double groundZ(double x, double y, uint location) =>
            world.WorldSim.FindHeight(new Vector3((float)x, (float)y, 0f), location, true);

        /// <summary>
        /// A Vector3.Zero result is treated as no point found, so a genuine result at the origin
        /// also comes back as null.
        /// </summary>
        public WaterSpot navPointNear(double x, double y, double z, uint location, double radius)
        {
            Vector3 point = world.WorldSim.FindNewPosition(new Vector3((float)x, (float)y, (float)z), (float)radius, location);
            return point == Vector3.Zero ? null : new WaterSpot { x = point.X, y = point.Y, z = point.Z };
        }

        /// <summary>
        /// The navmesh test uses a fixed tolerance of 128 around the point.
        /// </summary>
        public bool isOnNavmesh(double x, double y, double z, uint location) =>
            world.WorldSim.IsOnNavmesh(new Vector3((float)x, (float)y, (float)z), location, 128f);

        /// <summary>
        /// Counts objects of furniture form type within the radius of the point in the given
        /// location.
        /// </summary>
        public int countFurnitureNear(double x, double y, double z, uint location, double radius) =>
            world.ObjectManager.CountOfFormTypeNear(new Vector3((float)x, (float)y, (float)z), location, (float)radius,
                WorldSpaceSignature.FURN);

        /// <summary>
        /// Same count as countFurnitureNear, but for idle marker objects.
        /// </summary>
        public int countIdleMarkersNear(double x, double y, double z, uint location, double radius) =>
            world.ObjectManager.CountOfFormTypeNear(new Vector3((float)x, (float)y, (float)z), location, (float)radius,
                WorldSpaceSignature.IDLM);

        // Map-marker entity for an event, broadcast to every client.
        void SendEventMarker(uint entityId, Vector3 position, bool remove) => world.QueueAll(
            MessageTransformer.New<CustomMarkerChangeMsg>(new Action<CustomMarkerChangeMsg>(item =>
        {
            // Every marker from this class uses the PupTrap marker type, and the entity serves as
            // owner, marker and tracked reference all at once.
            item.MarkerType = MapMarkerTypes.PupTrap;
            item.MarkerOwnerRefID = entityId;
            item.MarkerRefID = entityId;
            item.WorldTrackingRefID = entityId;
            item.MarkerPosition = position;
            item.RemoveMarker = remove;
        })));

        // The first stage flagged as start stage, else the quest's first stage.
        ushort ResolveStartStage(uint questFormId)
        {
            // A missing quest, or one with no stages, gives stage 0.
            QUST quest = world.DataService.Get<QUST>(questFormId);
            if (quest?.Stages == null || quest.Stages.Count == 0) return 0;
            // Stages are searched in list order; with none flagged, the first listed stage is
            // used, which need not be the lowest index.
            return quest.Stages.FirstOrDefault(s => s.Flags.HasFlag(StageIndexFlags.BRIGHTREDFLAG))?.StageIndex
                ?? quest.Stages[0].StageIndex;
        }

        // Drops any public event registration and root marker left over for the quest.
        void ClearEventRegistration(Quests index)
        {
            // Every registration whose Quest matches is removed, not just the first; the matches
            // are copied to a list first so removal runs over a fixed set.
            foreach (var key in world.EventQuestManager.currentPublicEvents.Where(k => k.Value.Quest == index).ToList())
                world.EventQuestManager.currentPublicEvents.TryRemove(key.Key, out _);
            // The quest's root marker entry is dropped too, so a fresh startEvent begins without
            // leftovers.
            world.QuestManager.PublicEventQuestsRootMarkers.TryRemove(index, out _);
        }

        /// <summary>
        /// The objective flag is set before the goal so the AI treats the walk as directed. Run
        /// picks running over walking, and the result does not report whether a path exists.
        /// </summary>
        public bool moveTo(uint entityId, double x, double y, double z, bool run)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            actor.AI.SetHasObjective(true);
            actor.AI.Walker.SetGoalPosition(new Vector3((float)x, (float)y, (float)z), true, run);
            return true;
        }

        /// <summary>
        /// Only the initial position changes; the initial location and current position stay,
        /// unlike teleport.
        /// </summary>
        public bool setHome(uint entityId, double x, double y, double z)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            actor.InitialPosition = new Vector3((float)x, (float)y, (float)z);
            return true;
        }

        /// <summary>
        /// Turning roaming off also stops any walk already in progress; turning it on leaves
        /// movement to the AI.
        /// </summary>
        public bool setCanRoam(uint entityId, bool on)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            actor.AI.SetCanRoam(on);
            if (!on) actor.AI.Walker.StopWalking();
            return true;
        }

        // Uses a furniture object for the given seconds, 15 when none are given.
        public bool useFurniture(uint entityId, uint furnitureEntityId, double seconds)
        {
            // Dead actors and actors without AI fail. Zero or negative seconds become 15, and the
            // AI's own success flag is returned.
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null || actor.IsDead) return false;
            return actor.AI.UseFurniture(furnitureEntityId, (float)(seconds <= 0 ? 15 : seconds));
        }

        /// <summary>
        /// Passes the furniture entity to the AI and returns its result; unlike useFurniture, dead
        /// actors are not rejected here.
        /// </summary>
        public bool assignFurniture(uint entityId, uint furnitureEntityId)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            return actor.AI.AssignFurniture(furnitureEntityId);
        }

        /// <summary>
        /// Only placed objects are checked; the FURN record of the object's reference form decides
        /// whether it counts as sleep furniture.
        /// </summary>
        public bool isBed(uint entityId)
        {
            TesObject obj = world.ObjectManager[entityId];
            return obj != null && FurnitureSlots.IsSleepFurniture(world.DataService.Get<FURN>(obj.ReferenceFormID));
        }

        // Re-instantiates a PKIN's cell contents as placed objects around an anchor; each object's
        // placement is the anchor composed with its recorded anchor-local placement.
        public PackinInfo spawnPackin(uint pkinFormId, double x, double y, double z, double yawDegrees,
                                      uint location, uint builtBy)
        {
            // The PKIN must exist and name a cell; that cell's contents act as the template for
            // the objects to spawn.
            PKIN pkin = world.DataService.Get<PKIN>(pkinFormId);
            if (pkin == null || pkin.Cell == 0)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnPackin: PKIN {0} not found (or has no cell)",
                    pkinFormId.ToHex());
                return null;
            }
            List<WorldSpaceModel> refs = world.DataService.QueryObjectsByCell(pkin.Cell);
            if (refs == null || refs.Count == 0)
            {
                Logging.Write(LogLevel.Warning, "Mod spawnPackin: PKIN {0} cell {1} has no contents",
                    pkinFormId.ToHex(), pkin.Cell.ToHex());
                return null;
            }
            Vector3 anchor = new Vector3((float)x, (float)y, (float)z);
            // Yaw is converted from degrees to radians: 90 becomes about 1.571 (pi/2).
            float horiz = (float)yawDegrees * (MathF.PI / 180f);
            // The anchor matrix is built once and composed with each reference's recorded
            // placement below.
            Matrix4x4 anchorM = PackInPlacement.AnchorMatrix(anchor, horiz);

            var info = new PackinInfo { x = anchor.X, y = anchor.Y, z = anchor.Z, yaw = yawDegrees };
            var spawned = new List<PackinObject>();
            foreach (WorldSpaceModel r in refs)
            {
                if (PackInPlacement.IsScaffolding(r.referenceFormID)) continue; // segment markers, not furniture
                WorldSpaceSignature? sig = world.DataService.GetSignatureByFormID(r.referenceFormID)?.Signature;
                // References with no known signature, and all lights and doors, are skipped.
                if (sig is null or WorldSpaceSignature.LIGH or WorldSpaceSignature.DOOR) continue;
                PackInPlacement.Placement p = PackInPlacement.For(r, anchorM, horiz);
                // Each object gets a fresh entity id from the pool and is created at the composed
                // placement in the requested location, with the PKIN form id, the template
                // reference form id and builtBy passed along.
                TesObject obj = world.ObjectManager.CreateAndSpawnObject(
                    world.PoolService.GetFreeID(PoolTypes.ENTITY), r.referenceFormID, r.referenceFormID, p.Scale,
                    p.RotationRad, p.Position, location, 1, pkinFormId, r.FormID, false, false, builtBy,
                    false, 0, 0, false, 0, 0, false, false, 500f, false, false, default(LockLevel), false, false,
                    false, default(UInt128), sig.Value, null, null, default(Quests), true, false, 0f, false, 0f,
                    false, 0, false, false, false, false, false, 1f, false, 0, false, null, uint.MaxValue, null,
                    true, 0, uint.MaxValue);
                // Objects that fail to spawn are skipped silently and do not appear in the result.
                if (obj == null) continue;
                spawned.Add(new PackinObject { entityId = obj.EntityId, formId = r.referenceFormID,
                    sig = sig.Value.ToString(), x = p.Position.X, y = p.Position.Y, z = p.Position.Z });
                if (info.bedEntityId == 0 && sig == WorldSpaceSignature.FURN
                    && FurnitureSlots.IsSleepFurniture(world.DataService.Get<FURN>(r.referenceFormID)))
                    info.bedEntityId = obj.EntityId; // first sleep-capable prop = the walkable bed
            }
            // Even when every reference fails and null is returned, a summary is logged with a
            // count of zero.
            info.objects = spawned.ToArray();
            Logging.Write(LogLevel.Information, "Mod spawnPackin: {0} -> {1} object(s) at {2} yaw {3}, bed {4}",
                pkinFormId.ToHex(), spawned.Count, anchor, yawDegrees, info.bedEntityId.ToHex());
            // Returns null when nothing spawned, so callers only get a PackinInfo with at least
            // one object.
            return spawned.Count > 0 ? info : null;
        }

        /// <summary>
        /// False for an unknown actor; otherwise the dialogue manager's own result for a generic
        /// greeting heard within the range.
        /// </summary>
        public bool sayGreeting(uint entityId, double range) =>
                world.ActorManager.TryGetActor(entityId, out Actor a)
                && world.DialogueManager.SayGenericGreeting(a, uint.MaxValue, (float)range);

        // Adds a faction membership at rank 0 unless the actor already has it.
        public bool addFaction(uint entityId, uint factionFormId)
        {
            // Form id 0 and unknown actors fail. A null faction list is created on the spot, and a
            // duplicate membership is not added, yet true is still returned.
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || factionFormId == 0) return false;
            List<Faction> factions = actor.Factions ??= new List<Faction>();
            if (!factions.Any(f => f.FormID == factionFormId)) factions.Add(new Faction { FormID = factionFormId, Rank = 0 });
            return true;
        }

        // Turns an actor against a specific entity immediately: relation override, threat and
        // combat target together.
        public bool forceAttack(uint entityId, uint targetEntityId)
        {
            // The attacker needs combat state and must be alive; the target must exist, be alive
            // and differ from the attacker.
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI?.Combat == null || actor.IsDead) return false;
            if (!world.ActorManager.TryGetActor(targetEntityId, out Actor target) || target.IsDead || entityId == targetEntityId) return false;
            // The four steps run in this order: general aggression, a hostile override for the
            // target, the target registered as a threat, and finally the combat target set.
            actor.AI.SetAggression(true);
            actor.AI.SetRelationOverride(targetEntityId, true);
            actor.AI.Combat.RegisterThreat(target);
            actor.AI.SetCombatTarget(target);
            return true;
        }

        /// <summary>
        /// Reads the Race field through the NPC's template chain via the ESM resolver.
        /// </summary>
        public uint npcRace(uint npcFormId) => ResolveNpcFieldThroughTemplates(npcFormId, npc => npc.Race);

        // The worn armour pieces (equipped, count > 0), by serialized id.
        public uint[] equippedApparel(uint entityId)
        {
            // Unknown actors and actors without an inventory give an empty array rather than null.
            if (!world.ActorManager.HasActor(entityId)) return Array.Empty<uint>();
            ContainerInventoryState inv = world.Inventories.GetInventory(entityId);
            if (inv == null) return Array.Empty<uint>();
            var list = new List<uint>();
            foreach (InventoryItemNetworkData it in inv.GetAllItems())
            {
                if (!it.IsEquipped || it.Count == 0) continue;
                // Armour is recognised by the raw ESM record tag of the item form.
                if (world.ESM.GetRawNode(it.ItemFormID)?.Tag != "ARMO") continue;
                list.Add(it.SerializeID);
            }
            return list.ToArray();
        }

        // Add one apparel instance to an actor, optionally equipped.
        public uint addApparel(uint entityId, uint formId, bool equip)
        {
            // Returns the serial that AddItem gives back, or 0 for an unknown actor or form id 0.
            if (!world.ActorManager.HasActor(entityId) || formId == 0) return 0;
            uint serial = world.Inventories.AddItem(entityId, formId, 1, -2, true, ItemTransferReason.NONE,
                                                    isInstancedItem: true, isEquipped: equip);
            // Equipping uses the returned serial, so the exact new instance is worn, and only when
            // AddItem gave a non-zero serial.
            if (serial != 0 && equip) world.Inventories.Equip(entityId, true, serial);
            return serial;
        }

        /// <summary>
        /// itemId is passed to Equip as the item id; the result of Equip is not checked, so true
        /// only means the actor exists.
        /// </summary>
        public bool setEquipped(uint entityId, uint itemId, bool equip)
        {
            if (!world.ActorManager.HasActor(entityId)) return false;
            world.Inventories.Equip(entityId, equip, itemId, false, false);
            return true;
        }

        // Remove one instance of an item from an actor's inventory.
        public bool removeItem(uint entityId, uint itemId)
        {
            // True only means the actor exists; the outcome of Remove is not checked.
            if (!world.ActorManager.HasActor(entityId)) return false;
            world.Inventories.Remove(entityId, itemId);
            return true;
        }

        // The serialized id of the first carried item of this form, 0 when none.
        public uint itemHandle(uint entityId, uint formId)
        {
            // Returns the first match in GetAllItems order, whether or not it is equipped.
            if (formId == 0 || !world.ActorManager.HasActor(entityId)) return 0;
            ContainerInventoryState inventory = world.Inventories.GetInventory(entityId);
            if (inventory == null) return 0;
            return inventory.GetAllItems().FirstOrDefault(i => i.ItemFormID == formId)?.SerializeID ?? 0;
        }

        /// <summary>
        /// Applies the spell as an instant effect on the actor with CastingSource.Powder; true
        /// means the effect was handed over, not that it took hold.
        /// </summary>
        public bool castSpell(uint entityId, uint spellFormId)
        {
            if (spellFormId == 0 || !world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            world.AddInstantEffect(actor, entityId, spellFormId, uint.MaxValue, CastingSource.Powder, 0f, 0);
            return true;
        }

        /// <summary>
        /// Returns the actor to free roaming: fixed position and objective are cleared, the roam
        /// range is set, and the current walk stops so the next roam starts fresh.
        /// </summary>
        public bool setRoam(uint entityId, double range)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor a) || a.AI == null) return false;
            a.AI.SetCanRoam(true);
            a.AI.SetFixedPosition(false);
            a.AI.SetHasObjective(false);
            a.AI.SetRoamRange((float)range);
            a.AI.Walker.StopWalking();
            return true;
        }

        /// <summary>
        /// Plays one dialogue info through the dialogue manager within the range and returns its
        /// result; false for an unknown actor.
        /// </summary>
        public bool say(uint entityId, uint infoFormId, double range)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            return world.DialogueManager.PlayDialogAll(infoFormId, actor, uint.MaxValue, 0, null, (float)range);
        }

        /// <summary>
        /// Sets IsQuestItem on the actor or object; that flag also makes despawnEnemiesNear leave
        /// the actor alone.
        /// </summary>
        public bool setAlwaysRelevant(uint entityId, bool relevant)
        {
            TesObject obj = world.ActorManager.TryGetActor(entityId, out Actor actor) ? actor : world.ObjectManager[entityId];
            if (obj == null) return false;
            obj.IsQuestItem = relevant;
            return true;
        }

        // Starts a public event on the quest once every peer knows the entity, or after 20 ticks.
        public bool startEvent(uint entityId, uint questFormId, double radius, double durationSeconds)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            // The QUST index from DataService is cast to the Quests enum; Quests.UNKNOWN means no
            // matching quest and ends the call.
            Quests index = (Quests)world.DataService.GetQUSTIndex(questFormId);
            if (index == Quests.UNKNOWN)
            {
                Logging.Write(LogLevel.Warning, "Mod startEvent: no QUST for form id {0}", questFormId.ToHex());
                return false;
            }
            int attempts = 0;
            // As in showObjectMarker, attempts counts each predicate check, so declare runs once
            // every peer knows the entity or after 20 checks.
            world.TimerService.InvokeOnTrue(
                _ => ++attempts >= 20 || world.ActorManager.GetPeers().All(p => p.HasBaseOf(entityId)),
                declare);
            return true;

            void declare()
            {
                // The actor is checked again when the timer fires, since it may have been
                // despawned while the start waited.
                if (!world.ActorManager.HasActor(entityId)) return;
                // Old registrations for the quest are removed first so the new public event does
                // not sit beside a stale one; the marker then uses the actor's current position.
                ClearEventRegistration(index);
                SendEventMarker(entityId, actor.Position, false);
                ushort stage = ResolveStartStage(questFormId);
                // Registers the public event at the resolved start stage, with the radius
                // truncated to a whole number.
                world.EventQuestManager.PublicEvent(questFormId, index, entityId, true, stage,
                    new List<ushort> { stage }, false, false, new List<NetworkQuestComponent.Widget>(),
                    (uint)radius);
                // The new event's quest instance id (0 when none is found) and the duration in
                // milliseconds (90.5 seconds gives 90500) go to the story teller event, which
                // every connected peer then joins.
                uint instance = world.EventQuestManager[index]?.QuestInstanceId ?? 0;
                StoryTellerPublicEvent ev = world.StoryTellers.StartPublicEvent(
                    index, questFormId, instance, stage, (uint)(durationSeconds * 1000));
                foreach (AccountSession peer in world.ActorManager.GetPeers()) ev.Join(peer);
            }
        }

        /// <summary>
        /// Removes the marker and completes or fails the story teller event when one exists; an
        /// unknown quest is not rejected, and registrations are cleared either way.
        /// </summary>
        public void endEvent(uint entityId, uint questFormId, bool completed)
        {
            Quests index = (Quests)world.DataService.GetQUSTIndex(questFormId);
            SendEventMarker(entityId, Vector3.Zero, true);
            StoryTellerPublicEvent ev = world.StoryTellers.GetPublicEvent(index);
            if (ev != null)
            {
                if (completed) ev.CompleteQuest();
                else ev.FailQuest();
            }
            ClearEventRegistration(index);
        }

        /// <summary>
        /// Looks up a form id by editor id and record tag in the raw ESM data.
        /// </summary>
        public uint formByEditorId(string editorId, string tag) =>
                world.ESM.GetRawFormIdByEditorId(editorId, tag);

        /// <summary>
        /// Spawns a placed object with only a yaw rotation about z, converted from degrees to
        /// radians; forms without a known signature spawn as STAT. Returns 0 for form id 0 or a
        /// failed spawn.
        /// </summary>
        public uint spawnObject(uint formId, double x, double y, double z, uint location,
                                double scale, double yawDegrees = 0)
        {
            if (formId == 0) return 0;
            Vector3 position = new((float)x, (float)y, (float)z);
            WorldSpaceSignature sig = world.DataService.GetSignatureByFormID(formId)?.Signature
                ?? WorldSpaceSignature.STAT;
            TesObject obj = world.ObjectManager.CreateAndSpawnObject(
                world.PoolService.GetFreeID(PoolTypes.ENTITY), formId, formId, (float)scale,
                new Vector3(0, 0, (float)yawDegrees * (MathF.PI / 180f)), position,
                location, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false,
                formType: sig);
            return obj?.EntityId ?? 0;
        }

        // A dropped item stack; weapons and armour get their record's default mods.
        public uint spawnItem(uint formId, int count, double x, double y, double z, uint location, double scale)
        {
            // The raw ESM tag must parse to a WorldSpaceSignature, otherwise the spawn is refused
            // and logged.
            if (formId == 0) return 0;
            string tag = world.ESM.GetRawNode(formId)?.Tag;
            if (tag == null || !Enum.TryParse(tag, out WorldSpaceSignature sig))
            {
                Logging.Write(LogLevel.Warning, "Mod spawnItem: form {0} is not a known ESM record ({1})",
                    formId.ToHex(), tag ?? "not found");
                return 0;
            }
            // Only weapons and armour get default mods; every other item type spawns with an empty
            // mod list.
            List<ExtraDataObjectInstance.ItemMods> mods = sig is WorldSpaceSignature.WEAP or WorldSpaceSignature.ARMO
                ? world.OMODConstructor.BuildDefaultItemMods(formId)
                : new List<ExtraDataObjectInstance.ItemMods>();
            bool hasMods = mods.Count != 0;
            Vector3 position = new Vector3((float)x, (float)y, (float)z);
            // Scale zero or below becomes 1, and the count is clamped into a short from 1 to
            // 32767, so 0 becomes 1 and 100000 becomes 32767. hasMods is passed at two flag
            // positions, together with the mod list.
            TesObject obj = world.ObjectManager.CreateAndSpawnObject(
                world.PoolService.GetFreeID(PoolTypes.ENTITY), formId, formId, (float)(scale <= 0 ? 1 : scale),
                Vector3.Zero, position, location, (short)Math.Clamp(count, 1, short.MaxValue), 0, 0, false, false, 0,
                hasMods, 0, 0, false, 0, 0, false, false, 500f, false, false, default(LockLevel), false, false,
                false, default(UInt128), sig, null, null, default(Quests), true, false, 0f, false, 0f,
                false, 0, false, false, false, false, hasMods, 1f, false, 0, false, mods, uint.MaxValue, null,
                false, 0, uint.MaxValue);
            Logging.Write(LogLevel.Information, "Mod spawnItem: {0} {1} x{2} as entity {3} at {4} with {5} default mod(s)",
                sig, formId.ToHex(), count, (obj?.EntityId ?? 0).ToHex(), position, mods.Count);
            return obj?.EntityId ?? 0;
        }

        public bool objectExists(uint entityId)
        {
            // A deleted object still held by the manager counts as missing.
            TesObject obj = world.ObjectManager[entityId];
            return obj != null && !obj.Deleted;
        }

        public bool moveObject(uint entityId, double x, double y, double z)
        {
            TesObject obj = world.ObjectManager[entityId];
            if (obj == null) return false;
            // Only the position changes; rotation and location are kept as they are.
            obj.SetPosition(new Vector3((float)x, (float)y, (float)z), obj.Rotation, obj.LocationId, false, true);
            return true;
        }

        public bool despawnActor(uint entityId)
        {
            // Hands the actor to the world's despawn; false only for an unknown actor.
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            world.DespawnActor(actor);
            return true;
        }

        public bool removeObject(uint entityId)
        {
            // The object's resource id and reference form id are read before RemoveObject is
            // called with them.
            TesObject obj = world.ObjectManager[entityId];
            if (obj == null) return false;
            world.ObjectManager.RemoveObject(entityId, obj.ResourceId, obj.ReferenceFormID, false);
            return true;
        }

        // Despawns every ordinary non-player actor within the radius; essential and quest actors stay.
        public int despawnEnemiesNear(double x, double y, double radius)
        {
            // Distance is measured on x and y only, with z ignored, and squared values are
            // compared; the radius is not limited to one location.
            float radiusSquared = (float)(radius * radius);
            int count = 0;
            foreach (Actor actor in world.ActorManager.GetActors())
            {
                // Session-bound, essential, quest-flagged and dead actors are skipped; hostility
                // is not checked, so any other actor in range is removed.
                if (actor == null || actor.IsSessionBound || actor.Essential || actor.IsQuestItem || actor.IsDead) continue;
                float dx = actor.Position.X - (float)x, dy = actor.Position.Y - (float)y;
                if (dx * dx + dy * dy > radiusSquared) continue;
                world.DespawnActor(actor);
                count++;
            }
            return count;
        }

        /// <summary>
        /// The value is passed to SetHealth with no range check here.
        /// </summary>
        public bool setHealth(uint entityId, double hp)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            actor.SetHealth((float)hp, "ModSetHealth");
            return true;
        }

        /// <summary>
        /// Reads BaseHealth from the core snapshot component; unknown actors and actors without the
        /// component give 0.
        /// </summary>
        public double maxHealth(uint entityId) =>
            world.ActorManager.TryGetActor(entityId, out Actor actor)
                ? actor.GetComponent<ActorCoreSnapshotComponent>()?.BaseHealth ?? 0f
                : 0f;

        /// <summary>
        /// Maximum health must be positive; current health is not set here.
        /// </summary>
        public bool setMaxHealth(uint entityId, double hp)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || hp <= 0) return false;
            actor.SetMaxHealth((float)hp, "ModSetMaxHealth");
            return true;
        }

        /// <summary>
        /// The level is clamped to 1..100 (0 becomes 1, 250 becomes 100), the normalized offset is
        /// reset, and min and max are pinned so the actor stays at exactly this level.
        /// </summary>
        public bool setLevel(uint entityId, int level)
        {
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor)) return false;
            ushort clamped = (ushort)Math.Clamp(level, 1, 100);
            actor.UpdateComponent<ActorCoreSnapshotComponent>(i =>
            {
                i.NormalizedLevelOffset = 0;
                i.NormalizedMinLevel = clamped;
                i.NormalizedMaxLevel = clamped;
            });
            return true;
        }

        public bool clearRelation(uint entityId, uint targetEntityId)
        {
            // The target does not need to exist, so overrides and anger toward despawned entities
            // can still be cleared.
            if (!world.ActorManager.TryGetActor(entityId, out Actor actor) || actor.AI == null) return false;
            actor.AI.ClearRelationOverride(targetEntityId);
            actor.AI.ClearAnger(targetEntityId);
            return true;
        }

        // ----- sound and music -----

        public bool playSoundArea(uint soundFormId, double x, double y, double z, double radius)
        {
            // The sound form id must match a known SNDR descriptor; the result reports whether
            // QueueAllInRange queued the message.
            if (!TryResolveSound(soundFormId, out var sound)) return false;
            Vector3 position = new Vector3((float)x, (float)y, (float)z);
            return world.QueueAllInRange(position, (float)radius, MessageTransformer.New<PlaySoundAtLocationMsg>(item =>
            {
                item.FormID = sound;
                item.Position = position;
            }));
        }

        // Plays the sound to every connected player, on the player's own actor.
        public bool playSoundAll(uint soundFormId)
        {
            // A private PlaySoundMsg is queued to each connected player, sourced on that player's
            // own actor; true even when nobody is online.
            if (!TryResolveSound(soundFormId, out var sound)) return false;
            foreach (AccountSession peer in world.ActorManager.GetPeers())
            {
                Actor actor = peer?.ActiveActor;
                if (actor == null || actor.IsAI || peer.IsDisconnected) continue;
                world.QueueService.Queue(peer, new PlaySoundMsg { FormID = sound, SourceEntityID = actor.EntityId });
            }
            return true;
        }

        /// <summary>
        /// The sound is sent to every client within SoundEntityRange of the entity, with the entity
        /// as the sound source; actors are looked up first, then placed objects.
        /// </summary>
        public bool playSoundOn(uint entityId, uint soundFormId)
        {
            if (!TryResolveSound(soundFormId, out var sound)) return false;
            TesObject obj = world.ActorManager.TryGetActor(entityId, out Actor actor) ? actor : world.ObjectManager[entityId];
            if (obj == null) return false;
            return world.QueueAllInRange(obj.Position, SoundEntityRange, MessageTransformer.New<PlaySoundMsg>(item =>
            {
                item.FormID = sound;
                item.SourceEntityID = entityId;
            }), null, entityId);
        }

        // Entity 0 targets every connected player.
        public bool playMusic(uint entityId, object music)
        {
            // Returns true only if at least one connected player matched and had the music
            // applied.
            if (!TryResolveMusic(music, out MusicTypes type)) return false;
            bool applied = false;
            foreach (Actor actor in MusicTargets(entityId))
            {
                world.MusicManager.ApplyMusicOnPlayer(actor, type);
                applied = true;
            }
            return applied;
        }

        // Stops the given music, or whatever is playing when the music is not a known type.
        public bool stopMusic(uint entityId, object music)
        {
            // When the music does not resolve, every target's current music is stopped; when it
            // does, only targets playing that exact type are affected.
            bool resolved = TryResolveMusic(music, out MusicTypes type);
            bool stopped = false;
            foreach (Actor actor in MusicTargets(entityId))
            {
                MusicTypes? current = world.MusicManager.AppliedMusicFor(actor);
                if (!current.HasValue) continue;
                if (resolved && current.Value != type) continue;
                world.MusicManager.RemoveMusicFromPlayer(actor, current.Value);
                stopped = true;
            }
            return stopped;
        }

        /// <summary>
        /// Lazily yields the active actors of connected non-AI peers: all of them for entity 0,
        /// otherwise only the one whose entity id matches.
        /// </summary>
        private IEnumerable<Actor> MusicTargets(uint entityId)
        {
            foreach (AccountSession peer in world.ActorManager.GetPeers())
            {
                Actor actor = peer?.ActiveActor;
                if (actor == null || actor.IsAI || peer.IsDisconnected) continue;
                if (entityId == 0 || actor.EntityId == entityId) yield return actor;
            }
        }

        /// <summary>
        /// Form id 0 fails without a warning; other ids become an enum member name such as
        /// SNDR_0001F2A3, and a missing member is logged.
        /// </summary>
        private static bool TryResolveSound(uint formId, out SoundDescriptors sound)
        {
            sound = default;
            if (formId == 0) return false;
            if (!Enum.TryParse($"SNDR_{formId:X8}", out sound))
            {
                Logging.Write(LogLevel.Warning, "Mod sound: {0} is not a known SNDR sound descriptor", formId.ToHex());
                return false;
            }
            return true;
        }

        // A music type by name (any case) or by number.
        private static bool TryResolveMusic(object music, out MusicTypes type)
        {
            // Nothing is logged for null; failed string and numeric lookups both log before
            // returning false.
            type = MusicTypes.Nothing;
            if (music == null) return false;
            if (music is string text)
            {
                // Matching ignores case. Enum.TryParse also accepts numeric text, so IsDefined
                // then rejects numbers that are not defined members, such as "999".
                if (Enum.TryParse(text, true, out type) && Enum.IsDefined(type)) return true;
                Logging.Write(LogLevel.Warning, "Mod music: '{0}' is not a known music type", text);
                return false;
            }
            try
            {
                // Non-string values go through Convert.ToUInt32; a conversion error such as a
                // negative number or an unconvertible object is swallowed and ends in the warning
                // below.
                type = (MusicTypes)Convert.ToUInt32(music);
                if (Enum.IsDefined(type)) return true;
            }
            catch (Exception)
            {
            }
            Logging.Write(LogLevel.Warning, "Mod music: '{0}' is not a known music type", music);
            return false;
        }
    }
}
