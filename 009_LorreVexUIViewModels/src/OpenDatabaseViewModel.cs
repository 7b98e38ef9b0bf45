/*
 * View model for the page where damaged database files and reference files are chosen, case
 * identification fields are entered, a case is created or saved, and the damaged files are
 * analyzed or the first one is converted to a backup. All lasting state lives on the shared
 * Session, and these members read and write it. The constructor wires the commands and listens to
 * Session so that enabled states and the output card follow session changes. Refresh pulls an open
 * case's info into the editable fields, and ApplyInfo pushes the fields back before a case is
 * created or saved.
 */
using System.Collections.ObjectModel;
using LorreVex.Core;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// Picks the damaged database files, analyzes or converts them, and creates
/// or saves the case.
/// </summary>
public sealed class OpenDatabaseViewModel : PageViewModel
{
    public OpenDatabaseViewModel(ShellViewModel shell) : base(shell)
    {
        // Create is enabled only while no case is open, and Save only while one is, so exactly one
        // of the two is usable at a time. Refresh re-evaluates both after a case appears.
        CreateCaseCommand = new RelayCommand(() => GuardSync(Tx.Get("job.create_case"), CreateCase),
            () => Session.Case is null);
        AddFilesCommand = new AsyncRelayCommand(AddFiles);
        AddReferenceCommand = new AsyncRelayCommand(AddReferences);
        RemoveFileCommand = new RelayCommand(p => RemoveFile(p));
        RemoveReferenceCommand = new RelayCommand(p => RemoveReference(p));
        // Analyze and Convert both need at least one damaged file, because ConvertBackup reads
        // index 0 without checking.
        AnalyzeCommand = new AsyncRelayCommand(RunAnalysis,
            () => Session.DamagedFiles.Count > 0);
        SaveCaseCommand = new RelayCommand(() => GuardSync(Tx.Get("job.save_case"), SaveCase),
            () => Session.Case is not null);
        ConvertCommand = new AsyncRelayCommand(ConvertBackup,
            () => Session.DamagedFiles.Count > 0);
        OpenOutputCommand = new RelayCommand(OpenOutput,
            () => Session.LastOutputFolder is not null);

        // The handler ignores every property except LastConvertedFile, so that change alone
        // updates the output card and the Open Output command.
        Session.PropertyChanged += OnSessionPropertyChanged;
        // The can-execute checks depend on the damaged-file count, so any add or remove in that
        // list re-evaluates them.
        Session.DamagedFiles.CollectionChanged += (_, _) =>
        {
            AnalyzeCommand.Refresh();
            ConvertCommand.Refresh();
        };
    }

    public RelayCommand CreateCaseCommand { get; }
    public AsyncRelayCommand AddFilesCommand { get; }
    public AsyncRelayCommand AddReferenceCommand { get; }
    public RelayCommand RemoveFileCommand { get; }
    public RelayCommand RemoveReferenceCommand { get; }
    public AsyncRelayCommand AnalyzeCommand { get; }
    public RelayCommand SaveCaseCommand { get; }
    public AsyncRelayCommand ConvertCommand { get; }
    public RelayCommand OpenOutputCommand { get; }

    /// <summary>Whether a converted backup is ready (shows the output card).</summary>
    public bool HasOutput => Session.LastOutputFolder is not null;

    /// <summary>What the output card shows: the chosen file, else the folder.</summary>
    public string OutputText => Session.LastConvertedFile is { } file
        ? Tx.Get("scan.shown") + file
        : Session.LastOutputFolder is { } folder ? Tx.Get("scan.shown_folder") + folder : "";

