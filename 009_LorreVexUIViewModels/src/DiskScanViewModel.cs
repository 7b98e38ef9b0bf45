/*
 * Drives the disk-scan page: the user picks a disk, a volume or an image file as Source, scans it
 * through the session, and the session's found databases are rebuilt into the tickable Found table
 * with a one-line Summary. Picking a row in that table reads one page at a time from the scanned
 * source into a hex dump with a short page description. The ticked or selected databases can then
 * be imaged (optionally zipped and opened in the lab), saved to a file, or saved and analysed.
 * Most work is delegated to Session and DiskScanner; this class keeps the table, the hex position
 * and the commands' enabled state in step with them.
 */
using System.Collections.ObjectModel;
using LorreVex.Core;
using LorreVex.Storage;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// Finds SQL Server databases on a physical disk, a volume or a raw image
/// file: pick a source, scan, tick the databases found, then image, save
/// or analyse them.
/// </summary>
public sealed class DiskScanViewModel : PageViewModel
{
    /// <summary>
    /// Used as the zip password on the disk tool whatever the Password box holds, and as that box's
    /// starting value.
    /// </summary>
    public const string DefaultImagePassword = "<image-password>";
    /// <summary>
    /// A command's enabling predicate is only re-read when its Refresh is called, so the code that
    /// changes Source, Selected, Found or the session's last image refreshes the matching commands
    /// itself.
    /// </summary>
    private readonly AsyncRelayCommand _scan;
    private readonly AsyncRelayCommand _imageSelected;
    private readonly AsyncRelayCommand _imageAll;
    private readonly RelayCommand _openImageFolder;
    private readonly AsyncRelayCommand _labAll;
    private readonly AsyncRelayCommand _labSelected;
    private readonly AsyncRelayCommand _openLab;
    private readonly RelayCommand _labKey;
    private readonly RelayCommand _browse;
    private readonly RelayCommand _tickAll;
    private readonly RelayCommand _tickNone;
    private readonly AsyncRelayCommand _loadLast;
    private readonly AsyncRelayCommand _save;
    private readonly AsyncRelayCommand _saveOpen;
    private readonly AsyncRelayCommand _openExisting;

    public DiskScanViewModel(ShellViewModel shell)
        : base(shell)
    {
        // Every action runs through Guard with a caption. Scan needs a non-blank Source; the image
        // and lab commands need at least one found row.
        _scan = new AsyncRelayCommand(() => Guard("Disk scan", ScanAsync), () => Source.Trim().Length > 0);
        _imageSelected = new AsyncRelayCommand(() => Guard("Lab images", ImageSelectedAsync), () => Found.Count > 0);
        _imageAll = new AsyncRelayCommand(() => Guard("Lab images", ImageAllAsync), () => Found.Count > 0);
        _openImageFolder = new RelayCommand(OpenImageFolder, () => Session.LastImage is not null);
        _labAll = new AsyncRelayCommand(() => Guard("Lab", LabAllAsync), () => Found.Count > 0);
        _labSelected = new AsyncRelayCommand(() => Guard("Lab", LabSelectedAsync), () => Found.Count > 0);
        _openLab = new AsyncRelayCommand(() => Guard("Open the lab image", OpenLabAsync));
        _labKey = new RelayCommand(AssignLabKey);
        _browse = new RelayCommand(Browse);
        _tickAll = new RelayCommand(() => SetTicks(true));
        _tickNone = new RelayCommand(() => SetTicks(false));
        _loadLast = new AsyncRelayCommand(() => Guard("Reopen the last scan", LoadLastAsync), () => Session.LastScanText is not null);
        _save = new AsyncRelayCommand(() => Guard("Save the database", SaveSelectedAsync), () => Selected is not null);
        _saveOpen = new AsyncRelayCommand(() => Guard("Save and analyse", SaveAndOpenSelectedAsync), () => Selected is not null);
        // Enabled only for a selected row whose database has a file path, which the null-forgiving
        // reads in AnalyzeSelectedAsync rely on.
        _openExisting = new AsyncRelayCommand(() => Guard("Analyse", AnalyzeSelectedAsync), () => Selected?.Database.FilePath is not null);
    }

