using System.IO.Compression;
using System.Security.Cryptography;
using LorreVex.Core;
using LorreVex.Licensing;
using LorreVex.UI.ViewModels;
using Xunit;

namespace LorreVex.Tests;

/// <summary>The desktop's page map, hex view, disk scan and images, through ShellViewModel with a headless window.</summary>
[Collection("Lab key")]
public class DesktopDiskTests
{
    /// <summary>
    /// Page 278 is entered and Next moves to 279, so the hex view below opens at 279 * 8192 =
    /// 2285568.
    /// </summary>
    [Fact]
    public async Task Page_map_shows_a_pages_header_slots_and_pfs_coverage_and_jumps_to_hex()
    {
        var (shell, _, ui) = await HeadlessUi.Analysed(TestData.File("crud.mdf"));
        shell.Navigate("Pages");
        var page = (PageAnalyzerViewModel)shell.Current;
        page.PageNumber = "278";
        page.NextCommand.Execute(null);
        var header = page.Header.ToDictionary(f => f.Field, f => f.Value);
        Assert.Equal("Valid", page.Verdict);
        Assert.Equal("1 (data)", header["Page type"]);
        Assert.Equal("[dbo].[Employee]", header["Owner"]);
        Assert.Equal("0x60: allocated, mixed extent, empty", header["PFS coverage"]);
        // Four primary slots have 4 columns, 2 of them variable-length.
        Assert.Equal(4, page.Slots.Count(s => s.Kind == "Primary" && s.Columns == "4 (2 variable)"));

        page.HexCommand.Execute(null);
        var hex = (HexViewModel)shell.Current;
        // The hex view opens on the page the page map was showing.
        Assert.Equal((279 * 8192).ToString(), hex.Offset);
        // One 8192-byte page fills 512 lines, 16 bytes each.
        Assert.Equal(512, hex.Lines.Count);
        Assert.Empty(ui.Errors);
    }

    /// <summary>
    /// With no database, Next and Hex each report one error and neither throws, so there are
    /// exactly 2.
    /// </summary>
    [Fact]
    public void Page_map_reports_paging_without_a_database_instead_of_throwing()
    {
        var (shell, _, ui) = HeadlessUi.NewShell();
        shell.Navigate("Pages");
        var page = (PageAnalyzerViewModel)shell.Current;
        page.NextCommand.Execute(null);
        page.HexCommand.Execute(null);
        Assert.Equal(2, ui.Errors.Count);
    }

    [Fact]
    public async Task Hex_view_finds_text_and_saves_a_region_away_from_the_evidence()
    {
        var evidence = TestData.Copy("crud.mdf");
        var (shell, _, ui) = await HeadlessUi.Analysed(evidence);
        shell.Navigate("Hex");
        var hex = (HexViewModel)shell.Current;
        hex.SearchText = "Chandradev";
        await hex.SearchCommand.ExecuteAsync();
        // 2285789 is 0x22E0DD, where the first "Chandradev" starts.
        Assert.Equal("2285789", hex.Offset);
        // The first line starts at 0x22E0D0, the 16-byte boundary at or below the hit.
        Assert.Equal("0022E0D0", hex.Lines[0].Offset);
        // A second search starts after the current hit and finds the next one, 40 bytes on.
        await hex.SearchCommand.ExecuteAsync();
        Assert.Equal("2285829", hex.Offset);
        // Table names are nvarchar: only the UTF-16 pattern finds them.
        hex.Offset = "0";
        hex.SearchText = "Employee";
        await hex.SearchCommand.ExecuteAsync();
        Assert.Equal("973274", hex.Offset);

        // The ten bytes from the first hit are the name itself, so the saved region reads back as
        // "Chandradev".
        hex.SelectionStart = "0x22E0DD";
        hex.SelectionLength = "10";
        var region = Path.Combine(TestData.NewFolder(), "region.bin");
        // Save asks for its path by dialog, which the headless window answers from this queue.
        ui.Paths.Enqueue(region);
        hex.SaveCommand.Execute(null);
        Assert.Equal("Chandradev", File.ReadAllText(region));
        Assert.Empty(ui.Errors);

        // A region saved into the evidence's own folder is refused with one error and no file is
        // written.
        var beside = Path.Combine(Path.GetDirectoryName(evidence)!, "region.bin");
        ui.Paths.Enqueue(beside);
        hex.SaveCommand.Execute(null);
        Assert.Single(ui.Errors);
        Assert.False(File.Exists(beside));
    }

    /// <summary>A shell whose Scan page has scanned crud's disk image; the scan cache goes to <paramref name="folder"/>.</summary>
    private static async Task<(ShellViewModel, Session, HeadlessUi, DiskScanViewModel)> Scanned(string folder)
    {
        // The scan cache follows XDG_DATA_HOME; the callers clear it in their finally blocks,
        // since it is process-wide.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        var (shell, session, ui) = HeadlessUi.NewShell();
        shell.Navigate("Scan");
        var page = (DiskScanViewModel)shell.Current;
        // Browse takes the disk image path from the queued dialog answer.
        ui.Paths.Enqueue(DiskScanTests.CrudDiskImage(folder));
        page.BrowseCommand.Execute(null);
        await page.ScanCommand.ExecuteAsync();
        return (shell, session, ui, page);
    }

