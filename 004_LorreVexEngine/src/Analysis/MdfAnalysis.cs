using LorreVex.Engine.Catalog;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;

namespace LorreVex.Engine.Analysis;

public enum ComponentKind
{
    FileHeader,
    BootPage,
    SystemMetadata,
    AllocationMaps,
    Table,
    UnidentifiedObject,
    /// <summary>One system base table of the catalog, checked page by page on its own.</summary>
    SystemObject,

    // The command-line report's name for the objects whose data pages no catalog table owns.
    UserTable = UnidentifiedObject,
}

public enum ComponentStatus
{
    /// <summary>
    /// Value 0, so an unassigned ComponentStatus reads as Healthy, not Unknown.
    /// </summary>
    Healthy,
    Recoverable,
    PartiallyCorrupted,
    Damaged,
    EncryptedUnreadable,
    Missing,
    Empty,
    Unknown,
    /// <summary>Rebuilt by a repair.</summary>
    Rebuilt,

    // The callers' other names for the same statuses.
    Ok = Healthy,
    Recovered = Healthy,
    MetadataFound = Healthy,
    Suspect = Recoverable,
    Suspicious = Recoverable,
    Partial = PartiallyCorrupted,
    NotAllocated = Empty,
}
