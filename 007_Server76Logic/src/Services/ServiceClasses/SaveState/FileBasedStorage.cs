/*
 * Keeps two JSON snapshots per player on disk, one under savePath and one under savePathBabylon,
 * each stored at root/accountId/playerId.json. Every public method runs under the single
 * saveStateLockingObject, so loads, saves and deletes are serialised across all players; the
 * Unlocked helpers assume that lock is already held. Writes go through AtomicSaveFile.Write, and a
 * deletion also removes the .bak file that sits beside a snapshot. A missing file reads back as
 * null rather than as an error.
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
    /// One lock guards the whole store; C# locks are reentrant, so IOReplacePlayer can call
    /// IOSavePlayer while it already holds this lock.
    /// </summary>
    private readonly object saveStateLockingObject = new object();

    public FileBasedStorage(string savePath, string savePathBabylon)
    {
        this.savePath = savePath;
        this.savePathBabylon = savePathBabylon;
    }

    /// <summary>
    /// Either element of the returned tuple is null when its file does not exist.
    /// </summary>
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
            string log = Path.Combine(savePathBabylon, accountId.ToString(), $"{playerId}.json");

            if (File.Exists(log))
            {
                return Json.Deserialize<BabylonSaveStateActorModel>(File.ReadAllText(log));
            }

            return null;
        }
    }

    /// <summary>
    /// The caller must hold saveStateLockingObject.
    /// </summary>
    private (SaveStateActorModel?, BabylonSaveStateActorModel?) LoadPlayerUnlocked(
        uint accountId, uint playerId)
    {
        string log = Path.Combine(savePath, accountId.ToString());
        string babl = Path.Combine(savePathBabylon, accountId.ToString());
        string path = Path.Combine(log, $"{playerId}.json");
        string path2 = Path.Combine(babl, $"{playerId}.json");
        SaveStateActorModel? obj = null;
        BabylonSaveStateActorModel? obj2 = null;

        if (File.Exists(path))
        {
            obj = Json.Deserialize<SaveStateActorModel>(File.ReadAllText(path)!);
        }

        if (File.Exists(path2))
        {
            obj2 = Json.Deserialize<BabylonSaveStateActorModel>(File.ReadAllText(path2)!);
        }

        return (obj, obj2);
    }

    public void IOSavePlayer(uint accountId, uint playerId, SaveStateActorModel state,
        BabylonSaveStateActorModel nwstate = null)
    {
        lock (saveStateLockingObject)
        {
            // A null model leaves its file untouched, so one snapshot can be updated without the
            // other. CreateDirectory does nothing when the account folder already exists.
            if (state != null)
            {
                string log = Path.Combine(savePath, accountId.ToString());
                Directory.CreateDirectory(log);
                string path = Path.Combine(log, $"{playerId}.json");
                string json = Json.Serialize(state);
                AtomicSaveFile.Write(path, json, true);
            }

            if (nwstate != null)
            {
                string babl = Path.Combine(savePathBabylon, accountId.ToString());
                Directory.CreateDirectory(babl);
                string path2 = Path.Combine(babl, $"{playerId}.json");
                string json2 = Json.Serialize(nwstate);
                AtomicSaveFile.Write(path2, json2, true);
            }
        }
    }

    public void IOReplacePlayer(uint accountId, uint playerId, SaveStateActorModel state, BabylonSaveStateActorModel nwstate)
    {
        // Reboot reload path: write the fresh snapshot(s), then delete the ones not supplied. Keeps
        // the write+delete under one lock so a concurrent save can't recreate a file in between.
        lock (saveStateLockingObject)
        {
            // Example: passing state with a null nwstate writes the main snapshot and then deletes
            // any Babylon file along with its .bak.
            IOSavePlayer(accountId, playerId, state, nwstate);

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

    private List<SaveStateActorModel> LoadPlayersUnlocked(uint accountId)
    {
        string log = Path.Combine(savePath, accountId.ToString());
        List<SaveStateActorModel> list = new List<SaveStateActorModel>();

        if (Directory.Exists(log))
        {
            // Returns every .json file in the account folder, in the order Directory.GetFiles
            // lists them; files that deserialize to null are skipped.
            string[] files = Directory.GetFiles(log, "*.json");

            foreach (string file in files)
            {
                SaveStateActorModel saveStateActorModel = Json.Deserialize<SaveStateActorModel>(File.ReadAllText(file));
                if (saveStateActorModel != null)
                {
                    list.Add(saveStateActorModel);
                }
            }
        }

        return list;
    }

    public void IODeletePlayer(uint accountId, uint playerId)
    {
        lock (saveStateLockingObject)
        {
            string text = Path.Combine(savePath, accountId.ToString());
            string text2 = Path.Combine(savePathBabylon, accountId.ToString());
            string path = Path.Combine(text, $"{playerId}.json");
            string path2 = Path.Combine(text2, $"{playerId}.json");
            DeleteSnapshot(path);
            DeleteSnapshot(path2);
        }
    }

    // Remove a snapshot and its rolling .bak (see AtomicSave).
    private static void DeleteSnapshot(string path)
    {
        // The two files are checked separately, so a missing snapshot does not stop its .bak from
        // being removed.
        if (File.Exists(path))
            File.Delete(path);
        if (File.Exists(path + ".bak"))
            File.Delete(path + ".bak");
    }
}
