using System.Collections.ObjectModel;
using System.Linq;
using LorreVex.Core;
using LorreVex.Engine.Analysis;
using LorreVex.Validation;

namespace LorreVex.UI.ViewModels;

public sealed record StatusCard(string Title, string Value, string Detail, string Tone);
public sealed record CaseRow(string CaseId, string Customer, string Company, string Created, string Root);
public sealed record WorkflowStep(int Number, string Title, string State);

/// <summary>
/// Home screen: status cards, the numbered workflow task list and the recent cases.
/// </summary>
public sealed class DashboardViewModel : PageViewModel
{
    private readonly RelayCommand _go;
    private readonly RelayCommand _openCase;
    private string _headline = AppText.Dash_Readiness;

    public DashboardViewModel(ShellViewModel shell) : base(shell)
    {
        // A null or non-string parameter navigates to the intake page.
        _go = new RelayCommand(o => Shell.Navigate(o as string ?? AppText.Page_Intake));
        _openCase = new RelayCommand(o => GuardSync("Open case", () =>
        {
            // Parameters that are not a CaseRow do nothing.
            if (o is CaseRow r)
            {
                Session.OpenCase(r.Root);
                Shell.Navigate(AppText.Page_Report);
            }
        }));
    }

    public RelayCommand GoCommand => _go;
    public RelayCommand OpenCaseCommand => _openCase;
    public ObservableCollection<StatusCard> Cards { get; } = new();
    public ObservableCollection<WorkflowStep> Workflow { get; } = new();
    public ObservableCollection<CaseRow> RecentCases { get; } = new();
    public string Headline { get => _headline; private set => Set(ref _headline, value); }

