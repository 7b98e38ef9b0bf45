namespace LorreVex.UI.ViewModels;

/// <summary>Texts of the recover page and the disk scan rows. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class Strings
{
    public const string EndPss = "";
    public const string LocalDemo = "";
    public const string LocalPrincipal = "";
    public const string LocalSecondary = "";
    public const string NotTried = "";
    public const string OutputFolder = "";
    public const string PickLiveDatabaseFirst = "";
    public const string PuttingKeysBack = "";
    public const string Recovering = "Running…";
    public const string RecoverTitle = "";
    public const string ReindexTitle = "";
    public const string RootError = "";
    public const string RootPage = "";
    public const string ServerBuild = "";
    public static string SwitchOffCheckQuestion(string name) => "";
    public const string TakingKeysOff = "";
    public static string TurnKeysOffQuestion(string name) => "";
}
