/*
 * Two page view models over the shared Session. The reports page gathers case data, analysis,
 * repairs, results and evidence into one report input. It writes the selected formats on a worker
 * thread, then logs the produced file names and lists them newest first. The logs page lists
 * recent evidence entries and checks the evidence file's hash chain for the open case.
 */
using System.Collections.ObjectModel;
using System.IO;
using LorreVex.Reports;

namespace LorreVex.UI.ViewModels;

/// <summary>Turns the recovery trail into a client-ready report set (PDF, HTML and JSON).</summary>
public sealed class ReportsViewModel : PageViewModel
{
    /// <summary>
    /// Enabled only once Session.Analysis exists; Refresh re-evaluates that condition, so it must
    /// be called after analysis completes.
    /// </summary>
    private readonly AsyncRelayCommand generateCommand;
    private readonly ObservableCollection<string> files = new();
    /// <summary>
    /// Defaults produce PDF and HTML but not JSON.
    /// </summary>
    private bool pdf = true, html = true, json;

    public ReportsViewModel(ShellViewModel shell) : base(shell)
    {
        generateCommand = new AsyncRelayCommand(GenerateAsync, () => Session.Analysis is not null);
        // Non-string parameters are ignored, so a bound item that is not a path does nothing.
        OpenCommand = new RelayCommand(p => { if (p is string f) Session.Ui.OpenPath(f); });
    }

    public AsyncRelayCommand GenerateCommand => generateCommand;
    public RelayCommand OpenCommand { get; }

    public bool Pdf { get => pdf; set => pdf = value; }
    public bool Html { get => html; set => html = value; }
    public bool Json { get => json; set => json = value; }
    public ObservableCollection<string> Files => files;

    public override void Refresh() => generateCommand.Refresh();

    private Task GenerateAsync() => Guard(LocalizationManager.GenerateReports, async () =>
    {
        // Uses the open case's Reports folder; with no case the user picks one, and cancelling the
        // picker aborts generation by throwing.
        var folder = Session.Case?.Reports ?? Session.Ui.PickFolder(LocalizationManager.PickReportFolder)
                     ?? throw new OperationCanceledException();
        // Each ticked option adds its flag, e.g. Pdf and Json give Pdf | Json; with nothing ticked
        // the method returns without writing anything.
        var formats = (Pdf ? ReportFormats.Pdf : 0) | (Html ? ReportFormats.Html : 0)
                      | (Json ? ReportFormats.Json : 0);
        if (formats == 0) return;

        // Without an open case, a placeholder case is built whose original database lists the
        // damaged files joined by "; ".
        var input = new RecoveryReportInput
        {
            Case = Session.Case?.Info ?? new() { CaseId = LocalizationManager.PlanAssumptionUnknown, OriginalDatabase = string.Join("; ", Session.DamagedFiles) },
            Analysis = Session.Analysis, ReferenceName = Session.ReferenceDatabase?.Boot?.DatabaseName,
            Comparison = Session.Comparison, Mappings = Session.Mappings.ToList(), Plan = Session.Plan,
            Results = Session.Results.ToList(), Validation = Session.Validation,
            HeaderRepairs = Session.HeaderRepairs.ToList(), Patches = Session.WorkingCopy?.Patches.ToList() ?? new(),
            DbccRepairs = Session.DbccRepairs.ToList(),
            RecoveredDatabaseFile = Session.RecoveredDatabaseFile, Evidence = Session.Log.Entries,
            Edition = Session.License.Status.EditionName, Banner = Session.License.Status.IsLicensed ? null : LocalizationManager.ImportantUnlicensed,
        };
        // Building and writing the report runs off the calling thread.
        var produced = await Task.Run(
            () => ReportWriter.WriteAll(RecoveryReport.Build(input), folder, formats, LocalizationManager.Culture));

        Session.Log.Info(LocalizationManager.GenerateReports,
            LocalizationManager.PrefixVerificationReportedProducesCulture + string.Join("; ",
                produced.Select(Path.GetFileName)));
        // Inserting at index 0 keeps the newest files at the top, though each batch appears in
        // reverse order.
        foreach (var f in produced) files.Insert(0, f);
        Status = $"{LocalizationManager.ReportsWrittenPrefix}{Path.GetDirectoryName(produced[0])}{LocalizationManager.ReportsWrittenSuffix}";
    });
}

/// <summary>Renders the evidence trail and verifies its tamper-evident hash chain.</summary>
public sealed class LogsViewModel : PageViewModel
{
    private readonly ObservableCollection<string> lines = new();

    public LogsViewModel(ShellViewModel shell) : base(shell) =>
        VerifyCommand = new RelayCommand(Verify);

    public RelayCommand VerifyCommand { get; }
    public ObservableCollection<string> Lines => lines;

    public override void Refresh()
    {
        Lines.Clear();
        // Shows newest entries first, capped at 3000 lines.
        foreach (var entry in Session.Log.Entries.Reverse().Take(3000))
            Lines.Add(LorreVex.Core.EvidenceLog.FormatLine(entry));
    }

    private void Verify()
    {
        if (Session.Case is null) { Status = LocalizationManager.OpenCaseFirst; return; }
        // A null reason means the chain verified; otherwise the reason text is appended to the
        // tampered message.
        var reason = Core.EvidenceLog.Verify(Path.Combine(Session.Case.Logs, LocalizationManager.EvidenceJsonlFile));
        Status = reason is null ? LocalizationManager.EvidenceChainIntact
                                : LocalizationManager.EvidenceChainTampered + reason;
    }
}
