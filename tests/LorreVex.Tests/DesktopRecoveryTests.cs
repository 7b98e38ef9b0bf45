using System.Buffers.Binary;
using System.Text.Json;
using LorreVex.Core;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;
using LorreVex.Licensing;
using LorreVex.UI.ViewModels;
using Xunit;

namespace LorreVex.Tests;

/// <summary>The desktop jobs after analysis: reference mapping, tables, objects, query, export and reports.</summary>
public class DesktopRecoveryTests
{
    /// <summary>A shell whose session has analysed <paramref name="file"/>, showing page <paramref name="key"/>.</summary>
    private static async Task<(ShellViewModel Shell, Session Session, HeadlessUi Ui)> Analysed(string file, string key)
    {
        var analysed = await HeadlessUi.Analysed(file);
        analysed.Shell.Navigate(key);
        return analysed;
    }

    /// <summary>
    /// The first n cells of row i as strings; the cast throws if any of them is not a string.
    /// </summary>
    private static string[] Row(System.Data.DataTable t, int i, int n) => t.Rows[i].ItemArray.Take(n).Select(v => (string)v!).ToArray();

    [Fact]
    public async Task Lost_definitions_are_mapped_against_the_reference()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        // The damaged copy goes in without a case; the reference is then picked through the Files
        // dialog queue.
        session.AddFilesWithoutCase([AnalysisTests.LostDefinitionsCopy()], false);
        shell.Navigate("Reference");
        var page = (ReferenceViewModel)shell.Current;
        ui.Files.Enqueue([TestData.File("crud.mdf")]);
        await page.AddReferenceCommand.ExecuteAsync();
        await page.AnalyzeBothCommand.ExecuteAsync();
        await page.CompareCommand.ExecuteAsync();

