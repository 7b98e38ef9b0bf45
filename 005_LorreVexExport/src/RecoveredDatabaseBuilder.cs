using System.Data;
using System.Runtime.Versioning;
using LorreVex.Core;
using LorreVex.Core.Safety;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;
using LorreVex.Export.Database;
using LorreVex.Validation;
using Microsoft.Data.SqlClient;

namespace LorreVex.Export;

/// <summary>
/// Builds the recovered database on SQL Server: creates it (or takes over an existing one),
/// creates each table through <see cref="SqlText"/>, bulk-loads its rows, reseeds identity
/// values, runs the planned objects and, on request, rebuilds the indexes at the end.
/// A batch the server refuses is loaded again row by row, so only the refused rows are lost.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RecoveredDatabaseBuilder : IRowSink
{
    private const int BatchRows = 5000;
    private readonly SqlServerTarget _server;
    private readonly EvidenceLog? _log;
    private readonly bool _addMissingRows;
    private readonly bool _rebuildIndexes;
    private readonly SqlConnection _connection;
    private LoadTable? _table;
    private long _loaded, _present, _failed;
    private readonly List<string> _failures = new();
    private bool _disposed;

    public string DatabaseName { get; }
    public string DataFile { get; private set; } = "";
    public string LogFile { get; private set; } = "";
    /// <summary>Rows inserted per table.</summary>
    public Dictionary<string, long> Loaded { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Rows per table that a taken-over database already held.</summary>
    public Dictionary<string, long> AlreadyPresent { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Problems { get; } = new();
    public CancellationToken Cancellation { get; init; }
    /// <summary>Set when the rows go into a database that existed before.</summary>
    internal bool AddsToExisting { get; }
    public string Description => "Database " + DatabaseName + " on " + _server.Instance;

    /// <param name="folder">Where the data and log files go; null leaves them in the instance's default folders.</param>
    /// <param name="replaceExisting">Drop a database of the same name first; otherwise such a database is refused.</param>
    /// <param name="addToExisting">Load into the database of that name, which must exist, instead of creating one.</param>
    /// <param name="collation">The new database's collation; null or one the server lacks keeps the server default.</param>
    /// <param name="addMissingRows">Insert only rows the existing tables do not hold yet (matched on the primary key, or on all comparable columns).</param>
    /// <param name="rebuildIndexes">Rebuild every index and update statistics once all tables are loaded.</param>
    public RecoveredDatabaseBuilder(SqlServerTarget server, string? folder, string databaseName, EvidenceLog? log,
        bool replaceExisting, bool addToExisting, string? collation, bool addMissingRows, bool rebuildIndexes)
    {
        _server = server;
        _log = log;
        _addMissingRows = addMissingRows && addToExisting;
        _rebuildIndexes = rebuildIndexes;
        DatabaseName = databaseName;
        AddsToExisting = addToExisting;

        var exists = Exists();
        if (addToExisting)
        {
            if (!exists) throw new InvalidOperationException($"There is no database named '{databaseName}' on {server.Instance} to add the rows to.");
        }
        else
        {
            if (exists && !replaceExisting) throw new InvalidOperationException($"A database named '{databaseName}' already exists on {server.Instance}. Choose another name.");
            if (exists) _server.Execute($"ALTER DATABASE {SqlText.Quote(databaseName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE {SqlText.Quote(databaseName)};", "master", 600);
            Create(folder, collation);
            _log?.Info("rebuild", $"Created database {databaseName} on {server.Instance}");
        }
        ReadFileNames();
        _connection = _server.Open(databaseName);
    }

    private bool Exists()
    {
        using var connection = _server.Open("master");
        using var command = new SqlCommand("SELECT DB_ID(@name);", connection);
        command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = DatabaseName;
        return command.ExecuteScalar() is not (null or DBNull);
    }

    private void Create(string? folder, string? collation)
    {
        string? data = null, logFile = null;
        if (folder != null)
        {
            Directory.CreateDirectory(folder);
            _server.GrantFolderAccess(folder);
            var stem = PathSafety.SanitizeFileName(DatabaseName);
            data = PathSafety.UniquePath(Path.Combine(Path.GetFullPath(folder), stem + ".mdf"));
            logFile = PathSafety.UniquePath(Path.Combine(Path.GetFullPath(folder), stem + "_log.ldf"));
        }
        using var connection = _server.Open("master");
        using var command = new SqlCommand(
            "DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name);\n" +
            "IF @data IS NOT NULL SET @sql += N' ON (NAME = ' + QUOTENAME(@name) + N', FILENAME = N''' + REPLACE(@data, N'''', N'''''') + N''')'\n" +
            "    + N' LOG ON (NAME = ' + QUOTENAME(LEFT(@name, 124) + N'_log') + N', FILENAME = N''' + REPLACE(@log, N'''', N'''''') + N''')';\n" +
            "IF @collation IS NOT NULL AND EXISTS (SELECT 1 FROM sys.fn_helpcollations() WHERE name = @collation) SET @sql += N' COLLATE ' + @collation;\n" +
            "EXEC (@sql);", connection) { CommandTimeout = 600 };
        command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = DatabaseName;
        command.Parameters.Add("@data", SqlDbType.NVarChar, 4000).Value = (object?)data ?? DBNull.Value;
        command.Parameters.Add("@log", SqlDbType.NVarChar, 4000).Value = (object?)logFile ?? DBNull.Value;
        command.Parameters.Add("@collation", SqlDbType.NVarChar, 128).Value = (object?)collation ?? DBNull.Value;
        command.ExecuteNonQuery();
    }

    private void ReadFileNames()
    {
        using var connection = _server.Open("master");
        using var command = new SqlCommand("SELECT type, physical_name FROM sys.master_files WHERE database_id = DB_ID(@name) ORDER BY file_id;", connection);
        command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = DatabaseName;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.GetByte(0) == 0 && DataFile.Length == 0) DataFile = reader.GetString(1);
            if (reader.GetByte(0) == 1 && LogFile.Length == 0) LogFile = reader.GetString(1);
        }
    }

    private void Run(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = new SqlCommand(sql, _connection) { CommandTimeout = 0 };
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    public void BeginTable(TableRecoveryItem item)
    {
        Cancellation.ThrowIfCancellationRequested();
        _loaded = _present = _failed = 0;
        _failures.Clear();
        var t = item.Definition;
        try
        {
            Run("DECLARE @s nvarchar(300) = N'CREATE SCHEMA ' + QUOTENAME(@schema); IF SCHEMA_ID(@schema) IS NULL EXEC (@s);", ("@schema", t.Schema));
            Run("IF OBJECT_ID(@table, N'U') IS NULL\nBEGIN\n" + SqlText.CreateTable(t, includeIndexes: true) + "END", ("@table", SqlText.Name(t)));
            _table = new LoadTable(item);
        }
        catch (SqlException ex)
        {
            // The rows of a table that could not be created are counted as not loaded.
            _table = null;
            Problems.Add($"{item.Name}: not created: {ex.Message}");
            _failures.Add($"The table could not be created: {ex.Message}");
        }
    }

    public void Row(TableRecoveryItem item, RecoveredRow row)
    {
        if (_table is null) { _failed++; return; }
        if (_table.Add(row) is { } refused) throw new RowRejectedException($"{item.Name} {row.Where}: {refused}");
        if (_table.Rows.Rows.Count >= BatchRows) Flush(item);
    }

    /// <summary>Loads the queued rows; a refused batch is loaded again one row at a time.</summary>
    private void Flush(TableRecoveryItem item)
    {
        if (_table is null || _table.Rows.Rows.Count == 0) return;
        Cancellation.ThrowIfCancellationRequested();
        try
        {
            Load(item, _table.Rows);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            foreach (DataRow row in _table.Rows.Rows)
            {
                var one = _table.Rows.Clone();
                one.ImportRow(row);
                try { Load(item, one); }
                catch (Exception rowEx) when (rowEx is SqlException or InvalidOperationException)
                {
                    _failed++;
                    if (_failures.Count < 50) _failures.Add(rowEx.Message);
                }
            }
        }
        _table.Rows.Rows.Clear();
    }

    private void Load(TableRecoveryItem item, DataTable rows)
    {
        var target = SqlText.Name(item.Definition);
        if (!_addMissingRows)
        {
            Bulk(target, rows);
            _loaded += rows.Rows.Count;
            return;
        }
        // Taking over an existing table: stage the rows, then insert only those not there yet.
        var columns = string.Join(", ", _table!.ColumnNames.Select(SqlText.Quote));
        Run($"IF OBJECT_ID(N'tempdb..#stage') IS NOT NULL DROP TABLE #stage; SELECT TOP (0) {columns} INTO #stage FROM {target};");
        try
        {
            Bulk("#stage", rows);
            var identity = item.Definition.Columns.Any(c => c.IsIdentity);
            using var command = new SqlCommand(
                (identity ? $"SET IDENTITY_INSERT {target} ON;\n" : "") +
                $"INSERT INTO {target} ({columns}) SELECT {columns} FROM #stage s WHERE NOT EXISTS (SELECT 1 FROM {target} t WHERE {Match(item.Definition)});\n" +
                "DECLARE @inserted bigint = @@ROWCOUNT;\n" +
                (identity ? $"SET IDENTITY_INSERT {target} OFF;\n" : "") +
                "SELECT @inserted;", _connection) { CommandTimeout = 0 };
            var inserted = Convert.ToInt64(command.ExecuteScalar());
            _loaded += inserted;
            _present += rows.Rows.Count - inserted;
        }
        finally
        {
            Run("IF OBJECT_ID(N'tempdb..#stage') IS NOT NULL DROP TABLE #stage;");
        }
    }

    private void Bulk(string target, DataTable rows)
    {
        using var bulk = new SqlBulkCopy(_connection, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls | SqlBulkCopyOptions.UseInternalTransaction, null)
        {
            DestinationTableName = target,
            BulkCopyTimeout = 0,
        };
        foreach (var name in _table!.ColumnNames) bulk.ColumnMappings.Add(name, name);
        bulk.WriteToServer(rows);
    }

    /// <summary>How a staged row is recognised in the table: by its primary key, else by every column that can be compared.</summary>
    private string Match(SqlTable t)
    {
        var key = t.PrimaryKey?.Columns.Where(c => !c.IsIncluded)
            .Select(c => t.Columns.FirstOrDefault(x => x.ColumnId == c.ColumnId)).Where(c => c != null).Select(c => c!).ToList();
        var columns = key is { Count: > 0 } ? key
            : _table!.Columns.Where(c => c.MaxLength != -1 && c.TypeId is not (SqlTypeId.Text or SqlTypeId.NText or SqlTypeId.Image
                or SqlTypeId.Xml or SqlTypeId.SqlVariant or SqlTypeId.Udt)).ToList();
        if (columns.Count == 0) return "1 = 0";
        return string.Join(" AND ", columns.Select(c => SqlText.Quote(c.Name))
            .Select(q => $"(t.{q} = s.{q} OR (t.{q} IS NULL AND s.{q} IS NULL))"));
    }

    public void EndTable(TableRecoveryItem item, TableRecoveryResult result)
    {
        Flush(item);
        result.RowsFailedToLoad += _failed;
        foreach (var failure in _failures)
            if (result.Problems.Count < 50) result.Problems.Add(failure);
        if (_failures.Count > 0) Problems.Add($"{item.Name}: {_failed:N0} row(s) not loaded: {_failures[0]}");
        Loaded[item.Name] = _loaded;
        if (AddsToExisting) AlreadyPresent[item.Name] = _present;
        if (_table != null && SqlText.IdentityReseed(item.Definition) is { } reseed)
        {
            try { Run(reseed); }
            catch (SqlException ex) { Problems.Add($"{item.Name}: identity not reseeded: {ex.Message}"); }
        }
        _table = null;
        _log?.Info("rebuild", $"{item.Name}: {_loaded:N0} row(s) loaded into {DatabaseName}" + (_present > 0 ? $", {_present:N0} already there" : ""));
    }

    /// <summary>Creates the views, routines, triggers and keys; an object whose own statement fails is tried with the reference's statement.</summary>
    public void WriteObjects(IReadOnlyList<PlannedObject> objects)
    {
        foreach (var o in objects)
        {
            Cancellation.ThrowIfCancellationRequested();
            try
            {
                Run(o.Statement);
                o.Created = true;
            }
            catch (SqlException ex)
            {
                if (o.ReferenceStatement is { } fromReference)
                {
                    try
                    {
                        Run(fromReference);
                        o.Created = true;
                        o.CreatedFromReference = true;
                        o.Result = "created from the reference: " + ex.Message;
                        continue;
                    }
                    catch (SqlException) { }
                }
                o.Created = false;
                o.Result = ex.Message;
            }
        }
    }

    public void Complete(IReadOnlyList<TableRecoveryResult> results)
    {
        if (!_rebuildIndexes) return;
        try { _log?.Info("rebuild", SqlServerTools.ReindexAll(_server, DatabaseName, null, Cancellation)); }
        catch (SqlException ex) { Problems.Add("Indexes not rebuilt: " + ex.Message); }
    }

    /// <summary>Attaches the database's files again under its name, unless it is attached already, and leaves it multi-user.</summary>
    public void Attach()
    {
        if (!Exists()) _log?.Info("rebuild", SqlServerTools.Attach(_server, DataFile, LogFile.Length > 0 ? LogFile : null, DatabaseName));
        // The validator sets the database single-user before it detaches it, and the files keep that setting.
        using var connection = _server.Open("master");
        using var command = new SqlCommand("DECLARE @sql nvarchar(400) = N'ALTER DATABASE ' + QUOTENAME(@name) + N' SET MULTI_USER;'; EXEC (@sql);", connection) { CommandTimeout = 600 };
        command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = DatabaseName;
        command.ExecuteNonQuery();
    }

    /// <summary>Writes a full backup of the database and returns its path: in <paramref name="folder"/>, or the instance's default backup folder.</summary>
    public string WriteBackup(string? folder)
    {
        var target = folder ?? _server.Scalar("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000));", "master") as string
            ?? throw new InvalidOperationException("The instance reports no default backup folder; choose a folder.");
        if (folder != null)
        {
            Directory.CreateDirectory(folder);
            _server.GrantFolderAccess(folder);
        }
        var file = PathSafety.UniquePath(Path.Combine(Path.GetFullPath(target),
            PathSafety.SanitizeFileName($"{DatabaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.bak")));
        using var connection = _server.Open("master");
        using var command = new SqlCommand("BACKUP DATABASE @name TO DISK = @file WITH INIT, CHECKSUM;", connection) { CommandTimeout = 0 };
        command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = DatabaseName;
        command.Parameters.Add("@file", SqlDbType.NVarChar, 4000).Value = file;
        command.ExecuteNonQuery();
        _log?.Info("rebuild", $"Backup of {DatabaseName} written to {file}");
        return file;
    }

    /// <summary>Closes the connection and clears its pool, so the database can be detached afterwards.</summary>
    public void Dispose()
    {
        // The callers may dispose a sink twice.
        if (_disposed) return;
        _disposed = true;
        SqlConnection.ClearPool(_connection);
        _connection.Dispose();
    }
}
