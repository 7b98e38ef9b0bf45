/*
 * Builds the navigation rail and a fixed map of page view models, tracks which page is current,
 * and exposes one background job's progress to the shell. The constructor creates every page up
 * front, trims the rail according to Branding.IsDiskTool, then wires session, license and
 * job-collection events to property-change notifications. Navigate turns a key into a page,
 * refreshes it, then publishes CurrentKey and Current. The job properties follow the most recently
 * added or changed RecoveryJob, and RaiseJob must run after each such change so bindings and
 * command states update.
 */
using System.Collections.ObjectModel;
using LorreVex.Core;
using LorreVex.Licensing;
using LorreVex.Storage;

namespace LorreVex.UI.ViewModels;

/// <summary>One entry in the navigation rail. A record for value equality.</summary>
public sealed record NavItem(string Key, string Title, string Glyph, string Group);

public sealed class ShellViewModel : ObservableObject
{
    /// <summary>Page keys other pages navigate to.</summary>
    public const string Export = "Export", HexPage = "Hex";

    /// <summary>
    /// Maps rail keys to page objects; "Jobs" is present here but has no NavItem, so it is
    /// reachable only through Navigate or Page&lt;T&gt;.
    /// </summary>
    private readonly Dictionary<string, object> pages;
    private object current;
    /// <summary>
    /// Starts as "Home" to match current being the Dashboard.
    /// </summary>
    private string currentKey = "Home";

    public Session Session { get; }
    public ObservableCollection<NavItem> Nav { get; }

    public ShellViewModel(Session session)
    {
        Session = session;
        Dashboard = new DashboardViewModel(this);
        Settings = new SettingsViewModel(session);
        License = new LicenseViewModel(session);

        Nav = new ObservableCollection<NavItem>
        {
            new("Home", "Home", "\uE80F", "Case"),
            new("Open", "Open Database", "\uE838", "Case"),
            new("Scan", "Disk Scan", "\uE74C", "Case"),
            new("Analyze", "Analyze File", "\uE9D9", "TRIAGE"),
            new("Ransomware", "Ransomware Check", "\uE72E", "TRIAGE"),
            new("Reference", "Identify & Map", "\uE8F1", "ANALYZE"),
            new("Tables", "Tables/Indexes", "\uE9F9", "ANALYZE"),
            new("Query", "Query Data", "\uE943", "ANALYZE"),
            new("Recover", "Recover Data", "\uE895", "ANALYZE"),
            new("Repair", "Repair Database", "\uE90F", "ANALYZE"),
            new("ServerTools", "Server Repair", "\uE7EF", "ANALYZE"),
            new("Objects", "Object Browser", "\uE943", "ANALYZE"),
            new("Pages", "Page Map", "\uE95F", "VIEW"),
            new("Hex", "Hex Inspector", "\uE943", "VIEW"),
            new("Export", "Export", "\uEDE1", "OUTPUT"),
            new("Reports", "Reports", "\uE8A5", "OUTPUT"),
            new("Logs", "Logs", "\uE70B", "OUTPUT"),
            new("Settings", "Settings", "\uE713", "SYSTEM"),
            new("License", "License", "\uE8D7", "SYSTEM"),
            new("About", "About", "\uE946", "SYSTEM")
        };

        // Pages are created once here and reused on every visit, so a page keeps its state between
        // navigations.
        pages = new Dictionary<string, object>
        {
            ["Home"] = Dashboard,
            ["Open"] = new OpenDatabaseViewModel(this),
            ["Scan"] = new DiskScanViewModel(this),
            ["Analyze"] = new AnalyzeViewModel(this),
            ["Ransomware"] = new RansomwareViewModel(this),
            ["Reference"] = new ReferenceViewModel(this),
            ["Tables"] = new TablesViewModel(this),
            ["Query"] = new QueryViewModel(this),
            ["Recover"] = new RecoverViewModel(this),
            ["Repair"] = new RepairViewModel(this),
            ["ServerTools"] = new ServerToolsViewModel(this),
            ["Objects"] = new ObjectsViewModel(this),
            ["Pages"] = new PageAnalyzerViewModel(this),
            ["Hex"] = new HexViewModel(this),
            ["Export"] = new ExportViewModel(this),
            ["Jobs"] = new JobsViewModel(this),
            ["Reports"] = new ReportsViewModel(this),
            ["Logs"] = new LogsViewModel(this),
            ["Settings"] = Settings,
            ["License"] = License,
            ["About"] = new AboutViewModel()
        };

        // Default start page; the disk-tool branch below replaces it.
        current = Dashboard;

        // The disk-tool build offers only the Scan, Logs and About pages and
        // opens on Scan.
        if (Branding.IsDiskTool)
        {
            var keep = new[] { "Scan", "Logs", "About" };
            // ToList snapshots the matches first, because removing from the ObservableCollection
            // while enumerating it would throw; afterwards the disk-tool rail holds only Scan,
            // Logs and About.
            foreach (var item in Nav.Where(item => !keep.Contains(item.Key)).ToList())
            {
                Nav.Remove(item);
            }

            // The logged text depends on whether LabImage.CanOpen reports a usable key pack.
            Session.Log.Info("Disk Tool", LabImage.CanOpen
                ? "Imaged-disk workspace: cleartext-only certified import and on-disk structure map."
                : "No generated key pack is baked in (" + LabImage.PrivateKeyPath
                + "). Certified auto-unseal from protector evidence is disabled for this " +
                "rebuild; cleartext images still open. Rebuild with tools\\new-lab-keys.ps1 and rebuild " +
                "(reseal dev volumes with -HostKeyPack -Force).");
            // Navigate is not used here, so the fields are set directly and the Scan page is
            // refreshed by hand below.
            current = pages["Scan"];
            currentKey = "Scan";
            ((IRefreshable)current).Refresh();
        }
        else
        {
            // In the full build Scan and Logs leave the rail but stay in pages, and Navigate only
            // restricts keys for the disk tool, so Navigate("Logs") still opens them.
            foreach (var item in Nav.Where(item => item.Key is "Scan" or "Logs").ToList())
            {
                Nav.Remove(item);
            }
        }

        NavigateCommand = new RelayCommand(p =>
        {
            // A NavItem gives its Key, a string is used as is, and anything else, null included,
            // falls back to "Home".
            var key = p is NavItem n ? n.Key
                      : p as string ?? "Home";
            Navigate(key);
        });
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Case")
                OnPropertyChanged(nameof(CaseTitle));
        };
        // License changes are marshalled through Session.Ui.OnUi before raising the edition and
        // banner notifications.
        session.License.Changed += _ => session.Ui.OnUi(() =>
        {
            OnPropertyChanged(nameof(EditionText));
            OnPropertyChanged(nameof(ShowLicenseBanner));
        });
        session.Changed += () => OnPropertyChanged(nameof(SourceTitle));

