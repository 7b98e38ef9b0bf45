using System.Diagnostics;
using LorreVex.Core;
using LorreVex.Engine.Allocation;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Pages;
using LorreVex.Storage;

namespace LorreVex.Engine.Analysis;

/// <summary>
/// Analyses an opened database: the page states of each file, the catalog, the damage map of its
/// components, the objects by allocation unit, the encryption assessment and the findings.
/// </summary>
public static class DatabaseAnalyzer
{
    /// <summary>Entropy in bits per byte from which a page body reads as random.</summary>
    private const double HighEntropy = 7.2;

    /// <summary>Allocation unit ids from here on belong to user rowsets (index id 256 and up in the page header).</summary>
    private const long FirstUserUnit = 1L << 56;

    /// <summary>The page-header object id of the file's own allocation pages (file header, PFS, GAM, boot).</summary>
    private const int AllocationObjectId = 99;

    /// <summary>GAM, SGAM, DCM and BCM pages repeat every this many pages.</summary>
    private const long GamInterval = 511232;

    /// <summary>Names of the page states, by value (the enum carries aliases, so ToString is not stable).</summary>
    private static readonly string[] StateNames =
    [
        nameof(PageState.Valid), nameof(PageState.Empty), nameof(PageState.ChecksumError),
        nameof(PageState.StructureError), nameof(PageState.Misplaced), nameof(PageState.EncryptedLooking),
        nameof(PageState.Damaged), nameof(PageState.Unreadable), nameof(PageState.TornWrite),
    ];

    /// <summary>
    /// Analyses <paramref name="db"/>, scanning it first when that has not been done.
    /// </summary>
    public static AnalysisResult Analyze(SqlDatabase db, IProgress<WorkProgress>? progress = null, CancellationToken ct = default)
    {
        var watch = Stopwatch.StartNew();
        // Everything below reads the scan's page states, so an unscanned database is scanned
        // first, with the same progress reporter and token.
        if (!db.Scanned) db.Scan(progress, ct);
        // The four analysis steps report 0 to 4 of 4, so Fraction moves in quarters.
        progress?.Report(new WorkProgress("Reading the catalog", 0, 4));
        var catalog = CatalogReader.Read(db, ct);
        var result = new AnalysisResult { Database = db, Catalog = catalog };
        if (db.Boot is not null) result.VersionText = db.Boot.VersionText;
        // This uses db.Files, so log files are summarised as well. The damage map below covers
        // data files only.
        foreach (DataFile f in db.Files) result.Files.Add(Summarize(f));

        progress?.Report(new WorkProgress("Mapping damage", 1, 4));
        var alloc = new AllocationIndex(db);
        // This is built once and shared by the damage map and the object list.
        var owners = Owners(catalog);
        AddDamageMap(db, catalog, owners, alloc, result, ct);

        progress?.Report(new WorkProgress("Listing objects", 2, 4));
        foreach (long au in db.AllocationUnits.OrderBy(a => a))
            result.Objects.Add(Summarize(db, catalog, owners, au));

        progress?.Report(new WorkProgress("Checking for encryption", 3, 4));
        result.Encryption = AssessEncryption(db, ct);

        // Findings from the scan and the catalog come first, then the damage and encryption ones.
        result.Findings.AddRange(db.Findings);
        result.Findings.AddRange(catalog.Findings);
        foreach (var entry in result.DamageMap)
        {
            // A table is Missing only when the catalog gives it rows but no pages were counted,
            // which is a warning. A missing header, boot page, map or system table is an error.
            var severity = entry.Status switch
            {
                ComponentStatus.Damaged or ComponentStatus.EncryptedUnreadable => Severity.Error,
                ComponentStatus.Missing when entry.Kind != ComponentKind.Table => Severity.Error,
                ComponentStatus.Missing or ComponentStatus.PartiallyCorrupted or ComponentStatus.Recoverable => Severity.Warning,
                _ => Severity.Info,
            };
            // Healthy and Empty components add no finding.
            if (severity != Severity.Info)
                result.Findings.Add(severity, "DAMAGE-001", entry.Component,
                    $"{entry.Status}: {entry.GoodPages} good, {entry.ChecksumErrorPages} checksum error, " +
                    $"{entry.EncryptedPages} encrypted-looking, {entry.DamagedPages} damaged, {entry.MissingPages} missing page(s).");
        }
        if (result.Encryption.IndicatorsFound)
            result.Findings.Add(result.Encryption.Verdict == "likely encrypted" ? Severity.Critical : Severity.Warning,
                "ENCRYPT-001", result.Files.FirstOrDefault(f => !f.IsLog)?.Name ?? "",
                $"{result.Encryption.EncryptedLookingPages} encrypted-looking and {result.Encryption.ChecksumErrorHighEntropyPages} " +
                $"high-entropy checksum-error page(s) of {result.Encryption.TotalPages} ({result.Encryption.Pattern}).");

        progress?.Report(new WorkProgress("Analysis done", 4, 4));
        result.Duration = watch.Elapsed;
        return result;
    }