    [Fact]
    public async Task Disk_scan_finds_crud_in_an_image_browses_its_pages_and_refuses_extraction_unlicensed()
    {
        var folder = TestData.NewFolder();
        try
        {
            var (_, _, ui, page) = await Scanned(folder);
            var found = Assert.Single(page.Found);
            Assert.Equal("Customer database", found.Kind);
            Assert.Equal(272, found.Database.Pages);
            // The image holds crud.mdf in two separate runs, so it is found in 2 pieces.
            Assert.Equal("2", found.Pieces);
            page.Selected = found;
            Assert.StartsWith("Page 0 - file header page", page.HexInfo);
            page.HexNextCommand.Execute(null);
            Assert.StartsWith("Page 1 - PFS page", page.HexInfo);

            var output = Path.Combine(folder, "found.mdf");
            ui.Paths.Enqueue(output);
            await page.SaveCommand.ExecuteAsync();
            // Unlicensed, saving gives a message rather than an error and writes nothing.
            Assert.Contains(ui.Messages, m => m.EndsWith(LicenseManager.Explain(Feature.Export)));
            Assert.False(File.Exists(output));
            Assert.Empty(ui.Errors);

            // A new session reopens the remembered scan without reading the image again.
            var (shell, _, _) = HeadlessUi.NewShell();
            shell.Navigate("Scan");
            var again = (DiskScanViewModel)shell.Current;
            await again.LoadLastCommand.ExecuteAsync();
            Assert.Equal(272, Assert.Single(again.Found).Database.Pages);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }

    [Fact]
    public async Task Lab_image_needs_an_installed_key_and_then_holds_the_found_file_while_a_recovery_image_is_refused()
    {
        var folder = TestData.NewFolder();
        // The lab key is installed under LORREVEX_DATA_DIR, so this test gets a fresh empty one
        // and clears it afterwards.
        Environment.SetEnvironmentVariable("LORREVEX_DATA_DIR", Path.Combine(folder, "data"));
        try
        {
            var (_, session, ui, page) = await Scanned(folder);
            var images = TestData.NewFolder();
            ui.Paths.Enqueue(images);
            // Imaging everything is an export, refused unlicensed, so the chosen folder stays
            // empty.
            await page.ImageAllCommand.ExecuteAsync();
            Assert.Contains(ui.Messages, m => m.EndsWith(LicenseManager.Explain(Feature.Export)));
            Assert.Empty(Directory.GetFiles(images));

            // No key: the lab image job fails and says so; nothing throws.
            Assert.False(page.ShowOpenLab);
            ui.Paths.Enqueue(images);
            await page.LabAllCommand.ExecuteAsync();
            Assert.Equal(JobStatus.Failed, session.Jobs.Jobs.Last().Status);
            Assert.Null(session.LastImage);

            // A fresh key pair: its private key in PEM form is the lab key file that LabKeyCommand
            // installs.
            using var rsa = RSA.Create(2048);
            var key = Path.Combine(folder, "lab.asql");
            File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem());
            ui.Paths.Enqueue(key);
            var changed = new List<string?>();
            page.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            page.LabKeyCommand.Execute(null);
            Assert.True(page.ShowOpenLab);
            // ShowOpenLab must raise PropertyChanged when the key arrives, or the window would not
            // show the open button.
            Assert.Contains(nameof(page.ShowOpenLab), changed);
            ui.Paths.Enqueue(TestData.NewFolder());
            await page.LabAllCommand.ExecuteAsync();
            Assert.EndsWith(".ldf", session.LastImage);

            // OpenLab takes two dialog answers in order: the image to open, then the folder to
            // write into.
            ui.Paths.Enqueue(session.LastImage);
            ui.Paths.Enqueue(TestData.NewFolder());
            await page.OpenLabCommand.ExecuteAsync();
            Assert.Empty(ui.Errors);
            using var zip = ZipFile.OpenRead(session.LastImage!);
            Assert.Contains(zip.Entries, e => e.Name == "recovery-map.txt");
            using var pages = new MemoryStream();
            // Entry "001_" holds the found file's pages.
            zip.Entries.Single(e => e.Name.StartsWith("001_")).Open().CopyTo(pages);
            var crud = File.ReadAllBytes(TestData.File("crud.mdf"));
            // It is exactly 295 pages, 2,416,640 bytes, and matches the start of crud.mdf byte for
            // byte.
            Assert.Equal(295 * 8192, pages.Length);
            Assert.True(pages.ToArray().AsSpan().SequenceEqual(crud.AsSpan(0, 295 * 8192)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LORREVEX_DATA_DIR", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }
}
