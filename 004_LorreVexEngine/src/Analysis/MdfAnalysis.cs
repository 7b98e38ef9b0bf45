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

    // The name the export plan uses for a table it can recover.
    Recovered = Healthy,
}
