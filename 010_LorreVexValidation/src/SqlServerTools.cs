using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Data.SqlClient;
using LorreVex.Export;

namespace LorreVex.Validation;

/// <summary>
/// Server-level database provisioning and maintenance: MDF/LDF attach, native .bak restore
/// (with folder relocation), key and index toggling around bulk loads, and whole-database
/// index rebuild. Windows-only for the same reason as
/// <see cref="SqlServerTarget.GrantFolderAccess"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SqlServerTools
{
    /// <summary>
    /// This fragment assumes the queried catalog view is aliased x. It yields a schema-qualified,
    /// bracket-quoted table name.
    /// </summary>
    private const string ParentTable =
        "QUOTENAME(OBJECT_SCHEMA_NAME(x.parent_object_id)) + N'.' + QUOTENAME(OBJECT_NAME(x.parent_object_id))";

    /// <summary>SQL string literal — lets a file path with an apostrophe still reach the engine.</summary>
    private static string Esc(string value) => value.Replace("'", "''");

    /// <summary>Lists the ONLINE user databases on the instance — system ones are excluded, which keeps the list pickable.</summary>
    public static List<string> Databases(SqlServerTarget server)
    {
        // The connection goes to master because sys.databases lists every database on the
        // instance.
        var names = new List<string>();
        using (var connection = server.Open("master"))
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT [name] FROM sys.databases " +
                "WHERE database_id > 4 AND HAS_DBACCESS([name]) = 1 AND state_desc = 'ONLINE' " +
                "ORDER BY [name];";
            using var reader = command.ExecuteReader();
            while (reader.Read()) names.Add(reader.GetString(0));
        }
        return names;
    }

    // ---- attach ----------------------------------------------------------

    /// <summary>
    /// Attaches an MDF, optionally with its LDF. Missing LDF is fine — the engine rebuilds a
    /// fresh log, unless the data file names a log that still exists on disk.
    /// </summary>
    public static string Attach(SqlServerTarget server, string dataFile, string? logFile, string databaseName)
    {
        if (!File.Exists(dataFile)) throw new FileNotFoundException("No such data file.", dataFile);
        // This check makes the attach fail with a readable message instead of a server error about
        // the name being taken.
        if (Convert.ToInt32(server.Scalar($"SELECT COUNT(*) FROM sys.databases WHERE [name] = N'{Esc(databaseName)}'", "master")) > 0)
            throw new InvalidOperationException($"A database named '{databaseName}' already exists on {server.Instance}. Drop it first.");

        // The folder is opened to the service account before the attach, because the engine opens
        // the file under that account, not the caller's.
        server.GrantFolderAccess(Path.GetDirectoryName(Path.GetFullPath(dataFile))!);
        var name = SqlText.Quote(databaseName);
        var mdfPath = $"N'{Esc(Path.GetFullPath(dataFile))}'";

        if (logFile != null && File.Exists(logFile))
        {
            server.GrantFolderAccess(Path.GetDirectoryName(Path.GetFullPath(logFile))!);
            // Both files are named explicitly. The 7200-second timeout allows for large files.
            server.Execute($"CREATE DATABASE {name} ON (FILENAME = {mdfPath}), (FILENAME = N'{Esc(Path.GetFullPath(logFile))}') FOR ATTACH",
                "master", 7200);
            return $"{databaseName} — attached to {server.Instance}";
        }

        // No log given. If the data file still points at a log that exists, attaching without
        // it would throw that log away — refuse and let the user pick it instead.
        var existingLog = ExistingLogFile(server, dataFile);
        // A refusal here happens before any CREATE DATABASE, so there is nothing to clean up.
        if (existingLog != null)
            throw new InvalidOperationException(
                $"Attaching without a log was refused: {existingLog}\n" +
                "Pick the matching log file, or move it away so the engine can build a new one.");

        try
        {
            server.Execute($"CREATE DATABASE {name} ON (FILENAME = {mdfPath}) FOR ATTACH", "master", 7200);
            return $"{databaseName} — attached to {server.Instance} (log rebuilt by the engine)";
        }
        catch (SqlException attachFailure)
        {
            // The failed attempt may have left a database record behind.
            Cleanup(server, databaseName);
            try
            {
                // ATTACH_REBUILD_LOG is the second attempt, made after the plain attach failed. It
                // only runs once the leftover record is cleared.
                server.Execute($"CREATE DATABASE {name} ON (FILENAME = {mdfPath}) FOR ATTACH_REBUILD_LOG", "master", 7200);
                return $"{databaseName} — attached to {server.Instance} (log rebuilt by the engine)";
            }
            catch (SqlException rebuildFailure)
            {
                // The rebuild attempt may also have left a record, which is cleared before
                // reporting both failure headlines.
                Cleanup(server, databaseName);
                throw new InvalidOperationException(
                    "This file can't be attached without its log.\n\n" +
                    $"First attempt: {Headline(attachFailure.Message)}\n" +
                    $"Afterwards: {Headline(rebuildFailure.Message)}\n\n" +
                    "Options: an attach-able backup of the same database, or a matching LDF (rename it or pick it in the file dialog).");
            }
        }
    }

    // ---- restore ---------------------------------------------------------

    /// <summary>
    /// Restores a native .bak as the given database name. The logical file names inside the
    /// backup are unknown in advance, so the restore uses a WITH MOVE per file entry the
    /// backup actually contains — and lands each file under <paramref name="folder"/>, which
    /// matters when the backup came off another machine and its original path doesn't exist here.
    /// </summary>
    public static string Restore(SqlServerTarget server, string backupFile, string databaseName, string? folder = null)
    {
        if (!File.Exists(backupFile)) throw new FileNotFoundException("No such backup file.", backupFile);
        // The same name check runs here. REPLACE in the restore therefore never overwrites an
        // existing database of that name.
        if (Convert.ToInt32(server.Scalar($"SELECT COUNT(*) FROM sys.databases WHERE [name] = N'{Esc(databaseName)}'", "master")) > 0)
            throw new InvalidOperationException($"A database named '{databaseName}' already exists on {server.Instance}. Drop it first.");

        server.GrantFolderAccess(Path.GetDirectoryName(Path.GetFullPath(backupFile))!);

        // Where the files go. No explicit folder → the instance's default data and log folders.
        var data = folder ?? server.Scalar("SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000))", "master") as string
            ?? throw new InvalidOperationException("Couldn't determine the instance's data folder.");
        // When the instance reports no default log path, log files go to the data folder.
        var logFolder = folder ?? server.Scalar("SELECT CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000))", "master") as string ?? data;

        if (folder != null)
        {
            Directory.CreateDirectory(folder);
            // The service account needs write access to the new folder.
            server.GrantFolderAccess(folder);
        }

        var moves = new List<string>();
        using (var connection = server.Open("master"))
        {
            using var command = connection.CreateCommand();
            // Reading a file list from a large backup can take longer than the default timeout.
            command.CommandTimeout = 600;
            command.CommandText = $"RESTORE FILELISTONLY FROM DISK = N'{Esc(Path.GetFullPath(backupFile))}'";
            using var reader = command.ExecuteReader();
            // The counters are kept separately so data and log files are numbered independently.
            var dataIndex = 0; var logIndex = 0;
            while (reader.Read())
            {
                var logicalName = reader.GetString(reader.GetOrdinal("LogicalName"));
                var fileType = reader.GetString(reader.GetOrdinal("Type"));
                var isLog = fileType == "L";
                // Targets are named by order of appearance. The first log gets "_log.ldf", and the
                // second gets "_log2.ldf" because logIndex is already 2 after the post-increment.
                // The first data file gets ".mdf" and the second "_2.ndf". Changing where the
                // increment happens shifts every suffix.
                var target = isLog
                    ? Path.Combine(logFolder, databaseName + (logIndex++ == 0 ? "_log.ldf" : $"_log{logIndex}.ldf"))
                    : Path.Combine(data, databaseName + (dataIndex++ == 0 ? ".mdf" : $"_{dataIndex}.ndf"));

                // No overwrites — if the target already exists, someone's about to lose it somewhere.
                if (File.Exists(target))
                    throw new IOException($"{target} already exists — pick a different folder or remove it first.");

                moves.Add($"MOVE N'{Esc(logicalName)}' TO N'{Esc(target)}'");
            }
        }
        // A file list with no rows gives no MOVE clauses, and the RESTORE statement would be
        // malformed.
        if (moves.Count == 0)
            throw new InvalidOperationException("The backup doesn't describe any database files — not a valid backup?");

        server.Execute($"RESTORE DATABASE {SqlText.Quote(databaseName)} FROM DISK = N'{Esc(Path.GetFullPath(backupFile))}' " +
                        $"WITH {string.Join(", ", moves)}, REPLACE, STATS = 25",
            "master", 0);   // 0 = no timeout — a real backup can be tens of GB

        return $"{databaseName} — restored on {server.Instance} from {Path.GetFileName(backupFile)}";
    }

    // ---- key toggling ----------------------------------------------------

    private static List<(string Table, string Object)> NamedObjects(SqlServerTarget server, string database, string sql)
    {
        var rows = new List<(string, string)>();
        using (var connection = server.Open(database))
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1)));
        }
        return rows;
    }

    /// <summary>
    /// Disables enabled foreign keys and nonclustered indexes ahead of a bulk load. Whatever
    /// can't be disabled is listed in the returned summary.
    /// </summary>
    public static string DisableKeys(SqlServerTarget server, string database)
    {
        // Only currently enabled keys are picked, so a second run doesn't count the same keys
        // again.
        var fks = NamedObjects(server, database,
            $"SELECT {ParentTable}, x.[name] FROM sys.foreign_keys x WHERE x.is_disabled = 0");
        var indexes = NamedObjects(server, database,
            "SELECT QUOTENAME(OBJECT_SCHEMA_NAME(x.object_id)) + N'.' + QUOTENAME(OBJECT_NAME(x.object_id)), x.[name] " +
            "FROM sys.indexes x JOIN sys.tables t ON t.object_id = x.object_id " +
            "WHERE t.is_ms_shipped = 0 AND x.type = 2 AND x.is_disabled = 0 AND x.is_primary_key = 0 AND x.is_unique_constraint = 0");

        int disabled = 0, indexesDisabled = 0;
        var failures = new List<string>();
        foreach (var (table, key) in fks)
            try { server.Execute($"ALTER TABLE {table} NOCHECK CONSTRAINT {SqlText.Quote(key)};", database, 600); disabled++; }
            catch (SqlException ex) { failures.Add($"{table} {key}: {Headline(ex.Message)}"); }
        foreach (var (table, index) in indexes)
            try { server.Execute($"ALTER INDEX {SqlText.Quote(index)} ON {table} DISABLE;", database, 600); indexesDisabled++; }
            catch (SqlException ex) { failures.Add($"{table} {index}: {Headline(ex.Message)}"); }

        var summary = $"{database}: {disabled:N0} foreign keys disabled, {indexesDisabled:N0} indexes disabled.";
        // The count covers every failure, but only the first five are listed.
        return summary + (failures.Count > 0 ? $"\n{failures.Count} could not be disabled:\n  {string.Join("\n  ", failures.Take(5))}" : "");
    }

    /// <summary>
    /// Rebuilds disabled indexes and re-enables disabled foreign keys as TRUSTED — so every
    /// existing row gets checked, which is the expensive part, and which is also exactly how
    /// you find out whether a load left the database consistent. A key the data violates is
    /// re-enabled untrusted and reported separately.
    /// </summary>
    public static string EnableKeys(SqlServerTarget server, string database)
    {
        var indexes = NamedObjects(server, database,
            "SELECT QUOTENAME(OBJECT_SCHEMA_NAME(x.object_id)) + N'.' + QUOTENAME(OBJECT_NAME(x.object_id)), x.[name] " +
            "FROM sys.indexes x JOIN sys.tables t ON t.object_id = x.object_id " +
            "WHERE t.is_ms_shipped = 0 AND x.is_disabled = 1");
        var fks = NamedObjects(server, database,
            $"SELECT {ParentTable}, x.[name] FROM sys.foreign_keys x WHERE x.is_disabled = 1");

        int rebuilt = 0, trusted = 0;
        var distrustedList = new List<string>();
        var failed = new List<string>();

        // This query returns every disabled index, not only the nonclustered ones DisableKeys
        // turned off. Indexes are rebuilt before any foreign key is checked, so tables are fully
        // usable again when their rows are validated.
        foreach (var (table, index) in indexes)
        {
            try { server.Execute($"ALTER INDEX {SqlText.Quote(index)} ON {table} REBUILD;", database, 0); rebuilt++; }
            catch (SqlException ex) { failed.Add($"index {table} {index}: {Headline(ex.Message)}"); }
        }
        foreach (var (table, key) in fks)
        {
            // WITH CHECK validates every existing row and makes the key trusted. It throws when
            // any row violates the key.
            try { server.Execute($"ALTER TABLE {table} WITH CHECK CHECK CONSTRAINT {SqlText.Quote(key)};", database, 0); trusted++; }
            catch (SqlException)
            {
                // This fallback re-enables the key without checking old rows, so it is enforced
                // for new rows but stays untrusted. Only when this also fails does the key count
                // as failed.
                try { server.Execute($"ALTER TABLE {table} WITH NOCHECK CHECK CONSTRAINT {SqlText.Quote(key)};", database, 0); distrustedList.Add($"{table} {key}"); }
                catch (SqlException ex) { failed.Add($"foreign key {table} {key}: {Headline(ex.Message)}"); }
            }
        }

        var summary = $"{database}: {rebuilt:N0} indexes rebuilt, {trusted:N0} foreign keys re-enabled trusted.";
        return summary
            + (distrustedList.Count > 0 ? $"\n{distrustedList.Count} re-enabled UNTRUSTED (existing rows violate them): " + string.Join(", ", distrustedList.Take(8)) + "." : "")
            + (failed.Count > 0 ? $"\n{failed.Count} could not be re-enabled:\n  {string.Join("\n  ", failed.Take(5))}" : "")
            + (rebuilt + trusted + distrustedList.Count + failed.Count == 0 ? "\nNothing was disabled." : "");
    }

    // ---- index rebuild ---------------------------------------------------

    /// <summary>
    /// Rebuilds every index of every user table in <paramref name="database"/> and updates
    /// its statistics, reporting per-table progress (<paramref name="progress"/>: index,
    /// total-tables, current-table-name). A whole-database rebuild takes minutes, so a
    /// progress callback keeps the window from reading as crashed. Cancellable between tables;
    /// a failing table is reported and the rest carry on.
    /// </summary>
    public static string ReindexAll(SqlServerTarget server, string database,
        Action<int, int, string>? progress = null, CancellationToken ct = default)
    {
        var tables = new List<string>();
        using (var connection = server.Open(database))
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT QUOTENAME(SCHEMA_NAME(schema_id)) + '.' + QUOTENAME([name]) " +
                "FROM sys.tables WHERE is_ms_shipped = 0 ORDER BY [name]";
            using var reader = command.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }

        int done = 0, rebuilt = 0, statisticsOnly = 0;
        var failed = new List<string>();
        var sw = Stopwatch.StartNew();

        foreach (var table in tables)
        {
            // Cancellation is checked before each table, never during one. It throws, so no
            // summary is returned for a cancelled run.
            ct.ThrowIfCancellationRequested();
            progress?.Invoke(done, tables.Count, table);
            try
            {
                // index_id 0 is the heap entry, so it is excluded. A table with no indexes beyond
                // the heap only gets its statistics updated.
                bool hasIndexes = Convert.ToInt32(server.Scalar($"SELECT COUNT(*) FROM sys.indexes WHERE object_id = OBJECT_ID(N'{Esc(table)}') AND index_id > 0", database)) > 0;
                if (hasIndexes) server.Execute($"ALTER INDEX ALL ON {table} REBUILD;", database, 0);
                server.Execute($"UPDATE STATISTICS {table};", database, 0);
                if (hasIndexes) rebuilt++; else statisticsOnly++;
            }
            catch (SqlException ex)
            {
                failed.Add($"{table}: {Headline(ex.Message)}");
            }
            // This counter advances even when a table fails, so progress keeps moving and the
            // final tick equals the table count.
            done++;
        }

        // One final tick so a bound progress bar lands on 100% rather than wherever it last was.
        progress?.Invoke(done, tables.Count, "");
        string summary = $"{database}: {rebuilt:N0} of {tables.Count:N0} tables reindexed, {statisticsOnly:N0} without indexes"
            + $" (statistics updated, {(int)sw.Elapsed.TotalMinutes}:{sw.Elapsed:ss})";
        // Up to six failures are listed, followed by "..." when there are more. The count still
        // covers all of them.
        return summary + (failed.Count > 0 ? $"\n{failed.Count} failed:\n  {string.Join("\n  ", failed.Take(6))}" + (failed.Count > 6 ? "\n  ..." : "") : "\nNo failures.");
    }

    // ---- internals -------------------------------------------------------

    /// <summary>
    /// Throws away a partially-attached database record — without this, a retried attach
    /// stacks orphans. Detaching comes first; only if that fails is the database taken
    /// offline and dropped.
    /// </summary>
    private static void Cleanup(SqlServerTarget server, string databaseName)
    {
        // Cleanup does nothing when no record exists, so it can be called after any failed
        // attempt.
        if (Convert.ToInt32(server.Scalar($"SELECT COUNT(*) FROM sys.databases WHERE [name] = N'{Esc(databaseName)}'", "master")) == 0) return;
        try
        {
            // A successful detach leaves the files on disk untouched, so the drop path is skipped.
            server.Execute($"EXEC sp_detach_db N'{Esc(databaseName)}'", "master", 600);
            return;
        }
        catch (SqlException) { }
        try
        {
            // SET OFFLINE with ROLLBACK IMMEDIATE ends other sessions so the DROP isn't blocked by
            // open connections.
            server.Execute($"ALTER DATABASE {SqlText.Quote(databaseName)} SET OFFLINE WITH ROLLBACK IMMEDIATE", "master", 600);
            server.Execute($"DROP DATABASE {SqlText.Quote(databaseName)};", "master", 600);
        }
        catch (SqlException) { /* best effort — a leftover orphan is the worst case */ }
    }

    /// <summary>
    /// Reads the file list recorded in the data file and returns the first log file it names
    /// that still exists, or a description of why the list couldn't be read. Null when no
    /// existing log is named.
    /// </summary>
    private static string? ExistingLogFile(SqlServerTarget server, string dataFile)
    {
        var logs = new List<string>();
        try
        {
            using var connection = server.Open("master");
            using var command = connection.CreateCommand();
            command.CommandTimeout = 300;
            command.CommandText = $"DBCC CHECKPRIMARYFILE (N'{Esc(Path.GetFullPath(dataFile))}', 3)";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // The column layout of this DBCC result isn't relied on. Every string column
                    // in every row is scanned, and any value ending in ".ldf" is taken as a log
                    // path.
                    if (reader.GetValue(i) is string value && value.Trim().EndsWith(".ldf", StringComparison.OrdinalIgnoreCase))
                        logs.Add(value.Trim());
                }
            }
        }
        catch (SqlException ex)
        {
            // This is a non-null description, not a path, so Attach treats an unreadable file list
            // the same as an existing log and refuses.
            return $"the data file's file list couldn't be read ({Headline(ex.Message)})";
        }

        // The same path can appear in several columns or rows. Distinct ignores case so it is
        // checked once.
        foreach (var log in logs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (Convert.ToInt32(server.Scalar($"SELECT file_exists FROM sys.dm_os_file_exists(N'{Esc(log)}')", "master")) > 0)
                    return log;
            }
            catch (SqlException)
            {
                // When the existence check itself fails, the log is assumed to exist. The attach
                // is then refused rather than risking discarding a real log.
                return log;
            }
        }
        return null;
    }

    /// <summary>
    /// Only the first line of a server message is kept, so summaries stay one line per item.
    /// </summary>
    private static string Headline(string message) => message.Split('\n')[0].Trim();
}
