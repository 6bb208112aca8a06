/*
 * Holds one server-pool TesObject that carries a quick-play match's replicated components,
 * alongside the BabylonMatch and StormSim that drive the match. Init must run before Tick does
 * useful match work, and InitBabylonObject must run before any Update method, SetSpawn, GetSpawn
 * or GetComponents, because these dereference objectContainer without a null check. Each Update
 * method rewrites one component through UpdateComponent, and GetComponents streams the container's
 * snapshot entries to a peer. Spawn points are kept per entity in a spawn-picker component chosen
 * by a box number from 85 to 89, which comes from the entity's spawn index.
 */
using Server76.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using System.Numerics;
using Server76.Logic.Common;

namespace Server76.Logic.World.Managers
{
    public class BabylonManager
    {
        /// <summary>
        /// Null until InitBabylonObject first runs; each later call disposes the old container and
        /// replaces it.
        /// </summary>
        public TesObject objectContainer { get; private set; }
        /// <summary>
        /// Throws NullReferenceException if read before InitBabylonObject, since objectContainer is
        /// not checked.
        /// </summary>
        public uint EntityId => objectContainer.EntityId;
        public BabylonMatch Match { get; private set; }

        /// <summary>
        /// Created together with the manager, so Tick advances it even if Init never ran; it
        /// receives this manager on every tick.
        /// </summary>
        public Babylon.StormSim StormSim { get; } = new();

        /// <summary>
        /// Set only by Init; until then Tick passes timestamp 0 to the storm simulation.
        /// </summary>
        private WorldStateService worldState;
        
        /// <summary>
        /// Each call builds a fresh BabylonMatch and initializes it against the given world state,
        /// dropping any previous match.
        /// </summary>
        public void Init(WorldStateService worldState)
        {
            Logging.Write(Common.LogLevel.Development, $"Initializing Nuclear Winter");
            Match = new BabylonMatch();
            this.worldState = worldState;

            Match.InitMatch(worldState);
        }

        /// <summary>
        /// Seeds the new container's starting state: a map vote between the two given maps, the
        /// storm disabled, respawn disabled and no map selected yet.
        /// </summary>
        public void InitBabylonObject(uint entityId, uint resourceId, uint map0, uint map0Keyword, uint map1, uint map1Keyword)
        {
            objectContainer?.Dispose();

            objectContainer = new TesObject(entityId, resourceId, PoolTypes.SERVER, 
                new()
                {
                    (ComponentType)227,
                    (ComponentType)230,
                    (ComponentType)82,
                    (ComponentType)233,
                    (ComponentType)232,
                    (ComponentType)226,
                    (ComponentType)231,
                    (ComponentType)31,
                    (ComponentType)91,
                    (ComponentType)85
                });

            objectContainer.IsNuclearWinter = true;

            objectContainer.UpdateComponent((QuickPlayActivitySpaceComponent item) => {
                // UpdateActivitySpace later overwrites this with the chosen map id.
                item.RootObjectId = 0xFFFFFFFF; // select map
            });

            objectContainer.UpdateComponent((QuickPlayMapVotingComponent item) => {
                // Exactly two candidates, each map paired with its keyword, in argument order.
                item.EligibleMaps = new List<EligibleMap>()
                {
                    new()
                    {
                        EntityID = map0,
                        MapKeyword = map0Keyword,
                    },
                    new()
                    {
                        EntityID = map1,
                        MapKeyword = map1Keyword
                    }
                };
                item.EndTime = 165000; // vote time
            });

            objectContainer.UpdateComponent((StormZoneComponent item) => {
                // Zeroed positions and radii plus Enabled false keep the storm inactive until
                // UpdateStormZone rewrites all of these fields.
                item.Constriction_FromPosition = Vector3.Zero;
                item.Constriction_FromRadius = 0;
                item.Constriction_ToPosition = Vector3.Zero;
                item.Constriction_ToRadius = 0;
                item.Constriction_StartTime = 0;
                item.Constriction_EndTime = 0;
                item.ForceUpdateConstriction = false;
                item.Enabled = false;
            });

            objectContainer.UpdateComponent((QuickPlayNukeSchedulerComponent item) => {
                item.TimeToLaunch = 0xFFFFFFFF;
                item.LaunchingNuke = false;

            });

            objectContainer.UpdateComponent((QuickPlayContext item) => {
                item.RespawnDisabled = true;
                // Starts at 1; UpdatePlayersWaiting overwrites it with the caller's count.
                item.WaitingForMorePlayers = 1;
                item.BaseQuestId = 0x3C3E3E;
                item.OwningQuestId = 0x122;
                item.RootTESObjectId = 0x574189;
                item.BoundsRootTESObjectId = 0xFFFFFFFF;
                item.ActivityRadius = 55296;
                item.OpenTeamEvent = false;
                item.UseEventRespawnSystem = false;
                item.playerScoreKeywords = new();
                item.teamScoreKeywords = new();
            });

        }

