using Server76.Common;
using Server76.Common.Storage;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.MultiNode;
using Server76.Logic.World.Classes;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses.SaveState;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;

namespace Server76.Logic.Services.ServiceClasses
{
    /// <summary>
    /// This service deals strictly with the storage and retrieval of FO76 character save files.
    /// A save file is stored under the path specified by the ServerDataPath config option.
    /// </summary>
    public class SaveStateService : ServiceBase
    {
        /// <summary>
        /// The storage path of save state files
        /// </summary>
        string savePath;

        /// <summary>
        /// The storage path of save state' babylon (Nuclear Winter) extentions
        /// </summary>
        string savePathBabylon;

        /// <summary>
        /// Handles the reading/writing of character save files from persistent data storage.
        /// </summary>
        FileBasedStorage storage;

        /// <summary>
        /// Returns a new instance of the SaveStateService.
        /// </summary>
        public SaveStateService() { }

        /// <summary>
        /// Reads an account character's Adventure and Nuclear Winter saves.
        /// </summary>
        public (string Adventure, string NuclearWinter) ExportPlayer(uint accountId, uint playerId)
        {
            // Either save may be missing. A missing save comes back as null rather than being
            // serialized.
            var (state, nw) = storage.IOLoadPlayer(accountId, playerId);
            return (state == null ? null : Json.Serialize(state), nw == null ? null : Json.Serialize(nw));
        }

        /// <summary>
        /// The null-conditional call makes this return null instead of throwing when Init has not
        /// run yet.
        /// </summary>
        public BabylonSaveStateActorModel LoadBabylonState(uint accountId, uint playerId) => storage?.IOLoadBabylonState(accountId, playerId);

        public void ImportPlayer(uint accountId, uint playerId, string adventureJson, string nuclearWinterJson)
        {
            // The throw sits inside the deserialize branch only. A null string means "no Adventure
            // save", but JSON that deserializes to null is rejected.
            SaveStateActorModel state = adventureJson == null ? null : Json.Deserialize<SaveStateActorModel>(adventureJson) ?? throw new InvalidDataException("Malformed transferred Adventure save.");
            BabylonSaveStateActorModel nw = nuclearWinterJson == null ? null : Json.Deserialize<BabylonSaveStateActorModel>(nuclearWinterJson) ?? throw new InvalidDataException("Malformed transferred Nuclear Winter save.");
            // Both ids must match the target character. Every check runs before storage is
            // touched, so a rejected import writes nothing.
            if (state != null && (state.AccountId != accountId || state.PlayerId != playerId))
                throw new InvalidDataException("Transferred save belongs to another character.");
            if (nw != null && (nw.AccountId != accountId || nw.PlayerId != playerId))
                throw new InvalidDataException("Transferred Nuclear Winter save belongs to another character.");
            storage.IOReplacePlayer(accountId, playerId, state, nw);
        }

        /// <summary>
        /// Unlike ImportPlayer, the target ids come from the Adventure save itself. That save is
        /// required and must have non-zero ids. The Nuclear Winter save is optional but must carry
        /// the same ids.
        /// </summary>
        public void InstallImportedPlayer(SaveStateActorModel state, BabylonSaveStateActorModel nw)
        {
            if (state == null || state.AccountId == 0 || state.PlayerId == 0)
                throw new InvalidDataException("Imported character has no Adventure save.");
            if (nw != null && (nw.AccountId != state.AccountId || nw.PlayerId != state.PlayerId))
                throw new InvalidDataException("Imported Nuclear Winter save belongs to another character.");
            storage.IOReplacePlayer(state.AccountId, state.PlayerId, state, nw);
        }

