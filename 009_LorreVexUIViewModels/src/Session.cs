using System.Collections.ObjectModel;
using System.Text;
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Allocation;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Records;
using LorreVex.Engine.Reference;
using LorreVex.Export;
using LorreVex.Licensing;
using LorreVex.Repair;
using LorreVex.Storage;
using LorreVex.Validation;
using ICSharpCode.SharpZipLib.Zip;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// One per running application. Holds the case and the long-running operations, owns the
/// services, and is the single place the wizard asks "what happened" — e.g. how many rows
/// were wanted versus how many were actually written.
/// </summary>
public sealed class Session : ObservableObject, IDisposable
{
    private readonly IUiServices ui;
    private readonly LicenseManager license;
    private readonly LorreVex.Licensing.ILicenseService licenseService;
    private readonly AppSettings settings;
    private readonly JobManager jobs = new();
    private readonly EvidenceLog transientLog = new();
    private CaseFolder? caseFolder;
    private SqlDatabase? database;                 // the damaged file(s), open read-only
    private AnalysisResult? analysis;
    private SqlDatabase? reference;                // the known-good reference (may be null)
    private DatabaseCatalog? referenceCatalog;
    private ReferenceComparison? comparison;
    private readonly List<TableMapping> mappings = [];
    private RecoveryPlan? plan;
    private readonly List<TableRecoveryResult> results = [];
    private ValidationReport? validation;
    private string? recoveredDatabaseFile;
    private string? lastOutputFolder;           // the folder the last output went into
    private string? lastConvertedFile;          // what conversion wrote, if that's what just ran
    private WorkingCopy? workingCopy;           // editable copy of the damaged files, while open
    private readonly List<PageReconstruction> headerRepairs = [];
    private readonly List<DbccRepairResult> dbccRepairs = [];
    private readonly ObservableCollection<string> damagedFiles  = [];
    private readonly ObservableCollection<string> referenceFiles = [];
    private string? lastBackupFile;          // the backup a process run just created
    /// <summary>A backup a process run has made, for the wizard to show. Null otherwise.</summary>
    public string? LastBackupFile { get => lastBackupFile; private set => lastBackupFile = value; }

