namespace LorreVex.UI.ViewModels;

/// <summary>Texts of the reports and logs pages. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class LocalizationManager
{
    public const string Culture = "Report";
    public const string EvidenceChainIntact = "";
    public const string EvidenceChainTampered = "";
    public const string EvidenceJsonlFile = "evidence.jsonl";
    public const string GenerateReports = "";
    public const string ImportantUnlicensed = "";
    public const string OpenCaseFirst = "";
    public const string PickReportFolder = "";
    public const string PlanAssumptionUnknown = "";
    public const string PrefixVerificationReportedProducesCulture = "";
    public const string ReportsWrittenPrefix = "";
    public const string ReportsWrittenSuffix = "";
}