    private static FileSummary Summarize(DataFile f)
    {
        // States are grouped by raw value. A value past the known names prints as its number, e.g.
        // 9 becomes "9".
        var states = f.States.GroupBy(b => b).OrderBy(g => g.Key)
            .ToDictionary(g => g.Key < StateNames.Length ? StateNames[g.Key] : g.Key.ToString(), g => g.LongCount());
        string path = f.Source switch
        {
            DatabaseFile d => d.Path,
            BackupPageSource b => b.Path,
            CompressedBackupPageSource c => c.Path,
            _ => f.Name,
        };
        // The last value is the bytes past the last whole page, e.g. a length of three pages plus
        // 100 bytes gives 100.
        return new FileSummary(f.Name, path, f.Source.Length, f.PageCount, f.FileId, f.FileIdEvidence, f.IsLog,
            f.Header?.LogicalName ?? "", states, f.Source.Length % Page.Size);
    }

    /// <summary>Catalog allocation unit id → (rowset, owning table or null, object known to the catalog).</summary>
    private static Dictionary<long, (Rowset? Rowset, SqlTable? Table, bool Known)> Owners(DatabaseCatalog catalog)
    {
        var owners = new Dictionary<long, (Rowset?, SqlTable?, bool)>();
        foreach (var au in catalog.AllocationUnits.Values)
        {
            catalog.Rowsets.TryGetValue(au.OwnerRowsetId, out var rowset);
            SqlTable? table = rowset is not null && catalog.Tables.TryGetValue(rowset.ObjectId, out var t) ? t : null;
            // A rowset whose object has only an object row still counts as known. An allocation
            // unit whose rowset is absent is unknown.
            bool known = table is not null || rowset is not null && catalog.Objects.ContainsKey(rowset.ObjectId);
            owners[au.Id] = (rowset, table, known);
        }
        return owners;
    }