        /// <summary>
        /// Initializes the SaveStateService and assigns JSON converters used to serialize/deserialize save states.
        /// </summary>
        public override void Init()
        {
            // Adventure saves live under ServerDataPath/World/Players and Nuclear Winter saves
            // under ServerDataPath/World/NWPlayers.
            savePath = Path.Combine(Settings.Instance.ServerDataPath, "World", "Players");
            savePathBabylon = Path.Combine(Settings.Instance.ServerDataPath, "World", "NWPlayers");

            // If no folders exist for the save states then create them
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // If no folders exist for the save states' babylon (Nuclear Winter) extentions then create them
            if (!Directory.Exists(savePathBabylon))
            {
                Directory.CreateDirectory(savePathBabylon);
            }

            // Storage is created only after both folders exist.
            this.storage = new FileBasedStorage(savePath, savePathBabylon);

            // Save (de)serialization through Json, including ExportPlayer and ImportPlayer, should
            // happen only after Init has registered these converters.
            Json.AddConverter(new JsonConverter[] { new ExtraDataBaseConverter(), new BaseSpecifiedConcreteClassConverter() });
        }

        /// <summary>
        /// Saves a character save state to persistent data storage.
        /// </summary>
        /// <param name="session">The player's game service session.</param>
        public void SavePlayer(NetworkHandling.AccountSession session)
        {
            // A missing session, actor, player session or account info is skipped silently.
            // Nothing is written for an incomplete character.
            Actor actorData = session?.ActiveActor;
            if (actorData == null || session.PlayerSession == null || session.AccountInfo == null)
                return; // do not save an incomplete character

            // the character is not in chargen if it has already spawned in appalachia
            if (actorData.LocationId == WorldStateService.Appalachia)
            {
                // Once the actor is seen in Appalachia, the chargen flag is cleared on the actor
                // itself, not just for this save.
                actorData.IsInCharGen = false;
            }

            // character is in chargen, do not bother saving the state
            if (actorData.IsInCharGen)
                return;

            // save the state
            SaveStateActorModel state = actorData.GetSaveState();
            // This may be null, in which case TryPrepare receives a null exterior position.
            var privateCore = actorData.GetComponent<PlayerPrivateCoreSnapshotComponent>();

            // SanityCheck runs first, so TryPrepare never sees a null state. IsInCharGen is always
            // false here, because chargen characters returned above.
            if (!SanityCheck(state) || !AdventureSavePolicy.TryPrepare(state, actorData.IsInCharGen, privateCore?.ExteriorPosition))
            {
                Logging.Write(LogLevel.Information, "Skipped unsafe/incomplete save for player {0}", session.PlayerSession.Id);
                return;
            }

            // Spawn-marker snapping applies only to a state that passed both checks.
            if (Settings.Instance.SaveAtNearestSpawnMarker)
            {
                var world = ServiceHost.GetService<WorldStateService>();
                AdventureSavePolicy.UseNearestSpawn(state, world.FastTravelManager.GetSaveSpawnMarkers());
            }

            // The local disk write comes before queueing the save for the secondary node.
            storage.IOSavePlayer(session.AccountInfo.Id, session.PlayerSession.Id, state);
            if (Settings.Instance.SecondaryNode != null)
                ServiceHost.GetService<NodeSessionService>().QueueSave(session);
            // The actor's live location and the saved resume location are logged separately,
            // because the save policy may have changed the saved one.
            Logging.Write(LogLevel.Information, "Saved player {0} (ID {1}); active location {2:X8}, resume {3:X8}",
                session.PlayerSession.Name, session.PlayerSession.Id, actorData.LocationId, state.LocationId);
        }

        /// <summary>
        /// Unlike SavePlayer, nothing here is null-checked. The session must have an active actor,
        /// a player session and account info. Overseer values are saved before the Nuclear Winter
        /// state is built from the actor.
        /// </summary>
        public void SaveBabylonState(NetworkHandling.AccountSession session)
        {
            World.Babylon.OverseerProgression.SaveActorValues(session);
            BabylonSaveStateActorModel state = session.ActiveActor.GetBabylonSaveState();

            // Null is passed in the Adventure slot.
            storage.IOSavePlayer(session.AccountInfo.Id, session.PlayerSession.Id, null, state);
            if (Settings.Instance.SecondaryNode != null)
                ServiceHost.GetService<NodeSessionService>().QueueSave(session);
        }

