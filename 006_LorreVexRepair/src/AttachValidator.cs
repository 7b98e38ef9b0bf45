/*
 * Vets a working copy, attaches it to a server, checks it with DBCC CHECKDB and counts table rows.
 * SafetyCheck opens the copy's data files to read the file map stored inside the copy. It compares
 * that map with the files supplied and asks the server, through Exists, whether a mapped log path
 * is already in use. TryAttach runs SafetyCheck first and stops on any reason it returns. It then
 * attaches, confirms the database is ONLINE, collects DBCC output and row counts, and by default
 * detaches.
 */
#pragma warning disable CA1416
using System.Data;
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Catalog;
using LorreVex.Export;
using LorreVex.Validation;
using Microsoft.Data.SqlClient;

namespace LorreVex.Repair;

/// <summary>Attaches a working copy to a server after checking it, runs DBCC CHECKDB and counts rows.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AttachValidator
{
    /// <summary>Checks the copy's own file map before attach; returns the reason to refuse, or null.</summary>
    public static string? SafetyCheck(SqlServerTarget server, WorkingCopy wc)
    {
        List<SqlDatabaseFile> mappedFiles;
        try
        {
            // Only the data files are opened, since the file map is read from the copy's catalog
            // rather than from the log.
            using var db = SqlDatabase.Open(wc.Files.Where(f => !f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)));
            db.Scan();
            mappedFiles = CatalogReader.Read(db).DatabaseFiles;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            return "the copy could not be read: " + e.Message;
        }
        // A catalog listing no files is treated like an unreadable copy and refused.
        if (mappedFiles.Count == 0) return "the copy has no database files";
        bool hasLog = wc.Files.Any(f => f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase));
        int want = wc.Files.Count(f => !f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase));
        int have = mappedFiles.Count(d => !d.IsLog);
        // Example: the map lists 3 data files but only 2 were supplied, so 2 < 3 and the copy is
        // refused; supplying more files than the map lists passes this check.
        if (want < have)
            return $"the copy's own file map lists {have} data file(s) but {want} were supplied (the model or msdb is among them)";
        // with no log supplied, the log path from the copy's file map must not be a file the server already knows
        foreach (SqlDatabaseFile d in mappedFiles.Where(d => d.IsLog && !hasLog))
            if (!string.IsNullOrEmpty(d.PhysicalName) && Exists(server, d.PhysicalName))
                return $"the copy's file map names {d.PhysicalName}, which is not this copy";
        return null;
    }

    /// <summary>
    /// Returns true whenever the server query fails, so SafetyCheck refuses rather than risk
    /// attaching over a file in use.
    /// </summary>
    private static bool Exists(SqlServerTarget server, string path)
    {
        try
        {
            // sys.master_files lists the physical name of every file of every database on the server.
            using SqlConnection conn = server.Open("master");
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.master_files WHERE physical_name = @path", conn);
            cmd.Parameters.AddWithValue("@path", path);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }
        catch (SqlException) { return true; } // could not check: err on the side of refusing
    }

    /// <summary>Executes try attach.</summary>
    public static AttachResult TryAttach(SqlServerTarget server, WorkingCopy wc, string databaseName, EvidenceLog? log = null, bool detachAfter = true)
    {
        var msgs = new List<string>();
        var rows = new Dictionary<string, long>();
        var dbcc = new List<string>();
        string? refused = SafetyCheck(server, wc);
        if (refused != null) { log?.Warn("attach", refused); return new AttachResult(false, databaseName, msgs, dbcc, false, rows, refused); }
        // Only the first .ldf is used; with none, the log is rebuilt by ATTACH_REBUILD_LOG.
        string? ldf = wc.Files.FirstOrDefault(f => f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase));
        server.GrantFolderAccess(wc.Folder);
        string filesList = string.Join(", ",
            wc.Files.Where(f => !f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)).Select(f => "(FILENAME = '" + Lit(f) + "')"));
        string attach = ldf == null
            ? $"CREATE DATABASE {SqlText.Quote(databaseName)} ON {filesList} FOR ATTACH_REBUILD_LOG;"
            : $"CREATE DATABASE {SqlText.Quote(databaseName)} ON {filesList} LOG ON (FILENAME = '{Lit(ldf)}') FOR ATTACH;";
        // Attach errors are kept as messages rather than thrown; the state query below decides
        // success.
        try { msgs.AddRange(server.ExecuteWithMessages(attach, "master", 3600)); }
        catch (SqlException e) { msgs.Add(e.Message); }
        string? state = server.Scalar("SELECT d.state_desc FROM sys.databases d WHERE d.name = N'" + Lit(databaseName) + "'", "master") as string;
        // A null state means no database of that name exists, so the OFFLINE step is skipped and
        // only a half-attached database is taken offline.
        if (state != "ONLINE")
        {
            log?.Warn("attach", $"copy did not come online (state {state ?? "n/a"}): " + string.Join(" | ", msgs));
            if (state != null) try { server.Execute("ALTER DATABASE " + SqlText.Quote(databaseName) + " SET OFFLINE WITH ROLLBACK IMMEDIATE;", "master", 600); } catch (SqlException) { }
            // RefusedReason stays null, which separates a failed attach from a refusal by
            // SafetyCheck.
            return new AttachResult(false, databaseName, msgs, dbcc, false, rows, null);
        }

        bool clean;
        try
        {
            dbcc.AddRange(server.ExecuteWithMessages("DBCC CHECKDB (" + SqlText.Quote(databaseName) + ") WITH NO_INFOMSGS, ALL_ERRORMSGS", databaseName, 3600));
            // Any output line starting with "Msg " marks the copy as not clean.
            clean = !dbcc.Any(DbccRepairResult.IsError);

            using SqlConnection conn = server.Open(databaseName);
            // index_id 0 or 1 is the heap or clustered index, so each row is counted once per
            // partition and summed across partitions.
            using var cmd = new SqlCommand("SELECT s.name + N'.' + t.name, SUM(p.rows) FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1) GROUP BY s.name, t.name", conn);
            using SqlDataReader r = cmd.ExecuteReader();
            while (r.Read()) rows[r.GetString(0)] = r.GetInt64(1);
        }
        catch (SqlException e)
        {
            // A failure in either DBCC or row counting marks the copy not clean, and the row
            // counts may be partial.
            dbcc.Add(e.Message);
            clean = false;
        }
        // SINGLE_USER with ROLLBACK IMMEDIATE ends other sessions so the detach can proceed; a
        // detach error is only noted, and the result still reports Attached.
        if (detachAfter) try { server.Execute($"ALTER DATABASE {SqlText.Quote(databaseName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; EXEC sp_detach_db N'{Lit(databaseName)}', 'true';", "master", 600); } catch (SqlException e) { msgs.Add("detach: " + e.Message); }
        log?.Info("attach", $"{databaseName}: attached, DBCC {(clean ? "clean" : "NOT clean")}, rows: {rows.Count} table(s)");
        return new AttachResult(true, databaseName, msgs, dbcc, clean, rows, null);
    }

    /// <summary>
    /// Doubles single quotes for use inside T-SQL string literals, e.g. a'b becomes a''b.
    /// </summary>
    internal static string Lit(string s) => s.Replace("'", "''");
}