    private static void AddDamageMap(SqlDatabase db, DatabaseCatalog catalog,
        Dictionary<long, (Rowset? Rowset, SqlTable? Table, bool Known)> owners, AllocationIndex alloc,
        AnalysisResult result, CancellationToken ct)
    {
        var dataFiles = db.DataFiles.ToList();
        foreach (DataFile f in dataFiles)
        {
            var header = new Tally();
            header.Add(db, new PageId(f.FileId, 0));
            // A header page that scanned as readable but did not parse is still reported as
            // Damaged.
            var status = f.Header is null && header.Bad == 0 ? ComponentStatus.Damaged : header.Status(false);
            result.DamageMap.Add(Entry(f.Name, ComponentKind.FileHeader, status, header, 0, null, null));
        }

        // The boot page is looked for in file 1, or in the first data file when no file has id 1.
        DataFile? primary = dataFiles.FirstOrDefault(d => d.FileId == 1) ?? dataFiles.FirstOrDefault();
        if (primary is not null)
        {
            var boot = new Tally();
            boot.Add(db, new PageId(primary.FileId, BootPage.PageNumber));
            var status = db.Boot is null && boot.Bad == 0 ? ComponentStatus.Damaged : boot.Status(false);
            result.DamageMap.Add(Entry("Boot page", ComponentKind.BootPage, status, boot, 0, null, null));
        }

        // The allocation pages sit at fixed places, so a blanked one still counts.
        var maps = new Tally();
        foreach (DataFile f in dataFiles)
        {
            // This visits page 1, then every multiple of Pfs.Interval below the page count.
            for (long p = 1; p < f.PageCount; p = p == 1 ? Pfs.Interval : p + Pfs.Interval)
                maps.Add(db, new PageId(f.FileId, p));
            // From each interval start, the four map pages at offsets 2, 3, 6 and 7 are counted
            // only where the file reaches them.
            for (long gam = 0; gam < f.PageCount; gam += GamInterval)
                foreach (long p in new[] { gam + 2, gam + 3, gam + 6, gam + 7 })
                    if (p < f.PageCount) maps.Add(db, new PageId(f.FileId, p));
        }
        result.DamageMap.Add(Entry("Allocation maps", ComponentKind.AllocationMaps, maps.Status(false), maps, 0, null, null));

        // System tables: all their allocation units (every index), as one entry each and together.
        var systemUnits = db.AllocationUnits.Where(a => a is > 0 and < FirstUserUnit && ObjectIdOf(a) != AllocationObjectId).ToList();
        var allSystem = new Tally();
        foreach (long au in systemUnits)
        {
            ct.ThrowIfCancellationRequested();
            allSystem.AddUnit(db, alloc, au, countRows: false);
        }
        result.DamageMap.Add(Entry("System metadata", ComponentKind.SystemMetadata, allSystem.Status(false), allSystem, 0, null, null));
        foreach (var (objectId, name) in SystemObjectIds.Names.OrderBy(kv => kv.Key))
        {
            var tally = new Tally();
            foreach (long au in systemUnits.Where(a => ObjectIdOf(a) == objectId))
                tally.AddUnit(db, alloc, au, countRows: IndexIdOf(au) <= 1);
            // An object id with an empty name is reported by number.
            string component = string.IsNullOrEmpty(name) ? $"System table {objectId}" : name;
            result.DamageMap.Add(Entry(component, ComponentKind.SystemObject, tally.Status(false), tally, tally.Rows, objectId, null));
        }

        foreach (SqlTable table in catalog.UserTables)
        {
            ct.ThrowIfCancellationRequested();
            var tally = new Tally();
            foreach (var au in table.Rowsets.SelectMany(r => r.AllocationUnits).Select(a => a.Id).Distinct())
                tally.AddUnit(db, alloc, au, countRows: false);
            // A user table with no pages is Empty only when the catalog gives it no rows.
            result.DamageMap.Add(Entry(table.FullName, ComponentKind.Table, tally.Status(true, table.CatalogRowCount), tally,
                table.CatalogRowCount, table.ObjectId, table.DataRowset?.Unit(AllocationUnitType.InRow)?.Id));
        }

        // User allocation units no catalog object claims. Units whose pages are all unreadable are
        // left out: their ids come from headers that are themselves damaged.
        foreach (long au in db.AllocationUnits.Where(a => a >= FirstUserUnit && !(owners.TryGetValue(a, out var o) && o.Known)).OrderBy(a => a))
        {
            var tally = new Tally();
            tally.AddUnit(db, alloc, au, countRows: false);
            if (tally.Good + tally.ChecksumError == 0) continue;
            result.DamageMap.Add(Entry($"Allocation unit {au}", ComponentKind.UnidentifiedObject, tally.Status(false), tally, 0, null, au));
        }
    }

    /// <summary>
    /// Missing, Damaged and EncryptedUnreadable all map to Unrecoverable. Checksum errors alone
    /// still leave a component Recoverable.
    /// </summary>
    private static DamageMapEntry Entry(string component, ComponentKind kind, ComponentStatus status, Tally t,
        long catalogRows, int? objectId, long? unit) => new()
    {
        Component = component, Kind = kind, Status = status,
        GoodPages = t.Good, ChecksumErrorPages = t.ChecksumError, DamagedPages = t.Damaged,
        EncryptedPages = t.Encrypted, MissingPages = t.Missing, CatalogRows = catalogRows,
        ObjectId = objectId, AllocationUnitId = unit,
        Recoverability = status switch
        {
            ComponentStatus.Healthy or ComponentStatus.Recoverable or ComponentStatus.Empty => Recoverability.Recoverable,
            ComponentStatus.PartiallyCorrupted => Recoverability.PartiallyRecoverable,
            _ => Recoverability.Unrecoverable,
        },
    };

