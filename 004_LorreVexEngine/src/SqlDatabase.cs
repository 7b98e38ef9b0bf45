using System.Collections.Concurrent;
using LorreVex.Core;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Pages;
using LorreVex.Storage;

namespace LorreVex.Engine
{
    /// <summary>
    /// A SQL Server database opened physically — its data files as page sources, the boot page
    /// read, and (once scanned) the page allocation map.
    /// </summary>
    public sealed class SqlDatabase : IDisposable
    {
        private readonly List<DataFile> files = new();

        /// <summary>allocation unit → sorted packed pages, built by <see cref="Scan"/>.</summary>
        private readonly Dictionary<long, long[]> map = new();

        public IReadOnlyList<DataFile> Files => files;

        /// <summary>The data files; log files are excluded.</summary>
        public IEnumerable<DataFile> DataFiles => files.Where(d => !d.IsLog);

        public BootPage? Boot { get; private set; }

        public FindingList Findings { get; } = new();

        public bool Scanned { get; private set; }

        /// <summary>Opens the files of a database and reads page 0 of each.</summary>
        public static SqlDatabase Open(IEnumerable<string> paths, IProgress<WorkProgress>? progress = null, CancellationToken ct = default)
        {
            SqlDatabase db = new();
            try
            {
                foreach (string path in paths)
                {
                    ct.ThrowIfCancellationRequested();
                    string file = Strings.OpeningPrefix() + Path.GetFileName(path) + Strings.OpeningSuffix();
                    // Starts at -1, so the first report at zero progress still goes through.
                    long lastReported = -1;
                    Action<double>? report = progress is null
                        ? null
                        : p =>
                          {
                              // Reported in thousandths, and only when the count moves on.
                              long thousandths = (long)(p * 1000);
                              long seen = Interlocked.Read(ref lastReported);
                              // The compare-exchange lets only one caller win a given thousandth,
                              // so concurrent callbacks never report the same or an older value
                              // twice.
                              if (thousandths > seen && Interlocked.CompareExchange(ref lastReported, thousandths, seen) == seen)
                                  progress.Report(new WorkProgress(file, thousandths, 1000));
                          };
                    db.AddFile(PageSources.Open(path, report, ct));
                }
            }
            catch
            {
                // Releases the sources already opened when a later file fails or the open is
                // cancelled, then rethrows.
                db.Dispose();
                throw;
            }

            return db;
        }

        public static SqlDatabase FromSources(IEnumerable<IPageSource> sources)
        {
            SqlDatabase db = new();
            foreach (IPageSource s in sources)
            {
                db.AddFile(s);
            }

            return db;
        }

        private void AddFile(IPageSource src)
        {
            DataFile file = new() { Source = src };

            Span<byte> page = stackalloc byte[Page.Size];
            if (src.TryReadPage(0, page))
            {
                file.Header = FileHeader.Parse(page);
                if (file.Header is not null)
                {
                    // A header whose filegroup id is 0 marks the file as a log file.
                    file.IsLog = file.Header.FileGroupId == 0;
                    // An id of 0 is left as "unknown". ScanFile or BuildMap fills it in later.
                    if (file.Header.FileId > 0)
                    {
                        file.FileId = file.Header.FileId;
                        file.FileIdEvidence = Strings.EvidenceHeader();
                    }
                }
            }

            // The file extension is used only when page 0 gave no header. A parsed header always
            // decides IsLog.
            if (file.Header is null && src is DatabaseFile df && df.KindByExtension == DatabaseFileKind.Log)
            {
                file.IsLog = true;
            }

            files.Add(file);
        }

        /// <summary>The pages of an allocation unit, across every file of the database.</summary>
        public IReadOnlyList<PageId> PagesOf(long auid)
        {
            if (!map.TryGetValue(auid, out long[]? p))
            {
                return Array.Empty<PageId>();
            }

            return new PageList(p);
        }

        public long PageCountOf(long auid) => map.TryGetValue(auid, out long[]? p) ? p.Length : 0;

        public IEnumerable<long> AllocationUnits => map.Keys;

        /// <summary>
        /// Log files never match, so a log file that shares an id with a data file cannot shadow
        /// it.
        /// </summary>
        public DataFile? FileById(int fileId) =>
            files.FirstOrDefault(d => d.FileId == fileId && !d.IsLog);

        public bool TryReadPage(PageId id, Span<byte> buffer)
        {
            DataFile? d = FileById(id.FileId);
            return d is not null && d.Source.TryReadPage(id.Page, buffer);
        }

        /// <summary>Packs file id and page into one long.</summary>
        public static long Pack(int fileId, long page) => ((long)fileId << 40) | page;

        /// <summary>
        /// The mask keeps the low 40 bits, the inverse of Pack.
        /// </summary>
        public static PageId Unpack(long v) => new((int)(v >> 40), v & 0xFF_FFFF_FFFFL);

