namespace LorreVex.UI.ViewModels;

/// <summary>Texts of the dashboard. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class AppText
{
    public const string CardTone_Danger = "Danger";
    public const string CardTone_Info = "Info";
    public const string CardTone_Success = "Success";
    public const string CardTone_Warning = "Warning";
    public const string Dash_Card_Database = "";
    public const string Dash_Card_Database_Damaged = "";
    public const string Dash_Card_Database_Empty = "";
    public const string Dash_Card_Database_None = "";
    public const string Dash_Card_Encryption = "";
    public const string Dash_Card_Encryption_Clear = "";
    public const string Dash_Card_Encryption_Critical = "";
    public const string Dash_Card_Encryption_Damage = "";
    public const string Dash_Card_Encryption_Encrypted = "";
    public const string Dash_Card_Encryption_NoScan = "";
    public const string Dash_Card_Encryption_NoScanDetail = "";
    public const string Dash_Card_Encryption_Suspicious = "";
    public const string Dash_Card_Recovered = "";
    public const string Dash_Card_Tables = "";
    public const string Dash_Card_Tables_NoScan = "";
    public const string Dash_Card_Tables_WillCount = "";
    public const string Dash_Card_Validation = "";
    public const string Dash_Headline_Empty = "";
    public const string Dash_Headline_Encrypted = "";
    public const string Dash_Headline_Ready = "";
    public const string Dash_Readiness = "";
    public const string Dash_Step_AutoDetect = "";
    public const string Dash_Step_Done = "Done";
    public const string Dash_Step_Escape = "";
    public const string Dash_Step_FixFilesCheck = "";
    public const string Dash_Step_FixHeader = "";
    public const string Dash_Step_LoadMap = "";
    public const string Dash_Step_MakeReport = "";
    public const string Dash_Step_MatchTables = "";
    public const string Dash_Step_PickFiles = "";
    public const string Dash_Step_Ready = "Ready";
    public const string Dash_Step_ReviewStructures = "";
    public const string Dash_Step_SaveTables = "";
    public const string Dash_Step_VerifyData = "";
    public const string Dash_Step_Waiting = "Waiting";
    public const string Fin_Status_Escalate = "";
    public const string Fin_Status_Not_Recovered = "";
    public const string Fin_Status_Not_Yet_Recovered = "";
    public const string Fin_Status_Recovered_Pass = "";
    public const string Fin_Status_Recovered_Warning = "";
    public const string Fmt_DateYmdHm = "yyyy-MM-dd HH:mm";
    public const string Fmt_N0 = "N0";
    public const string Fmt_Recovered_Detail = "";
    public const string Fmt_Tables_AutoDetailLong = "";
    public const string Fmt_Validation_ChecksDetail = "";
    public const string Page_Intake = "Open";
    public const string Page_Report = "Reports";
}