    public AsyncRelayCommand ImageSelectedCommand => _imageSelected;
    public AsyncRelayCommand ImageAllCommand => _imageAll;
    public RelayCommand OpenImageFolderCommand => _openImageFolder;
    public AsyncRelayCommand LabAllCommand => _labAll;
    public AsyncRelayCommand LabSelectedCommand => _labSelected;
    public AsyncRelayCommand OpenLabCommand => _openLab;

    public bool ShowLab => Branding.IsDiskTool;

    /// <summary>Whether a lab image can be opened yet.</summary>
    public bool ShowOpenLab => LabImage.CanOpen;

    public RelayCommand LabKeyCommand => _labKey;

    /// <summary>The key control shows on the disk tool until a key is installed.</summary>
    public bool ShowLabKey => Branding.IsDiskTool && !LabImage.CanOpen;

    public string LabNote =>
        "This tool's image carries its own key. Point it at the .asql key file (the LAA tool wrote one when it made the key) - whenever the gallery asks for a passphrase you will get the length and need only retell it.";

    /// <summary>
    /// A cancelled file dialog changes nothing. InstallKey returns error text on failure, which is
    /// shown and stops the method before anything is logged or refreshed.
    /// </summary>
    private void AssignLabKey()
    {
        var path = Session.Ui.PickFile("Choose the LAA tool's key file", "Key files|*.asql");
        if (path is null) return;

        var error = LabImage.InstallKey(path);

        if (error is not null)
        {
            Session.Ui.Error("Lab key", error);
            return;
        }

        Session.Log.Info("lab", "Lab key assigned: " + LabImage.PrivateKeyPath);
        // ShowLabKey and ShowOpenLab depend on LabImage.CanOpen, which the installed key has just changed.
        OnPropertyChanged(nameof(ShowLabKey));
        OnPropertyChanged(nameof(ShowOpenLab));
        OnPropertyChanged(nameof(LabNote));
        Session.Ui.Inform("Lab key", "This tool now opens the lab image.");
    }

    public RelayCommand BrowseCommand => _browse;
    public RelayCommand TickAllCommand => _tickAll;
    public RelayCommand TickNoneCommand => _tickNone;
    public AsyncRelayCommand LoadLastCommand => _loadLast;
    public AsyncRelayCommand ScanCommand => _scan;
    public AsyncRelayCommand SaveCommand => _save;
    public AsyncRelayCommand SaveOpenCommand => _saveOpen;
    public AsyncRelayCommand OpenExistingCommand => _openExisting;

        /// <summary>
        /// Filled once and then kept; Refresh only adds entries while the list is empty.
        /// </summary>
        private readonly ObservableCollection<string> _drives = [];

    /// <summary>Ready fixed and removable drives, filled by Refresh.</summary>
    public ObservableCollection<string> Drives => _drives;