        /// <summary>
        /// Examines every page of every data file, and assembles the allocation map.
        /// Log files are not scanned — they carry no allocation structures.
        /// </summary>
        public void Scan(IProgress<WorkProgress>? progress = null, CancellationToken ct = default)
        {
            // Progress total counts data-file pages only, matching the files scanned below.
            long total = DataFiles.Sum(d => d.PageCount);
            long done = 0;
            foreach (DataFile file in DataFiles)
            {
                ct.ThrowIfCancellationRequested();
                ScanFile(file, ref done, total, progress, ct);
            }

            // BuildMap must run after every file is scanned, because an id from the pages of one
            // file decides the synthetic ids given to the others. ReadBoot then relies on those
            // ids to find file 1.
            BuildMap();
            ReadBoot();
            Scanned = true;
        }

        private void ScanFile(DataFile file, ref long done, long grandTotal, IProgress<WorkProgress>? progress, CancellationToken ct)
        {
            long n = file.PageCount;
            file.States = new byte[n];
            file.Types = new byte[n];

            // Per-thread results merged at the end — no lock per page, and no reading a page twice.
            ConcurrentDictionary<int, long> pfsWhenUnassigned = new();
            ConcurrentDictionary<long, ConcurrentBag<long>> harvest = new();
            // The allocation unit each page's own header names, read once here; and the PFS maps,
            // applied to them once every page has been read.
            long[] units = new long[n];
            ConcurrentBag<(long Start, byte[] Pfs)> pfsMaps = new();

            const int Span = 1024;
            // Rounds up. With n = 2500 this gives 3 chunks, the last holding 452 pages.
            long nChunks = (n + Span - 1) / Span;
            long baseDone = done;

            // At most four chunks are read at once, and fewer on machines with fewer processors.
            Parallel.For(0, nChunks, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, 4), CancellationToken = ct }, c =>
            {
                long first = c * Span;
                long last = Math.Min(n, first + Span);

                // One buffer per chunk, reused for each page of the chunk.
                byte[] buf = new byte[Page.Size];
                ulong maxLsn = 0;

                for (long page = first; page < last; page++)
                {
                    if (!file.Source.TryReadPage(page, buf))
                    {
                        // A page that cannot be read is marked, and the scan goes on.
                        file.States[page] = (byte)PageState.Unreadable;
                        Interlocked.Add(ref baseDone, 1);
                        continue;
                    }

                    PageState state = PageAllocation.StateOf(buf);

                    // Pages 0 and 1 are accepted without a checksum and are kept out of the max
                    // LSN.
                    if (state == PageState.NotChecksummed &&
                        page <= 1)
                    {
                        state = PageState.Ok;
                    }
                    else if (page > 1 &&
                             PageHeader.Parse(buf).Lsn.Value is ulong lsn &&
                             lsn > maxLsn)
                    {
                        maxLsn = lsn;
                    }

                    file.States[page] = (byte)state;
                    file.Types[page] = buf[Page.TypeOffset];
                    units[page] = PageAllocation.AllocationId(buf);

                    // A PFS page at the start of each interval maps the pages of its interval (page 1 maps from page 0).
                    if ((state is PageState.Valid or PageState.ChecksumError) && (page == 1 || page % Pfs.Interval == 0))
                    {
                        if (file.FileId == 0)
                        {
                            // A file without an id from its header is identified by the file
                            // id its PFS pages carry in their own page address.
                            uint pageFileId = BitConverter.ToUInt32(buf, Pfs.HeaderBytes + 4);
                            // Accepted only when the upper 24 bits are zero, so the id is at most
                            // 255. Any other value casts no vote.
                            if ((pageFileId & 0xFFFFFF00) == 0)
                            {
                                pfsWhenUnassigned.AddOrUpdate((int)(pageFileId & 0xFF), 1, static (_, v) => v + 1);
                            }
                        }

                        // Clipped at the end of the file, so the last interval can map fewer than
                        // Pfs.Pages pages.
                        long start = page == 1 ? 0 : page;
                        int span = (int)Math.Min(Pfs.Pages, n - start);
                        if (span > 0)
                        {
                            byte[] pfs = new byte[span];
                            Pfs.ParseInto(file.Source, page, true, pfs);
                            pfsMaps.Add((start, pfs));
                        }
                    }

                    Interlocked.Add(ref baseDone, 1);
                }

                // Chunks finish in any order. The lock keeps the read-compare-write of MaxPageLsn
                // from losing a higher value.
                lock (file)
                {
                    if (maxLsn > file.MaxPageLsn.Value)
                    {
                        file.MaxPageLsn = new Lsn(maxLsn);
                    }
                }

                progress?.Report(new WorkProgress(Strings.ScanningPrefix() + file.Name, Interlocked.Read(ref baseDone), grandTotal));
            });

