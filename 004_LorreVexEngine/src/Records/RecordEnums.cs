using System.Buffers.Binary;

namespace LorreVex.Engine.Records;

/// <summary>Source of a fully reconstructed logical row.</summary>
public enum RowOrigin : byte
{
    /// <summary>From a slot in a live data page.</summary>
    Live,
    /// <summary>From a ghost/deleted slot in a live data page.</summary>
    Ghost,
    /// <summary>From a data page with deallocated header metadata.</summary>
    Deallocated,
    HeapDirect,       // read straight from a data page's slot
    LobLeaf,          // read from an LOB_DATA/ROW_OVERFLOW page in an index
    IndexKeyOnly,     // reconstructed solely from index pages
    ForwardedStub,    // resolved through a forwarding stub page
    /// <summary>
    /// Rows found on a page with no slot pointing at them, such as deleted ones.
    /// </summary>
    SlotFallback,     // page had the row but no slot referenced it

    // The other names callers use for the first three.
    Allocated = Live,
    GhostRecord = Ghost,
    DeallocatedPage = Deallocated,
}

/// <summary>
/// Per-value decode state. Distinguishes structural facts (LOB chain missing /
/// short / cross-object-bound) from decoder failures (Undecodable).
/// </summary>
public enum ValueState : byte
{
    /// <summary>
    /// Value 0, so an unset ValueState reads as Ok; values are implicit, so member order fixes each
    /// stored byte.
    /// </summary>
    Ok,
    Null,
    /// <summary>Column had no slot in the row (dropped column or truncated record).</summary>
    Missing,
    /// <summary>Required LOB continuation page could not be located.</summary>
    LobIncomplete,
    /// <summary>Continuation TEXT found but its metadata ties it to another object — never merged.</summary>
    LobUnreadable,
    /// <summary>Bytes present but the codec could not decode (unknown code page / bad binary shape).</summary>
    Undecodable,

    // The other names the readers and sinks use.
    None = Null,
    Empty = Null,
    Unknown = Missing,
    LockFlag = Missing,
    Unreadable = Undecodable,
    Pending = LobUnreadable,
    Present = Ok,
    Loaded = Ok,
}

/// <summary>Why the row is no longer visible in a live page.</summary>
public enum DeletedSource
{
    /// <summary>
    /// Pairs with RowOrigin.Ghost, as DeallocatedPage pairs with RowOrigin.Deallocated; FreeSpace
    /// has no RowOrigin member.
    /// </summary>
    GhostRecord,
    DeallocatedPage,
    /// <summary>Stale bytes in file but the row was removed from the logical structure.</summary>
    FreeSpace,
    FreeSpaceCandidate = FreeSpace,
    // The recovery runner's name for rows found by their record header in free space: the table
    // reader already yields the ghost and deallocated rows.
    FrameArmHeader = FreeSpace,
}
