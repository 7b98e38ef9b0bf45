using LorreVex.Core;

namespace LorreVex.Engine.Catalog;

/// <summary>
/// The catalog of one user database.
/// </summary>
public sealed class DatabaseCatalog
{
    /// <summary>Every table, keyed by id.</summary>
    public Dictionary<int, SqlTable> Tables { get; } = [];
    /// <summary>Table-value types.</summary>
    public List<SqlTable> TableTypes { get; } = [];
    /// <summary>Every catalog object by object id.</summary>
    public Dictionary<int, SqlObject> Objects { get; } = [];
    /// <summary>
    /// Schema names keyed by schema id.
    /// </summary>
    public Dictionary<int, string> Schemas { get; } = [];
    /// <summary>Rowset metadata by id.</summary>
    public Dictionary<long, Rowset> Rowsets { get; } = [];
    /// <summary>Allocation units by id.</summary>
    public Dictionary<long, AllocationUnit> AllocationUnits { get; } = [];
    /// <summary>Layouts of rowsets that have no catalog column record.</summary>
    public Dictionary<long, List<PhysicalColumn>> OrphanLayouts { get; } = [];
    /// <summary>Tables reported with an empty name.</summary>
    public HashSet<int> NamelessTables { get; } = [];
    /// <summary>Object names from the system index keys. Key: object id; value: (name, schema id).</summary>
    public Dictionary<int, (string Name, int SchemaId)> IndexedNames { get; } = [];
    /// <summary>Procedural modules.</summary>
    public List<SqlModule> Modules { get; } = [];
    /// <summary>Foreign keys.</summary>
    public List<SqlForeignKey> ForeignKeys { get; } = [];
    /// <summary>The database's files.</summary>
    public List<SqlDatabaseFile> DatabaseFiles { get; } = [];
    /// <summary>Per system table: rows read, pages read and pages skipped.</summary>
    public Dictionary<string, (int Rows, int Pages, int Skipped)> SystemTableStats { get; } = [];
    /// <summary>
    /// Consistency checks record what they find here, so the catalog carries its own findings.
    /// </summary>
    public FindingList Findings { get; } = new();

    /// <summary>
    /// True when at least one table with columns and a data rowset was recovered.
    /// </summary>
    public bool IsUsable => Tables.Count > 0 && Tables.Values.Any(t => t.Columns.Count > 0 && t.DataRowset != null);

    /// <summary>
    /// Returns the first table whose schema and name both match, ignoring case; null when none
    /// does. It scans every table on each call, and if two tables differ only in case, which one is
    /// returned depends on dictionary order.
    /// </summary>
    public SqlTable? Find(string schema, string name) =>
        Tables.Values.FirstOrDefault(t =>
            t.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase) &&
            t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Tables ordered by schema, then name.</summary>
    public IEnumerable<SqlTable> UserTables =>
        Tables.Values.OrderBy(t => t.Schema).ThenBy(t => t.Name);
}
