namespace LorreVex.Engine.Catalog;

/// <summary>A column of a table as the catalog (<c>syscolpars</c>) declares it.</summary>
public sealed class SqlColumn
{
    public int ColumnId { get; init; }
    public string Name { get; init; } = "";
    public SqlTypeId TypeId { get; init; }
    public int UserTypeId { get; init; }
    /// <summary>In bytes; -1 for the (max) types.</summary>
    public short MaxLength { get; init; }
    public byte Precision { get; init; }
    public byte Scale { get; init; }
    /// <summary>
    /// Collations reads this id: the top byte is the sort order and the low 12 bits are the Windows
    /// collation.
    /// </summary>
    public int CollationId { get; init; }
    public bool IsNullable { get; init; }
    public bool IsIdentity { get; init; }
    public bool IsRowGuidCol { get; init; }
    public bool IsComputed { get; init; }
    public int DefaultObjectId { get; init; }
    public decimal? IdentitySeed { get; init; }
    public decimal? IdentityIncrement { get; init; }
    public decimal? IdentityLast { get; init; }

    /// <summary>
    /// Computed on every read from the stored type facts. Those are init-only, so the name cannot
    /// change after construction.
    /// </summary>
    public string TypeName => SqlTypes.Name(TypeId, MaxLength, Precision, Scale, UserTypeId);

    /// <summary>
    /// The column name, one space, then TypeName.
    /// </summary>
    public override string ToString() => Name + " " + TypeName;
}