    /// <summary>Local drives for the combo - volume label, size, format.
    /// The first two characters of the chosen entry go to the Source box;
    /// Source is also editable for an image file path.</summary>
    public override void Refresh()
    {
        // Returning to the page calls Refresh again; the empty check keeps the drive list from
        // being enumerated and added twice, while ShowResults below always reruns so the table
        // matches the session.
        if (_drives.Count == 0)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // A drive whose readiness or size cannot be read throws IOException; that drive is
                // left out and the loop goes on.
                try
                {
                    if (drive.IsReady && (drive.DriveType == DriveType.Fixed
                                          || drive.DriveType == DriveType.Removable))
                    {
                        // TrimEnd turns "C:\" into "C:"; a mount point such as "/" is shorter than
                        // two characters and stays whole. The size is in binary gigabytes, so
                        // 500,107,862,016 bytes shows as "466 GB".
                        _drives.Add(
                            $"{drive.Name.TrimEnd('\\')}  {drive.VolumeLabel}  ({drive.TotalSize / 1_073_741_824.0:N0} GB, {drive.DriveFormat})");
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        ShowResults();
    }

    private readonly ObservableCollection<FoundRow> _found = [];
    private string? _driveChoice;
    private FoundRow? _selected;
    private string _source = string.Empty;
    private bool _hexFull;
    /// <summary>
    /// -1 means no page has been shown for the current selection yet; StepPage passes it to
    /// NextFoundPage as the starting point.
    /// </summary>
    private long _hexPage = -1;
    private string _hexText = string.Empty;
    private string _hexInfo = string.Empty;
    private string _hexGoTo = "0";

    /// <summary>Lists the databases the session's last scan found.</summary>
    private void ShowResults()
    {
        // Rebuilt from Session.FoundDatabases every time, so a new scan or a reloaded scan fully
        // replaces the rows.
        _found.Clear();

        // True only for a six-character source starting with \\.\, such as \\.\D:; a path like
        // \\.\PHYSICALDRIVE0 or an image file gives false. It changes the Sqlite label here and
        // the wording of the Summary.
        var wholeDisk = Session.ScannedSource is { Length: 6 } s && s.StartsWith(@"\\.\", StringComparison.Ordinal);

        // Rows are grouped in the order of the FoundKind values and, inside a group, the largest
        // databases by page count come first.
        foreach (var db in Session.FoundDatabases
                     .OrderBy(d => d.Kind).ThenByDescending(d => d.Pages))
        {
            // The second size column is the carved span for raw finds and page count times the
            // page size for the rest; the last column describes what happens to the database, by
            // kind.
            _found.Add(new FoundRow(
                db,
                db.Kind switch
                {
                    FoundKind.Customer => "Customer database",
                    FoundKind.Sqlite => wholeDisk ? "LAA database (rescued), customer database" : "LAA database, customer database",
                    FoundKind.User => db.HasFileHeader
                        ? "Deleted, rewritten, repurposed"
                        : "Deleted, rewritten, repurposed - no file header",
                    _ => "LAA internal"
                },
                DiskScanner.DisplayName(db),
                Size(db.SpanBytes),
                db.IsRaw
                    ? Size(db.SpanBytes)
                    : Size(db.Pages * DatabaseFile.PageSize),
                db.Fragments.ToString(),
                db.FilePath ?? string.Empty,
                db.Note,
                db.Kind switch
                {
                    FoundKind.Sqlite => "Rides with its customer database",
                    FoundKind.Lab => "Saved in the lab, marked for deletion",
                    _ => "Still holds SQL Server's headers",
                }));
        }

        // The table has changed, so the commands whose predicates read Found or the last scan must
        // be re-queried.
        _imageAll.Refresh();
        _imageSelected.Refresh();
        _labAll.Refresh();
        _labSelected.Refresh();
        _loadLast.Refresh();
        OnPropertyChanged("FoundTitle");

        // With source \\.\D:, 3 customer, 1 Sqlite, 0 lab and 2 user rows this reads "D:  3
        // customer, 1 rescued (customer conversions) (0 lab internal, 2 deleted or repurposed)".
        if (Session.ScannedSource is not null)
        {
            Summary = Session.ScannedSource.Replace(@"\\.\", string.Empty) + "  "
                + _found.Count(f => f.Database.Kind == FoundKind.Customer) + " customer, "
                + _found.Count(f => f.Database.Kind == FoundKind.Sqlite) + " "
                + (wholeDisk ? "rescued (customer conversions)" : "LAA") + " ("
                + _found.Count(f => f.Database.Kind == FoundKind.Lab) + " lab internal"
                + ", " + _found.Count(f => f.Database.Kind == FoundKind.User) + " deleted or repurposed)";
        }
    }

    /// <summary>
    /// Binary units with one decimal: 1,610,612,736 bytes gives "1.5 GB" and 524,288 bytes gives
    /// "0.5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1_073_741_824
        ? $"{bytes / 1_073_741_824.0:0.0} GB"
        : $"{bytes / 1_048_576.0:0.0} MB";

    /// <summary>A char that cannot travel in a file name becomes "_".</summary>
    private static char FileNameChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_';

    /// <summary>Reopen the last saved scan, so the table rebuilds without
    /// another pass over the disk.</summary>
    private async Task LoadLastAsync()
    {
        // The summary text is set before the await so the page shows progress while the saved scan
        // loads.
        Summary = "Reopening the saved scan...";
        await Session.LoadLastScanAsync();
        ShowResults();
    }

    private void Browse()
    {
        // A cancelled dialog leaves Source as it was; a chosen file also re-enables Scan through
        // the Source setter.
        var file = Session.Ui.PickFile(
            "Choose the scan dump file or the disk image",
            "Disk images|*.phy;*.txba;*.img;*.bin|All files|*.*");

        if (file is not null)
        {
            Source = file;
        }
    }

    /// <summary>Ticks or unticks every row; each row is replaced by a clone
    /// so the view repaints it.</summary>
    private void SetTicks(bool ticked)
    {
        // The clones are built into a list first, because the collection is cleared before they go
        // back in; the row order stays the same.
        var rows = _found.Select(r =>
        {
            // The empty with expression copies the record, so the original row is left untouched
            // and the view sees a new item.
            var next = r with { };
            next.Ticked = ticked;
            return next;
        }).ToList();

        _found.Clear();

        foreach (var r in rows)
        {
            _found.Add(r);
        }
    }

    /// <summary>Tickable table: the scan's find list.</summary>
    public ObservableCollection<FoundRow> Found => _found;

    public string Source
    {
        get => _source;
        set
        {
            Set(ref _source, value);
            // Scan's predicate reads Source, so every edit re-checks whether it is blank.
            _scan.Refresh();
        }
    }

    public string? Drive
    {
        get => _driveChoice;
        // Picking "C:  System  (466 GB, NTFS)" sets Source to "C:"; nothing happens if the choice
        // is unchanged or cleared.
        set { if (Set(ref _driveChoice, value) && value is not null) Source = value[..2]; }
    }

    /// <summary>The list row picked - its database carries everything
    /// the hex view needs.</summary>
    public FoundRow? Selected
    {
        get => _selected;
        set
        {
            Set(ref _selected, value);
            _save.Refresh();
            _saveOpen.Refresh();
            _openExisting.Refresh();
            // The position is reset before the first page is shown, so a new selection never steps
            // from the old database's page.
            _hexPage = -1;
            ShowHexPage(0, rewind: true);
        }
    }

    public string HexText
    {
        get => _hexText;
        private set => Set(ref _hexText, value);
    }

    public string HexInfo
    {
        get => _hexInfo;
        private set => Set(ref _hexInfo, value);
    }

    public string HexGoTo
    {
        get => _hexGoTo;
        set => Set(ref _hexGoTo, value);
    }

    public bool HasHex => Selected is not null;

    public bool HexFull
    {
        get => _hexFull;
        // HexFullText is derived from HexFull and needs its own change notice.
        private set { Set(ref _hexFull, value); OnPropertyChanged(nameof(HexFullText)); }
    }

    public string HexFullText => HexFull ? "Close the full view" : "Open the full view";

    /// <summary>
    /// Opening needs a selected row; closing always works because the new value is false whenever
    /// HexFull was true. Each read of this property builds a new command.
    /// </summary>
    public RelayCommand HexFullCommand => new(() => HexFull = !HexFull && Selected is not null);

    public RelayCommand HexOpenFullCommand => new(() => { if (Selected is not null) HexFull = true; });

    public string HexTitle => Selected is null ? "No database selected" : "Hex view - " + Selected.Name;

    /// <summary>Walk the selected database's pages without going back
    /// through the list.</summary>
    public RelayCommand HexPrevCommand => new(() => StepPage(-1));
    public RelayCommand HexNextCommand => new(() => StepPage(1));
    public RelayCommand HexGoCommand => new(GoToPage);

    private void StepPage(int direction)
    {
        if (Selected is null)
        {
            return;
        }

        // A negative result means there is no further page in that direction, which is reported
        // instead of read.
        var page = DiskScanner.NextFoundPage(Selected.Database, _hexPage, direction > 0);

        if (page < 0)
        {
            HexInfo = direction > 0 ? "Last page of this database" : "First page of this database";
            return;
        }

        ShowHexPage(page, rewind: false);
    }

    private void GoToPage()
    {
        // Thousands separators are stripped, so "1,024" goes to page 1024; text that does not
        // parse leaves the current page in place.
        if (long.TryParse(HexGoTo.Trim().Replace(",", string.Empty), out var page))
        {
            ShowHexPage(page, rewind: false);
        }
        else
        {
            HexInfo = "Enter the page number first.";
        }
    }

    /// <summary>
    /// Indexed by the page-type byte in the page header; an empty entry is a type with no name here
    /// and is shown as unallocated.
    /// </summary>
    private static readonly string[] PageTypes =
    [
        string.Empty, "data", "index", "text", "text", string.Empty, string.Empty, "sort", "GAM",
        "SGAM", "IAM", "PFS", string.Empty, "boot", string.Empty, "file header", "differential map", "bulk-change map"
    ];

    private void ShowHexPage(long page, bool rewind)
    {
        // Both values are derived from Selected, which may just have changed.
        OnPropertyChanged(nameof(HexTitle));
        OnPropertyChanged(nameof(HasHex));

        // Without a selection or a scanned source there is nothing to read, so the dump and the
        // info line are cleared.
        if (Selected is null || Session.ScannedSource is null)
        {
            HexText = string.Empty;
            HexInfo = string.Empty;
            return;
        }

        var db = Selected.Database;

        // On a new selection a file-backed database starts at its own first page; a raw carve
        // starts at page 0.
        if (rewind && !db.IsRaw)
        {
            page = db.FirstPage;
        }

        var buf = new byte[DatabaseFile.PageSize];
        bool read;

        try
        {
            // The source is opened for each page read and disposed right after, so no handle stays
            // open between reads.
            using var src = DiskScanner.OpenSource(Session.ScannedSource).Item1;
            read = DiskScanner.ReadPage(src, db, page, buf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HexText = string.Empty;
            HexInfo = $"Could not read the page - {ex.Message}";
            return;
        }

        // The page is recorded before the read result is checked, so a page past the end still
        // becomes the point that stepping starts from.
        _hexPage = page;
        HexGoTo = page.ToString();

        if (!read)
        {
            HexText = string.Empty;
            HexInfo = $"Page {page:N0} is past the end of this database.";
            return;
        }

        // One dump row takes 77 characters for 16 bytes (8 offset, 2 spaces, 48 hex, 1 extra gap,
        // 1 space, 16 characters, 1 newline), about 4.8 per byte, so five per byte is enough room.
        var text = new System.Text.StringBuilder(buf.Length * 5);

        for (var rowStart = 0; rowStart < buf.Length; rowStart += 16)
        {
            // The offset counts from the start of the source view of this database: page 3, row 32
            // prints 3 times the page size plus 32 in eight hex digits.
            text.Append((page * buf.Length + rowStart).ToString("X8")).Append("  ");

            for (var c = 0; c < 16; c++)
            {
                // An extra space after the eighth byte splits each row into two groups of eight.
                text.Append(buf[rowStart + c].ToString("X2")).Append(c == 7 ? "  " : " ");
            }

            text.Append(' ');

            for (var c = 0; c < 16; c++)
            {
                var b = buf[rowStart + c];
                // Only printable ASCII, 32 to 126, is shown as itself; every other byte prints as
                // a dot.
                text.Append(b is >= 32 and < 127 ? (char)b : '.');
            }

            text.Append('\n');
        }

        HexText = text.ToString();

        // A raw carve has no page headers to interpret, so only its page index and offset are
        // reported.
        if (db.IsRaw)
        {
            HexInfo = $"Carved page #{page:N0} of {db.Pages:N0} - offset {page * buf.Length:N0} in the disk";
            return;
        }

        var pageType = buf[1];

        // The header's first byte must be 1 and the type must have a name: type byte 8 gives "GAM
        // page", type byte 5 or 20 gives "unallocated page".
        var kind = buf[0] == 1 && pageType < PageTypes.Length && PageTypes[pageType].Length > 0
            ? PageTypes[pageType] + " page"
            : "unallocated page";

        HexInfo = $"Page {page:N0} - {kind} - offset {page * buf.Length:N0} in the database - "
            + $"database spans pages {db.FirstPage:N0}-{db.LastPage:N0} ({db.Pages:N0} pages)";
    }

    /// <summary>
    /// Zipping is on by default, and the password starts as the default image password.
    /// </summary>
    private bool _zip = true;
    private string _password = DefaultImagePassword;
    private string _summary = "Enter a source (a disk such as \\\\.\\PHYSICALDRIVE0, or an image file) and scan for databases.";

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    /// <summary>What the last image spans. Empty until the first image.</summary>
    public string LastScanText => Session.LastScanText is { } text
        ? "Last image: " + text
        : string.Empty;

    public string Password
    {
        get => _password;
        set => Set(ref _password, value);
    }

    /// <summary>
    /// The disk tool always zips with the default password, so the box is hidden there.
    /// </summary>
    public bool ShowPassword => !Branding.IsDiskTool;
    public string PasswordNote => Branding.IsDiskTool
        ? "This tool's image opens with its own key - the password box only matters for the LAA tools' images."
        : string.Empty;

    /// <summary>Zip the image when writing it.</summary>
    public bool Zip
    {
        get => _zip;
        set
        {
            Set(ref _zip, value);
        }
    }

    /// <summary>The disk tool has no image/lab/save panel.</summary>
    public bool ShowRecovery => !Branding.IsDiskTool;

    private async Task ImageAsync(bool selectedOnly, bool openInLab = false)
    {
        // Selected-only mode takes the ticked rows; the all mode takes every row whether ticked or
        // not.
        var chosen = selectedOnly
            ? Found.Where(f => f.Ticked).Select(f => f.Database).ToList()
            : Found.Select(f => f.Database).ToList();

        // With nothing ticked, the highlighted row is imaged on its own; only when there is
        // neither does the user get the reminder below.
        if (selectedOnly && chosen.Count == 0 && Selected is not null)
        {
            chosen.Add(Selected.Database);
        }

        if (chosen.Count == 0)
        {
            Session.Ui.Inform("Lab images", "Tick the databases to image first.");
            return;
        }

        // Cancelling the folder dialog stops before the summary changes.
        var folder = Session.Ui.PickFolder("Where should the image be laid out?", null);

        if (folder is null)
        {
            return;
        }

        Summary = "Building the lab image...";

        // Without zip no password is passed; with zip the disk tool always uses the default
        // password and the other tools use the Password box.
        var status = await Session.CreateImageAsync(
            chosen,
            folder,
            Zip,
            Zip ? (Branding.IsDiskTool ? DefaultImagePassword : Password) : null, openInLab);

        // The last job's message is preferred; the bare status name only shows when the job list
        // is empty.
        Summary = Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString();

        if (status == JobStatus.Done)
        {
            Summary += openInLab ? " - Opening the gallery..." : " - The image is ready.";
        }

        // The session's last image may have changed, which is what the open-folder command's
        // predicate reads.
        _openImageFolder.Refresh();
    }

    private async Task OpenLabAsync()
    {
        var image = Session.Ui.PickFile("Open the disk's lab image", "Lab images|*.txba");

        if (image is null)
        {
            return;
        }

        // The folder dialog starts in the image file's own directory.
        var folder = Session.Ui.PickFolder("Folder to lay out in", Path.GetDirectoryName(image));

        if (folder is null)
        {
            return;
        }

        Summary = "Opening the gallery...";
        var status = await Session.OpenLabImageAsync(image, folder);
        Summary = Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString();
        _openImageFolder.Refresh();
    }

    private async Task ScanAsync()
    {
        var source = Source.Trim();
        Summary = $"Reading {source}...";

        // The table is only rebuilt on success; on failure the old rows stay and the summary
        // carries the last job's message.
        var status = await Session.ScanDiskAsync(source);

        if (status == JobStatus.Done)
        {
            ShowResults();
        }
        else
        {
            Summary = $"Recovery scan failed: {Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString()}";
        }
    }

    /// <summary>Everything found goes in.</summary>
    private Task ImageAllAsync() => ImageAsync(selectedOnly: false);

    /// <summary>Only the ticked databases get imaged, or the selected one
    /// when none is ticked.</summary>
    private Task ImageSelectedAsync() => ImageAsync(selectedOnly: true);

    /// <summary>Image everything found and open it in the lab.</summary>
    private Task LabAllAsync() => ImageAsync(selectedOnly: false, openInLab: true);

    /// <summary>Image the ticked databases and open them in the lab.</summary>
    private Task LabSelectedAsync() => ImageAsync(selectedOnly: true, openInLab: true);

    /// <summary>Analyses the selected database's file and moves on to the
    /// analysis page.</summary>
    private async Task AnalyzeSelectedAsync()
    {
        // The command is only enabled when Selected and its FilePath are set, which is why both
        // are read without checks.
        var db = Selected!.Database;
        Session.DamagedFiles.Clear();
        // The damaged-file list is replaced so analysis sees only this database's file.
        Session.DamagedFiles.Add(db.FilePath!);
        await Session.AnalyzeAsync();
        Shell.Navigate("Analyze");
    }

    /// <summary>Saves the selected database to a file the user picks.</summary>
    private async Task SaveSelectedAsync()
    {
        var db = Selected!.Database;
        // Every character other than letters, digits, '-' and '_' becomes '_': "Sales DB.v2"
        // becomes "Sales_DB_v2".
        var name = new string(db.Name.Select(FileNameChar).ToArray());

        var target = Session.Ui.PickSaveFile(
            "Save the recovered database",
            "Database files|*.mdf;*.sqlite|All files|*.*",
            name + (db.Kind == FoundKind.Sqlite ? ".sqlite" : db.FileId == 1 ? ".mdf" : ".ldf"));

        if (target is null)
        {
            return;
        }

        var status = await Session.ExtractFoundDatabaseAsync(db, target);
        Summary = Session.Jobs.Jobs.LastOrDefault()?.Message ?? status.ToString();
    }

    /// <summary>Save the database, then carry it straight onward to
    /// analysis.
    /// </summary>
    private async Task SaveAndOpenSelectedAsync()
    {
        var db = Selected!.Database;
        var name = new string(db.Name.Select(FileNameChar).ToArray());

        var target = Session.Ui.PickSaveFile(
            "Save the recovered database",
            "Database files|*.mdf;*.sqlite|All files|*.*",
            name + (db.Kind == FoundKind.Sqlite ? ".sqlite" : db.FileId == 1 ? ".mdf" : ".ldf"));

        if (target is null)
        {
            return;
        }

        // Analysis only runs when the save finished as Done; otherwise the page stays with the
        // save message.
        var saved = await Session.ExtractFoundDatabaseAsync(db, target);
        Summary = Session.Jobs.Jobs.LastOrDefault()?.Message ?? saved.ToString();

        if (saved == JobStatus.Done)
        {
            Session.DamagedFiles.Clear();
            // The freshly saved copy is analysed, not the database's original file path.
            Session.DamagedFiles.Add(target);
            await Session.AnalyzeAsync();
            Shell.Navigate("Analyze");
        }
    }

    private void OpenImageFolder()
    {
        // Nothing happens when there is no output folder or it no longer exists on disk.
        var folder = Session.LastOutputFolder;

        if (folder is not null && Directory.Exists(folder))
        {
            Session.Ui.OpenPath(folder);
        }
    }
}