        /// <summary>
        /// Advances the match before the storm; Match is null-checked, but StormSim is always
        /// ticked.
        /// </summary>
        public void Tick(float deltaTime)
        {
            Match?.Tick(deltaTime);
            StormSim.Tick(deltaTime, this, worldState?.Timestamp ?? 0);
        }

        /// <summary>
        /// Because this is an iterator, objectContainer is read only when enumeration starts, not
        /// when the method is called.
        /// </summary>
        public IEnumerable<SnapshotEntry> GetComponents(AccountSession peer)
        {
            foreach (var item in objectContainer.GetComponents(peer))
                yield return item;
        }

        #region component update

        public void UpdateActivitySpace(uint selectedMap)
        {
            objectContainer.UpdateComponent((QuickPlayActivitySpaceComponent item) => {
                item.RootObjectId = selectedMap;
            });
        }

        /// <summary>
        /// Overwrites every constriction field at once, so callers must pass the current values for
        /// anything they want to keep.
        /// </summary>
        public void UpdateStormZone(float fromRadius, Vector3 fromPosition, Vector3 toPosition, float toRadius, uint startTime, bool forceConstriction, uint endTime, bool enabled)
        {
            objectContainer.UpdateComponent((StormZoneComponent item) => {
                item.Constriction_FromRadius = fromRadius;
                item.Constriction_FromPosition = fromPosition;
                item.Constriction_ToRadius = toRadius;
                item.Constriction_ToPosition = toPosition;
                item.Constriction_StartTime = startTime;
                item.ForceUpdateConstriction = forceConstriction;
                item.Constriction_EndTime = endTime;
                item.Enabled = enabled;
            });

        }

        public void UpdatePlayersWaiting(int total)
        {
            objectContainer.UpdateComponent((QuickPlayContext item) => {
                item.WaitingForMorePlayers = total;
            });
        }

        /// <summary>
        /// timeScaleElapsed goes to elapsedTimeMS and timestamp to serverTimeMS; timeScale defaults
        /// to 1.
        /// </summary>
        public void UpdateClock(uint timeScaleElapsed, bool timerpaused, uint timestamp, float timeScale = 1f)
        {
            objectContainer.UpdateComponent((ExtraPowerArmor_SnapshotComponent item) => {
                item.elapsedTimeMS = timeScaleElapsed;
                item.Paused = timerpaused;
                item.serverTimeMS = timestamp;
                item.TimeScale = timeScale;
            });
        }

        /// <summary>
        /// stagestate is cast directly to QPStagingAreaState, so the caller must pass a value that
        /// enum defines.
        /// </summary>
        public void UpdateStaging(uint stagestate, uint elapsedTime = 0, bool playersLoaded = false)
        {
            objectContainer.UpdateComponent((QuickPlayStagingAreaComponent item) => {
                item.QPStagingAreaState = (QPStagingAreaState)stagestate;
                item.elapsedTimeMS = elapsedTime;
                item.AllPlayersHaveLoadedTheGame = playersLoaded;
            });
        }

        /// <summary>
        /// botVal is reset to 0 on every facade update.
        /// </summary>
        public void UpdateFacade(uint totalPlayers, uint alivePlayers, uint connectedPlayers, uint shutdownTime)
        {
            objectContainer.UpdateComponent((QuickPlayBabylonFacadeComponent item) => {
                item.totalPlayersInMatch = totalPlayers;
                item.alivePlayers = alivePlayers;
                item.connectedPlayerCount = connectedPlayers;
                item.shutdownTime = shutdownTime;
                item.botVal = 0;
            });
        }

        #endregion

