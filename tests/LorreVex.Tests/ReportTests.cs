using System.Diagnostics;
using System.Text.Json;
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Analysis;
using LorreVex.Export;
using LorreVex.Reports;
using LorreVex.Validation;
using Xunit;

namespace LorreVex.Tests;

/// <summary>The client report built from a recovery and written as HTML, JSON and PDF.</summary>
public class ReportTests
{
    private static string PdfText(string pdf)
    {
        // Needs pdftotext on the PATH; "-" sends the text to standard output.
        using var p = Process.Start(new ProcessStartInfo("pdftotext", [pdf, "-"]) { RedirectStandardOutput = true })!;
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return text;
    }

    [Fact]
    public void Report_of_a_recovery_is_written_as_html_json_and_pdf()
    {
        using var db = SqlDatabase.Open([TestData.File("crud.mdf")]);
        var analysis = DatabaseAnalyzer.Analyze(db);
        var plan = RecoveryPlan.Build(analysis, null, null);
        var results = new RecoveryRunner(db).Run(plan, []);
        var validation = new ValidationReport();
        RecoveryValidator.Decide(validation, plan, results);
        var doc = RecoveryReport.Build(new RecoveryReportInput
        {
            Case = new CaseInfo { CaseId = "C-17", CustomerName = "Acme" },
            Analysis = analysis, Plan = plan, Results = results, Validation = validation,
        });

        var folder = TestData.NewFolder();
        var written = ReportWriter.WriteAll(doc, folder, ReportFormats.All, "en");
        // The order is pdf, html, json; the indexes into written below rely on it.
        Assert.Equal([".pdf", ".html", ".json"], written.Select(Path.GetExtension));
        var manifest = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(written[0])!, "manifest.sha256"));
        // One line per file, "hash  name" with two spaces, in the order the files were written.
        Assert.Equal(written.Select(f => FileHashing.Sha256(f) + "  " + Path.GetFileName(f)), manifest);

        string[] tables = ["[dbo].[Employee]", "[dbo].[tblDept]"];
        string pdf = PdfText(written[0]), html = File.ReadAllText(written[1]);
        using var json = JsonDocument.Parse(File.ReadAllText(written[2]));
        foreach (var t in tables)
        {
            Assert.Contains(t, pdf);
            Assert.Contains("<td>" + t + "</td>", html);
        }
        Assert.Contains("Acme", pdf);
        var recovery = json.RootElement.GetProperty("sections").EnumerateArray().Single(s => s.GetProperty("Title").GetString() == "Table Recovery");
        // Sorted before comparing, since the report's own row order is not asserted.
        Assert.Equal(tables, recovery.GetProperty("tables")[0].GetProperty("rows").EnumerateArray().Select(r => r[0].GetString()).Order());
        // Employee has 4 recovered rows in crud.mdf.
        Assert.Equal(4, json.RootElement.GetProperty("Data").GetProperty("Results").EnumerateArray()
            .Single(r => r.GetProperty("Table").GetString() == tables[0]).GetProperty("RowsRecovered").GetInt64());

        // A healthy file has no corrupted table.
        var salvage = doc.Sections.Single(s => s.Title == "Table Salvage Summary");
        Assert.Equal("0", salvage.Facts.Single(f => f.Key == "Corrupted tables").Value);
    }
}
