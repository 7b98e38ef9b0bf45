using System.Data;
using System.Runtime.Versioning;
using LorreVex.Core;
using LorreVex.Export;
using Microsoft.Data.SqlClient;

namespace LorreVex.Validation;

/// <summary>Grades a recovery run: from the run's own counts, or by reading the rebuilt database back from the server.</summary>
public static class RecoveryValidator
{
    /// <summary>
    /// Grades from the runner's counts alone, with one check per table and one for the objects:
    /// Failed when no table was recovered; PartialRecovery when any table is partial or
    /// unreadable; CompletedWithWarnings when only objects failed; RecoveryCompleted otherwise.
    /// </summary>
    public static void Decide(ValidationReport report, RecoveryPlan plan, IReadOnlyList<TableRecoveryResult> results)
    {
        foreach (var r in results)
        {
            var ok = r.Outcome is TableOutcome.Recovered or TableOutcome.Empty;
            report.Checks.Add(new ValidationCheck("1", r.Table, ok,
                $"{r.Outcome}: {r.RowsRecovered:N0} row(s) recovered"
                + (r.ExpectedRows > 0 ? $" of {r.ExpectedRows:N0} expected" : "")
                + (r.RowsFailedToLoad > 0 ? $", {r.RowsFailedToLoad:N0} not loaded" : "")));
            if (!ok) report.Reasons.Add($"{r.Table}: {r.Outcome}" + (r.Problems.FirstOrDefault() is { } p ? " — " + p : ""));
        }

        var written = plan.ObjectsToWrite.Where(o => o.Created.HasValue).ToList();
        var notCreated = written.Where(o => o.Created == false).ToList();
        if (written.Count > 0)
            report.Checks.Add(new ValidationCheck("2", "Views, routines, triggers and keys", notCreated.Count == 0,
                $"{written.Count - notCreated.Count:N0} of {written.Count:N0} created"));
        if (notCreated.Count > 0)
            report.Reasons.Add($"{notCreated.Count:N0} object(s) not created, first {notCreated[0].Name}: {notCreated[0].Result}");

        if (results.Count == 0)
        {
            report.Reasons.Add("No table was recovered.");
            report.Status = FinalStatus.Failed;
        }
        else if (!results.Any(r => r.Outcome is TableOutcome.Recovered or TableOutcome.Partial)
                 && results.Any(r => r.Outcome == TableOutcome.Unreadable))
            report.Status = FinalStatus.Failed;
        else if (results.Any(r => r.Outcome is TableOutcome.Partial or TableOutcome.Unreadable))
            report.Status = FinalStatus.PartialRecovery;
        else if (notCreated.Count > 0)
            report.Status = FinalStatus.CompletedWithWarnings;
        else
            report.Status = FinalStatus.RecoveryCompleted;
    }

    /// <summary>
    /// Grades as <see cref="Decide"/> does, then reads the rebuilt database back: that it is
    /// online, each table's row count against what the builder loaded, and DBCC CHECKDB. A failed
    /// server check turns a completed verdict into CompletedWithWarnings; a database that is not
    /// online fails the recovery. With <paramref name="detachAfter"/> the database is detached at
    /// the end, so its files are complete and closed.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ValidationReport Validate(SqlServerTarget server, RecoveredDatabaseBuilder build, RecoveryPlan plan,
        IReadOnlyList<TableRecoveryResult> results, EvidenceLog? log, bool detachAfter, CancellationToken ct)
    {
        var report = new ValidationReport();
        Decide(report, plan, results);
        var db = build.DatabaseName;

        string? state;
        using (var connection = server.Open("master"))
        using (var command = new SqlCommand("SELECT state_desc FROM sys.databases WHERE name = @name;", connection))
        {
            command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = db;
            state = command.ExecuteScalar() as string;
        }
        report.Checks.Add(new ValidationCheck("3", "Database online", state == "ONLINE", state ?? "not found"));
        if (state != "ONLINE")
        {
            report.Reasons.Add($"{db} is {state ?? "not on the server"}.");
            report.Status = FinalStatus.Failed;
            log?.Error("validation", $"{db}: {state ?? "not found"}");
            return report;
        }

        var serverChecksPassed = true;
        using (var connection = server.Open(db))
        {
            foreach (var r in results)
            {
                ct.ThrowIfCancellationRequested();
                if (plan.Tables.FirstOrDefault(t => t.Name == r.Table) is not { } item) continue;
                var loaded = build.Loaded.GetValueOrDefault(r.Table) + build.AlreadyPresent.GetValueOrDefault(r.Table);
                long count;
                try
                {
                    using var command = new SqlCommand("SELECT COUNT_BIG(*) FROM " + SqlText.Name(item.Definition) + ";", connection) { CommandTimeout = 0 };
                    count = Convert.ToInt64(command.ExecuteScalar());
                }
                catch (SqlException ex)
                {
                    count = -1;
                    report.Reasons.Add($"{r.Table}: not readable back: {ex.Message}");
                }
                if (count >= 0) report.RowsInOutput[r.Table] = count;
                // A taken-over table may hold rows of its own besides the loaded ones.
                var passed = build.AddsToExisting ? count >= loaded : count == loaded;
                report.Checks.Add(new ValidationCheck("4", r.Table + " rows read back", passed, $"{count:N0} in the database, {loaded:N0} loaded"));
                if (!passed && count >= 0) report.Reasons.Add($"{r.Table}: {count:N0} row(s) in the database, {loaded:N0} loaded.");
                serverChecksPassed &= passed;
            }
        }

        ct.ThrowIfCancellationRequested();
        var errors = server.ExecuteWithMessages($"DBCC CHECKDB ({SqlText.Quote(db)}) WITH NO_INFOMSGS, ALL_ERRORMSGS;", db, 0)
            .Where(m => m.StartsWith("Msg ", StringComparison.Ordinal)).ToList();
        report.Checks.Add(new ValidationCheck("5", "DBCC CHECKDB", errors.Count == 0, errors.Count == 0 ? "no errors" : $"{errors.Count:N0} error(s): {errors[0]}"));
        if (errors.Count > 0) report.Reasons.Add($"DBCC CHECKDB: {errors[0]}");
        serverChecksPassed &= errors.Count == 0;

        if (!serverChecksPassed && report.Status == FinalStatus.RecoveryCompleted) report.Status = FinalStatus.CompletedWithWarnings;

        if (detachAfter)
        {
            try
            {
                server.Execute($"ALTER DATABASE {SqlText.Quote(db)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", "master", 600);
                using var connection = server.Open("master");
                using var command = new SqlCommand("EXEC sp_detach_db @dbname = @name;", connection) { CommandTimeout = 600 };
                command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = db;
                command.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                report.Reasons.Add("detach: " + ex.Message);
            }
        }
        log?.Info("validation", $"{db}: {FinalStatusText.Text(report.Status)}, {report.Checks.Count(c => c.Passed)} of {report.Checks.Count} checks passed");
        return report;
    }
}
