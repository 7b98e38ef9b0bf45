using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Pages;
using LorreVex.Licensing;
using LorreVex.UI.ViewModels;
using Xunit;

namespace LorreVex.Tests;

/// <summary>The desktop's case, evidence log, ransomware check, conversion, jobs, settings and about pages.</summary>
public class DesktopCaseTests
{
    /// <summary>Creates a case on the Open page and adds crud.mdf to it as damaged evidence.</summary>
    private static async Task<OpenDatabaseViewModel> CaseWithEvidence(ShellViewModel shell, HeadlessUi ui)
    {
        shell.Navigate("Open");
        var open = (OpenDatabaseViewModel)shell.Current;
        open.CustomerName = "Contoso";
        open.CreateCaseCommand.Execute(null);
        // The headless UI answers the next file dialog from this queue, so the queue is filled
        // before the command runs.
        ui.Files.Enqueue([TestData.File("crud.mdf")]);
        await open.AddFilesCommand.ExecuteAsync();
        return open;
    }

    private static async Task<RansomwareViewModel> Check(string file)
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        session.AddFilesWithoutCase([file], false);
        shell.Navigate("Analyze");
        await ((AnalyzeViewModel)shell.Current).AnalyzeCommand.ExecuteAsync();
        // Analysis errors would be reported through ui.Errors.
        Assert.Empty(ui.Errors);
        shell.Navigate("Ransomware");
        return (RansomwareViewModel)shell.Current;
    }

    [Fact]
    public async Task Case_is_created_takes_evidence_and_opens_again()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        await CaseWithEvidence(shell, ui);
        Assert.Empty(ui.Errors);
        string copy = Assert.Single(session.DamagedFiles);
        // The evidence was copied into the case folder, so the session works on the copy under the
        // case root.
        Assert.StartsWith(session.Case!.Root, copy);
        Assert.Equal(File.ReadAllBytes(TestData.File("crud.mdf")), File.ReadAllBytes(copy));
        var open = (OpenDatabaseViewModel)shell.Current;
        open.IncidentDate = "2024-03-01";
        open.SaveCaseCommand.Execute(null);

        // The program started again on the same settings.
        var reopened = new Session(new HeadlessUi(), session.License, session.Settings);
        var again = new ShellViewModel(reopened);
        again.Navigate("Home");
        var home = (DashboardViewModel)again.Current;
        home.OpenCaseCommand.Execute(Assert.Single(home.RecentCases));
        Assert.Equal("Contoso", reopened.Case!.Info.CustomerName);
        Assert.Equal([copy], reopened.DamagedFiles);
        // Opening a recent case moves the shell to the Reports page.
        Assert.Equal("Reports", again.CurrentKey);
        again.Navigate("Open");
        Assert.Equal("2024-03-01", ((OpenDatabaseViewModel)again.Current).IncidentDate);
    }

    [Fact]
    public async Task Logs_page_lists_the_evidence_log_and_finds_it_tampered()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        await CaseWithEvidence(shell, ui);
        shell.Navigate("Logs");
        var logs = (LogsViewModel)shell.Current;
        Assert.Equal(2, logs.Lines.Count);
        Assert.Contains("Evidence: Damaged file", logs.Lines[0]);

        logs.VerifyCommand.Execute(null);
        Assert.Equal(LocalizationManager.EvidenceChainIntact, logs.Status);
        string file = Path.Combine(session.Case!.Logs, LocalizationManager.EvidenceJsonlFile);
        File.WriteAllText(file, File.ReadAllText(file).Replace(" created at ", " deleted at "));
        logs.VerifyCommand.Execute(null);
        Assert.EndsWith("Line 1 was changed.", logs.Status);
    }

    [Fact]
    public async Task Ransomware_check_is_clear_on_the_file_and_raised_by_one_random_page()
    {
        var clear = await Check(TestData.File("crud.mdf"));
        Assert.False(clear.Assessment!.IndicatorsFound);
        clear.Shell.Navigate("Home");
        // Card 1 carries the ransomware result: success when clear, danger when indicators are
        // found.
        Assert.Equal(AppText.CardTone_Success, clear.Shell.Dashboard.Cards[1].Tone);

        string copy = TestData.Copy("crud.mdf");
        long page;
        using (var db = SqlDatabase.Open([copy]))
        {
            db.Scan();
            var employee = CatalogReader.Read(db).Tables.Values.Single(t => t.Name == "Employee");
            // Only the first data page of Employee is overwritten.
            page = db.PagesOf(employee.DataRowset!.Unit(AllocationUnitType.InRow)!.Id)
                .First(p => db.Files[0].Types[p.Page] == (byte)PageType.Data).Page;
        }
        using (var file = File.OpenWrite(copy))
        {
            var bytes = new byte[Page.Size];
            new Random(7).NextBytes(bytes);
            file.Position = page * Page.Size;
            file.Write(bytes);
        }
        var raised = await Check(copy);
        Assert.True(raised.Assessment!.IndicatorsFound);
        // The single random page is counted once, either as encrypted-looking or as a checksum
        // error with high entropy.
        Assert.Equal(1, raised.Assessment.EncryptedLookingPages + raised.Assessment.ChecksumErrorHighEntropyPages);
        Assert.Equal("may be encrypted", raised.Assessment.Verdict);
        raised.Shell.Navigate("Home");
        Assert.Equal(AppText.CardTone_Danger, raised.Shell.Dashboard.Cards[1].Tone);
    }

    [Fact]
    public async Task Backup_conversion_is_refused_without_a_licence()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        session.AddFilesWithoutCase([TestData.File("plain.bak")], false);
        shell.Navigate("Open");
        string output = Path.Combine(TestData.NewFolder(), "plain.mdf");
        ui.Paths.Enqueue(output);
        await ((OpenDatabaseViewModel)shell.Current).ConvertCommand.ExecuteAsync();
        // The licence check stops the conversion before any job starts or any file is written.
        Assert.Equal(["Elevation needed: " + LicenseManager.Explain(Feature.Export)], ui.Messages);
        Assert.Empty(ui.Errors);
        Assert.False(File.Exists(output));
        Assert.Empty(session.Jobs.Jobs);
    }

    [Fact]
    public async Task Conversion_into_the_backups_folder_asks_first_and_stops_when_declined()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        string backup = TestData.File("plain.bak");
        session.AddFilesWithoutCase([backup], false);
        shell.Navigate("Open");
        ui.ConfirmAnswer = false;
        // The output lies under the folder that holds the backup, which triggers the confirmation
        // that is declined here.
        ui.Paths.Enqueue(Path.Combine(TestData.Folder, "sub", "plain.mdf"));
        await ((OpenDatabaseViewModel)shell.Current).ConvertCommand.ExecuteAsync();
        Assert.Equal(["Convert backup: "], ui.Messages);
        Assert.Empty(session.Jobs.Jobs);
        // An output in an unrelated folder raises no problem.
        Assert.Null(session.OutputFolderProblem(backup, Path.Combine(TestData.NewFolder(), "plain.mdf")));
    }

    [Fact]
    public async Task Running_job_is_shown_and_cancelled_from_the_jobs_page()
    {
        var (shell, session, _) = HeadlessUi.NewShell();
        shell.Navigate("Jobs");
        var page = (JobsViewModel)shell.Current;
        var job = session.Jobs.Create("Wait", "crud.mdf", "");
        using var started = new ManualResetEventSlim();
        var run = session.Jobs.RunAsync(job, (j, token) =>
        {
            j.Status = JobStatus.Running;
            started.Set();
            token.WaitHandle.WaitOne();
            token.ThrowIfCancellationRequested();
            return JobStatus.Succeeded;
        });
        // Waits until the job is really running before the page and shell are checked.
        started.Wait();
        Assert.True(shell.JobRunning);
        Assert.True(shell.CancelJobCommand.CanExecute(null));
        int tick = page.Tick;
        page.CancelCommand.Execute(job);
        Assert.Equal(JobStatus.Cancelled, await run);
        // A higher Tick shows the page refreshed after the cancellation.
        Assert.True(page.Tick > tick);
        Assert.Equal([job], page.Jobs);
        Assert.True(shell.JobFinished);
        // A finished job shows "—" instead of a percentage.
        Assert.Equal("—", shell.JobPercentText);
        Assert.True(shell.DismissJobCommand.CanExecute(null));
    }

    [Fact]
    public async Task Settings_choose_where_cases_go_and_whether_evidence_is_copied()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        shell.Navigate("Settings");
        var settings = (SettingsViewModel)shell.Current;
        string root = TestData.NewFolder();
        // The headless UI answers the browse dialog with this folder.
        ui.Paths.Enqueue(root);
        settings.BrowseCasesCommand.Execute(null);
        settings.CopyEvidence = false;
        settings.EngineerMode = true;

        var open = await CaseWithEvidence(shell, ui);
        Assert.Equal(root, Path.GetDirectoryName(session.Case!.Root));
        // With copying off, the session keeps the original file path instead of a copy inside the
        // case.
        Assert.Equal([TestData.File("crud.mdf")], session.DamagedFiles);
        Assert.True(open.EngineerMode);
    }

    [Fact]
    public void About_shows_the_version()
    {
        var (shell, _, _) = HeadlessUi.NewShell();
        shell.Navigate("About");
        Assert.EndsWith(Branding.Version, ((AboutViewModel)shell.Current).Version);
    }
}
