/*
 * Keeps player data in a local SQLite file and exposes generic read and write wrappers over it.
 * Init opens the file and creates the listed tables. It then adds any missing overseer columns
 * and, only when the file is new, copies rows from the legacy database file. Finally it resets
 * overseer fields on players still at progression version 0. A failed initialization is logged and
 * leaves Loaded false. Every wrapper dereferences the store, so calls made while it is closed
 * throw.
 */
using System.Linq.Expressions;
using System.Reflection;
using Server76.Common.Storage;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;

namespace Server76.Logic.Services.ServiceClasses;

public class PlayerDataService : ServiceBase
{
    public const string DatabaseName = "PlayerData";
    private const string LegacyDatabaseName = "PlayerDatabase";

    private SqliteStore? store;

    /// <summary>
    /// Tables created on every open and copied during migration, in this order.
    /// </summary>
    private static readonly Type[] Tables =
    [
        typeof(Account), typeof(Player), typeof(PlayerSession), typeof(BannedAccount),
        typeof(CachedSessionToken), typeof(MtxConsumablePurchase),
        typeof(SeasonProgress), typeof(SeasonRewardClaim), typeof(ServerItem),
        typeof(ServerCredential)
    ];
    /// <summary>
    /// Resolved once via reflection: the generic, parameterless Select&lt;T&gt;. Single throws if
    /// there is not exactly one such overload.
    /// </summary>
    private static readonly MethodInfo SelectAllRows = typeof(SqliteStore).GetMethods()
        .Single(m => m.Name == "Select" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
    public bool Loaded { get; private set; }

    public string Filename { get; private set; } = string.Empty;

    public void InitializeDatabase(string dbFile)
    {
        // Closes any previously opened store first, so re-initializing replaces it.
        Close();
        Filename = dbFile;
        try
        {
            // Only the file name without its extension is used, so "PlayerData" becomes
            // ServerDataPath/PlayerData.db.
            string path = Path.Combine(Settings.Instance.ServerDataPath,
                Path.GetFileNameWithoutExtension(dbFile) + ".db");
            Logging.Write(LogLevel.Info, "Connecting to local DB at {0}", path);
            // Checked before opening the store, so it reflects whether the file existed
            // beforehand. Migration runs only for a newly created file.
            bool create = !File.Exists(path);
            store = new SqliteStore(path, false);
            PrecreateTables();
            EnsureOverseerColumns(store);
            if (create)
            {
                MigrateLegacyDatabase();
            }
            // Runs after migration, so migrated players at version 0 are reset too. Each player is
            // updated once, then sits at version 1 and is skipped on later starts.
            foreach (Player player in store.Select<Player>().Where(p => p.OverseerProgressionVersion == 0))
            {
                player.OverseerRank = 0;
                player.OverseerExperience = 0;
                player.OverseerUnopenedPacks = 0;
                player.OverseerProgressionVersion = 1;
                store.Update(player);
            }
            Loaded = true;
        }
        catch (Exception e)
        {
            // Any failure above is only logged, and the store may stay open while Loaded remains
            // false.
            Logging.Write(LogLevel.Error, "Error during initialization of database! - error: {0}", e);
        }
    }
    // Existing databases were created before these columns existed. Add them before the
    // first query that maps rows into a player session instead of failing to load.
    internal static void EnsureOverseerColumns(SqliteStore database)
    {
        foreach (string table in new[] { "Player", "PlayerSession" })
        {
            HashSet<string> columns = database.SqlList<ColumnName>($"PRAGMA table_info(\"{table}\")")
                .Select(column => column.name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string column in new[] { "OverseerExperience", "OverseerProgressionVersion", "OverseerUnopenedPacks" })
            {
                if (!columns.Contains(column))
                {
                    // Added as NOT NULL with default 0, so existing rows read as zero, which marks
                    // them for the version-0 reset.
                    database.Execute($"ALTER TABLE [{table}] ADD COLUMN [{column}] INTEGER NOT NULL DEFAULT 0");
                }
            }
        }
    }
    internal sealed class ColumnName
    {
        public string name { get; set; } = null!;
    }
    private void PrecreateTables()
    {
        foreach (Type table in Tables)
        {
            store!.CreateTableIfNotExists(table);
        }
    }
    // On first startup with a new database file, import the rows of the legacy database file.
    private void MigrateLegacyDatabase()
    {
        string path = Path.Combine(Settings.Instance.ServerDataPath, "PlayerDatabase.db");
        if (!File.Exists(path))
        {
            return;
        }
        Logging.Write(LogLevel.Warning, "Migrating player database from {0}..", path);
        try
        {
            using SqliteStore legacy = new(path, true);
            HashSet<string> legacyTables = new(legacy.GetTableNames(), StringComparer.OrdinalIgnoreCase);
            int rows = 0;
            foreach (Type table in Tables)
            {
                // The table name from the type's mapping is checked against the legacy file's
                // tables.
                TableMap map = TableMap.For(table);
                if (!legacyTables.Contains(map.TableName))
                {
                    continue; // older databases may simply lack this table
                }
                int copied = CopyTable(legacy, table);
                rows += copied;
                if (copied > 0)
                {
                    Logging.Write(LogLevel.Info, "  {0}: {1} row(s)", map.TableName, copied);
                }
            }
            Logging.Write(LogLevel.Warning, "Player database migrated: {0} row(s). The old file was left in place as a backup.", rows);
        }
        catch (Exception e)
        {
            // The new file already exists at this point, so the next start skips migration unless
            // that file is deleted.
            Logging.Write(LogLevel.Error, "Could not migrate the legacy player database: {0}\nDelete {1} to retry the migration on the next start; {2} was not modified.", e, store!.Path, path);
        }
    }
    private int CopyTable(SqliteStore source, Type table)
    {
        // Calls Select<T> on the legacy store with the runtime table type, then saves each row
        // into the current store one at a time.
        System.Collections.IEnumerable rows = (System.Collections.IEnumerable)SelectAllRows
            .MakeGenericMethod(table).Invoke(source, null)!;
        int copied = 0;
        foreach (object row in rows)
        {
            store!.Save(row);
            ++copied;
        }
        return copied;
    }
    public override void Init()
    {
        Close();
        // Calls Close itself via InitializeDatabase, so the Close just before it is a second,
        // harmless close.
        InitializeDatabase(DatabaseName);
    }

    public override void Dispose()
    {
        Close();
    }

    public void Add<T>(T obj)
    {
        store!.Save(obj!);
    }

    public void AddBulk<T>(IEnumerable<T> objs)
    {
        store!.InsertAll(objs);
    }

    public T Get<T>(uint id)
    {
        return store!.SingleById<T>(id)!;
    }

    public T Get<T>(uint id, List<string> columns)
    {
        return store!.SingleById<T>(id, columns)!;
    }

    public List<T> Query<T>(Expression<Func<T, bool>> query)
    {
        return store!.Select(query);
    }

    public bool Exists<T>(Expression<Func<T, bool>> query)
    {
        return store!.Exists(query);
    }

    public IEnumerable<T> GetAll<T>()
    {
        return store!.Select<T>();
    }

    public void Update<T>(T record)
    {
        store!.Update(record!);
    }

    public T QueryOne<T>(Expression<Func<T, bool>> query)
    {
        return store!.Single(query)!;
    }

    /// <summary>
    /// Looks the row up by using the string as its id, not by parsing a query.
    /// </summary>
    public T QueryOne<T>(string query)
    {
        return store!.SingleById<T>(query)!;
    }

    public int Count<T>()
    {
        return (int)store!.Count<T>();
    }

    public void Delete<T>(T obj)
    {
        store!.Delete(obj!);
    }

    public void Purge<T>()
    {
        store!.DeleteAll<T>();
    }

    public void Close()
    {
        // Exceptions from disposing are swallowed, and the store is always nulled and marked not
        // loaded.
        try { store?.Dispose(); } catch { }
        store = null;
        Loaded = false;
    }
}