    private static ObjectSummary Summarize(SqlDatabase db, DatabaseCatalog catalog,
        Dictionary<long, (Rowset? Rowset, SqlTable? Table, bool Known)> owners, long au)
    {
        long data = 0, lob = 0, index = 0, iam = 0;
        foreach (PageId p in db.PagesOf(au))
        {
            DataFile? f = db.FileById(p.FileId);
            // Pages outside a known file, or past its scanned types, are left out of every count.
            if (f is null || p.Page >= f.Types.Length) continue;
            switch ((PageType)f.Types[p.Page])
            {
                case PageType.Data: data++; break;
                case PageType.TextMix or PageType.TextTree: lob++; break;
                case PageType.Index: index++; break;
                case PageType.Iam: iam++; break;
            }
        }
        owners.TryGetValue(au, out var owner);
        // This indexer cannot miss: a rowset is set only for ids taken from
        // catalog.AllocationUnits. Index ids above 1 are shown as indexes. Without a table, the
        // unit id alone decides the role.
        string role = owner.Table is not null && owner.Rowset is not null
            ? owner.Rowset.IndexId > 1 ? $"index {owner.Rowset.IndexId}"
              : catalog.AllocationUnits[au].Type switch
              {
                  AllocationUnitType.Lob => "lob data",
                  AllocationUnitType.RowOverflow => "row-overflow data",
                  _ => "data",
              }
            : au == 0 ? "unattributed"
            : au < FirstUserUnit ? "system"
            : owner.Known ? "internal"
            : "unidentified";
        return new ObjectSummary(au, ObjectIdOf(au), IndexIdOf(au), data, lob, index, iam, owner.Table, role);
    }

