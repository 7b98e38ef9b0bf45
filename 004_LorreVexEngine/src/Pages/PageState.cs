using System.Buffers.Binary;

namespace LorreVex.Engine.Pages;

public enum PageState : byte
{
    /// <summary>
    /// Value 0, so an unassigned PageState reads as Valid.
    /// </summary>
    Valid,
    Empty,
    ChecksumError,
    StructureError,
    Misplaced,
    EncryptedLooking,
    Damaged,
    Unreadable,
    /// <summary>The torn-page labels of the sectors disagree.</summary>
    TornWrite,

    // The readers' other names for the same states.
    Healthy = Valid,
    Ok = Valid,
    Present = Valid,
    Clean = Valid,
    PageVerified = Valid,
    NotChecksummed = Valid,
    Type1 = Valid,
    Type2 = ChecksumError,
    Estimated = ChecksumError,
    ChecksumMismatch = ChecksumError,
    Grouped = TornWrite,
    Unused = Empty,
    Damaged_Structure = Misplaced,
    Truncated = Unreadable,
}