        CancelJobCommand = new RelayCommand(() =>
        {
            job?.Cancel();
            // The "== false" test is also false when job is null, so cancel is offered only for a
            // running job not already asked to cancel.
            RaiseJob();
        }, () => JobRunning && job?.Token.IsCancellationRequested == false);
        // Dismissing only clears the shown job; it does not remove it from session.Jobs.
        DismissJobCommand = new RelayCommand(() => { job = null; RaiseJob(); },
            () => job != null && !JobRunning);

        session.Jobs.Jobs.CollectionChanged += (_, e) =>
        {
            // Only additions matter; removals and resets leave the shown job unchanged.
            if (e.NewItems is null) return;
            foreach (RecoveryJob added in e.NewItems)
            {
                // Each added job takes the banner whenever it reports a change, so the banner
                // follows whichever job changed last.
                added.Changed += j => session.Ui.OnUi(() =>
                {
                    job = j;
                    RaiseJob();
                });
                // With several jobs added at once, the last one in NewItems is shown.
                job = added;
            }
            RaiseJob();
        };
    }

    // ---- one visible job ----
    private RecoveryJob? job;
    public RelayCommand CancelJobCommand { get; }
    public RelayCommand DismissJobCommand { get; }
    public bool JobVisible => job != null;
    public bool JobRunning => job != null && !JobStatusText.IsFinished(job.Status);
    public bool JobFinished => job != null && JobStatusText.IsFinished(job.Status);
    public string JobTitle => job == null
        ? "" : job.Operation + (job.Source.Length > 0 ? " — " + job.Source : "");
    /// <summary>
    /// Precedence: finished shows the status text plus the first line of any message; then a
    /// pending cancel shows "Cancelling…"; then the job's own stage; otherwise "Running…" or
    /// "Queued".
    /// </summary>
    public string JobStage => job == null ? ""
        : JobFinished
          ? JobStatusText.Text(job.Status)
            + (string.IsNullOrWhiteSpace(job.Message) ? "" : " · " + job.Message.Split('\n')[0])
        : job.Token.IsCancellationRequested ? "Cancelling…"
        : job.Stage.Length > 0 ? job.Stage : (job.Status != JobStatus.Queued ? "Running…" : "Queued");
    /// <summary>
    /// Progress is clamped before scaling, so 1.3 gives 100 and -0.2 gives 0.
    /// </summary>
    public double JobPercent => job == null ? 0 : Math.Clamp(job.Progress, 0, 1) * 100;
    /// <summary>
    /// A Failed or Cancelled job shows "—"; otherwise progress 0.456 gives "46 %".
    /// </summary>
    public string JobPercentText => job == null ? ""
        : JobFinished && job.Status is not (JobStatus.Completed or JobStatus.CompletedWithWarnings)
            ? "—"
            : $"{Math.Clamp(job.Progress, 0, 1) * 100:0} %";
    public string JobElapsed => job == null ? "" : job.Elapsed.ToString(@"h\:mm\:ss");
    /// <summary>
    /// A null job falls to the default arm and shows Dim.
    /// </summary>
    public string JobTone => job?.Status switch
    {
        JobStatus.Completed => Tokens.Ok,
        JobStatus.Failed or JobStatus.Cancelled or JobStatus.CompletedWithWarnings => Tokens.Warn,
        JobStatus.Running => Tokens.Accent,
        _ => Tokens.Dim
    };
    /// <summary>
    /// Raises every job-derived property and re-evaluates both job commands' can-execute state.
    /// </summary>
    private void RaiseJob()
    {
        foreach (var n in new[] { nameof(JobVisible), nameof(JobRunning), nameof(JobFinished), nameof(JobTitle),
            nameof(JobStage), nameof(JobPercent), nameof(JobPercentText), nameof(JobElapsed), nameof(JobTone) })
            OnPropertyChanged(n);
        CancelJobCommand.Refresh();
        DismissJobCommand.Refresh();
    }

    public DashboardViewModel Dashboard { get; }
    public SettingsViewModel Settings { get; }
    public LicenseViewModel License { get; }
    public RelayCommand NavigateCommand { get; }

    public object Current
    {
        get => current;
        private set => Set(ref current, value);
    }

    public string CurrentKey
    {
        get => currentKey;
        private set => Set(ref currentKey, value);
    }

    public string CaseTitle => Session.CaseTitle;
    /// <summary>
    /// Prefers the analysed database name with its version, then the damaged files' names joined by
    /// commas, then "No database open".
    /// </summary>
    public string SourceTitle => Session.Analysis?.Boot?.DatabaseName is string name
        ? $"{name}  ·  {Session.Analysis.VersionText}"
        : Session.DamagedFiles.Count > 0
            ? string.Join(", ", Session.DamagedFiles.Select(Path.GetFileName))
            : "No database open";

    public string EditionText => Branding.IsDiskTool
        ? "Imaged disk sources only"
        : Session.License.Status.EditionName;
    /// <summary>
    /// The trial banner is never shown in the disk-tool build, whatever the license state.
    /// </summary>
    public bool ShowLicenseBanner => !Session.License.Status.IsLicensed && !Branding.IsDiskTool;
    public string BuyText => Branding.IsDiskTool
        ? "host-state features excluded"
        : "Locked: repair & export";
    public string LicenseBanner => Branding.IsDiskTool
        ? "Disk Tool edition excludes every feature that would need host data"
        : "Trial active — save/repair/export output are watermarked or restricted";

    /// <summary>
    /// An unknown key throws KeyNotFoundException and a wrong T throws InvalidCastException.
    /// </summary>
    public T Page<T>(string key) where T : class => (T)pages[key];

    public void Navigate(string key)
    {
        // The rail is the allow-list here: for example Navigate("Export") in the disk tool opens
        // Scan instead.
        if (Branding.IsDiskTool && Nav.All(n => n.Key != key))
        {
            // The disk-tool edition may not navigate to pages it does not offer;
            // fall back to Scan.
            key = "Scan";
        }
        // An unknown key in the full build is ignored and the current page stays.
        if (!pages.TryGetValue(key, out var page)) return;
        // Refresh on (re)entry so pages show current data.
        if (page is IRefreshable refreshable) refreshable.Refresh();
        // The page is refreshed before CurrentKey and Current change, so a view bound to Current
        // sees refreshed data.
        CurrentKey = key;
        Current = page;
    }
}
