using System;

namespace LorreVex.Engine.Catalog;

/// <summary>
/// User or system object from sys.objects.
/// </summary>
public sealed record SqlObject(
    int ObjectId,
    string Name,
    int SchemaId,
    string Type,
    int ParentId,
    DateTime? Created,
    DateTime? Modified)
{
    /// <summary>
    /// sys.objects.status. Bit zero set marks a Microsoft-shipped object.
    /// </summary>
    public int Status { get; init; }

    /// <summary>
    /// Raw sys.objects property value, kept as read; nothing in this record interprets it, so
    /// IsMsShipped depends only on Status and ObjectId.
    /// </summary>
    public int Property { get; init; }

    /// <summary>
    /// True when SQL Server ships or generates the object. Negative identifiers
    /// belong to generated service objects.
    /// </summary>
    public bool IsMsShipped => (Status & 1) != 0 || ObjectId < 0;

    /// <summary>
    /// True for a created user table, excluding Microsoft-shipped tables.
    /// </summary>
    public bool IsUserTable => Type == "U" && !IsMsShipped;
}
