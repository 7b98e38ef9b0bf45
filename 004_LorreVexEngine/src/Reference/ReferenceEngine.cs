using LorreVex.Engine.Analysis;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;

namespace LorreVex.Engine.Reference;

/// <summary>
/// Sets a damaged database against a known-good reference copy: compares the two catalogs table
/// by table, and maps each damaged table — or each rowset that lost its catalog entry — to the
/// reference table whose row layout its records fit.
/// </summary>
public static class ReferenceEngine
{
    /// <summary>Records read from each damaged rowset to score layouts with.</summary>
    private const int SampleSize = 300;

    /// <summary>Share of fitting records from which a layout match is strong.</summary>
    private const double Strong = 0.9;

    /// <summary>Share of fitting records from which a layout match is usable.</summary>
    private const double Usable = 0.5;

    /// <summary>
    /// Compares every reference table with the damaged table of the same name (or, failing that,
    /// one with the same columns under another name), then lists the damaged tables the reference
    /// lacks. Without a damaged catalog, the analysis's catalog is used.
    /// </summary>
    public static ReferenceComparison Compare(DatabaseCatalog? damaged, DatabaseCatalog reference, AnalysisResult? analysis)
    {
        damaged ??= analysis?.Catalog;
        var result = new ReferenceComparison();
        var damagedTables = damaged?.UserTables.ToList() ?? [];
        var matched = new HashSet<SqlTable>();
        foreach (SqlTable r in reference.UserTables)
        {
            SqlTable? d = damaged?.Find(r.Schema, r.Name);
            if (d is null)
            {
                d = damagedTables.FirstOrDefault(t => !matched.Contains(t) && reference.Find(t.Schema, t.Name) is null
                                                      && t.Columns.Count > 0 && ColumnDifferences(t, r).Count == 0);
                if (d is null)
                {
                    result.Tables.Add(new(r.FullName, CompareStatus.MissingInDamaged, ["not in the damaged catalog"], null, r));
                    continue;
                }
                matched.Add(d);
                result.Tables.Add(new(r.FullName, CompareStatus.NamedDifferently, [$"named {d.FullName} in the damaged copy"], d, r));
                continue;
            }
            matched.Add(d);
            var differences = ColumnDifferences(d, r);
            var status = differences.Count == 0 ? CompareStatus.Same
                : r.Columns.Any(c => Named(d, c.Name) is null) ? CompareStatus.ColumnsMissing
                : CompareStatus.DifferentStructure;
            result.Tables.Add(new(r.FullName, status, differences, d, r));
        }
        foreach (SqlTable d in damagedTables.Where(t => !matched.Contains(t)))
            result.Tables.Add(new(d.FullName, CompareStatus.DamagedOnly, ["not in the reference"], d, null));
        return result;
    }

    /// <summary>
    /// Maps each damaged table to the reference table of its name, or else to the reference table
    /// whose row layout its records fit, and each orphan data rowset (one whose object lost its
    /// catalog rows) to the reference table whose layout its records fit.
    /// </summary>
    public static List<TableMapping> Map(SqlDatabase db, AnalysisResult analysis, DatabaseCatalog reference, CancellationToken ct = default)
    {
        var mappings = new List<TableMapping>();
        DatabaseCatalog? damaged = analysis.Catalog;
        if (damaged is null) return mappings;
        var reader = new TableReader(db);
        // Reference tables that a damaged table already claims by name are not offered by layout.
        var unclaimed = reference.UserTables.Where(t => t.Columns.Count > 0 && damaged.Find(t.Schema, t.Name) is null).ToList();

        foreach (SqlTable table in damaged.UserTables)
        {
            ct.ThrowIfCancellationRequested();
            long? au = table.DataRowset?.Unit(AllocationUnitType.InRow)?.Id;
            var sample = au is { } id ? Sample(db, id, SampleSize) : [];
            SqlTable? named = reference.Find(table.Schema, table.Name);
            if (named is null)
            {
                var byLayout = ByLayout(reader, sample, unclaimed, table.ObjectId, table.FullName, au, table);
                if (byLayout.ReferenceTable is null)
                {
                    byLayout.Confidence = MappingConfidence.Alone;
                    byLayout.Evidence = "no table of this name in the reference; " + byLayout.Evidence;
                }
                mappings.Add(byLayout);
                continue;
            }
            var (score, layout) = Best(reader, sample, named);
            var confidence = sample.Count == 0
                ? ColumnDifferences(table, named).Count == 0 ? MappingConfidence.Certain : MappingConfidence.Medium
                : score >= Strong ? MappingConfidence.Certain
                : score >= Usable ? MappingConfidence.Medium
                : MappingConfidence.NeedsHelp;
            mappings.Add(new TableMapping
            {
                DamagedName = table.FullName, DamagedAllocationUnitId = au, DamagedTable = table, ReferenceTable = named,
                Confidence = confidence, Layout = layout, Score = score, SampledRecords = sample.Count,
                Evidence = sample.Count == 0
                    ? "same name; no records to sample"
                    : $"same name; {score:P0} of {sample.Count} sampled record(s) fit its row layout",
            });
        }

        foreach (Rowset rowset in CatalogRepair.OrphanRowsets(damaged))
        {
            ct.ThrowIfCancellationRequested();
            long au = rowset.Unit(AllocationUnitType.InRow)?.Id ?? rowset.RowsetId;
            mappings.Add(ByLayout(reader, Sample(db, au, SampleSize), unclaimed, rowset.ObjectId, $"table_{rowset.ObjectId}", au, null));
        }
        return mappings;
    }

