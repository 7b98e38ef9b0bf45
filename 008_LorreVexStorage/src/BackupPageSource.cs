/*
 * Finds and serves database pages stored inside a backup file. Open scans the file in parallel,
 * chunk by chunk and sector by sector, for headers that pass several checks. For each claimed page
 * id it keeps the copy with the most slots, then the highest LSN, in a concurrent dictionary. That
 * dictionary is then flattened into an offset table indexed by page id. TryReadPage and ReadBytes
 * answer reads through that table, and both use ReadAt on the one file handle that Dispose closes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using LorreVex.Engine.Pages;
using Microsoft.Win32.SafeHandles;

namespace LorreVex.Storage;

/// <summary>
/// Reads data pages out of a plain SQL Server backup file without restoring it.
/// Opening scans the file in chunks for page headers and maps each claimed page
/// id to the stream offset of its best copy (most slots, then newest LSN).
/// Pages that were never found read as zeros.
/// </summary>
public sealed partial class BackupPageSource : IPageSource, IDisposable
{
    private const int PageSize = DatabaseFile.PageSize;
    private const int SectorSize = 512;
    /// <summary>
    /// Each worker reads one chunk plus one extra page, so a page that starts near the end of its
    /// chunk is still read whole.
    /// </summary>
    private const long ChunkSize = 8L * 1024 * 1024;

    private readonly SafeFileHandle _handle;
    private readonly long _fileLength;
    /// <summary>
    /// Indexed by page id, each value is the copy's stream offset plus one, so the default zero
    /// marks a page that was never found.
    /// </summary>
    private readonly long[] _offsets;
    private readonly long _pagesFound;
    private readonly int _fileId;

    public string Path { get; }

    public string Name => System.IO.Path.GetFileName(Path);

    public long PageCount => _offsets.Length;

    public long Length => PageCount * PageSize;

    public long PagesFound => _pagesFound;

    public int FileId => _fileId;

    private BackupPageSource(string path, SafeFileHandle handle, long fileLength, long[] offsets, long pagesFound, int fileId)
    {
        Path = path;
        _handle = handle;
        _fileLength = fileLength;
        _offsets = offsets;
        _pagesFound = pagesFound;
        _fileId = fileId;
    }

    /// <summary>True when a sparse walk of the file finds enough page headers
    /// claiming to be at the offsets they sit at, or when the file is too small
    /// or unreadable to tell.</summary>
    public static bool LooksLikeDataFile(string path)
    {
        using var handle = System.IO.File.OpenHandle(path,
            FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            FileOptions.None);
        long pages = System.IO.RandomAccess.GetLength(handle) / PageSize;

        // A file under 16 pages is too small to judge and counts as a data file.
        if (pages < 16) return true;

        Span<byte> buf = stackalloc byte[PageHeader.Size];
        int sampled = 0, matched = 0;
        // The 240 samples are spread evenly over the file; with 480 pages, sample 1 lands on page
        // 2. A sample matches when its header claims the page it sits at.
        for (int i = 0; i < 240; i++)
        {
            long at = pages * i / 240;
            if (System.IO.RandomAccess.Read(handle, buf, at * PageSize) < buf.Length) continue;
            sampled++;
            if (buf[0] == 1 &&
                BinaryPrimitives.ReadUInt32LittleEndian(buf[32..]) == (uint)at)
                matched++;
        }
        // At least one match in ten is enough: 24 matches out of 240 samples gives 240 >= 240.
        return sampled == 0 || matched * 10 >= sampled;
    }

    public static BackupPageSource Open(string path, int fileId = 1,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        string fullPath = System.IO.Path.GetFullPath(path);
        var handle = System.IO.File.OpenHandle(fullPath,
            FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            FileOptions.RandomAccess);

        long fileLength = System.IO.RandomAccess.GetLength(handle);

        // Claimed ids at or above 64 times the file's page count, with a floor of 2^20, are
        // rejected as implausible. A file of 100,000 pages allows ids below 6,400,000.
        long maxPageId = Math.Max(fileLength / PageSize * 64, 1L << 20);
        var found = new ConcurrentDictionary<long, (long Offset, ulong Lsn, int Slots)>();
        // Rounds up, so a final partial chunk is still scanned.
        long chunks = (fileLength + ChunkSize - 1) / ChunkSize;
        long done = 0;

        try
        {
            // Cancellation surfaces as an exception from Parallel.For; the catch below closes the
            // handle and rethrows it.
            Parallel.For(0, chunks, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, 4),
                CancellationToken = ct
            },
            i =>
             {
                 var buf = new byte[ChunkSize + PageSize];
                 long pos = i * ChunkSize;
                 int filled = 0;
                 // A read may return fewer bytes than asked, so it loops. At end of file it
                 // returns zero, which leaves filled short.
                 while (filled < buf.Length)
                 {
                     int n = System.IO.RandomAccess.Read(handle, buf.AsSpan(filled), pos + filled);
                     if (n <= 0) break;
                     filled += n;
                 }

                 // Offsets step by sector but stop before ChunkSize, so a page starting in the
                 // extra tail is left to the next chunk. A page must also fit inside the bytes
                 // actually read.
                 for (int off = 0; off + PageSize <= filled && off < ChunkSize; off += SectorSize)
                 {
                     var page = buf.AsSpan(off, PageSize);

                     if (buf[off] != 1) continue;

                     byte pageType = buf[off + 1];

                     bool isValidType;
                     switch (pageType)
                     {
                         case 1: case 2: case 3: case 4: case 8: case 9: case 10: case 11:
                         case 13: case 15: case 16: case 17: case 20:
                             isValidType = true;
                             break;
                         default:
                             isValidType = false;
                             break;
                     }

                     if (!isValidType) continue;
                     if (BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(off + 36)) != fileId) continue;

                     long claimed = BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(off + 32));
                     if (claimed >= maxPageId)
                     {
                         continue;
                     }

                     int slotCount = CountSlots(page);
                     if (slotCount == 0)
                     {
                         continue;
                     }
                     // The two 32-bit words at 40 and 44 form one 64-bit LSN, with the first as
                     // the high half.
                     ulong lsn = (ulong)BinaryPrimitives.ReadUInt32LittleEndian(page[40..]) << 32
                                 | BinaryPrimitives.ReadUInt32LittleEndian(page[44..]);
                     var candidate = (pos + off, lsn, slotCount);
                     // More slots wins, and on a tie the higher LSN wins. Old (5 slots, LSN 10)
                     // against new (5, 12) keeps the new copy, while an exact tie keeps the old
                     // one.
                     found.AddOrUpdate(claimed, candidate,
                         (_, old) => slotCount > old.Slots || (slotCount == old.Slots && lsn > old.Lsn) ? candidate : old);
                     // Once a page is accepted, the loop's own SectorSize step makes the next
                     // check land just past this page, so no header inside it is tested.
                     off += PageSize - SectorSize;
                 }

                 // Counts finished chunks rather than chunk order, and it runs on worker threads.
                 progress?.Invoke((double)Interlocked.Increment(ref done) / chunks);
             });
        }
        catch
        {
            handle.Dispose();
            throw;
        }

        // Fewer than eight pages is not treated as a backup. Null is returned even though the type
        // is non-nullable, and PageSources falls back to a raw data file when it sees it.
        if (found.Count < 8)
        {
            handle.Dispose();
            return null!;
        }

        // Ids with no copy keep the default zero, which reads back as a missing page.
        long[] offsets = new long[found.Keys.Max() + 1];
        foreach (var (pageId, copy) in found)
            offsets[pageId] = copy.Offset + 1;

        return new BackupPageSource(fullPath, handle, fileLength, offsets, found.Count, fileId);
    }

    private static bool SlotsInRange(ReadOnlySpan<byte> page, int slotCount, int limit)
    {
        for (int i = 0; i < slotCount; i++)
        {
            int slot = BinaryPrimitives.ReadUInt16LittleEndian(page[(PageSize - 2 * (i + 1))..]);
            if (slot != 0 && (slot < PageHeader.Size || slot >= limit))
                return false;
        }

        return true;
    }

    internal static bool HasSlots(ReadOnlySpan<byte> page)
        => CountSlots(page) > 0;

    static uint PageChecksum(ReadOnlySpan<byte> page)
    {
        uint sum = 0;
        for (int sector = 0; sector < 16; sector++)
        {
            var sectorBytes = page.Slice(sector * SectorSize, SectorSize);
            uint sectorXor = 0;
            for (int i = 0; i < SectorSize; i += 4)
                sectorXor ^= BinaryPrimitives.ReadUInt32LittleEndian(sectorBytes[i..]);
            if (sector == 0)
                sectorXor ^= BinaryPrimitives.ReadUInt32LittleEndian(page[60..]);
            int rot = 15 - sector;
            sum ^= rot == 0 ? sectorXor : (sectorXor << rot) | (sectorXor >> (32 - rot));
        }

        return sum;
    }

    public bool TryReadPage(long pageId, Span<byte> destination)
    {
        // An id outside the table or a buffer shorter than a page fails without touching the
        // destination.
        if (pageId < 0 || pageId >= PageCount || destination.Length < PageSize) return false;

        var page = destination[..PageSize];
        long source = _offsets[pageId] - 1;
        // A page never found succeeds as all zeros.
        if (source < 0)
        {
            page.Clear();
            return true;
        }

        if (!ReadAt(source, page)) return false;

        // Only bytes actually read from the file pass through TornPage.Restore; ReadBytes returns
        // them without this step.
        TornPage.Restore(page);
        return true;
    }

    public int ReadBytes(long offset, Span<byte> destination)
    {
        if (offset < 0 || offset >= Length) return 0;

        int count = (int)Math.Min(destination.Length, Length - offset);
        int off = 0;
        Span<byte> page = stackalloc byte[PageSize];

        while (off < count)
        {
            long at = offset + off;
            long pid = at / PageSize;
            int inPage = (int)(at % PageSize);
            long source = _offsets[pid] - 1;

            // The fast path applies when the read is page-aligned and a full page remains.
            if (inPage == 0 && count - off >= PageSize)
            {
                // The run grows while the next page's copy sits directly after this one in the
                // backup. If pages 5, 6 and 7 are at s, s+P and s+2P, one read of three pages
                // serves them. A missing page always gives a run of one.
                int run = 1;
                while (source >= 0
                       && off + (run + 1) * PageSize <= count
                       && pid + run < PageCount
                       && _offsets[pid + run] - 1 == source + run * (long)PageSize)
                    run++;
                var dest = destination.Slice(off, run * PageSize);
                if (source < 0) dest.Clear();
                else if (!ReadAt(source, dest)) return off;

                off += run * PageSize;
                continue;
            }

            // Partial pages are read whole into the stack buffer and then sliced. Starting 100
            // bytes into a page copies at most PageSize minus 100 bytes.
            int n = Math.Min(PageSize - inPage, count - off);
            if (source < 0) page.Clear();
            else if (!ReadAt(source, page)) return off;

            page.Slice(inPage, n).CopyTo(destination[off..]);
            off += n;
        }

        return off;
    }

    private bool ReadAt(long position, Span<byte> destination)
    {
        int off = 0;
        try
        {
            while (off < destination.Length)
            {
                int n = System.IO.RandomAccess.Read(_handle, destination[off..], position + off);
                // End of file before the span is full, or an IOException, makes the read fail
                // rather than return partial data.
                if (n <= 0) return false;
                off += n;
            }
        }
        catch (IOException)
        {
            return false;
        }

        return true;
    }

    public void Dispose() => _handle.Dispose();
}
