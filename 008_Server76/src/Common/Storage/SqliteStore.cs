/*
 * Wraps one SQLite connection as a small object store: types are mapped to tables through
 * TableMap, and entities are written and read with statements built from that mapping. Every
 * statement on the connection runs while holding one lock. Lambda predicates go to
 * SqlPredicateTranslator first; when it succeeds the filter runs in SQL with bound @p parameters,
 * otherwise rows are read and filtered in memory and the fallback is logged. Rows become objects
 * in Materialize, which copies reader columns by position into the member each ColumnMap names.
 * Close checkpoints the write-ahead log and drops the connection, and the store is not reopened
 * afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Microsoft.Data.Sqlite;
using Server76.Logic.Common;

namespace Server76.Common.Storage
{
    public sealed class SqliteStore : IDisposable
    {
        /// <summary>
        /// Serialises all use of the single connection, because one SqliteConnection cannot safely
        /// run commands from several threads at once.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Types whose DDL has already run on this store, so later CreateTableIfNotExists calls
        /// skip rebuilding the statement; it is emptied by Close.
        /// </summary>
        private readonly ConcurrentDictionary<System.Type, bool> createdTables = new ConcurrentDictionary<System.Type, bool>();
        private SqliteConnection connection;

        public SqliteStore(string path, bool readOnly = false)
        {
            Path = path;
            ReadOnly = readOnly;

            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            };

            // Pooling is off, so closing this connection really releases the file rather than
            // parking it in a pool.
            connection = new SqliteConnection(builder.ToString());
            connection.Open();

            // Per-connection settings.
            Execute("PRAGMA temp_store=MEMORY;");
            Execute("PRAGMA cache_size=-16384;"); // 16 MiB page cache.

            // Changing journal mode or page size needs write access, so a read-only store stops
            // after the per-connection settings.
            if (readOnly)
            {
                return;
            }

            // In SQLite the page size only affects a database that has no pages yet, and it cannot
            // change once the file is in WAL mode, so it is set before switching the journal mode.
            Execute("PRAGMA page_size=8192;");
            Execute("PRAGMA journal_mode=WAL;");
            // With WAL, NORMAL syncs at checkpoints rather than on every commit.
            Execute("PRAGMA synchronous=NORMAL;");
        }

        public string Path { get; }
        public bool ReadOnly { get; }
        /// <summary>
        /// Becomes false after Close.
        /// </summary>
        public bool IsOpen => connection != null;

        public void CreateTableIfNotExists<T>()
        {
            CreateTableIfNotExists(typeof(T));
        }

        /// <summary>
        /// The cache lookup happens outside the lock, so two threads may both run the DDL for a new
        /// type. The statements use IF NOT EXISTS, so the second run changes nothing.
        /// </summary>
        public void CreateTableIfNotExists(System.Type type)
        {
            if (createdTables.ContainsKey(type))
            {
                return;
            }

            TableMap map = TableMap.For(type);

            // A table needs at least one column, so a type with nothing to map is rejected before
            // any SQL runs.
            if (map.Columns.Length == 0)
            {
                throw new InvalidOperationException(type.Name + " has no persistable properties.");
            }

            StringBuilder ddl = new StringBuilder();
            ddl.Append("CREATE TABLE IF NOT EXISTS ").Append(map.Quoted).Append(" (");

            for (int index = 0; index < map.Columns.Length; index++)
            {
                ColumnMap column = map.Columns[index];

                if (index > 0)
                {
                    ddl.Append(", ");
                }

                ddl.Append(column.Quoted).Append(' ').Append(column.SqlType);

                if (column.IsPrimaryKey)
                {
                    // SQLite accepts AUTOINCREMENT only on an INTEGER PRIMARY KEY, so any other
                    // key type gets a plain PRIMARY KEY even when marked auto-increment.
                    ddl.Append(column.IsAutoIncrement && column.SqlType == "INTEGER"
                        ? " PRIMARY KEY AUTOINCREMENT"
                        : " PRIMARY KEY");
                }
            }

            ddl.Append(");");

            lock (gate)
            {
                ExecuteLocked(ddl.ToString());

                // Non-primary indexed columns get their own index (names may repeat
                // across tables, so qualify with the table).
                foreach (ColumnMap column in map.Columns.Where(c => c.IsIndexed && !c.IsPrimaryKey))
                {
                    // For example, table Guild with column OwnerId gives idx_guild_ownerid.
                    string indexName = ("idx_" + map.TableName + "_" + column.Name).ToLowerInvariant();

                    ExecuteLocked(
                        "CREATE " + (column.IsUnique ? "UNIQUE " : string.Empty) +
                        "INDEX IF NOT EXISTS " + TableMap.Quote(indexName) +
                        " ON " + map.Quoted + " (" + column.Quoted + ");");
                }
            }

            // Only set after every statement succeeds, so a failed create is retried on the next
            // call.
            createdTables[type] = true;
        }

        public List<string> GetTableNames()
        {
            List<string> names = new List<string>();

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Excludes SQLite's own tables, such as sqlite_sequence, which AUTOINCREMENT
                    // keys create.
                    command.CommandText =
                        "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';";

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            names.Add(reader.GetString(0));
                        }
                    }
                }
            }

            return names;
        }

        // ------------------------------------------------------------------
        // Writes
        // ------------------------------------------------------------------

        public void Insert<T>(T entity)
        {
            // Null entities are ignored rather than rejected. The mapping comes from the runtime
            // type, so a derived instance uses its own table.
            if (entity == null)
            {
                return;
            }

            TableMap map = TableMap.For(entity.GetType());

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = InsertSql(map);

                    foreach (ColumnMap column in map.InsertColumns)
                    {
                        command.Parameters.AddWithValue(column.Parameter, column.GetDbValue(entity));
                    }

                    command.ExecuteNonQuery();
                    // Runs inside the same lock as the insert, so last_insert_rowid still refers
                    // to this row and not to one inserted by another thread.
                    AssignGeneratedKey(map, entity);
                }
            }
        }

        /// <summary>
        /// Unlike Insert, the mapping comes from T rather than each entity's runtime type, and
        /// generated keys are not written back to the entities. Null items are skipped.
        /// </summary>
        public void InsertAll<T>(IEnumerable<T> entities)
        {
            if (entities == null)
            {
                return;
            }

            TableMap map = TableMap.For<T>();

            lock (gate)
            {
                // One transaction for the whole batch: if any insert throws, the transaction is
                // disposed without Commit and rolled back, so none of the batch is stored.
                using (SqliteTransaction transaction = connection.BeginTransaction())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = InsertSql(map);

                    // Parameters are created once and the prepared command is reused, with only
                    // their values replaced for each entity.
                    SqliteParameter[] parameters = new SqliteParameter[map.InsertColumns.Length];

                    for (int index = 0; index < map.InsertColumns.Length; index++)
                    {
                        parameters[index] = command.Parameters.Add(new SqliteParameter(map.InsertColumns[index].Parameter, null));
                    }

                    command.Prepare();

                    foreach (T entity in entities)
                    {
                        if (entity == null) continue;

                        for (int index = 0; index < map.InsertColumns.Length; index++)
                        {
                            parameters[index].Value = map.InsertColumns[index].GetDbValue(entity);
                        }

                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Uses InsertColumns, not Columns, so the column and parameter lists come out in the same
        /// order and pair up by position.
        /// </summary>
        private static string InsertSql(TableMap map)
        {
            return "INSERT INTO " + map.Quoted + " " +
                   "(" + string.Join(", ", map.InsertColumns.Select(c => c.Quoted)) + ") " +
                   "VALUES (" + string.Join(", ", map.InsertColumns.Select(c => c.Parameter)) + ");";
        }

        // SQLite's UPSERT, used by Save.
        private static string UpsertSql(TableMap map)
        {
            // The upsert writes every column, including the key, so the conflict target has a
            // value to match.
            string columns = string.Join(", ", map.Columns.Select(c => c.Quoted));
            string values = string.Join(", ", map.Columns.Select(c => c.Parameter));

            // The assignments read excluded.X, SQLite's name for the row that failed to insert, so
            // a conflicting row takes all of the new values.
            string updates = map.UpdateColumns.Length == 0
                ? null
                : string.Join(", ", map.UpdateColumns.Select(c => c.Quoted + " = excluded." + c.Quoted));

            if (updates != null)
            {
                return "INSERT INTO " + map.Quoted + " (" + columns + ") VALUES (" + values + ") " +
                       "ON CONFLICT(" + map.PrimaryKey.Quoted + ") DO UPDATE SET " + updates + ";";
            }

            // Single-column table: nothing to update on conflict.
            return "INSERT INTO " + map.Quoted + " (" + columns + ") VALUES (" + values + ") " +
                   "ON CONFLICT(" + map.PrimaryKey.Quoted + ") DO NOTHING;";
        }

        private void AssignGeneratedKey(TableMap map, object entity)
        {
            // Only auto-increment keys are read back. An entity with no key, or a caller-supplied
            // key, is left untouched.
            ColumnMap key = map.PrimaryKey;

            if (key == null || !key.IsAutoIncrement)
            {
                return;
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT last_insert_rowid();";
                // last_insert_rowid belongs to the connection, which is why this must follow the
                // insert on the same connection.
                object value = command.ExecuteScalar();

                if (value != null && !(value is DBNull))
                {
                    // The key is set through SetFromDb, as a column read from the database would
                    // be.
                    key.SetFromDb(entity, value);
                }
            }
        }

        public void Save<T>(T entity)
        {
            if (entity == null)
            {
                return;
            }

            TableMap map = TableMap.For(entity.GetType());

            if (map.PrimaryKey == null)
            {
                // No key to conflict on: simply an insert.
                Insert(entity);
                return;
            }

            // An auto-increment key still at null or 0 means the row was never stored, so it must
            // be inserted to receive a generated key. An upsert would instead write 0 as a real
            // key.
            if (map.PrimaryKey.IsAutoIncrement && IsUnassigned(map.PrimaryKey.GetDbValue(entity)))
            {
                Insert(entity);
                return;
            }

            // Both paths through Insert take the lock inside Insert, so they return before this
            // lock is taken.
            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = UpsertSql(map);

                    foreach (ColumnMap column in map.Columns)
                    {
                        command.Parameters.AddWithValue(column.Parameter, column.GetDbValue(entity));
                    }

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Rewrites every UpdateColumns value of the row whose key matches. If no row has that key,
        /// nothing changes and no error is raised.
        /// </summary>
        public void Update<T>(T entity)
        {
            if (entity == null)
            {
                return;
            }

            TableMap map = TableMap.For(entity.GetType());

            if (map.PrimaryKey == null)
            {
                throw new InvalidOperationException(map.TableName + " has no primary key; Update requires one.");
            }

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "UPDATE " + map.Quoted + " SET " +
                        string.Join(", ", map.UpdateColumns.Select(c => c.Quoted + " = " + c.Parameter)) +
                        " WHERE " + map.PrimaryKey.Quoted + " = " + map.PrimaryKey.Parameter + ";";

                    // Binds all columns, not just UpdateColumns, because the WHERE clause also
                    // needs the key's parameter.
                    foreach (ColumnMap column in map.Columns)
                    {
                        command.Parameters.AddWithValue(column.Parameter, column.GetDbValue(entity));
                    }

                    command.ExecuteNonQuery();
                }
            }
        }

        public void Delete<T>(T entity)
        {
            if (entity == null)
            {
                return;
            }

            TableMap map = TableMap.For(entity.GetType());

            // A keyless table has no column that singles out one row, so deleting by entity is
            // refused.
            if (map.PrimaryKey == null)
            {
                throw new InvalidOperationException(map.TableName + " has no primary key; Delete requires one.");
            }

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM " + map.Quoted + " WHERE " + map.PrimaryKey.Quoted + " = @id;";
                    command.Parameters.AddWithValue("@id", map.PrimaryKey.GetDbValue(entity));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the number of rows removed. The translated path deletes in one statement and
        /// returns SQLite's count of changed rows.
        /// </summary>
        public int DeleteWhere<T>(Expression<Func<T, bool>> predicate)
        {
            TableMap map = TableMap.For<T>();

            if (predicate != null && SqlPredicateTranslator.TryTranslate(predicate, map, out SqlPredicate where))
            {
                lock (gate)
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "DELETE FROM " + map.Quoted + " WHERE " + where.Sql + ";";
                        Bind(command, where);
                        return command.ExecuteNonQuery();
                    }
                }
            }

            // The fallback selects the affected rows and deletes each by key.
            if (map.PrimaryKey == null)
            {
                // The check runs before any rows are read, so a keyless table fails without
                // scanning.
                throw new InvalidOperationException(map.TableName + " has no primary key; DeleteWhere needs one to fall back.");
            }

            // With a null predicate the translation is skipped and Select returns every row, so
            // everything is deleted one row at a time. Each Delete takes the lock separately, so
            // the fallback as a whole is not atomic.
            List<T> victims = Select(predicate);

            foreach (T victim in victims)
            {
                Delete(victim);
            }

            return victims.Count;
        }

        public void DeleteAll<T>()
        {
            TableMap map = TableMap.For<T>();

            lock (gate)
            {
                ExecuteLocked("DELETE FROM " + map.Quoted + ";");
            }
        }

        // ------------------------------------------------------------------
        // Reads
        // ------------------------------------------------------------------

        public List<T> Select<T>()
        {
            return Select<T>(null);
        }

        public List<T> Select<T>(Expression<Func<T, bool>> predicate)
        {
            TableMap map = TableMap.For<T>();

            if (predicate == null)
            {
                return Query<T>(map, null, null);
            }

            // Translation yields SQL text that refers to @p0, @p1 and so on, which Query binds
            // through Bind.
            if (SqlPredicateTranslator.TryTranslate(predicate, map, out SqlPredicate where))
            {
                return Query<T>(map, where, null);
            }

            // Untranslatable predicate (a method call, a conversion...):
            // scan in memory, and log it.
            LogFallback(map, predicate);

            Func<T, bool> compiled = predicate.Compile();

            // The fallback reads the whole table into memory before filtering it.
            return Query<T>(map, null, null).Where(compiled).ToList();
        }

        public T Single<T>(Expression<Func<T, bool>> predicate)
        {
            TableMap map = TableMap.For<T>();

            if (predicate != null && SqlPredicateTranslator.TryTranslate(predicate, map, out SqlPredicate where))
            {
                // LIMIT 1 stops the read at the first match. With no ORDER BY, which row counts as
                // first is up to SQLite.
                return Query<T>(map, where, 1).FirstOrDefault();
            }

            if (predicate != null)
            {
                LogFallback(map, predicate);
            }

            // A null predicate gives a null delegate, so the loop below returns the first row
            // read. Query reads every row into a list before the loop starts.
            Func<T, bool> compiled = predicate?.Compile();

            foreach (T item in Query<T>(map, null, null))
            {
                if (compiled == null || compiled(item))
                {
                    return item;
                }
            }

            // No match, or an empty table, gives default(T): null for reference types.
            return default;
        }

        // The primary-key lookup. Direct parameter, no expression-tree machinery.
        public T SingleById<T>(object id)
        {
            return SingleById<T>(id, null);
        }

        // The projected form: read only the named columns. Columns it does not name
        // are left at default, exactly as if the row had been written without them.
        public T SingleById<T>(object id, IReadOnlyList<string> columns)
        {
            TableMap map = TableMap.For<T>();

            if (map.PrimaryKey == null)
            {
                throw new InvalidOperationException(map.TableName + " has no primary key.");
            }

            // Project returns map.Columns itself when no usable names are given. The reference
            // check below relies on that to reuse the prebuilt SelectList.
            ColumnMap[] selected = Project(map, columns);

            // For example, asking for Name and an unknown Bogus selects only Name, and Materialize
            // fills only that member.
            string list = ReferenceEquals(selected, map.Columns)
                ? map.SelectList
                : string.Join(", ", selected.Select(c => c.Quoted));

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT " + list + " FROM " + map.Quoted +
                        " WHERE " + map.PrimaryKey.Quoted + " = @id LIMIT 1;";

                    // The id is converted by the key's ToDb, as an entity's key would be, so a
                    // caller's raw value matches the stored form.
                    command.Parameters.AddWithValue("@id", map.PrimaryKey.ToDb(id));

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // Materialize reads columns by position, so selected must be in the same
                        // order as the SELECT list, which is built from it.
                        return !reader.Read() ? default : (T)Materialize(map, selected, reader);
                    }
                }
            }
        }

        public bool Exists<T>(Expression<Func<T, bool>> predicate)
        {
            TableMap map = TableMap.For<T>();

            if (predicate != null && SqlPredicateTranslator.TryTranslate(predicate, map, out SqlPredicate where))
            {
                lock (gate)
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT 1 FROM " + map.Quoted + " WHERE " + where.Sql + " LIMIT 1;";
                        Bind(command, where);
                        // SELECT 1 returns no row when nothing matches, and ExecuteScalar then
                        // gives null.
                        return command.ExecuteScalar() != null;
                    }
                }
            }

            // The fallback reuses Single, with its in-memory scan and logging, and tests the first
            // match against null.
            return Single(predicate) != null;
        }

        public long Count<T>()
        {
            TableMap map = TableMap.For<T>();

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COUNT(*) FROM " + map.Quoted + ";";
                    object value = command.ExecuteScalar();
                    // COUNT(*) always returns one row, and SQLite integers come back as long.
                    return value == null || value is DBNull ? 0L : System.Convert.ToInt64(value);
                }
            }
        }

        // Raw SQL into mapped rows - the path for joins and projections.
        //   parameters: an anonymous object or simple object whose
        //   PROPERTIES are bound as @Name (property "GuildId" -> "@GuildId").
        public List<TRow> SqlList<TRow>(string sql, object parameters = null)
        {
            // The map only tells which result columns land in which members, so TRow needs no
            // table of its own and the SQL may read from any tables.
            TableMap map = TableMap.For<TRow>();
            List<TRow> results = new List<TRow>();

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    BindObject(command, parameters);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        ColumnMap[] mapping = null;

                        while (reader.Read())
                        {
                            if (mapping == null)
                            {
                                // The result's column names are the same for every row, so they
                                // are mapped once, on the first row. An empty result never maps
                                // anything.
                                mapping = MapReaderColumns(map, reader);
                            }

                            results.Add((TRow)Materialize(map, mapping, reader));
                        }
                    }
                }
            }

            return results;
        }

        public void Execute(string sql)
        {
            lock (gate)
            {
                ExecuteLocked(sql);
            }
        }

        // ------------------------------------------------------------------
        // Materialisation
        // ------------------------------------------------------------------

        private List<T> Query<T>(TableMap map, SqlPredicate where, int? limit)
        {
            List<T> results = new List<T>();

            lock (gate)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    StringBuilder sql = new StringBuilder("SELECT ")
                        .Append(map.SelectList)
                        .Append(" FROM ")
                        .Append(map.Quoted);

                    if (where != null)
                    {
                        sql.Append(" WHERE ").Append(where.Sql);
                    }

                    // The limit is an int, so it is written straight into the statement text.
                    if (limit != null)
                    {
                        sql.Append(" LIMIT ").Append(limit.Value);
                    }

                    sql.Append(';');

                    command.CommandText = sql.ToString();

                    if (where != null)
                    {
                        Bind(command, where);
                    }

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((T)Materialize(map, map.Columns, reader));
                        }
                    }
                }
            }

            return results;
        }

        private static object Materialize(TableMap map, ColumnMap[] columns, SqliteDataReader reader)
        {
            // Creates a new instance through map.New for each row, then fills it member by member.
            object instance = map.New();

            for (int index = 0; index < columns.Length; index++)
            {
                ColumnMap column = columns[index];

                // A null entry is a column the row does not carry (a projection):
                // skip it and leave the member at its default.
                if (column == null)
                {
                    continue;
                }

                // SQL NULL is passed on as a C# null, so SetFromDb gets null rather than DBNull.
                column.SetFromDb(instance, reader.IsDBNull(index) ? null : reader.GetValue(index));
            }

            return instance;
        }

        /// <summary>
        /// Position i of the result is column i of the reader, as Materialize expects. Names with
        /// no mapped column become null entries.
        /// </summary>
        private static ColumnMap[] MapReaderColumns(TableMap map, SqliteDataReader reader)
        {
            ColumnMap[] mapping = new ColumnMap[reader.FieldCount];

            for (int index = 0; index < reader.FieldCount; index++)
            {
                // Aliased expressions (COUNT(*), joined tables) have no mapped
                // column: map them to nothing rather than failing the whole query.
                mapping[index] = map.Column(reader.GetName(index));
            }

            return mapping;
        }

        // The columns a SELECT reads, in the order the caller named them. Unknown
        // names are dropped; an empty result falls back to everything.
        private static ColumnMap[] Project(TableMap map, IReadOnlyList<string> columns)
        {
            if (columns == null || columns.Count == 0)
            {
                return map.Columns;
            }

            List<ColumnMap> selected = new List<ColumnMap>(columns.Count);

            foreach (string name in columns)
            {
                ColumnMap column = map.Column(name);

                if (column != null)
                {
                    selected.Add(column);
                }
            }

            // If none of the names match, the result is a full read rather than an object with
            // every member left at default.
            return selected.Count == 0 ? map.Columns : selected.ToArray();
        }

        private static bool IsUnassigned(object dbValue)
        {
            // Only a long 0 counts as unassigned, so a key that GetDbValue returns in another
            // numeric type is treated as already set.
            return dbValue == null || dbValue is DBNull || (dbValue is long id && id == 0);
        }

        private static void Bind(SqliteCommand command, SqlPredicate where)
        {
            // Positional names must follow the order of where.Parameters: the first value binds to
            // @p0, the second to @p1, and so on.
            for (int index = 0; index < where.Parameters.Count; index++)
            {
                // Null values are bound as DBNull.Value, which SQLite receives as NULL.
                command.Parameters.AddWithValue("@p" + index, where.Parameters[index] ?? DBNull.Value);
            }
        }

        private static void BindObject(SqliteCommand command, object parameters)
        {
            if (parameters == null)
            {
                return;
            }

            // Only public instance properties are read, so an anonymous object's members all
            // become parameters, for example new { GuildId = 5 } binds @GuildId to 5.
            foreach (System.Reflection.PropertyInfo property in
                parameters.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                object value = property.GetValue(parameters);
                command.Parameters.AddWithValue("@" + property.Name, value ?? DBNull.Value);
            }
        }

        // Caller holds gate.
        private void ExecuteLocked(string sql)
        {
            // Runs on the shared connection without taking gate, so it must only be called while
            // gate is held.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static void LogFallback(TableMap map, LambdaExpression predicate)
        {
            // Written at verbose level, with the expression body, so slow in-memory scans can be
            // traced back to the predicate that caused them.
            Logging.Write(LogLevel.Verbose, "Storage: predicate on {0} could not be translated to SQL, scanning in memory instead ({1}).",
                map.TableName, predicate.Body);
        }

        /// <summary>
        /// A second call finds the connection null and returns, so Close and Dispose can both run
        /// safely.
        /// </summary>
        public void Close()
        {
            lock (gate)
            {
                if (connection == null)
                {
                    return;
                }

                // Fold the WAL back into the database file before releasing it, so
                // no log is left behind for the next process to replay.
                if (!ReadOnly)
                {
                    try
                    {
                        // Errors are ignored so that a failed checkpoint does not stop the
                        // connection from closing.
                        ExecuteLocked("PRAGMA wal_checkpoint(TRUNCATE);");
                    }
                    catch
                    {
                    }
                }

                // Close and Dispose each swallow their own exceptions, so the field is still
                // cleared and the type cache emptied even if closing fails.
                try
                {
                    connection.Close();
                }
                catch
                {
                }

                try
                {
                    connection.Dispose();
                }
                catch
                {
                }

                connection = null;
                // Emptied so that no type is remembered as created against a connection that is
                // gone.
                createdTables.Clear();
            }

            // Runs after the lock is released. ClearAllPools clears every pool in the process, not
            // only this store's.
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Same as Close, so a using block closes the store and checkpoints it as Close does.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
