using LorreVex.Engine.Catalog;

namespace LorreVex.Engine.Analysis;

/// <summary>
/// One allocation unit (storage for a partition's data / long data / a
/// nonclustered index) attributed to a user object from the sys.* catalogue.
/// </summary>
public sealed record ObjectSummary(
    long AllocationUnitId,
    int PageObjectId,
    int PageIndexId,
    long DataPages,
    long LobPages,
    long IndexPages,
    long IamPages,
    SqlTable? Table,
    string Role);
