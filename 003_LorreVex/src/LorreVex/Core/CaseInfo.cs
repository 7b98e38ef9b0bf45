namespace LorreVex.Core;

/// <summary>The details of one case, as the intake form fills them and the reports print them.</summary>
public sealed class CaseInfo
{
    public string CaseId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Company { get; set; } = "";
    public string Technician { get; set; } = "";
    public string RansomwareExtension { get; set; } = "";
    public DateTime? IncidentDate { get; set; }
    public string Notes { get; set; } = "";
    public string RecoveryNotes { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public string OriginalDatabase { get; set; } = "";
    public string ReferenceDatabase { get; set; } = "";
    /// <summary>The damaged files taken in as evidence.</summary>
    public List<EvidenceFile> OriginalFiles { get; set; } = new();
    /// <summary>The known-good reference files taken in.</summary>
    public List<EvidenceFile> ReferenceFiles { get; set; } = new();
}

/// <summary>One file taken into a case: where it came from, its copy in the case (if copied) and its SHA-256.</summary>
public sealed class EvidenceFile
{
    public string SourcePath { get; set; } = "";
    public string? CasePath { get; set; }
    public string Sha256 { get; set; } = "";
}