            foreach (var (start, pfs) in pfsMaps)
            {
                for (int i = 0; i < pfs.Length; i++)
                {
                    // Pages the PFS does not mark allocated are left out of the map.
                    if ((pfs[i] & Pfs.AllocatedMask) == 0)
                    {
                        continue;
                    }

                    harvest.GetOrAdd(units[start + i], static _ => new ConcurrentBag<long>()).Add(start + i);
                }
            }

            // Carries this file's progress into the running total for the next file.
            done = baseDone;
            progress?.Report(new WorkProgress(Strings.ScanningPrefix() + file.Name, done, grandTotal));

            // A file whose own header was damaged identifies itself by the ids its own pages
            // carry — the id most of them name wins.
            if (file.FileId == 0 && !pfsWhenUnassigned.IsEmpty)
            {
                // The id named by the most PFS pages wins. Among ties, the one picked depends on
                // dictionary enumeration order.
                KeyValuePair<int, long> id = pfsWhenUnassigned.OrderByDescending(p => p.Value).First();
                file.FileId = id.Key;
                file.FileIdEvidence = $"{Strings.EvidencePagesPrefix()}{id.Value:N0}{Strings.EvidencePagesSuffix()}";
            }

            file.AllocationHarvest = harvest;
            file.Scanned = true;
        }

        private void BuildMap()
        {
            // Starts at 1 and skips every id held by any file, log files included, so a synthetic
            // id never collides.
            int id = 1;
            foreach (DataFile file in DataFiles)
            {
                if (file.FileId != 0)
                {
                    continue;
                }

                // Unnumbered — its own header was too damaged to read, and no page it owns
                // claimed an id. Assigned one of its own, so its pages are still mapped;
                // the finding says plainly that the id is synthetic.
                while (files.Any(d => d.FileId == id))
                {
                    id++;
                }

                file.FileId = id;
                file.FileIdEvidence = Strings.EvidenceAssigned();
                Findings.Add(
                    Severity.Blocker,
                    Strings.UnnumberedFileTitle(),
                    file.Name,
                    $"{Strings.UnnumberedFilePrefix()}{id}{Strings.UnnumberedFileSuffix()}");
            }

            // Merge the per-file harvests into the one database-wide map.
            foreach (DataFile file in DataFiles)
            {
                if (file.AllocationHarvest is null)
                {
                    continue;
                }

                // Takes a snapshot of the keys because entries are removed while iterating.
                foreach (long auid in file.AllocationHarvest.Keys.ToList())
                {
                    if (!file.AllocationHarvest.TryRemove(auid, out ConcurrentBag<long>? bag))
                    {
                        continue;
                    }

                    // Sized from the bag's count. The resize below trims the array if fewer items
                    // are enumerated.
                    long[] add = new long[bag.Count];
                    int n = 0;
                    foreach (long p in bag)
                    {
                        add[n++] = Pack(file.FileId, p);
                    }

                    // A unit spread over several files gets each file's pages appended to what is
                    // already there.
                    if (map.TryGetValue(auid, out long[]? existing))
                    {
                        long[] merged = new long[existing.Length + n];
                        existing.CopyTo(merged, 0);
                        Array.Copy(add, 0, merged, existing.Length, n);
                        add = merged;
                    }
                    else if (n != add.Length)
                    {
                        Array.Resize(ref add, n);
                    }

                    map[auid] = add;
                }

                // Drops the harvest once merged, so its pages are held only in the map.
                file.AllocationHarvest = null;
            }

            // Sort each unit's pages — file then page — for binary search and read-ahead.
            Parallel.ForEach(map.Values, static a => Array.Sort(a));
        }

        private void ReadBoot()
        {
            // The boot page is page 9 of the primary file: file 1, or failing that the first
            // data file.
            DataFile? file = DataFiles.FirstOrDefault(d => d.FileId == 1) ?? DataFiles.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            byte[] page = new byte[Page.Size];
            if (file.Source.TryReadPage(BootPage.PageNumber, page))
            {
                Boot = BootPage.Parse(page);
            }
        }

        public void Dispose()
        {
            foreach (DataFile f in files)
            {
                // Disposes every source, data and log alike.
                f.Source.Dispose();
            }
        }

        /// <summary>
        /// The pages of an allocation unit, unpacked on demand — the map holds them packed.
        /// </summary>
        private sealed class PageList : IReadOnlyList<PageId>
        {
            private readonly long[] packed;
            public PageList(long[] packed) { this.packed = packed; }
            public PageId this[int index] => Unpack(packed[index]);
            public int Count => packed.Length;
            public IEnumerator<PageId> GetEnumerator()
            {
                foreach (long v in packed)
                {
                    yield return Unpack(v);
                }
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
