using System.Collections.Generic;
using System.Linq;

namespace LorreVex.Engine.Catalog;

/// <summary>
/// A user table with its indexes and all physical allocation units.
/// </summary>
public sealed class SqlTable
{
    /// <summary>
    /// Identifier that ties this table to its sys.objects row and its rowsets; WithParts does not
    /// check that added rowsets carry it.
    /// </summary>
    public int ObjectId { get; init; }
    public string Schema { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public List<SqlColumn> Columns { get; init; } = [];
    /// <summary>
    /// Get-only and filled through WithParts; each call appends, so calling it twice with the same
    /// parts duplicates every index and rowset.
    /// </summary>
    public List<SqlIndex> Indexes { get; } = [];
    /// <summary>
    /// Holds every allocation, including nonclustered index rowsets; the data-row members filter to
    /// index ids 0 and 1, so two partitions of 500 and 300 rows give CatalogRowCount 800.
    /// </summary>
    public List<Rowset> Rowsets { get; } = [];
    /// <summary>
    /// Definition source text of the table, empty by default.
    /// </summary>
    public string DefinitionSource { get; init; } = string.Empty;

    /// <summary>
    /// The schema-qualified name in bracket notation.
    /// </summary>
    public string FullName => $"[{Schema}].[{Name}]";

    /// <summary>
    /// The first row store (heap or clustered index) in partition order.
    /// </summary>
    public Rowset? DataRowset => Rowsets
        .Where(d => d.IndexId is 0 or 1)
        .OrderBy(d => d.PartitionNumber)
        .FirstOrDefault();

    /// <summary>
    /// All row allocations (heap or clustered index), in partition order.
    /// </summary>
    public IEnumerable<Rowset> DataRowsets => Rowsets
        .Where(d => d.IndexId is 0 or 1)
        .OrderBy(d => d.PartitionNumber);

    /// <summary>
    /// True if the table is a heap, that is, there is no clustered index.
    /// </summary>
    public bool IsHeap => Rowsets.Any(d => d.IndexId == 0);

    /// <summary>
    /// The primary key index, null if it does not exist.
    /// </summary>
    public SqlIndex? PrimaryKey => Indexes.FirstOrDefault(d => d.IsPrimaryKey);

    /// <summary>
    /// The row count recorded in the catalog, summed over all data rowsets.
    /// </summary>
    public long CatalogRowCount => DataRowsets.Sum(d => d.RowCount);

    /// <summary>
    /// Adds the indexes and rowsets and returns this table.
    /// </summary>
    public SqlTable WithParts(IEnumerable<SqlIndex> indexes, IEnumerable<Rowset> rowsets)
    {
        Indexes.AddRange(indexes);
        Rowsets.AddRange(rowsets);
        return this;
    }

    /// <summary>
    /// Brackets are not escaped, so a name containing a closing bracket yields text that does not
    /// parse back.
    /// </summary>
    public override string ToString() => FullName;
}
