using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Common;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World;
using Server76.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    public class PlayerVotes
    {
        public Actor player { get; set; }
        public uint votes { get; set; }
    }

    
    /// <summary>
    /// EN07 "Fissure Sites" - the fissures that spawn Scorchbeasts and Scorched.
    ///
    /// Each site is opened at start-up, erupts while a player is near, is retired once nobody is left nearby
    /// or its waves are spent, and is shut down for the reset time when a nuke lands on it.
    ///
    /// *Layout* per site: the fissure caps, the centre markers, the enable markers, the kill triggers,
    /// the support fissures and the Queen spawn markers.
    /// </summary>
    public class EN07_FissureSites : QuestBase
    {
        public const uint QuestFormId = 0x2D0F66;

        /// The fissure caps.
        private const uint FissureRefType = 0x2D0F7E;

        /// The centre markers, the spawn focus.
        private const uint CenterMarkerRefType = 0x2D0F7F;

        /// The enable markers.
        private const uint EnableMarkerRefType = 0x39F3DB;

        /// The kill triggers.
        private const uint KillTriggerRefType = 0x56553;

        /// The support fissures.
        private const uint SupportFissureRefType = 0x510100;

        /// The Queen spawn markers.
        private const uint QueenSpawnRefType = 0x4FC07E;

        /// How close a player counts as "on the site", and how far away it counts as abandoned.
        private const float EruptRadius = 6000f;
        private const float UnloadRadius = 12000f;

        /// Quest globals for the respawn, unload and reset times.
        private const uint RespawnTimeGlobal = 0x3D115A;
        private const uint UnloadTimeGlobal = 0x3D115B;
        private const uint ResetTimerGlobal = 0x37A2B5;

        private const float DefaultRespawnSeconds = 600f;
        private const float DefaultUnloadSeconds = 90f;
        private const float DefaultResetSeconds = 21600f;

        /// Seconds between two checks of the sites.
        private const float CheckInterval = 2f;

        private float runtime;
        private float nextCheck;
        private float respawnSeconds;
        private float unloadSeconds;
        private float resetSeconds;

        /// The fissure site locations, each resolved against its location's ref types.
        private static readonly (uint location, string name)[] SiteLocations =
        {
            (3_837_144, "Zeta (Prime)"),
            (2_953_487, "Alpha"),
            (2_953_488, "Beta"),
            (3_147_698, "Gamma"),
            (622_487, "Delta"),
            (3_823_593, "Epsilon"),
            (3_823_594, "Kappa"),
            (3_823_595, "Lambda"),
            (3_823_596, "Omega"),
            (3_823_597, "Omicron"),
            (3_823_598, "Sigma"),
            (3_823_599, "Tau"),
            (3_823_600, "Theta")
        };

        /// A site, resolved against its location.
        public sealed class Site
        {
            public uint Location;
            public string Name;

            public List<uint> Fissures = new List<uint>();
            public List<uint> Centers = new List<uint>();
            public List<uint> EnableMarkers = new List<uint>();
            public List<uint> KillTriggers = new List<uint>();
            public List<uint> Supports = new List<uint>();
            public List<uint> QueenSpawns = new List<uint>();

            public Vector3 Center;

            // The running eruption, if any.
            public EN07_MQ_Fissure_SpawnerQuest Eruption;
            public float NextEruptAt;
            public float NukedUntil;
            public float EmptyFor;
        }

        public static EN07_FissureSites Instance { get; private set; }

        private readonly List<Site> sites = new List<Site>();

        public IReadOnlyList<Site> Sites => sites;

        public override void Init(Server76.Logic.World.Managers.StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.EN07_FissureSites;

            base.Init(eventData);

            // Every Init replaces the static instance, so the last initialised quest is the one
            // other code reaches.
            Instance = this;

            respawnSeconds = Global(RespawnTimeGlobal, DefaultRespawnSeconds);
            unloadSeconds = Global(UnloadTimeGlobal, DefaultUnloadSeconds);
            resetSeconds = Global(ResetTimerGlobal, DefaultResetSeconds);

            foreach ((uint location, string name) in SiteLocations)
            {
                Site site = Resolve(location, name);

                if (site == null)
                    continue;

                sites.Add(site);
                Open(site);
            }

            Logging.Write(LogLevel.Zone,
                "EN07_FissureSites: {0} fissure site(s) opened.", sites.Count);
        }

        /// Named quest globals, with a literal fallback if the global is missing or not positive.
        private float Global(uint form, float fallback) => WorldState.DataService.Get<GLOB>(form)?.Fltv is float value && value > 0f ? value : fallback;

        private List<uint> Refs(uint location, uint refType) =>
            [.. WorldState.DataService.GetLocationRefTypeMarkers(location, [refType]).Distinct()];

        private Vector3? Position(uint reference) =>
            WorldState.DataService.Get<REFR>(reference) is REFR r ? r.Position.ToVector3() : null;

        private Site Resolve(uint location, string name)
        {
            Site site = new Site
            {
                Location = location,
                Name = name,
                Fissures = Refs(location, FissureRefType),
                Centers = Refs(location, CenterMarkerRefType),
                EnableMarkers = Refs(location, EnableMarkerRefType),
                KillTriggers = Refs(location, KillTriggerRefType),
                Supports = Refs(location, SupportFissureRefType),
                QueenSpawns = Refs(location, QueenSpawnRefType)
            };

            // The first reference with a position is the site centre.
            Vector3? centre = site.Centers.Concat(site.Fissures).Concat(site.EnableMarkers)
                .Select(Position)
                .FirstOrDefault(p => p != null);

            if (centre == null)
            {
                Logging.Write(LogLevel.Zone,
                    "EN07_FissureSites: {0} (0x{1:X8}) has no fissure refs; skipped.", name, location);
                return null;
            }

            site.Center = centre.Value;

            return site;
        }

        /// Open one site: the fissure caps off, the enable markers and kill triggers on.
        private void Open(Site site)
        {
            // Disabling a cap is what opens the fissure.
            foreach (uint fissure in site.Fissures)
                WorldState.CellManager.SetWorldReferenceEnabled(fissure, false);

            foreach (uint marker in site.EnableMarkers)
                WorldState.CellManager.SetWorldReferenceEnabled(marker, true);

            foreach (uint trigger in site.KillTriggers)
                WorldState.CellManager.SetWorldReferenceEnabled(trigger, true);

            Logging.Write(LogLevel.Zone,
                "EN07_FissureSites: {0} open at ({1:F0},{2:F0}) — {3} cap(s) off, {4} enable marker(s), {5} kill trigger(s), " +
                "{6} support fissure(s).",
                site.Name, site.Center.X, site.Center.Y,
                site.Fissures.Count, site.EnableMarkers.Count, site.KillTriggers.Count, site.Supports.Count);
        }

        /// The fissure a position is on, if any.
        public Site SiteNear(Vector3 position, float range) =>
            sites.Where(s => Vector2.Distance(new Vector2(s.Center.X, s.Center.Y), new Vector2(position.X, position.Y)) <= range)
                .OrderBy(s => Vector2.DistanceSquared(new Vector2(s.Center.X, s.Center.Y), new Vector2(position.X, position.Y))).FirstOrDefault();

        /// A nuke.
        public void Nuked(Vector3 groundZero, float radius)
        {
            // The comparison is inclusive and flat (X and Y only), so a site exactly at the blast
            // radius is shut down too.
            foreach (Site site in sites.Where(s => Vector2.Distance(new Vector2(s.Center.X, s.Center.Y), new Vector2(groundZero.X, groundZero.Y)) <= radius))
            {
                // A nuke sets NukedUntil rather than NextEruptAt, so the site stays shut for
                // resetSeconds (21600 s by default) whatever its respawn time. The eruption is
                // cleaned up at once instead of waiting for the next check.
                site.NukedUntil = runtime + resetSeconds;
                site.Eruption?.Cleanup();
                site.Eruption = null;

                Logging.Write(LogLevel.Zone,
                    "EN07_FissureSites: {0} nuked — spawning shut down for {1}s.", site.Name, resetSeconds);
            }
        }

        public override void Tick(float deltaTime)
        {
            runtime += deltaTime;

            // The sites are checked at most once every CheckInterval seconds of accumulated tick
            // time, not every tick.
            if (runtime < nextCheck)
                return;

            nextCheck = runtime + CheckInterval;

            List<Actor> players = [.. WorldState.ActorManager.GetPeers().Select(p => p?.ActiveActor)
                .Where(a => a is { IsDead: false } && a.LocationId == WorldStateService.Appalachia)];

            foreach (Site site in sites)
            {
                // Distances here are flat (X and Y only). With no living player in Appalachia the
                // distance is float.MaxValue, so a running eruption counts as abandoned and no new
                // one starts.
                float distance = players.Count == 0
                    ? float.MaxValue
                    : players.Min(a => Vector2.Distance(new Vector2(a.Position.X, a.Position.Y), new Vector2(site.Center.X, site.Center.Y)));

                if (site.Eruption != null)
                {
                    // A running eruption with no player nearby for the unload time is retired.
                    site.EmptyFor = distance > UnloadRadius ? site.EmptyFor + CheckInterval : 0;

                    if (site.EmptyFor >= unloadSeconds || site.Eruption.Finished)
                    {
                        site.Eruption.Cleanup();
                        site.Eruption = null;
                        // Retiring an eruption, whether it was abandoned or its waves were spent,
                        // holds the site closed for respawnSeconds (600 s by default) before it
                        // can erupt again.
                        site.NextEruptAt = runtime + respawnSeconds;
                    }

                    continue;
                }

                if (runtime < site.NukedUntil || runtime < site.NextEruptAt)
                    continue;

                // A new eruption needs a player within EruptRadius (6000), but a running one stays
                // alive while anyone is within UnloadRadius (12000). A player between the two
                // keeps an eruption going but cannot start one.
                if (distance > EruptRadius)
                    continue;

                site.EmptyFor = 0;
                site.Eruption = new EN07_MQ_Fissure_SpawnerQuest(WorldState);
                site.Eruption.OpenFissure(site.Center, site.Name);
            }
        }

        public override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GetQuestIndex() => QuestIndex;
    }



    /// <summary>
    /// EN07 fissure eruption.
    /// 
    /// Opens one fissure and keeps spawning waves of Scorchbeasts and Scorched behind it
    /// until the waves are spent or the eruption is cleaned up.
    /// </summary>
    public sealed class EN07_MQ_Fissure_SpawnerQuest
    {
        /// The wave keyword for the Scorchbeast waves.
        private const uint WaveKeywordScorchBeast = 0x2C71D0;

        /// The wave keyword for the Scorched waves.
        private const uint LocEncMainScorched = 0x000067D1;     // LocEnc_Main_Scorched


        /// The fissure's vent effect.
        private const uint FissureBelchFX = 0x434B2C;

        /// How long each wave is held back after its last creature dies,
        private const int RespawnDelaySeconds = 25;

        /// Waves of each kind to spawn before the fissure winds down.
        private const int TotalWaves = 6;

        private const int ScorchbeastWaveSize = 2;
        private const int ScorchedWaveSize = 4;
        private const float SpawnRadius = 3000f;

        /// The furniture a Scorchbeast waits in before it is released.
        private const uint ScorchbeastSpawnFurniture = 0x3D6A64;

        private const float ScorchbeastEmergeRadius = 300f;
        private const float ScorchbeastEmergeStagger = 3f;
        private const float ScorchbeastHuntRange = 8000f;
        private const float ShootFromFurnitureSeconds = 4f;
        private const float ThreatBonus = 500f;

        private readonly WorldStateService world;

        private Vector3 center;
        private int scorchbeastWave;
        private int scorchedWave;
        private bool cleanedUp;

        private readonly HashSet<uint> activeScorchbeasts = new HashSet<uint>();
        private readonly HashSet<uint> activeScorched = new HashSet<uint>();
        private readonly List<uint> fissureObjects = new List<uint>();

        /// <summary>
        /// True once cleaned up, or once both kinds have spawned all six waves and none of their
        /// creatures is alive. The site manager then retires the eruption.
        /// </summary>
        public bool Finished => cleanedUp
                                || (scorchbeastWave >= TotalWaves && scorchedWave >= TotalWaves
                                    && activeScorchbeasts.Count == 0 && activeScorched.Count == 0);

        public EN07_MQ_Fissure_SpawnerQuest(WorldStateService world)
        {
            this.world = world;
        }

        /// <summary>
        /// Open the fissure: the vent effect, the first Scorchbeast wave, the first Scorched wave
        /// and the deadline after which everything is cleaned up.
        /// </summary>
        /// <param name="center"></param>
        /// <param name="site"></param>
        public void OpenFissure(Vector3 center, string site = null)
        {
            // The centre is snapped to ground height when a world simulation is present. Otherwise
            // the raw position is kept.
            this.center = world.WorldSim?.SetHeight(center, WorldStateService.Appalachia) ?? center;

            SpawnFissureFX();

            Logging.Write(LogLevel.Zone,
                "EN07_MQ_Fissure_SpawnerQuest: fissure {3} erupted at ({0:F0},{1:F0},{2:F0}); starting scorchbeast + scorched waves.",
                this.center.X, this.center.Y, this.center.Z, site ?? "?");

            SpawnScorchbeastWave();
            SpawnScorchedWave();

            // Hard deadline: once the fissure runs its course, all spawns are cleaned up.
            world.TimerService.CreateTimer(20 * 60.0, _ => Cleanup(), false);
        }

        private void SpawnFissureFX()
        {
            uint resource = world.DataService.GetResourceIDByFormID(FissureBelchFX);

            TesObject fx = world.ObjectManager.CreateAndSpawnObject(world.PoolService.GetFreeID(PoolTypes.ENTITY), resource, FissureBelchFX,
                transform: center);

            if (fx != null)
            {
                fx.IsQuestItem = true;
                fissureObjects.Add(fx.EntityId);

                Logging.Write(LogLevel.Zone,
                    "EN07_MQ_Fissure_SpawnerQuest: fissure FX 0x{0:X8} placed (base 0x{1:X8}, res 0x{2:X8}).",
                    fx.EntityId, FissureBelchFX, resource);
            }
            else
                Logging.Write(LogLevel.Diagnostic,
                    "EN07_MQ_Fissure_SpawnerQuest: failed to place fissure FX (base 0x{0:X8}).", FissureBelchFX);
        }

        private void SpawnScorchbeastWave()
        {
            if (cleanedUp || scorchbeastWave >= TotalWaves)
                return;

            // The counter goes up before anything spawns, so an empty wave still counts. Together
            // with the retry in HookWave, six empty attempts use up all waves and let Finished
            // become true.
            scorchbeastWave++;

            // Staggered so the beasts leave the fissure one after another.
            List<Actor> beasts = SpawnWave(WaveKeywordScorchBeast, ScorchbeastWaveSize, 0f, ScorchbeastEmergeRadius);

            // For a wave of two, the beasts are released 1 s and 4 s after spawning.
            for (int i = 0; i < beasts.Count; i++)
                StageInFissure(beasts[i], delay: 1.0f + i * ScorchbeastEmergeStagger);

            HookWave(beasts, activeScorchbeasts, SpawnScorchbeastWave);

            Logging.Write(LogLevel.Zone,
                "EN07_MQ_Fissure_SpawnerQuest: scorchbeast wave {0}/{1} ({2} alive).",
                scorchbeastWave, TotalWaves, activeScorchbeasts.Count);
        }

        private void SpawnScorchedWave()
        {
            if (cleanedUp || scorchedWave >= TotalWaves)
                return;

            scorchedWave++;

            HookWave(
                SpawnWave(LocEncMainScorched, ScorchedWaveSize,
                    minRadius: 800f, radiusSpread: SpawnRadius),
                activeScorched, SpawnScorchedWave);

            Logging.Write(LogLevel.Zone,
                "EN07_MQ_Fissure_SpawnerQuest: scorched wave {0}/{1} ({2} alive).",
                scorchedWave, TotalWaves, activeScorched.Count);
        }

        /// <summary>
        /// Track the spawned actors.
        /// </summary>
        /// <param name="actors"></param>
        /// <param name="living"></param>
        /// <param name="respawn"></param>
        private void HookWave(List<Actor> actors, HashSet<uint> living, Action respawn)
        {
            foreach (Actor a in actors)
            {
                if (a == null)
                    continue;

                uint id = a.EntityId;

                living.Add(id);

                // The id is captured rather than looked up again. The next wave is scheduled only
                // when the last tracked creature of this kind dies, RespawnDelaySeconds (25 s)
                // later.
                a.OnDeath += _ =>
                {
                    living.Remove(id);

                    if (!cleanedUp && living.Count == 0)
                        world.TimerService.CreateTimer(RespawnDelaySeconds, _ => respawn(), false);
                };
            }

            // Nothing spawned, so no OnDeath hook will ever fire; retry the wave after the delay.
            if (actors.Count == 0 && !cleanedUp)
                world.TimerService.CreateTimer(RespawnDelaySeconds, _ => respawn(), false);
        }

        /// <summary>
        /// Bring the whole fissure site down.
        /// </summary>
        public void Cleanup()
        {
            if (cleanedUp)
                return;

            // This is set before anything is despawned. Any death hook raised during the despawn
            // then sees cleanedUp and schedules no further wave, and later respawn timers return
            // early in the Spawn*Wave guards.
            cleanedUp = true;

            // ToList takes a copy, so a death hook that removes ids from these sets while actors
            // are despawned cannot break the loop.
            foreach (uint id in activeScorchbeasts.Concat(activeScorched).ToList())
            {
                if (world.ActorManager.TryGetActor(id, out Actor actor) && actor != null)
                    world.DespawnActor(actor);
            }

            activeScorchbeasts.Clear();
            activeScorched.Clear();

            foreach (uint id in fissureObjects)
                world.ObjectManager.RemoveObject(id, 0, FissureBelchFX);

            fissureObjects.Clear();

            Logging.Write(LogLevel.Zone, "EN07_MQ_Fissure_SpawnerQuest: fissure retired; spawns cleaned up.");
        }

        /// Lifetime of a fissure eruption.
        private const int FissureLifetimeSeconds = 60 * 20;


        /// <summary>
        /// Place the spawn furniture at the beast, put the beast into it asleep and unable to roam,
        /// then release it after the delay and send it at the nearest player. The furniture is removed afterwards.
        /// </summary>
        private void StageInFissure(Actor beast, float delay)
        {
            if (beast?.AI == null)
                return;

            uint resource = world.DataService.GetResourceIDByFormID(ScorchbeastSpawnFurniture);

            TesObject furniture = resource != 0
                ? world.ObjectManager.CreateAndSpawnObject(world.PoolService.GetFreeID(PoolTypes.ENTITY), resource, ScorchbeastSpawnFurniture, transform: beast.Position,
                    formType: Server76.Common.Common.WorldSpaceSignature.ACTI)
                : null;

            // If the resource id is 0 or placement fails, the beast skips the furniture and hunts
            // straight away.
            if (furniture == null)
            {
                Logging.Write(LogLevel.Diagnostic,
                    "EN07_MQ_Fissure_SpawnerQuest: scorchbeast spawn furniture 0x{0:X8} could not be placed; {1:X8} starts grounded.",
                    ScorchbeastSpawnFurniture, beast.EntityId);

                HuntNearestPlayer(beast);
                return;
            }

            furniture.IsQuestItem = true;

            beast.EnterFurniture(furniture.EntityId, 0);
            beast.AI.SetInFurniture(true);
            beast.AI.SetSleeping(true);
            beast.AI.SetCanRoam(false);

            world.TimerService.CreateTimer(delay, _ =>
            {
                // The beast may have died, been deleted or been cleaned up while it waited, and
                // then it must not be released.
                if (cleanedUp || beast.Deleted || beast.IsDead)
                    return;

                world.Spawners.ReleaseQueenFromFurniture(beast);

                HuntNearestPlayer(beast);
            }, false);

            // Remove the furniture once the beast has left it.
            world.TimerService.CreateTimer(delay + ShootFromFurnitureSeconds + 2.0f, _ => furniture.Delete(), false);
        }

        private void HuntNearestPlayer(Actor beast)
        {
            Actor target = null;
            // Squared distances are compared with the squared range (8000² = 64,000,000), so only
            // players within 8000 units in 3D and in the beast's location are considered. If none
            // qualifies the beast gets no target.
            float best = ScorchbeastHuntRange * ScorchbeastHuntRange;

            foreach (AccountSession p in world.ActorManager.GetPeers())
            {
                Actor player = p?.ActiveActor;

                if (player == null || player.IsDead || player.LocationId != beast.LocationId)
                    continue;

                float dist = Vector3.DistanceSquared(player.Position, beast.Position);

                if (dist < best)
                {
                    best = dist;
                    target = player;
                }
            }

            if (target == null)
                return;

            beast.AI?.Combat?.RegisterThreat(target, ThreatBonus);
            beast.AI?.SetCombatTarget(target);
        }

        /// <summary>
        /// Spawn a volley of creatures on a ring around the vent, taken from the first
        /// non-boss WAVE for the keyword.
        /// </summary>
        private List<Actor> SpawnWave(uint keyword, int count, float minRadius, float radiusSpread)
        {
            List<Actor> spawned = new List<Actor>();

            IReadOnlyList<WAVE> waves = world.DangerRoom?.WavesForKeyword(keyword);

            if (waves == null || waves.Count == 0)
            {
                Logging.Write(LogLevel.Diagnostic, "EN07_MQ_Fissure_SpawnerQuest: no WAVE table for keyword 0x{0:X8}.", keyword);
                return spawned;
            }

            // The first wave that isn't a boss wave, otherwise the first one.
            WAVE wave = waves.FirstOrDefault(w => w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) != true) ?? waves[0];

            List<WAVE.WaveencounterdefinitionStruct> definitions = wave.Waveencounterdefinitions;

            if (definitions == null || definitions.Count == 0)
            {
                Logging.Write(LogLevel.Diagnostic,
                    "EN07_MQ_Fissure_SpawnerQuest: WAVE {0} for keyword 0x{1:X8} has no spawn entries.", wave.EditorId, keyword);
                return spawned;
            }

            for (int i = 0; i < count; i++)
            {
                // Spread them on a ring rather than one bearing, and put them on the ground.
                double angle = i * (Math.PI * 2 / Math.Max(1, count)) + MersenneRandom.Random(0, 60) * 0.01;
                // Scorched land at least 800 units out, plus up to SpawnRadius. Beasts have no
                // minimum and spread up to ScorchbeastEmergeRadius (300).
                float radius = minRadius + MersenneRandom.Random(0, (int)radiusSpread);

                Vector3 pos = new Vector3(
                    center.X + (float)(Math.Cos(angle) * radius),
                    center.Y + (float)(Math.Sin(angle) * radius),
                    center.Z);

                pos = world.WorldSim?.SetHeight(pos, WorldStateService.Appalachia) ?? pos;

                // Round-robin the wave's definitions.
                uint reference = definitions[i % definitions.Count].Spawnreference;

                Actor spawn = SpawnCreature(reference, pos);

                // Failed spawns are skipped, so the list can be shorter than count or even empty.
                if (spawn != null)
                    spawned.Add(spawn);
                else
                    Logging.Write(LogLevel.Diagnostic, "EN07_MQ_Fissure_SpawnerQuest: SpawnCreature failed for wave ref 0x{0:X8} (keyword 0x{1:X8}).", reference, keyword);
            }

            return spawned;
        }

        /// <summary>
        /// Build the creature for a base NPC or levelled NPC at pos.
        /// </summary>
        /// <param name="baseFormId"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        private Actor SpawnCreature(uint baseFormId, Vector3 pos)
        {
            uint cell = WorldStateService.Appalachia;

            // A plain NPC base first, otherwise the levelled list resolved to its NPC.
            NPCBaseDataModel npcData = world.DataService.GetNPCBaseData(baseFormId)
                                       ?? world.NPCDataHelper.ProcessLevelledNPC(world.ESM?.GetRawLvln(baseFormId), cell);

            if (npcData == null)
                return null;

            // A failed parse leaves the enum at its default value. The template falls back to the
            // NPC itself.
            Enum.TryParse("RACE_" + npcData.RaceID.ToHex(), out FormIndexLists.RaceList race);
            Enum.TryParse("NPC_" + npcData.FormID.ToHex(), out FormIndexLists.NPCs npc);

            if (!Enum.TryParse("NPC_" + npcData.DefaultTemplateID.ToHex(), out FormIndexLists.NPCs template))
                template = npc;

            NPCDefinition definition = new NPCDefinition
            {
                achrID = 0,
                npcID = npcData.FormID,
                npc = npc,
                templateNPC = template,
                race = race,
                Name = string.IsNullOrEmpty(npcData.FullName) ? npcData.ShortName : npcData.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cell,
                dialog = new List<ActorDialog>(),
                health = npcData.BaseHealth > 0 ? npcData.BaseHealth : 600.0f,
                resourceId = npcData.FormID,
            };

            return world.NPCDataHelper.BuildNPC(definition, false, false);
        }

    }


    /// Fertile Soil
    internal sealed class FertileSoilState
    {
        /// <summary>
        /// The current stage is always the last history entry. History starts at 100, so it is
        /// never empty.
        /// </summary>
        public ushort Stage => History[^1];

        private readonly HashSet<int> defeated = new();

        public List<ushort> History { get; } = new List<ushort> { 100 };

        public int Defeated => defeated.Count;
        public bool Ready => Stage == 400;
        public bool Finished => Stage is 500 or 8900;

        /// <summary>
        /// Only alias ids 24, 26 and 28 map to supervisors 0, 1 and 2. Any other id gives -1, which
        /// Defeat rejects.
        /// </summary>
        internal static int SupervisorIndex(uint aliasId) => aliasId switch
        {
            24 => 0,
            26 => 1,
            28 => 2,
            _ => -1,
        };

        public bool Defeat(int supervisor)
        {
            // Defeat is rejected after completion or failure, for an index outside 0 to 2, and for
            // a supervisor already defeated.
            if(Finished || supervisor < 0 || supervisor >= 3 || !defeated.Add(supervisor))
                return false;

            // Each defeat adds 310, 320 or 330 in the order it happens. Defeating 2 and then 0
            // gives 100, 330, 310.
            History.Add((ushort)(310 + supervisor * 10));

            // The third distinct defeat adds 400 straight after its own stage, which makes the
            // quest Ready.
            if(defeated.Count == 3)
                History.Add(400);

            return true;
        }

        public bool Complete()
        {
            // Completion only works at stage 400, so it fails both before all three defeats and
            // after a failure.
            if(!Ready)
                return false;

            History.Add(500);

            return true;
        }

        public void Fail()
        {
            // A quest that has already completed (500) or failed (8900) does not change. Failing
            // at any other stage, 400 included, ends it with 8900.
            if(!Finished)
                History.Add(8900);
        }
    }
}