        /// <summary>
        /// Deletes a character save from persistent data storage.
        /// </summary>
        /// <param name="accountId">The account id of the player.</param>
        /// <param name="characterId">The character id of the player (to be deleted).</param>
        public void DeletePlayer(uint accountId, uint characterId)
        {
            // The local-mutation scope is held until the method returns, so it covers the whole
            // delete.
            using var local = SessionOwnership.EnterLocalMutation(accountId);
            storage.IODeletePlayer(accountId, characterId);
        }
        internal void DeleteTransferredPlayer(SessionTransfer transfer) => storage.IODeletePlayer(transfer.Payload.Account.Id, transfer.Payload.PlayerId);

        public void SavePlayerObject(SaveStateActorModel state)
        {
            // No sanity check or save policy is applied here, unlike SavePlayer. The state is
            // stored as given.
            using var local = SessionOwnership.EnterLocalMutation(state.AccountId);
            storage.IOSavePlayer(state.AccountId, state.PlayerId, state);
        }

        /// <summary>
        /// Loads a character save from persistent data storage and applies it to the actor.
        /// </summary>
        /// <param name="session">The player's game service session.</param>
        /// <param name="actorData">The player's actor.</param>
        /// <returns>True if a save state was found and applied, false otherwise.</returns>
        public bool LoadPlayer(NetworkHandling.AccountSession session, Actor actorData, bool babylon = false)
        {
            // The session must carry account info and a player session.
            Logging.Write(LogLevel.Verbose, "Loading player state for account {0}, player id {1}", session.AccountInfo.Id, session.PlayerSession.Id);

            var (state, nwState) = storage.IOLoadPlayer(session.AccountInfo.Id, session.PlayerSession.Id);
            // A missing Adventure save fails the load on normal worlds. On Nuclear Winter worlds a
            // default state is built instead, and the session is marked complete.
            if (state == null)
            {
                if (!babylon)
                {
                    return false;
                }

                // On a Nuclear Winter world a character without any save state gets a default one.
                Logging.Write(LogLevel.Information, "No save state for account {0}, player {1} on a Nuclear Winter world - creating default character", session.AccountInfo.Id, session.PlayerSession.Id);
                state = CreateDefaultState(session, actorData);
                session.PlayerSession.IsComplete = true;
            }

            // Runs on both loaded and default states, before the state reaches the actor.
            Sanitize(state);

            // apply the save state to the actor
            actorData.ApplyState(session, state);

            // The Nuclear Winter save is ignored on normal worlds. On Nuclear Winter worlds a
            // missing one becomes an empty model with null perk cards.
            if (babylon)
            {
                if (nwState == null)
                {
                    Logging.Write(LogLevel.Information, "Player {0} has no Babylon (Nuclear Winter) save state - applying the default NW loadout and starting perk cards.", TypeHelpers.ToHex(session.ActiveActor.EntityId));
                    nwState = new BabylonSaveStateActorModel { BabylonPerkCardsInventory = null };
                }

                actorData.ApplyBabylonState(session, nwState);
            }
            return true;
        }

