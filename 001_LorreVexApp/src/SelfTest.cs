/*
 * Runs the app unattended from command-line switches and writes report text files and PNG
 * snapshots into an output folder. RunAsync loads the main and reference files, can activate a
 * license, builds a plan once an analysis exists, then visits every page in shell.Nav, performing
 * page-specific actions before capturing each page and two sample dialogs, and finally shuts the
 * application down. OpenAsync either converts a backup or analyses, plans and optionally recovers,
 * and writes reports only when --out is given; it does not shut down. Both read switch values
 * through Values and App.A and work on the Session held by the shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LorreVex.Storage;
using LorreVex.UI.ViewModels;

namespace LorreVex.App;

/// <summary>Self-test driven by command-line switches: drives the Session through the pages, saves a screenshot
/// of each page and dialog and writes report files into the output folder.</summary>
public static class SelfTest
{
    /// <summary>
    /// Any exception from the steps is written to fail.txt instead of propagating, and Shutdown
    /// runs afterwards in every case, so a failed run leaves fail.txt where a full run leaves
    /// done.txt.
    /// </summary>
    public static async Task RunAsync(Window win, ShellViewModel shell, string outDir, string[] args)
    {
        // Created first because every report below is written straight into this folder.
        Directory.CreateDirectory(outDir);
        var session = shell.Session;
        // For example, "--file a.mdf b.ndf --add c.mdf" gives files [a.mdf, b.ndf] and add
        // [c.mdf].
        var files = Values(args, "--file");
        var add   = Values(args, "--add");
        try
        {
            if (files.Count > 0)
            {
                // The main files are analysed before any reference files are added; diag.txt holds
                // two lines per job.
                session.AddFilesWithoutCase(files);
                await session.AnalyzeAsync();
                File.WriteAllLines(Path.Combine(outDir, "diag.txt"), session.Jobs.Jobs.Select(j => $"{j.Id} {j.Operation} {j.Status} {j.Elapsed} {j.Stage}\n{j.Message} {j.Detail}"));
            }
            if (add.Count > 0)
            {
                // This block runs even without --file, so reference analysis and mapping can
                // happen with no main analysis loaded.
                session.AddFilesWithoutCase(add, isReference: true);
                await session.AnalyzeReferenceAsync();
                await session.CompareAndMapAsync();
            }
            // The property pattern only matches a non-null switch value; license.txt gets edition,
            // status and expiry separated by pipes, and --delete may append to it later.
            if (App.A(args, "--license") is { } key)
            {
                shell.License.Key = key;
                await shell.License.ActivateAsync();
                File.WriteAllText(Path.Combine(outDir, "license.txt"), $"{shell.License.Edition}|{shell.License.Status}|{shell.License.Expiry}");
            }
            // The plan is only built once an analysis exists.
            if (session.Analysis is not null) session.BuildPlan();
            // Page actions run after navigation but before Settle, so each snapshot shows their
            // results.
            foreach (var item in shell.Nav)
            {
                shell.Navigate(item.Key);

                // Previews the first table, but only when at least one exists.
                if (item.Key == "tables" && shell.Current is TablesViewModel tables && tables.Tables.Count > 0)
                {
                    tables.Selected = tables.Tables[0];
                    tables.PreviewCommand.Execute(null);
                }
                if (item.Key == "query" && shell.Current is QueryViewModel query && App.A(args, "--query") is { } sql)
                {
                    query.Sql = sql;
                    await query.ExecuteAsync();
                    // The report holds the status line, then at most 40 result rows with
                    // pipe-separated values, or nothing after the status when Result is null.
                    File.WriteAllText(Path.Combine(outDir, "query_x-query.txt"), $"{query.Status}{Environment.NewLine}{(query.Result is null ? "" : string.Join(Environment.NewLine, query.Result.Rows.Cast<System.Data.DataRow>().Take(40).Select(r => string.Join("|", r.ItemArray))))}");
                }
                // Without --query the second category is picked, which is why Count must exceed 1,
                // then its first table.
                if (item.Key == "query" && shell.Current is QueryViewModel presets && App.A(args, "--query") is null && presets.Categories.Count > 1)
                {
                    presets.SelectedCategory = presets.Categories[1];
                    if (presets.Tables.Count > 0) presets.SelectedTable = presets.Tables[0];
                }
                // The scan runs only on the scan page and only when --scan names a folder.
                if (item.Key == "scan" && shell.Current is DiskScanViewModel disk && App.A(args, "--scan") is { } folder)
                {
                    disk.Source = folder;
                    await session.ScanDiskAsync(folder);
                    disk.Refresh();
                    File.WriteAllLines(Path.Combine(outDir, "scan_x-databases.txt"), disk.Found.Select(r => $"{r.Kind}|{r.Name}|{r.SqlVersion}|{r.Size}|{r.Pages}|{r.Pieces}|{r.File}|{r.Note}"));
                    // The hex text is taken before and after HexNextCommand, keeping three lines
                    // and then two, so the report shows whether the view advanced.
                    if (disk.Found.Count > 0)
                    {
                        disk.Selected = disk.Found[0];
                        if (args.Contains("--hexopen")) disk.HexOpenFullCommand.Execute(null);
                        var beforeNext = disk.HexInfo + Environment.NewLine + string.Join(Environment.NewLine, disk.HexText.Split('\n').Take(3));
                        disk.HexNextCommand.Execute(null);
                        File.WriteAllText(Path.Combine(outDir, "hex_x-hex.txt"), beforeNext + Environment.NewLine + disk.HexInfo + Environment.NewLine + string.Join(Environment.NewLine, disk.HexText.Split('\n').Take(2)));
                    }

                    // Only UnauthorizedAccessException is caught here and noted in the path
                    // report, so a folder without write access does not end the run; any other
                    // exception reaches the outer catch.
                    if (App.A(args, "--image") is { } imagePath)
                    {
                        try
                        {
                            await session.CreateImageAsync(disk.Found.Select(r => r.Database).ToList(), imagePath, includeLog: true, "selftest", openAfterwards: false);
                            await session.LoadLastScanAsync();
                            File.WriteAllText(Path.Combine(outDir, "image_x-image.txt"), session.FoundDatabases.Count + "\n" + session.LastScanText);
                            File.WriteAllText(Path.Combine(outDir, "image_x-image-path.txt"), session.LastImage ?? "(none)");
                        }
                        catch (UnauthorizedAccessException accessDenied)
                        {
                            File.WriteAllText(Path.Combine(outDir, "image_x-image-path.txt"), "(skipped: " + accessDenied.Message);
                        }
                    }
                    // The report has two lines: the created image path, and the path after opening
                    // or "(not opened)" when LabImage.CanOpen is false or no image was created.
                    if (App.A(args, "--image-open") is { } imageOpenPath)
                    {
                        await session.CreateImageAsync(disk.Found.Select(r => r.Database).ToList(), imageOpenPath, includeLog: true, openAfterwards: true);
                        var created = session.LastImage ?? "(none)";
                        var opened = "(not opened)";
                        if (LabImage.CanOpen && session.LastImage is not null)
                        {
                            await session.OpenLabImageAsync(session.LastImage, imageOpenPath);
                            opened = session.LastImage ?? "(none)";
                        }
                        File.WriteAllLines(Path.Combine(outDir, "image_x-image-name.txt"), new[] { created, opened });
                    }
                }
                // The page analyzer and hex viewer act only when a database is loaded.
                if (item.Key == "pages" && shell.Current is PageAnalyzerViewModel pages && session.Database is not null) pages.ShowCommand.Execute(null);
                if (item.Key == "hex" && shell.Current is HexViewModel hex && session.Database is not null) hex.Load();

                await Settle();
                // The file name is the one-based position in two-digit lowercase hex, so the
                // eleventh entry "pages" is saved as "0b_pages.png".
                SaveSnapshot(win, Path.Combine(outDir, $"{shell.Nav.IndexOf(item) + 1:x2}_{item.Key}.png"));
            }
            // Each dialog is built, shown, settled, captured and closed before the next one, and
            // the tuple's second item names its PNG.
            foreach (var (kind, which) in new[] { (ThemedDialog.Kind.Confirmation, "GoneFeedback"), (ThemedDialog.Kind.Error, "ChecksumFailure") })
            {
                var (dialog, _) = ThemedDialog.Build("Self-test", "This is a sample message.", kind);
                dialog.Show();
                await Settle();
                SaveSnapshot(dialog, Path.Combine(outDir, which + ".png"));
                dialog.Close();
            }

            // session.Ui must be a WpfUiServices here; any other type makes the cast throw and the
            // run ends in fail.txt.
            File.WriteAllLines(Path.Combine(outDir, "studio.txt"), ((WpfUiServices)session.Ui).Messages);
            File.WriteAllLines(Path.Combine(outDir, "log.txt"), session.Jobs.Jobs.Select(j => $"{j.Id} {j.Operation} {j.Status} {j.Elapsed} {j.Stage}\n{j.Message} {j.Detail}"));
            // Runs only with --delete and a stored purchase code; the local license is removed
            // whatever the service returns, and the outcome is appended to license.txt.
            if (args.Contains("--delete") && session.License.PurchaseCode is { } purchaseCode)
            {
                bool deactivated = await session.LicenseService.DeactivateAsync(purchaseCode, session.License.MachineId, CancellationToken.None);
                session.License.Remove();
                File.AppendAllText(Path.Combine(outDir, "license.txt"), Environment.NewLine + $"deactivated: {deactivated}, edition: {session.License.Status.EditionName}");
            }
            // Written last, so it exists only when every step above completed.
            File.WriteAllText(Path.Combine(outDir, "done.txt"), "ok");
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(outDir, "fail.txt"), ex.ToString()); }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Returns at once without --file; when --out is missing, outDir is null and the steps still
    /// run but write no reports or snapshots.
    /// </summary>
    public static async Task OpenAsync(Window win, ShellViewModel shell, string[] args)
    {
        var session = shell.Session;
        var files = Values(args, "--file");
        var add   = Values(args, "--add");
        if (files.Count == 0) return;
        var outDir = App.A(args, "--out");
        try
        {
            session.AddFilesWithoutCase(files);
            // Conversion takes only the first --file value and returns early, skipping analysis
            // and recovery.
            if (App.A(args, "--convert") is { } target)
            {
                var converted = await session.ConvertBackupAsync(files[0], target, false);
                shell.Navigate("convert");
                if (outDir is not null)
                {
                    Directory.CreateDirectory(outDir);
                    File.WriteAllLines(Path.Combine(outDir, "convert.txt"), session.Jobs.Jobs.Select(j => $"{j.Id} {j.Operation} {j.Status} {j.Elapsed}\n{j.Message} {j.Detail}").Append("output: " + session.LastOutputFolder).Append(converted.ToString()));
                    await Settle();
                    SaveSnapshot(win, Path.Combine(outDir, "convert.png"));
                }
                return;
            }

            // The recover page is current while analysis runs; the analysis result is kept for
            // done.txt.
            shell.Navigate("recover");
            var analyzed = await session.AnalyzeAsync();
            // Unlike RunAsync, reference files are handled only after an analysis exists.
            if (session.Analysis is not null && add.Count > 0)
            {
                session.AddFilesWithoutCase(add, isReference: true);
                await session.AnalyzeReferenceAsync();
                await session.CompareAndMapAsync();
            }
            if (session.Analysis is not null) session.BuildPlan();

            if (outDir is not null)
            {
                Directory.CreateDirectory(outDir);
                File.WriteAllLines(Path.Combine(outDir, "log.txt"), session.Jobs.Jobs.Select(j => $"{j.Id} {j.Operation} {j.Status} {j.Elapsed} {j.Stage}\n{j.Message} {j.Detail}"));
                // On the tables page, the summary and a tab-separated list are written, and the
                // first table with status "Damaged" is previewed, falling back to the first table.
                foreach (var page in new[] { "plan", "mapping", "recover", "tables" })
                {
                    shell.Navigate(page);
                    if (page == "tables" && shell.Current is TablesViewModel tables && tables.Tables.Count > 0)
                    {
                        File.WriteAllText(Path.Combine(outDir, "tables-summary.txt"), tables.Summary);
                        File.WriteAllLines(Path.Combine(outDir, "tables.txt"), tables.Tables.Select(t => $"{t.Name}\t{t.Status}\t{t.Source}\t{t.Confidence}\t{t.CatalogRows}"));
                        tables.Selected = tables.Tables.FirstOrDefault(t => t.Status == "Damaged") ?? tables.Tables[0];
                        tables.PreviewCommand.Execute(null);
                    }
                    await Settle();
                    // An extra 1.5 seconds on top of Settle before each capture.
                    await Task.Delay(1500);
                    SaveSnapshot(win, Path.Combine(outDir, page + ".png"));
                }
                File.WriteAllText(Path.Combine(outDir, "done.txt"), analyzed.ToString());
            }

            // "default" maps to a null output folder, a missing --name gives an empty name, and
            // only the database is built, with no script or HTML.
            if (session.Analysis is not null && App.A(args, "--recover") is { } output)
            {
                shell.Navigate("recover");
                var recovered = await session.RecoverAsync(new Session.OutputOptions
                {
                    BuildDatabase = true,
                    DatabaseName = App.A(args, "--name") ?? "",
                    SqlScript = false,
                    Html = false,
                    OutputFolder = output == "default" ? null : output
                });
                if (outDir is not null)
                {
                    // recover.txt lists the overall result, then job lines with recovered counts
                    // in N0 format (12345 becomes "12,345" under en-US), then validation reasons
                    // and PASS/FAIL checks when Validation exists, then one line per table with at
                    // most two problems.
                    File.WriteAllLines(Path.Combine(outDir, "recover.txt"),
                        new[] { recovered.ToString() }
                            .Concat(session.Jobs.Jobs.Select(j => $"{j.Id} {j.Operation} {j.Status} {j.Elapsed} recovered: {j.Recovered:N0}\n{j.Message} {j.Detail}"))
                            .Concat(session.Validation?.Reasons.Select(r => "reason: " + r) ?? Array.Empty<string>())
                            .Concat(session.Validation?.Checks.Select(c => $"{(c.Passed ? "PASS" : "FAIL")} {c.Name}: {c.Detail}") ?? Array.Empty<string>())
                            .Concat(session.Results.Select(r => $"{r.Table}\t{r.Outcome}\t{r.RowsRecovered}\t{r.RowsFailedToLoad}\t{string.Join("; ", r.Problems.Take(2))}")));
                    shell.Navigate("results");
                    await Settle();
                    SaveSnapshot(win, Path.Combine(outDir, "results.png"));
                }
            }
            // Ends on the page named by --page, or on tables.
            shell.Navigate(App.A(args, "--page") ?? "tables");
        }
        catch (Exception ex)
        {
            // The failure goes to fail.txt only when --out was given, but it is always logged and
            // never rethrown.
            if (outDir is not null)
            {
                Directory.CreateDirectory(outDir);
                File.WriteAllText(Path.Combine(outDir, "fail.txt"), ex.ToString());
            }
            session.Log.Error("SelfTest", "Self-test run failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Values from every occurrence of the switch are joined in order, and a missing switch yields
    /// an empty list rather than null.
    /// </summary>
    private static List<string> Values(string[] args, string name)
    {
        List<string> values = new List<string>();
        for (int i = 0; i < args.Length; i++)
            if (args[i] == name)
                for (int j = i + 1; j < args.Length && !args[j].StartsWith("--", StringComparison.Ordinal); j++)
                    values.Add(args[j]);
        return values;
    }

    /// <summary>Lets the dispatcher go idle a few times, a beat apart, so bindings and layout have settled
    /// before a snapshot is taken.</summary>
    private static async Task Settle()
    {
        // Four idle waits with 120 ms pauses add at least 480 ms per call.
        for (int i = 0; i < 4; i++)
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);
            await Task.Delay(120);
        }
    }

    private static void SaveSnapshot(Window window, string path)
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);   // capture at the app's true DPI, not a hard-coded 96
        // Pixel size is DIP size times the DPI scale, so an 800-DIP-wide window at 150% becomes
        // 1200 pixels; the int cast truncates fractions.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(window.ActualWidth * dpi.DpiScaleX), (int)(window.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(window);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using FileStream file = File.Create(path);
        // The PNG goes to a newly created or truncated file, and the using declaration closes it
        // when the method returns.
        enc.Save(file);
    }
}