    public override void Refresh()
    {
        var s = Session;
        var a = s.Analysis;
        // Each refresh clears and rebuilds every collection from the current session.
        Cards.Clear();
        // Prefers the database name from the boot data; without it, falls back to the damaged file
        // count, e.g. 3 files gives "3 " plus the damaged text.
        Cards.Add(new StatusCard(AppText.Dash_Card_Database,
            a?.Boot?.DatabaseName ?? (s.DamagedFiles.Count > 0
                ? s.DamagedFiles.Count + " " + AppText.Dash_Card_Database_Damaged
                : AppText.Dash_Card_Database_None),
            a?.VersionText ?? AppText.Dash_Card_Database_Empty,
            a != null ? AppText.CardTone_Success : AppText.CardTone_Warning));
        // Encryption indicators outrank damage findings. Any Critical or High finding reads as
        // damage, but only encryption or a Critical finding sets the danger tone, so High-only
        // findings keep the success tone.
        Cards.Add(new StatusCard(AppText.Dash_Card_Encryption,
            a == null ? AppText.Dash_Card_Encryption_NoScan
                : a.Encryption.IndicatorsFound ? AppText.Dash_Card_Encryption_Encrypted
                : a.Findings.Count(f => f.Severity is Severity.Critical or Severity.High) > 0
                    ? AppText.Dash_Card_Encryption_Damage
                    : AppText.Dash_Card_Encryption_Clear,
            a == null ? AppText.Dash_Card_Encryption_NoScanDetail
                : a.Findings.Count(f => f.Severity == Severity.Critical) + " " + AppText.Dash_Card_Encryption_Critical + "  ~  "
                + a.Findings.Count(f => f.Severity == Severity.High) + " " + AppText.Dash_Card_Encryption_Suspicious,
            a == null ? AppText.CardTone_Warning
                : a.Encryption.IndicatorsFound || a.Findings.Count(f => f.Severity == Severity.Critical) > 0
                    ? AppText.CardTone_Danger : AppText.CardTone_Success));
        var tableCount = a?.Tables.Count() ?? 0;
        Cards.Add(new StatusCard(AppText.Dash_Card_Tables,
            a == null ? AppText.Dash_Card_Tables_NoScan : tableCount.ToString(),
            a == null
                ? AppText.Dash_Card_Tables_WillCount
                : Fmt(AppText.Fmt_Tables_AutoDetailLong,
                      a.Tables.Count(t => t.Status == ComponentStatus.MetadataFound),
                      a.Tables.Count(t => t.Status == ComponentStatus.Suspicious)),
            AppText.CardTone_Info));
        // Rows recovered are summed across every result, e.g. 120 and 30 show 150.
        Cards.Add(new StatusCard(AppText.Dash_Card_Recovered,
            s.Results.Count == 0 ? AppText.Dash_Card_Tables_NoScan : s.Results.Sum(r => r.RowsRecovered).ToString(AppText.Fmt_N0),
            s.Results.Count > 0 ? Fmt(AppText.Fmt_Recovered_Detail, s.Results.Count) : AppText.Dash_Card_Tables_WillCount,
            s.Results.Count == 0 ? AppText.CardTone_Warning : AppText.CardTone_Success));
        // Only a Pass status gets the success tone; Warning, Fail and Escalate all use the warning
        // tone.
        Cards.Add(new StatusCard(AppText.Dash_Card_Validation,
            s.Validation == null ? AppText.Dash_Card_Encryption_NoScan : FinalStatusLabel(s.Validation.Status),
            s.Validation != null
                ? Fmt(AppText.Fmt_Validation_ChecksDetail, s.Validation.Checks.Count(c => c.Passed), s.Validation.Checks.Count)
                : AppText.Dash_Card_Encryption_NoScanDetail,
            s.Validation == null ? AppText.CardTone_Warning : s.Validation.Status == FinalStatus.Pass ? AppText.CardTone_Success : AppText.CardTone_Warning));
        OnPropertyChanged(nameof(Cards));

        Workflow.Clear();
        var hasDamaged = s.DamagedFiles.Count > 0;
        var hasAnalysis = a != null;
        var hasMap = s.ReferenceCatalog != null;
        var hasMappings = s.Mappings.Count > 0;
        var hasExport = s.Results.Count > 0;
        var hasValidation = s.Validation != null;

        Workflow.Add(new WorkflowStep(1, AppText.Dash_Step_PickFiles, Why(hasDamaged, true)));
        Workflow.Add(new WorkflowStep(2, AppText.Dash_Step_AutoDetect, Why(hasAnalysis, hasDamaged)));
        Workflow.Add(new WorkflowStep(3, AppText.Dash_Step_ReviewStructures, Why(hasAnalysis, hasDamaged)));
        // Marked done once either table mappings or exported results exist, even if the other is
        // still empty.
        Workflow.Add(new WorkflowStep(4, AppText.Dash_Step_FixFilesCheck, Why(hasExport || hasMappings, hasAnalysis)));
        Workflow.Add(new WorkflowStep(5, AppText.Dash_Step_LoadMap, Why(hasMap, hasAnalysis)));
        Workflow.Add(new WorkflowStep(6, AppText.Dash_Step_MatchTables, Why(hasMappings, hasMap)));
        Workflow.Add(new WorkflowStep(7, AppText.Dash_Step_SaveTables, Why(hasExport, hasAnalysis)));
        // Header repairs and DBCC repairs are counted together; one entry in either list marks the
        // step done.
        Workflow.Add(new WorkflowStep(8, AppText.Dash_Step_FixHeader, Why(s.HeaderRepairs.Count + s.DbccRepairs.Count > 0, hasAnalysis)));
        Workflow.Add(new WorkflowStep(9, AppText.Dash_Step_VerifyData, Why(hasValidation, hasExport)));
        Workflow.Add(new WorkflowStep(10, AppText.Dash_Step_MakeReport, Why(hasExport, hasAnalysis)));
        // Passes false as done, so this step only ever shows Ready or Waiting.
        Workflow.Add(new WorkflowStep(11, AppText.Dash_Step_Escape, Why(false, hasAnalysis)));

        RecentCases.Clear();
        // Keeps the first twelve entries in the order CaseFolder.List returns them.
        foreach (var (ci, root) in CaseFolder.List(Session.Settings.CasesRoot).Take(12))
        {
            RecentCases.Add(new CaseRow(ci.CaseId, ci.CustomerName, ci.Company,
                ci.CreatedUtc.ToLocalTime().ToString(AppText.Fmt_DateYmdHm), root));
        }
        Headline = a == null ? AppText.Dash_Headline_Empty
            : a.Encryption.IndicatorsFound ? AppText.Dash_Headline_Encrypted : AppText.Dash_Headline_Ready;
        OnPropertyChanged(nameof(RecentCases));
    }

    /// <summary>
    /// Any status not listed maps to the not-yet-recovered label.
    /// </summary>
    public static string FinalStatusLabel(FinalStatus s) => s switch
    {
        FinalStatus.Pass => AppText.Fin_Status_Recovered_Pass,
        FinalStatus.Warning => AppText.Fin_Status_Recovered_Warning,
        FinalStatus.Fail => AppText.Fin_Status_Not_Recovered,
        FinalStatus.Escalate => AppText.Fin_Status_Escalate,
        _ => AppText.Fin_Status_Not_Yet_Recovered,
    };

    /// <summary>
    /// Done takes precedence over readiness: Why(true, false) gives Done, Why(false, true) Ready,
    /// and Why(false, false) Waiting.
    /// </summary>
    internal static string Why(bool done, bool canDo) => done ? AppText.Dash_Step_Done : canDo ? AppText.Dash_Step_Ready : AppText.Dash_Step_Waiting;
}
