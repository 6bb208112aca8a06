/*
 * Stores each player's state as JSON files in two parallel directory trees, one for
 * SaveStateActorModel and one for BabylonSaveStateActorModel, laid out as root, then account id
 * folder, then playerId.json. Every public method takes the same instance lock, so loads, saves,
 * replacements and deletions on one instance never overlap; the Unlocked helpers expect the caller
 * to hold that lock already. Saves go through AtomicSaveFile.Write, and deletions also remove the
 * matching .bak file. Missing files or folders give null or an empty list rather than an error.
 */
namespace Server76.Logic.Services.ServiceClasses.SaveState;

using Server76.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Services;

public class FileBasedStorage
{
    private readonly string savePath;
    private readonly string savePathBabylon;
    /// <summary>
    /// One lock per instance; two instances over the same paths do not exclude each other.
    /// </summary>
    private readonly object saveStateLockingObject = new object();

    public FileBasedStorage(string savePath, string savePathBabylon)
    {
        this.savePath = savePath;
        this.savePathBabylon = savePathBabylon;
    }

    public (SaveStateActorModel?, BabylonSaveStateActorModel?) IOLoadPlayer(uint accountId, uint playerId)
    {
        lock (saveStateLockingObject)
        {
            return LoadPlayerUnlocked(accountId, playerId);
        }
    }

    public BabylonSaveStateActorModel? IOLoadBabylonState(uint accountId, uint playerId)
    {
        lock (saveStateLockingObject)
        {
            // Uses the same path rule as LoadPlayerUnlocked but reads only the Babylon tree.
            string saveFile = Path.Combine(savePathBabylon, accountId.ToString(), $"{playerId}.json");

            if (File.Exists(saveFile))
            {
                return Json.Deserialize<BabylonSaveStateActorModel>(File.ReadAllText(saveFile));
            }

            return null;
        }
    }

    /// <summary>
    /// Either half of the pair is null when its file is absent. The two files are read
    /// independently, so one can exist without the other.
    /// </summary>
    private (SaveStateActorModel?, BabylonSaveStateActorModel?) LoadPlayerUnlocked(
        uint accountId, uint playerId)
    {
        string accountDir = Path.Combine(savePath, accountId.ToString());
        string babylonDir = Path.Combine(savePathBabylon, accountId.ToString());
        string saveFile = Path.Combine(accountDir, $"{playerId}.json");
        string babylonSaveFile = Path.Combine(babylonDir, $"{playerId}.json");
        SaveStateActorModel? save = null;
        BabylonSaveStateActorModel? babylonSave = null;

        if (File.Exists(saveFile))
        {
            save = Json.Deserialize<SaveStateActorModel>(File.ReadAllText(saveFile)!);
        }

        if (File.Exists(babylonSaveFile))
        {
            babylonSave = Json.Deserialize<BabylonSaveStateActorModel>(File.ReadAllText(babylonSaveFile)!);
        }

        return (save, babylonSave);
    }

    /// <summary>
    /// Either state may be null, in which case its file is left untouched.
    /// </summary>
    public void IOSavePlayer(uint accountId, uint playerId, SaveStateActorModel state,
        BabylonSaveStateActorModel nwstate = null)
    {
        lock (saveStateLockingObject)
        {
            if (state != null)
            {
                string accountDir = Path.Combine(savePath, accountId.ToString());
                // CreateDirectory makes the account folder on first save and does nothing when it
                // already exists.
                Directory.CreateDirectory(accountDir);
                string saveFile = Path.Combine(accountDir, $"{playerId}.json");
                string json = Json.Serialize(state);
                AtomicSaveFile.Write(saveFile, json, true);
            }

            if (nwstate != null)
            {
                string babylonDir = Path.Combine(savePathBabylon, accountId.ToString());
                Directory.CreateDirectory(babylonDir);
                string babylonSaveFile = Path.Combine(babylonDir, $"{playerId}.json");
                string babylonJson = Json.Serialize(nwstate);
                AtomicSaveFile.Write(babylonSaveFile, babylonJson, true);
            }
        }
    }

    public void IOReplacePlayer(uint accountId, uint playerId, SaveStateActorModel state, BabylonSaveStateActorModel nwstate)
    {
        // Reboot reload path: write the fresh snapshot(s), then delete the ones not supplied. Keeps
        // the write+delete under one lock so a concurrent save can't recreate a file in between.
        lock (saveStateLockingObject)
        {
            // The lock is already held here; C# locks are re-entrant, so the nested lock inside
            // IOSavePlayer succeeds on this thread.
            IOSavePlayer(accountId, playerId, state, nwstate);

            // A null snapshot means the player has no state of that kind after the reload, so its
            // file and backup are removed.
            if (state == null)
                DeleteSnapshot(Path.Combine(savePath, accountId.ToString(), $"{playerId}.json"));
            if (nwstate == null)
                DeleteSnapshot(Path.Combine(savePathBabylon, accountId.ToString(), $"{playerId}.json"));
        }
    }

    public List<SaveStateActorModel> IOLoadPlayersFrom(uint accountId)
    {
        lock (saveStateLockingObject)
        {
            return LoadPlayersUnlocked(accountId);
        }
    }

    /// <summary>
    /// Reads every .json file in the account's main folder, whatever its name. Files that
    /// deserialise to null are skipped, and Babylon state is not loaded.
    /// </summary>
    private List<SaveStateActorModel> LoadPlayersUnlocked(uint accountId)
    {
        string accountDir = Path.Combine(savePath, accountId.ToString());
        List<SaveStateActorModel> players = new List<SaveStateActorModel>();

        if (Directory.Exists(accountDir))
        {
            string[] files = Directory.GetFiles(accountDir, "*.json");

            foreach (string file in files)
            {
                SaveStateActorModel player = Json.Deserialize<SaveStateActorModel>(File.ReadAllText(file));
                if (player != null)
                {
                    players.Add(player);
                }
            }
        }

        return players;
    }

    /// <summary>
    /// Removes both trees' files and their backups. Absent files are skipped, and the account
    /// folders remain.
    /// </summary>
    public void IODeletePlayer(uint accountId, uint playerId)
    {
        lock (saveStateLockingObject)
        {
            string accountDir = Path.Combine(savePath, accountId.ToString());
            string babylonDir = Path.Combine(savePathBabylon, accountId.ToString());
            string saveFile = Path.Combine(accountDir, $"{playerId}.json");
            string babylonSaveFile = Path.Combine(babylonDir, $"{playerId}.json");
            DeleteSnapshot(saveFile);
            DeleteSnapshot(babylonSaveFile);
        }
    }

    // Remove a snapshot and its rolling .bak (see AtomicSave).
    private static void DeleteSnapshot(string path)
    {
        // Existence is checked first, so deleting a missing snapshot is not an error.
        if (File.Exists(path))
            File.Delete(path);
        if (File.Exists(path + ".bak"))
            File.Delete(path + ".bak");
    }
}
