/*
 * Recovers the selected tables of a damaged database and passes every recovered row to a set of
 * sinks. For each table, Run reads rows from each allocation unit and, when asked, also scans that
 * unit for deleted records. It counts these rows in a per-table result, and a sink's refusal of a
 * row is counted without stopping the run. Each sink gets BeginTable, then its rows, then EndTable
 * with the finished result. After all tables, each sink gets WriteObjects and then Complete.
 */
using System.Diagnostics;
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Allocation;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;

using da;
namespace LorreVex.Export;

public sealed class RecoveryRunner
{
    /// <summary>
    /// Shared by the allocation index, the table reader and every deleted-record scanner that Run
    /// creates.
    /// </summary>
    private readonly SqlDatabase _db;
    private readonly EvidenceLog? _log;

    /// <summary>
    /// Invoked on the thread that calls Run, just before the sinks' BeginTable for that table.
    /// </summary>
    public Action<TableRecoveryItem>? TableStarted { get; init; }
    /// <summary>
    /// Invoked after the sinks' EndTable and after the result is added to the list that Run
    /// returns.
    /// </summary>
    public Action<TableRecoveryItem, TableRecoveryResult>? TableFinished { get; init; }

    /// <summary>Time the sinks spent in BeginTable/EndTable, outside the per-row Row() calls.
    /// Set when Run returns.</summary>
    public TimeSpan SinkTableTime { get; private set; }
    /// <summary>Time the sinks spent in <see cref="IRowSink.Row"/> for rows read from the
    /// allocated pages. Set when Run returns.</summary>
    public TimeSpan SinkRowTime { get; private set; }

    public RecoveryRunner(SqlDatabase db, EvidenceLog? log = null)
    {
        _db = db;
        _log = log;
    }

    /// <summary>
    /// Row cap per table: stop reading a table once this many rows have been recovered from it.
    /// Null = unlimited.
    /// </summary>
    public long? RowLimit { get; init; }

