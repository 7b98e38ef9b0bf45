using LorreVex.Engine.Analysis;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;
using LorreVex.Engine.Reference;

namespace LorreVex.Export;

/// <summary>
/// What a recovery run will do: the tables to read (each with its definition, allocation units and
/// output columns), the programmable objects to carry across, and notes on what was left out.
/// </summary>
public sealed class RecoveryPlan
{
    public List<TableRecoveryItem> Tables { get; } = new();
    public List<PlannedObject> Objects { get; } = new();
    public List<string> Notes { get; } = new();
    /// <summary>Tables of the reference database that no planned table covers.</summary>
    public List<string> ReferenceTablesWithoutData { get; } = new();
    /// <summary>Pages the analysis found damaged, encrypted or missing, over all components.</summary>
    public long DamagedPagesTotal { get; init; }
    /// <summary>Whether views, routines, triggers and keys go to the sinks after the table data.</summary>
    public bool WriteProgrammableObjects { get; set; } = true;

    /// <summary>The objects the sinks receive: all of <see cref="Objects"/>, or none when <see cref="WriteProgrammableObjects"/> is off.</summary>
    public IReadOnlyList<PlannedObject> ObjectsToWrite => WriteProgrammableObjects ? Objects : Array.Empty<PlannedObject>();

    /// <summary>
    /// One item per catalog table that has columns and a data rowset. A mapping to a reference table
    /// replaces the damaged table's item (or adds one for an allocation unit without a table) with
    /// the reference definition read from the damaged allocation unit.
    /// </summary>
    public static RecoveryPlan Build(AnalysisResult analysis, IReadOnlyList<TableMapping>? mappings, string? referenceName)
    {
        var plan = new RecoveryPlan
        {
            DamagedPagesTotal = analysis.DamageMap.Sum(d => d.TotalPages - d.GoodPages),
        };
        var catalog = analysis.Catalog;
        if (catalog is null)
        {
            plan.Notes.Add("No catalog was recovered, so no table can be planned.");
            return plan;
        }

        var mapped = (mappings ?? Array.Empty<TableMapping>())
            .Where(m => m.ReferenceTable != null && m.DamagedAllocationUnitId != null).ToList();
        var mappedIds = mapped.Where(m => m.DamagedTable != null).Select(m => m.DamagedTable!.ObjectId).ToHashSet();

        foreach (var table in catalog.UserTables)
        {
            if (mappedIds.Contains(table.ObjectId)) continue;
            if (table.Columns.Count == 0 || table.DataRowset is not { } rowset)
            {
                plan.Notes.Add(table.FullName + ": found with no column information; it is not recovered.");
                continue;
            }
            plan.Tables.Add(new TableRecoveryItem
            {
                Definition = table,
                AllocationUnits = table.DataRowsets.Select(rs => rs.Unit(AllocationUnitType.InRow)?.Id ?? rs.RowsetId).ToList(),
                Columns = TableReader.OutputColumns(table, rowset),
                DefinitionSource = table.DefinitionSource.Length > 0 ? table.DefinitionSource : "recovered catalog",
                AnalysisStatus = StatusOf(analysis, table.ObjectId),
                ExpectedRows = table.CatalogRowCount,
            });
        }

        foreach (var m in mapped)
        {
            var reference = m.ReferenceTable!;
            Rowset? layout = reference.DataRowset;
            if (m.Layout != null)
            {
                layout = new Rowset();
                layout.Columns.AddRange(m.Layout);
            }
            if (layout is null)
            {
                plan.Notes.Add(m.DamagedName + ": the reference table " + reference.FullName + " has no layout to read it with.");
                continue;
            }
            plan.Tables.Add(new TableRecoveryItem
            {
                Definition = reference,
                AllocationUnits = [m.DamagedAllocationUnitId!.Value],
                Columns = TableReader.OutputColumns(reference, layout),
                DefinitionSource = "reference " + (referenceName ?? "database"),
                MappingEvidence = m.Evidence,
                Confidence = m.Confidence,
                AnalysisStatus = m.DamagedTable != null ? StatusOf(analysis, m.DamagedTable.ObjectId) : ComponentStatus.Recovered,
                ExpectedRows = m.DamagedTable?.CatalogRowCount,
            });
        }

        plan.Objects.AddRange(ObjectPlanner.Plan(catalog, plan.Tables, plan.Notes));
        return plan;
    }

    private static ComponentStatus StatusOf(AnalysisResult analysis, int objectId) =>
        analysis.Tables.FirstOrDefault(d => d.ObjectId == objectId)?.Status ?? ComponentStatus.Recovered;

    /// <summary>Lists the reference tables no planned table stands for, by schema and name.</summary>
    public void NoteReferenceCoverage(DatabaseCatalog reference)
    {
        var covered = Tables.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        ReferenceTablesWithoutData.Clear();
        ReferenceTablesWithoutData.AddRange(reference.UserTables.Select(t => t.FullName).Where(n => !covered.Contains(n)));
    }

    /// <summary>The collation most text columns of the selected tables use; null when none has one.</summary>
    public string? DominantCollation() =>
        Tables.Where(t => t.Selected)
            .SelectMany(t => t.Definition.Columns)
            .Where(c => c.CollationId != 0 && (SqlTypes.IsAnsiText(c.TypeId) || SqlTypes.IsUnicode(c.TypeId)))
            .Select(c => Collations.Name(c.CollationId))
            .Where(n => n != null)
            .GroupBy(n => n!)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .FirstOrDefault();
}
