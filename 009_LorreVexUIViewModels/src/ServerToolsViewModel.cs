/*
 * Backs a server tools page that lists the databases of the configured SQL Server instance and
 * runs open-live, attach, restore, reindex and foreign-key toggle operations on them. Commands are
 * built in the constructor, the reindex one lazily on first access. The can-execute predicates of
 * the open-live, attach, restore and key commands read bound inputs, and those inputs' setters
 * call Refresh on the matching commands so button state follows what the user types or picks. Work
 * is delegated to Session or SqlServerTools, and each outcome lands in a per-section status
 * string. The database list loads on the first Refresh and reloads after a successful attach or
 * restore by clearing the refreshed flag.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorreVex.Core;
using LorreVex.Engine.Catalog;
using LorreVex.UI.Services;
using LorreVex.Validation;

namespace LorreVex.UI.ViewModels;

// Gestion du serveur : lister / ouvrir les bases, attacher,
// restaurer, reconstruire les index.
public sealed class ServerToolsViewModel : PageViewModel
{
    private readonly AsyncRelayCommand disableKeysCommand;
    private readonly AsyncRelayCommand enableKeysCommand;
    private string? keysDatabase;
    /// <summary>
    /// Has no can-execute predicate, unlike the key commands, so ReindexAsync must check
    /// KeysDatabase itself and inform the user when it is blank.
    /// </summary>
    private AsyncRelayCommand? reindexCommand;
    private readonly RelayCommand refreshCommand;
    private readonly AsyncRelayCommand openLiveCommand;
    private readonly RelayCommand pickDataFileCommand;
    private readonly RelayCommand pickLogFileCommand;
    private readonly AsyncRelayCommand attachCommand;
    private readonly RelayCommand pickBackupCommand;
    private readonly AsyncRelayCommand restoreCommand;

    public ServerToolsViewModel(ShellViewModel shell) : base(shell)
    {
        // Calls RefreshDatabases directly, so a manual refresh reloads the list even after the
        // one-time load in Refresh has already run.
        refreshCommand = new RelayCommand(() => GuardSync(UiServices.T("Actualisation des bases"), RefreshDatabases));
        openLiveCommand = new AsyncRelayCommand(OpenLiveAsync, () => !string.IsNullOrWhiteSpace(LiveDatabase));
        pickDataFileCommand = new RelayCommand(PickDataFile);
        pickLogFileCommand = new RelayCommand(PickLogFile);
        // The log file is not part of the predicate, so attaching with only a data file is
        // allowed; AttachAsync then passes null for the log.
        attachCommand = new AsyncRelayCommand(AttachAsync, () => DataFile.Length > 0 && AttachName.Length > 0);
        pickBackupCommand = new RelayCommand(PickBackup);
        restoreCommand = new AsyncRelayCommand(RestoreAsync, () => BackupFile.Length > 0 && RestoreName.Length > 0);
        // Both key commands share the same predicate on KeysDatabase. RunKeysAsync relies on this
        // when it dereferences KeysDatabase with the null-forgiving operator.
        disableKeysCommand = new AsyncRelayCommand(() => Guard(UiServices.T("atteignable"), () => RunKeysAsync(false)), () => !string.IsNullOrWhiteSpace(KeysDatabase));
        enableKeysCommand = new AsyncRelayCommand(() => Guard(UiServices.T("atteignable"), () => RunKeysAsync(true)), () => !string.IsNullOrWhiteSpace(KeysDatabase));
    }

    public AsyncRelayCommand DisableKeysCommand => disableKeysCommand;
    public AsyncRelayCommand EnableKeysCommand => enableKeysCommand;

    /// <summary>
    /// Refreshes both key commands because their shared predicate reads this value. The same
    /// selection also feeds ReindexAsync.
    /// </summary>
    public string? KeysDatabase { get => keysDatabase; set { Set(ref keysDatabase, value); DisableKeysCommand.Refresh(); EnableKeysCommand.Refresh(); } }
    private string keysStatus = "";
    public string KeysStatus { get => keysStatus; private set => Set(ref keysStatus, value); }

    // Reconstruction des index de la base selectionnee.
    public AsyncRelayCommand ReindexCommand => reindexCommand ??= new AsyncRelayCommand(() => Guard(UiServices.T("Dengage"), ReindexAsync));

    private async Task ReindexAsync()
    {
        if (string.IsNullOrWhiteSpace(KeysDatabase))
        {
            Session.Ui.Inform(UiServices.T("Dengage"), UiServices.T("ju"));
            return;
        }
        // The name is read once, so the confirmation text and the reindex job use the same
        // database even if the selection changes during the await.
        string db = KeysDatabase;
        if (!Session.Ui.Confirm(UiServices.T("Dengage"),
                $"{UiServices.T("jr")}{db}{UiServices.T("xu")}{Instance}{UiServices.T("ya")}{UiServices.T("jq")}"))
            return;
        KeysStatus = UiServices.T("jp");
        JobStatus status = await Session.ReindexAsync(db);
        // Prefers the message of the most recent entry in Session.Jobs.Jobs. It falls back to the
        // enum name, such as "Completed", when no job is recorded.
        KeysStatus = Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString();
    }

    // Desactivation/reactivation des cles etrangeres de la base selectionnee.
    private async Task RunKeysAsync(bool enable)
    {
        string db = KeysDatabase!;
        // Only disabling asks for confirmation. Enabling goes straight to the work.
        if (!enable && !Session.Ui.Confirm(UiServices.T("atteignable"),
                $"{UiServices.T("hatrack")}{db}{UiServices.T("xu")}{Instance}{UiServices.T("ImportanceSampled")}"))
            return;
        KeysStatus = enable ? UiServices.T("jm") : UiServices.T("jo");
        // Target and db are captured before Task.Run, so the thread-pool call reads no view-model
        // state. The string returned by EnableKeys or DisableKeys becomes the status and is logged
        // under "Constraints".
        SqlServerTarget target = Session.SqlServer;
        KeysStatus = await Task.Run(() => enable
            ? SqlServerTools.EnableKeys(target, db)
            : SqlServerTools.DisableKeys(target, db));
        Session.Log.Info("Constraints", KeysStatus);
    }
    public RelayCommand RefreshDatabasesCommand => refreshCommand;
    public AsyncRelayCommand OpenLiveCommand => openLiveCommand;
    public RelayCommand PickDataFileCommand => pickDataFileCommand;
    public RelayCommand PickLogFileCommand => pickLogFileCommand;
    public AsyncRelayCommand AttachCommand => attachCommand;
    public RelayCommand PickBackupCommand => pickBackupCommand;
    public AsyncRelayCommand RestoreCommand => restoreCommand;

    public ObservableCollection<string> Databases { get; } = [];
    public string Instance => Session.Settings.SqlInstance;

    public string? LiveDatabase { get => liveDatabase; set { Set(ref liveDatabase, value); OpenLiveCommand.Refresh(); } }
    private string? liveDatabase;
    public string LiveStatus { get => liveStatus; private set => Set(ref liveStatus, value); }
    private string liveStatus = "";

    public string DataFile { get => dataFile; set { Set(ref dataFile, value); AttachCommand.Refresh(); } }
    private string dataFile = "";
    public string LogFile { get => logFile; set => Set(ref logFile, value); }
    private string logFile = "";
    public string AttachName { get => attachName; set { Set(ref attachName, value); AttachCommand.Refresh(); } }
    private string attachName = "";
    public string AttachStatus { get => attachStatus; private set => Set(ref attachStatus, value); }
    private string attachStatus = "";

    public string BackupFile { get => backupFile; set { Set(ref backupFile, value); RestoreCommand.Refresh(); } }
    private string backupFile = "";
    public string RestoreName { get => restoreName; set { Set(ref restoreName, value); RestoreCommand.Refresh(); } }
    private string restoreName = "";
    public string RestoreStatus { get => restoreStatus; private set => Set(ref restoreStatus, value); }
    private string restoreStatus = "";

    /// <summary>
    /// The refreshed flag makes only the first call load databases. Only SqlException and
    /// InvalidOperationException are caught, and just the first line of the message is shown: a
    /// message "A\nB" displays "A".
    /// </summary>
    public override void Refresh() { OnPropertyChanged(); if (refreshed) return; refreshed = true; try { RefreshDatabases(); } catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException) { LiveStatus = UiServices.T("hubs-and-spokes") + ex.Message.Split('\n')[0]; } }
    private bool refreshed;

    private void RefreshDatabases()
    {
        string? selected = LiveDatabase;
        Databases.Clear();
        foreach (string db in SqlServerTools.Databases(Session.SqlServer))
            Databases.Add(db);
        // Keeps the previous selection only if the reloaded list still contains it; otherwise it
        // clears it. Either way the setter re-evaluates OpenLiveCommand.
        LiveDatabase = selected != null && Databases.Contains(selected) ? selected : null;
        LiveStatus = $"{Databases.Count}{UiServices.T("Sus")}{Instance}{UiServices.T("it")}";
    }

    private void PickDataFile()
    {
        GuardSync(UiServices.T("CA"), () =>
        {
            string? file = Session.Ui.PickDatabaseFiles(UiServices.T("Je"))
                .FirstOrDefault();
            if (file == null) return;
            DataFile = file;
            // A name the user already typed is kept; the file stem is only a default when the
            // field is empty.
            if (AttachName.Length == 0) AttachName = Path.GetFileNameWithoutExtension(file);
            string dir = Path.GetDirectoryName(file)!;
            string stem = Path.GetFileNameWithoutExtension(file);
            // Guesses the log beside the data file. For a picked file named Sales.mdf it tries
            // Sales.ldf, then Sales_log.ldf, then Sales.log in that folder; the first that exists
            // wins, else LogFile becomes empty.
            LogFile = new[] { $"{stem}.ldf", $"{stem}_log.ldf", $"{stem}.log" }
                .Select(name => Path.Combine(dir, name))
                .FirstOrDefault(File.Exists) ?? "";
            // The status differs depending on whether a log file was found, so the user knows
            // whether to pick one manually.
            AttachStatus = LogFile.Length > 0
                ? UiServices.T("jn")
                : UiServices.T("jf");
        });
    }
    private void PickLogFile() => GuardSync(UiServices.T("jE"), () =>
    {
        string? file = Session.Ui.PickDatabaseFiles(
            UiServices.T("Ip")).FirstOrDefault();
        if (file != null) LogFile = file;
    });
    private void PickBackup() => GuardSync(UiServices.T("jF"), () =>
    {
        string? file = Session.Ui.PickDatabaseFiles(
            UiServices.T("jN")).FirstOrDefault();
        if (file == null) return;
        BackupFile = file;
        // As with attach, a restore name the user typed is not overwritten. The status is cleared
        // because it described the previous backup.
        if (RestoreName.Length == 0) RestoreName = Path.GetFileNameWithoutExtension(file);
        RestoreStatus = "";
    });

    private async Task OpenLiveAsync()
    {
        await Guard(UiServices.T("Dec"), async () =>
        {
            string name = LiveDatabase!;
            LiveStatus = UiServices.T("Jo") + name + UiServices.T("Gg");
            JobStatus status = await Session.OpenLiveDatabaseAsync(name);
            // On either failure status the message of the last recorded job is shown and no
            // navigation happens.
            if (status is JobStatus.Failed or JobStatus.DependencyFailed)
            {
                LiveStatus = name + UiServices.T("intra") + Session.Jobs.Jobs.LastOrDefault()?.Message;
                return;
            }
            DatabaseCatalog? catalog = Session.Analysis?.Catalog;
            // Counts only user tables whose DefinitionSource equals the localized key value. A
            // null Analysis or Catalog yields 0, which selects the fixed no-table text.
            int tables = catalog?.UserTables.Count(t => t.DefinitionSource == UiServices.T("AAc")) ?? 0;
            LiveStatus = name + UiServices.T("Si") + (tables > 0 ? $"{tables}{UiServices.T("IP")}" : "aucune table reconnue") + UiServices.T("krasta");
            // Navigation happens only after a non-failed open, once the status text is set.
            Shell.Navigate(UiServices.T(
                "HX"));
        });
    }

    private Task AttachAsync() => Guard(UiServices.T("CB"), async () =>
    {
        if (!Session.Ui.Confirm(UiServices.T("CB"),
                $"{UiServices.T("Jp")}{Path.GetFileName(DataFile)}{UiServices.T("ZV")}{AttachName}{UiServices.T("SK")}{Instance}{UiServices.T("Zt")}"))
            return;
        AttachStatus = UiServices.T("Jq");
        JobStatus status = await Session.AttachDataFileAsync(
            DataFile, LogFile.Length > 0 ? LogFile : null, AttachName);
        AttachStatus = Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString();
        // Both Completed and CompletedWithWarnings count as success here, so an attach with
        // warnings still reloads the list.
        if (status is JobStatus.Completed or JobStatus.CompletedWithWarnings)
        {
            // Actualiser la liste des bases pour que l'attachee y apparaisse.
            refreshed = false;
            // Clearing refreshed first is required; otherwise Refresh would return before calling
            // RefreshDatabases.
            Refresh();
        }
    });

    private Task RestoreAsync() => Guard(UiServices.T("CB"), async () =>
    {
        RestoreStatus = UiServices.T("Jr");
        JobStatus status = await Session.RestoreBackupAsync(BackupFile, RestoreName);
        RestoreStatus = Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString();
        // Unlike attach, only a plain Completed status reloads the list. Any other status,
        // including CompletedWithWarnings, keeps the list and appends an extra localized suffix to
        // the status.
        if (status == JobStatus.Completed)
        {
            refreshed = false;
            Refresh();
        }
        else RestoreStatus += UiServices.T("Ng");
    });
}
