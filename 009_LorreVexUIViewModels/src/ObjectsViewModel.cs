/*
 * Rebuilds a flat, display-ready list of database objects from the session's analysis catalog.
 * Refresh adds rows in a fixed order: modules sorted by type then name, then generated plan
 * objects, foreign keys, and the named indexes of each user table. NameFor turns object ids into
 * names for parent and reference columns.
 */
using System.Collections.ObjectModel;
using LorreVex.Engine.Catalog;
using LorreVex.Export;

namespace LorreVex.UI.ViewModels;

public sealed record ObjectRow(string Name, string Type, string Parent, string Definition);

public sealed class ObjectsViewModel : PageViewModel
{
    private readonly ObservableCollection<ObjectRow> objects = [];
    private ObjectRow? selected;

    public ObjectsViewModel(ShellViewModel shell) : base(shell)
    {
    }

    public ObservableCollection<ObjectRow> Objects => objects;

    public ObjectRow? Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }

    public override void Refresh()
    {
        // Clearing first means a session without a catalog ends with an empty list.
        Objects.Clear();
        var catalog = Session.Analysis?.Catalog;
        if (catalog is null)
            return;

        foreach (var module in catalog.Modules.OrderBy(m => m.Type).ThenBy(m => m.Name))
            Objects.Add(new ObjectRow($"{module.Schema}.{module.Name}", module.TypeText, module.ParentObjectId > 0 ? NameFor(module.ParentObjectId, catalog) : "", module.Definition));

        try
        {
            // Uses the session's plan if present, otherwise builds one. An
            // InvalidOperationException anywhere in this block drops only the generated rows, and
            // foreign keys and indexes are still added.
            var plan = Session.Plan ?? Session.BuildPlan();
            // Match is ordinal and case-sensitive, and Order must be at least 30.
            foreach (var obj in plan.Objects.Where(item => item.Source.StartsWith("generated", StringComparison.Ordinal) && item.Order >= 30))
                Objects.Add(new ObjectRow(obj.Name, obj.Kind + " object", "", obj.Statement));
        }
        catch (InvalidOperationException)
        {
        }

        foreach (var foreignKey in catalog.ForeignKeys)
            Objects.Add(new ObjectRow(foreignKey.Name, "Foreign key", NameFor(foreignKey.ParentObjectId, catalog), $"-> {NameFor(foreignKey.ReferencedObjectId, catalog)} / {foreignKey.Columns.Count} column mapping(s)"));
        foreach (var table in catalog.UserTables)
            foreach (var index in table.Indexes.Where(item => item.Name is not null))
                Objects.Add(new ObjectRow(index.Name!, index.IsPrimaryKey ? "Primary key" : index.IsUniqueConstraint ? "Unique constraint" : "Index " + index.TypeText, table.FullName, string.Join(", ", index.Columns.Select(item => table.Columns.FirstOrDefault(column => column.ColumnId == item.ColumnId)?.Name))));
    }

    /// <summary>
    /// Checks tables first, then other objects, and falls back to the id's text, e.g. an unknown id
    /// 42 gives "42".
    /// </summary>
    private static string NameFor(int id, DatabaseCatalog catalog) =>
        catalog.Tables.TryGetValue(id, out var table) ? table.FullName : catalog.Objects.TryGetValue(id, out var value) ? value.Name : id.ToString();
}
