namespace LorreVex.Repair;

/// <summary>The outcome of attaching and checking a working copy.</summary>
/// <param name="Attached">The attached.</param>
/// <param name="DatabaseName">The name of the database.</param>
/// <param name="Messages">The messages.</param>
/// <param name="Dbcc">The dbcc.</param>
/// <param name="DbccClean">The dbcc clean.</param>
/// <param name="RowCounts">The row counts.</param>
/// <param name="RefusedReason">The refused reason.</param>
public sealed record AttachResult(bool Attached, string DatabaseName, List<string> Messages, List<string> Dbcc, bool DbccClean, Dictionary<string, long> RowCounts, string? RefusedReason = null);
