/*
 * Drives the repair page for a damaged database: building and applying structural header-page
 * proposals, attaching a working copy to check it, running targeted repairs and running standalone
 * DBCC CHECKDB checks. Each action is a command wrapped by Guard or GuardSync with a localized
 * label, and most of them read or change the shared Session. BuildProposals fills bootProposal and
 * fileProposal, and ApplyProposals only writes what they hold, so proposals must be built before
 * they are applied. AutoRepairAsync chains analysis, working-copy creation, header repair, attach
 * and safe repair, stopping at the first step that fails.
 */
using System.Collections.ObjectModel;
using LorreVex.Engine.Catalog;
using LorreVex.Licensing;
using LorreVex.Repair;

namespace LorreVex.UI.ViewModels;

/// <summary>The safe-repair workbench: inspect, propose, and apply repairs to a working copy.</summary>
public sealed class RepairViewModel : PageViewModel
{
    private readonly AsyncRelayCommand auto;
    private readonly AsyncRelayCommand working;
    private readonly RelayCommand propose;
    private readonly RelayCommand apply;
    private readonly AsyncRelayCommand validate;
    private readonly AsyncRelayCommand safeRepair;
    private readonly AsyncRelayCommand advancedRepair;
    private readonly AsyncRelayCommand dbcc;
    /// <summary>
    /// Set by BuildProposals to null when page 9 of the damaged data file is already verified; read
    /// by ApplyProposals.
    /// </summary>
    private PageReconstruction? bootProposal;
    /// <summary>
    /// Set by BuildProposals to null when the damaged data file already has a header.
    /// </summary>
    private PageReconstruction? fileProposal;
    private string autoResult = "";
    private string autoTone = Loc.TextMuted();
    private string databaseName = "";
    private string dbccTarget = "";
    public RepairViewModel(ShellViewModel shell) : base(shell)
    {
        // Creating a working copy and the auto repair are enabled only while Session.DamagedFiles
        // is non-empty; Refresh re-evaluates both.
        working = new AsyncRelayCommand(() => Guard(Loc.TextGuardWorkingCopy(), () => Session.CreateWorkingCopyAsync()), () => Session.DamagedFiles.Count > 0);
        propose = new RelayCommand(() => GuardSync(Loc.TextGuardPropose(), BuildProposals));
        apply = new RelayCommand(() => GuardSync(Loc.TextGuardApply(), ApplyProposals));
        validate = new AsyncRelayCommand(() => Guard(Loc.TextGuardValidate(), () => AttachWorkingCopyAsync()));
        safeRepair = new AsyncRelayCommand(() => Guard(Loc.TextGuardSafeRepair(), () => RunDbccRepairAsync(RepairLevel.Safe)));
        advancedRepair = new AsyncRelayCommand(() => Guard(Loc.TextGuardAdvancedRepair(), () => RunDbccRepairAsync(RepairLevel.Advanced)));
        dbcc = new AsyncRelayCommand(() => Guard(Loc.TextGuardDbcc(), RunDbccAsync));
        auto = new AsyncRelayCommand(() => Guard(Loc.TextGuardAutoRepair(), AutoRepairAsync), () => Session.DamagedFiles.Count > 0);
    }

    /// <summary>The flagship "doctor" command: runs the whole repair pipeline unattended.</summary>
    public AsyncRelayCommand AutoCommand => auto;
    public ObservableCollection<string> AutoSteps { get; } = new();
    /// <summary>
    /// Raising AutoTone here as well keeps the tone binding in step whenever the message changes.
    /// </summary>
    public string AutoResult { get => autoResult; private set { Set(ref autoResult, value); OnPropertyChanged(nameof(AutoTone)); } }
    public string AutoTone { get => autoTone; private set => Set(ref autoTone, value); }

    /// <summary>
    /// Tone is set before the message so both are current when the result change is raised.
    /// </summary>
    private void ReportAuto(string tone, string message) { AutoTone = tone; AutoResult = message; }

