namespace LorreVex.Storage;

/// <summary>What a disk scan found: the order here is the order finds are listed in.</summary>
public enum FoundKind
{
    /// <summary>A data file (.mdf/.ndf) with its file header or boot page.</summary>
    DataFile,

    /// <summary>A log file: only its file header page is a page; the log blocks are not.</summary>
    LogFile,

    /// <summary>Pages of a file whose header was not found (deleted, overwritten or moved).</summary>
    Fragment,

    /// <summary>The pages of a data file inside a plain backup.</summary>
    Backup,

    /// <summary>A backup file carved as bytes (<see cref="FoundDatabase.RawExtents"/>).</summary>
    BackupFile,

    /// <summary>Kinds the disk-tool screen names; the scanner does not set them.</summary>
    Sqlite,
    Lab,
    Demo,

    /// <summary>The disk-tool screen's names for the same finds.</summary>
    Customer = DataFile,
    User = Fragment,
}
