/*
 * Rebuilds the dashboard's display data from the shared Session each time Refresh runs: five
 * status cards, an eleven-step workflow list, a headline, and up to twelve recent cases read from
 * the cases folder. Refresh clears and refills each collection instead of updating entries in
 * place. Two commands let the view navigate to a page named by the command parameter, or open a
 * case row's folder and jump to the report page. StepState and FinalStatusLabel turn progress
 * flags and validation results into AppText strings.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LorreVex.Core;
using LorreVex.Engine.Analysis;
using LorreVex.Validation;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// Tone carries one of the AppText.CardTone_* strings picked in Refresh.
/// </summary>
public sealed record StatusCard(string Title, string Value, string Detail, string Tone);
/// <summary>
/// Created is already formatted local time text, and Root is the folder path later handed to
/// Session.OpenCase.
/// </summary>
public sealed record CaseRow(string CaseId, string Customer, string Company, string Created, string Root);
/// <summary>
/// State is always one of the three strings returned by StepState.
/// </summary>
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
        // A null or non-string parameter falls back to the intake page.
        _go = new RelayCommand(o => Shell.Navigate(o as string ?? AppText.Page_Intake));
        // Runs inside GuardSync under the label "Open case"; a parameter that is not a CaseRow
        // does nothing.
        _openCase = new RelayCommand(o => GuardSync("Open case", () =>
        {
            if (o is CaseRow r)
            {
                // The session switches to the chosen case before navigation, so the report page is
                // reached with that case open.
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
        var analysis = Session.Analysis;
        Cards.Clear();
        // The value prefers the boot database name; without it, three damaged files show as "3 "
        // plus the damaged text. The tone is Success whenever an analysis exists.
        Cards.Add(new StatusCard(AppText.Dash_Card_Database,
            analysis?.Boot?.DatabaseName ?? (Session.DamagedFiles.Count > 0
                ? Session.DamagedFiles.Count + " " + AppText.Dash_Card_Database_Damaged
                : AppText.Dash_Card_Database_None),
            analysis?.VersionText ?? AppText.Dash_Card_Database_Empty,
            analysis != null ? AppText.CardTone_Success : AppText.CardTone_Warning));
        // Checks run in order: no scan, then encryption indicators, then any Critical or High
        // finding, else clear. The tone is Danger only for indicators or Critical findings, so
        // High-only findings show the damage text with a Success tone.
        Cards.Add(new StatusCard(AppText.Dash_Card_Encryption,
            analysis == null ? AppText.Dash_Card_Encryption_NoScan
                : analysis.Encryption.IndicatorsFound ? AppText.Dash_Card_Encryption_Encrypted
                : analysis.Findings.Count(f => f.Severity is Severity.Critical or Severity.High) > 0
                    ? AppText.Dash_Card_Encryption_Damage
                    : AppText.Dash_Card_Encryption_Clear,
            analysis == null ? AppText.Dash_Card_Encryption_NoScanDetail
                : analysis.Findings.Count(f => f.Severity == Severity.Critical) + " " + AppText.Dash_Card_Encryption_Critical + "  ~  "
                + analysis.Findings.Count(f => f.Severity == Severity.High) + " " + AppText.Dash_Card_Encryption_Suspicious,
            analysis == null ? AppText.CardTone_Warning
                : analysis.Encryption.IndicatorsFound || analysis.Findings.Count(f => f.Severity == Severity.Critical) > 0
                    ? AppText.CardTone_Danger : AppText.CardTone_Success));
        // Falls back to 0 when there is no analysis; Tables is enumerated again for the detail
        // counts.
        var tableCount = analysis?.Tables.Count() ?? 0;
        Cards.Add(new StatusCard(AppText.Dash_Card_Tables,
            analysis == null ? AppText.Dash_Card_Tables_NoScan : tableCount.ToString(),
            analysis == null
                ? AppText.Dash_Card_Tables_WillCount
                : Fmt(AppText.Fmt_Tables_AutoDetailLong,
                      analysis.Tables.Count(t => t.Status == ComponentStatus.MetadataFound),
                      analysis.Tables.Count(t => t.Status == ComponentStatus.Suspicious)),
            AppText.CardTone_Info));
        // Sums RowsRecovered across all results, so two results of 1,000 and 250 rows show 1,250
        // with the N0 format. It reuses the Tables card's placeholder strings when there are no
        // results.
        Cards.Add(new StatusCard(AppText.Dash_Card_Recovered,
            Session.Results.Count == 0 ? AppText.Dash_Card_Tables_NoScan : Session.Results.Sum(r => r.RowsRecovered).ToString(AppText.Fmt_N0),
            Session.Results.Count > 0 ? Fmt(AppText.Fmt_Recovered_Detail, Session.Results.Count) : AppText.Dash_Card_Tables_WillCount,
            Session.Results.Count == 0 ? AppText.CardTone_Warning : AppText.CardTone_Success));
        // Only Pass gets the Success tone; every other status, including Fail and Escalate, shows
        // Warning.
        Cards.Add(new StatusCard(AppText.Dash_Card_Validation,
            Session.Validation == null ? AppText.Dash_Card_Encryption_NoScan : FinalStatusLabel(Session.Validation.Status),
            Session.Validation != null
                ? Fmt(AppText.Fmt_Validation_ChecksDetail, Session.Validation.Checks.Count(c => c.Passed), Session.Validation.Checks.Count)
                : AppText.Dash_Card_Encryption_NoScanDetail,
            Session.Validation == null ? AppText.CardTone_Warning : Session.Validation.Status == FinalStatus.Pass ? AppText.CardTone_Success : AppText.CardTone_Warning));
        OnPropertyChanged(nameof(Cards));

        Workflow.Clear();
        // These flags are computed once, so every step below reads the same snapshot of the
        // session.
        var hasDamaged = Session.DamagedFiles.Count > 0;
        var hasAnalysis = analysis != null;
        var hasMap = Session.ReferenceCatalog != null;
        var hasMappings = Session.Mappings.Count > 0;
        var hasExport = Session.Results.Count > 0;
        var hasValidation = Session.Validation != null;

        // Step 1 can never be Waiting, because its canDo is fixed at true.
        Workflow.Add(new WorkflowStep(1, AppText.Dash_Step_PickFiles, StepState(hasDamaged, true)));
        Workflow.Add(new WorkflowStep(2, AppText.Dash_Step_AutoDetect, StepState(hasAnalysis, hasDamaged)));
        Workflow.Add(new WorkflowStep(3, AppText.Dash_Step_ReviewStructures, StepState(hasAnalysis, hasDamaged)));
        // Step 4 counts as done if either exports or table mappings exist.
        Workflow.Add(new WorkflowStep(4, AppText.Dash_Step_FixFilesCheck, StepState(hasExport || hasMappings, hasAnalysis)));
        Workflow.Add(new WorkflowStep(5, AppText.Dash_Step_LoadMap, StepState(hasMap, hasAnalysis)));
        Workflow.Add(new WorkflowStep(6, AppText.Dash_Step_MatchTables, StepState(hasMappings, hasMap)));
        Workflow.Add(new WorkflowStep(7, AppText.Dash_Step_SaveTables, StepState(hasExport, hasAnalysis)));
        // Done once any header or DbccRepairs entry has been recorded.
        Workflow.Add(new WorkflowStep(8, AppText.Dash_Step_FixHeader, StepState(Session.HeaderRepairs.Count + Session.DbccRepairs.Count > 0, hasAnalysis)));
        Workflow.Add(new WorkflowStep(9, AppText.Dash_Step_VerifyData, StepState(hasValidation, hasExport)));
        Workflow.Add(new WorkflowStep(10, AppText.Dash_Step_MakeReport, StepState(hasExport, hasAnalysis)));
        // Step 11 is never Done; it is Ready once an analysis exists.
        Workflow.Add(new WorkflowStep(11, AppText.Dash_Step_Escape, StepState(false, hasAnalysis)));

        RecentCases.Clear();
        // Only the first twelve entries, in the order CaseFolder.List returns them, are shown.
        foreach (var (info, root) in CaseFolder.List(Session.Settings.CasesRoot).Take(12))
        {
            RecentCases.Add(new CaseRow(info.CaseId, info.CustomerName, info.Company,
                info.CreatedUtc.ToLocalTime().ToString(AppText.Fmt_DateYmdHm), root));
        }
        Headline = analysis == null ? AppText.Dash_Headline_Empty
            : analysis.Encryption.IndicatorsFound ? AppText.Dash_Headline_Encrypted : AppText.Dash_Headline_Ready;
        OnPropertyChanged(nameof(RecentCases));
    }

    /// <summary>
    /// Any status value not listed here falls through to the "not yet recovered" label.
    /// </summary>
    public static string FinalStatusLabel(FinalStatus status) => status switch
    {
        FinalStatus.Pass => AppText.Fin_Status_Recovered_Pass,
        FinalStatus.Warning => AppText.Fin_Status_Recovered_Warning,
        FinalStatus.Fail => AppText.Fin_Status_Not_Recovered,
        FinalStatus.Escalate => AppText.Fin_Status_Escalate,
        _ => AppText.Fin_Status_Not_Yet_Recovered,
    };

    /// <summary>
    /// Done takes precedence over readiness: StepState(true, false) gives Done, StepState(false, true)
    /// Ready, and StepState(false, false) Waiting.
    /// </summary>
    internal static string StepState(bool done, bool canDo) => done ? AppText.Dash_Step_Done : canDo ? AppText.Dash_Step_Ready : AppText.Dash_Step_Waiting;
}