    private async Task AutoRepairAsync()
    {
        // The auto pipeline needs the RepairSafe licence; without it the user is informed and
        // nothing else runs.
        if (!Session.License.Allows(Feature.RepairSafe))
        {
            Session.Ui.Inform("Feature not licensed", LicenseManager.Explain(Feature.RepairSafe));
            return;
        }
        AutoSteps.Clear();
        ReportAuto(Loc.TextMuted(), Loc.TextDbStepRunning());

        // Runs an analysis only when one is missing, then gives up if the analysis or the database
        // is still absent.
        if (Session.Analysis is null || Session.Database is null)
        {
            AutoSteps.Add(Loc.TextDbStepDatabaseAnalysisNotLoaded());
            await Session.AnalyzeAsync();
            if (Session.Analysis is null || Session.Database is null) { ReportAuto(Workspace.TextWarn(), Loc.TextDbStepRefusedAnalyzeDatabase()); return; }
        }

        if (Session.WorkingCopy is null)
        {
            AutoSteps.Add(Loc.TextDbStepCreatingWorkingCopy());
            await Session.CreateWorkingCopyAsync();
            if (Session.WorkingCopy is null) { ReportAuto(Loc.FriendlyAttention(), Loc.TextDbStepRefusedPreparingWorkingCopy()); return; }
        }

        AutoSteps.Add(Loc.TextDbStepDatabaseFiles() + string.Join(Workspace.TextComma(), Session.WorkingCopy.Files.Select(Path.GetFileName)));

        // 1) Reconstruct the header pages from the reference build when they are damaged.
        if (Session.Database.FileById(1) is { } dataFile && (dataFile.Header is null || dataFile.StateOf(9) != Engine.Pages.PageState.PageVerified)
                                                         && Session.HeaderRepairs.Count == 0)
        {
            // Rebuilding the header pages needs the reference database, so without it the run ends
            // as not recoverable.
            if (Session.ReferenceDatabase is null)
            {
                AutoSteps.Add(Loc.TextDbStepCatalogUnreadableNoReference());
                ReportAuto(Loc.FriendlyAttention(),
                    Loc.FriendlyNotRecoverable());
                return;
            }
            AutoSteps.Add(Loc.TextDbStepReferenceCatalogAvailable());
            // ApplyProposals can return without writing anything, for example when no proposal can
            // be applied or the user declines. The HeaderRepairs count checked below is what tells
            // whether anything was written.
            BuildProposals();
            ApplyProposals();
            if (Session.HeaderRepairs.Count == 0)
            {
                ReportAuto(Loc.FriendlyAttention(),
                    Loc.TextDbStepHeaderRepairFailed());
                return;
            }
            AutoSteps.Add(Loc.TextDbStepBootPageRecoveredFromReference());
        }
        else
        {
            AutoSteps.Add(Loc.TextDbStepHeaderFineNoRepairNeeded());
        }

        // 2) Attach the working copy and prove the data reads cleanly.
        AutoSteps.Add(Loc.TextDbStepAttachingWorkingCopyEmbedded());
        // The result is checked in order: a refusal, then an attach that did not happen, then a
        // clean DBCC result. Only an attached copy with errors goes on to page repair.
        var attach = await AttachWorkingCopyAsync();
        if (attach.RefusedReason is not null)
        {
            ReportAuto(Loc.FriendlyAttention(), Loc.TextDbStepAttachRefused() + attach.RefusedReason);
            return;
        }
        if (!attach.Attached)
        {
            ReportAuto(Workspace.TextWarn(), Loc.TextDbStepAttachOutcomeUnknown());
            return;
        }
        if (attach.DbccClean)
        {
            // The working copy is already clean - no page repair needed at all.
            ReportAuto("Ok", Workspace.Text() + attach.RowCounts.Count.ToString(Loc.TextNumberFormat()) + Loc.TextDbStepVerifiedRowsRead() + attach.RowCounts.Values.Sum().ToString(Loc.TextNumberFormat()) + Loc.TextDbStepDbccClean() + string.Join(Workspace.TextComma(), Session.WorkingCopy.Files.Select(Path.GetFileName)) + Loc.TextDbStepLorreVex());
            return;
        }

        // 3) Targeted page repair of the working copy, then prove the result.
        AutoSteps.Add(Loc.TextDbStepWorkingCopyNotCleanTryingTargeted());
        // RunDbccRepairAsync returns nothing and instead appends its result to
        // Session.DbccRepairs, so the last entry is read here. A null entry, or one without
        // CleanAfter, is reported as not clean.
        await RunDbccRepairAsync(RepairLevel.Safe);
        var result = Session.DbccRepairs.LastOrDefault();
        if (result is not null && result.CleanAfter)
            ReportAuto("Ok", Loc.TextDbStepRepairClean());
        else
            ReportAuto(Loc.FriendlyAttention(),
                Loc.TextDbStepRepairNotClean());
    }

