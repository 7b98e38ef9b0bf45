using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorreVex.Core;
using LorreVex.Export;
using LorreVex.Licensing;
using LorreVex.Validation;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// Runs recovery with live per-table progress and shows the outcome of the final check.
/// </summary>
public sealed class RecoverViewModel : PageViewModel
{
    private readonly Session.OutputOptions options = new();
    private readonly ObservableCollection<ExportRow> tables = new();
    private RecoveryPlan? shownPlan;
    private string tableSummary = LorreVex.Reporting.Strings.Empty;
    public RecoverViewModel(ShellViewModel shell) : base(shell)
    {
        SelectAllCommand = new RelayCommand(() => { foreach (var t in Tables) t.Selected = true; });
        SelectNoneCommand = new RelayCommand(() => { foreach (var t in Tables) t.Selected = false; });
        // Picks every table not yet done, plus those whose state is RemainingOnly.
        SelectPendingCommand = new RelayCommand(() => { foreach (var t in Tables) t.Selected = !t.IsDone || t.State == LorreVex.Reporting.Strings.RemainingOnly; });
        Session.ExportProgress += OnExportProgress;
        // Enabled only once analysis exists. Refresh re-evaluates this through
        // RecoverCommand.Refresh.
        RecoverCommand = new AsyncRelayCommand(() => Guard(Strings.RecoverTitle, RecoverAsync), () => Session.Analysis != null);
        OpenFolderCommand = new RelayCommand(OpenFolder, () => Session.LastOutputFolder != null);
        Session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Session.LastOutputFolder)) { OpenFolderCommand.Refresh(); OnPropertyChanged(nameof(OutputFolderText)); }
        };
        ReportCommand = new RelayCommand(() => Shell.Navigate(Wizard.Report));
    }

    /// <summary>The output options recovery runs with.</summary>
    public Session.OutputOptions Options => options;

    /// <summary>The rows of the recovery table (populated from the session's plan).</summary>
    public ObservableCollection<ExportRow> Tables => tables;

    /// <summary>Selects every table.</summary>
    public RelayCommand SelectAllCommand { get; }

    /// <summary>Clears the selection.</summary>
    public RelayCommand SelectNoneCommand { get; }

    /// <summary>Selects the tables that still need work.</summary>
    public RelayCommand SelectPendingCommand { get; }

    /// <summary>The table being recovered right now.</summary>
    public ExportRow? Current { get; private set; }

    /// <summary>Counts of tables, selected, done, rows recovered and remaining.</summary>
    public string TableSummary
    {
        get => tableSummary;
        private set => Set(ref tableSummary, value);
    }

    /// <summary>Keeps the table in step with the plan and with per-table callbacks.</summary>
    private void RefreshTables()
    {
        var plan = Session.Plan;
        // Rows are rebuilt only when the session holds a different plan object. A refresh with the
        // same plan keeps each row and the user's selection.
        if (!ReferenceEquals(plan, shownPlan))
        {
            shownPlan = plan;
            Tables.Clear();
            foreach (var t in plan?.Tables ?? Enumerable.Empty<TableRecoveryItem>())
                Tables.Add(new ExportRow { Item = t, SelectionChanged = () => UpdateSummary() });
        }
        foreach (var row in Tables)
        {
            // Results are matched by table name. A table run more than once shows its most recent
            // result.
            var result = Session.Results.LastOrDefault(r => r.Table == row.Name);
            if (result != null) row.Apply(result);
            row.OnSelectedMaybeChanged();
        }
        UpdateSummary();
    }

    private void OnExportProgress(TableRecoveryItem table, TableRecoveryResult? result)
    {
        // Progress is matched to rows by item reference, so callbacks for items not in the shown
        // plan are ignored.
        var row = Tables.FirstOrDefault(t => ReferenceEquals(t.Item, table));
        if (row == null) return;
        // A null result means the table has just started; a result means it has finished.
        if (result == null) { row.State = Strings.Recovering; Current = row; OnPropertyChanged(nameof(Current)); }
        else
        {
            row.Apply(result);
            // What came through is written; take it off the list so the next run finishes
            // the difficult tables instead of redoing every table that worked.
            if (result.Outcome is not (TableOutcome.Partial or TableOutcome.Failed)) row.Selected = false;
        }
        UpdateSummary();
    }

    /// <summary>Counts of tables, selected, done, rows recovered and remaining.</summary>
    private void UpdateSummary()
    {
        var done = tables.Count(t => t.IsDone);
        var selected = tables.Count(t => t.Selected);
        var rows = Session.Results.Sum(r => r.RowsRecovered);
        // Remaining counts tables that are selected and not yet done.
        TableSummary = $"{tables.Count:N0}{LorreVex.Reporting.Strings.SummaryTables}{selected:N0}{LorreVex.Reporting.Strings.SummarySelected}{done:N0}{LorreVex.Reporting.Strings.SummaryDone}" +
                       $"{rows:N0}{LorreVex.Reporting.Strings.SummaryRecovered}{tables.Count(t => t.Selected && !t.IsDone):N0}{LorreVex.Reporting.Strings.SummaryRemaining}";
    }

    /// <summary>Table-by-table recovery; says exactly what came through and what did not.</summary>
    public AsyncRelayCommand RecoverCommand { get; }

    /// <summary>Opens the recovered scripts in the file manager.</summary>
    public RelayCommand OpenFolderCommand { get; }

    private async Task RecoverAsync()
    {
        // The licence is checked before any recovery work starts.
        if (!Session.License.Allows(LorreVex.Licensing.Feature.Export))
        {
            Session.Ui.Inform(Strings.OutputFolder, LicenseManager.Explain(LorreVex.Licensing.Feature.Export));
            return;
        }
        try { await Session.RecoverAsync(options); }
        finally { foreach (var t in Tables.Where(r => r.State == Strings.Recovering)) t.State = Strings.NotTried; }
        Refresh();
    }

    private AsyncRelayCommand? keysOffCommand;
    private AsyncRelayCommand? keysOnCommand;

    /// <summary>Takes the foreign-key checks away on the database being repaired.</summary>
    public AsyncRelayCommand KeysOffCommand =>
        keysOffCommand ??= new AsyncRelayCommand(() => Guard(Strings.OutputFolder, () => ApplyKeysAsync(false)));

    /// <summary>Puts the foreign-key checks back on.</summary>
    public AsyncRelayCommand KeysOnCommand =>
        keysOnCommand ??= new AsyncRelayCommand(() => Guard(Strings.OutputFolder, () => ApplyKeysAsync(true)));

    private async Task ApplyKeysAsync(bool on)
    {
        // A null or blank pick stops the action before anything is sent to the server.
        var name = (LiveDatabase ?? string.Empty).Trim();
        if (name.Length == 0) { Session.Ui.Inform(Strings.OutputFolder, Strings.PickLiveDatabaseFirst); return; }
        // Only switching the checks off asks for confirmation; switching them back on goes ahead
        // at once.
        if (!on && !Session.Ui.Confirm(Strings.OutputFolder, Strings.TurnKeysOffQuestion(name))) return;
        KeysText = on ? Strings.PuttingKeysBack : Strings.TakingKeysOff;
        // The instance is captured before going to the background, so the work uses the one chosen
        // at the time of the click.
        var target = Session.SqlServer;
        // The server calls run off the UI thread; the text they return becomes the shown status.
        try { KeysText = await Task.Run(() => on ? SqlServerTools.EnableKeys(target, name) : SqlServerTools.DisableKeys(target, name)); }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        { KeysText = LorreVex.Reporting.Strings.CouldNotUpdate + ex.Message.Split('\n', StringSplitOptions.None)[0]; }
        // Logged whether the call succeeded or failed.
        Session.Log.Info(LorreVex.Reporting.Strings.Setup, KeysText);
    }

    /// <summary>The reasons the final check gives.</summary>
    public ObservableCollection<string> Reasons { get; } = new();

    /// <summary>The checks the final validation ran.</summary>
    public ObservableCollection<ValidationCheck> Checks { get; } = new();

    private AsyncRelayCommand? reindexCommand;

    /// <summary>Reindexes the live database after the data is in.</summary>
    public AsyncRelayCommand ReindexCommand =>
        reindexCommand ??= new AsyncRelayCommand(() => Guard(Strings.ReindexTitle, ReindexAsync));

    private async Task ReindexAsync()
    {
        var name = (LiveDatabase ?? string.Empty).Trim();
        if (name.Length == 0) { Session.Ui.Inform(Strings.ReindexTitle, Strings.PickLiveDatabaseFirst); return; }
        if (!Session.Ui.Confirm(Strings.ReindexTitle, Strings.SwitchOffCheckQuestion(name))) return;
        var status = await Session.ReindexAsync(name);
        // The last job's message is preferred; the returned status is shown only when there is no
        // job.
        KeysText = Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString();
    }

    /// <summary>The named databases on the chosen instance, to pick one from.</summary>
    public ObservableCollection<string> LiveDatabases { get; } = new();

    /// <summary>The live database the key and reindex actions work on — picked, not typed.</summary>
    public string? LiveDatabase
    {
        get => liveDatabase;
        set => Set(ref liveDatabase, value);
    }

    private string? liveDatabase;

    private RelayCommand? refreshLiveCommand;

    /// <summary>Reads again which databases the instance has — when one has been restored.</summary>
    public RelayCommand RefreshLiveCommand => refreshLiveCommand ??= new RelayCommand(RefreshDatabases);

    private void RefreshDatabases()
    {
        var before = LiveDatabase;
        try
        {
            var names = SqlServerTools.Databases(Session.SqlServer);
            LiveDatabases.Clear();
            foreach (var name in names) LiveDatabases.Add(name);
            // The previous pick is kept only if the instance still lists it; otherwise it is
            // cleared rather than left naming a database that is gone.
            LiveDatabase = before != null && names.Contains(before) ? before : null;
            // Clears only an earlier list-read error, leaving key or reindex messages in place.
            if (KeysText.StartsWith(LorreVex.Reporting.Strings.CouldNotRead, StringComparison.Ordinal)) KeysText = string.Empty;
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        { KeysText = LorreVex.Reporting.Strings.CouldNotRead + ex.Message.Split('\n', StringSplitOptions.None)[0]; }
    }

    /// <summary>Folder for the folder-size gauge.</summary>
    public string OutputFolder => Session.Case?.Recovered ?? LorreVex.Reporting.Strings.NoOutputFolder;
    private bool databasesListed;

    private string keysText = string.Empty;

    /// <summary>What the last key, reindex or database-list action reported.</summary>
    public string KeysText
    {
        get => keysText;
        private set => Set(ref keysText, value);
    }

    /// <summary>Brings the page up to date with the session.</summary>
    public override void Refresh()
    {
        // The database list is read on the first Refresh only; after that it is re-read through
        // RefreshLiveCommand.
        if (!databasesListed) { databasesListed = true; RefreshDatabases(); }
        // The plan is built on demand once analysis exists and no plan has been made yet.
        if (Session.Analysis != null && Session.Plan == null) Session.BuildPlan();
        RefreshTables();
        RecoverCommand.Refresh();

        Reasons.Clear();
        Checks.Clear();
        var report = Session.Validation;
        FinalStatus = report == null ? string.Empty : DashboardViewModel.FinalStatusLabel(report.Status);
        // No report gives a neutral tone, Passed gives ok and PartiallyRecovered gives warn. Every
        // other status gives bad.
        FinalTone = report?.Status switch { null => LorreVex.Reporting.Strings.Neutral, LorreVex.Validation.FinalStatus.Passed => LorreVex.Reporting.Strings.Ok, LorreVex.Validation.FinalStatus.PartiallyRecovered => LorreVex.Reporting.Strings.Warn, _ => LorreVex.Reporting.Strings.Bad };
        if (report != null)
        {
            foreach (var reason in report.Reasons) Reasons.Add(reason);
            foreach (var check in report.Checks) Checks.Add(check);
        }
        // A default name is filled in only when the field is blank, so a name the user typed
        // survives a refresh.
        if (string.IsNullOrWhiteSpace(Options.DatabaseName))
        {
            var boot = Session.Analysis?.Boot;
            if (boot?.DatabaseName is { } basis)
                Options.DatabaseName = basis + LorreVex.Reporting.Strings.Recovered_2;
        }
        // The FinalStatus and FinalTone setters raise no change notification, so they are
        // announced here once everything has been updated.
        foreach (var p in new[] { nameof(FinalStatus), nameof(FinalTone), nameof(Checks), nameof(OutputFolder) })
            OnPropertyChanged(p);
    }
    private string finalStatus = string.Empty;

    /// <summary>The tone of the final check's callout.</summary>
    public string FinalTone
    {
        get => finalTone;
        private set => finalTone = value;
    }
    private string finalTone = LorreVex.Reporting.Strings.Neutral;

    /// <summary>The label for the final check's status.</summary>
    public string FinalStatus
    {
        get => finalStatus;
        private set => finalStatus = value;
    }

    /// <summary>The SQL Server instance from the settings.</summary>
    public string SqlInstance
    {
        get => Session.Settings.SqlInstance;
        set => Session.Settings.SqlInstance = value;
    }

    /// <summary>Recover into the file, or only script it.</summary>
    public string ScriptMode
    {
        get => Options.ScriptMode switch { LorreVex.Export.ScriptMode.Execute => LorreVex.Reporting.Strings.WriteAndScript, LorreVex.Export.ScriptMode.Only => LorreVex.Reporting.Strings.ScriptOnly, _ => LorreVex.Reporting.Strings.WriteToTargetServer };
        // The three labels map both ways: ScriptOnly with Only, WriteAndScript with Execute, and
        // any other text with ExecuteWithScripts.
        set => Options.ScriptMode = value == LorreVex.Reporting.Strings.ScriptOnly ? LorreVex.Export.ScriptMode.Only
                              : value == LorreVex.Reporting.Strings.WriteAndScript ? LorreVex.Export.ScriptMode.Execute
                              : LorreVex.Export.ScriptMode.ExecuteWithScripts;
    }

    /// <summary>The modes shown to the user.</summary>
    public string[] ScriptModes { get; } = { LorreVex.Reporting.Strings.WriteToTargetServer, LorreVex.Reporting.Strings.ScriptOnly, LorreVex.Reporting.Strings.WriteAndScript };

    /// <summary>Goes to the report page.</summary>
    public RelayCommand ReportCommand { get; }

    /// <summary>The folder the last recovery wrote, or nothing when there is none yet.</summary>
    public string OutputFolderText =>
        Session.LastOutputFolder is { } folder ? LorreVex.Reporting.Strings.Folder + folder : string.Empty;

    private void OpenFolder()
    {
        // Does nothing when the folder no longer exists on disk.
        if (Session.LastOutputFolder is { } folder && Directory.Exists(folder)) Session.Ui.OpenPath(folder);
    }
}
