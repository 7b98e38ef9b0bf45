using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Pages;
using Microsoft.Win32.SafeHandles;

namespace LorreVex.Storage;

/// <summary>
/// Finds SQL Server pages on a disk, a volume or an image file, puts them together into the
/// files they came from and writes those files out. Read-only on the source.
/// </summary>
public static class DiskScanner
{
    private const int PageSize = DatabaseFile.PageSize;
    private const int SectorSize = 512;
    private const int BlockSize = 4 * 1024 * 1024;

    /// <summary>IOCTL_DISK_GET_LENGTH_INFO: CTL_CODE(IOCTL_DISK_BASE, 0x17, METHOD_BUFFERED, FILE_READ_ACCESS).</summary>
    private const uint IoctlDiskGetLengthInfo = 0x0007405C;

    /// <summary>
    /// Opens a device (<c>\\.\PHYSICALDRIVE0</c>, <c>\\.\C:</c>; Windows, administrator) or an
    /// image file. The name returned reopens the same source.
    /// </summary>
    public static (DiskSource Source, long Length, string Name) OpenSource(string source)
    {
        if (source.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            var device = File.OpenHandle(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                return (new DiskSource(device), DeviceLength(device), source);
            }
            catch
            {
                device.Dispose();
                throw;
            }
        }

        var path = Path.GetFullPath(source);
        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess);
        return (new DiskSource(handle), RandomAccess.GetLength(handle), path);
    }

    [SupportedOSPlatform("windows")]
    private static long DeviceLength(SafeFileHandle device)
    {
        if (!DeviceIoControl(device, IoctlDiskGetLengthInfo, IntPtr.Zero, 0, out var length, sizeof(long), out _, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return length;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode, IntPtr inBuffer, int inBufferSize,
        out long outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

    /// <summary>
    /// Reads the source from start to end and tests every 512-byte boundary for a page header.
    /// Pages that follow each other on the disk and in page number make one run.
    /// </summary>
    /// <param name="progress">Bytes read, total bytes, file header pages found so far.</param>
    /// <param name="fileHeaderOffsets">Receives the disk offset of every file header page found.</param>
    public static List<PageRun> Scan(DiskSource source, long length, Action<long, long, long>? progress,
        CancellationToken ct = default, List<long>? fileHeaderOffsets = null)
    {
        var runs = new List<PageRun>();
        var buffer = new byte[BlockSize + PageSize];
        long bufferStart = 0, headers = 0;
        var filled = 0;
        long runOffset = -1;
        int runFile = 0, runCount = 0, runVerified = 0;
        uint runFirst = 0;

        void Close()
        {
            if (runCount > 0)
            {
                runs.Add(new PageRun(runOffset, runFile, runFirst, runCount, runVerified));
            }

            runCount = 0;
            runVerified = 0;
        }

        var at = 0L;
        while (at + PageSize <= length)
        {
            if (at + PageSize > bufferStart + filled)
            {
                ct.ThrowIfCancellationRequested();
                bufferStart = at;
                filled = ReadFully(source, buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - at)), at);
                progress?.Invoke(at, length, headers);
                if (filled < PageSize)
                {
                    break;
                }
            }

            var page = buffer.AsSpan((int)(at - bufferStart), PageSize);
            if (!LooksLikePage(page))
            {
                at += SectorSize;
                continue;
            }

            var pageId = BinaryPrimitives.ReadUInt32LittleEndian(page[32..]);
            int fileId = BinaryPrimitives.ReadUInt16LittleEndian(page[36..]);
            if (runCount == 0 || at != runOffset + (long)runCount * PageSize || fileId != runFile
                || pageId != runFirst + (uint)runCount)
            {
                Close();
                runOffset = at;
                runFile = fileId;
                runFirst = pageId;
            }

            runCount++;
            if (((page[4] | page[5] << 8) & PageHeader.FlagChecksum) != 0 && PageInspector.ChecksumMatches(page))
            {
                runVerified++;
            }

            if (page[1] == (byte)PageType.FileHeader && pageId == 0)
            {
                headers++;
                fileHeaderOffsets?.Add(at);
            }

            at += PageSize;
        }

        Close();
        progress?.Invoke(length, length, headers);
        return runs;
    }

    /// <summary>Header version 1, a known page type, a file id, and a slot array inside the page.</summary>
    private static bool LooksLikePage(ReadOnlySpan<byte> page)
    {
        if (page[0] != 1 || page[1] is not (1 or 2 or 3 or 4 or 7 or 8 or 9 or 10 or 11 or 13 or 15 or 16 or 17 or 20))
        {
            return false;
        }

        int fileId = BinaryPrimitives.ReadUInt16LittleEndian(page[36..]);
        int slots = BinaryPrimitives.ReadUInt16LittleEndian(page[22..]);
        int freeData = BinaryPrimitives.ReadUInt16LittleEndian(page[30..]);
        if (fileId is 0 or > 32767 || freeData is < PageHeader.Size or > PageSize || freeData + 2 * slots > PageSize)
        {
            return false;
        }

        for (var i = 0; i < slots; i++)
        {
            int slot = BinaryPrimitives.ReadUInt16LittleEndian(page[(PageSize - 2 * (i + 1))..]);
            if (slot != 0 && (slot < PageHeader.Size || slot >= freeData))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Groups the runs into files. Runs of one file id that keep the same page-0 position on the
    /// disk make one fragment; a fragment holding page 0 heads a file, and the other fragments join
    /// the nearest head of their file id whose pages they do not overlap. What joins no head is
    /// listed as a fragment of its own.
    /// </summary>
    public static List<FoundDatabase> Assemble(DiskSource source, List<PageRun> runs)
    {
        var groups = runs.GroupBy(r => (r.FileId, r.Base))
            .Select(g => g.OrderBy(r => r.FirstPage).ToList())
            .ToList();
        var heads = new List<(FoundDatabase Found, long SizePages)>();
        var page = new byte[PageSize];

        FoundDatabase Head(List<PageRun> group)
        {
            var header = Read(group, 0) ? FileHeader.Parse(page) : null;
            var boot = Read(group, BootPage.PageNumber) ? BootPage.Parse(page) : null;
            var before = new byte[SectorSize];
            var kind = header is { FileGroupId: 0 } ? FoundKind.LogFile
                : group[0].Base >= SectorSize && ReadFully(source, before, group[0].Base - SectorSize) == SectorSize
                  && before.AsSpan().IndexOf("MQDA"u8) >= 0 ? FoundKind.Backup
                : FoundKind.DataFile;
            var found = new FoundDatabase
            {
                Kind = kind,
                FileId = group[0].FileId,
                HasFileHeader = header != null,
                HasBootPage = boot != null,
                Name = boot?.DatabaseName ?? header?.LogicalName ?? "",
                DatabaseVersion = boot?.DbVersion ?? 0,
                ServerBuild = boot?.ServerBuild,
                CompatibilityLevel = boot?.CompatibilityLevel ?? 0,
                Note = kind == FoundKind.Backup ? "inside a backup" : header == null ? "no file header" : "",
            };
            found.Runs.AddRange(group);
            heads.Add((found, header?.SizePages ?? 0));
            return found;
        }

        bool Read(List<PageRun> group, long pageId)
        {
            var run = group.FirstOrDefault(r => pageId >= r.FirstPage && pageId <= r.LastPage);
            return run != null
                   && ReadFully(source, page, run.DiskOffset + (pageId - run.FirstPage) * PageSize) == PageSize;
        }

        bool Has(List<PageRun> group, long pageId) => group.Any(r => pageId >= r.FirstPage && pageId <= r.LastPage);

        var result = new List<FoundDatabase>();
        foreach (var group in groups.Where(g => Has(g, 0)))
        {
            result.Add(Head(group));
        }

        // A fragment holding the boot page goes first: if it joins no head, it heads its own file.
        foreach (var group in groups.Where(g => !Has(g, 0)).OrderByDescending(g => Has(g, BootPage.PageNumber)))
        {
            var head = heads
                .Where(h => h.Found.FileId == group[0].FileId && h.Found.Kind != FoundKind.LogFile
                            && (h.SizePages <= 0 || group[^1].LastPage < h.SizePages)
                            && !group.Any(r => h.Found.Runs.Any(o => r.FirstPage <= o.LastPage && o.FirstPage <= r.LastPage)))
                .OrderBy(h => Math.Abs(h.Found.DiskOffset - group[0].DiskOffset))
                .Select(h => h.Found)
                .FirstOrDefault();
            if (head != null)
            {
                head.Runs.AddRange(group);
            }
            else if (Has(group, BootPage.PageNumber))
            {
                result.Add(Head(group));
            }
            else
            {
                var fragment = new FoundDatabase { Kind = FoundKind.Fragment, FileId = group[0].FileId, Note = "no file header or boot page" };
                fragment.Runs.AddRange(group);
                result.Add(fragment);
            }
        }

        foreach (var found in result)
        {
            found.Runs.Sort((a, b) => a.FirstPage.CompareTo(b.FirstPage));
        }

        return result;
    }

    /// <summary>
    /// Names finds after the data files that still exist: a find and a file match when their file
    /// id and name (boot page, else logical name) agree and the file is long enough to hold the
    /// find's pages. The match sets <see cref="FoundDatabase.FilePath"/>.
    /// </summary>
    /// <param name="sourceName">The scanned source; for a volume (<c>\\.\C:</c>) its data files are compared.</param>
    /// <param name="files">The files to compare; null for every .mdf, .ndf and .ldf of the scanned volume.</param>
    /// <param name="fileHeaderOffsets">The file header offsets the scan reported; matching goes by the headers' contents.</param>
    public static List<FoundDatabase> MatchExistingFiles(string sourceName, List<FoundDatabase> found,
        IEnumerable<string>? files, CancellationToken ct, List<long>? fileHeaderOffsets)
    {
        if (files == null)
        {
            if (!(sourceName.Length == 6 && sourceName.StartsWith(@"\\.\", StringComparison.Ordinal)))
            {
                return found;
            }

            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            var root = sourceName.Substring(4) + @"\";
            files = new[] { "*.mdf", "*.ndf", "*.ldf" }.SelectMany(p => Directory.EnumerateFiles(root, p, options));
        }

        var page = new byte[PageSize];
        foreach (var path in files)
        {
            ct.ThrowIfCancellationRequested();
            using var file = DatabaseFile.OpenRead(path);
            var header = file.TryReadPage(0, page) ? FileHeader.Parse(page) : null;
            if (header == null)
            {
                continue;
            }

            var name = header.FileId == 1 && file.TryReadPage(BootPage.PageNumber, page)
                ? BootPage.Parse(page)?.DatabaseName ?? header.LogicalName
                : header.LogicalName;
            foreach (var d in found.Where(d => !d.IsRaw && d.FilePath == null && d.FileId == header.FileId
                                               && d.Name.Length > 0 && d.Name == name && d.LastPage < file.PageCount))
            {
                d.FilePath = file.Path;
            }
        }

        return found;
    }

    /// <summary>
    /// Writes the found file: each page at its own place (page number × 8192), a backup file's
    /// bytes at their file offsets. Pages not found stay zero. Returns the pages written.
    /// </summary>
    public static long Extract(DiskSource source, FoundDatabase found, string outputFile,
        Action<long, long>? progress = null, CancellationToken ct = default)
    {
        using var output = File.OpenHandle(outputFile, FileMode.Create, FileAccess.Write);
        RandomAccess.SetLength(output, found.SpanBytes);
        var buffer = new byte[128 * PageSize];
        long done = 0, total = found.Pages;
        foreach (var (disk, at, length) in Extents(found))
        {
            for (long offset = 0; offset < length; offset += buffer.Length)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - offset));
                chunk[ReadFully(source, chunk, disk + offset)..].Clear();
                RandomAccess.Write(output, chunk, at + offset);
                done += (chunk.Length + PageSize - 1) / PageSize;
                progress?.Invoke(done, total);
            }
        }

        return done;
    }

    /// <summary>The same bytes as <see cref="Extract"/>, written front to back into a stream, gaps as zeros.</summary>
    public static void WriteSequential(DiskSource source, FoundDatabase found, Stream output,
        Action<long, long>? progress, CancellationToken ct = default)
    {
        var buffer = new byte[128 * PageSize];
        long position = 0, done = 0, total = found.Pages;
        foreach (var (disk, at, length) in Extents(found).OrderBy(e => e.File))
        {
            // Zeros up to the extent; an extent that overlaps what was written is cut at its front.
            for (; position < at; position += Math.Min(buffer.Length, at - position))
            {
                Array.Clear(buffer);
                output.Write(buffer, 0, (int)Math.Min(buffer.Length, at - position));
            }

            for (var offset = position - at; offset < length; offset += buffer.Length)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - offset));
                chunk[ReadFully(source, chunk, disk + offset)..].Clear();
                output.Write(chunk);
                position = at + offset + chunk.Length;
                done += (chunk.Length + PageSize - 1) / PageSize;
                progress?.Invoke(done, total);
            }
        }
    }

    /// <summary>Reads one page of the found file; a page in its span that was not found reads as zeros.</summary>
    public static bool ReadPage(DiskSource source, FoundDatabase found, long page, byte[] buffer)
    {
        if (page < 0 || page * PageSize >= found.SpanBytes)
        {
            return false;
        }

        var target = buffer.AsSpan(0, PageSize);
        target.Clear();
        var at = page * PageSize;
        foreach (var (disk, file, length) in Extents(found))
        {
            var from = Math.Max(at, file);
            var to = Math.Min(at + PageSize, file + length);
            if (from < to)
            {
                ReadFully(source, target[(int)(from - at)..(int)(to - at)], disk + from - file);
            }
        }

        return true;
    }

    /// <summary>The next found page after (or before) <paramref name="current"/>; -1 when there is none.</summary>
    public static long NextFoundPage(FoundDatabase found, long current, bool forward)
    {
        if (found.IsRaw)
        {
            var next = current + (forward ? 1 : -1);
            return next >= 0 && next < found.Pages ? next : -1;
        }

        return forward
            ? found.Runs.Where(r => r.LastPage > current).Select(r => Math.Max(r.FirstPage, current + 1)).DefaultIfEmpty(-1).Min()
            : found.Runs.Where(r => r.FirstPage < current).Select(r => Math.Min(r.LastPage, current - 1)).DefaultIfEmpty(-1).Max();
    }

    /// <summary>A file name for the find: the existing file's, else its name with the extension of its kind.</summary>
    public static string DisplayName(FoundDatabase found)
    {
        if (found.FilePath != null)
        {
            return Path.GetFileName(found.FilePath);
        }

        var name = found.Name.Length > 0 ? found.Name : $"offset_{found.DiskOffset}";
        var extension = found.Kind switch
        {
            FoundKind.LogFile => ".ldf",
            FoundKind.BackupFile => ".bak",
            _ => found.FileId == 1 ? ".mdf" : ".ndf",
        };
        return name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension;
    }

    /// <summary>Where the found file's bytes lie: disk offset, file offset, length.</summary>
    private static IEnumerable<(long Disk, long File, long Length)> Extents(FoundDatabase found) => found.IsRaw
        ? found.RawExtents
        : found.Runs.Select(r => (r.DiskOffset, (long)r.FirstPage * PageSize, (long)r.Count * PageSize));

    /// <summary>Reads until the buffer is full or the source ends; returns the bytes read.</summary>
    private static int ReadFully(DiskSource source, Span<byte> buffer, long offset)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = source.Read(buffer[total..], offset + total);
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
