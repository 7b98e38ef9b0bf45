using System.Runtime.Versioning;
using Microsoft.Data.SqlClient;

using LorreVex.Core;
using LorreVex.Export;
using LorreVex.Validation;

namespace LorreVex.Repair;

/// <summary>
/// Thin wrappers over the DBCC family. DBCC CHECKDB's output arrives as
/// InfoMessage events (SeverityClass = 0), which SqlServerTarget buffers; we
/// read that buffer rather than trying to SELECT from DBCC CHECKDB ...
/// WITH TABLERESULTS. The repair pass runs with timeout 0 (no limit): CHECKDB
/// on a large damaged file can run for long time, and aborting mid-repair is
/// worse than waiting.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DbccRepair {
    /// <summary>
    /// The one-hour timeout applies to plain checks; the repair pass uses no limit.
    /// </summary>
    public static List<string> CheckDb(SqlServerTarget server, string db) =>
        server.ExecuteWithMessages("DBCC CHECKDB(" + SqlText.Quote(db) + ") WITH NO_INFOMSGS, ALL_ERRORMSGS;", db, 3600);

    public static List<string> CheckAlloc(SqlServerTarget server, string db) =>
        server.ExecuteWithMessages("DBCC CHECKALLOC(" + SqlText.Quote(db) + ") WITH NO_INFOMSGS, ALL_ERRORMSGS;", db, 3600);

    /// <summary>
    /// The table name is embedded as a string literal, so single quotes are doubled rather than
    /// bracket-quoted.
    /// </summary>
    public static List<string> CheckTable(SqlServerTarget server, string db, string table) =>
        server.ExecuteWithMessages("DBCC CHECKTABLE('" + table.Replace("'", "''") + "') WITH NO_INFOMSGS;", db, 3600);

    /// <summary>
    /// Pulls (objectId, indexId) out of CHECKDB's "Msg NNN, Level N, State N,
    /// Line N ... Object ID N, index ID N, partition ID P, ..." lines (matched
    /// case-insensitively), dropping index 0/1 (heap/clustered).
    /// </summary>
    public static List<(int ObjectId, int IndexId)> DamagedIndexes(IEnumerable<string> messages) =>
        messages
            .Select(m => System.Text.RegularExpressions.Regex.Match(m, @"Object ID (\d+), Index ID (\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            .Where(m => m.Success)
            .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)))
            .Where(x => x.Item2 > 1)
            .Distinct()
            .ToList();

    public static DbccRepairResult Repair(SqlServerTarget server, WorkingCopy wc, string databaseName,
                                          RepairLevel level, bool dataLossConfirmed, EvidenceLog? log = null) {
        DbccRepairResult res = new() { Level = level };

        // Checked before attaching, so a missing acknowledgement leaves the working copy
        // untouched.
        if (level == RepairLevel.Advanced && !dataLossConfirmed)
            throw new InvalidOperationException("Advanced repair (CHECKDB REPAIR_ALLOW_DATA_LOSS) is destructive and irreversible; require explicit acknowledgement before calling this.");

        AttachResult attach = AttachValidator.TryAttach(server, wc, databaseName, log, false);
        res.Attached = attach.Attached;
        res.RefusedReason = attach.RefusedReason;
        // A refused attach returns with only the attach messages; no DBCC runs and the finally
        // block is never entered.
        if (!attach.Attached) {
            res.RepairOutput.AddRange(attach.Messages);
            return res;
        }

        try {
            res.DbccBefore.AddRange(attach.Dbcc);
            foreach ((string k, long v) in attach.RowCounts)
                res.RowsBefore[k] = v;

            if (res.ErrorsBefore) {
                // The option text becomes REPAIR_ALLOW_DATA_LOSS or REPAIR_REBUILD in the command
                // below.
                string dbccLevel = level == RepairLevel.Advanced ? "ALLOW_DATA_LOSS" : "REBUILD";
                log?.Warn("Dbcc", $"Running DBCC CHECKDB({dbccLevel}) on {databaseName}");

                // DBCC CHECKDB's REPAIR options require single-user mode.
                server.Execute($"ALTER DATABASE {SqlText.Quote(databaseName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", "master", 600);
                try {
                    res.RepairOutput.AddRange(server.ExecuteWithMessages($"DBCC CHECKDB({SqlText.Quote(databaseName)}, REPAIR_{dbccLevel}) WITH NO_INFOMSGS, ALL_ERRORMSGS;", "master", 0));
                } catch (SqlException ex) {
                    // A failed repair is recorded rather than thrown, so MULTI_USER is still
                    // restored and the later re-check still runs.
                    res.RepairOutput.Add($"Msg {ex.Number}, Level {ex.Class}, {ex.Message}");
                }
                // Restored straight away so the follow-up CHECKDB and index rebuilds are not
                // limited to a single connection.
                server.Execute($"ALTER DATABASE {SqlText.Quote(databaseName)} SET MULTI_USER;", "master", 600);

                // Damaged secondary indexes that the repair pass left behind are
                // disabled and rebuilt from the base data, then CHECKDB runs again.
                List<string> firstPass = new();
                // A failed re-check becomes a message line, so DamagedIndexes finds no match in it
                // and no rebuild happens.
                try { firstPass = CheckDb(server, databaseName); }
                catch (SqlException ex) { firstPass.Add($"Msg {ex.Number}, Level {ex.Class}, {ex.Message}"); }

                List<(int ObjectId, int IndexId)> damaged = DamagedIndexes(firstPass);
                // Only acts when every damaged entry is a secondary index; DamagedIndexes already
                // drops index IDs 0 and 1, so this holds for any non-empty list it returns.
                if (damaged.Count > 0 && damaged.All(x => x.IndexId > 1)) {
                    foreach ((int objectId, int indexId) in damaged) {
                        string? idxName = server.Scalar(
                            $"SELECT QUOTENAME(i.name) + N' ON ' + QUOTENAME(s.name) + N'.' + QUOTENAME(o.name) FROM sys.indexes i JOIN sys.objects o ON o.object_id = i.object_id JOIN sys.schemas s ON s.schema_id = o.schema_id WHERE i.object_id = {objectId} AND i.index_id = {indexId}",
                            databaseName) as string;
                        // A null name means the index no longer exists after the repair pass, so
                        // there is nothing to rebuild.
                        if (idxName is null) continue;
                        try {
                            // Disabling first drops the damaged index data, so the rebuild reads
                            // from the base table rather than from the damaged index pages.
                            server.Execute($"ALTER INDEX {idxName} DISABLE; ALTER INDEX {idxName} REBUILD;", databaseName, 0);
                            res.RepairOutput.Add("Rebuilt index " + idxName + " from base data.");
                        } catch (SqlException ex) {
                            res.RepairOutput.Add($"Msg {ex.Number}, Level {ex.Class}, index {idxName} rebuild: {ex.Message}");
                        }
                    }
                }
            }

            // Runs whether or not a repair was attempted, so DbccAfter always reflects the
            // database's final state.
            try { res.DbccAfter.AddRange(CheckDb(server, databaseName)); }
            catch (SqlException ex) { res.DbccAfter.Add($"Msg {ex.Number}, Level {ex.Class}, {ex.Message}"); }

            // Only tables counted before the repair are recounted; a table that cannot be read
            // afterwards gets no RowsAfter entry and its error goes to DbccAfter.
            foreach (string table in res.RowsBefore.Keys.ToList()) {
                try {
                    // The key is the schema and table name joined by a dot, as the attach counted them.
                    int dot = table.IndexOf('.');
                    using SqlConnection conn = server.Open(databaseName);
                    using SqlCommand cmd = new($"SELECT COUNT_BIG(*) FROM {SqlText.Quote(table[..dot])}.{SqlText.Quote(table[(dot + 1)..])}", conn) { CommandTimeout = 0 };
                    res.RowsAfter[table] = Convert.ToInt64(cmd.ExecuteScalar());
                } catch (SqlException ex) {
                    res.DbccAfter.Add($"Msg {ex.Number}, Level {ex.Class}, {table}: unable to recount rows: {ex.Message}");
                }
            }
        } finally {
            try {
                // Runs even when an earlier step threw, so the database never stays in single-user
                // mode after a failure in between.
                server.Execute($"ALTER DATABASE {SqlText.Quote(databaseName)} SET MULTI_USER; SELECT user_access_desc FROM sys.databases WHERE name = N'{databaseName.Replace("'", "''")}';", "master", 600);
            } catch (SqlException ex) { res.RepairOutput.Add("failed to restore MULTI_USER: " + ex.Message); }
        }

        if (log is not null) {
            log.Info("Dbcc", $"{level} repair on {databaseName}: errors before={res.ErrorsBefore}, clean after={res.CleanAfter}, rows lost={res.RowsLost.Values.Sum():N0}");
        }

        return res;
    }
}