        /// <summary>
        /// Creates a default save state for a character that has none.
        /// </summary>
        /// <param name="session">The player's game service session.</param>
        /// <param name="actorData">The player's actor.</param>
        /// <returns>The new save state.</returns>
        private static SaveStateActorModel CreateDefaultState(NetworkHandling.AccountSession session, Actor actorData)
        {
            // Defaults are 150 health, zero position and rotation, and a normalized level.
            // Negative overseer rank and XP are clamped to 0.
            var world = ServiceHost.GetService<WorldStateService>();
            return new SaveStateActorModel
            {
                AccountId = session.AccountInfo.Id,
                PlayerId = session.PlayerSession.Id,
                Name = string.IsNullOrWhiteSpace(session.PlayerSession.Name) ? session.AccountInfo.DisplayName : session.PlayerSession.Name,
                Level = Actor.NormalizePlayerLevel(session.PlayerSession.Level),
                OverseerRank = Math.Max(0, session.PlayerSession.OverseerRank),
                BaseHealth = 150f,
                Health = 150f,
                XP = Math.Max(0, session.PlayerSession.ExperiencePoints),
                Position = new float[3],
                Rotation = new float[3],
                Currencies = world.Inventories.GetCurrencies(actorData.EntityId, true)
            };
        }

        /// <summary>
        /// Sanitizes the specified state and applies a random world position if the
        /// position is invalid.
        /// </summary>
        /// <param name="state">The state to sanitize.</param>
        private static void Sanitize(SaveStateActorModel state)
        {
            // check that the player is not located outside the boundaries of the map, because it can happen
            var (cellLocation, _) = CellSpaceHelper.ToCellSpace(state.Position.ToVector3());
            
            // The valid cell range is -65 to 65 inclusive on both axes. A cell X of 66 relocates
            // the player and also resets LocationId to Appalachia.
            if (cellLocation.X < -65 || cellLocation.X > 65 || cellLocation.Y < -65 || cellLocation.Y > 65)
            {
                var (pos, rot, _) = ServiceHost.GetService<WorldStateService>().DataService.GetRandomLocation(); // get a random map marker to put the player

                Logging.Write(LogLevel.Verbose, "Player state position was invalid - moving player to random map marker.");
                state.LocationId = WorldStateService.Appalachia;
                state.Position = pos.ToFloat();
                state.Rotation = rot.ToFloat();
            }

            // Clamp out-of-range health/max-health rather than rejecting the character.
            if (state.BaseHealth < 0f)
                state.BaseHealth = 100f;
            // Order matters: BaseHealth is fixed first. For example, BaseHealth -5 and Health -1
            // become 100 and 100.
            if (state.Health < 0f)
                state.Health = state.BaseHealth;
        }

        /// <summary>
        /// Performs a sanity check on a state for safety.
        /// </summary>
        /// <param name="state">The state to perform the check on.</param>
        /// <returns>True (passed) or False (failed).</returns>
        private bool SanityCheck(SaveStateActorModel state)
        {
            // Health must be above 0 and LocationId non-zero. Inventory needs at least two
            // entries, so one item fails.
            return state != null && state.Health > 0f && state.LocationId != 0 && state.Inventory.Count > 1;
        }

        /// <summary>
        /// Returns a list of playersessions stored on disk.
        /// </summary>
        /// <param name="accountId">The account id (login) to return the player list for.</param>
        /// <returns>A list of associated player sessions.</returns>
        public (PlayerSession, object[]) GetPlayerList(uint accountId)
        {
            // An account with no saves yields (null, empty array). The metadata comes from the
            // first save only, and list order follows storage.
            var saves = storage.IOLoadPlayersFrom(accountId);
            var playerList = new List<object>();
            PlayerSession meta = null;
            foreach (var state in saves)
            {
                var (sessionInfo, civObj) = ReadPlayerState(state);

                playerList.Add(civObj);

                if (meta == null)
                {
                    meta = sessionInfo;
                }
            }

            // if no meta data was found, then there are no players to load
            return (meta, playerList.ToArray());
        }

        public List<SaveStateActorModel> GetPlayerSaves(uint accountId)
        {
            return storage.IOLoadPlayersFrom(accountId);
        }