    public AsyncRelayCommand WorkingCopyCommand => working;
    public RelayCommand ProposeCommand => propose;
    public RelayCommand ApplyCommand => apply;
    public AsyncRelayCommand ValidateCommand => validate;
    public AsyncRelayCommand SafeCommand => safeRepair;
    public AsyncRelayCommand AdvancedCommand => advancedRepair;
    public AsyncRelayCommand DbccCommand => dbcc;
    public ObservableCollection<ProposalRow> Proposals { get; } = new();
    public ObservableCollection<string> Output { get; } = new();

    /// <summary>
    /// Shows full working-copy paths, whereas the step log and the success message show file names
    /// only.
    /// </summary>
    public string WorkingCopyText => Session.WorkingCopy is null
        ? Loc.TextNone()
        : string.Join(Workspace.TextComma(), Session.WorkingCopy.Files);

    /// <summary>Database name used for the proposals and repairs; filled from the analysed boot page when empty.</summary>
    public string DatabaseName { get => databaseName; set => databaseName = value; }

    /// <summary>DBCC CHECKDB target database name.</summary>
    public string DbccTarget { get => dbccTarget; set => dbccTarget = value; }

    public override void Refresh()
    {
        OnPropertyChanged(nameof(WorkingCopyText));
        working.Refresh();
        auto.Refresh();
        // The name is filled from the analysed boot page only when it is exactly empty, so a
        // whitespace-only value is kept.
        if (DatabaseName.Length == 0 && Session.Analysis?.Boot?.DatabaseName is { } name)
        {
            DatabaseName = name;
            OnPropertyChanged(nameof(DatabaseName));
        }
    }

    // ------------------------------------------------------------------ proposal

    private void BuildProposals()
    {
        // Needs both an analysed database and a reference database; a missing one is reported as
        // an exception to the wrapping GuardSync.
        if (Session.Database is null) throw new InvalidOperationException(Loc.TextDbStepAnalyzeFirst());
        if (Session.ReferenceDatabase is null)
            throw new InvalidOperationException(Loc.TextDbStepStructuralProposalsNeedRef());
        var data = Session.ReferenceDatabase.FileById(1)
                   ?? throw new InvalidOperationException(Loc.TextDbStepReferenceHasNoDataFile());
        // Reads page 0 and page 9 of reference file 1 into page-sized buffers. Page 9 feeds the
        // boot-page proposal and page 0 feeds the file-header proposal.
        var referenceBoot = new byte[Engine.Pages.Page.Size];
        var referenceCatalog = new byte[Engine.Pages.Page.Size];
        data.Source.TryReadPage(0, referenceBoot);
        data.Source.TryReadPage(9, referenceCatalog);

        Proposals.Clear();
        // Uses the trimmed DatabaseName, or else the damaged file header's logical name, or else
        // an empty string.
        var name = string.IsNullOrWhiteSpace(DatabaseName)
            ? Session.Database.FileById(1)?.Header?.LogicalName ?? "" : DatabaseName.Trim();
        var damaged = Session.Database.FileById(1)!;
        bootProposal = damaged.StateOf(9) == Engine.Pages.PageState.PageVerified
            ? null
            : HeaderReconstructor.ProposeBootPage(Session.Database, referenceCatalog, name);
        fileProposal = damaged.Header is not null
            ? null
            : HeaderReconstructor.ProposeFileHeader(damaged, referenceBoot, name,
                Session.Analysis?.Catalog?.DatabaseFiles.FirstOrDefault(file => file.FileId == 1));
        // Null proposals are skipped. Each remaining proposal adds a title row, one row per field
        // and one row per warning, all with the seven ProposalRow columns.
        foreach (var proposal in new[] { bootProposal, fileProposal }.Where(proposal => proposal is not null).Cast<PageReconstruction>())
        {
            Proposals.Add(new ProposalRow("[" + proposal.Title + "]", "", "", "", "", "", proposal.CanApply ? "Structural - can apply" : "No proposal available"));
            foreach (var field in proposal.Fields)
                Proposals.Add(new ProposalRow(field.Field, field.Original, field.Detected, field.Reference, field.Proposed, field.Origin.ToString(), field.Validation));
            foreach (var warning in proposal.Warnings)
                Proposals.Add(new ProposalRow("warning", "", "", "", "", "", warning));
        }
        Status = bootProposal is null && fileProposal is null
            ? "No structural header repair is available."
            : "Structural proposals built (field-level, record-decoded).";
    }