    /// <summary>
    /// Only the sink timing properties change state on this object, and they are assigned only if
    /// Run returns normally. A cancellation or a sink exception other than RowRejectedException
    /// leaves them unchanged.
    /// </summary>
    public List<TableRecoveryResult> Run(RecoveryPlan plan, IReadOnlyList<IRowSink> sinks,
        IProgress<WorkProgress>? progress = null, CancellationToken ct = default)
    {
        var results = new List<TableRecoveryResult>();
        var allocIndex = new AllocationIndex(_db);
        var reader = new TableReader(_db, allocIndex);

        var selected = plan.Tables.Where(t => t.Selected).ToList();
        var done = 0;
        long sinkTableTicks = 0, sinkRowTicks = 0;

        foreach (var item in selected)
        {
            ct.ThrowIfCancellationRequested();
            // done is the count of tables finished before this one, so the first table reports 0
            // of N.
            progress?.Report(new WorkProgress(ds.aQ() + item.Name, done++, selected.Count));

            var res = new TableRecoveryResult
            {
                Table = item.Name,
                AnalysisStatus = item.AnalysisStatus,
                DefinitionSource = item.DefinitionSource,
                ExpectedRows = item.ExpectedRows ?? (item.DefinitionSource == ds.f() ? item.Definition.CatalogRowCount : 0L),
            };
            // With damaged pages and no known expected count, the rows found cannot be compared
            // with anything.
            res.CompletenessUnknown = plan.DamagedPagesTotal > 0 && res.ExpectedRows <= 0;
            if (res.CompletenessUnknown) res.Problems.Add(ds.aq());

            TableStarted?.Invoke(item);
            var sinkStart = Stopwatch.GetTimestamp();
            foreach (var sink in sinks) sink.BeginTable(item);
            sinkTableTicks += Stopwatch.GetTimestamp() - sinkStart;

            foreach (var unit in item.AllocationUnits)
            {
                var stats = new TableReadStats();
                foreach (var row in reader.ReadRows(unit, item.Columns, stats, item.IncludeDeleted, ct))
                {
                    // The limit counts allocated and deleted rows together. With RowLimit 100,
                    // recovering 100 rows stops this unit, and each later unit stops at its first
                    // row.
                    if (RowLimit is { } limit && res.RowsRecovered + res.RowsDeletedRecovered >= limit) break;
                    // poll cancellation every 256 rows rather than per row: the token check is cheap
                    // but not free, and the per-row granularity bought responsiveness we don't need.
                    if (((res.RowsRecovered + res.RowsDeletedRecovered) & 0xFF) == 0) ct.ThrowIfCancellationRequested();
                    if (row.Origin == RowOrigin.Allocated) res.RowsRecovered++;
                    else res.RowsDeletedRecovered++;
                    if (row.Confidence == Confidence.Partial) res.RowsPartial++;

                    var rowSinkStart = Stopwatch.GetTimestamp();
                    foreach (var sink in sinks)
                    {
                        // A row one sink refuses is counted and skipped; the other sinks and the
                        // remaining rows carry on.
                        try { sink.Row(item, row); }
                        catch (RowRejectedException ex)
                        {
                            // This counts refusals, not distinct rows, so a row refused by two
                            // sinks adds 2.
                            res.RowsFailedToLoad++;
                            // The cap of 50 looks at all problems already on the table, including
                            // ones added earlier in this method.
                            if (res.Problems.Count < 50) res.Problems.Add(ex.Message);
                        }
                    }
                    // Only sink time for rows from the reader is added here. Sink time for rows
                    // from the deleted-record scan is not timed.
                    sinkRowTicks += Stopwatch.GetTimestamp() - rowSinkStart;
                }

                if (item.IncludeDeleted)
                {
                    // The deleted scan runs only when every requested column maps to a physical
                    // column.
                    if (item.Columns.All(c => c.Physical != null))
                    {
                        // The data rowset's own column list is preferred, and the requested
                        // columns' physical columns are the fallback.
                        var deletedColumns = (item.Definition.DataRowset is { } drs ? drs.Columns.ToList() : null)
                            ?? item.Columns.Select(c => c.Physical!).ToList();

                        foreach (var dr in new DeletedRecordScanner(_db).Scan(unit, deletedColumns,
                            item.Columns, new DeletedScanStats(), ct)
                            .Where(d => d.Source == DeletedSource.FrameArmHeader))
                        {
                            if (RowLimit is { } limit && res.RowsRecovered + res.RowsDeletedRecovered >= limit) break;
                            res.RowsDeletedRecovered++;
                            if (dr.Row.Confidence == Confidence.Partial) res.RowsPartial++;
                            foreach (var sink in sinks)
                            {
                                try { sink.Row(item, dr.Row); }
                                catch (RowRejectedException ex)
                                {
                                    res.RowsFailedToLoad++;
                                    if (res.Problems.Count < 50) res.Problems.Add(ex.Message);
                                }
                            }
                        }
                    }
                }

                // These come from the reader's stats for this unit and are added after that unit's
                // deleted scan.
                res.PagesRead += stats.DataPages;
                res.PagesChecksumError += stats.PagesChecksumError;
                res.RecordsInvalid += stats.RecordsInvalid;
            }

            // When nothing was read and the catalog reports zero rows, the table is treated as
            // truly empty. Its earlier uncertainty problem is then dropped.
            if (res.CompletenessUnknown && res.RowsRecovered == 0 && res.PagesRead == 0
                && res.RecordsInvalid == 0 && item.DefinitionSource == ds.f()
                && item.Definition.CatalogRowCount == 0)
            {
                res.CompletenessUnknown = false;
                res.Problems.Clear();
                res.Empty = true;
            }
            if (res.MoreThanCatalog)
                res.Problems.Add($"{res.RowsRecovered.ToString(ds.aJ())}{ds.aR()}{res.ExpectedRows.ToString(ds.aJ())}{ds.ar()}");

            sinkStart = Stopwatch.GetTimestamp();
            foreach (var sink in sinks) sink.EndTable(item, res);
            sinkTableTicks += Stopwatch.GetTimestamp() - sinkStart;
            results.Add(res);
            TableFinished?.Invoke(item, res);
            _log?.Info(ds.aS(), $"{item.Name}{ds.aG()}{res.RowsRecovered.ToString(ds.aJ())}{ds.@as()}{res.RowsPartial.ToString(ds.aJ())}{ds.aT()}{res.RecordsInvalid.ToString(ds.aJ())}{ds.at()}{res.PagesRead.ToString(ds.aJ())}{ds.aU()}"
                + (res.MissingRows > 0 ? $"{ds.G()}{res.MissingRows.ToString(ds.aJ())}{ds.au()}" : ds.z()));
        }

        // The summed tick counts are turned into durations by measuring from timestamp 0.
        SinkTableTime = Stopwatch.GetElapsedTime(0, sinkTableTicks);
        SinkRowTime = Stopwatch.GetElapsedTime(0, sinkRowTicks);

        // Object scripts go to every sink after the table data and before Complete().
        var objectsToWrite = plan.ObjectsToWrite;
        // Every sink receives the same object list, even when no tables were selected.
        foreach (var sink in sinks) sink.WriteObjects(objectsToWrite);
        // Only objects with a known creation outcome are logged.
        foreach (var obj in objectsToWrite.Where(o => o.Created.HasValue))
            _log?.Info(ds.aV(), $"{obj.Kind}{ds.an()}{obj.Name}{ds.aG()}{(obj.Created.GetValueOrDefault() ? ds.aW() : ds.av())}"
                + (obj.Result != null ? ds.aw() + obj.Result : ds.z()));

        foreach (var sink in sinks) sink.Complete(results);
        // The final report shows all selected tables as done.
        progress?.Report(new WorkProgress(ds.aX(), selected.Count, selected.Count));
        return results;
    }
}

/// <summary>
/// A row a sink would not accept. The runner counts it, records the message as a problem,
/// and goes on with the other sinks and the remaining rows.
/// </summary>
public sealed class RowRejectedException(string message) : Exception(message);