    private static EncryptionAssessment AssessEncryption(SqlDatabase db, CancellationToken ct)
    {
        long encrypted = 0, checksumHigh = 0, total = 0;
        var runs = new List<(long Start, long Length)>();
        byte[] buf = new byte[Page.Size];
        foreach (DataFile f in db.DataFiles)
        {
            total += f.PageCount;
            long runStart = -1;
            // The loop runs one past the last page. That extra pass is never a hit, so a run that
            // reaches the end of the file is still closed.
            for (long p = 0; p <= f.PageCount; p++)
            {
                bool hit = false;
                if (p < f.PageCount)
                {
                    PageState s = f.StateOf(p);
                    if (s == PageState.EncryptedLooking)
                    {
                        encrypted++;
                        hit = true;
                    }
                    else if (s == PageState.ChecksumError && f.Source.TryReadPage(p, buf)
                             && PageInspector.Entropy(buf.AsSpan(PageHeader.Size)) >= HighEntropy)
                    {
                        checksumHigh++;
                        hit = true;
                    }
                }
                if (hit && runStart < 0) runStart = p;
                if (!hit && runStart >= 0)
                {
                    runs.Add((runStart, p - runStart));
                    runStart = -1;
                }
                // This checks for cancellation once every 4096 pages.
                if ((p & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            }
        }
        // With no runs the pattern is "none". Up to three runs that leave some page unhit give
        // "clustered". More runs, or every page hit, give "scattered".
        long hits = encrypted + checksumHigh;
        var assessment = new EncryptionAssessment
        {
            IndicatorsFound = hits > 0,
            EncryptedLookingPages = encrypted,
            ChecksumErrorHighEntropyPages = checksumHigh,
            TotalPages = total,
            Pattern = runs.Count == 0 ? "none" : runs.Count <= 3 && hits < total ? "clustered" : "scattered",
            TrailingBytes = db.DataFiles.OrderByDescending(f => f.Source.Length).FirstOrDefault() is { } largest
                ? largest.Source.Length % Page.Size : 0,
            Runs = runs,
        };
        // A tenth of the pages, or a whole extent in one run, is more than damage usually leaves.
        string verdict = hits == 0 ? ""
            : assessment.Fraction >= 0.1 || runs.Any(r => r.Length >= PageConstants.PagesPerExtent) ? "likely encrypted"
            : "may be encrypted";
        // Verdict is set on a copy because it depends on Fraction, which is read from the built
        // assessment.
        return assessment with { Verdict = verdict };
    }

    /// <summary>
    /// An allocation unit id keeps the object id in bits 16 to 47 and the index id in bits 48 to
    /// 63, e.g. (5L &lt;&lt; 48) | (74L &lt;&lt; 16) gives object 74 and index 5.
    /// </summary>
    private static int ObjectIdOf(long au) => (int)((au >> 16) & 0xFFFFFFFFL);

    private static int IndexIdOf(long au) => (int)((au >> 48) & 0xFFFF);

    /// <summary>Page counts of one component by condition.</summary>
    private sealed class Tally
    {
        public long Good, ChecksumError, Damaged, Encrypted, Missing, Rows;

        /// <summary>Good or checksum-error pages other than IAM pages: pages with content to read.</summary>
        public long Readable;

        public long Bad => Damaged + Encrypted + Missing;
        public long Total => Good + ChecksumError + Bad;

        /// <summary>Counts one page by its scanned state.</summary>
        public void Add(SqlDatabase db, PageId id, bool isIam = false)
        {
            DataFile? f = db.FileById(id.FileId);
            // A page in no known file, or past the end of its file, counts as missing.
            PageState s = f is null || id.Page >= f.PageCount ? PageState.Unreadable : f.StateOf(id.Page);
            switch (s)
            {
                case PageState.Valid: Good++; break;
                case PageState.ChecksumError or PageState.TornWrite: ChecksumError++; break;
                case PageState.EncryptedLooking: Encrypted++; break;
                case PageState.Unreadable: Missing++; break;
                // Blank, misplaced or structurally broken: the page no longer holds what it should.
                default: Damaged++; break;
            }
            // IAM pages are counted by state but not as readable content, so a unit with only IAM
            // pages left is still Damaged or EncryptedUnreadable.
            if (!isIam && s is PageState.Valid or PageState.ChecksumError or PageState.TornWrite) Readable++;
        }

        /// <summary>
        /// Counts the pages the scan found for an allocation unit, plus the pages its IAM pages
        /// list that the PFS marks allocated but that no longer carry the unit's id — blanked,
        /// encrypted or broken pages whose headers cannot name their owner.
        /// </summary>
        public void AddUnit(SqlDatabase db, AllocationIndex alloc, long au, bool countRows)
        {
            var mapped = db.PagesOf(au);
            // This starts with the mapped pages, so IAM-listed pages already counted are not
            // counted again.
            var seen = new HashSet<PageId>(mapped);
            byte[] buf = new byte[Page.Size];
            var expected = new List<PageId>();
            foreach (PageId p in mapped)
            {
                DataFile? f = db.FileById(p.FileId);
                bool isIam = f is not null && p.Page < f.Types.Length && f.Types[p.Page] == (byte)PageType.Iam;
                Add(db, p, isIam);
                // A page is read only when it is an IAM page or when rows are wanted.
                if ((isIam || countRows) && db.TryReadPage(p, buf))
                {
                    if (isIam && IamPage.Parse(buf, p.Page) is { } iam)
                        expected.AddRange(iam.Pages());
                    else if (countRows && PageHeader.Parse(buf) is { Type: PageType.Data, Level: 0 } h
                             && f!.StateOf(p.Page) is PageState.Valid or PageState.ChecksumError)
                        Rows += h.SlotCount;
                }
            }
            foreach (PageId p in expected)
            {
                // Add also drops a page that two IAM pages list. A page the PFS does not mark
                // allocated, or whose PFS status is unknown, is skipped.
                if (!seen.Add(p) || alloc.IsAllocated(p) != true) continue;
                DataFile? f = db.FileById(p.FileId);
                PageState s = f?.StateOf(p.Page) ?? PageState.Unreadable;
                // A readable page that is not in the unit's map belongs to another unit.
                if (s is PageState.Valid or PageState.ChecksumError or PageState.TornWrite) continue;
                Add(db, p);
            }
        }

        /// <summary>The status these counts give.</summary>
        public ComponentStatus Status(bool isTable, long catalogRows = 0)
        {
            // With no pages, a table the catalog gives no rows is Empty, and anything else is
            // Missing.
            if (Total == 0) return isTable && catalogRows == 0 ? ComponentStatus.Empty : ComponentStatus.Missing;
            if (Bad == 0) return ChecksumError > 0 ? ComponentStatus.Recoverable : ComponentStatus.Healthy;
            // With nothing readable left, the status is EncryptedUnreadable when encrypted-looking
            // pages at least equal damaged and missing together, e.g. 5 against 3 + 2.
            if (Readable == 0) return Encrypted >= Damaged + Missing ? ComponentStatus.EncryptedUnreadable : ComponentStatus.Damaged;
            return ComponentStatus.PartiallyCorrupted;
        }
    }
}
