namespace LorreVex.Reporting;

/// <summary>Texts of the recover page. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class Strings
{
    public const string Bad = "Bad";
    public const string CouldNotRead = "Could not read: ";
    public const string CouldNotUpdate = "";
    public const string Empty = "";
    public const string Folder = "";
    public const string Neutral = "Neutral";
    public const string NoOutputFolder = "";
    public const string Ok = "Ok";
    public const string Recovered_2 = "_Recovered";
    public const string RemainingOnly = "";
    public const string ScriptOnly = "Script only";
    public const string Setup = "";
    public const string SummaryDone = "";
    public const string SummaryRecovered = "";
    public const string SummaryRemaining = "";
    public const string SummarySelected = "";
    public const string SummaryTables = "";
    public const string Warn = "Warn";
    public const string WriteAndScript = "Write and script";
    public const string WriteToTargetServer = "Write to target server";
}
