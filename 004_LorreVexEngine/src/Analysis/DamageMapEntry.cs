/*
 * Holds one row of a damage map: a component's kind, status and recoverability, its page counts
 * broken down by condition, and optional catalog row, object and allocation unit identifiers.
 */
using LorreVex.Core;
using LorreVex.Storage;

namespace LorreVex.Engine.Analysis;

public sealed record DamageMapEntry
{
    public required string Component { get; init; }
    public required ComponentKind Kind { get; init; }
    public required ComponentStatus Status { get; init; }
    public long GoodPages { get; init; }
    public long ChecksumErrorPages { get; init; }
    public long DamagedPages { get; init; }
    public long EncryptedPages { get; init; }
    public long MissingPages { get; init; }
    public long CatalogRows { get; init; }
    public int? ObjectId { get; init; }
    public long? AllocationUnitId { get; init; }
    public Recoverability Recoverability { get; init; }
    public string Detail { get; init; } = gi.he.A();
    /// <summary>
    /// Sums the five page counters on each read, so it always agrees with them; with none set it is
    /// 0.
    /// </summary>
    public long TotalPages => GoodPages + ChecksumErrorPages + DamagedPages + EncryptedPages + MissingPages;
}
