/*
 * Keeps an on-disk cache of game archive data (strings, audio entries with durations, curve tables
 * and a word list) in step with the ESM and BA2 files. Init reads a metadata row and compares it
 * with the enabled ESMs and the cache version. If they match and no rebuild is forced, only an
 * incremental sync runs. Otherwise it closes the database, deletes the cache files, imports every
 * archive, and writes the metadata row and one IndexedArchive row per archive. SyncArchiveIndex
 * then compares the archives on disk and in active mods with those rows by size and last-write
 * ticks, dropping stale rows and indexing new or changed archives.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using SharpBSABA2.BA2Util;
using System.Diagnostics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json.Serialization;
using Server76.Logic.ModSupport;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Services.ServiceClasses
{
    public class ESMPreparationService : ServiceBase
    {
        // Bumped whenever the cached schema changes in a way that plain
        // archive-mtime diffing cannot detect. A mismatch between this and the
        // cache's CSVMetaDataTag.CacheVersion forces a full rebuild.
        internal const int DataCacheVersion = 4;
        /// <summary>
        /// Forces the full rebuild path even when the metadata says the cache is current. Init
        /// clears it only at the end of a completed rebuild, not on its early returns.
        /// </summary>
        public static bool DoFullRebuild { get; set; }
        /// <summary>
        /// Within this class it is invoked only with false, when a required ESM file is missing.
        /// </summary>
        public static Action<bool> UICallbackESMDone { get; set; }
        /// <summary>
        /// Filled by Init with "SeventySix" and stored as LoadedESM in the metadata row.
        /// CheckIfRebuildingIsRequired compares against that stored list.
        /// </summary>
        private readonly List<string> enabledESMs = new List<string>();
        /// <summary>
        /// Holds the archive list loaded by Start; those archives are read by the rebuild steps and
        /// closed at the end of BuildBA2DataCache.
        /// </summary>
        readonly BA2Importer ba2 = new BA2Importer();

        private BA2StringHelper stringHelper;
        /// <summary>
        /// Replaced by StartHashReads during a rebuild; SaveWordList searches it for the word list
        /// file, and it is cleared once everything is saved.
        /// </summary>
        private ConcurrentDictionary<long, BA2HashXRef> ba2Hashfiles = new ConcurrentDictionary<long, BA2HashXRef>();
        /// <summary>
        /// Replaced as a whole by the audio task, which fills its own bag and assigns it when all
        /// archives are done.
        /// </summary>
        private ConcurrentBag<KeyValuePair<long, BA2HashXRef>> audioFiles = new ConcurrentBag<KeyValuePair<long, BA2HashXRef>>();
        private ConcurrentBag<KeyValuePair<long, BA2HashXRef>> curveTableFiles = new ConcurrentBag<KeyValuePair<long, BA2HashXRef>>();
        /// <summary>
        /// Filled by the curve table task and saved in bulk after both tasks finish.
        /// </summary>
        private ConcurrentBag<CurveTable> curveTables = new ConcurrentBag<CurveTable>();


        public ESMPreparationService()
        {
            Logging.Write(LogLevel.API, "Loading ESM");
        }

        public override void Init()
        {
            // Start time for the duration logged at the end of a rebuild.
            DateTime dtStarted = DateTime.Now;
            enabledESMs.Add("SeventySix");
            CheckDirectories();
            Logging.Write(LogLevel.Debug, "Using {0} as data directory", Settings.Instance.DataDirectory);
            Logging.Write(LogLevel.API, "Checking if the database needs to be rebuilt");
            var db = ServiceHost.GetService<ESMDataService>(true, false);

            // An empty list means every enabled ESM is already recorded with a matching cache
            // version. For example, LoadedESM ["SeventySix"] at version 4 gives an empty list, so
            // only the sync runs unless DoFullRebuild is set.
            if (CheckIfRebuildingIsRequired(db, enabledESMs).Count == 0 && !DoFullRebuild)
            {
                // The fast path still reconciles archives changed on disk and loads curve tables.
                SyncArchiveIndex(db);
                Logging.Write(LogLevel.API, "Nope, we're good! Signaling starting of server...");
                return;
            }

            string path = Settings.Instance.DataDirectory;
            string esmPath = Path.Combine(path, $"SeventySix.esm");
            string nwESMPath = Path.Combine(path, $"NW.esm");
            // These checks run before the database is closed, so a missing ESM leaves the existing
            // cache files untouched.
            if (!File.Exists(esmPath))
            {
                Logging.Write(LogLevel.FatalError, $"Missing SeventySix ESM");
                UICallbackESMDone?.Invoke(false);
                return;
            }

            // NW.esm is required here only in NuclearWinter mode, although CheckDirectories
            // already demands it whenever the data directory exists.
            if (Settings.Instance.ServerMode == WorldTypes.NuclearWinter && !File.Exists(nwESMPath))
            {
                Logging.Write(LogLevel.FatalError, $"Missing NW ESM");
                UICallbackESMDone?.Invoke(false);
                return;
            }

            // The database is closed first so the cache files can be deleted; a file that cannot
            // be deleted is skipped silently.
            db.Close();
            DeleteCacheDatabase();
            BuildBA2DataCache(db, path);

            // Reopens the database after the import and writes the metadata row that later runs of
            // CheckIfRebuildingIsRequired read.
            db.Init();
            db.Add(new CSVMetaDataTag()
            {
                FormID = 0,
                IsLoaded = true,
                CacheVersion = DataCacheVersion,
                LoadedESM = enabledESMs.ToList()
            });
            // Records the size and last-write ticks of every imported archive so the sync below
            // treats them as indexed. An archive whose file info cannot be read gets no row, and
            // the sync will see it as fresh and index it again.
            foreach (var arcive in ba2.GetBA2List())
            {
                try
                {
                    var info = new FileInfo(arcive.FullPath);
                    db.Add(new IndexedArchive()
                    {
                        ArchiveName = arcive.FileName,
                        FileSize = info.Length,
                        LastWriteTicks = info.LastWriteTimeUtc.Ticks
                    });
                }
                catch
                {
                }
            }
            // Indexes any archive with no row yet, such as an active mod archive, and loads the
            // curve tables.
            SyncArchiveIndex(db);
            TimeSpan time = DateTime.Now - dtStarted;
            // Seconds are turned into minutes rounded to one place: 95 seconds gives 1.6.
            Logging.Write(LogLevel.API, "Took {0} minutes to build the BA2 data cache", Math.Round(time.TotalSeconds / 60, 1));
            DoFullRebuild = false;
        }

        // A rebuild must start from empty cache files: otherwise stale rows from a
        // previous (possibly longer) ESM load mix with the new ones.
        private static void DeleteCacheDatabase()
        {
            // The -wal and -shm side files are removed with the main file so a fresh database is
            // not paired with a leftover log.
            foreach (string file in new[] { "Server76Cache.db", "Server76Cache.db-wal", "Server76Cache.db-shm" })
            {
                try
                {
                    File.Delete(Path.Combine(Settings.Instance.ServerDataPath, file));
                }
                catch
                {
                    // still locked / in use
                }
            }
        }

        private void BuildBA2DataCache(ESMDataService db, string dataPath)
        {
            // Order matters: Start loads the strings, StartHashReads builds the hash lookup, and
            // the string helper is built from the importer's strings.
            db.InitializeDatabase("Server76Cache");

            Logging.Write(LogLevel.Debug, "Loading BA2 strings from {0}..", dataPath);
            // Rows with FormID 0 are not stored.
            db.AddBulk(ba2.Start(dataPath, true).Where(item => item.FormID != 0));
            this.ba2Hashfiles = ba2.StartHashReads(this.ba2);
            this.stringHelper = new BA2StringHelper(this.ba2.GetStrings());

            // These static hooks route string lookups to this instance's helper using the "en"
            // language.
            EsmLocalization.Resolver = id => this.stringHelper.GetString(id, "en");
            ESM.ESMProcessor.TESForm.StringHelper = this.stringHelper;

            // Must run after StartHashReads, since it looks up the word list file in ba2Hashfiles.
            this.SaveWordList(dataPath, db);

            // wait for the running tasks to complete
            Logging.Write(LogLevel.API, "Waiting on async tasks to complete..");
            // ToArray enumerates the iterator, which starts both tasks, so the audio and curve
            // table passes run at the same time before the wait.
            Task.WaitAll(this.StartExtraTasks().ToArray());

            // all curve table Id/FormID are 0
            Logging.Write(LogLevel.API, "Saving Curve tables");
            db.AddBulk(this.curveTables);

            Logging.Write(LogLevel.API, "Saving Curve Table Files");
            db.AddBulk(this.curveTableFiles.Select(item => item.Value));

            Logging.Write(LogLevel.API, "Saving Audio Info");
            db.AddBulk(this.audioFiles.Select(item => item.Value));
            // The collections are cleared only after their rows are written, freeing memory before
            // the forced collection below.
            this.audioFiles.Clear();

            this.ba2Hashfiles.Clear();
            this.curveTables = null;
            this.curveTableFiles.Clear();
            this.ba2.ReleaseStrings();

            // Archives are closed only after both tasks have finished reading entry data from
            // them.
            foreach (SharpBSABA2.Archive ba2Archive in ba2.GetBA2List())
            {
                ba2Archive.Close();
            }

            GC.Collect();
        }

        /// <summary>
        /// Lazy iterator: each task starts only when the caller enumerates it.
        /// </summary>
        private IEnumerable<Task> StartExtraTasks()
        {
            yield return SafeTask.Start(() =>
            {
                Logging.Write(LogLevel.API, "Processing audio durations...(~5 mins)");
                // Archives are processed on several threads, so rows go into a thread-safe bag.
                var rows = new ConcurrentBag<KeyValuePair<long, BA2HashXRef>>();
                Parallel.ForEach(this.ba2.GetBA2List(), (archive) =>
                {
                    foreach (var file in archive.Files)
                    {
                        // Entries without a name are skipped.
                        if (file.FileName == null) continue;
                        if (file.FileName.EndsWith(".fuz", StringComparison.OrdinalIgnoreCase) ||
                            file.FileName.EndsWith(".xwm", StringComparison.OrdinalIgnoreCase))
                        {
                            var hashFile = new BA2HashXRef(file, archive);
                            // The audio file name is stored lower-cased, while curve table
                            // references keep the original case.
                            hashFile.Filename = hashFile.Filename.ToLower();
                            // Reads the entry and stores the computed duration on the hash
                            // reference.
                            ESMHelper.CalculateAudioDuration(file, hashFile);
                            // Keyed by the entry's name hash, but only the values are saved.
                            rows.Add(new KeyValuePair<long, BA2HashXRef>(file.nameHash, hashFile));
                        }
                    }
                });

                this.audioFiles = rows;
            });

            // curve tables are plain JSON in the BA2s - read and parse them alongside the audio pass
            yield return SafeTask.Start(() =>
            {
                Logging.Write(LogLevel.API, "Loading curve tables from BA2..");
                // Walks archives one after another on a single task, while the audio pass runs in
                // parallel over the same archives.
                foreach (var archive in this.ba2.GetBA2List())
                {
                    foreach (var file in archive.Files)
                    {
                        var curveTable = ReadCurveTable(file, archive.FileName);
                        if (curveTable != null)
                        {
                            this.curveTables.Add(curveTable);
                            this.curveTableFiles.Add(new KeyValuePair<long, BA2HashXRef>(file.nameHash, new BA2HashXRef(file, archive)));
                        }
                    }
                }
            });
        }

        private static void CheckDirectories()
        {
            // Data directory choice: a server with a game directory uses GameDirectory/Data, a
            // server without one uses ServerDataPath, and a client always uses GameDirectory/Data.
            if (Settings.Instance.IsServer && !string.IsNullOrEmpty(Settings.Instance.GameDirectory))
            {
                Settings.Instance.DataDirectory = Path.Combine(Settings.Instance.GameDirectory, "Data");
            }
            else if (Settings.Instance.IsServer)
            {
                Settings.Instance.DataDirectory = Settings.Instance.ServerDataPath;
            }
            else
                Settings.Instance.DataDirectory = Path.Combine(Settings.Instance.GameDirectory, "Data");

            // Resolves the path case-insensitively so a differently cased folder on disk is still
            // found.
            Settings.Instance.DataDirectory = PathHelper.ResolveCaseInsensitive(Settings.Instance.DataDirectory);

            // Validation runs only when the directory exists; a missing directory passes here, and
            // Init's File.Exists check on SeventySix.esm handles it. NW.esm and the localization
            // BA2 are required in every mode.
            if (Directory.Exists(Settings.Instance.DataDirectory))
            {
                bool valid =
                    PathHelper.FileExistsCaseInsensitive(Path.Combine(Settings.Instance.DataDirectory, "SeventySix.esm")) &&
                    PathHelper.FileExistsCaseInsensitive(Path.Combine(Settings.Instance.DataDirectory, "NW.esm")) &&
                    PathHelper.FileExistsCaseInsensitive(Path.Combine(Settings.Instance.DataDirectory, "SeventySix - Localization.ba2"));
                if (!valid)
                    throw new Exception($"ESM and BA2 files were not found in {Settings.Instance.DataDirectory}.");
            }
        }

        /// <summary>
        /// Returns the enabled ESMs that still have to be loaded; an empty list means the cache can
        /// be used as is.
        /// </summary>
        private List<string> CheckIfRebuildingIsRequired(ESMDataService db, List<string> enabledESMs)
        {
            CSVMetaDataTag metadata = null;
            // A failed read, such as a missing table, is handled like a missing metadata row, so
            // everything is rebuilt.
            try
            {
                metadata = db.GetAll<CSVMetaDataTag>().FirstOrDefault();
            }
            catch { }

            if (metadata == null)
                return enabledESMs;

            // A cache written by an older build has a different schema that the
            // archive-mtime diff (SyncArchiveIndex) cannot upgrade, so a full
            // rebuild is the only safe move.
            if (metadata.CacheVersion != DataCacheVersion)
            {
                Logging.Write(LogLevel.API, "Data cache version {0} != required {1} - full rebuild.", metadata.CacheVersion, DataCacheVersion);
                return enabledESMs;
            }

            // Only ESMs not listed in LoadedESM remain: enabled ["SeventySix"] against loaded
            // ["SeventySix"] gives an empty list.
            return enabledESMs.Except(metadata.LoadedESM).ToList();
        }

        // Incrementally keeps the archive index in sync with the BA2s on disk: archives
        // that were added or updated (verified by file size + last write time) are
        // re-imported, archives that disappeared get their cached rows removed.
        private void SyncArchiveIndex(ESMDataService db)
        {
            // Starts empty so LoadCurveTables still gets a set if collecting archives throws.
            var curveTableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var current = CollectCurrentArchives(out curveTableNames);
                List<IndexedArchive> indexed;
                try
                {
                    indexed = db.GetAll<IndexedArchive>().ToList();
                }
                catch
                {
                    indexed = new List<IndexedArchive>(); // pre-index database - index everything
                }

                // Stale names are removed before fresh paths are indexed, so a changed archive
                // loses its old rows before the new ones are added.
                var (stale, fresh) = DiffArchives(current, indexed);

                foreach (string name in stale)
                    RemoveArchiveFromIndex(db, name);

                foreach (string path in fresh)
                    IndexArchive(db, path);
            }
            catch (Exception e)
            {
                // Any failure ends the sync where it stands; curve tables are still loaded
                // afterwards.
                Logging.Write(LogLevel.FatalError, "Archive index sync failed: {0}", e);
            }

            // Receives the names of archives supplied by active mods.
            db.LoadCurveTables(curveTableNames);
        }

        // Pure: splits the current archive set against what is indexed.
        // stale = gone or changed (must be dropped), fresh = new or changed (must be indexed).
        internal static (List<string> stale, List<string> fresh) DiffArchives(
            Dictionary<string, (string path, long size, long lastWriteTicks)> current,
            List<IndexedArchive> indexed)
        {
            // Lookup in current is case-insensitive through its comparer. Stale holds archive
            // names, while fresh holds full paths.
            var stale = indexed.Where(i => !current.ContainsKey(i.ArchiveName)).Select(i => i.ArchiveName).ToList();
            var fresh = new List<string>();
            var indexedByName = new Dictionary<string, IndexedArchive>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in indexed)
                indexedByName[i.ArchiveName] = i;

            // Example: current A.ba2 has size 10 and ticks 5, and its row has size 10 and ticks 7.
            // A is added to stale and its path to fresh. If two rows share a name, the last one
            // wins in indexedByName.
            foreach (var (name, entry) in current)
            {
                if (!indexedByName.TryGetValue(name, out var idx))
                {
                    fresh.Add(entry.path); // new archive
                    continue;
                }

                if (idx.FileSize != entry.size || idx.LastWriteTicks != entry.lastWriteTicks)
                {
                    stale.Add(name); // changed archive - drop the old rows first
                    fresh.Add(entry.path);
                }
            }

            return (stale, fresh);
        }

        // For mod archives shadowing a base archive, the .s76bak backup is the pristine original.
        private static Dictionary<string, (string path, long size, long lastWriteTicks)> CollectCurrentArchives(out HashSet<string> modArchives)
        {
            // Keys are bare file names, compared case-insensitively.
            var result = new Dictionary<string, (string path, long size, long lastWriteTicks)>(StringComparer.OrdinalIgnoreCase);
            var mgr = new ModManager();
            mgr.Init(Path.Combine(Settings.Instance.ServerDataPath, "Mods"), null);
            var modArchivePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var disabledModArchives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in mgr.GetAllMods())
            {
                // A mod with null SyncedFiles is treated as having none.
                foreach (var synced in mod.SyncedFiles ?? new List<ModSyncFileEntry>())
                {
                    if (synced.FileName == null || !synced.FileName.EndsWith(".ba2", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The key is the bare file name, while the mod path keeps the synced entry's
                    // relative path below the mod folder.
                    string fileName = Path.GetFileName(synced.FileName);
                    // inactive mods must never leak their files into the server index
                    if (mod.Enabled && mod.ModeActive)
                        modArchivePaths[fileName] = Path.Combine(Settings.Instance.ServerDataPath, "Mods", mod.ModName, synced.FileName);
                    else
                        disabledModArchives.Add(fileName);
                }
            }

            // an archive also provided by an active mod is not treated as disabled
            disabledModArchives.ExceptWith(modArchivePaths.Keys);

            // Reports the bare names of archives supplied by active mods.
            modArchives = new HashSet<string>(modArchivePaths.Keys, StringComparer.OrdinalIgnoreCase);

            var dataDir = Settings.Instance.DataDirectory;
            if (!string.IsNullOrEmpty(dataDir) && Directory.Exists(dataDir))
            {
                // Only .ba2 files directly inside the data directory are considered.
                foreach (string path in Directory.EnumerateFiles(dataDir).Where(f => f.EndsWith(".ba2", StringComparison.OrdinalIgnoreCase)))
                {
                    string name = Path.GetFileName(path);
                    // skip archives shadowed by a mod (unless the ESM copy is the pristine backup)
                    if (disabledModArchives.Contains(name) && !File.Exists(path + ".s76bak"))
                        continue;
                    var info = new FileInfo(path);
                    result[name] = (path, info.Length, info.LastWriteTimeUtc.Ticks);
                }
            }

            // mod archives only fill in names not already found in the data directory
            foreach (var (name, path) in modArchivePaths)
            {
                if (result.ContainsKey(name))
                    continue;
                // A missing mod file is left out, so an existing row for that name becomes stale
                // and is removed.
                if (!File.Exists(path))
                    continue;
                var info = new FileInfo(path);
                result[name] = (path, info.Length, info.LastWriteTimeUtc.Ticks);
            }

            return result;
        }

        // Drops every cached row of one archive before it is re-indexed or removed.
        private static void RemoveArchiveFromIndex(ESMDataService db, string archiveName)
        {
            Logging.Write(LogLevel.API, "Archive index: removing cached entries of '{0}'.", archiveName);
            // Every table is cleared by exact ArchiveName, and the index row goes last.
            db.DeleteWhere<BA2String>(x => x.ArchiveName == archiveName);
            db.DeleteWhere<BA2HashXRef>(x => x.ArchiveName == archiveName);
            db.DeleteWhere<CurveTable>(x => x.ArchiveName == archiveName);
            db.DeleteWhere<IndexedArchive>(x => x.ArchiveName == archiveName);
        }

        // Imports the strings, audio entries and curve tables of a single archive and records it.
        internal static void IndexArchive(ESMDataService db, string path)
        {
            // The bare file name matches the keys built in CollectCurrentArchives and the names
            // removed by RemoveArchiveFromIndex.
            string archiveName = Path.GetFileName(path);
            Logging.Write(LogLevel.API, "Archive index: indexing '{0}'..", archiveName);

            SharpBSABA2.Archive archive;
            try
            {
                // If the archive cannot be opened, no IndexedArchive row is written, so the next
                // sync tries it again.
                archive = new BA2(path);
            }
            catch (Exception e)
            {
                Logging.Write(LogLevel.FatalError, "Archive index: cannot open '{0}': {1}", archiveName, e.Message);
                return;
            }

            // The reader is disposed when the method returns, after all entries have been read.
            using var reader = archive.BinaryReader;

            // FormID 0 entries carry no data and were never loaded (see Start()), so are dropped here too
            var strings = Server76.Logic.ESM.BA2Importer.ReadArchiveStrings(archive)
                .Where(s => s.FormID != 0)
                .ToList();
            // Empty lists are not passed to AddBulk.
            if (strings.Count > 0)
                db.AddBulk(strings);

            var audio = new List<BA2HashXRef>();
            var curves = new List<CurveTable>();
            var curveFiles = new List<BA2HashXRef>();
            foreach (var file in archive.Files)
            {
                if (file.FileName == null)
                    continue;

                // Audio entries skip the curve table check through continue.
                if (file.FileName.EndsWith(".fuz", StringComparison.OrdinalIgnoreCase) ||
                    file.FileName.EndsWith(".xwm", StringComparison.OrdinalIgnoreCase))
                {
                    var hashFile = new BA2HashXRef(file, archive);
                    hashFile.Filename = hashFile.Filename.ToLower();
                    ESMHelper.CalculateAudioDuration(file, hashFile);
                    audio.Add(hashFile);
                    continue;
                }

                var curveTable = ReadCurveTable(file, archiveName);
                if (curveTable != null)
                {
                    curves.Add(curveTable);
                    curveFiles.Add(new BA2HashXRef(file, archive));
                }
            }

            if (audio.Count > 0)
                db.AddBulk(audio);
            if (curves.Count > 0)
                db.AddBulk(curves);
            if (curveFiles.Count > 0)
                db.AddBulk(curveFiles);

            // The recorded size and ticks are what DiffArchives compares on the next sync.
            var info = new FileInfo(path);
            db.Add(new IndexedArchive()
            {
                ArchiveName = archiveName,
                FileSize = info.Length,
                LastWriteTicks = info.LastWriteTimeUtc.Ticks
            });

            Logging.Write(LogLevel.API, "Archive index: '{0}' indexed ({1} strings, {2} audio, {3} curves).",
                archiveName, strings.Count, audio.Count, curves.Count);
        }

        // Parses a curve table JSON asset, or returns null when the file is not one.
        private static CurveTable ReadCurveTable(SharpBSABA2.ArchiveEntry file, string archiveName)
        {
            // Paths that are not curve assets return null without opening a data stream.
            if (!CurveTable.IsCurveAsset(file.FullPath))
                return null;

            try
            {
                using var sr = new StreamReader(file.GetDataStream());
                var curveTable = Json.Deserialize<CurveTable>(sr.ReadToEnd());
                var curves = curveTable?.curve;
                // A table is rejected when it is missing, has no points, or contains a null point.
                if (curves == null || curves.Count <= 0 || curveTable.curve.Any(point => point == null))
                    return null;

                // Id and FormID are zeroed, and the archive name is stored so
                // RemoveArchiveFromIndex can find the row later.
                curveTable.Id = 0;
                curveTable.FormID = 0;
                curveTable.Filename = file.FileName;
                curveTable.AssetPath = CurveTable.NormalizeAssetPath(file.FullPath);
                curveTable.ArchiveName = archiveName;
                return curveTable;
            }
            catch (Exception e)
            {
                // A read or parse error is logged and handled like a non-curve file.
                Logging.Write(LogLevel.FatalError, "Archive index: error reading curve {0} from {1}: {2}", file.FullPath, archiveName, e.Message);
                return null;
            }
        }

        public void SaveWordList(string path, ESMDataService db)
        {
            Logging.Write(LogLevel.API, "Loading terminal game words list from BA2");
            var filename = "falloutdict.txt";
            // When no entry matches, FirstOrDefault gives a default pair whose Value is null,
            // which takes the else branch.
            var result = this.ba2Hashfiles.FirstOrDefault(item => item.Value.Filename.Equals(filename, StringComparison.OrdinalIgnoreCase)).Value;

            if (result != null)
            {
                var file = ba2.GetFileInfo(result, ba2);

                // The file is decoded as UTF-8 and split on the space character only; each piece,
                // including empty ones from repeated spaces, becomes one DictionaryModel row.
                var splitWords = Encoding.UTF8.GetString(file.GetDataStream().ToArray()).Split(" ").ToList();
                db.AddBulk(splitWords.Select(item => new DictionaryModel() {Word = item}));
            }
            else
            {
                Logging.Write(LogLevel.API, "Cannot locate archive, failed to load falloutdict.txt.");
            }
        }

        /// <summary>
        /// Adds nothing beyond the base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
