using System.Collections.Generic;

namespace LorreVex.Engine.Analysis;

/// <summary>
/// Summary of one physical database file, for reports.
/// </summary>
public sealed record FileSummary(
    string Name,
    string Path,
    long Length,
    long Pages,
    int FileId,
    string FileIdEvidence,
    bool IsLog,
    string LogicalName,
    IReadOnlyDictionary<string, long> PageStates,
    long TrailingBytes);