    /// <summary>Up to <paramref name="max"/> live data records from the readable leaf pages of an allocation unit.</summary>
    public static List<(byte[] Page, ParsedRecord Record)> Sample(SqlDatabase db, long allocationUnitId, int max)
    {
        var sample = new List<(byte[], ParsedRecord)>();
        foreach (PageId id in db.PagesOf(allocationUnitId))
        {
            if (sample.Count >= max) break;
            // Each record keeps its own page, so every page gets a buffer of its own.
            byte[] page = new byte[Page.Size];
            if (!db.TryReadPage(id, page)) continue;
            PageHeader h = PageHeader.Parse(page);
            if (h.Type != PageType.Data || h.Level != 0 || h.AllocationUnitId != allocationUnitId) continue;
            if (db.FileById(id.FileId)?.StateOf(id.Page) is not (PageState.Valid or PageState.ChecksumError)) continue;
            foreach (ParsedRecord rec in CatalogReader.PageRecords(page, h))
            {
                if (rec.IsGhost || rec.Kind != RecordKind.Data) continue;
                sample.Add((page, rec));
                if (sample.Count >= max) break;
            }
        }
        return sample;
    }

    /// <summary>The share of sampled records that fit <paramref name="layout"/> as rows of <paramref name="table"/>; 0 for no sample.</summary>
    public static double Score(TableReader reader, List<(byte[] Page, ParsedRecord Record)> sample, SqlTable table, List<PhysicalColumn> layout)
    {
        if (sample.Count == 0) return 0;
        var columns = OutputFor(table, layout);
        int fit = sample.Count(s => reader.Fits(s.Page, s.Record, layout, columns, skipLobs: true) is not null);
        return (double)fit / sample.Count;
    }

    /// <summary>The table's columns in column order, each with its physical column of <paramref name="layout"/>.</summary>
    public static List<OutputColumn> OutputFor(SqlTable table, List<PhysicalColumn> layout) =>
        table.Columns.OrderBy(c => c.ColumnId)
            .Select(c => new OutputColumn(c, layout.FirstOrDefault(p => p.RowsetColumnId == c.ColumnId && !p.IsDropped)))
            .Where(c => c.Physical != null || !c.Column.IsComputed)
            .ToList();

    /// <summary>
    /// The reference table whose layout the sampled records fit best. Equal scores are settled by
    /// an equal object id; otherwise the match needs the user's help.
    /// </summary>
    private static TableMapping ByLayout(TableReader reader, List<(byte[] Page, ParsedRecord Record)> sample,
        List<SqlTable> candidates, int objectId, string damagedName, long? au, SqlTable? damagedTable)
    {
        var mapping = new TableMapping
        {
            DamagedName = damagedName, DamagedAllocationUnitId = au, DamagedTable = damagedTable,
            Confidence = MappingConfidence.Unmatched, SampledRecords = sample.Count,
            Evidence = sample.Count == 0 ? "no records to sample" : "no reference table's row layout fits its records",
        };
        if (sample.Count == 0) return mapping;
        var scored = candidates.Select(c => (Table: c, Fit: Best(reader, sample, c)))
            .Where(s => s.Fit.Score > 0)
            .OrderByDescending(s => s.Fit.Score).ThenByDescending(s => s.Table.ObjectId == objectId)
            .ToList();
        if (scored.Count == 0) return mapping;
        var (best, (score, layout)) = scored[0];
        bool sameId = best.ObjectId == objectId;
        bool tied = scored.Count > 1 && scored[1].Fit.Score == score && !sameId;
        mapping.ReferenceTable = best;
        mapping.Layout = layout;
        mapping.Score = score;
        mapping.Confidence = tied ? MappingConfidence.NeedsHelp
            : score >= Strong ? MappingConfidence.High
            : score >= Usable ? MappingConfidence.Medium
            : MappingConfidence.NeedsHelp;
        mapping.Evidence = $"{score:P0} of {sample.Count} sampled record(s) fit the row layout of {best.FullName}"
            + (sameId ? "; same object id" : "")
            + (tied ? $"; {scored[1].Table.FullName} fits as well" : "");
        return mapping;
    }

    /// <summary>
    /// The better of the reference table's own physical layout and the layout built from its
    /// columns; ties go to its own.
    /// </summary>
    private static (double Score, List<PhysicalColumn> Layout) Best(TableReader reader,
        List<(byte[] Page, ParsedRecord Record)> sample, SqlTable reference)
    {
        var guessed = LayoutBuilder.ForTable(reference);
        var own = reference.DataRowset?.Columns.ToList();
        double guessScore = Score(reader, sample, reference, guessed);
        double ownScore = own is { Count: > 0 } ? Score(reader, sample, reference, own) : -1;
        return ownScore >= guessScore ? (ownScore, own!) : (guessScore, guessed);
    }

    /// <summary>Columns missing, extra or of another type in <paramref name="damaged"/>, by name.</summary>
    private static List<string> ColumnDifferences(SqlTable damaged, SqlTable reference)
    {
        var differences = new List<string>();
        foreach (SqlColumn r in reference.Columns.OrderBy(c => c.ColumnId))
        {
            SqlColumn? d = Named(damaged, r.Name);
            if (d is null)
                differences.Add($"column {r.Name} missing");
            else if (d.TypeId != r.TypeId || d.MaxLength != r.MaxLength || d.Precision != r.Precision || d.Scale != r.Scale)
                differences.Add($"column {r.Name} is {Describe(d)}, {Describe(r)} in the reference");
        }
        foreach (SqlColumn d in damaged.Columns.Where(c => Named(reference, c.Name) is null).OrderBy(c => c.ColumnId))
            differences.Add($"extra column {d.Name}");
        return differences;
    }

    private static SqlColumn? Named(SqlTable table, string name) =>
        table.Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string Describe(SqlColumn c) => $"{c.TypeId}({(c.MaxLength == -1 ? "max" : c.MaxLength.ToString())})";
}