    private void OnSessionPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Session.LastConvertedFile))
        {
            return;
        }

        OpenOutputCommand.Refresh();
        OnPropertyChanged(nameof(OutputText));
        OnPropertyChanged(nameof(HasOutput));
    }

    public ObservableCollection<string> Files => Session.DamagedFiles;

    public ObservableCollection<string> ReferenceFiles => Session.ReferenceFiles;

    public string CustomerName { get; set; } = "";

    public string Company { get; set; } = "";

    /// <summary>
    /// Defaults to the operating system user name until a case's stored technician replaces it in
    /// Refresh.
    /// </summary>
    public string Technician { get; set; } = Environment.UserName;

    public string RansomwareExtension { get; set; } = "";

    public string IncidentDate { get; set; } = "";

    public string Notes { get; set; } = "";

    public string RecoveryNotes { get; set; } = "";

    /// <summary>Copy evidence into the case folder, or analyze in place.</summary>
    public bool CopyIntoCase
    {
        // Writes straight into the shared settings rather than keeping a page-local copy.
        get => Session.Settings.CopyEvidenceIntoCase;
        set => Session.Settings.CopyEvidenceIntoCase = value;
    }

    /// <summary>Whether a case is open.</summary>
    public bool HasCase => Session.Case is not null;

    /// <summary>The open case's folder.</summary>
    public string CaseFolderText => Session.Case?.Root ?? Tx.Get("msg.no_case");

    /// <summary>
    /// Without an open case, the fields keep whatever was typed. Change notifications are raised by
    /// hand because these properties are plain auto-properties that do not notify when set.
    /// </summary>
    public override void Refresh()
    {
        var caseFolder = Session.Case;
        if (caseFolder is not null)
        {
            CustomerName = caseFolder.Info.CustomerName;
            Company = caseFolder.Info.Company;
            Technician = caseFolder.Info.Technician;
            RansomwareExtension = caseFolder.Info.RansomwareExtension;
            // A missing date shows as an empty string rather than a default date.
            IncidentDate = caseFolder.Info.IncidentDate is { } date
                ? date.ToString(@"yyyy-MM-dd") : "";
            Notes = caseFolder.Info.Notes;
            RecoveryNotes = caseFolder.Info.RecoveryNotes;
        }

        foreach (var name in new[]
        {
            nameof(CustomerName), nameof(Company), nameof(Technician),
            nameof(RansomwareExtension), nameof(IncidentDate), nameof(Notes),
            nameof(RecoveryNotes), nameof(HasCase), nameof(CaseFolderText),
        })
        {
            OnPropertyChanged(name);
        }

        CreateCaseCommand.Refresh();
        SaveCaseCommand.Refresh();
    }

    /// <summary>Applies the identification fields to a case info record.</summary>
    private void ApplyInfo(CaseInfo info)
    {
        info.CustomerName = CustomerName.Trim();
        info.Company = Company.Trim();
        info.Technician = Technician.Trim();
        info.RansomwareExtension = RansomwareExtension.Trim();
        // Text that does not parse, including an empty field, stores null, so a mistyped date
        // clears the stored date. Notes are kept untrimmed, while the identification fields are
        // trimmed.
        info.IncidentDate = DateTime.TryParse(IncidentDate, out var date) ? date : null;
        info.Notes = Notes;
        info.RecoveryNotes = RecoveryNotes;
    }

    private void CreateCase()
    {
        var info = new CaseInfo();
        ApplyInfo(info);
        Session.CreateCase(info);
        // Relies on Session.CreateCase having set the case, since its root is read straight after.
        Status = Tx.Get("msg.case_created") + info.CaseId + Tx.Get("msg.at") + Session.Case!.Root + ".";
    }

    private void SaveCase()
    {
        // The command only runs while a case exists, which is why the null-forgiving access is
        // used.
        ApplyInfo(Session.Case!.Info);
        Session.Case.Save();
        Status = Tx.Get("msg.case_saved");
    }

    private Task AddFiles() => Guard(Tx.Get("err.select_db"), () => AddFilesCore(false));

    /// <summary>Picks then adds files; <paramref name="reference"/> routes to the reference list.</summary>
    private async Task AddFilesCore(bool reference)
    {
        var paths = Session.Ui.PickDatabaseFiles(reference ? Tx.Get("btn.reference_pick") : Tx.Get("btn.pick"));
        // An empty selection, such as a cancelled picker, leaves the lists and the status
        // unchanged.
        if (paths.Count == 0)
        {
            return;
        }

        // With an open case the files go through the asynchronous evidence path; without one they
        // are added directly to the session lists.
        if (Session.Case is not null)
        {
            await Session.AddEvidenceAsync(paths, reference);
        }
        else
        {
            Session.AddFilesWithoutCase(paths, reference);
        }

        // The copy-or-in-place wording is added only when a case is open. For example, three files
        // added with no case give "3", the added text and a full stop.
        Status = paths.Count + Tx.Get("msg.files_added2") + (Session.Case is null ? "" : CopyIntoCase ? Tx.Get("opt.copy_into_case") : Tx.Get("opt.use_location")) + ".";
    }

    private Task AddReferences() => Guard(Tx.Get("err.select_reference"), () => AddFilesCore(true));

    private void RemoveFile(object? parameter)
    {
        // Non-string parameters are ignored, and removing a path that is not in the list changes
        // nothing.
        if (parameter is string path)
        {
            Session.DamagedFiles.Remove(path);
        }
    }

    private void RemoveReference(object? parameter)
    {
        if (parameter is string path)
        {
            Session.ReferenceFiles.Remove(path);
        }
    }

    private async Task RunAnalysis()
    {
        await Guard(Tx.Get("job.analyze"), async () =>
        {
            await Session.AnalyzeAsync();
            // Navigation happens only after the awaited analysis finishes.
            Shell.Navigate(Tx.Get("job.analyze"));
        });
    }

    private async Task ConvertBackup() => await Guard(Tx.Get("job.convert"), async () =>
    {
        // Only the first damaged file is converted, whatever the list holds.
        var path = Session.DamagedFiles[0];
        var suggested = Path.GetFileName(path);
        var marker = suggested.IndexOf(Tx.Get("ext.damaged48b"), StringComparison.OrdinalIgnoreCase);
        // The name is cut at the damaged-file marker only when the marker appears after the first
        // character. For example, "A" + marker + "x" gives "A", while a name with no marker, such
        // as "data.mdf", just loses its last extension, giving "data".
        if (marker > 0)
        {
            suggested = suggested[..marker];
        }
        else
        {
            suggested = Path.GetFileNameWithoutExtension(suggested);
        }

        var destination = Session.Ui.PickSaveFile(
            Tx.Get("scan.save_dialog"),
            Tx.Get("filter.backup"),
            suggested + Tx.Get("ext.bak"));
        if (destination is null)
        {
            return;
        }

        // A non-null problem from the session means the output folder needs a warning. The user's
        // confirmation is passed on to the conversion so that it can accept that folder.
        var sameFolderConfirmed = false;
        if (Session.OutputFolderProblem(path, destination) is not null)
        {
            if (!Session.Ui.Confirm(Tx.Get("job.convert"),
                    Tx.Get("msg.output_folder_warn")))
            {
                Status = Tx.Get("scan.cancelled");
                return;
            }

            sameFolderConfirmed = true;
        }

        // An existing destination stops the conversion instead of being overwritten, and this is
        // checked after the save dialog and the folder warning.
        if (File.Exists(destination))
        {
            Status = Tx.Get("msg.conversion_failed") + Path.GetFileName(destination) + Tx.Get("msg.file_exists2");
            return;
        }

        Status = Tx.Get("scan.running");
        var status = await Session.ConvertBackupAsync(path, destination, sameFolderConfirmed);
        // The status message comes from the most recent job recorded under the convert operation.
        // If no such message exists, it falls back to a generic text or the status name.
        var last = Session.Jobs.Jobs.LastOrDefault(j => j.Operation == Tx.Get("job.convert"));
        Status = status == JobStatus.Succeeded
            ? last?.Message ?? Tx.Get("msg.converted_ready")
            : Tx.Get("msg.conversion_failed") + (last?.Message ?? status.ToString());
    });

    private void OpenOutput()
    {
        // The folder may have been removed since the conversion, so existence is checked before
        // asking the UI to open it.
        if (Session.LastOutputFolder is not null && Directory.Exists(Session.LastOutputFolder))
        {
            Session.Ui.OpenPath(Session.LastOutputFolder);
        }
    }
}

/// <summary>
/// One analysis finding for the report grid.
/// </summary>
public sealed record FindingRow(string Severity, string Component, string Message,
    string Location, string Tone);