        Assert.Empty(ui.Errors);
        Assert.Equal(["[dbo].[Employee]", "[dbo].[tblDept]"],
            page.Mappings.Where(m => m.Mapping.ReferenceTable is not null).Select(m => m.Reference).Order());
        // Both tables are missing from the damaged catalogue: one status, counted once.
        Assert.DoesNotContain(SceneGlyph.MiddotSep, page.Counts);
        page.SelectedMapping = page.Mappings.First(m => m.Reference == "[dbo].[Employee]");
        page.PreviewCommand.Execute(null);
        Assert.Equal(4, page.PreviewTable!.Rows.Count);
        Assert.Equal(["6", "Chandradev", "Bangalore", "33"], Row(page.PreviewTable, 0, 4));
        // Use moves to the Tables page, where both mapped tables now have allocation units.
        page.UseCommand.Execute(null);
        Assert.Equal(2, ((TablesViewModel)shell.Current).Tables.Count(t => t.Item.AllocationUnits.Count > 0));
    }

    [Fact]
    public async Task Tables_page_previews_rows_and_finds_deleted_records()
    {
        var (shell, _, ui) = await Analysed(TestData.File("crud.mdf"), "Tables");
        var page = (TablesViewModel)shell.Current;
        page.BuildCommand.Execute(null);
        page.Selected = page.Tables.Single(t => t.Name == "[dbo].[tblDept]");
        page.PreviewCommand.Execute(null);
        Assert.Equal(8, page.PreviewTable!.Rows.Count);
        Assert.Equal(["1", "CS", "Computer Science"], Row(page.PreviewTable, 0, 3));

        // Deleted records replace the preview, so the first row is now the deleted Id 4.
        await page.DeletedCommand.ExecuteAsync();
        Assert.Empty(ui.Errors);
        Assert.Equal(8, page.PreviewTable!.Rows.Count);
        Assert.Equal(["4", "CS", "Computer Science"], Row(page.PreviewTable, 0, 3));
    }

    [Fact]
    public async Task Deleted_records_beyond_fifty_are_withheld_unlicensed()
    {
        // 60 more deleted tblDept rows, each its own Id, in the free space of its data page.
        string copy = TestData.Copy("crud.mdf");
        using (var file = new FileStream(copy, FileMode.Open))
        {
            // Page 289 is tblDept's data page; the record at offset 196 is the template for the
            // copies.
            var page = new byte[Page.Size];
            file.Position = 289L * Page.Size;
            file.ReadExactly(page);
            int length = RecordReader.TryParse(page, 196)!.Length, at = PageHeader.Parse(page).FreeData;
            // The copies are packed from FreeData onwards with no slot entries pointing at them.
            for (int k = 0; k < 60; k++, at += length)
            {
                page.AsSpan(196, length).CopyTo(page.AsSpan(at));
                // Each copy gets Id 1000 to 1059 at record offset 4, so no two are the same row.
                BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(at + 4), 1000 + k);
            }
            // The page checksum at offset 60 is recomputed so the page still matches its new
            // bytes.
            BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(60), PageInspector.ComputeChecksum(page));
            file.Position = 289L * Page.Size;
            file.Write(page);
        }
        var (shell, session, _) = await Analysed(copy, "Tables");
        var tables = (TablesViewModel)shell.Current;
        tables.Selected = tables.Tables.Single(t => t.Name == "[dbo].[tblDept]");
        await tables.DeletedCommand.ExecuteAsync();

        Assert.False(session.License.Allows(Feature.DeletedRecordDetails));
        // 68 deleted rows are found, the 8 already there plus the 60 copies, but only 50 are shown
        // without the licence.
        Assert.Equal(50, tables.PreviewTable!.Rows.Count);
        Assert.Contains(": 68 found", tables.Status);
    }

    [Fact]
    public async Task Object_browser_lists_the_procedures()
    {
        var (shell, _, ui) = await Analysed(TestData.File("crud.mdf"), "Objects");
        var page = (ObjectsViewModel)shell.Current;

        Assert.Empty(ui.Errors);
        var procedures = page.Objects.Where(o => o.Type == "SQL_STORED_PROCEDURE").ToList();
        Assert.Equal(["dbo.DeleteDept", "dbo.FetchDept_OnId", "dbo.FetchDeptDetails", "dbo.InsertDept", "dbo.UpdateDept"],
            procedures.Select(o => o.Name));
        // Name[4..] drops the "dbo." prefix, leaving the name the definition must contain.
        Assert.All(procedures, o => Assert.Contains(o.Name[4..], o.Definition));
    }

    [Fact]
    public async Task Query_selects_employees_and_saving_is_refused_unlicensed()
    {
        var (shell, _, ui) = await Analysed(TestData.File("crud.mdf"), "Query");
        var page = (QueryViewModel)shell.Current;
        // The five stored procedures make "Routines (5)".
        Assert.Contains("Routines (5)", page.Categories);
        page.Sql = "SELECT Emp_Name, Emp_Age FROM dbo.Employee WHERE Emp_Age > 20";
        await page.ExecuteCommand.ExecuteAsync();

        Assert.Empty(ui.Errors);
        Assert.Equal(["Chandradev", "33"], Row(page.Result!, 0, 2));
        Assert.Equal(1, page.Result!.Rows.Count);
        // A position in ORDER BY names a column of *; a truth value shows as 1 or 0.
        page.Sql = "SELECT * FROM dbo.Employee ORDER BY 1 DESC";
        await page.ExecuteCommand.ExecuteAsync();
        Assert.Equal(["1068", "Prashant Kripan"], Row(page.Result!, 0, 2));
        page.Sql = "SELECT Emp_Name, Emp_Age IS NULL FROM dbo.Employee";
        await page.ExecuteCommand.ExecuteAsync();
        Assert.Empty(ui.Errors);
        Assert.Equal(["Chandradev", "0"], Row(page.Result!, 0, 2));
        page.SaveCommand.Execute(null);
        // Saving query results counts as export; the refusal is the only message.
        Assert.Equal(["Elevation needed: " + LicenseManager.Explain(Feature.Export)], ui.Messages);
    }

    [Fact]
    public async Task Export_to_files_is_refused_unlicensed()
    {
        var (shell, session, ui) = await Analysed(TestData.File("crud.mdf"), "Export");
        var page = (ExportViewModel)shell.Current;
        page.Json = true;
        await page.ExportCommand.ExecuteAsync();

        Assert.Empty(ui.Errors);
        Assert.Equal(["Elevation needed: " + LicenseManager.Explain(Feature.Export)], ui.Messages);
        // The refusal comes before any Recover job starts, so no results exist.
        Assert.DoesNotContain(session.Jobs.Jobs, j => j.Operation == "Recover");
        Assert.Empty(session.Results);
    }

    [Fact]
    public async Task Reports_are_written_into_the_open_case()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        session.CreateCase(new CaseInfo { CustomerName = "Test" });
        // crud.mdf goes in twice, so the comparison finds the same two tables on both sides.
        await session.AddEvidenceAsync([TestData.File("crud.mdf")], false);
        await session.AddEvidenceAsync([TestData.File("crud.mdf")], true);
        await session.AnalyzeAsync();
        await session.AnalyzeReferenceAsync();
        await session.CompareAndMapAsync();
        shell.Navigate("Reports");
        var page = (ReportsViewModel)shell.Current;
        page.Json = true;
        await page.GenerateCommand.ExecuteAsync();

        Assert.Empty(ui.Errors);
        // HTML and PDF come with every report; Json = true adds the third file.
        Assert.Equal([".html", ".json", ".pdf"], page.Files.Select(Path.GetExtension).Order());
        Assert.All(page.Files, f => Assert.StartsWith(session.Case!.Reports, f));
        // "%PDF" is the header every PDF file starts with.
        Assert.StartsWith("%PDF", File.ReadAllText(page.Files.Single(f => f.EndsWith(".pdf"))));
        using var json = JsonDocument.Parse(File.ReadAllText(page.Files.Single(f => f.EndsWith(".json"))));
        var comparison = json.RootElement.GetProperty("sections").EnumerateArray()
            .Single(s => s.GetProperty("Title").GetString() == "Reference Comparison");
        // Both tables are the same in the reference: one status, counted once.
        Assert.Equal("2", comparison.GetProperty("facts").EnumerateArray().Single().GetProperty("value").GetString());
    }
}