    public Session(IUiServices ui, LorreVex.Licensing.LicenseManager license, AppSettings settings)
    {
        this.ui         = ui;
        this.license    = license;
        this.settings   = settings;
        // A licence server call gives up after 20 seconds.
        licenseService  = new HttpsLicenseService(new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
        }, settings.LicenseEndpoint);
    }

    public IUiServices Ui => ui;
    public LorreVex.Licensing.LicenseManager License => license;
    public LorreVex.Licensing.ILicenseService LicenseService => licenseService;
    public AppSettings Settings => settings;
    public JobManager Jobs => jobs;

    /// <summary>The case log, once a case is open; a transient log before that.</summary>
    public EvidenceLog Log => Case?.Log ?? transientLog;
    /// <summary>The open case, or null.</summary>
    public CaseFolder? Case { get => caseFolder; private set { Set(ref caseFolder, value); OnPropertyChanged(nameof(CaseTitle)); } }
    public string CaseTitle => Case is null ? "No case open" : $"{Case.Info.CaseId} — {Case.Info.CustomerName}";
    /// <summary>Files the user has nominated as damaged. Mirrors CaseInfo.OriginalFiles.</summary>
    public ObservableCollection<string> DamagedFiles  => damagedFiles;
    /// <summary>Files the user has nominated as the known-good reference.</summary>
    public ObservableCollection<string> ReferenceFiles => referenceFiles;
    /// <summary>The damaged database, once analysed.</summary>
    public SqlDatabase? Database { get => database; private set => Set(ref database, value); }
    /// <summary>The analysis of the damaged database. Setting it raises <see cref="Changed"/>.</summary>
    public AnalysisResult? Analysis { get => analysis; set { Set(ref analysis, value); Changed?.Invoke(); } }
    /// <summary>The known-good reference database, once opened.</summary>
    public SqlDatabase? ReferenceDatabase { get => reference; private set => Set(ref reference, value); }
    public DatabaseCatalog? ReferenceCatalog { get => referenceCatalog; private set => referenceCatalog = value; }
    public ReferenceComparison? Comparison { get => comparison; set => comparison = value; }
    public List<TableMapping> Mappings => mappings;
    public RecoveryPlan? Plan { get => plan; set => plan = value; }
    public List<TableRecoveryResult> Results => results;
    public ValidationReport? Validation { get => validation; set => validation = value; }
    public string? RecoveredDatabaseFile { get => recoveredDatabaseFile; set => recoveredDatabaseFile = value; }
    /// <summary>Raise <see cref="Changed"/> on the UI thread — for nested objects (Case) that aren't INotifyPropertyChanged.</summary>
    public void NotifyChanged() => Ui.OnUi(() => OnChanged());
    /// <summary>
    /// The connection settings as one validation target, so detection and validation go
    /// through the same place. Built fresh each time because the settings are editable.
    /// </summary>
    public SqlServerTarget SqlServer => new()
    {
        Instance = Settings.SqlInstance,
        User     = string.IsNullOrWhiteSpace(Settings.SqlUser) ? null : Settings.SqlUser,
    };

    /// <summary>
    /// Create a case on disk and use it. The folder is built before the view is told, so a
    /// failure to write it still surfaces as a job rather than a silent no-op.
    /// </summary>
    public void CreateCase(CaseInfo info)
    {
        // The cases root is created first, so the case folder has a parent.
        Directory.CreateDirectory(Settings.CasesRoot);
        Case = CaseFolder.Create(Settings.CasesRoot, info);
        NotifyChanged();
    }

    /// <summary>Open an existing case and bring its file lists back.</summary>
    public void OpenCase(string root)
    {
        Case = CaseFolder.Open(root);
        DamagedFiles.Clear();
        // The copy inside the case is preferred. The source path is used when the evidence was not
        // copied.
        foreach (var f in Case.Info.OriginalFiles) DamagedFiles.Add(f.CasePath ?? f.SourcePath);
        ReferenceFiles.Clear();
        foreach (var f in Case.Info.ReferenceFiles) ReferenceFiles.Add(f.CasePath ?? f.SourcePath);
        NotifyChanged();
    }

    /// <summary>
    /// Copy files into the case and add them to the right list, off the UI thread. Returns
    /// the job so the caller can wait on it.
    /// </summary>
    public Task<JobStatus> AddEvidenceAsync(IReadOnlyList<string> files, bool reference)
    {
        if (Case is null) throw new InvalidOperationException("There is no case yet. Create or open one first.");
        var job = jobs.Create(reference ? "Add reference file" : "Add damaged file",
            string.Join("; ", files.Select(Path.GetFileName)), "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Running;
            foreach (var source in files)
            {
                // Each file is added to its list as soon as it is copied. If a later file fails,
                // earlier ones stay listed.
                var recorded = Case.AddEvidence(source, reference,
                    settings.CopyEvidenceIntoCase, j.ProgressReporter, token);
                Ui.OnUi(() =>
                    (reference ? referenceFiles : damagedFiles).Add(recorded.CasePath ?? recorded.SourcePath));
            }
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    /// <summary>
    /// Record nominated files with no case open. They are remembered for this session and
    /// returned by the List methods; nothing is copied anywhere because there is nowhere to
    /// copy to yet.
    /// </summary>
    public void AddFilesWithoutCase(IReadOnlyList<string> files, bool reference)
    {
        // No duplicate check is made, so a file nominated twice appears twice.
        foreach (var f in files)
            (reference ? ReferenceFiles : DamagedFiles).Add(f);
    }

    /// <summary>
    /// Convert a backup or compressed backup into a data file that will attach.
    /// Nothing already on disk is ever overwritten.
    /// </summary>
    public Task<JobStatus> ConvertBackupAsync(string backup, string outputFile,
        bool sameFolderConfirmed = false)
    {
        // Writing the recovered file is a licensed feature; opening the source was always free.
        if (!License.Allows(Feature.Export))
            throw new UnauthorizedAccessException(LorreVex.Licensing.LicenseManager.Explain(Feature.Export));
        // Only an existing backup goes through the licence size check.
        if (File.Exists(backup) && License.SizeProblem(new FileInfo(backup).Length) is { } noFit)
            throw new UnauthorizedAccessException(noFit);
        // The same-folder check runs up front, not inside the worker.
        var folderProblem = sameFolderConfirmed ? null : OutputFolderProblem(backup, outputFile);
        // sameFolderConfirmed waives only this folder check. Writing onto the backup file itself
        // is refused below regardless.
        if (folderProblem is not null) throw new InvalidOperationException(folderProblem);
        // Writing onto the source rather than merely near it is clobbering evidence.
        if (string.Equals(Path.GetFullPath(outputFile), Path.GetFullPath(backup),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The output file is the backup itself. Choose another output location.");
        // The overwrite check runs before the job starts, so the refusal reaches the caller
        // directly instead of failing inside the worker.
        if (File.Exists(outputFile))
            throw new IOException($"{Path.GetFileName(outputFile)} already exists. " +
                                  "Choose another output location; nothing is overwritten.");
        try
        {
            // For a UNC output the root is a share, which DriveInfo rejects with
            // ArgumentException. The space check is then skipped, not failed.
            var root = Path.GetPathRoot(Path.GetFullPath(outputFile));
            var free = new DriveInfo(root!).AvailableFreeSpace;
            var source = new FileInfo(backup).Length;
            // The estimate is the backup's own length in bytes. For example, 5,368,709,120 free
            // against a 6,442,450,944-byte backup reports "5.0 GB free, 6.0 GB needed".
            if (free < source)
                throw new IOException($"Not enough free space at that destination: {free / 1073741824.0:F1} GB free, " +
                                      $"{source / 1073741824.0:F1} GB needed. Choose another drive.");
        }
        catch (ArgumentException) { }   // a path DriveInfo rejects is simply not checkable
        var job = jobs.Create("Convert backup", Path.GetFileName(backup), "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Writing;
            var progress = j.ProgressReporter;
            using var source = PageSources.Open(backup,
                d => progress.Report(new WorkProgress("Reading", (long)(d * 1000), 1000)),
                token);
            // Counted now: decompressing a backup can take a long time, and what
            // landed in the chain is the outcome a technician acts on.
            var foundInBackup = source is CompressedBackupPageSource compressed
                ? compressed.PagesFound
                : (source as BackupPageSource)?.PagesFound
                  ?? throw new InvalidOperationException("only backup pages are converted");
            // Undecodable bytes are mentioned only above 1,048,576 (1L << 20). Smaller amounts
            // leave the message at the chunk count.
            var intact = source is CompressedBackupPageSource compressedSource
                ? $"{compressedSource.ChunksRead:N0} intact chunk(s)" +
                  (compressedSource.BytesNotDecoded > 1L << 20 ? $"; {compressedSource.BytesNotDecoded:N0} undecodable byte(s)" : "")
                : "intact backup pages";
            // By this point the source is known to be a backup. Any other kind threw above, before
            // WriteDataFile was called.
            var written = BackupConverter.WriteDataFile(source, outputFile,
                d => progress.Report(new WorkProgress("Writing", (long)(d * 1000), 1000)),
                token);
            j.Recovered = written;
            Ui.OnUi(() =>
            {
                // The output folder is where the user goes to fetch the database file afterwards.
                LastConvertedFile = outputFile;
                LastOutputFolder = Path.GetDirectoryName(Path.GetFullPath(outputFile));
            });
            // These are pages the chain expects but the backup did not hold, e.g. a PageCount of
            // 10,000 with 9,200 found reports 800 absent.
            var missing = source.PageCount - foundInBackup;
            j.Message = $"{written:N0} page(s) to {outputFile} ({intact}); " +
                                $"{missing:N0} of {source.PageCount:N0} pages delivered by this backup were absent " +
                                "from it.";
            Log.Info("Recovery", j.Message);
            return JobStatus.Succeeded;
        });
    }

    /// <summary>Why <paramref name="outputFile"/> is in the evidence folder, or null if it is not.</summary>
    public string? OutputFolderProblem(string backup, string outputFile)
        => LorreVex.Core.Safety.PathSafety.ValidateOutputFolder(
            Path.GetDirectoryName(Path.GetFullPath(outputFile)) ?? "",
            DamagedFiles.Concat(ReferenceFiles).Append(backup));

    /// <summary>
    /// Open every damaged file, then parse the boot page and catalogue off the UI thread.
    /// Reports per-file progress so a slow disk doesn't look like a hang.
    /// </summary>
    public Task<JobStatus> AnalyzeAsync()
    {
        var files = DamagedFiles.ToList();
        if (files.Count == 0) throw new InvalidOperationException("Nominate at least one damaged file first.");
        var job = jobs.Create("Analyse", string.Join("; ", files.Select(Path.GetFileName)), "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Running;
            // The previous damaged database is released, and taken from Database, before the new
            // one is opened. Database is replaced on the UI thread once analysis completes.
            database?.Dispose();
            Ui.OnUi(() => Database = null);
            var opened = SqlDatabase.Open(files, j.ProgressReporter, token);
            AnalysisResult result;
            try { result = DatabaseAnalyzer.Analyze(opened, j.ProgressReporter, token); }
            catch { opened.Dispose(); throw; }
            Ui.OnUi(() => { Database = opened; Analysis = result; });
            j.Warnings = result.Findings.Count(Severity.Warning);
            // Critical findings are counted as errors.
            j.Errors   = result.Findings.Count(Severity.Error) + result.Findings.Count(Severity.Critical);
            Log.Info("Analysis", $"{result.VersionText}; encryption: {result.Encryption.Verdict}");
            if (Case is not null)
                CheckpointStore.Save(
                    Case,
                    "analysis",
                    $"{result.DamageMap.Count} damaged table(s), {result.Findings.Items.Count} finding(s).",
                    new Dictionary<string, object?>
                    {
                        ["damaged-regions"] = result.DamageMap,
                        ["encryption"] = result.Encryption,
                        ["version"] = result.VersionText,
                    });
            // An encrypted database, or one with errors, must not look like a plain
            // success, or the wizard would steer the user on as if all were well.
            var needsAttention = result.Encryption.IndicatorsFound || j.Errors > 0;
            return needsAttention ? JobStatus.CompletedWithWarnings : JobStatus.Succeeded;
        });
    }

    /// <summary>Open the reference copy and read its catalogue. Failure here does not invalidate the analysis.</summary>
    public Task<JobStatus> AnalyzeReferenceAsync()
    {
        var files = ReferenceFiles.ToList();
        if (files.Count == 0) throw new InvalidOperationException("Nominate a reference copy first.");
        var job = jobs.Create("Analyse reference", string.Join("; ", files.Select(Path.GetFileName)),
            string.Join("; ", files.Select(Path.GetFileName)));
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Running;
            reference?.Dispose();
            var opened = SqlDatabase.Open(files, j.ProgressReporter, token);
            DatabaseCatalog cat;
            try
            {
                // Scan before reading: the scan finds which objects' data the pages hold.
                opened.Scan(j.ProgressReporter, token);
                cat = CatalogReader.Read(opened, token);
                // A database attached mid-recovery has rowsets whose parent no catalogue page
                // reaches. Reference comparison and column mapping both need those, so link
                // them now rather than reporting the reference as empty.
                CatalogRepair.LinkOrphanRowsets(opened, cat, token);
            }
            catch { opened.Dispose(); throw; }
            Ui.OnUi(() => { ReferenceDatabase = opened; ReferenceCatalog = cat; });
            // The reference is published even when its catalogue is unusable. The job is then
            // reported as failed.
            if (!cat.IsUsable)
            {
                j.Message = "The reference copy's catalogue could not be read.";
                return JobStatus.Failed;
            }
            Log.Info("Reference", $"{opened.Boot?.DatabaseName}: {cat.Tables.Count} tables, {opened.Boot?.VersionText}");
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    /// <summary>
    /// Score the damaged tables against the reference and pick a source for each,
    /// off the UI thread. The result is a list the UI can read without locking.
    /// </summary>
    public Task<JobStatus> CompareAndMapAsync()
    {
        if (analysis is null || database is null) throw new InvalidOperationException("Analyse the damaged files first.");
        if (referenceCatalog is null) throw new InvalidOperationException("Open a reference copy first.");
        var job = jobs.Create("Compare and map", DamagedFiles.FirstOrDefault() ?? "", ReferenceFiles.FirstOrDefault() ?? "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Running;
            var cmp = ReferenceEngine.Compare(analysis.Catalog, referenceCatalog, analysis);
            var maps = ReferenceEngine.Map(database, analysis, referenceCatalog, token);
            Ui.OnUi(() =>
            {
                // The comparison and the mapping list are replaced in one UI callback, so the view
                // never sees a half-filled list.
                comparison = cmp;
                mappings.Clear();
                mappings.AddRange(maps);
            });
            Log.Info("Reference",
                $"{cmp.Count(CompareStatus.PresentInBoth)} common, {cmp.Count(CompareStatus.MissingInDamaged)} missing; " +
                $"{maps.Count(m => m.Confidence == MappingConfidence.Certain)} certain, " +
                $"{maps.Count(m => m.Confidence == MappingConfidence.NeedsHelp)} need help");
            if (Case is not null)
                CheckpointStore.Save(Case, "mapping",
                    $"{maps.Count} damaged table(s) mapped.",
                    new Dictionary<string, object?>
                    {
                        ["mappings"] = maps.Select(m => new MappingState(
                            m.DamagedName,
                            m.DamagedAllocationUnitId,
                            m.ReferenceTable?.FullName,
                            m.Confidence.ToString(),
                            m.ManualOverride)).ToList(),
                    });
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    /// <summary>Manually assign a reference table to a damaged table and recompute its layout.</summary>
    public void SetManualMapping(TableMapping m, SqlTable? reference)
    {
        m.ReferenceTable = reference;
        m.ManualOverride = true;
        // Clearing the reference marks the mapping Unmatched. Assigning one keeps the earlier
        // confidence. ManualOverride is set either way.
        m.Confidence = reference is null ? MappingConfidence.Unmatched : m.Confidence;
        // A new reference table changes which column list is right, so the layout
        // has to move with it. Reading the heap the damaged file holds is what
        // decides between the reference table's own columns and the guessed
        // layout here — a name-only mapping otherwise fell back to the guess.
        if (reference is not null && database is not null)
        {
            // A damaged table with no allocation unit is sampled as unit 0. At most 300 rows are
            // read.
            var sample = ReferenceEngine.Sample(database, m.DamagedAllocationUnitId ?? 0, 300);
            var fromReference = reference.DataRowset?.Columns.ToList();
            var guessed = LayoutBuilder.ForTable(reference);
            var refScore = fromReference is null ? 0 : ReferenceEngine.Score(new TableReader(database), sample, reference, fromReference);
            var guessScore = ReferenceEngine.Score(new TableReader(database), sample, reference, guessed);
            // Ties go to the reference table's own columns. The guessed layout is used when it
            // scores higher or when the reference has no data rowset, whose score is then 0.
            m.Layout = refScore >= guessScore && fromReference is not null ? fromReference : guessed;
            m.Score = Math.Max(refScore, guessScore);
            // P0 formats the score as a percentage, e.g. 0.87 over 300 rows reads "87% over 300
            // row(s)".
            m.Evidence = $"{m.Score:P0} over {sample.Count} row(s) (manually assigned)";
        }
        Log.Warn(Categories.Reference, $"{m.DamagedName} manually mapped to {reference?.FullName ?? "<none>"}");
        NotifyChanged();
    }

    /// <summary>The folder the last output went into. Null until something has been written.</summary>
    public string? LastOutputFolder { get => lastOutputFolder; private set => Set(ref lastOutputFolder, value); }
    /// <summary>The output file of a conversion, once one has been written. Null until then.</summary>
    public string? LastConvertedFile { get => lastConvertedFile; private set => Set(ref lastConvertedFile, value); }
    /// <summary>Bytes across the nominated files that exist, for the licence size check.</summary>
    private long OriginalBytes()
    {
        long total = 0;
        foreach (var f in DamagedFiles)
        {
            // Files that are missing or cannot be read count as zero bytes, so the licence check
            // sees only what is readable.
            try { if (File.Exists(f)) total += new FileInfo(f).Length; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return total;
    }

    /// <summary>Build the export plan from the current mappings.</summary>
    public RecoveryPlan BuildPlan()
    {
        if (analysis is null) throw new InvalidOperationException("Analyse the damaged files first.");
        var created = RecoveryPlan.Build(
            analysis,
            mappings.Count > 0 ? mappings : null,
            reference?.Boot?.DatabaseName);
        // The reference is what names the tables the plan covers.
        if (referenceCatalog is not null) created.NoteReferenceCoverage(referenceCatalog);
        plan = created;
        NotifyChanged();
        return created;
    }

    /// <summary>Where and how much of the plan's output to produce.</summary>
    public sealed class OutputOptions
    {
        public bool BuildDatabase { get; set; } = true;
        public string DatabaseName { get; set; } = "";
        public bool SqlScript { get; set; }
        public ScriptMode ScriptMode { get; set; } = ScriptMode.InsertStatements;
        public bool Csv { get; set; }
        public bool Json { get; set; }
        public bool Html { get; set; }
        public bool IncludeDeleted { get; set; }
        /// <summary>Write the rows this database holds but a reference would not.</summary>
        public bool AddMissingRows { get; set; }
        public bool RebuildIndexes { get; set; }
        public bool NewBackup { get; set; }
        /// <summary>Also recover the programmable objects (views, routines, triggers)
        /// found in the damaged file's system tables.</summary>
        public bool IncludeObjects { get; set; } = true;
        /// <summary>Write into the database that already exists instead of building a new one.</summary>
        public bool AddToExisting { get; set; }
        /// <summary>The folder to produce output in when nothing else has been chosen —
        /// a case folder, where there is one, is always preferred to it. Null falls
        /// back to asking.</summary>
        public string? OutputFolder { get; set; }
    }

    /// <summary>Run the plan. Database construction is attempted first; script export always runs.</summary>
    public Task<JobStatus> RecoverAsync(OutputOptions o)
    {
        var plan = Plan ?? BuildPlan();
        if (database is null || analysis is null) throw new InvalidOperationException("Analyse the damaged files first.");
        // Writing the recovered output is a licensed feature.
        if (!License.Allows(Feature.Export))
            throw new UnauthorizedAccessException(LorreVex.Licensing.LicenseManager.Explain(Feature.Export));
        if (License.SizeProblem(OriginalBytes()) is { } noFit)
            throw new UnauthorizedAccessException(noFit);

        // Every sink writes into this one folder, so check it once.
        var needsFolder = o.SqlScript || o.Csv || o.Json || o.Html
            || !o.BuildDatabase;
        // A case's Recovered folder always wins over o.OutputFolder. The picker is shown only when
        // neither is set and some output needs a folder.
        var folderForJob = Case?.Recovered ?? o.OutputFolder;
        if (folderForJob is null && needsFolder)
            folderForJob = Ui.PickFolder("Where should the recovered output go?", null)
                ?? throw new OperationCanceledException();
        // folderForJob can still be null here, when only a database is built with no case and no
        // folder. It is then passed to the builder as null and the folder check is skipped.
        if (folderForJob is not null)
        {
            var problem = LorreVex.Core.Safety.PathSafety.ValidateOutputFolder(
                folderForJob, DamagedFiles.Concat(ReferenceFiles));
            if (problem is not null) throw new InvalidOperationException(problem);
        }

        // With no name given, the damaged database's own name gets a suffix, e.g. "Sales" becomes
        // "Sales_Recovered". With no boot page it becomes "Recovered_Recovered".
        var name = string.IsNullOrWhiteSpace(o.DatabaseName)
            ? (analysis.Boot?.DatabaseName ?? "Recovered") + "_Recovered"
            : o.DatabaseName;
        foreach (var item in plan.Tables)
            item.IncludeDeleted = o.IncludeDeleted || item.Definition.DefinitionSource == "guessed";
        plan.WriteProgrammableObjects = o.IncludeObjects;
        // Progress is published as each table is finished, so a run over thousands
        // of tables surfaces the per-table outcome (and the first error) while it
        // is still running rather than only in the final progress message.
        var job = jobs.Create("Recover",
            DamagedFiles.FirstOrDefault() ?? "",
            ReferenceFiles.FirstOrDefault() ?? "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Writing;

            var sinks = new List<IRowSink>();

            RecoveredDatabaseBuilder? build = null;
            if (o.BuildDatabase)
            {
                // AddToExisting and AddMissingRows only reach the builder when folderForJob is
                // null, that is, with no case and no chosen output folder. With a folder, both are
                // passed as false.
                build = new RecoveredDatabaseBuilder(SqlServer, folderForJob, name,
                    Log, false,
                    o.AddToExisting && folderForJob is null,
                    plan.DominantCollation(),
                    o.AddMissingRows && folderForJob is null,
                    o.RebuildIndexes) { Cancellation = token };
                sinks.Add(build);
            }

            // The stamp is local time to the second, so two runs in the same second would produce
            // the same output names.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (o.SqlScript)
                sinks.Add(new SqlScriptSink(Path.Combine(folderForJob!,
                        $"{name}_{stamp}.sql"),
                    o.ScriptMode, o.BuildDatabase ? null : name));
            // CSV and JSON are given the same stamped base path.
            if (o.Csv) sinks.Add(new CsvSink(Path.Combine(folderForJob!, $"SQLTonic_Recovered_{stamp}")));
            if (o.Json) sinks.Add(new JsonSink(Path.Combine(folderForJob!, $"SQLTonic_Recovered_{stamp}")));
            if (o.Html) sinks.Add(new HtmlSink(Path.Combine(folderForJob!,
                        $"{name}_{stamp}.html"), 200));

            try
            {
                var runner = new RecoveryRunner(database, Log)
                {
                    TableStarted = item => Ui.OnUi(() => ExportProgress?.Invoke(item, null)),
                    TableFinished = (item, result) =>
                        Ui.OnUi(() => ExportProgress?.Invoke(item, result)),
                };
                var run = runner.Run(plan, sinks, j.ProgressReporter, token);
                foreach (var s in sinks) s.Dispose();
                j.Recovered = run.Sum(r => r.RowsRecovered);
                Ui.OnUi(() =>
                {
                    // Results are replaced per table: earlier entries for tables in this run are
                    // dropped, and results for tables not in this run are kept.
                    results.RemoveAll(r => run.Any(n => n.Table == r.Table));
                    results.AddRange(run);
                });
                if (Case is not null)
                    CheckpointStore.Save(Case, "recovery",
                        $"{j.Recovered:N0} rows",
                        new Dictionary<string, object?>
                        {
                            ["results"] = run,
                        });

                if (build is null)
                {
                    // Scripts and exports only: there is no database to read back, so the
                    // runner's own counts decide the outcome.
                    var scripted = new ValidationReport();
                    RecoveryValidator.Decide(scripted, plan, run);
                    scripted.Reasons.Insert(0,
                        "Validated against the export pipeline's own counts: " +
                        "every table is shown as its scripts reported writing it, and only attempted tables are listed.");
                    Ui.OnUi(() => Validation = scripted);
                    NotifyChanged();
                    // A script-only run is never reported as a plain success. Nothing was read
                    // back from a server, so Success is downgraded to CompletedWithWarnings. Every
                    // other verdict maps as usual.
                    return scripted.Status == FinalStatus.Success ? JobStatus.CompletedWithWarnings : MapStatus(scripted.Status);
                }
                // Where the builder took over an existing database, the rows it found
                // already present are confirmed rather than counted as misses.
                if (o.AddMissingRows && folderForJob is null)
                {
                    var recovered = build.Loaded.Values.Sum();
                    var confirmed = build.AlreadyPresent.Values.Sum();
                    var takeOver = new ValidationReport();
                    RecoveryValidator.Decide(takeOver, plan, run);
                    takeOver.Reasons.Insert(0,
                        $"Rebuilt {build.DatabaseName}: " +
                        $"{recovered:N0} row(s) newly inserted, {confirmed:N0} already " +
                        "there.");
                    foreach (var problem in build.Problems.Take(20))
                        takeOver.Reasons.Add(problem);
                    Log.Info("Recovery", takeOver.Reasons[0]);
                    Ui.OnUi(() => Validation = takeOver);
                    NotifyChanged();
                    j.Message = $"{recovered:N0} new row(s); {confirmed:N0} were already in place";
                    return build.Problems.Count > 0 ? JobStatus.CompletedWithWarnings : JobStatus.Succeeded;
                }

                j.Status = JobStatus.ReceivingAndValidating;

                // Validation reads the server back rather than trusting this run's
                // word for it.
                var report = RecoveryValidator.Validate(SqlServer, build, plan, run, Log, true, token);
                try
                {
                    build.Attach();
                    Log.Info("Recovery", $"Attached '{build.DatabaseName}' on {SqlServer.Instance} as {build.DataFile}");
                }
                catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
                {
                    Log.Warn("Recovery", $"Could not attach {build.DataFile} and {build.LogFile}: {ex.Message}");
                }

                string? backupFile = null;
                string? backupError = null;
                if (o.NewBackup)
                {
                    j.Message = "Creating a backup…";
                    try { backupFile = build.WriteBackup(folderForJob); }
                    catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException
                                                    or IOException or UnauthorizedAccessException)
                    {
                        backupError = ex.Message;
                        Log.Warn("Recovery", $"Backup not created: {ex.Message}");
                    }
                }
                Ui.OnUi(() =>
                {
                    Validation = report;
                    RecoveredDatabaseFile = build.DataFile;
                    // Precedence: the backup's folder, then the job folder, then the data file's
                    // folder. An empty DataFile leaves the previous LastOutputFolder unchanged.
                    LastOutputFolder = backupFile is not null
                        ? Path.GetDirectoryName(backupFile)
                        : folderForJob ?? (build.DataFile.Length > 0
                            ? Path.GetDirectoryName(build.DataFile) : LastOutputFolder);
                    LastBackupFile = backupFile;
                });
                if (backupFile is not null) report.Reasons.Add($"Backup: {backupFile}");
                if (backupError is not null) report.Reasons.Add($"Backup not created: {backupError}");
                if (Case is not null)
                    CheckpointStore.Save(Case, "validation",
                        FinalStatusText.Text(report.Status),
                        new Dictionary<string, object?>
                        {
                            ["checks"] = report.Checks,
                            ["reasons"] = report.Reasons,
                        });

                NotifyChanged();
                j.Message = FinalStatusText.Text(report.Status);
                return MapStatus(report.Status);
            }
            finally
            {
                // The sinks are released whichever way the run ends.
                foreach (var s in sinks) s.Dispose();
            }
        });
    }

    /// <summary>The job outcome that corresponds to a validation verdict.</summary>
    private static JobStatus MapStatus(FinalStatus status) => status switch
    {
        FinalStatus.Success        => JobStatus.Succeeded,
        FinalStatus.PartialSuccess => JobStatus.CompletedWithWarnings,
        FinalStatus.CompletedWithWarnings => JobStatus.CompletedWithWarnings,
        FinalStatus.Unverified     => JobStatus.Unverified,
        _                          => JobStatus.Failed,
    };

    // -------------------- Process files directly --------------------

    public WorkingCopy? WorkingCopy { get => workingCopy; set => workingCopy = value; }
    public List<PageReconstruction> HeaderRepairs => headerRepairs;
    public List<DbccRepairResult> DbccRepairs => dbccRepairs;

    /// <summary>
    /// Copy every nominated damaged file into a working folder the user controls.
    /// Nothing is written back to the source.
    /// </summary>
    public Task<JobStatus> CreateWorkingCopyAsync()
    {
        // A case supplies the folder. Otherwise, cancelling the picker throws before any job is
        // created.
        var folder = Case?.Working
                     ?? Ui.PickFolder("Choose where the working copy should be created.", null)
                     ?? throw new OperationCanceledException();
        var sources = DamagedFiles.ToList();
        var job = jobs.Create("Create database in place", string.Join("; ", sources.Select(Path.GetFileName)), "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Repairing;
            var name = Path.Combine(folder, "SQLTonic_Working_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            var copy = WorkingCopy.Create(sources, name, Log, j.ProgressReporter, token);
            Ui.OnUi(() => WorkingCopy = copy);
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    public List<FoundDatabase> FoundDatabases { get => foundDatabases; private set => foundDatabases = value; }
    /// <summary>The source the last scan read, so a result can be extracted afterwards.</summary>
    public string? ScannedSource { get => scannedSource; private set => scannedSource = value; }

    /// <summary>Scan a drive for database files on disk. Read-only.</summary>
    public Task<JobStatus> ScanDiskAsync(string source)
    {
        var job = jobs.Create("Scan disk for database files", source, "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Running;
            var progress = j.ProgressReporter;
            // Read progress, not the database count: the count can stand still for a
            // long stretch while the reading goes on.
            void Progress(long done, long total, long found) =>
                progress.Report(new WorkProgress(
                    $"{found:N0} database copy/copies discovered so far", done >> 20,
                    total >> 20));
            var (src, length, sourceName) = DiskScanner.OpenSource(source);
            using (src)
            {
                var fileHeaderOffsets = new List<long>();
                var located = DiskScanner.Scan(src, length, Progress, token, fileHeaderOffsets);
                // Remember the pages, so the next scan can go back to them instead of
                // reading the drive again.
                SaveLastScan(sourceName, located, fileHeaderOffsets);
                PublishFound(j, src, sourceName, length, located, token, fileHeaderOffsets);
            }
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    /// <summary>
    /// Put the found pages together into databases, name them where the original files can
    /// be reopened, and hand the result to the view.
    /// </summary>
    private void PublishFound(RecoveryJob job, DiskSource source, string sourceName, long length,
        List<PageRun> pages, CancellationToken token, List<long> fileHeaderOffsets)
    {
        job.Message = "Putting the found pages together…";
        var found = DiskScanner.Assemble(source, pages);
        var partial = "";
        try
        {
            job.Message = "Naming the copies found…";
            found = DiskScanner.MatchExistingFiles(sourceName, found, null, token, fileHeaderOffsets);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The copies stay unnamed, but what the scan found is still presented.
            partial = " (the original file could not be reopened to name them: " +
                      ex.Message.Split('\n')[0] + ")";
            Log.Warn("Discovery", $"Naming the named copies failed: {ex.Message}");
        }
        Ui.OnUi(() => { FoundDatabases = found; ScannedSource = sourceName; });
        job.Message = $"{found.Count(d => d.Kind == FoundKind.DataFile)} data file(s), " +
                      $"{found.Count(d => d.Kind == FoundKind.LogFile)} log file(s), " +
                      $"{found.Count(d => d.Kind == FoundKind.Fragment)} fragment(s), " +
                      $"{found.Count(d => d.Kind == FoundKind.Backup)} backup(s); " +
                      $"{pages.Sum(r => (long)r.Count):N0} page(s) from {length / 1073741824.0:F1} GB scanned" + partial;
        Log.Info("Discovery", $"Scan of {sourceName}: {job.Message}");
    }

    // The scan's page locations are the expensive, repeatable part, so they are
    // remembered, and the next scan of the same source can go back to them instead
    // of reading the drive at all.
    private const string LastScanMagic = "SQLTONIC-LAST-SCAN";
    private List<FoundDatabase> foundDatabases = [];
    private string? scannedSource;
    /// <summary>The per-user file the last-scan cache lives in; an environment variable can move it.</summary>
    private static string LastScanPath()
    {
        // The environment variable, when set, replaces the whole per-user directory.
        var dir = Environment.GetEnvironmentVariable("SQLTONIC_SCAN_CACHE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SQLTonic", Branding.DataFolderName);
        return Path.Combine(dir, "last-scan.bin");
    }

    private static void SaveLastScan(string source, List<PageRun> pages, List<long> fileHeaderOffsets)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastScanPath())!);
            // File.Create truncates any earlier cache, so only the most recent scan of any source
            // is remembered.
            using var output = new BinaryWriter(File.Create(LastScanPath()));
            // The cache layout is the marker string, the source name, the time as
            // DateTime.ToBinary, the run count, five fields per run, then the count and values of
            // fileHeaderOffsets. LoadLastScanAsync and LastScanText read it back in this exact
            // order.
            output.Write(LastScanMagic);
            output.Write(source);
            output.Write(DateTime.Now.ToBinary());
            output.Write(pages.Count);
            foreach (var run in pages)
            {
                output.Write(run.DiskOffset);
                output.Write(run.FileId);
                output.Write(run.FirstPage);
                output.Write(run.Count);
                output.Write(run.Verified);
            }
            output.Write(fileHeaderOffsets.Count);
            foreach (var offset in fileHeaderOffsets) output.Write(offset);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A cache that cannot be written is a scan that takes a little longer
            // next time; changing the result of this one would be the wrong price.
        }
    }

    /// <summary>A line about the previous scan, for the screen to show before the user reads the drive again.</summary>
    public string? LastScanText
    {
        get
        {
            try
            {
                if (!File.Exists(LastScanPath())) return null;
                using var input = new BinaryReader(File.OpenRead(LastScanPath()));
                // A file written with a different marker is treated as having no previous scan.
                if (input.ReadString() != LastScanMagic) return null;
                var source = input.ReadString();
                var savedAt = DateTime.FromBinary(input.ReadInt64());
                // The raw-device prefix is removed for display, e.g. "\\.\D:" is shown as "D:".
                return $"{source.Replace(@"\\.\", "")} on {savedAt:yyyy-MM-dd HH:mm}";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>Go back to the saved pages instead of reading the drive — a few seconds, not an hour.</summary>
    public Task<JobStatus> LoadLastScanAsync()
    {
        var job = jobs.Create("Loading the previous scan", "", "");
        return jobs.RunAsync(job, (j, token) =>
        {
            string source;
            var pages = new List<PageRun>();
            var fileHeaderOffsets = new List<long>();
            // No existence check here: if the cache is missing or unreadable, the job fails.
            using (var input = new BinaryReader(File.OpenRead(LastScanPath())))
            {
                if (input.ReadString() != LastScanMagic)
                    throw new InvalidDataException("The remembered scan is not one this version wrote.");
                source = input.ReadString();
                // The saved time is skipped. Only LastScanText shows it.
                input.ReadInt64();
                var runCount = input.ReadInt32();
                for (var i = 0; i < runCount; i++)
                    pages.Add(new PageRun(input.ReadInt64(), input.ReadInt32(), input.ReadUInt32(),
                        input.ReadInt32(), input.ReadInt32()));
                var fileHeaderCount = input.ReadInt32();
                for (var i = 0; i < fileHeaderCount; i++) fileHeaderOffsets.Add(input.ReadInt64());
            }
            // The source is reopened by its saved name. The name PublishFound records comes from
            // OpenSource, not from the file.
            var (src, length, name) = DiskScanner.OpenSource(source);
            using (src)
            {
                PublishFound(j, src, name, length, pages, token, fileHeaderOffsets);
            }
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    /// <summary>Extract one found database into its own attachable file set.</summary>
    public Task<JobStatus> ExtractFoundDatabaseAsync(FoundDatabase database, string outputFile)
    {
        // Writing the recovered file is a licensed feature; opening and scanning were always free.
        if (!License.Allows(Feature.Export))
            throw new UnauthorizedAccessException(LorreVex.Licensing.LicenseManager.Explain(Feature.Export));
        if (License.SizeProblem(database.SpanBytes) is { } noFit)
            throw new UnauthorizedAccessException(noFit);
        var source = ScannedSource ?? throw new InvalidOperationException("Scan a disk first.");
        outputFile = Path.GetFullPath(outputFile);
        // A scan of a raw volume (\\.\C:) must not have its output written onto that same volume.
        if (source.StartsWith(@"\\.\", StringComparison.Ordinal) && source.Length == 6
            && char.ToUpperInvariant(outputFile[0]) == char.ToUpperInvariant(source[4]))
            throw new InvalidOperationException(
                "The output is on " + source.Substring(4) +
                ", the same drive that the database is being read from. Write the output to another drive.");
        if (File.Exists(outputFile))
            throw new IOException($"{Path.GetFileName(outputFile)} already exists. " +
                                  "Choose another output location; nothing is overwritten.");
        var free = new DriveInfo(Path.GetPathRoot(outputFile)!).AvailableFreeSpace;
        if (free < database.SpanBytes)
            throw new IOException($"Not enough free space at that destination: {free / 1073741824.0:F1} GB free, " +
                                  $"{database.SpanBytes / 1073741824.0:F1} GB needed.");

        var job = jobs.Create("Extract database", database.Name, "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Writing;
            var progress = j.ProgressReporter;
            var (src, _, _) = DiskScanner.OpenSource(source);
            using (src)
            {
                var written = DiskScanner.Extract(src, database, outputFile,
                    (done, total) => progress.Report(new WorkProgress("Writing", done, total)),
                    token);
                j.Recovered = written;
                j.Message = $"{written:N0} page(s) to {outputFile}";
            }
            Ui.OnUi(() => { LastConvertedFile = outputFile;
                            LastOutputFolder = Path.GetDirectoryName(outputFile); });
            Log.Info("Recovery", $"Extracted {database.Name} ({database.Kind}). {j.Message}");
            return JobStatus.Succeeded;
        });
    }

    /// <summary>The image the last image build wrote — what to hand to the support lab.</summary>
    public string? LastImage { get => lastImage; private set => lastImage = value; }
    private string? lastImage;

    /// <summary>
    /// Turn the database files a scan found into one recovery image: each database's
    /// pages in their own file, with <c>recovery-map.txt</c> listing what each file is.
    /// Read-only on the source. <paramref name="password"/> protects the entries of a
    /// zipped image; left out, the image is no more secret than the drive it came from.
    /// </summary>
    public Task<JobStatus> CreateImageAsync(IReadOnlyList<FoundDatabase> databases, string folder,
        bool zip, string? password = null, bool forLab = false)
    {
        // A lab image always comes out zipped, with no entry password. Its protection is the
        // encrypting stream around the whole file. The licence check below is skipped for it.
        if (forLab)
        {
            // One encrypted container for the laboratory, holding all the databases.
            zip = true;
            password = null;
        }
        else
        {
            // A recovery image is the full product's hand-off; the trial does not include it.
            if (!License.Allows(Feature.Export))
                throw new UnauthorizedAccessException(LorreVex.Core.Branding.IsDiskTool
                    ? "Recovering these databases to a drive is the paid side. The scan, the image and the specimen files stay free."
                    : LorreVex.Licensing.LicenseManager.Explain(Feature.Export));
        }
        if (databases.Count == 0) throw new InvalidOperationException("There are no databases to put in the image.");

        var source = ScannedSource ?? throw new InvalidOperationException("Scan a disk first.");
        folder = Path.GetFullPath(folder);
        // A scan of a raw volume (\\.\C:) must not have its image written onto that same volume.
        if (source.StartsWith(@"\\.\", StringComparison.Ordinal) && source.Length == 6
            && char.ToUpperInvariant(folder[0]) == char.ToUpperInvariant(source[4]))
            throw new InvalidOperationException(
                "The image would be written to " + source.Substring(4) +
                ", the drive being scanned. Scan from the other drive instead.");
        Directory.CreateDirectory(folder);

        // Pre-check free space for an unzipped image, which is as large as the pages it holds.
        var total = databases.Sum(d => d.Pages * DatabaseFile.PageSize);
        var free  = new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace;
        // Only an unzipped image is checked up front. A zipped image's size depends on how well
        // the pages compress.
        if (!zip && free < total)
            throw new IOException($"Not enough free space at that destination: {free / 1073741824.0:F1} GB free, " +
                $"{total / 1073741824.0:F1} GB needed for the extracted pages. Choose another drive.");

        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var folderName = "Recovery Session " + Environment.MachineName + "_" + stamp;
        var job = jobs.Create("Build a recovery image", $"{databases.Count} database(s).", "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Writing;
            var progress = j.ProgressReporter;
            var totalPages = databases.Sum(d => d.Pages);
            long written = 0;
            var listing = new StringBuilder();
            listing.AppendLine($"{Branding.AppName} {Branding.Version}");
            listing.AppendLine($"Recovery image of {Environment.MachineName}, source {source}, written {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            listing.AppendLine();
            // One pass over the source for all the databases.
            var (src, _, _) = DiskScanner.OpenSource(source);
            using (src)
            {
                string image;
                if (zip)
                {
                    // For the laboratory, the zip streams through the encrypting filter into one file.
                    image = Path.Combine(folder, folderName + (forLab ? ".ldf" : " (recovered)"));
                    // Entries are AES-encrypted only when a password was given.
                    var encrypted = !string.IsNullOrEmpty(password);
                    using (var file = File.Create(image))
                    using (Stream output = forLab ? LabImage.CreateEncryptingStream(file, null) : file)
                    {
                        // Zip64 is forced on because a single database's pages can exceed the 4
                        // GiB limit of classic zip.
                        var zipStream = new ZipOutputStream(output) { UseZip64 = UseZip64.On };
                        // Disposing the zip stream must not close output. The outer usings close
                        // the encrypting stream first, then the file.
                        zipStream.IsStreamOwner = false;
                        using (zipStream)
                        {
                            zipStream.SetLevel(1); // pages are large: speed over ratio
                            if (encrypted) zipStream.Password = password;
                            var serial = 0;
                            foreach (var d in databases)
                            {
                                // Numbering starts at 1, so the first entry is "001_…".
                                var entry = SpecimenName(d, ++serial);
                                zipStream.PutNextEntry(ImageEntry(entry, encrypted));
                                // start keeps the pages already written, so progress runs from 0
                                // to totalPages across every database instead of restarting for
                                // each.
                                var start = written;
                                DiskScanner.WriteSequential(src, d, zipStream,
                                    (p, t) => progress.Report(new WorkProgress("Writing " + entry, start + p, totalPages)), token);
                                zipStream.CloseEntry();
                                written += d.Pages;
                                listing.AppendLine($"{entry}\t{Kind(d)}\t{d.Name}\t{Version(d)}\t{d.FileId}\t{d.Pages:N0}\t{d.VerifiedPages:N0}\t{d.SpanBytes:N0}\t{d.Fragments}\t{d.FilePath}\t{d.Note}");
                            }
                            zipStream.PutNextEntry(ImageEntry("recovery-map.txt", encrypted));
                            var bytes = new UTF8Encoding(false).GetBytes(listing.ToString());
                            zipStream.Write(bytes, 0, bytes.Length);
                            zipStream.CloseEntry();
                            // Finish writes the zip's central directory. It has to happen before
                            // the encrypting stream and file are disposed, or the archive is
                            // unreadable.
                            zipStream.Finish(); zipStream.Flush();
                        }
                    }
                }
                else
                {
                    image = Path.Combine(folder, folderName);
                    Directory.CreateDirectory(image);
                    var serial = 0;
                    foreach (var d in databases)
                    {
                        var entry = SpecimenName(d, ++serial);
                        var start = written;
                        DiskScanner.Extract(src, d, Path.Combine(image, entry), (p, t) =>
                            progress.Report(new WorkProgress("Writing " + entry, start + p, totalPages)), token);
                        written += d.Pages;
                        listing.AppendLine($"{entry}\t{Kind(d)}\t{d.Name}\t{Version(d)}\t{d.FileId}\t{d.Pages:N0}\t{d.VerifiedPages:N0}\t{d.SpanBytes:N0}\t{d.Fragments}\t{d.FilePath}\t{d.Note}");
                    }
                    File.WriteAllText(Path.Combine(image, "recovery-map.txt"), listing.ToString(), new UTF8Encoding(false));
                }
                // A zipped image's size is its one file. An unzipped one's size sums the files
                // directly inside the image folder.
                var size = zip ? new FileInfo(image).Length : new DirectoryInfo(image).EnumerateFiles().Sum(fi => fi.Length);
                j.Recovered = written;
                j.Message = $"Image written to {image} ({size / 1048576.0:F1} MB): " +
                            $"{databases.Count} database(s), {written:N0} pages. Extract with the command in recovery-map.txt.";
                // The folder to open is the parent for a zipped image and the image folder itself
                // otherwise.
                Ui.OnUi(() => { LastImage = image; LastOutputFolder = zip ? folder : image; });
                Log.Info("Recovery", j.Message);
            }
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    /// <summary>What kind of file a found database is, for the image listing.</summary>
    internal static string Kind(FoundDatabase database) => database.Kind switch
    {
        FoundKind.DataFile => "data file",
        FoundKind.LogFile  => "log file",
        FoundKind.Backup   => "intact backup pages",
        _                  => "fragment",
    };

    /// <summary>The product and build a found database was written by, for the image listing.</summary>
    internal static string Version(FoundDatabase database)
    {
        if (database.IsRaw) return "raw pages";
        // A database version of 0 is shown as unknown rather than looked up.
        if (database.DatabaseVersion == 0) return "version unknown";
        var product = SqlVersions.ForDbVersion(database.DatabaseVersion)?.Product
            ?? $"database version {database.DatabaseVersion}";
        return product + (database.ServerBuild != null ? ", build " + database.ServerBuild : "");
    }

    /// <summary>A numbered file name for a found database, safe to use on any file system.</summary>
    internal static string SpecimenName(FoundDatabase database, int serial)
    {
        var safe = string.Concat(DiskScanner.DisplayName(database)
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_'));
        return $"{serial:D3}_{safe}";
    }

    private static ZipEntry ImageEntry(string name, bool encrypted)
    {
        var entry = new ZipEntry(name) { DateTime = DateTime.Now };
        // Each encrypted entry uses 256-bit AES, set per entry rather than on the stream.
        if (encrypted) entry.AESKeySize = 256;
        return entry;
    }

    /// <summary>
    /// Decrypt a laboratory image into the file it holds, in <paramref name="folder"/>.
    /// A partly written output is deleted if the decryption fails.
    /// </summary>
    public Task<JobStatus> OpenLabImageAsync(string labImage, string folder)
    {
        // The output name mirrors the image's, e.g. "X.ldf" becomes "X (recovered)" in the chosen
        // folder.
        var output = Path.Combine(Path.GetFullPath(folder),
            Path.GetFileNameWithoutExtension(labImage) + " (recovered)");
        if (File.Exists(output))
            throw new IOException(output + " already exists. Open the .ldf in another folder.");
        var job = jobs.Create("Open laboratory image", Path.GetFileName(labImage), "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Writing;
            var total = new FileInfo(labImage).Length;
            var progress = j.ProgressReporter;
            try
            {
                var written = LabImage.DecryptFile(labImage, output,
                    done => progress.Report(new WorkProgress("Decrypting and writing", done >> 20, Math.Max(1, total >> 20))),
                    token);
                j.Message = $"Opened {output} ({written / 1048576.0:F1} MB).";
            }
            catch
            {
                // A half-written output must not be mistaken for a whole one.
                try { File.Delete(output); } catch (IOException) { }
                // Only an IOException from the delete is swallowed. The original decryption
                // failure is what is rethrown.
                throw;
            }
            Ui.OnUi(() => { LastImage = output; LastOutputFolder = Path.GetDirectoryName(output); });
            Log.Info("Recovery", j.Message);
            NotifyChanged();
            return JobStatus.Succeeded;
        });
    }

    // ------------------------------------------------------------------
    // A database already attached to the server
    // ------------------------------------------------------------------

    /// <summary>The database name the snapshot captured, once a database has been opened; null before.</summary>
    public string? LiveDatabaseName => liveSnapshot?.DatabaseName;

    /// <summary>
    /// Capture a database that is already attached, hand its files over as the damaged
    /// files, and analyse them.
    /// </summary>
    public async Task<JobStatus> OpenLiveDatabaseAsync(string database)
    {
        var job = jobs.Create("Opening the database", database, "");
        var result = await jobs.RunAsync(job, (j, token) =>
        {
            j.Message = "Reading the catalogue…";
            var snapshot = LiveDatabaseSnapshot.Create(SqlServer, database);
            // An analysis of earlier files is dropped, not updated in place.
            Ui.OnUi(() =>
            {
                // The previous analysis source is disposed and cleared on the UI thread together
                // with the new file list, so the view never pairs old files with the new snapshot.
                Database?.Dispose();
                Database = null;
                liveSnapshot?.Dispose();
                liveSnapshot = snapshot;
                DamagedFiles.Clear();
                foreach (var path in snapshot.DataFiles) DamagedFiles.Add(path);
            });
            Log.Info("Discovery",
                $"{database} on {SqlServer.Instance}: {string.Join("; ", snapshot.DataFiles)}");
            return JobStatus.Succeeded;
        });
        // Analysis starts only after the snapshot job succeeded. Otherwise that job's status is
        // returned unchanged.
        if (result != JobStatus.Succeeded) return result;
        return await AnalyzeAsync();
    }

    /// <summary>Attach a data file and, if given, a log file under a database name.</summary>
    public Task<JobStatus> AttachDataFileAsync(string dataFile, string? logFile, string databaseName)
    {
        var job = jobs.Create("Attach database", Path.GetFileName(dataFile), "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Message = SqlServerTools.Attach(SqlServer, dataFile, logFile, databaseName);
            Log.Info("Recovery", j.Message);
            // The outcome depends on this exact phrase in SqlServerTools' message. Rewording that
            // message changes the status returned here.
            return j.Message.Contains("could not be attached", StringComparison.Ordinal)
                ? JobStatus.CompletedWithWarnings : JobStatus.Succeeded;
        });
    }

    /// <summary>Rebuild indexes after a one-pass replay. Slow on large tables.</summary>
    public Task<JobStatus> ReindexAsync(string database)
    {
        var job = jobs.Create("Rebuild indexes", database, "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Repairing;
            var progress = j.ProgressReporter;
            j.Message = SqlServerTools.ReindexAll(SqlServer, database,
                (done, total, current) => progress.Report(new WorkProgress(
                    current.Length > 0 ? "Rebuilding " + current : "Rebuilding indexes",
                    done, total)),
                token);
            Log.Info("Recovery", j.Message);
            // The status hangs on the phrase ReindexAll writes before its list of failures ("N failed:").
            return j.Message.Contains(" failed:", StringComparison.Ordinal)
                ? JobStatus.CompletedWithWarnings : JobStatus.Succeeded;
        });
    }

    /// <summary>Restore a .bak onto the instance under a new name.</summary>
    public Task<JobStatus> RestoreBackupAsync(string backupFile, string? databaseName)
    {
        var job = jobs.Create("Restore backup", Path.GetFileName(backupFile), "");
        return jobs.RunAsync(job, (j, token) =>
        {
            j.Message = SqlServerTools.Restore(SqlServer, backupFile, databaseName, null);
            Log.Info("Recovery", j.Message);
            // A restore is reported as succeeded whatever the message says.
            return JobStatus.Succeeded;
        });
    }

    public void Dispose()
    {
        database?.Dispose();
        reference?.Dispose();
        liveSnapshot?.Dispose();
    }

    /// <summary>The snapshot of the attached database opened last, if any.</summary>
    private LiveDatabaseSnapshot? liveSnapshot;

    /// <summary>Mark composition changed; wizard hosts bind to this.</summary>
    private void OnChanged() => Changed?.Invoke();

    public event Action? Changed;
    // Raised as each table is written, with (item, null) when the table starts and
    // (item, result) when it finishes — so a view can show a live row count and keep a
    // failure on screen rather than only in the log.
    public event Action<TableRecoveryItem, TableRecoveryResult?>? ExportProgress;

    /// <summary>One table's mapping, as saved in the case checkpoint.</summary>
    public sealed record MappingState(string Damaged, long? AllocationUnit, string? Reference, string Confidence, bool Manual);
}
