/*
 *  WHAT A READER YIELDS
 *  ====================
 *
 *  Recovery isn't all-or-nothing. A row lives across heap pages, LOB
 *  trees, an IN_ROW variable-length segment stored off-row, forwarded
 *  versions — any of which can be damaged independently. This structure
 *  says "I produced a row; here is precisely how trustworthy each part is
 *  and what was wrong."
 */

using LorreVex.Core;
using LorreVex.Engine.Catalog;

namespace LorreVex.Engine.Records;

/// <summary>An output column: the declared column and, when known, its physical layout.</summary>
public sealed record OutputColumn(SqlColumn Column, PhysicalColumn? Physical)
{
    /// <summary>
    /// The output name is always the declared column's name, even when physical layout is known.
    /// </summary>
    public string Name => Column.Name;
}

/// <summary>A row reconstructed to the extent the evidence allows.</summary>
public sealed record RecoveredRow(
    object?[] Values,
    ValueState[] States,
    RowId Where,
    Confidence Confidence,
    RowOrigin Origin,
    string? Problem)
{
    /// <summary>
    /// Any non-null Problem text, even an empty one, marks the row as having problems.
    /// </summary>
    public bool HasProblems => Problem is not null;
}

/// <summary>Per-table extraction statistics — what was scanned and what it yielded.</summary>
public sealed class TableReadStats
{
    /// <summary>
    /// Page counters and record counters are kept separately: one page can add many records or
    /// none.
    /// </summary>
    public long DataPages, PagesUnreadable, PagesChecksumError, PagesDeallocated;
    public long Records, RecordsInvalid;
    public long RowsLive, RowsGhost, RowsDeallocated;
    public long RowsWithProblems, LobFailures;
    public List<string> Problems { get; } = new();
}