        /// <summary>
        /// Stores a normalized 2D spawn point for the entity, updating that entity's existing entry
        /// or appending a new one. Humans use their session's peer index to pick the box. AI actors
        /// use SpawnIndexFor and are also moved into the world at once.
        /// </summary>
        public void SetSpawn(Actor entity, Vector2 position)
        {
            if (!entity.IsAI)
            {
                // For a human this is the same index that SpawnIndexFor returns, so GetSpawn reads
                // from the same box.
                uint componentOffset = GetQuickPlaySpawnComponent(entity.Session.PeerIndex);
                objectContainer.UpdateComponent(componentOffset, (QuickPlaySpawnPickerComponent item) =>
                {
                    // Matching on EntityId keeps at most one entry per entity within this
                    // component.
                    var spawn = item.SpawnPickerLocations.Where(item => item.DataId == entity.EntityId).FirstOrDefault();
                    if (spawn != null)
                    {
                        int index = item.SpawnPickerLocations.IndexOf(spawn);
                        item.SpawnPickerLocations[index].Point = position;
                    }
                    else
                    {
                        item.SpawnPickerLocations.Add(new()
                        {
                            DataId = entity.EntityId,
                            Point = position,
                        });
                    }
                    Logging.Write(Common.LogLevel.Development, $"Entity {entity.EntityId.ToHex()} spawn position {position}, added to component container {componentOffset}");
                });
            }
            else
            {
                uint componentOffset = GetQuickPlaySpawnComponent(SpawnIndexFor(entity));
                objectContainer.UpdateComponent(componentOffset, (QuickPlaySpawnPickerComponent item) =>
                {
                    var spawn = item.SpawnPickerLocations.Where(item => item.DataId == entity.EntityId).FirstOrDefault();
                    if (spawn != null)
                    {
                        int index = item.SpawnPickerLocations.IndexOf(spawn);
                        item.SpawnPickerLocations[index].Point = position;
                    }
                    else 
                    {
                        item.SpawnPickerLocations.Add(new()
                        {
                            DataId = entity.EntityId,
                            Point = position,
                        });
                    }
                    Logging.Write(Common.LogLevel.Development, $"Entity {entity.EntityId.ToHex()} spawn position {position}, added to component container {componentOffset}");
                    // Maps each picker axis from 0..1 to ±55250 units around the world circle
                    // centre, with Y inverted. For example, X = 0.5 gives 55250 − 110500·0.5 = 0,
                    // which is the centre; X = 1 gives centre + 55250; Y = 1 gives centre.Y −
                    // 55250.
                    var pos = Match.State.WorldCircle;
                    var requestedPos = new Vector3()
                    {
                        X = pos.Center.X + (55250f - 110500f * (1 - position.X)),
                        Y = pos.Center.Y - (55250f - 110500f * (1 - position.Y)),
                        Z = 0
                    };
                    // Z was just set to 0, so this branch always runs: ground height is always
                    // looked up in Appalachia, and the warning is logged for every AI spawn.
                    if (requestedPos.Z == 0)
                    {
                        var foundHeight = worldState.WorldSim.FindHeight(requestedPos, WorldStateService.Appalachia, true);
                        requestedPos.Z = foundHeight;
                        Logging.Write(Common.LogLevel.Warn, $"NW position for {entity.EntityId.ToHex()} has no height found for pos, correcting position to {requestedPos}");
                    }
                    // The AI is moved inside the component-update callback, so the move happens
                    // together with storing the picker point.
                    entity.SetPosition(requestedPos, default, WorldStateService.Appalachia);
                });
            }
        }

        /// <summary>
        /// Uses SpawnIndexFor for every entity, so it reads the same box SetSpawn wrote. It returns
        /// Vector2.Zero when no entry exists, which looks the same as a stored point at the origin.
        /// </summary>
        public Vector2 GetSpawn(Actor entity)
        {
            var containerOffset = GetQuickPlaySpawnComponent(SpawnIndexFor(entity));
            var component = objectContainer.GetComponent<QuickPlaySpawnPickerComponent>(containerOffset);
            var position = component.SpawnPickerLocations.Where(item => item.DataId == entity.EntityId).FirstOrDefault();
            if (position != null)
                return position.Point;
            else return Vector2.Zero;
        }

        // AI actors take spawn slots after the human peers.
        private uint SpawnIndexFor(Actor entity)
        {
            if (!entity.IsAI) return entity.Session.PeerIndex;
            // The AI index is the peer count plus the AI's position in aliveAIPlayers, so it can
            // change as that list changes between calls. An AI not in the list gives IndexOf −1,
            // which in the default unchecked context wraps the sum to peer count minus one.
            return (uint)Match.State.peers.Count() + (uint)Match.State.aliveAIPlayers.IndexOf(entity);
        }

        /// <summary>
        /// Maps a spawn index to a box: 0–10 → 85, 11–21 → 86, 22–32 → 87, 33–43 → 88, 44 and above
        /// → 89. For example, index 21 gives 86 and index 33 gives 88.
        /// </summary>
        private uint GetQuickPlaySpawnComponent(uint peerIndex)
        {
            uint box = 85;
            if (peerIndex > 32)
            {
                if (peerIndex <= 43) box += 3;
                else box += 4;
            }
            else if (peerIndex < 11) { box += 0; }
            else if (peerIndex <= 21) { box += 1; }
            else box += 2;

            // Logs both the box offset (0–4) and the absolute box number at Development level on
            // every lookup.
            Logging.Write(Common.LogLevel.Development, $"GetQPSpawn Peerindex {peerIndex} should be in box {box - 85} ({box})");
            return box;
        }
    }
}