    private void ApplyProposals()
    {
        if (!Session.License.Allows(Feature.RepairSafe))
        { Session.Ui.Inform("Feature not licensed", LicenseManager.Explain(Feature.RepairSafe)); return; }
        if (Session.WorkingCopy is null) throw new InvalidOperationException("Create a working copy first.");
        // Only proposals marked CanApply are written, so a built proposal that cannot be applied
        // produces the Build proposals first status.
        var proposals = new[] { bootProposal, fileProposal }.Where(proposal => proposal is not null && proposal.CanApply)
                                                           .Cast<PageReconstruction>().ToList();
        if (proposals.Count == 0) { Status = "Build proposals first."; return; }
        // The confirmation names the first working-copy file, while the write below goes to the
        // first file not ending in Workspace.TextLdf().
        if (!Session.Ui.Confirm("Apply header repair", $"Write {proposals.Count} new header page(s) to {Path.GetFileName(Session.WorkingCopy.Files[0])}?"))
            return;
        foreach (var proposal in proposals)
        {
            // The extension is compared case-insensitively, and each page is written at the
            // proposal's own page number with its title.
            Session.WorkingCopy.WritePage(Session.WorkingCopy.Files.First(file => !file.EndsWith(Workspace.TextLdf(), StringComparison.OrdinalIgnoreCase)),
                proposal.PageNumber, proposal.ProposedPage, proposal.Title);
            // Recording the proposal here stops the auto pipeline from attempting header repair
            // again.
            Session.HeaderRepairs.Add(proposal);
        }
        Status = "Repaired pages written to the working copy only. Validate by attaching.";
        // Notifies the session so that other pages can refresh after the working copy changed.
        Session.NotifyChanged();
    }

    // ------------------------------------------------------------------- attach

    /// <summary>Attaches the working copy and verifies the data reads cleanly and completely.</summary>
    private async Task<AttachResult> AttachWorkingCopyAsync()
    {
        if (Session.WorkingCopy is null) throw new InvalidOperationException("Create a working copy first.");
        // The attach name is the DatabaseName (or a localized default), a localized suffix and a
        // 14-digit local timestamp, so attaches made in different seconds get distinct names.
        var database = (string.IsNullOrWhiteSpace(DatabaseName) ? Loc.TextDbStepDefaultDatabase() : DatabaseName)
            + Loc.TextDbStepAttachedSuffix() + DateTime.Now.ToString("yyyyMMddHHmmss");
        // Task.Run keeps the attach and its checks off the UI thread.
        var result = await Task.Run(() => AttachValidator.TryAttach(Session.SqlServer, Session.WorkingCopy, database, Session.Log, true));
        Output.Clear();
        // The first output line is the refusal reason if there is one, otherwise an attach summary
        // or a not-performed note.
        Output.Add(result.RefusedReason ?? (result.Attached
            ? $"{Loc.TextDbStepAttachedAs()}{database}{Loc.TextDbStepAttachedDbcc()}{(result.DbccClean ? "clean" : Loc.TextDbStepAttachedErrors())}{Loc.TextDbStepAttachedTables()}{result.RowCounts.Count}{Loc.TextDbStepAttachedTablesRead()}"
            : Loc.TextDbStepAttachNotPerformed()));
        // Attach messages and DBCC messages together are capped at 200 lines, followed by one line
        // per table row count.
        foreach (var message in result.Messages.Concat(result.Dbcc).Take(200)) Output.Add(message);
        foreach (var (table, count) in result.RowCounts) Output.Add($"{table}{Loc.TextTableSeparator()}{count.ToString(Loc.TextNumberFormat())}{Loc.TextRowsSuffix()}");
        return result;
    }

