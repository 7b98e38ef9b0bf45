/*
 * Runs a parsed SELECT against one recovered table of the open session and returns the result as a
 * grid of text. The statement is matched to exactly one table in the session plan, then its
 * allocation units are read row by row. Each needed column value is converted to a decimal, text
 * or null and passed to the bound runner, which decides when reading stops. The finished rows
 * become a DataTable of string columns that SaveCsv can write out.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using LorreVex.Engine.Allocation;
using LorreVex.Engine.Records;
using LorreVex.Export;
using LorreVex.Export.Query;

namespace LorreVex.UI.ViewModels;

/// <summary>Runs a SELECT statement against one recovered table in the open session.</summary>
public static class QueryRunner
{
    /// <param name="defaultRows">Applied when the statement has no TOP clause.</param>
    /// <param name="maxRows">Applied no matter what the statement asks for; a typed TOP 999999999 on a
    /// damaged database cannot be allowed to build a table that large.</param>
    public static Result Run(Session session, string sql, long defaultRows, long maxRows, CancellationToken ct,
        Action<long>? progress = null)
    {
        // A session without a plan or database cannot be queried, so both are checked before the
        // SQL is parsed.
        var plan = session.Plan ?? throw new SqlQueryException(TranslationSource.Industrial.mk.s());
        var database = session.Database ?? throw new SqlQueryException(TranslationSource.Industrial.mk.s());

        var query = SqlQuery.Parse(sql);

        // Table names match case-insensitively, and the schema is compared only when the statement
        // names an owner, so an unqualified name can match tables in several schemas.
        var candidates = plan.Tables
            .Where(t => t.Definition.Name.Equals(query.Table, StringComparison.OrdinalIgnoreCase)
                        && (query.Owner is null || t.Definition.Schema.Equals(query.Owner, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (candidates.Count == 0) {
            // No exact match: up to six tables whose names contain the requested name are offered
            // in the exception message.
            var available = plan.Tables.Where(t => t.Definition.Name.Contains(query.Table, StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Name).Take(6).ToList();
            throw new SqlQueryException(TranslationSource.Industrial.mk.T() + (query.Owner is null ? TranslationSource.Industrial.mk.U() : query.Owner + TranslationSource.Industrial.mk.t()) + query.Table + TranslationSource.Industrial.mk.t()
                + (available.Count > 0 ? TranslationSource.Industrial.mk.u() + string.Join(TranslationSource.Industrial.mk.V(), available) + TranslationSource.Industrial.mk.t() : TranslationSource.Industrial.mk.U()));
        }
        // An unqualified name found in more than one schema is rejected, and up to eight of those
        // schemas are listed.
        if (candidates.Count > 1) {
            throw new SqlQueryException(query.Table + TranslationSource.Industrial.mk.v()
                + string.Join(TranslationSource.Industrial.mk.V(), candidates.Select(t => t.Definition.Schema).Take(8)) + TranslationSource.Industrial.mk.W() + query.Table + TranslationSource.Industrial.mk.t());
        }

        var table = candidates[0];
        // A table with no allocation units has nothing to read, so it fails here rather than
        // returning an empty grid.
        if (table.AllocationUnits.Count == 0) {
            throw new SqlQueryException(TranslationSource.Industrial.mk.w() + table.Name + TranslationSource.Industrial.mk.X());
        }

        var columns = table.Columns;
        var columnNames = columns.Select(c => c.Name).ToList();
        // Every column is flagged as non-LOB for binding.
        var lobColumns = columns.Select(c => false).ToList();
        // Without a TOP the cap is the smaller of the two limits: defaultRows 1000 and maxRows
        // 100000 give 1000. With a TOP, maxRows is passed as the bound.
        var runner = query.Bind(columnNames, lobColumns, query.Limit < 0 ? Math.Min(defaultRows, maxRows) : maxRows);

        var stats = new TableReadStats();
        var reader = new TableReader(database, alloc: null);
        // Lets the outer loop stop once the runner refuses a row, so no further allocation units
        // are opened.
        var more = true;
        foreach (var unit in table.AllocationUnits) {
            if (!more) {
                break;
            }

            foreach (var row in reader.ReadRows(unit, columns, stats)) {
                // Cancellation is checked once per row and surfaces as OperationCanceledException.
                ct.ThrowIfCancellationRequested();
                // Only the columns the runner reports as needed are converted for this row.
                foreach (var index in runner.Needed) {
                    var state = row.States[index];
                    if (state == ValueState.Present) {
                        var value = row.Values[index];
                        switch (value) {
                            case null:
                                runner.Set(index, null);
                                break;
                            case decimal number:
                                runner.Set(index, number);
                                break;
                            // Integer types widen to decimal without loss.
                            case byte or short or int or long or sbyte or ushort or uint:
                                runner.Set(index, Convert.ToDecimal(row.Values[index], CultureInfo.InvariantCulture));
                                break;
                            case float or double:
                                var floating = Convert.ToDouble(row.Values[index], CultureInfo.InvariantCulture);
                                // The decimal cast throws on NaN, infinity or out-of-range values,
                                // so anything outside this bound is stored as display text
                                // instead. For example, 1e30 becomes text, while 2.5 becomes 2.5m.
                                if (double.IsFinite(floating) && Math.Abs(floating) <= 7.9e27) {
                                    runner.Set(index, (decimal)floating);
                                } else {
                                    runner.Set(index, SqlText.Display(row.Values[index]));
                                }

                                break;
                            default:
                                runner.Set(index, SqlText.Display(row.Values[index]));
                                break;
                        }
                    } else if (state == ValueState.Null) {
                        runner.Set(index, null);
                    } else {
                        // Any state other than Present or Null is stored as text built around the
                        // state's name, so damaged values stay visible in the grid.
                        runner.Set(index, TranslationSource.Industrial.mk.x() + row.States[index] + TranslationSource.Industrial.mk.Y());
                    }
                }

                // A false return means the row limit has been reached, and reading stops entirely.
                if (!runner.Offer()) {
                    more = false;
                    break;
                }

                // Progress fires only when RowsRead lands exactly on a multiple, such as 50000 or
                // 100000.
                if (runner.RowsRead % 50_000 == 0) {
                    progress?.Invoke(runner.RowsRead);
                }
            }
        }

        var grid = new DataTable();
        foreach (var name in runner.ColumnNames) {
            // All columns are strings, and names pass through UniqueColumn so that duplicate or
            // odd output names still form a valid set.
            grid.Columns.Add(UniqueColumn(grid, name), typeof(string));
        }

        foreach (var rendered in runner.Finish()) {
            var row = grid.NewRow();
            for (var i = 0; i < rendered.Length; i++) {
                // Null cells get fixed text. Cells longer than 4000 characters keep their first
                // 4000 and get a suffix appended.
                row[i] = rendered[i] is null ? TranslationSource.Industrial.mk.Z() : rendered[i]!.Length > 4000 ? rendered[i]![..4000] + TranslationSource.Industrial.mk.y() : rendered[i]!;
            }

            grid.Rows.Add(row);
        }

        return new Result(grid, runner.RowsRead, runner.Truncated, stats.RecordsInvalid);
    }

    private static string UniqueColumn(DataTable table, string preferred)
    {
        // Every character other than a letter, digit, space or underscore becomes an underscore,
        // so "a-b" becomes "a_b".
        var safe = new string(preferred.Select(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' ? c : '_').ToArray());
        if (safe.Length == 0) {
            safe = TranslationSource.Industrial.mk.z();
        }

        var candidate = safe;
        var n = 2;
        // Taken names get a separator and a counter starting at 2, so a second "a_b" gets the
        // counter 2 appended.
        while (table.Columns.Contains(candidate)) {
            candidate = safe + TranslationSource.Industrial.mk.aA() + n;
            n++;
        }

        return candidate;
    }

    /// <summary>
    /// Writes the grid as CSV. The result grid is invariant-cultured text, so the output is meant for
    /// scripts to read back and must not vary with where the program ran.
    /// </summary>
    public static void SaveCsv(DataTable table, string path)
    {
        // Overwrites any existing file and writes UTF-8 with a byte order mark.
        using var writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(true));
        writer.WriteLine(string.Join(TranslationSource.Industrial.mk.aa(), table.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))));
        foreach (DataRow row in table.Rows) {
            // Cells that are not strings, such as DBNull, are written as the mk.U() value.
            writer.WriteLine(string.Join(TranslationSource.Industrial.mk.aa(), row.ItemArray.Select(v => Csv(v as string ?? TranslationSource.Industrial.mk.U()))));
        }
    }

    /// <summary>
    /// A value is left bare unless it contains any character from the mk.aB() set or has a leading
    /// or trailing space. Otherwise it is wrapped in mk.ab(), with each inner occurrence replaced
    /// by mk.aC().
    /// </summary>
    private static string Csv(string value) =>
        value.AsSpan().IndexOfAny(TranslationSource.Industrial.mk.aB()) < 0 && !value.StartsWith(' ') && !value.EndsWith(' ')
            ? value
            : TranslationSource.Industrial.mk.ab() + value.Replace(TranslationSource.Industrial.mk.ab(), TranslationSource.Industrial.mk.aC()) + TranslationSource.Industrial.mk.ab();

    /// <summary>
    /// RowsRead and Truncated come from the runner, while InvalidRecords counts records the reader
    /// rejected across all allocation units.
    /// </summary>
    public sealed record Result(DataTable Table, long RowsRead, bool Truncated, long InvalidRecords);
}
