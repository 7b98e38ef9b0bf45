namespace LorreVex.Engine.Catalog;

/// <summary>In-memory mirror of one <c>sys.columns</c> row, paired with leaf offset / null bit from <c>sys.record_layout</c>.</summary>
public sealed record PhysicalColumn
{
    /// <summary>Logical column id inside the rowset.</summary>
    public int RowsetColumnId { get; init; }

    /// <summary>Catalog column id (<c>sys.columns.column_id</c>).</summary>
    public int ColumnId { get; init; }

    /// <summary>SQL type id.</summary>
    public SqlTypeId TypeId { get; init; }

    /// <summary>Maximum length (bytes for fixed-width; sentinel for max types).</summary>
    public short MaxLength { get; init; }

    /// <summary>Precision (decimals, time fractions, etc.).</summary>
    public byte Precision { get; init; }

    /// <summary>Decimal scale.</summary>
    public byte Scale { get; init; }

    /// <summary>Leaf-region byte offset; <c>&lt; 0</c> for variable-length columns.</summary>
    public short LeafOffset { get; init; }

    /// <summary>Index in the record NULL bitmap.</summary>
    public int NullBit { get; init; }

    /// <summary>Bit-packing position (BIT columns).</summary>
    public int BitPosition { get; init; }

    /// <summary>Column is marked dropped in the layout.</summary>
    public bool IsDropped { get; init; }

    /// <summary>Clustered-index uniqueifier column.</summary>
    public bool IsUniqueifier { get; init; }

    /// <summary>Cataloged NOT NULL.</summary>
    public bool IsNotNull { get; init; }

    /// <summary>Collation id (string types only).</summary>
    public int CollationId { get; init; }

    /// <summary>True when the column is variable-length (negative leaf offset stored as <c>VarIndex = -LeafOffset - 1</c>).</summary>
    public bool IsVariable => LeafOffset < 0;

    /// <summary>Zero-based offset index in the variable region (`LeafOffset` of a var column is `-(varIndex + 1)`).</summary>
    public int VarIndex => -LeafOffset - 1;
}
