using System;

namespace LorreVex.Engine.Catalog;

/// <summary>
/// Database file: identifiers, GUID, names, and size in pages.
/// </summary>
public sealed record SqlDatabaseFile(
    int FileId,
    byte FileType,
    int GroupId,
    Guid FileGuid,
    string LogicalName,
    string PhysicalName,
    int SizePages)
{
    /// <summary>
    /// True when FileType denotes a transaction log file.
    /// </summary>
    public bool IsLog => FileType is 1;
}
