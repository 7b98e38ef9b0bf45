/*
 * Holds user-adjustable application settings, with defaults for the SQL instance, case root,
 * evidence copying and license endpoint; theme and engineer mode start off.
 */
namespace LorreVex.UI.ViewModels;

public sealed class AppSettings
{
    public string SqlInstance { get; set; } = ".";
    public string? SqlUser { get; set; }
    public string CasesRoot { get; set; } = Core.CaseFolder.DefaultCasesRoot;
    public bool CopyEvidenceIntoCase { get; set; } = true;
    public string LicenseEndpoint { get; set; } = Licensing.HttpsLicenseService.DefaultActivationUrl;
    public bool DarkTheme { get; set; }
    public bool EngineerMode { get; set; }
}
