namespace LorreVex.Engine.Catalog;

/// <summary>In-memory mirror of one <c>sys.rowsets</c> row plus its allocation units and layout columns.</summary>
public sealed class Rowset
{
    /// <summary>Rowset id (matches <c>sys.partitions.partition_id</c>).</summary>
    public long RowsetId { get; init; }

    /// <summary>Object this rowset belongs to.</summary>
    public int ObjectId { get; init; }

    /// <summary>Index id (0 = heap, 1 = clustered, &gt; 1 = nonclustered).</summary>
    public int IndexId { get; init; }

    /// <summary>Partition number within the index.</summary>
    public int PartitionNumber { get; init; }

    /// <summary>Approximate row count.</summary>
    public long RowCount { get; init; }

    /// <summary>Page-compression level (<c>data_compression</c>).</summary>
    public byte CompressionLevel { get; init; }

    /// <summary>All allocation units owned by this rowset (DATA / LOB / OVERFLOW).</summary>
    public List<AllocationUnit> AllocationUnits { get; } = new();

    /// <summary>Physical layout columns from <c>sys.record_layout</c>.</summary>
    public List<PhysicalColumn> Columns { get; } = new();

    /// <summary>First allocation unit of <paramref name="t"/>, or <c>null</c> when absent.</summary>
    public AllocationUnit? Unit(AllocationUnitType t) => AllocationUnits.FirstOrDefault(u => u.Type == t);
}
