/*
 * Turns a recovered database catalog into a sorted list of planned SQL statements: table types,
 * default and check constraints, modules and foreign keys. Items tied to a table find it through a
 * map from object id to recovered table. Anything that cannot be resolved is written to the
 * caller's notes list instead of being emitted. The result is ordered by its order number, then by
 * name, so table types (5) come before defaults (10), checks (11), foreign keys (20) and modules
 * (30 to 34).
 */
using LorreVex.Engine.Records;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Reference;

namespace LorreVex.Export;

public static class ObjectPlanner
{
    /// <summary>
    /// Only selected items go into the map, and when several share an object id the first one wins,
    /// so ToDictionary never meets a duplicate key.
    /// </summary>
    public static List<PlannedObject> Plan(DatabaseCatalog catalog, IReadOnlyList<TableRecoveryItem> tables, List<string> notes) =>
        Plan(catalog, tables.Where(t => t.Selected).GroupBy(t => t.Definition.ObjectId).ToDictionary(g => g.Key, g => g.First().Definition), notes, "recovered catalog");

    public static List<PlannedObject> Plan(DatabaseCatalog catalog, IReadOnlyDictionary<int, SqlTable> byId, List<string> notes, string source)
    {
        var output = new List<PlannedObject>();
        foreach (var table in catalog.TableTypes)
        {
            // Computed columns are left out, and the rest keep column-id order, each indented four
            // spaces.
            var columns = table.Columns.Where(c => !c.IsComputed).OrderBy(c => c.ColumnId).Select(c => "    " + SqlText.ColumnDefinition(c)).ToList();
            foreach (var index in table.Indexes)
            {
                // Included columns are dropped, and index column ids not found on the type are
                // skipped, so an index with no key columns left adds no line.
                var cols = string.Join(", ", index.Columns.Where(c => !c.IsIncluded).Select(c => table.Columns.FirstOrDefault(x => x.ColumnId == c.ColumnId)?.Name).Where(x => x != null).Select(SqlText.Quote));
                if (cols.Length > 0) columns.Add("    " + (index.IsPrimaryKey ? "PRIMARY KEY" : "INDEX " + SqlText.Quote(index.Name)) + " (" + cols + ")");
            }
            output.Add(new PlannedObject(table.FullName, "recovered table definition", "CREATE TYPE " + SqlText.Name(table) + " AS TABLE (" + string.Join(", ", columns) + ");", source, 5));
        }
        foreach (var module in catalog.Modules)
        {
            var definition = module.Definition.Trim();
            // D becomes a DEFAULT constraint on one column, and C becomes a CHECK added WITH
            // NOCHECK. Both need their parent in byId, or a note is added and the module is
            // skipped.
            if (module.Type is "D" or "C")
            {
                if (!byId.TryGetValue(module.ParentObjectId, out var table))
                {
                    notes.Add(module.Name + ": recovered trigger could not be mapped to a recovered table.");
                    continue;
                }
                var sql = module.Type == "D"
                    ? "ALTER TABLE " + SqlText.Name(table) + " ADD CONSTRAINT " + SqlText.Quote(module.Name) + " DEFAULT " + definition + " FOR " + SqlText.Quote(ColumnName(table, module.ParentColumnId)) + ";"
                    : "ALTER TABLE " + SqlText.Name(table) + " WITH NOCHECK ADD CONSTRAINT " + SqlText.Quote(module.Name) + " CHECK " + definition + ";";
                output.Add(new PlannedObject(table.FullName + "." + module.Name, module.TypeText, sql, source, module.Type == "D" ? 10 : 11));
                continue;
            }
            // An FN module with a parent (ParentObjectId above zero) that is not among the mapped
            // tables is noted and skipped; a standalone function (parent zero) is emitted.
            if (module.Type == "FN" && module.ParentObjectId > 0 && !byId.ContainsKey(module.ParentObjectId)) { notes.Add(module.Name + ": recovered definition is an index/column property."); continue; }
            // V, VF and IS sort at 30, TR at 31, TF at 32 and FN at 33. Any other module type
            // sorts at 34.
            var order = module.Type is "V" or "VF" or "IS" ? 30 : module.Type is "TR" ? 31 : module.Type is "TF" ? 32 : module.Type is "FN" ? 33 : 34;
            // Schema and name are bracketed directly here rather than passed through SqlText.
            output.Add(new PlannedObject("[" + module.Schema + "].[" + module.Name + "]", module.TypeText, definition, source, order));
        }
        foreach (var fk in catalog.ForeignKeys)
        {
            // Both the parent table and the referenced table must be in the map, or the key is
            // only noted.
            if (!byId.TryGetValue(fk.ParentObjectId, out var parent) || !byId.TryGetValue(fk.ReferencedObjectId, out var referenced)) { notes.Add(fk.Name + ": recovered reference foreign key cannot be resolved."); continue; }
            // Item1 is the parent column id and Item2 the referenced one. Both lists follow
            // fk.Columns order, so the columns pair up by position.
            var parentCols = string.Join(", ", fk.Columns.Select(c => SqlText.Quote(ColumnName(parent, c.Item1))));
            var refCols = string.Join(", ", fk.Columns.Select(c => SqlText.Quote(ColumnName(referenced, c.Item2))));
            output.Add(new PlannedObject(parent.FullName + "." + fk.Name, "recovered foreign key", "ALTER TABLE " + SqlText.Name(parent) + " ADD CONSTRAINT " + SqlText.Quote(fk.Name) + " FOREIGN KEY (" + parentCols + ") REFERENCES " + SqlText.Name(referenced) + " (" + refCols + ");", source, 20));
        }
        // For example, a check at 11 on [dbo].[B] comes before a foreign key at 20 on [dbo].[A],
        // because order is compared before name.
        return output.OrderBy(o => o.Order).ThenBy(o => o.Name).ToList();
    }

    /// <summary>
    /// An unknown id falls back to a placeholder name, so a missing column 7 gives COLUMN_7.
    /// </summary>
    internal static string ColumnName(SqlTable t, int id) => t.Columns.FirstOrDefault(c => c.ColumnId == id)?.Name ?? "COLUMN_" + id;
}

public sealed class TableRecoveryItem
{
    public required SqlTable Definition { get; init; }
    public required List<long> AllocationUnits { get; init; }
    public required List<OutputColumn> Columns { get; init; }
    public string DefinitionSource { get; init; } = "recovered catalog";
    public string MappingEvidence { get; init; } = "not evaluated";
    public MappingConfidence Confidence { get; init; }
    /// <summary>
    /// Defaults to true, so every item is planned unless the caller deselects it.
    /// </summary>
    public bool Selected { get; set; } = true;
    public string Name => Definition.FullName;
    public bool IncludeDeleted { get; set; }
    public LorreVex.Engine.Analysis.ComponentStatus AnalysisStatus { get; init; } = LorreVex.Engine.Analysis.ComponentStatus.Recovered;
    public long? ExpectedRows { get; init; }
}
