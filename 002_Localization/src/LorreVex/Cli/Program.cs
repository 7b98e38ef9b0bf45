/*
 * Runs a console front end for reading and recovering SQL Server databases: the first argument
 * picks one mode, the rest are its operands, and each mode prints its results and returns an exit
 * code. Maintenance modes work on a server instance or a raw disk volume and run only on Windows;
 * inspection modes open database files or backup files directly. The report, CSV export and
 * rebuild paths each open the damaged files, analyse them, optionally compare them with a
 * reference database, and then either print findings or run a recovery plan into a sink. Several
 * behaviours are switched by environment variables read at run time, and one snapshot mode sets
 * such a variable itself before handing off to export.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Reference;
using LorreVex.Export;
using LorreVex.Storage;
using LorreVex.Validation;
using static Localization.TextTable;

namespace LorreVex.Cli;

public static class Program
{
    /// <summary>
    /// Tries each mode in a fixed order, matching on argument count, the first argument and the
    /// platform; the first match returns, so a call that fits none falls through to the
    /// report/export/rebuild parser at the end. Exit code 0 means the mode finished, 2 means a
    /// usage error, and 1 means the backup conversion was handed an unsuitable source.
    /// </summary>
    public static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.WriteLine($"{Text0()}{Text1()}{Branding.Version}{Text2()}{Text3()}{Text4()}{Text5()}");

        // Snapshot mode takes exactly four arguments: instance, database name, then either the
        // same token that selects the report mode or an output folder. It runs against the
        // snapshot's data files with no reference database.
        if (args.Length == 4 && args[0] == Text6() && OperatingSystem.IsWindows())
        {
            var target = new SqlServerTarget { Instance = args[1] };
            using var snapshot = LiveDatabaseSnapshot.Create(target, args[2]);
            Console.WriteLine(Text7() + string.Join(Text8(), snapshot.DataFiles));
            // Setting this variable here satisfies the first of the two conditions ExportCsv
            // checks before marking tables to include deleted rows.
            Environment.SetEnvironmentVariable(Text9(), Text10());
            // The snapshot is disposed when this method returns, so Report or ExportCsv finishes
            // with the snapshot files before the snapshot is released.
            return args[3] == Text11() ? Report(snapshot.DataFiles, []) : ExportCsv(snapshot.DataFiles, [], args[3]);
        }

        if (args.Length == 3
            && (args[0] == Text12() || args[0] == Text13() || args[0] == Text14())
            && OperatingSystem.IsWindows())
        {
            var target = new SqlServerTarget { Instance = args[1] };
            // Prints whatever text the chosen maintenance call returns, then always exits 0; a
            // failed operation is reported only through that text.
            Console.WriteLine(args[0] == Text14() ? SqlServerTools.ReindexAll(target, args[2])
                            : args[0] == Text12() ? SqlServerTools.DisableKeys(target, args[2])
                            : SqlServerTools.EnableKeys(target, args[2]));
            return 0;
        }

        // These three modes need at least four arguments, and only attach reads a fifth, optional
        // one.
        if (args.Length >= 4
            && (args[0] == Text15() || args[0] == Text16() || args[0] == Text17())
            && OperatingSystem.IsWindows())
        {
            var target = new SqlServerTarget { Instance = args[1] };
            if (args[0] == Text17())
            {
                using var snapshot = LiveDatabaseSnapshot.Create(target, args[2]);
                // With overwrite false, File.Copy throws if the destination already exists, so an
                // earlier copy is never replaced. Only the first data file of the snapshot is
                // copied.
                File.Copy(snapshot.DataFiles[0], args[3], overwrite: false);
                Console.WriteLine(Text18() + new FileInfo(args[3]).Length);
                return 0;
            }
            // Attach passes args[4] (or null when absent) before args[3]. Restore reads a
            // folder-like setting from the same environment variable the rebuild builder uses.
            Console.WriteLine(args[0] == Text15()
                ? SqlServerTools.Attach(target, args[2], args.Length > 4 ? args[4] : null, args[3])
                : SqlServerTools.Restore(target, args[2], args[3],
                    Environment.GetEnvironmentVariable(Text19())));
            return 0;
        }

        if (args.Length >= 2 && args[0] == Text20() && OperatingSystem.IsWindows())
        {
            // The raw source stays open until the using block ends, because scanning, assembling
            // and extraction all read from it.
            var (raw, volumeBytes, name) = DiskScanner.OpenSource(args[1]);
            using (raw)
            {
                var timer = Stopwatch.StartNew();
                var fileHeaderOffsets = new List<long>();
                // The progress callback prints percent read; for example, 50 units read of 200
                // prints 25. The scan also fills fileHeaderOffsets as a side list that is consumed
                // after assembly.
                var pages = DiskScanner.Scan(raw, volumeBytes,
                    (read, total, found) => Console.Write($"{Text170()}{(100.0 * read / total).ToString(Text33())}{Text171()}{found.ToString(Text22())}{Text172()}"),
                    fileHeaderOffsets: fileHeaderOffsets);
                Console.WriteLine($"{Text21()}{pages.Count.ToString(Text22())}{Text23()}{pages.Sum(p => p.Count).ToString(Text22())}{Text24()}{timer.Elapsed.ToString(Text25())}{Text26()}");

                // Assembly groups the scanned pages into candidate database files, and the
                // matching step then receives the header offsets collected during the scan.
                var found = DiskScanner.Assemble(raw, pages);
                // The file header offsets found during the scan are passed on here so they can
                // be matched against existing files.
                found = DiskScanner.MatchExistingFiles(name, found, null, default, fileHeaderOffsets);
                // The listing is sorted by kind and then by disk offset. SpanBytes is shown in
                // MiB, so 3145728 bytes prints as 3.
                foreach (var database in found.OrderBy(d => d.Kind).ThenBy(d => d.DiskOffset))
                    Console.WriteLine($"{Text27()}{database.Kind}{Text28()}{database.Name}{Text29()}{database.FileId}{Text30()}{database.Pages.ToString(Text22())}{Text31()}{database.VerifiedPages.ToString(Text22())}{Text32()}{(database.SpanBytes / 1048576.0).ToString(Text33())}{Text34()}{database.Fragments}{Text28()}{database.FilePath}{Text28()}{database.Note}");

                if (args.Length > 2)
                {
                    Directory.CreateDirectory(args[2]);
                    // The optional third argument turns listing into extraction. The counter is
                    // pre-incremented, so files are numbered from 1 in the unsorted order of
                    // found, not in the order printed above.
                    var number = 0;
                    foreach (var database in found)
                    {
                        //
                        // The name came off an unvalidated disk page: it must not reach the
                        // path below as a directory separator or ".." component.
                        //
                        var safeName = new string(database.Name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
                        // The sanitised name maps every character other than a letter, digit, '-'
                        // or '_' to '_', so "../x" becomes "___x". A FileId of 1 selects a
                        // different extension from every other file id.
                        var target = Path.Combine(args[2], $"{(++number).ToString(Text35())}{Text36()}{database.Kind}{Text36()}{safeName}{(database.FileId == 1 ? Text38() : Text37())}");
                        Console.WriteLine($"{Text39()}{DiskScanner.Extract(raw, database, target).ToString(Text22())}{Text40()}{target}");
                    }
                }
            }
            return 0;
        }

        // Lists user tables with their object id, in-row allocation unit id, rowset id and catalog
        // row count. When analysis yields no catalog, nothing is printed and the exit code is
        // still 0.
        if (args.Length == 2 && args[0] == Text41())
        {
            using var database = SqlDatabase.Open([args[1]]);
            foreach (var table in DatabaseAnalyzer.Analyze(database).Catalog?.UserTables
                                  ?? Enumerable.Empty<SqlTable>())
            {
                Console.WriteLine($"{Text42()}{table.FullName}{Text28()}{table.ObjectId}{Text28()}" +
                    $"{table.DataRowset?.Unit(AllocationUnitType.InRowData)?.Id}{Text28()}" +
                    $"{table.DataRowset?.RowsetId}{Text28()}{table.CatalogRowCount}");
            }
            return 0;
        }

        if (args.Length >= 3 && args[0] == Text43())
        {
            using var database = SqlDatabase.Open([args[1]]);
            var analysis = DatabaseAnalyzer.Analyze(database);
            foreach (var raw in args.Skip(2))
            {
                // long.Parse throws on a non-numeric operand, which ends the whole mode without
                // printing the remaining ids.
                var unitId = long.Parse(raw);
                // Owners are the tables with any rowset holding an allocation unit with this id,
                // shown with the rowset's index id. Without a catalog the list is empty, while
                // analysis objects for the unit are still listed.
                var owners = analysis.Catalog?.Tables.Values
                    .SelectMany(t => t.Rowsets.Where(r => r.AllocationUnits.Any(a => a.Id == unitId))
                        .Select(r => $"{t.FullName}{Text188()}{r.IndexId}{Text31()}{t.DefinitionSource}{Text91()}")).ToList() ?? [];
                var objects = analysis.Objects.Where(o => o.AllocationUnitId == unitId)
                    .Select(o => $"{o.Role}{Text1()}{o.DataPages}{Text173()}").ToList();
                Console.WriteLine($"{Text44()}{raw}{Text28()}{database.PageCountOf(unitId)}{Text45()}{string.Join(Text8(), owners)}{Text46()}{string.Join(Text8(), objects)}");
            }
            return 0;
        }

        if (args.Length == 5 && args[0] == Text47())
        {
            // The start value is parsed as base 16 when it begins with the configured prefix and
            // as base 10 otherwise. The call returns the number of pages written and the number
            // missing.
            var (pages, missing) = CompressedBackupPageSource.Dump(
                args[1],
                Convert.ToInt64(args[2], args[2].StartsWith(Text48()) ? 16 : 10),
                int.Parse(args[3]),
                args[4]);
            Console.WriteLine($"{pages.ToString(Text22())}{Text49()}{missing.ToString(Text22())}{Text50()}{args[4]}");
            return 0;
        }

        // The sample count defaults to 64 when no third argument is given.
        if (args.Length >= 2 && args[0] == Text51())
        {
            var survey = CompressedBackupPageSource.Survey(args[1],
                args.Length > 2 ? int.Parse(args[2]) : 64);
            Console.WriteLine($"{survey.Chunks.ToString(Text22())}{Text52()}{survey.Samples.Count}{Text53()}" +
                $"{survey.Pages.ToString(Text22())}{Text54()}{survey.VerifiedPages.ToString(Text22())}{Text55()}");
            Console.WriteLine(survey.Note);
            // Hides files that own less than 0.5% of the surveyed pages; with 10000 pages, a file
            // needs at least 50 to be listed.
            foreach (var (file, (pageCount, firstPage, page99)) in survey.Files.OrderBy(kv => kv.Key)
                                                                   .Where(kv => kv.Value.Count * 200 >= survey.Pages))
                Console.WriteLine($"{Text56()}{file}{Text30()}{pageCount.ToString(Text22())}{Text57()}{firstPage.ToString(Text22())}{Text58()}{page99.ToString(Text22())}");
            // Prints one character per sample, '#' where the sample yielded pages and '.' where it
            // did not, in sample order.
            Console.WriteLine(Text59() + new string(survey.Samples.Select(s => s.Yield ? '#' : '.').ToArray()));
            return 0;
        }

        // Converts a backup into a data file. Plain database files are rejected with exit code 1,
        // and the finally block disposes the source on that early return as well as on success.
        if (args.Length == 3 && args[0] == Text60())
        {
            var exportWatch = Stopwatch.StartNew();
            var exportSource = PageSources.Open(args[1], value => Console.Write($"{Text174()}{value.ToString(Text119())}{Text175()}"));
            try
            {
            Console.WriteLine();
            if (exportSource is DatabaseFile)
            {
                Console.WriteLine(Text61());
                return 1;
            }
            // Any source that is neither a database file nor a compressed backup is cast to
            // BackupPageSource, and that cast throws if the type does not fit.
            var sourceNote = exportSource is CompressedBackupPageSource compressed
                ? $"{Text64()}{compressed.ChunksRead.ToString(Text22())}{Text65()}{compressed.PagesFound.ToString(Text22())}{Text66()}{compressed.BytesNotDecoded.ToString(Text22())}{Text67()}"
                : $"{Text62()}{((BackupPageSource)exportSource).PagesFound.ToString(Text22())}{Text63()}";
            Console.WriteLine($"{sourceNote}{Text68()}{exportSource.Length.ToString(Text22())}{Text69()}{exportSource.PageCount.ToString(Text22())}{Text70()}");
            var written = BackupConverter.WriteDataFile(exportSource, args[2],
                fraction => Console.Write($"{Text176()}{fraction.ToString(Text119())}{Text175()}"));
            Console.WriteLine();
            Console.WriteLine($"{written.ToString(Text22())}{Text71()}{args[2]}{Text72()}{exportWatch.Elapsed.TotalSeconds.ToString(Text22())}{Text73()}");
            return 0;
            }
            finally { exportSource?.Dispose(); }
        }

        // Everything that reaches this point must be one of the two remaining modes with at least
        // one operand; anything else prints usage and returns 2.
        if (args.Length < 2 || (args[0] != Text11() && args[0] != Text74()))
        {
            Console.WriteLine(Text75());
            Console.WriteLine(Text76());
            Console.WriteLine(Text77());
            return 2;
        }

        // Walks the remaining arguments as a small state machine. Plain arguments go to whichever
        // list paths currently points to, and marker tokens switch the list or mark the next
        // argument as a value.
        string? csvOutput = null;
        var damagedPaths = new List<string>();
        var referencePaths = new List<string>();
        // Paths go to the damaged list until the reference marker is seen. For example "mode a.mdf
        // REF b.mdf OUT dir c.mdf" gives damaged [a, c], reference [b] and output dir.
        var paths = damagedPaths;
        bool expectOutput = false;
        string? pendingOption = null;
        string? instance = null;
        string? databaseName = null;
        foreach (var arg in args.Skip(1))
        {
            if (arg == Text78()) { paths = referencePaths; continue; }
            // The throwaway list keeps a path from being filed while the output value is awaited.
            if (arg == Text79()) { paths = new List<string>(); expectOutput = true; continue; }
            // This check runs before the option markers, so the argument after the output marker
            // is taken as the output even if it looks like a marker. Afterwards, paths reverts to
            // the damaged list even if the reference marker came earlier.
            if (expectOutput)
            {
                csvOutput = arg;
                expectOutput = false;
                paths = damagedPaths;
                continue;
            }
            if (arg == Text80()) { pendingOption = Text81(); continue; }
            if (arg == Text82()) { pendingOption = Text83(); continue; }
            // A pending option consumes exactly one following argument. Because the markers are
            // tested first, a marker right after another marker replaces the pending option
            // instead of becoming its value.
            if (pendingOption == Text81()) { instance = arg; pendingOption = null; continue; }
            if (pendingOption == Text83()) { databaseName = arg; pendingOption = null; continue; }
            paths.Add(arg);
        }

        // Rebuild needs the export mode, an instance option and Windows. Without an instance, the
        // same mode exports CSV instead, and the database name falls back to a fixed default.
        if (args[0] == Text74() && instance is not null && OperatingSystem.IsWindows())
            return RebuildDatabase(damagedPaths, referencePaths, instance, databaseName ?? Text84());
        if (args[0] == Text74())
            return ExportCsv(damagedPaths, referencePaths, csvOutput);
        return Report(damagedPaths, referencePaths);
    }

    /// <summary>
    /// Prints a read-only diagnosis: per-file page states, the catalog summary, the encryption
    /// verdict, a damage map, warnings and, when reference paths were given, the comparison and
    /// table mappings against the reference.
    /// </summary>
    private static int Report(List<string> damagedPaths, List<string> referencePaths)
    {
        var stopwatch = Stopwatch.StartNew();
        // Progress is printed only when the stage reports a total, so stages without a known size
        // stay silent.
        var analyzeProgress = new Progress<WorkProgress>(p =>
        {
            if (p.Total > 0) Console.Write($"{Text21()}{p.Stage}{Text88()}{p.Fraction.ToString(Text119())}{Text175()}");
        });
        using var db = SqlDatabase.Open(damagedPaths, analyzeProgress);
        var analysis = DatabaseAnalyzer.Analyze(db, analyzeProgress);
        Console.WriteLine($"{Text85()}{stopwatch.Elapsed.ToString(Text25())}{Text86()}");
        Console.WriteLine();

        foreach (var file in analysis.Files)
        {
            Console.WriteLine($"{Text87()}{file.Name}{Text88()}{file.Length.ToString(Text22())}{Text89()}{file.Pages.ToString(Text22())}{Text90()}{file.FileId}{Text31()}{file.FileIdEvidence}{Text91()}" +
                (file.TrailingBytes <= 0 ? Text92() : $"{Text93()}{file.TrailingBytes.ToString(Text22())}{Text94()}"));
            Console.WriteLine(Text95() + string.Join(Text93(), file.PageStates.Select(kv => $"{kv.Key}{Text1()}{kv.Value.ToString(Text22())}")));
        }
        Console.WriteLine(Text96() + analysis.VersionText);
        var databaseName = db.Boot?.DatabaseName;
        if (databaseName is not null)
            Console.WriteLine(Text97() + databaseName);
        if (analysis.Catalog is not null)
        {
            var catalog = analysis.Catalog;
            Console.WriteLine($"{Text98()}{catalog.Tables.Count}{Text99()}{catalog.Tables.Values.Count(t => t.DataRowset?.Unit(AllocationUnitType.InRowData) != null)}" +
                $"{Text100()}{catalog.Modules.Count}{Text101()}{catalog.ForeignKeys.Count}{Text102()}" +
                string.Join(Text93(), catalog.SystemTableStats.Select(kv => $"{kv.Key}{Text1()}{kv.Value.Rows}{Text177()}{kv.Value.Pages}{Text178()}")));
        }
        Console.WriteLine();
        Console.WriteLine(analysis.Encryption.Verdict);
        Console.WriteLine();
        Console.WriteLine(Text103());
        // User tables are left out of this per-component table and summarised on one line below,
        // as a count plus their summed good pages.
        foreach (var entry in analysis.DamageMap.Where(x => x.Kind != ComponentKind.UserTable))
            Console.WriteLine($"{Text104()}{Clip(entry.Component, 58),-58}{Text1()}{ComponentStatusText.Text(entry.Status),-24}{Text105()}" +
                $"{entry.GoodPages.ToString(Text22()),8}{Text106()}{entry.ChecksumErrorPages.ToString(Text22()),6}{Text107()}" +
                $"{entry.EncryptedPages.ToString(Text22()),7}{Text108()}{entry.DamagedPages.ToString(Text22()),6}{Text109()}{entry.CatalogRows.ToString(Text22())}");
        var userTables = analysis.DamageMap.Count(x => x.Kind == ComponentKind.UserTable);
        if (userTables > 0)
            Console.WriteLine($"{Text104()}{userTables}{Text110()}{analysis.DamageMap.Where(x => x.Kind == ComponentKind.UserTable).Sum(x => x.GoodPages).ToString(Text22())}{Text111()}");

        Console.WriteLine();
        Console.WriteLine(Text112());
        // Shows at most the first 40 findings of warning severity or higher.
        foreach (var finding in analysis.Findings.Items.Where(f => f.Severity >= Severity.Warning).Take(40))
            Console.WriteLine(Text104() + finding?.ToString());

        if (referencePaths.Count > 0)
        {
            using (var reference = SqlDatabase.Open(referencePaths))
            {
                // The reference is scanned before its catalog is read, and the catalog reader
                // depends on that scan.
                reference.Scan();
                var referenceCatalog = CatalogReader.Read(reference);
                Console.WriteLine();
                Console.WriteLine($"{Text113()}{reference.Boot?.DatabaseName}{Text31()}{referenceCatalog.Tables.Count}{Text114()}");
                // A damaged database without a catalog compares as one with no tables.
                var comparison = ReferenceEngine.Compare(analysis.Catalog, referenceCatalog, analysis);
                // Distinct collapses enum members that share a value. Entries whose text ends with
                // the configured suffix are dropped from the summary.
                Console.WriteLine(Text115() +
                    string.Join(Text93(), Enum.GetValues<CompareStatus>().Distinct().Select(s => $"{CompareStatusText.Text(s)}{Text1()}{comparison.Count(s)}").Where(s => !s.EndsWith(Text179()))));

                var mappings = ReferenceEngine.Map(db, analysis, referenceCatalog);
                foreach (var level in mappings.GroupBy(m => m.Confidence).OrderBy(g => g.Key))
                    Console.WriteLine($"{Text116()}{level.Key}{Text88()}{level.Count()}");
                // Lists up to 60 damaged-side entries with no resolved table but a reference
                // candidate, highest score first. A separate loop below lists those left alone or
                // unmatched.
                foreach (var mapping in mappings.Where(m => m.DamagedTable is null && m.ReferenceTable is not null)
                                          .OrderByDescending(m => m.Score).Take(60))
                    Console.WriteLine($"{Text117()}{mapping.DamagedName}{Text118()}{mapping.ReferenceTable!.FullName}{Text1()}{mapping.Confidence}{Text31()}{mapping.Score.ToString(Text119())}{Text120()}{mapping.SampledRecords}{Text91()}");
                foreach (var mapping in mappings.Where(m => m.DamagedTable is null
                                                      && (m.ReferenceTable is null || m.Confidence is MappingConfidence.Alone or MappingConfidence.Unmatched)))
                    Console.WriteLine($"{Text121()}{mapping.DamagedName}{Text88()}{mapping.Confidence}{Text8()}{mapping.Evidence}");
            }
        }

        Console.WriteLine();
        Console.WriteLine($"{Text122()}{stopwatch.Elapsed.ToString(Text25())}");
        return 0;
    }

    /// <summary>
    /// Builds a recovered database on a server instance. Analysis and optional reference mapping
    /// feed a recovery plan, environment variables can narrow it, and a runner writes the plan
    /// through the builder before printing outcome and object summaries.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static int RebuildDatabase(List<string> damagedPaths, List<string> referencePaths, string instance, string databaseName)
    {
        var stopwatch = Stopwatch.StartNew();
        using var db = SqlDatabase.Open(damagedPaths);
        var analysis = DatabaseAnalyzer.Analyze(db, new Progress<WorkProgress>(p =>
        {
            if (p.Total > 0) Console.Write($"{Text21()}{p.Stage}{Text88()}{p.Fraction.ToString(Text119())}{Text175()}");
        }));

        List<TableMapping>? mappings = null;
        DatabaseCatalog? referenceCatalog = null;
        if (referencePaths.Count > 0)
        {
            using var reference = SqlDatabase.Open(referencePaths);
            reference.Scan();
            referenceCatalog = CatalogReader.Read(reference);
            mappings = ReferenceEngine.Map(db, analysis, referenceCatalog);
        }
        // The plan takes the file name of the first reference path as a label when references
        // exist, and null otherwise.
        var recoveryPlan = RecoveryPlan.Build(analysis, mappings,
            referencePaths.Count > 0 ? Path.GetFileName(referencePaths[0]) : null);
        if (referenceCatalog is not null) recoveryPlan.NoteReferenceCoverage(referenceCatalog);
        Console.WriteLine($"{Text123()}{recoveryPlan.Tables.Count}{Text124()}{recoveryPlan.Objects.Count}{Text125()}");

        // When this variable is set to the enabling value, every table's allocation units are
        // cleared before the run.
        if (Environment.GetEnvironmentVariable(Text126()) == Text10())
            foreach (var table in recoveryPlan.Tables) table.AllocationUnits.Clear();
        // An integer in this variable limits the run to the N tables with the most pages plus the
        // first N tables in plan order, and turns off programmable objects. With N=2, pages
        // ranking [C, A, …] and plan order [A, B, …], the tables kept are {C, A, B}.
        if (int.TryParse(Environment.GetEnvironmentVariable(Text127()), out var runTop))
        {
            var keep = recoveryPlan.Tables.OrderByDescending(t => t.AllocationUnits.Sum(id => db.PageCountOf(id))).Take(runTop)
                .Concat(recoveryPlan.Tables.Take(runTop)).ToHashSet();
            foreach (var table in recoveryPlan.Tables) table.Selected = keep.Contains(table);
            recoveryPlan.WriteProgrammableObjects = false;
        }

        // The dominant collation is passed to the builder, and two environment variables set its
        // last two boolean options.
        var builder = new RecoveredDatabaseBuilder(new SqlServerTarget { Instance = instance },
            Environment.GetEnvironmentVariable(Text19()), databaseName, null, false, false,
            recoveryPlan.DominantCollation(),
            Environment.GetEnvironmentVariable(Text128()) == Text10(),
            Environment.GetEnvironmentVariable(Text129()) == Text10());
        Console.WriteLine(Text130() + (recoveryPlan.DominantCollation() ?? Text131()));

        var runner = new RecoveryRunner(db);
        var runWatch = Stopwatch.StartNew();
        var results = runner.Run(recoveryPlan, [builder], new Progress<WorkProgress>(p =>
            Console.Write($"{Text21()}{p.Stage}{Text31()}{p.Done}{Text180()}{p.Total}{Text181()}")));
        Console.WriteLine();
        Console.WriteLine($"{Text132()}{runWatch.Elapsed.TotalSeconds.ToString(Text22())}{Text133()}{runner.SinkTableTime.TotalSeconds.ToString(Text22())}{Text134()}{runner.SinkRowTime.TotalSeconds.ToString(Text22())}{Text135()}");
        Console.WriteLine($"{Text136()}{results.Count(r => r.Outcome == TableOutcome.Recovered)}{Text137()}{results.Count(r => r.Outcome == TableOutcome.Partial)}{Text93()}{Text138()}" +
            $"{results.Count(r => r.Outcome == TableOutcome.Unreadable)}{Text139()}{results.Sum(r => r.RowsRecovered).ToString(Text22())}{Text140()}{stopwatch.Elapsed.ToString(Text25())}");

        // Object sources that start with the configured prefix are merged into one group. The
        // created state maps true, false and null to three different labels.
        foreach (var group in recoveryPlan.Objects
                     .GroupBy(o => (Kind: o.Kind, Source: o.Source.StartsWith(Text182()) ? Text182() : o.Source, Created: o.Created))
                     .OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Source))
        {
            var created = group.Key.Created == true ? Text145() : group.Key.Created == false ? Text144() : Text143();
            Console.WriteLine($"{Text141()}{group.Key.Kind,-22}{Text1()}{group.Count().ToString(Text22()),6}{Text142()}{group.Key.Source,-16}{Text1()}{created}{Text146()}{group.Count(o => o.CreatedFromReference)}{Text91()}");
        }
        // Failed objects are grouped by their result text after the regex replacement, so messages
        // differing only in the replaced parts share a group. The 12 largest groups are shown,
        // each clipped to 170 characters, with one example name.
        foreach (var failure in recoveryPlan.Objects.Where(o => o.Created == false)
                     .GroupBy(o => Regex.Replace(o.Result ?? Text92(), Text183(), Text184()))
                     .OrderByDescending(g => g.Count()).Take(12))
            Console.WriteLine($"{Text147()}{failure.Count()}{Text148()}{failure.Key[..Math.Min(failure.Key.Length, 170)]}{Text149()}{failure.First().Name}");

        // A backup is written only when this variable has the enabling value, into the folder
        // named by the same variable passed to the builder.
        if (Environment.GetEnvironmentVariable(Text150()) == Text10())
            Console.WriteLine(Text151() + builder.WriteBackup(Environment.GetEnvironmentVariable(Text19())));
        foreach (var problem in builder.Problems.Where(p => !p.Contains(Text185())).Take(15))
            Console.WriteLine(Text152() + problem[..Math.Min(problem.Length, 220)]);
        return 0;
    }

    /// <summary>
    /// Exports the recovery plan to CSV files and prints a per-table outcome table. With no output
    /// folder it returns 2.
    /// </summary>
    private static int ExportCsv(List<string> damagedPaths, List<string> referencePaths, string? csvOutput)
    {
        if (csvOutput is null)
        {
            Console.WriteLine(Text153());
            return 2;
        }
        // The special output token skips folder validation and stops after the plan summary. Any
        // other folder is checked against the input paths, and a non-null message from that check
        // aborts with 2.
        var invalid = csvOutput == Text154() ? null
            : LorreVex.Core.Safety.PathSafety.ValidateOutputFolder(csvOutput, damagedPaths.Concat(referencePaths));
        if (invalid is not null)
        {
            Console.WriteLine(invalid);
            return 2;
        }

        var stopwatch = Stopwatch.StartNew();
        using var db = SqlDatabase.Open(damagedPaths);
        var analysis = DatabaseAnalyzer.Analyze(db, new Progress<WorkProgress>(p =>
        {
            if (p.Total > 0) Console.Write($"{Text21()}{p.Stage}{Text88()}{p.Fraction.ToString(Text119())}{Text175()}");
        }));

        List<TableMapping>? mappings = null;
        DatabaseCatalog? referenceCatalog = null;
        if (referencePaths.Count > 0)
        {
            using var reference = SqlDatabase.Open(referencePaths);
            reference.Scan();
            referenceCatalog = CatalogReader.Read(reference);
            mappings = ReferenceEngine.Map(db, analysis, referenceCatalog);
        }
        var recoveryPlan = RecoveryPlan.Build(analysis, mappings,
            referencePaths.Count > 0 ? Path.GetFileName(referencePaths[0]) : null);
        if (referenceCatalog is not null) recoveryPlan.NoteReferenceCoverage(referenceCatalog);
        Console.WriteLine($"{Text123()}{recoveryPlan.Tables.Count}{Text155()}");
        foreach (var group in recoveryPlan.Objects
                     .GroupBy(o => (Kind: o.Kind, Source: o.Source.StartsWith(Text182()) ? Text182() : o.Source))
                     .OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Source))
            Console.WriteLine($"{Text141()}{group.Key.Kind,-22}{Text1()}{group.Count().ToString(Text22()),6}{Text142()}{group.Key.Source}");
        if (csvOutput == Text154())
            return 0;

        // Deleted rows are included only when both this variable and the one checked inside the
        // Where have the enabling value. The snapshot mode sets the first one itself.
        if (Environment.GetEnvironmentVariable(Text9()) == Text10())
            foreach (var table in recoveryPlan.Tables.Where(_ => Environment.GetEnvironmentVariable(Text186()) == Text10()))
                table.IncludeDeleted = true;

        // The sink is disposed when the method returns, after the runner has finished writing
        // through it.
        using var sink = new CsvSink(csvOutput);
        var results = new RecoveryRunner(db).Run(recoveryPlan, [sink], new Progress<WorkProgress>(p =>
            Console.Write($"{Text21()}{p.Stage}{Text31()}{p.Done}{Text180()}{p.Total}{Text181()}")));
        Console.WriteLine();
        Console.WriteLine($"{Text156(),-40}{Text1()}{Text157(),-9}{Text1()}{Text84(),12}{Text1()}{Text158(),12}{Text1()}{Text159(),10}{Text1()}{Text160(),8}{Text1()}{Text161(),8}");
        // Rows are ordered by outcome and then by table name. A non-positive expected count and a
        // negative missing count both print a placeholder instead of a number.
        foreach (var r in results.OrderBy(r => r.Outcome).ThenBy(r => r.Table))
            Console.WriteLine($"{Clip(r.Table, 40),-40}{Text1()}{r.Outcome,-9}{Text1()}{r.RowsRecovered.ToString(Text22()),12}{Text1()}" +
                $"{(r.ExpectedRows > 0 ? r.ExpectedRows.ToString(Text22()) : Text162()),12}{Text1()}" +
                $"{(r.MissingRows < 0 ? Text162() : r.MissingRows.ToString(Text22())),10}{Text1()}" +
                $"{r.RowsPartial.ToString(Text22()),8}{Text1()}{r.RecordsInvalid.ToString(Text22()),8}");
        Console.WriteLine($"{Text163()}{results.Count(r => r.Outcome == TableOutcome.Recovered)}{Text137()}{results.Count(r => r.Outcome == TableOutcome.Partial)}{Text164()}" +
            $"{results.Count(r => r.Outcome == TableOutcome.Unreadable)}{Text8()}{Text165()}{results.Sum(r => r.RowsRecovered).ToString(Text22())}{Text120()}" +
            $"{results.Sum(r => r.ExpectedRows).ToString(Text22())}{Text166()}{stopwatch.Elapsed.ToString(Text25())}");
        foreach (var note in recoveryPlan.Notes.Take(40))
            Console.WriteLine(Text167() + note);
        // Only the catalog's findings whose code has the given prefix are shown; without a
        // catalog there are none.
        foreach (var finding in analysis.Catalog?.Findings.Items.Where(f => f.Code.StartsWith(Text187())) ?? [])
            Console.WriteLine(Text168() + finding?.ToString());
        return 0;
    }

    /// <summary>
    /// Cuts a string that is longer than n to its first n-1 characters plus a suffix; for example,
    /// a 45-character name with n=40 keeps 39 characters followed by the suffix.
    /// </summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + Text169();
}