    /// <summary>Runs a targeted DBCC-like repair ladder on the working copy.</summary>
    private async Task RunDbccRepairAsync(RepairLevel level)
    {
        // Advanced repair needs its own licence feature and an extra confirmation because it may
        // accept data loss.
        var feature = level == RepairLevel.Advanced ? Feature.RepairAdvanced : Feature.RepairSafe;
        if (!Session.License.Allows(feature))
        { Session.Ui.Inform("Feature not licensed", LicenseManager.Explain(feature)); return; }
        if (Session.WorkingCopy is null) throw new InvalidOperationException("Create a working copy first.");
        if (level != RepairLevel.Safe && !Session.Ui.Confirm("Advanced repair", "Advanced repair may accept data loss. Continue?")) return;

        // Adds the lowercased level, for example safe for RepairLevel.Safe, between underscore
        // suffixes and before the timestamp, so each repair attaches under its own name.
        var database = (string.IsNullOrWhiteSpace(DatabaseName) ? Loc.TextDbStepDefaultDatabase() : DatabaseName) + Loc.TextDbStepSuffixUnderscore() + level.ToString().ToLowerInvariant() + Loc.TextDbStepSuffixUnderscore() + DateTime.Now.ToString("yyyyMMddHHmmss");
        var result = await Task.Run(() => DbccRepair.Repair(Session.SqlServer, Session.WorkingCopy, database, level, true, Session.Log));
        // The result is recorded before the output is written; AutoRepairAsync reads it from here.
        Session.DbccRepairs.Add(result);

        Output.Clear();
        // A refusal replaces the summary, which otherwise reports errors before, the state after
        // and the total rows lost over all tables.
        Output.Add(result.RefusedReason
            ?? $"{level}: before errors={(result.ErrorsBefore ? Loc.TextDbStepErrorsFound() : Loc.TextDbStepNoErrors())}, after={(result.CleanAfter ? "clean" : "errors remain")}, rows lost={result.RowsLost.Values.Sum().ToString(Loc.TextNumberFormat())}.");
        // DBCC output before the repair, the repair output and DBCC output after it are combined
        // and capped at 300 lines.
        foreach (var message in result.DbccBefore.Concat(result.RepairOutput).Concat(result.DbccAfter).Take(300)) Output.Add(message);
        Session.NotifyChanged();
    }

    private async Task RunDbccAsync()
    {
        // The target is checked only after trimming, and the trimmed name is passed to CheckDb,
        // while the messages below show it as typed.
        if (string.IsNullOrWhiteSpace(DbccTarget)) { Status = "Set a DBCC target (database name) first."; return; }
        var messages = await Task.Run(() => DbccRepair.CheckDb(Session.SqlServer, DbccTarget.Trim()));
        Output.Clear();
        // An empty message list is reported as no errors; otherwise the message count is shown and
        // each message follows on its own line.
        Output.Add(messages.Count == 0 ? "DBCC CHECKDB " + DbccTarget + " reported: no errors." : "DBCC CHECKDB " + DbccTarget + Workspace.TextDbccMessages() + messages.Count + Workspace.TextDbccMessagesSuffix());
        foreach (var message in messages) Output.Add(message);
    }
}
