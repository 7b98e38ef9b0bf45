namespace LorreVex.Engine.Catalog;

/// <summary>
/// Mends a catalog whose object or column rows were lost: data rowsets that no table reaches.
/// </summary>
public static class CatalogRepair
{
    /// <summary>
    /// Data rowsets (heap or clustered) of user objects that have neither a table nor an object
    /// row in the catalog; ids below 100 are system tables and are left out.
    /// </summary>
    internal static IEnumerable<Rowset> OrphanRowsets(DatabaseCatalog catalog) =>
        catalog.Rowsets.Values
            .Where(r => r.IndexId is 0 or 1 && r.ObjectId >= 100
                        && !catalog.Tables.ContainsKey(r.ObjectId) && !catalog.Objects.ContainsKey(r.ObjectId))
            .OrderBy(r => r.ObjectId).ThenBy(r => r.PartitionNumber);

    /// <summary>
    /// Adds a table for each orphan data rowset whose in-row pages the scan found, with its
    /// columns formed from the rowset's physical layout (LAYOUT-006). The name comes from the
    /// system index keys when they hold one, otherwise it is <c>table_&lt;object id&gt;</c>.
    /// </summary>
    public static void LinkOrphanRowsets(SqlDatabase db, DatabaseCatalog catalog, CancellationToken ct = default)
    {
        foreach (var group in OrphanRowsets(catalog).GroupBy(r => r.ObjectId).ToList())
        {
            ct.ThrowIfCancellationRequested();
            // A rowset without pages holds nothing to map or compare.
            if (!group.Any(r => r.Unit(AllocationUnitType.InRow) is { } au && db.PageCountOf(au.Id) > 0)) continue;
            int objectId = group.Key;
            bool named = catalog.IndexedNames.TryGetValue(objectId, out var indexed);
            // The second value of an index-key name is its schema id (see CatalogReader).
            var table = new SqlTable
            {
                ObjectId = objectId,
                Schema = named && catalog.Schemas.TryGetValue(indexed.SchemaId, out var schema) ? schema : "dbo",
                Name = named ? indexed.Name : $"table_{objectId}",
            };
            table.Rowsets.AddRange(catalog.Rowsets.Values.Where(r => r.ObjectId == objectId));
            catalog.Tables[objectId] = CatalogReader.ResolveMaterialized(table, catalog);
        }
    }
}