        /// <summary>
        /// Returns the player session associated with the player id and account id.
        /// </summary>
        /// <param name="accountId">The account id (login) of the player character.</param>
        /// <param name="characterId">The player character id.</param>
        /// <returns>(PlayerSession, object) - The psession and player JSON blob data.</returns>
        public (PlayerSession, object) GetPlayer(uint accountId, uint characterId)
        {
            // The Nuclear Winter save is discarded. A missing Adventure save yields (null, null).
            var (state, _) = storage.IOLoadPlayer(accountId, characterId);
            Logging.Write(LogLevel.Verbose, "Loading player {0}/{1}", accountId, characterId);

            if (state == null)
            {
                Logging.Write(LogLevel.Information, "GetPlayer: no save state on disk for {0}/{1} (character may be freshly created)", accountId, characterId);
                return (null, null);
            }

            // Created and Updated are both the current time, not stored values. Id comes from the
            // characterId argument.
            var meta = new PlayerSession
            {
                Name = state.Name,
                Created = DateTimeOffset.Now.ToUnixTimeSeconds(),
                ExperiencePoints = Math.Max(0, state.XP),
                IsComplete = true,
                Level = Actor.NormalizePlayerLevel(state.Level),
                OverseerRank = World.Babylon.OverseerProgression.Get(state.AccountId, state.PlayerId).Rank,
                OverseerExperience = (int)World.Babylon.OverseerProgression.Get(state.AccountId, state.PlayerId).Experience,
                OverseerUnopenedPacks = World.Babylon.OverseerProgression.Get(state.AccountId, state.PlayerId).UnopenedPacks,
                OverseerProgressionVersion = 1,
                Region = 1,
                Updated = DateTimeOffset.Now.ToUnixTimeSeconds(),
                Id = characterId
            };

            // These property names are the keys of the character entry in the list.
            var civObj = new
            {
                name = meta.Name,
                created = meta.Created,
                updated = meta.Updated,
                region = meta.Region,
                overseer_rank = meta.OverseerRank,
                level = meta.Level,
                is_complete = meta.IsComplete,
                id = meta.Id
            };
 
            return (meta, civObj);
        }

        /// <summary>
        /// Returns the player session associated with the player id and account id.
        /// </summary>
        /// <param name="state">The player state</param>
        /// <returns>(PlayerSession, object) - The psession and player JSON blob data.</returns>
        private static (PlayerSession, object) ReadPlayerState(SaveStateActorModel state)
        {
            // Same shape as GetPlayer, but Id is taken from state.PlayerId.
            var meta = new PlayerSession
            {
                Name = state.Name,
                Created = DateTimeOffset.Now.ToUnixTimeSeconds(),
                ExperiencePoints = Math.Max(0, state.XP),
                IsComplete = true,
                Level = Actor.NormalizePlayerLevel(state.Level),
                OverseerRank = World.Babylon.OverseerProgression.Get(state.AccountId, state.PlayerId).Rank,
                OverseerExperience = (int)World.Babylon.OverseerProgression.Get(state.AccountId, state.PlayerId).Experience,
                OverseerUnopenedPacks = World.Babylon.OverseerProgression.Get(state.AccountId, state.PlayerId).UnopenedPacks,
                OverseerProgressionVersion = 1,
                Region = 1,
                Updated = DateTimeOffset.Now.ToUnixTimeSeconds(),
                Id = state.PlayerId
            };

            var civObj = new
            {
                name = meta.Name,
                created = meta.Created,
                updated = meta.Updated,
                region = meta.Region,
                overseer_rank = meta.OverseerRank,
                level = meta.Level,
                is_complete = meta.IsComplete,
                id = meta.Id
            };

            return (meta, civObj);
        }

        /// <summary>
        /// Returns a player save state from storage.
        /// </summary>
        /// <param name="accountId">The account id of the character.</param>
        /// <param name="playerId">The character id of the character.</param>
        /// <returns>Returns a player save state if found.</returns>
        public SaveStateActorModel LoadPlayerObject(uint accountId, uint playerId)
        {
            // The Nuclear Winter save is discarded.
            var (state, _) = storage.IOLoadPlayer(accountId, playerId);
            return state;
        }
    }
}
