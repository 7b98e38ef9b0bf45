namespace LorreVex.Engine.Catalog;

/// <summary>In-memory mirror of one <c>sys.indexes</c> row.</summary>
/// <param name="ObjectId">Owning object id.</param>
/// <param name="IndexId">Index id within the object.</param>
/// <param name="Name">Index name.</param>
/// <param name="Type">Tabular index type byte.</param>
/// <param name="IsUnique">Cataloged <c>is_unique</c>.</param>
/// <param name="IsPrimaryKey">Cataloged <c>is_primary_key</c>.</param>
/// <param name="IsUniqueConstraint">Cataloged <c>is_unique_constraint</c>.</param>
/// <param name="Columns">Index columns in key order as <c>(ColumnId, IsDescending, IsIncluded)</c>.</param>
public sealed record SqlIndex(
    int ObjectId,
    int IndexId,
    string Name,
    byte Type,
    bool IsUnique,
    bool IsPrimaryKey,
    bool IsUniqueConstraint,
    IReadOnlyList<(int ColumnId, bool IsDescending, bool IsIncluded)> Columns)
{
    /// <summary>Index type as text (heap / clustered / nonclustered / columnstore / …).</summary>
    public string TypeText => Type switch
    {
        0 => "HEAP",
        1 => "CLUSTERED",
        2 => "NONCLUSTERED",
        5 => "CLUSTERED_COLUMNSTORE",
        6 => "COLUMNSTORE",
        _ => $"UNKNOWN({Type})"
    };
}
