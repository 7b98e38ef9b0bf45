namespace LorreVex.Engine.Records;

/// <summary>A row that is no longer visible in a live page, where it was found and why.</summary>
public sealed record DeletedRecord(RecoveredRow Row, DeletedSource Source, string Note);

/// <summary>What a deleted-record scan looked at and found.</summary>
public sealed class DeletedScanStats
{
    public long PagesScanned;
    public long GhostRecords;
    public long DeallocatedPageRows;
    public long FreeSpaceCandidates;
    public long Rejected;
    public long ResidualCopiesOfLiveRows;
}
